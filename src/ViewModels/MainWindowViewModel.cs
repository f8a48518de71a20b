/*
 * Drives the main window of a Git client: it holds bindable status, branch, version and
 * button-visibility properties and routes button presses to async workflows through relay
 * commands. Each workflow reads the active account and repository path from the settings service,
 * runs Git operations through an IGitRepositoryManager cached per folder path, and reports through
 * the dialog and sound services. InitializeAsync must succeed before UpdateStatusAsync does
 * anything. The submit, view-changes and finish-feature flows require that a current manager was
 * already set by initialization, start or clone. Windows this class cannot open itself (changes,
 * settings, history, branch creation, restart) are requested through events that subscribers
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using GitHammer.Containers;
using GitHammer.Helpers;
using GitHammer.Helpers.Git.Models;
using GitHammer.Resources;
using GitHammer.Services;
using GitHammer.Util;
using LibGit2Sharp;

namespace GitHammer.ViewModels;

public class MainWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Managers keyed by the repository folder path exactly as given. Entries are only ever added,
    /// so switching back to a repository reuses its earlier manager.
    /// </summary>
    private readonly Dictionary<string, IGitRepositoryManager> _repositoryManagers = new();
    private readonly IUserSettingsService _userSettingsService;
    private readonly IDialogService _dialogService;
    private readonly ISoundService _soundService;
    /// <summary>
    /// Manager for the repository on screen. It is null until InitializeAsync, StartWorkingAsync or
    /// a clone sets it, and InitializeAsync sets it back to null when it finds no usable folder.
    /// </summary>
    private IGitRepositoryManager? _currentRepositoryManager;
    /// <summary>
    /// This gates UpdateStatusAsync. It is set only after a successful fetch and info read in
    /// InitializeAsync, and reset there when the repository folder is missing.
    /// </summary>
    private bool _hasBeenInitialized;
    /// <summary>
    /// GetAssemblyVersion returns this in place of a version number when the executing assembly
    /// reports none.
    /// </summary>
    private const string VersionPostFix = " (alpha 2)";

    // Observable properties
    private string? _projectName;
    private string? _statusText;
    private string? _branchName;
    private string? _versionText;
    private bool _isSubmitEnabled;
    private bool _isViewChangesEnabled;
    private bool _isWorkOnFeatureVisible;
    private bool _isFinishFeatureVisible;
    private bool _isBranchInfoVisible;


    /// <summary>
    /// Every setter goes through SetProperty, so assigning the value a property already holds
    /// raises no change notification.
    /// </summary>
    public string? ProjectName { get => _projectName; set => SetProperty(ref _projectName, value); }
    public string? StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public string? BranchName { get => _branchName; set => SetProperty(ref _branchName, value); }
    public string? VersionText { get => _versionText; set => SetProperty(ref _versionText, value); }
    public bool IsSubmitEnabled { get => _isSubmitEnabled; set => SetProperty(ref _isSubmitEnabled, value); }
    public bool IsViewChangesEnabled { get => _isViewChangesEnabled; set => SetProperty(ref _isViewChangesEnabled, value); }
    
    /// <summary>
    /// The three visibility flags are set together by UpdateFeatureButtonsVisibility and cleared by
    /// UpdateUIForInvalidSettings.
    /// </summary>
    public bool IsWorkOnFeatureVisible 
    { 
        get => _isWorkOnFeatureVisible;
        set => SetProperty(ref _isWorkOnFeatureVisible, value);
    }

    public bool IsFinishFeatureVisible 
    { 
        get => _isFinishFeatureVisible;
        set => SetProperty(ref _isFinishFeatureVisible, value);
    }
    
    public bool IsBranchInfoVisible 
    { 
        get => _isBranchInfoVisible;
        set => SetProperty(ref _isBranchInfoVisible, value);
    }

    // Commands
    public ICommand StartWorkingCommand { get; }
    public ICommand SubmitWorkCommand { get; }
    public ICommand ViewChangesCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowHistoryCommand { get; }
    public ICommand WorkOnFeatureCommand { get; }
    public ICommand FinishFeatureCommand { get; }
    public ICommand SwitchRepositoryCommand { get; }
    public ICommand DonateCommand { get; }
    public ICommand ChangeLanguageCommand { get; }

    // Collections
    public ObservableCollection<RepoAccountMap> RepositoryAccounts { get; } = new();

    public MainWindowViewModel(
        IUserSettingsService userSettingsService,
        IDialogService dialogService,
        ISoundService soundService)
    {
        _userSettingsService = userSettingsService;
        _dialogService = dialogService;
        _soundService = soundService;

        // The async lambdas become plain Action delegates, so Execute returns at the workflow's
        // first pending await and the UI thread is not blocked while Git work runs.
        StartWorkingCommand = new RelayCommand(async () => await StartWorkingAsync());
        SubmitWorkCommand = new RelayCommand(async () => await SubmitWorkAsync());
        ViewChangesCommand = new RelayCommand(async () => await ViewChangesAsync());
        ShowSettingsCommand = new RelayCommand(async () => await ShowSettingsAsync());
        ShowHistoryCommand = new RelayCommand(async () => await ShowHistoryAsync());
        WorkOnFeatureCommand = new RelayCommand(async () => await WorkOnFeatureAsync());
        FinishFeatureCommand = new RelayCommand(async () => await FinishFeatureAsync());
        // The command parameter arrives cast to string and is used as the repository path to
        // switch to.
        SwitchRepositoryCommand = new RelayCommand<string>(async path => await SwitchRepositoryAsync(path));
        DonateCommand = new RelayCommand(OpenDonationUrl);
        ChangeLanguageCommand = new RelayCommand(ChangeLanguage);

        VersionText = "v." + GetAssemblyVersion() + "  (alpha 2)";
        // Fills the repository switcher from the settings as loaded now, before any
        // initialization.
        RefreshRepositoryList();
    }

    /// <summary>
    /// Invalid settings only clear the buttons and show no dialog. With a usable folder it fetches
    /// using the active account, fills name, status and branch from the project info, marks itself
    /// initialized, then runs UpdateStatusAsync, which fetches a second time. If the fetch or the
    /// info read throws, _hasBeenInitialized keeps its previous value while
    /// _currentRepositoryManager already points at the new path.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!_userSettingsService.ValidateSettings())
        {
            UpdateUIForInvalidSettings();
            return;
        }

        try
        {
            var repoPath = _userSettingsService.GetRepoPath();
            // A blank or missing path returns without a dialog, and the previous repository is
            // let go so status, submit and finish don't act on it.
            if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath))
            {
                _currentRepositoryManager = null;
                _hasBeenInitialized = false;
                UpdateUIForInvalidSettings();
                return;
            }

            // Reuses the cached manager for this exact path if there is one.
            _currentRepositoryManager = GetOrCreateRepositoryManager(repoPath);
            var account = _userSettingsService.GetActiveAccount();
            await _currentRepositoryManager.FetchChangesAsync(account.Username, account.GetDecryptedToken());

            var info = await _currentRepositoryManager.GetProjectInfoAsync();
            UpdateUIWithProjectInfo(info);

            _hasBeenInitialized = true;
            await UpdateStatusAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync($"Error initializing: {ex.Message}");
        }
    }

    /// <summary>
    /// While a Git operation is in progress, its name becomes the status and the submit and view
    /// buttons keep their earlier state. Otherwise the pending change count drives the text and
    /// both buttons. For example, 1 change gives "1 Pending change", 3 give "3 Pending changes",
    /// and 0 gives the localized no-changes text and disables both buttons.
    /// </summary>
    public async Task UpdateStatusAsync()
    {
        if (!_hasBeenInitialized || _currentRepositoryManager == null)
            return;

        try
        {
            var account = _userSettingsService.GetActiveAccount();
            await _currentRepositoryManager.FetchChangesAsync(account.Username, account.GetDecryptedToken());
            
            var info = await _currentRepositoryManager.GetProjectInfoAsync();
            
            // "None" is matched as an exact, case-sensitive string.
            if (info.CurrOperation != "None")
            {
                StatusText = info.CurrOperation;
            }
            else
            {
                var changes = await _currentRepositoryManager.GetChangesAsync();
                var changeCount = changes.Count;
                StatusText = changeCount > 0 
                    ? $"{changeCount} Pending change{(changeCount > 1 ? "s" : "")}"
                    : Resource.No_pending_changes;

                IsSubmitEnabled = changeCount > 0;
                IsViewChangesEnabled = changeCount > 0;
            }

            // Branch name and feature buttons are refreshed in both cases.
            BranchName = info.CurrBranch;
            UpdateFeatureButtonsVisibility(info);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync($"Error updating status: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the project onto the machine or brings it up to date. A blank, missing or empty folder
    /// leads to a clone, either from the selected entry's remote URL or from a URL the user types;
    /// an empty input ends without a message. Otherwise it fetches and pulls the current branch,
    /// and only a successful pull hands the folder to AutoLauncher.TryAutoOpenEngine.
    /// </summary>
    public async Task StartWorkingAsync()
    {
        _soundService.PlayClickBtnSfx();
        if (!_userSettingsService.ValidateSettings())
        {
            _soundService.PlayErrSfx();
            await _dialogService.ShowErrorAsync(Resource.Settings_missing__please_configure_the_App);
            return;
        }

        try
        {
            var repositoryPath = _userSettingsService.GetRepoPath();

            if (string.IsNullOrWhiteSpace(repositoryPath) ||
                !Directory.Exists(repositoryPath) ||
                Directory.GetFiles(repositoryPath).Length == 0)
            {
                // The entry is picked by SelectedRepoPathIndex, and both CurrentSettings and
                // RepoAccounts are taken as non-null here.
                var currRepo = _userSettingsService.CurrentSettings!.RepoAccounts![
                    _userSettingsService.CurrentSettings.SelectedRepoPathIndex];

                if (currRepo != null && !string.IsNullOrWhiteSpace(currRepo.RemoteRepo))
                {
                    await CloneRepositoryAsync(currRepo);
                    return;
                }

                var repoUrl = await _dialogService.ShowInputDialogAsync(
                    "Enter repository URL:",
                    "Clone Repository");

                if (!string.IsNullOrWhiteSpace(repoUrl))
                    await CloneRepositoryAsync(repoUrl);

                return;
            }

            _soundService.PlayElevatorMusic();
            // The finally block below restores the cursor and stops the music on every exit,
            // including the early return after a successful pull and any exception.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var account = _userSettingsService.GetActiveAccount();
                _currentRepositoryManager = GetOrCreateRepositoryManager(repositoryPath);

                // Project info is read before the fetch, so the branch pulled is the one checked
                // out locally at that moment.
                var info = await _currentRepositoryManager.GetProjectInfoAsync();
                await _currentRepositoryManager.FetchChangesAsync(account.Username, account.GetDecryptedToken());

                if (await _currentRepositoryManager.PullChangesAsync(
                    info.CurrBranch,
                    account.Username,
                    account.GetDecryptedToken(),
                    account.Email))
                {
                    AutoLauncher.TryAutoOpenEngine(repositoryPath);
                    return;
                }

                await _dialogService.ShowErrorAsync(Resource.Error__Project_could_not_be_updated);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _soundService.StopElevatorMusic();
            }
        }
        catch (Exception ex)
        {
            _soundService.PlayErrSfx();
            await _dialogService.ShowErrorAsync(Resource.Error_updating_project_0_ + " " + ex.Message);
        }
    }

    /// <summary>
    /// Runs its steps in a fixed order: ask for a message, fetch, publish or pull the branch,
    /// commit, push. A blank message stops before any Git call, and each failing step shows its own
    /// error and skips everything after it. The pull runs while the local work is still
    /// uncommitted.
    /// </summary>
    public async Task SubmitWorkAsync()
    {
        _soundService.PlayClickBtnSfx();
        if (!_userSettingsService.ValidateSettings())
        {
            _soundService.PlayErrSfx();
            await _dialogService.ShowErrorAsync(Resource.Settings_missing__please_configure_the_App);
            return;
        }

        try
        {
            var commitMessage = await _dialogService.ShowInputDialogAsync(
                Resource.Enter_commit_message,
                Resource.SubmitMyWork);

            if (string.IsNullOrWhiteSpace(commitMessage))
            {
                await _dialogService.ShowErrorAsync(Resource.Please_provide_a_commit_message_);
                return;
            }

            _soundService.PlayElevatorMusic();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var account = _userSettingsService.GetActiveAccount();
                // Requires a current manager set earlier by InitializeAsync, StartWorkingAsync or
                // a clone.
                var info = await _currentRepositoryManager!.GetProjectInfoAsync();

                if (!await _currentRepositoryManager.FetchChangesAsync(account.Username, account.GetDecryptedToken()))
                {
                    await _dialogService.ShowErrorAsync(Resource.Failed_to_fetch_changes);
                    return;
                }

                // A branch the remote does not have yet is pushed, and no pull happens; a branch
                // that exists remotely is pulled instead.
                if (!await _currentRepositoryManager.BranchExistsOnRemoteAsync(info.CurrBranch))
                {
                    if (!await _currentRepositoryManager.PushBranchAsync(
                        info.CurrBranch,
                        account.Username,
                        account.GetDecryptedToken()))
                    {
                        await _dialogService.ShowErrorAsync(Resource.Failed_to_push_branch);
                        return;
                    }
                }
                else if (!await _currentRepositoryManager.PullChangesAsync(
                    info.CurrBranch,
                    account.Username,
                    account.GetDecryptedToken(),
                    account.Email))
                {
                    await _dialogService.ShowErrorAsync(Resource.Failed_to_pull_changes);
                    return;
                }

                if (!await _currentRepositoryManager.CommitChangesAsync(
                    commitMessage,
                    account.Username,
                    account.Email))
                {
                    await _dialogService.ShowErrorAsync(Resource.Failed_to_commit_changes);
                    return;
                }

                // The push result only picks the success or error message; the method ends either
                // way.
                var pushed = await _currentRepositoryManager.PushChangesAsync(
                    info.CurrBranch,
                    account.Username,
                    account.GetDecryptedToken());

                await _dialogService.ShowMessageAsync(
                    pushed ? Resource.Work_submitted_successfully_ : Resource.There_was_an_error_submitting_your_work___);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _soundService.StopElevatorMusic();
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync(Resource.Error_submitting_work__0_ + " " + ex.Message);
        }
    }

    /// <summary>
    /// Hands the pending change list to subscribers of ShowChangesRequested. Unlike the start and
    /// submit flows, it plays no error sound when settings are invalid.
    /// </summary>
    public async Task ViewChangesAsync()
    {
        _soundService.PlayClickBtnSfx();
        if (!_userSettingsService.ValidateSettings())
        {
            await _dialogService.ShowErrorAsync(Resource.Settings_missing__please_configure_the_App);
            return;
        }

        try
        {
            OnShowChangesRequested(await _currentRepositoryManager!.GetChangesAsync());
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync($"Error viewing changes: {ex.Message}");
        }
    }

    /// <summary>
    /// This method and the history and branch-creation methods below only play the click sound and
    /// raise their event; any subscriber does the rest.
    /// </summary>
    public async Task ShowSettingsAsync()
    {
        _soundService.PlayClickBtnSfx();
        OnShowSettingsRequested();
    }

    public async Task ShowHistoryAsync()
    {
        _soundService.PlayClickBtnSfx();
        OnShowHistoryRequested();
    }

    public async Task WorkOnFeatureAsync()
    {
        _soundService.PlayClickBtnSfx(); 
        OnCreateBranchRequested();
    }

    /// <summary>
    /// Refuses while any change is pending, then counts the commits on the current branch whose SHA
    /// is not in origin/main; zero means there is nothing to finish. For example, if origin/main
    /// holds A,B and the branch holds A,B,C,D, the count is 2 and a squash is offered first. A
    /// blank squash message skips the squash but still rebases and merges.
    /// </summary>
    public async Task FinishFeatureAsync()
    {
        _soundService.PlayClickBtnSfx();
        try
        {
            var changes = await _currentRepositoryManager!.GetChangesAsync();
            if (changes.Count > 0)
            {
                await _dialogService.ShowErrorAsync(
                    string.Format(Resource.You_still_have_X_items_to_submit_or_revert, changes.Count));
                return;
            }

            var info = await _currentRepositoryManager.GetProjectInfoAsync();
            var currBranchName = info.CurrBranch;
        
            var branches = await _currentRepositoryManager.GetBranchesWithDetailedCommitsAsync();
            // Main is matched only by the remote-tracking name origin/main, while the current
            // branch is matched by its local name; both comparisons ignore case.
            var mainBranch = branches.FirstOrDefault(b => b.Name.Equals("origin/main", StringComparison.OrdinalIgnoreCase));
            var currentBranch = branches.FirstOrDefault(b => b.Name.Equals(currBranchName, StringComparison.OrdinalIgnoreCase));

            if (mainBranch == null || currentBranch == null)
            {
                await _dialogService.ShowErrorAsync(Resource.Could_not_find_required_branches);
                return;
            }

            // A hash set keeps each membership check constant time, so counting is one pass over
            // each branch's commits.
            var mainBranchCommitSHAs = new HashSet<string>(mainBranch.Commits.Select(c => c.CommitSha));
            var newCommitsCount = currentBranch.Commits.Count(commit => !mainBranchCommitSHAs.Contains(commit.CommitSha));

            if (newCommitsCount == 0)
            {
                await _dialogService.ShowErrorAsync(Resource.No_Work_has_been_submitted_yet);
                return;
            }

            // Exceptions from the squash or the merge reach the outer catch after this finally has
            // reset the cursor and the music.
            try
            {
                _soundService.PlayElevatorMusic();
                Mouse.OverrideCursor = Cursors.Wait;
                var account = _userSettingsService.GetActiveAccount();
                if (newCommitsCount >= 2)
                {
                    var squashMessage = await _dialogService.ShowInputDialogAsync(
                        Resource.Enter_squash_message,
                        Resource.Squash_Commits);

                    if (!string.IsNullOrWhiteSpace(squashMessage))
                    {
                        // The squash commit's signature is built from the active account's name
                        // and email, using the current local time.
                        await _currentRepositoryManager.SquashAllCommitsAsync(
                            currBranchName,
                            squashMessage,
                            new Signature(new Identity(account.Username, account.Email), DateTimeOffset.Now));
                    }
                }

                var success = await _currentRepositoryManager.RebaseAndMergeIntoMainAsync(
                    currBranchName,
                    account.Username,
                    account.GetDecryptedToken(),
                    account.Email);

                await _dialogService.ShowMessageAsync(
                    success ? Resource.Feature_back_into_main : Resource.Error__There_was_an_error_getting_the_feature_back_into_main);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _soundService.StopElevatorMusic();
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync(Resource.Error__There_was_an_error_getting_the_feature_back_into_main + " " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when given the current path or a path not found in RepoAccounts, and paths are
    /// compared by exact string equality. Otherwise it asks other windows to close, stores the new
    /// index, clones into an empty existing folder that has a remote URL, then re-initializes.
    /// After a successful clone, InitializeAsync runs twice: once inside the clone and once here.
    /// </summary>
    public async Task SwitchRepositoryAsync(string repoPath)
    {
        if (repoPath == _userSettingsService.GetRepoPath())
            return;

        var repoIndex = _userSettingsService.CurrentSettings!.RepoAccounts!.FindIndex(r => r.RepoPath == repoPath);
        if (repoIndex == -1)
            return;

        OnCloseAllWindowsRequested();
        _userSettingsService.UpdateRepositoryIndex(repoIndex);

        var currRepo = _userSettingsService.CurrentSettings!.RepoAccounts![repoIndex];
        var confirmedRepoPath = currRepo.RepoPath;

        // A missing folder does not lead to a clone here; only an existing folder with no files at
        // its top level does.
        if (!string.IsNullOrWhiteSpace(currRepo.RemoteRepo) &&
            Directory.Exists(confirmedRepoPath) &&
            Directory.GetFiles(confirmedRepoPath).Length == 0)
        {
            await CloneRepositoryAsync(currRepo);
        }

        await InitializeAsync();
        RefreshRepositoryList();
    }

    /// <summary>
    /// Shell execute lets the system's default handler open the donation page.
    /// </summary>
    private void OpenDonationUrl()
    {
        _soundService.PlayClickBtnSfx();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://www.paypal.com/donate/?business=YOUR_PAYPAL_BUSINESS_ID&no_recurring=0&item_name=GIT+Hammer&currency_code=CHF",
            UseShellExecute = true
        });
    }
    /// <summary>
    /// Clears the stored language, marks it to be saved and persists the settings, then requests a
    /// restart. When CurrentSettings is null, only the restart is requested.
    /// </summary>
    private void ChangeLanguage()
    {
        _soundService.PlayClickBtnSfx();

        // Reset the language in user settings
        if (_userSettingsService.CurrentSettings != null)
        {
            _userSettingsService.CurrentSettings.Language = "";
            _userSettingsService.CurrentSettings.SaveLanguage = true;
            _userSettingsService.SaveSettings();
        }

        OnRestartApplicationRequested();
    }

    /// <summary>
    /// Only the entry's RemoteRepo is used. The target folder comes from the selected path in
    /// settings, which is why SwitchRepositoryAsync stores the new index before calling this.
    /// </summary>
    private async Task CloneRepositoryAsync(RepoAccountMap repo)
    {
        await CloneRepositoryAsync(repo.RemoteRepo);
    }

    /// <summary>
    /// Clones into the selected path and refuses a folder that already has files at its top level.
    /// The manager for that path becomes current, clone progress events drive the progress dialog,
    /// and any result above zero counts as success and leads to InitializeAsync.
    /// </summary>
    private async Task CloneRepositoryAsync(string repositoryUrl)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            _soundService.PlayElevatorMusic();
            var selectedRepository = _userSettingsService.GetRepoPath();

            if (Directory.Exists(selectedRepository) && Directory.GetFiles(selectedRepository).Length > 0)
            {
                await _dialogService.ShowErrorAsync(Resource.Folder_already_exists_and_is_not_empty, Resource.Local_Folder_not_empty);
                return;
            }

            // Works like GetOrCreateRepositoryManager, except that the out parameter writes
            // straight into _currentRepositoryManager.
            if (!_repositoryManagers.TryGetValue(selectedRepository, out _currentRepositoryManager))
            {
                _currentRepositoryManager = new GitRepositoryManagerAdapter(selectedRepository);
                _repositoryManagers[selectedRepository] = _currentRepositoryManager;
            }

            var account = _userSettingsService.GetActiveAccount();
            var result = await _dialogService.ShowProgressDialogAsync(
                string.Format(Resource.Starting_to_download_Project_from__X__into__Y, repositoryUrl, selectedRepository),
                Resource.Downloading___,
                async progress => 
                {
                    // For example, 50 of 200 gives 25 percent. Because the division is done in
                    // double, a Total of 0 yields NaN or infinity rather than an exception.
                    EventHandler<CloneProgressEventArgs> onProgress = (_, e) => 
                        progress.Report(((double)e.Progress / e.Total) * 100);
                    _currentRepositoryManager.CloneProgressChanged += onProgress;

                    var cloned = await _currentRepositoryManager.CloneRepositoryAsync(
                        repositoryUrl,
                        selectedRepository,
                        account.Username,
                        account.GetDecryptedToken());
                    // Removed again, so a later clone with the same cached manager reports once
                    _currentRepositoryManager.CloneProgressChanged -= onProgress;
                    return cloned;
                });

            if (result > 0)
            {
                await _dialogService.ShowMessageAsync(Resource.Repository_cloned_successfully);
                await InitializeAsync();
            }
            else
            {
                await _dialogService.ShowErrorAsync(Resource.Failed_to_clone_the_repository);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync($"Unexpected Error: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early return for a non-empty folder.
            Mouse.OverrideCursor = null;
            _soundService.StopElevatorMusic();
        }
    }

    /// <summary>
    /// Keys are exact path strings, so two spellings of the same folder get separate managers.
    /// </summary>
    private IGitRepositoryManager GetOrCreateRepositoryManager(string repositoryPath)
    {
        if (!_repositoryManagers.TryGetValue(repositoryPath, out var manager))
        {
            manager = new GitRepositoryManagerAdapter(repositoryPath);
            _repositoryManagers[repositoryPath] = manager;
        }
        return manager;
    }

    /// <summary>
    /// Hides the feature and branch controls and disables submit and view; project name, status and
    /// branch text keep their last values.
    /// </summary>
    private void UpdateUIForInvalidSettings()
    {
        IsWorkOnFeatureVisible = false;
        IsFinishFeatureVisible = false;
        IsBranchInfoVisible = false;
        IsSubmitEnabled = false;
        IsViewChangesEnabled = false;
    }

    /// <summary>
    /// Status starts as the raw CurrOperation value, and InitializeAsync replaces it right after
    /// through UpdateStatusAsync.
    /// </summary>
    private void UpdateUIWithProjectInfo(ProjectInfo info)
    {
        ProjectName = info.WorkingDirectory;
        StatusText = info.CurrOperation;
        BranchName = info.CurrBranch;
        UpdateFeatureButtonsVisibility(info);
    }

    /// <summary>
    /// Leaves visibility as it is when no expertise level is set. Any level other than Beginner
    /// (ignoring case) shows branch info and exactly one feature button, chosen by whether the
    /// branch name contains main anywhere. For example, on main-fix the work-on-feature button
    /// shows, and on feature/login the finish button shows.
    /// </summary>
    private void UpdateFeatureButtonsVisibility(ProjectInfo info)
    {
        if (_userSettingsService.CurrentSettings == null || 
            string.IsNullOrWhiteSpace(_userSettingsService.CurrentSettings.ExpertiseLevel))
            return;

        bool isBeginner = _userSettingsService.CurrentSettings.ExpertiseLevel
            .Equals("Beginner", StringComparison.OrdinalIgnoreCase);
        
        IsBranchInfoVisible = !isBeginner;
        IsWorkOnFeatureVisible = !isBeginner && info.CurrBranch.Contains("main", StringComparison.OrdinalIgnoreCase);
        IsFinishFeatureVisible = !isBeginner && !info.CurrBranch.Contains("main", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The collection is cleared and refilled in place rather than replaced, so existing bindings
    /// see a reset followed by adds.
    /// </summary>
    private void RefreshRepositoryList()
    {
        RepositoryAccounts.Clear();
        if (_userSettingsService.CurrentSettings?.RepoAccounts != null)
        {
            foreach (var account in _userSettingsService.CurrentSettings.RepoAccounts)
            {
                RepositoryAccounts.Add(account);
            }
        }
    }

    private static string GetAssemblyVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? VersionPostFix;
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Uses the type's default equality, so an equal value returns false and raises nothing. The
    /// property name is filled in through CallerMemberName.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    /// <summary>
    /// Each request event is raised with a null-conditional invoke, so nothing happens when no
    /// handler is subscribed.
    /// </summary>
    public event EventHandler<List<Change>>? ShowChangesRequested;
    protected virtual void OnShowChangesRequested(List<Change> changes) =>
        ShowChangesRequested?.Invoke(this, changes);

    public event EventHandler? ShowSettingsRequested;
    protected virtual void OnShowSettingsRequested() =>
        ShowSettingsRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? ShowHistoryRequested;
    protected virtual void OnShowHistoryRequested() =>
        ShowHistoryRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? CreateBranchRequested;
    protected virtual void OnCreateBranchRequested() =>
        CreateBranchRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? CloseAllWindowsRequested;
    protected virtual void OnCloseAllWindowsRequested() =>
        CloseAllWindowsRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? RestartApplicationRequested;
    protected virtual void OnRestartApplicationRequested() =>
        RestartApplicationRequested?.Invoke(this, EventArgs.Empty);
}
