using System.Threading.Tasks;

namespace RCLiPoLog
{
    /// <summary>
    /// An Interface for getting OS theme
    /// </summary>
    public interface IEnvironment
    {
        /// <summary>
        /// Resolved through DependencyService; gives the phone's setting before the inversion
        /// option applies.
        /// </summary>
        Task<Theme> GetOperatingSystemTheme();
    }
}
