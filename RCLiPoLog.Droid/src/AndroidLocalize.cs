using System.Globalization;
using System.Threading;

[assembly: Xamarin.Forms.Dependency(typeof(RCLiPoLog.Droid.AndroidLocalize))]
namespace RCLiPoLog.Droid
{
    /// <summary>
    /// The phone's language as a .NET culture, and the culture the app runs in.
    /// </summary>
    public class AndroidLocalize : ILocalize
    {
        /// <summary>
        /// Java's "en_US" becomes "en-US"; an unknown culture falls back to its language, then to
        /// English.
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            var locale = Java.Util.Locale.Default;
            try
            {
                return new CultureInfo(locale.ToString().Replace("_", "-"));
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    return new CultureInfo(locale.Language);
                }
                catch (CultureNotFoundException)
                {
                    return new CultureInfo("en");
                }
            }
        }

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
    }
}
