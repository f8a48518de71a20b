/*
 * Serves the shared Settings.UserSettings object through IUserSettingsService, so callers load,
 * check and save settings through one interface.
 */
using GitHammer.Helpers;
using GitHammer.Util;

namespace GitHammer.Services;

public class UserSettingsService : IUserSettingsService
{
    /// <summary>
    /// Loads the saved settings into Settings.UserSettings, where every window reads them.
    /// </summary>
    public UserSettingsService()
    {
        Settings.UserSettings = UserSettings.Load();
    }

    public UserSettings? CurrentSettings => Settings.UserSettings;

    /// <summary>
    /// With no settings loaded, this returns null despite the non-nullable return type.
    /// </summary>
    public UserAccount GetActiveAccount() => CurrentSettings?.GetActiveAccount()!;

    public string GetRepoPath() => CurrentSettings?.GetRepoPath()!;

    /// <summary>
    /// Missing settings count as invalid.
    /// </summary>
    public bool ValidateSettings() => CurrentSettings?.Validate() ?? false;

    public void SaveSettings() => CurrentSettings?.Save();

    public void UpdateRepositoryIndex(int index)
    {
        // Needs loaded settings; the save follows at once, so the chosen repository persists.
        CurrentSettings!.SelectedRepoPathIndex = index;
        SaveSettings();
    }
}
