/*
 * Declares an interface for reading the current culture and setting the locale.
 */
using System.Globalization;

namespace RCLiPoLog
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
