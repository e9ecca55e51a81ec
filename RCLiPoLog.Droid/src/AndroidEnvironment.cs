using System.Threading.Tasks;
using Android.Content.Res;

[assembly: Xamarin.Forms.Dependency(typeof(RCLiPoLog.Droid.AndroidEnvironment))]
namespace RCLiPoLog.Droid
{
    /// <summary>
    /// The phone's light or dark setting, from the night bits of the UI mode.
    /// </summary>
    public class AndroidEnvironment : IEnvironment
    {
        public Task<Theme> GetOperatingSystemTheme()
        {
            UiMode night = Android.App.Application.Context.Resources.Configuration.UiMode & UiMode.NightMask;
            return Task.FromResult(night == UiMode.NightYes ? Theme.Dark : Theme.Light);
        }
    }
}
