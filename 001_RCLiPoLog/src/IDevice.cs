namespace RCLiPoLog
{
    public enum Theme { Light, Dark }

    /// <summary>
    /// Reports the system appearance so the app can match it; only Light or Dark are returned.
    /// </summary>
    public interface IEnvironment
    {
        System.Threading.Tasks.Task<Theme> GetOperatingSystemTheme();
    }
}
