using GitHammer.Helpers;

namespace GitHammer.Util;

/// <summary>
/// The settings shared by every window and service: UserSettings.Save publishes itself here.
/// </summary>
public static class Settings
{
    public static UserSettings? UserSettings { get; set; }

    /// <summary>
    /// The language picked while no settings exist yet; a new UserSettings starts with it.
    /// </summary>
    public static string? Language { get; set; }
}
