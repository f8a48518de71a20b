/*
 * Drives the main window view model through startup, repository switching and status refresh,
 * using real clones made by TempRepos. Every test builds its settings through ViewModelFor before
 * it constructs the view model. FakeDialogs records error messages, so a test can assert that no
 * job reported a failure. FakeSettings keeps everything in memory, and saving does nothing.
 */
using GitHammer.Helpers;
using GitHammer.Services;
using GitHammer.ViewModels;

namespace GitHammer.Tests;

/// <summary>
/// The view model's start and switch-repository jobs, with the real git adapter on temp
/// repositories. The real settings, dialog and sound services need WPF, so small doubles stand in.
/// </summary>
public class MainWindowViewModelTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh origin and clones, deleted again in Dispose.
    /// </summary>
    private readonly TempRepos _repos = new();
    private readonly FakeSettings _settings = new();
    private readonly FakeDialogs _dialogs = new();

    public void Dispose() => _repos.Dispose();

    private MainWindowViewModel ViewModelFor(params string[] repoPaths)
    {
        // There is one expert account. Every repository maps to GitHub@anna, which pairs this
        // account's type and username, so the account is found for whichever repository is
        // selected. The token is stored encrypted, as the settings rules expect.
        _settings.CurrentSettings = new UserSettings
        {
            ExpertiseLevel = "Expert",
            Accounts = [new UserAccount { AccountType = "GitHub", Username = "anna", Email = "anna@example.com", GitToken = CryptoHelper.EncryptString("secret") }],
            RepoAccounts = repoPaths.Select(p => new RepoAccountMap { RepoPath = p, AccountName = "GitHub@anna" }).ToList()
        };
        // The view model works from the settings object held by _settings, so edits made after
        // this call still reach it; the incomplete-settings test relies on that.
        return new MainWindowViewModel(_settings, _dialogs, new SilentSounds());
    }

    [Fact]
    public async Task InitializeAsync_ShowsProjectBranchAndPendingChanges()
    {
        var path = _repos.Clone("game");
        // One modified tracked file is what produces the expected text "1 Pending change".
        File.WriteAllText(Path.Combine(path, "README.md"), "changed\n");
        var viewModel = ViewModelFor(path);

        await viewModel.InitializeAsync();

        Assert.Empty(_dialogs.Errors);
        // Only the prefix is checked, so the name may hold more text after the path.
        Assert.StartsWith(path, viewModel.ProjectName);
        Assert.Equal("main", viewModel.BranchName);
        Assert.Equal("1 Pending change", viewModel.StatusText);
        Assert.True(viewModel.IsSubmitEnabled);
        // A fresh clone on main offers starting a feature but not finishing one.
        Assert.True(viewModel.IsWorkOnFeatureVisible);
        Assert.False(viewModel.IsFinishFeatureVisible);
    }

    [Fact]
    public async Task SwitchRepositoryAsync_MovesToTheOtherRepository()
    {
        var game = _repos.Clone("game");
        var tools = _repos.Clone("tools");
        var viewModel = ViewModelFor(game, tools);
        await viewModel.InitializeAsync();

        await viewModel.SwitchRepositoryAsync(tools);

        Assert.Empty(_dialogs.Errors);
        // Index 1 because tools is the second path passed to ViewModelFor; FakeSettings writes the
        // index straight into the settings.
        Assert.Equal(1, _settings.CurrentSettings!.SelectedRepoPathIndex);
        Assert.StartsWith(tools, viewModel.ProjectName);
        // Both mapped repositories stay listed after the switch.
        Assert.Equal(2, viewModel.RepositoryAccounts.Count);
    }

    [Fact]
    public async Task SwitchRepositoryAsync_ToAMissingFolder_LetsGoOfThePreviousRepository()
    {
        var game = _repos.Clone("game");
        // This folder is mapped in settings but never created, so the switch targets a path that
        // holds no repository.
        var missing = Path.Combine(_repos.Root, "not-cloned-yet");
        var viewModel = ViewModelFor(game, missing);
        await viewModel.InitializeAsync();

        await viewModel.SwitchRepositoryAsync(missing);
        // The game repository is changed after leaving it: if the view model still held game, this
        // refresh would report 1 Pending change and enable submit.
        File.WriteAllText(Path.Combine(game, "README.md"), "changed\n");
        await viewModel.UpdateStatusAsync();

        Assert.False(viewModel.IsSubmitEnabled);
        Assert.NotEqual("1 Pending change", viewModel.StatusText);
    }

    [Fact]
    public async Task InitializeAsync_WithIncompleteSettings_LeavesTheRepositoryAlone()
    {
        var path = _repos.Clone("game");
        var viewModel = ViewModelFor(path);
        // Blanking the token after ViewModelFor makes Validate fail, so InitializeAsync must not
        // open the repository at all.
        _settings.CurrentSettings!.Accounts[0].GitToken = "";

        await viewModel.InitializeAsync();

        Assert.Null(viewModel.ProjectName);
        Assert.False(viewModel.IsSubmitEnabled);
        Assert.False(viewModel.IsWorkOnFeatureVisible);
    }

    [Fact]
    public async Task UpdateStatusAsync_ShowsAMergeInProgressInsteadOfTheChangeCount()
    {
        var path = _repos.Clone("game");
        // Origin's main gets a README change the local clone has not seen, and the clone then
        // commits a different README. The histories diverge on the same lines, so a pull cannot
        // merge cleanly.
        _repos.PushFromAnotherClone("README.md", "theirs\n", "Their readme");
        TempRepos.Commit(path, "README.md", "mine\n", "My readme");
        var viewModel = ViewModelFor(path);
        await viewModel.InitializeAsync();
        // A separate adapter on the same path performs the pull. False marks the failed merge and
        // leaves the repository mid-merge, which the view model must find on its own refresh.
        Assert.False(await new GitRepositoryManagerAdapter(path).PullChangesAsync("main", "anna", "secret", "anna@example.com"));

        await viewModel.UpdateStatusAsync();

        Assert.Equal("Merge", viewModel.StatusText);
    }

    /// <summary>
    /// All members but ValidateSettings use the null-forgiving operator, so CurrentSettings must be
    /// set first; ViewModelFor does that.
    /// </summary>
    private sealed class FakeSettings : IUserSettingsService
    {
        public UserSettings? CurrentSettings { get; set; }
        public UserAccount GetActiveAccount() => CurrentSettings!.GetActiveAccount();
        public string GetRepoPath() => CurrentSettings!.GetRepoPath();
        public bool ValidateSettings() => CurrentSettings?.Validate() ?? false;
        public void SaveSettings() { }
        public void UpdateRepositoryIndex(int index) => CurrentSettings!.SelectedRepoPathIndex = index;
    }

    private sealed class FakeDialogs : IDialogService
    {
        public List<string> Errors { get; } = [];
        public Task ShowErrorAsync(string message, string title = "Error")
        {
            Errors.Add(message);
            return Task.CompletedTask;
        }
        public Task ShowMessageAsync(string message) => Task.CompletedTask;
        /// <summary>
        /// Answers every prompt with null.
        /// </summary>
        public Task<string?> ShowInputDialogAsync(string prompt, string title) => Task.FromResult<string?>(null);
        /// <summary>
        /// Runs the work at once with a progress sink nobody reads, so jobs that show progress
        /// finish without any window.
        /// </summary>
        public Task<T> ShowProgressDialogAsync<T>(string message, string title, Func<IProgress<double>, Task<T>> work) =>
            work(new Progress<double>());
    }

    private sealed class SilentSounds : ISoundService
    {
        public void PlayMouseOverBtnSfx() { }
        public void PlaySecondaryMouseOverBtnSfx() { }
        public void PlayClickBtnSfx() { }
        public void PlayErrSfx() { }
        public void PlayElevatorMusic() { }
        public void StopElevatorMusic() { }
        public void Dispose() { }
    }
}
