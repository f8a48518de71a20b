using GitHammer.Containers;
using GitHammer.Helpers;
using GitHammer.Helpers.Git.Models;
using GitHammer.Merge;
using GitHammer.ViewModels;
using GitHammer.Services;
using GitHammer.Util;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace GitHammer
{
    public partial class MainWindow : Window, IDisposable
    {
        private readonly MainWindowViewModel _viewModel;
        private readonly ISoundService _soundService;
        private readonly ITimerService _timerService;
        private readonly IDialogService _dialogService;
        private readonly IUserSettingsService _userSettingsService;
        private bool _isDisposed;

        /// <summary>
        /// The services are created before InitializeLanguage because it reads the user settings.
        /// An exception from any step is reported in a message box instead of being rethrown.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // Initialize services
                _userSettingsService = new UserSettingsService();
                _soundService = new SoundService();
                _dialogService = new DialogService();
                // StatusUpdateTimerTick is registered with a five-second interval. SetInterval
                // calls further down change it.
                _timerService = new TimerService(TimeSpan.FromSeconds(5), StatusUpdateTimerTick);

                // Ensure language is set before InitializeComponent
                InitializeLanguage();

                InitializeComponent();

                // Initialize view model
                _viewModel = new MainWindowViewModel(
                    _userSettingsService,
                    _dialogService,
                    _soundService
                );

                // Set up data binding
                DataContext = _viewModel;

                // Subscribe to view model events
                SubscribeToViewModelEvents();

                // Global Init functions
                Loaded += MainWindow_Loaded;

                // Start the timer
                _timerService.Start();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("There was an error: " + ex.Message, "");
            }
        }

        /// <summary>
        /// The language dialog is modal, so construction waits here until it closes. SaveLanguage
        /// is flagged only when settings exist.
        /// </summary>
        private void InitializeLanguage()
        {
            var savedLanguage = _userSettingsService.CurrentSettings?.Language;
            if (!string.IsNullOrWhiteSpace(savedLanguage))
            {
                // Language was previously selected, use it
                LanguageUtil.SetLanguage(savedLanguage);
            }
            else
            {
                // First time launch or no prior selection, show language dialog
                if (_userSettingsService.CurrentSettings != null)
                {
                    _userSettingsService.CurrentSettings.SaveLanguage = true;
                }
                var langDialog = new LanguageSelector();
                langDialog.ShowDialog();
            }
        }

        private void SubscribeToViewModelEvents()
        {
            _viewModel.ShowChangesRequested += ViewModel_ShowChangesRequested;
            _viewModel.ShowSettingsRequested += ViewModel_ShowSettingsRequested;
            _viewModel.ShowHistoryRequested += ViewModel_ShowHistoryRequested;
            _viewModel.CreateBranchRequested += ViewModel_CreateBranchRequested;
            _viewModel.CloseAllWindowsRequested += ViewModel_CloseAllWindowsRequested;
            _viewModel.RestartApplicationRequested += ViewModel_RestartApplicationRequested;
        }

        #region Event Handlers

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Manual placement lets the saved Left and Top take effect. With no settings, the
            // window opens at 0,0.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _userSettingsService.CurrentSettings?.PosLeft ?? 0;
            Top = _userSettingsService.CurrentSettings?.PosTop ?? 0;

            UpdateRepositoryButtons();
            // The repository buttons are built from the settings before the view model starts
            // initializing.
            await _viewModel.InitializeAsync();
        }

        /// <summary>
        /// This runs on every tick. Settings are saved on each tick even when the position is
        /// unchanged.
        /// </summary>
        private async void StatusUpdateTimerTick()
        {
            // Delegate all status updates to the view model
            await _viewModel.UpdateStatusAsync();

            // Save window position if needed
            if (_userSettingsService.CurrentSettings != null)
            {
                if (_userSettingsService.CurrentSettings.PosLeft != Left)
                {
                    _userSettingsService.CurrentSettings.PosLeft = Left;
                }

                if (_userSettingsService.CurrentSettings.PosTop != Top)
                {
                    _userSettingsService.CurrentSettings.PosTop = Top;
                }

                _userSettingsService.SaveSettings();
            }
        }

        /// <summary>
        /// The panel is cleared and rebuilt on each call, so calling it after a switch does not
        /// duplicate buttons. With zero or one repository the panel is hidden and left empty.
        /// </summary>
        private void UpdateRepositoryButtons()
        {
            // Cleanup
            PanelRepoSwitcher.Children.Clear();

            // Get the list of repo accounts
            var repoAccounts = _userSettingsService.CurrentSettings?.RepoAccounts;

            // Check if repoAccounts has more than one entry
            if (repoAccounts == null || repoAccounts.Count <= 1)
            {
                // Hide the repository buttons if there are 1 or fewer repositories
                PanelRepoSwitcher.Visibility = Visibility.Collapsed;
                return; // Exit if there is only one repo or no repos
            }

            // Repos are greater than 1
            PanelRepoSwitcher.Visibility = Visibility.Visible;

            // Add a button for each repository
            foreach (var repoAccount in repoAccounts)
            {
                // Extract repository name from path
                var repoName = repoAccount.RepoPath.Substring(repoAccount.RepoPath.LastIndexOf('\\') + 1);

                // Create button
                var button = new Button
                {
                    Content = "  " + repoName + "  "
                };
                button.Style = (Style)Application.Current.Resources["RoundedButton"];
                // Tag carries the full path that RepoButton_Click reads back. The label is only
                // the text after the last backslash, so "C:\src\App" shows as "App". A path with
                // no backslash shows in full.
                button.Tag = repoAccount.RepoPath;
                button.Margin = new Thickness(5);
                button.Height = 20;
                button.FontSize = 11;

                button.Click += RepoButton_Click;

                // Add mouse over event to play sound
                button.MouseEnter += RepoButton_MouseOver;

                // Add to panel
                PanelRepoSwitcher.Children.Add(button);
            }
        }

        private void RepoButton_MouseOver(object sender, MouseEventArgs e)
        {
            _soundService.PlaySecondaryMouseOverBtnSfx();
        }

        private async void RepoButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons without a string Tag are ignored.
            if (sender is Button button && button.Tag is string repoPath)
            {
                // Switch repository and update UI
                await _viewModel.SwitchRepositoryAsync(repoPath);
                UpdateRepositoryButtons();
            }
        }

        private void CloseAllOtherWindows()
        {
            // Get a copy of the window list
            var windows = Application.Current.Windows;

            // Close all windows except the one that triggered this method
            foreach (Window window in windows)
            {
                if (window != this) // Ensure you don't close the current window yet
                {
                    window.Close();
                }
            }
        }

        /// <summary>
        /// Only one ChangesWindow is used. An open one is refreshed in place and keeps its
        /// position; only a new one is positioned, filled and animated.
        /// </summary>
        private void ViewModel_ShowChangesRequested(object sender, List<Change> changes)
        {
            // Check if the window is already open
            var changesWindow = Application.Current.Windows.OfType<ChangesWindow>().FirstOrDefault();

            // Open the ChangesWindow without specifying the owner
            if (changesWindow == null)
            {
                // This reads the view model's private field by name. If that field is renamed or
                // retyped, the lookup yields null.
                var repositoryManager = _viewModel.GetType()
                    .GetField("_currentRepositoryManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(_viewModel) as IGitRepositoryManager;

                // Create the window without specifying Owner
                changesWindow = new ChangesWindow(repositoryManager);
            }
            else
            {
                // Update the already open window with new content
                changesWindow.UpdateFileChanges(changes);
                changesWindow.ShowRevert();
                return; // Exit if window is already open
            }

            // Remove ownership relation
            changesWindow.Owner = null;

            // Start at the main window's position (without ownership)
            changesWindow.Left = Left;
            // The window starts directly over the main window, and AnimateChangesWindow then moves
            // it down.
            changesWindow.Top = Top;

            // Add changes into the list
            foreach (var change in changes) changesWindow.FileChanges.Add(change);
            changesWindow.ShowRevert();

            // Show the window non-modal
            changesWindow.Topmost = false;
            changesWindow.Show();

            // Ensure focus returns to the MainWindow
            Focus();

            // Animate the ChangesWindow to slide down
            AnimateChangesWindow(changesWindow);
        }

        /// <summary>
        /// With Top 100 and Height 200, the window slides from 100 to 300 in 0.25 s and ends just
        /// below the main window. The ratios 0.6 and 0.4 add up to 1.0, the most WPF allows, so
        /// there is no constant-speed phase.
        /// </summary>
        private void AnimateChangesWindow(Window changesWindow)
        {
            // Create the animation to slide down
            var slideDownAnimation = new DoubleAnimation
            {
                From = Top,
                To = Top + Height, // Position the window to be below the main window
                Duration = TimeSpan.FromSeconds(0.25), // Animation duration
                AccelerationRatio = 0.6,              // Initial acceleration
                DecelerationRatio = 0.4               // Final deceleration
            };

            // Apply the animation directly to the "Top" property of ChangesWindow
            var storyboard = new Storyboard();
            storyboard.Children.Add(slideDownAnimation);
            Storyboard.SetTarget(slideDownAnimation, changesWindow);
            Storyboard.SetTargetProperty(slideDownAnimation, new PropertyPath(TopProperty));

            storyboard.Completed += (s, e) =>
            {
                // Ensure focus returns to the MainWindow even after animation
                Focus();
            };

            // Start the animation
            storyboard.Begin();
        }

        private void ViewModel_ShowSettingsRequested(object sender, EventArgs e)
        {
            // Null settings count as Beginner and get FirstTimeSetup; any other level gets
            // SetupWindow. The left offset centres a 600-wide dialog on the main window: with
            // Width 600, Left + (300 - 300) = Left.
            if (_userSettingsService.CurrentSettings?.ExpertiseLevel.Equals("Beginner", StringComparison.OrdinalIgnoreCase) ?? true)
            {
                var firstTimeSetup = new FirstTimeSetup
                {
                    Owner = this,
                    Left = Left + (Width / 2 - 300),
                    Top = Top,
                };

                var response = firstTimeSetup.ShowDialog();

                if (response == true)
                {
                    // Set the timer for the next restart.
                    _timerService.SetInterval(TimeSpan.Zero);
                    _ = _viewModel.InitializeAsync();
                }
            }
            else
            {
                var setupWindow = new SetupWindow
                {
                    Owner = this,
                    Left = Left + (Width / 2 - 300),
                    Top = Top,
                };

                var response = setupWindow.ShowDialog();

                if (response == true)
                {
                    // Set the timer for the next restart.
                    _timerService.SetInterval(TimeSpan.Zero);
                    _ = _viewModel.InitializeAsync();
                }
            }
        }

        private async void ViewModel_ShowHistoryRequested(object sender, EventArgs e)
        {
            // This is the same reflection lookup as in ViewModel_ShowChangesRequested.
            var repositoryManager = _viewModel.GetType()
                .GetField("_currentRepositoryManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(_viewModel) as IGitRepositoryManager;
            // No repository is open yet (its folder is missing), so there is no history to show.
            if (repositoryManager == null)
                return;

            // Beginners get CommitHistoryWindow. Other levels get HistoryViewer, which is drawn
            // only after the branch data arrives.
            if (_userSettingsService.CurrentSettings.ExpertiseLevel.Equals("Beginner", StringComparison.OrdinalIgnoreCase))
            {
                new CommitHistoryWindow(repositoryManager)
                {
                    Owner = this,
                    Left = Left + Width,
                    Top = Top
                }.Show();
            }
            else
            {
                var historyWindow = new HistoryViewer(repositoryManager, this)
                {
                    Owner = this,
                    Left = Left + Width,
                    Top = Top
                };
                // The viewer is shown first and stays empty until the await below completes.
                historyWindow.Show();

                var data = await repositoryManager.GetBranchesWithDetailedCommitsAsync();
                historyWindow.DrawFromData(data);
            }
        }

        private async void ViewModel_CreateBranchRequested(object sender, EventArgs e)
        {
            var inputWindow = new BranchName();

            if (inputWindow.ShowDialog() == true)
            {
                _timerService.SetInterval(TimeSpan.FromSeconds(30));

                // This is the same reflection lookup as in ViewModel_ShowChangesRequested.
                var repositoryManager = _viewModel.GetType()
                    .GetField("_currentRepositoryManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(_viewModel) as IGitRepositoryManager;

                // BranchNameResult is read only after ShowDialog returned true.
                string branchName = inputWindow.BranchNameResult;
                var activeAccount = _userSettingsService.GetActiveAccount();

                // Awaited in order, so the branch starts from the pulled main and the interval is
                // set back only after all three are done.
                await repositoryManager.FetchChangesAsync(activeAccount.Username, activeAccount.GetDecryptedToken());
                await repositoryManager.PullChangesAsync("main", activeAccount.Username, activeAccount.GetDecryptedToken(), activeAccount.Email);
                await repositoryManager.CreateAndCheckOutBranchAsync(branchName);

                _timerService.SetInterval(TimeSpan.Zero);
            }
        }

        private void ViewModel_CloseAllWindowsRequested(object sender, EventArgs e)
        {
            CloseAllOtherWindows();
        }

        private void ViewModel_RestartApplicationRequested(object sender, EventArgs e)
        {
            RestartApplication();
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// DragMove is valid only while the left button is down; otherwise WPF throws
        /// InvalidOperationException.
        /// </summary>
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainButtonMouseEnter(object sender, MouseEventArgs e)
        {
            _soundService.PlayMouseOverBtnSfx();
        }

        private void SecondaryButtonMouseEnter(object sender, MouseEventArgs e)
        {
            _soundService.PlaySecondaryMouseOverBtnSfx();
        }

        #endregion

        #region Application Management
        /// <summary>
        /// The new process is started before Shutdown, so both instances run together briefly.
        /// MainModule is assumed non-null here.
        /// </summary>
        private void RestartApplication()
        {
            // Get the current application's executable path
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;

            // Start a new instance of the application using ProcessStartInfo
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,          // The file to start (the current app)
                UseShellExecute = true       // Allows the new instance to run independently
            };

            System.Diagnostics.Process.Start(startInfo);

            // Close the current instance of the application
            Application.Current.Shutdown();
        }
        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// _isDisposed turns repeated calls into no-ops. Only the timer and sound services are
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    _timerService?.Dispose();
                    _soundService?.Dispose();
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        // Temporary method to test the merge conflict resolver
        private void TestMergeConflictResolver_Click(object sender, RoutedEventArgs e)
        {
            // Create mock conflict data
            var mockConflicts = MockConflictData.GenerateMockConflicts();
            
            // Create and show the merge conflict resolver
            var screen1 = new MergeConflictResolverScreen1(mockConflicts);
            var result = screen1.ShowDialog();
            
            if (result == true)
            {
                MessageBox.Show("Conflicts successfully resolved!", "Success", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Test method to visually show the detailed conflict resolver
        private void TestDetailedResolver_Click(object sender, RoutedEventArgs e)
        {
            #region Merge Conflict Test
            // Generate mock data for testing
            var mockConflicts = MockConflictData.GenerateMockConflicts();
            
            // Create and show the merge conflict resolver
            var mergeConflictResolver = new MergeConflictResolver(mockConflicts);
            // A success message appears only when DialogResult is true and AreConflictsResolved
            // also holds. Any other way of closing shows nothing.
            var result = mergeConflictResolver.ShowDialog();
            
            // Check if conflicts were successfully resolved
            if (result == true && mergeConflictResolver.AreConflictsResolved)
            {
                // Show a success message
                MessageBox.Show("Conflicts successfully resolved in detailed view!", "Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            #endregion
        }
    }
}
