// Small working replacement for Dravodor.FUIS.Localization: keeps the thread's UI culture among the
// application's supported languages.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Dravodor.FUIS.Localization
{
    public static class LocalizationManager
    {
        private static string[] _SupportedLocales = new string[0];

        public static void SetSupportedApplicationLocales(string[] locales)
        {
            _SupportedLocales = locales;
        }

        /// <summary>
        /// Sets the thread's UI culture to the user's language when it is supported, else to the
        /// first supported one.
        /// </summary>
        public static void ApplyLocalizationSettingsToCurrentThread()
        {
            if (_SupportedLocales.Length == 0)
                return;
            var language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            var locale = _SupportedLocales.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase)) ?? _SupportedLocales[0];
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(locale);
        }
    }
}
