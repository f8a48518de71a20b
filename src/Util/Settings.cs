using GitHammer.Helpers;

namespace GitHammer.Util;

/// <summary>
/// The settings shared by every window and service: UserSettings.Save publishes itself here.
/// </summary>
public static class Settings
{
    public static UserSettings? UserSettings { get; set; }

    /// <summary>
    /// The language in use, recorded by LanguageUtil.SetLanguage; settings saved from the setup windows keep it.
    /// </summary>
    public static string? Language { get; set; }
}
