using GitHammer.Helpers;

namespace GitHammer.Services;

public interface IUserSettingsService
{
    /// <summary>
    /// Always the shared Settings.UserSettings object; null until settings were saved once.
    /// </summary>
    UserSettings? CurrentSettings { get; }
    UserAccount GetActiveAccount();
    string GetRepoPath();
    bool ValidateSettings();
    void SaveSettings();
    void UpdateRepositoryIndex(int index);
}
