/*
 * Exercises UserSettings directly, without a view model: how the selected repository picks its
 * account, when Validate passes, and that tokens round-trip through CryptoHelper.
 */
using GitHammer.Helpers;

namespace GitHammer.Tests;

/// <summary>
/// The rules every job checks first: which account is active, and whether the settings are complete.
/// </summary>
public class SettingsRulesTests
{
    /// <summary>
    /// Each repository maps to GitHub@anna, matching the single account, so the account is found
    /// unless a test changes the map.
    /// </summary>
    private static UserSettings SettingsWith(string gitToken, params string[] repoPaths) => new()
    {
        Accounts = [new UserAccount { AccountType = "GitHub", Username = "anna", Email = "anna@example.com", GitToken = gitToken }],
        RepoAccounts = repoPaths.Select(p => new RepoAccountMap { RepoPath = p, AccountName = "GitHub@anna" }).ToList()
    };

    [Fact]
    public void ACompleteAccountIsActiveAndValid()
    {
        var settings = SettingsWith(CryptoHelper.EncryptString("secret"), "/work/game");

        Assert.Equal("anna", settings.GetActiveAccount().Username);
        Assert.True(settings.Validate());
    }

    [Fact]
    public void AnAccountWithoutTokenOrARepositoryLessSetupIsInvalid()
    {
        Assert.False(SettingsWith("", "/work/game").Validate());

        // With no repository mapped there is no path to select, and so no active account either.
        var noRepository = SettingsWith(CryptoHelper.EncryptString("secret"));
        Assert.Null(noRepository.GetRepoPath());
        Assert.Null(noRepository.GetActiveAccount());
        Assert.False(noRepository.Validate());
    }

    [Fact]
    public void TheActiveAccountFollowsTheSelectedRepository()
    {
        var settings = SettingsWith(CryptoHelper.EncryptString("secret"), "/work/game", "/work/tools");
        // The second repository now names an account that does not exist, so selecting it leaves
        // no active account, which Validate rejects.
        settings.RepoAccounts[1].AccountName = "GitLab@ben";
        settings.SelectedRepoPathIndex = 1;

        Assert.Equal("/work/tools", settings.GetRepoPath());
        Assert.Null(settings.GetActiveAccount());
        Assert.False(settings.Validate());
    }

    [Fact]
    public void AStoredTokenDecryptsToWhatWasTyped()
    {
        var account = new UserAccount { GitToken = CryptoHelper.EncryptString("glpat-123") };

        // What is stored is the ciphertext, never the typed token.
        Assert.NotEqual("glpat-123", account.GitToken);
        Assert.Equal("glpat-123", account.GetDecryptedToken());
    }
}
