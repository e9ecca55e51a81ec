// Stand-in for the device-information plugin (Plugin.DeviceInfo): the app only imports its namespace and calls nothing.
namespace Plugin.DeviceInfo
{
    /// <summary>
    /// Entry point of the device-information plugin; no member is called.
    /// </summary>
    public static class CrossDeviceInfo
    {
    }
}
