using System.Globalization;

namespace GitHammer.Util;

public static class LanguageUtil
{
    /// <summary>
    /// Switches the UI culture, so Resource strings come in that language from now on, and records it as Settings.Language.
    /// </summary>
    public static void SetLanguage(string languageCode)
    {
        var culture = CultureInfo.GetCultureInfo(languageCode);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Settings.Language = languageCode;
    }
}
