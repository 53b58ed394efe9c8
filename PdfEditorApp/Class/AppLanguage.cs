using System.Globalization;

namespace PdfEditorApp.Class
{
    /// <summary>Uygulamanın dili: Türkçe arayüzde Türkçe, başka her yerde İngilizce başlar.</summary>
    internal static class AppLanguage
    {
        /// <summary>
        /// L reads this on every call, so only text built after a change switches language.
        /// </summary>
        public static bool IsTurkish { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";

        public static string L(string tr, string en) => IsTurkish ? tr : en;
    }
}
