/*
 * Holds the user's persisted settings and git accounts, stored as indented JSON in a GitHammer
 * folder under the roaming application-data directory. Load reads that file and moves older
 * single-account fields into the Accounts and RepoAccounts lists. Save writes the whole object
 * back and publishes it as Settings.UserSettings, which GetDecryptedPassword and GetDecryptedToken
 * read from. The active account is found by going from SelectedRepoPathIndex to a RepoAccountMap
 * entry, then matching its AccountName against each account's Name.
 */
using System.IO;
using System.Text.Json;
using GitHammer.Util;
using Path = System.IO.Path;

namespace GitHammer.Helpers;

[Serializable]
public class UserAccount
{
    public string AccountType { get; set; }
    public string BaseUrl { get; set; }
    /// <summary>
    /// Computed, and it is the key RepoAccountMap.AccountName refers to: AccountType GitLab Self
    /// Hosted with Username dev gives GitLab Self Hosted@dev, so changing either part leaves
    /// existing mappings unmatched.
    /// </summary>
    public string Name => AccountType + "@" + Username; 
    public string Username { get; set; }
    public string Email { get; set; }
    public string EncryptedPassword { get; set; }
    public string GitToken { get; set; }

    // Decrypted methods so we never keep decrypted passwords in memory
    public string GetDecryptedToken() => CryptoHelper.DecryptString(GitToken);
    public string GetDecryptedPassword() => CryptoHelper.DecryptString(EncryptedPassword);
}

/// <summary>
/// Links a local repository path to an account through that account's Name.
/// </summary>
public class RepoAccountMap
{
    public string RepoPath { get; set; }
    public string AccountName { get; set; }
    public string RemoteRepo { get; set; }
}

public class UserSettings
{
    private static readonly string AppFolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GitHammer");

    private static readonly string SettingsFilePath =
        Path.Combine(AppFolderPath, "userSettings.json");

    public string Language { get; set; }
    public bool SaveLanguage { get; set; }
    public double? PosLeft { get; set; }
    public double? PosTop { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string EncryptedPassword { get; set; }
    public string GitToken { get; set; }
    public string ExpertiseLevel { get; set; }
    public string UnityProjectPath { get; set; }
    public string Engine { get; set; }
    public string UnityEnginePath { get; set; }
    public string UnityHubInstallationPath { get; set; }
    public string UnityYamlMergerPath { get; set; }
    public int SelectedRepoPathIndex { get; set; }
    
    public List<UserAccount> Accounts { get; set; } = new ();
    public List<RepoAccountMap> RepoAccounts { get; set; } = new ();
    
    public UserAccount GetActiveAccount()
    {
        var repoPath = GetRepoPath();
        // Returns null when no repository is selected or no name matches; with no map, Name is
        // compared against null, and since Name always contains @ it never matches.
        var accountMap = RepoAccounts.FirstOrDefault(r => r.RepoPath == repoPath);
        return Accounts.FirstOrDefault(a => a.Name == accountMap?.AccountName);
    }

    public bool Validate()
    {
        var currAccount = GetActiveAccount();
        if (currAccount == null || string.IsNullOrWhiteSpace(currAccount.Username) ||
            string.IsNullOrWhiteSpace(currAccount.GitToken) || 
            string.IsNullOrWhiteSpace(currAccount.Email) ||
            string.IsNullOrWhiteSpace(currAccount.Username)) 
        {
            return false;
        }
        
        // A complete account is not enough; a repository must also be selected.
        if (string.IsNullOrWhiteSpace(GetRepoPath())) 
        {
            return false;
        }
        
        return true;
    }

    public void Save()
    {
        try
        {
            if (!Directory.Exists(AppFolderPath))
            {
                Directory.CreateDirectory(AppFolderPath);
            }

            // Serializes every public property, including each account's computed Name, and
            // overwrites the file in full.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFilePath, json);
            // Only reached after the write succeeds, so the shared instance matches what is on
            // disk.
            Settings.UserSettings = this;
        }
        catch (Exception e)
        {
            DarkMessageBox.Show("Error saving settings: " + e.Message, String.Empty);
        }
    }

    public static UserSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return null; // Return null if the settings file doesn't exist
            }

            var json = File.ReadAllText(SettingsFilePath);
            var settings = JsonSerializer.Deserialize<UserSettings>(json);
            
            // Check if there is old stored data and add it to new model
            if (!string.IsNullOrWhiteSpace(settings?.Username))
            {
                // The old top-level credentials become the only account, replacing any Accounts
                // list read from the file.
                UserAccount newAcc = new UserAccount
                {
                    Username = settings.Username, Email = settings.Email,
                    EncryptedPassword = settings.EncryptedPassword,
                    GitToken = settings.GitToken, AccountType = "GitLab Self Hosted"
                };
                settings.Accounts = new List<UserAccount> { newAcc };
                // The old Username and token are cleared, so this migration runs only once.
                settings.Username = string.Empty;
                settings.GitToken = string.Empty;

                // The old project path becomes the first repository mapping, tied to the new
                // account by its Name.
                if (!string.IsNullOrWhiteSpace(settings?.UnityProjectPath))
                {
                    settings.RepoAccounts = new List<RepoAccountMap>
                        { new RepoAccountMap
                            { RepoPath = settings?.UnityProjectPath, 
                              AccountName = settings.Accounts.FirstOrDefault().Name 
                            }};
                    settings.UnityProjectPath = string.Empty;
                }
            }

            // Keeps Accounts non-null when the JSON held an explicit null for it.
            settings.Accounts ??= new List<UserAccount>();
            return settings;
        }
        catch (Exception e)
        {
            DarkMessageBox.Show("Error loading settings: " + e.Message, String.Empty);
            return null;
        }
    }

    public string GetRepoPath()
    {
        if (RepoAccounts == null || RepoAccounts.Count == 0)
        {
            return null;
        }
        
        // SelectedRepoPathIndex must lie within RepoAccounts; with two mappings, 0 and 1 pick the
        // first and second paths.
        return RepoAccounts[SelectedRepoPathIndex].RepoPath;
    }

    public string GetDecryptedPassword()
    {
        // Reads the shared Settings.UserSettings instance, which Save assigns, rather than this
        // one, and needs an active account to exist.
        return CryptoHelper.DecryptString(Settings.UserSettings.GetActiveAccount().EncryptedPassword);
    }

    public string GetDecryptedToken()
    {
        return CryptoHelper.DecryptString(Settings.UserSettings.GetActiveAccount().GitToken);
    }
}
