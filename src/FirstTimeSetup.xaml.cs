/*
 * Runs a first-run setup wizard that collects a Git expertise level, a hosting account with its
 * token, an engine, a local folder and a remote repository, then saves them as user settings.
 * Construction loads any saved settings into the controls, and Loaded re-selects the saved
 * expertise button. btnNext_Click validates the page being left through ValidateStep and moves
 * setupWizard forward. On entering page 1 it re-applies the saved account type, and on entering
 * page 3 it fills cmbRepo from the GitLab or GitHub API. On the last page it writes one account
 * and one repo mapping, saves, and closes with DialogResult true. The button handlers share
 * SelectedAccountType, the expertise fields and the last-pressed buttons, which keep each choice
 * group's Pressed look across hovering.
 */
using GitHammer.Helpers;
using GitHammer.Util;
using LibGit2Sharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GitHammer.Resources;
using System.Text.Json;


namespace GitHammer
{
    /// <summary>
    /// Interaction logic for FirstTimeSetup.xaml
    /// </summary>
    public partial class FirstTimeSetup : Window
    {
        /// <summary>
        /// Settings being edited. It is either the object loaded into Settings.UserSettings, which
        /// is the same reference, or a fresh instance on a first run. The handlers write into it,
        /// and the final page saves it.
        /// </summary>
        private UserSettings UserSettings { get; set; }
        public string SelectedRepoPath { get; set; }
        /// <summary>
        /// Text of the chosen expertise button, e.g. "Beginner". Page 0 validation requires it, and
        /// the final page stores it as ExpertiseLevel.
        /// </summary>
        public string? SelectedGitExperticeLevelOld { get; set; }
        /// <summary>
        /// Numeric expertise choice: 1 beginner, 2 intermediate, 3 expert, and -1 until one of
        /// those buttons is clicked.
        /// </summary>
        public int SelectedGitExperticeLevel { get; set; } = -1;
        /// <summary>
        /// Content of the chosen account-type button, e.g. "GitLab Self Hosted". It is compared
        /// case-insensitively to choose URLs and which API to call.
        /// </summary>
        public string? SelectedAccountType { get; set; }
        /// <summary>
        /// True only when no saved settings were loaded. It makes Exit on page 0 shut the whole
        /// application down instead of just closing this window.
        /// </summary>
        private bool _isFirstTime = false;
        private SfxHelper sfxHelper = new SfxHelper();
        /// <summary>
        /// Expertise button clicked last. It lets hover handlers restore its Pressed look and lets
        /// a new choice reset it to Normal.
        /// </summary>
        private Button? lastPressedBtnGitExperiance;
        /// <summary>
        /// Account-type counterpart of lastPressedBtnGitExperiance, used the same way by that
        /// button group.
        /// </summary>
        private Button lastPressedBtnAccountType;
        public FirstTimeSetup()
        {
            // Load writes into named controls, so it must run after InitializeComponent has
            // created them.
            InitializeComponent();
            Load();
            // Shows the first page against the item count, e.g. "1 / 6" when setupWizard has six
            // pages.
            LabaelStep.Content = Resource.Step + $" 1 / {setupWizard.Items.Count}";
            // Saved expertise is pre-selected on Loaded, once the buttons are shown and their
            // visual states can be set.
            Loaded += FirstTimeSetup_Loaded;
        }

        /// <summary>
        /// Restores the saved expertise by marking the matching button and calling the same click
        /// handler. That sets both expertise fields, so page 0 validates without a click. Matching
        /// ignores case, and any other value leaves nothing selected.
        /// </summary>
        private void FirstTimeSetup_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UserSettings.ExpertiseLevel)) return;

            switch (UserSettings.ExpertiseLevel.ToLower())
            {
                case "beginner":
                {
                    SetButtonPressedState(BtnBeginner);
                    Button_Click(BtnBeginner, new RoutedEventArgs());
                    break;
                }
                case "intermediate":
                {
                    SetButtonPressedState(BtnIntermediate);
                    Button_Click(BtnIntermediate, new RoutedEventArgs());
                    break;
                }
                case "expert":
                {
                    SetButtonPressedState(BtnExpert);
                    Button_Click(BtnExpert, new RoutedEventArgs());
                    break;
                }
            }
        }

        /// <summary>
        /// Reads saved settings and copies the active account, the engine, the decrypted password
        /// and token, and the repo path into the form. When the load result is null, it marks a
        /// first run and starts an empty UserSettings in the current language.
        /// </summary>
        public void Load()
        {
            Settings.UserSettings = UserSettings.Load();
            if (Settings.UserSettings != null)
            {
                UserSettings = Settings.UserSettings;
                SelectedAccountType = UserSettings.GetActiveAccount()?.AccountType;
                txtBaseUrl.Text = UserSettings.GetActiveAccount()?.BaseUrl ?? string.Empty;
                // The engine combo is matched by exact item text; if no item equals the saved
                // Engine, the selection is left as it was.
                foreach (ComboBoxItem item in cmbEngineSelection.Items)
                {
                    if (item.Content.ToString() == UserSettings.Engine)
                    {
                        cmbEngineSelection.SelectedItem = item;
                        break;
                    }
                }

                txtUsername.Text = UserSettings.GetActiveAccount()?.Username ?? string.Empty;
                txtEmail.Text = UserSettings.GetActiveAccount()?.Email ?? string.Empty;
                pwdPassword.Password = UserSettings.GetDecryptedPassword();
                txtGitToken.Password = UserSettings.GetDecryptedToken();
                var repoPath = UserSettings.GetRepoPath();
                // A blank saved path keeps whatever the location box already shows.
                if (!string.IsNullOrWhiteSpace(repoPath))
                {
                    txtProjectLocation.Text = repoPath;
                }
            }
            else
            {
                _isFirstTime = true;
                UserSettings = new UserSettings();
                UserSettings.Language = Settings.Language;
            }

        }

        /// <summary>
        /// Sets the Pressed look and a yellow border through the application dispatcher. This lets
        /// the one-shot timers in btnNext_Click call it from a thread-pool thread.
        /// </summary>
        private void SetButtonPressedState(Button button)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                VisualStateManager.GoToState(button, "Pressed", true);
                VisualStateManager.GoToState(button, "Pressed", false);
                button.BorderBrush = new SolidColorBrush(Colors.Yellow);
            });
        }

        private void OnGenerateToken(object sender, RoutedEventArgs e)
        {
            string accountStr = SelectedAccountType;

            if (string.IsNullOrEmpty(accountStr))
            {
                DarkMessageBox.Show(Resource.Validate_Select_Account);
                return;
            }

            // An empty box stays empty, so the self-hosted case below yields an empty URL and the
            // error message, instead of a URL made from the prefix alone.
            txtBaseUrl.Text = txtBaseUrl.Text.Length == 0 || txtBaseUrl.Text.Contains("://")
                ? txtBaseUrl.Text
                : "https://" + txtBaseUrl.Text;

            string url = accountStr.ToLower() switch
            {
                "gitlab" => "https://gitlab.com/-/profile/personal_access_tokens",
                "github" => "https://github.com/settings/tokens",
                "gitlab self hosted" => !string.IsNullOrEmpty(txtBaseUrl.Text)
                    ? txtBaseUrl.Text + "/-/user_settings/personal_access_tokens"
                    : string.Empty,
                _ => string.Empty
            };

            // Reached for an unknown account type, or for self-hosted GitLab with no base URL.
            if (string.IsNullOrEmpty(url))
            {
                DarkMessageBox.Show(Resource.Validate_Err_Url_Empty);
                return;
            }

            // Starting through the shell can throw. The URL is then shown in the message so the
            // user can open it by hand.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Could not open browser please open URL manually: {url} {Environment.NewLine}{ex.Message}");
            }
        }

        /// <summary>
        /// Uses a file dialog as a folder picker: existence and name checks are off, so the
        /// placeholder file name can be confirmed from inside any folder. Only the directory part
        /// of the returned path is kept.
        /// </summary>
        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            // not using windows forms version as this one looks nicer
            var dialog = new OpenFileDialog
            {
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = "Folder Selection.",
                Filter = "Folders|\n"
            };
            if (dialog.ShowDialog() == true)
            {
                // GetDirectoryName strips the placeholder name, leaving the folder the dialog was
                // showing.
                txtProjectLocation.Text = Path.GetDirectoryName(dialog.FileName);
            }
        }

        private void OnEngineInstalledYes(object sender, RoutedEventArgs e)
        {
            PnlLocateEngine.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the download page for the engine in the combo, matched by exact item text, then
        /// shows the locate panel so setup can continue after installing.
        /// </summary>
        private void OnEngineInstalledNo(object sender, RoutedEventArgs e)
        {
            var selectedItem = cmbEngineSelection.SelectedItem as ComboBoxItem;
            var selectedEngine = selectedItem?.Content;
            switch (selectedEngine)
            {
                case "Unity":
                    {
                        Process.Start(new ProcessStartInfo("https://unity3d.com/get-unity/download") { UseShellExecute = true });
                        break;
                    }
                case "Godot":
                    {
                        Process.Start(new ProcessStartInfo("https://godotengine.org/download") { UseShellExecute = true });
                        break;
                    }
                case "Unreal":
                    {
                        Process.Start(new ProcessStartInfo("https://www.unrealengine.com/en-US/download") { UseShellExecute = true });
                        break;
                    }
                default:
                    {
                        Process.Start(new ProcessStartInfo("about:blank") { UseShellExecute = true });
                        break;
                    }
            }
            PnlLocateEngine.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows a searching message, then for Unity looks up the Hub. Only when the Hub is found
        /// does it also look up the engine root and the YAML merger, and it stores whatever was
        /// found in UserSettings. The colour and text of the result come from
        /// UserSettings.UnityEnginePath alone.
        /// </summary>
        private void OnAutodetectEngine(object sender, RoutedEventArgs e)
        {

            LabelAutoFeedback.Foreground = Brushes.WhiteSmoke;
            LabelAutoFeedback.Content = Resource.Auto_Search_Message;
            var selectedItem = cmbEngineSelection.SelectedItem as ComboBoxItem;
            var selectedEngine = selectedItem?.Content.ToString();

            if (selectedEngine == "Godot")
            {
            }
            else if (selectedEngine == "Unreal")
            {
            }
            else if (selectedEngine == "Unity")
            {
                var hubPath = UnityUtil.FindUnityHubPath();
                // Stored even when null, which clears a Hub path found earlier.
                UserSettings.UnityHubInstallationPath = hubPath;
                if (hubPath != null)
                {
                    var rootPath = UnityUtil.FindUnityEngineRootPath();
                    // The merger is searched for under the engine root that was just found.
                    var yamlMergerPath = UnityUtil.FindYamlMergerPath(rootPath);

                    UserSettings.UnityEnginePath = rootPath;
                    UserSettings.UnityYamlMergerPath = yamlMergerPath;
                }
            }

            if (!string.IsNullOrWhiteSpace(UserSettings.UnityEnginePath))
            {
                LabelAutoFeedback.Foreground = Brushes.ForestGreen;
                LabelAutoFeedback.Content = Resource.Engine_Found_At + UserSettings.UnityEnginePath;
            }
            else
            {
                LabelAutoFeedback.Foreground = Brushes.IndianRed;
                LabelAutoFeedback.Content = Resource.Engine_Found_At_Err_Not_Found;
            }
        }

        /// <summary>
        /// Validates the page being left, then moves forward, or on the last page saves and closes
        /// instead. The page indices used here, 1 for accounts and 3 for fetching repositories,
        /// must match ValidateStep and the order of the setupWizard pages.
        /// </summary>
        private async void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateStep(setupWizard.SelectedIndex)) return;

            // Leaving page 0 turns the Exit caption set by btnPrevious_Click back into Previous.
            btnPrevious.Content = Resource.Previous;
            if (setupWizard.SelectedIndex < setupWizard.Items.Count - 1)
            {
                setupWizard.SelectedIndex++;
                // On entering the account page, the saved account type is re-applied so its
                // button, the base URL box and the token panels appear without a click.
                if (setupWizard.SelectedIndex == 1)
                {
                    switch (SelectedAccountType?.ToLower())
                    {
                        case "github":
                            // A one-shot timer sets the Pressed look 100 ms later, after the page
                            // switch; SetButtonPressedState marshals back to the UI thread. The
                            // click handler runs at once and sets SelectedAccountType and the
                            // panel visibility.
                            new Timer((state) =>
                            {
                                SetButtonPressedState(BtnGitHub);
                            }, null, 100, 0);
                            BtnAccountType_Click(BtnGitHub, new RoutedEventArgs());
                            txtBaseUrl.Visibility = Visibility.Collapsed;
                            break;
                        case "gitlab":
                            new Timer((state) =>
                            {
                                SetButtonPressedState(BtnGitLab);
                            }, null, 100, 0);

                            BtnAccountType_Click(BtnGitLab, new RoutedEventArgs());
                            txtBaseUrl.Visibility = Visibility.Collapsed;
                            break;
                        case "gitlab self hosted":
                            new Timer((state) =>
                            {
                                SetButtonPressedState(BtnGitLabSelfHosted);
                            }, null, 100, 0);
                            BtnAccountType_Click(BtnGitLabSelfHosted, new RoutedEventArgs());
                            txtBaseUrl.Visibility = Visibility.Visible;
                            break;
                    }
                }

                // On entering page 3, remote repositories are loaded with the token from page 2,
                // so the list is filled before the remote page is reached.
                if (setupWizard.SelectedIndex == 3)
                {
                    var token = txtGitToken.Password;
                    // Text already carrying a scheme is left as is; otherwise https is prefixed.
                    txtBaseUrl.Text = txtBaseUrl.Text.Contains("://") ? txtBaseUrl.Text : "https://" + txtBaseUrl.Text;
                    // SelectedAccountType is non-empty here because page 1 validation required it.
                    // Any type containing "GitLab" uses the GitLab API, and every other type is
                    // sent to GitHub.
                    if (SelectedAccountType.IndexOf("GitLab", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        // Only a self-hosted server takes its base URL from the box; GitLab.com uses the default
                        var results = SelectedAccountType.Equals("GitLab Self Hosted", StringComparison.CurrentCultureIgnoreCase)
                            ? await FetchGitLabProjects(token, txtBaseUrl.Text)
                            : await FetchGitLabProjects(token);
                        // A failed fetch has already shown its message and returns the list built
                        // so far, usually empty, so the combo can end up with no items.
                        cmbRepo.ItemsSource = results;
                    }
                    else
                    {
                        var results = await FetchGitHubRepositories(token);
                        cmbRepo.ItemsSource = results;
                    }

                }
            }
            else
            {
                // Final page. The account list and the repo mappings are replaced by a single new
                // entry each, so other entries already in these settings are not kept.
                UserSettings.ExpertiseLevel = SelectedGitExperticeLevelOld;
                UserSettings.Engine = (cmbEngineSelection.SelectedItem as ComboBoxItem)?.Content.ToString();
                UserSettings.Accounts = new List<UserAccount>
                {
                    new UserAccount
                    {
                        // An empty password is stored as empty, without encryption. The token is
                        // always passed through EncryptString.
                        AccountType = SelectedAccountType,
                        Username = txtUsername.Text,
                        Email = txtEmail.Text,
                        EncryptedPassword = string.IsNullOrEmpty(pwdPassword.Password)
                            ? pwdPassword.Password
                            : CryptoHelper.EncryptString(pwdPassword.Password),
                        GitToken = CryptoHelper.EncryptString(txtGitToken.Password),
                        BaseUrl = txtBaseUrl.Text
                    }
                };

                string? selectedRemoteRepo = null;
                // Combo items are display-name/clone-URL pairs from the fetch helpers, and the
                // clone URL is kept. The typed URL in txtProjectLocationWeb is used only when no
                // item is picked or the picked value is blank.
                if (cmbRepo.SelectedItem is KeyValuePair<string, string> selectedItem)
                {
                    selectedRemoteRepo = selectedItem.Value;
                }

                if (string.IsNullOrWhiteSpace(selectedRemoteRepo))
                    selectedRemoteRepo = txtProjectLocationWeb.Text;

                SelectedRepoPath = selectedRemoteRepo;

                UserSettings.RepoAccounts = new List<RepoAccountMap>
                {
                    new RepoAccountMap
                    {
                        // Links the local folder to the remote repository and the single account;
                        // index 0 selects this only mapping.
                        AccountName = UserSettings.Accounts.FirstOrDefault()?.Name,
                        RepoPath = txtProjectLocation.Text,
                        RemoteRepo = SelectedRepoPath
                    }
                };
                UserSettings.SelectedRepoPathIndex = 0;

                // Saved before the shared Settings.UserSettings is pointed at the same object, so
                // the rest of the app sees what was written.
                UserSettings.Save();

                Settings.UserSettings = UserSettings;

                // True tells a ShowDialog caller the wizard finished; the Exit path in
                // btnPrevious_Click closes without setting it.
                DialogResult = true;
                Close();
            }

            // Refreshed after every move: the last page shows Done instead of Next. For example,
            // index 5 of 6 items shows Done and step 6 / 6.
            btnNext.Content = setupWizard.SelectedIndex == setupWizard.Items.Count - 1 ? Resource.Done : Resource.Next;
            LabaelStep.Content = Resource.Step + $" {setupWizard.SelectedIndex + 1} / {setupWizard.Items.Count}";
        }

        /// <summary>
        /// Checks only the page being left, by index. It shows a message and returns false at the
        /// first missing value, and pages 5 and above pass without checks.
        /// </summary>
        private bool ValidateStep(int setupWizardSelectedIndex)
        {
            switch (setupWizardSelectedIndex)
            {
                case 0:
                    if (string.IsNullOrWhiteSpace(SelectedGitExperticeLevelOld))
                    {
                        DarkMessageBox.Show(Resource.Validate_expertise);
                        return false;
                    }
                    break;
                case 1:
                    if (string.IsNullOrWhiteSpace(SelectedAccountType))
                    {
                        DarkMessageBox.Show(Resource.Validate_Account_Type_Select);
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(txtUsername.Text))
                    {
                        DarkMessageBox.Show(Resource.Validate_Username);
                        return false;
                    }

                    // Only self-hosted GitLab needs a base URL; the name comparison ignores case.
                    if (SelectedAccountType.Equals("GitLab Self Hosted", StringComparison.CurrentCultureIgnoreCase) &&
                        string.IsNullOrWhiteSpace(txtBaseUrl.Text))
                    {
                        DarkMessageBox.Show(Resource.Validate_Git_Url);
                        return false;
                    }

                    break;

                case 2:
                    if (string.IsNullOrWhiteSpace(txtGitToken.Password))
                    {
                        DarkMessageBox.Show(Resource.Validate_Git_Token);
                        return false;
                    }
                    break;
                case 3:
                    if (string.IsNullOrWhiteSpace(txtProjectLocation.Text))
                    {
                        DarkMessageBox.Show(Resource.Validate_Local_Location);
                        return false;
                    }
                    break;
                case 4:
                    // Either a picked repository or a typed remote URL is enough; it fails only
                    // when both are missing.
                    if (string.IsNullOrWhiteSpace(txtProjectLocationWeb.Text) && cmbRepo.SelectedItem == null)
                    {
                        DarkMessageBox.Show(Resource.Validate_Remote_Location);
                        return false;
                    }
                    break;
                case 5:
                    break;
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Steps back one page. On page 0 it leaves the wizard: a first run shuts the application
        /// down, and otherwise only this window closes.
        /// </summary>
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (setupWizard.SelectedIndex > 0)
            {
                setupWizard.SelectedIndex--;
                if (setupWizard.SelectedIndex == 0)
                {
                    // Back on page 0 the button reads Exit, and its next click takes the else
                    // branch.
                    btnPrevious.Content = setupWizard.SelectedIndex == 0 ? Resource.Exit : Resource.Previous;
                }
            }
            else
            {
                if (_isFirstTime)
                    Application.Current.Shutdown();
                else
                    Close();
            }

            btnNext.Content = setupWizard.SelectedIndex == setupWizard.Items.Count - 1 ? Resource.Done : Resource.Next;
            LabaelStep.Content = Resource.Step + $" {setupWizard.SelectedIndex + 1} / {setupWizard.Items.Count}";
        }

        /// <summary>
        /// Calls the GitLab v4 projects endpoint, limited to projects where the token's user is a
        /// member, and maps each to a display/clone-URL pair. For example, "app" in "team / app"
        /// gives the key "app (team / app)" with its HTTP clone URL as the value. Every exception
        /// is caught, shown by type, and answered with the list built so far.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<string, string>>> FetchGitLabProjects(string accessToken, string baseUrl = "https://gitlab.com")
        {
            var projects = new List<KeyValuePair<string, string>>();
            // baseUrl is joined without any separator handling, so it should carry no trailing
            // slash.
            var url = $"{baseUrl}/api/v4/projects?membership=true&simple=true";
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);

                    var response = await client.GetStringAsync(url);
                    var apiProjects = JsonConvert.DeserializeObject<List<GitLabProject>>(response);

                    // A JSON body of null deserializes to null; the foreach then throws, and the
                    // general catch below handles it.
                    foreach (var project in apiProjects)
                    {
                        projects.Add(new KeyValuePair<string, string>($"{project.name} ({project.name_with_namespace})", project.http_url_to_repo));
                    }
                }

                return projects;
            }
            catch (InvalidOperationException ex)
            {
                DarkMessageBox.Show(string.Format(Resource.Validate_Invalid_Token, Environment.NewLine) + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }
            catch (HttpRequestException ex)
            {
                DarkMessageBox.Show($"{Resource.Validate_Check_Internet}{Environment.NewLine}Error: " + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }
            catch (UriFormatException ex)
            {
                DarkMessageBox.Show($"{Resource.Validate_Url_format}{Environment.NewLine}Error: " + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }
            catch (Exception ex)
            {
                // The general catch comes last, after the specific types, so any other failure
                // still produces a message and the partial list.
                DarkMessageBox.Show($"{Resource.Unexpected_Error}{Environment.NewLine}Error: "  + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }

            return projects;
        }

        /// <summary>
        /// Same flow against GitHub's repositories for the authenticated user, sorted by full name.
        /// Keys read "name (owner/name)" and values are HTTPS clone URLs.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<string, string>>> FetchGitHubRepositories(string accessToken, string baseUrl = "https://api.github.com")
        {
            var repositories = new List<KeyValuePair<string, string>>();
            var url = $"{baseUrl}/user/repos?type=all&sort=full_name";
            try
            {
                using (var client = new HttpClient())
                {
                    // GitHub's API rejects requests that have no User-Agent, so a fixed product
                    // value is always sent.
                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("MyApplication", "1.0"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    var response = await client.GetStringAsync(url);
                    var apiRepositories = JsonConvert.DeserializeObject<List<GitHubProject>>(response);

                    foreach (var repo in apiRepositories)
                    {
                        repositories.Add(new KeyValuePair<string, string>($"{repo.name} ({repo.full_name})", repo.clone_url));
                    }
                }

                return repositories;
            }
            catch (InvalidOperationException ex)
            {
                DarkMessageBox.Show(string.Format(Resource.Validate_Invalid_Token, Environment.NewLine) + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }
            catch (HttpRequestException ex)
            {
                DarkMessageBox.Show($"{Resource.Validate_Check_Internet}{Environment.NewLine}Error: " + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }
            catch (UriFormatException ex)
            {
                DarkMessageBox.Show($"{Resource.Validate_Url_format}{Environment.NewLine}Error: " + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"{Resource.Unexpected_Error}{Environment.NewLine}Error: " + ex.Message,
                    Resource.Validate_Could_Not_Load_Repos);
            }


            return repositories;
        }


        // Enable window dragging from any point
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left mouse button to be held down, so other buttons are
            // ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Treats the expertise buttons as a single-choice group: the previous pick goes back to
        /// Normal, the clicked one stays Pressed, and the level is recorded. Loaded also calls it
        /// to replay a saved choice.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            sfxHelper.PlayClickBtnSfx();

            if (lastPressedBtnGitExperiance != null && lastPressedBtnGitExperiance != button)
                VisualStateManager.GoToState(lastPressedBtnGitExperiance, "Normal", false);

            lastPressedBtnGitExperiance = button;
            VisualStateManager.GoToState(button, "Pressed", false);

            // Button text picks the numeric level case-insensitively; unmatched text leaves the
            // number unchanged, but the text below is still stored.
            switch (button.Content.ToString().ToLower())
            {
                case "beginner":
                    SelectedGitExperticeLevel = 1;
                    break;
                case "intermediate":
                    SelectedGitExperticeLevel = 2;
                    break;
                case "expert":
                    SelectedGitExperticeLevel = 3;
                    break;
            }

            SelectedGitExperticeLevelOld = button.Content.ToString();
        }

        /// <summary>
        /// Treats the account-type buttons as a single-choice group; it is also called from
        /// btnNext_Click when the account page opens. It shows the base URL box only for GitLab
        /// Self Hosted and reveals the account and token panels, and blank content hides them.
        /// </summary>
        private void BtnAccountType_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            btnNext.IsEnabled = true;
            sfxHelper.PlayClickBtnSfx();

            if (lastPressedBtnAccountType != null && lastPressedBtnAccountType != button)
                VisualStateManager.GoToState(lastPressedBtnAccountType, "Normal", false);

            lastPressedBtnAccountType = button;
            VisualStateManager.GoToState(button, "Pressed", false);

            var buttonContent = button?.Content.ToString();

            txtBaseUrl.Visibility = buttonContent.Equals("GitLab Self Hosted", StringComparison.CurrentCultureIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(buttonContent))
            {
                PanelGitAccountYesNo.Visibility = Visibility.Visible;
                PanelGitToken.Visibility = Visibility.Visible;
            }
            else
            {
                PanelGitAccountYesNo.Visibility = Visibility.Collapsed;
                PanelGitToken.Visibility = Visibility.Collapsed;
            }

            SelectedAccountType = buttonContent;
        }

        /// <summary>
        /// When the pointer leaves, the chosen account button stays Pressed and the others return
        /// to Normal.
        /// </summary>
        private void BtnAccountType_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = sender as Button;

            if (button == lastPressedBtnAccountType)
                VisualStateManager.GoToState(button, "Pressed", true);
            else
                VisualStateManager.GoToState(button, "Normal", true);
        }

        /// <summary>
        /// Hover shows MouseOver, except on the chosen button while it is actually being held down.
        /// </summary>
        private void BtnAccountType_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = sender as Button;

            sfxHelper.PlaySecondaryMouseOverBtnSfx();

            if (button == lastPressedBtnAccountType && button.IsPressed)
                VisualStateManager.GoToState(button, "Pressed", true);
            else
                VisualStateManager.GoToState(button, "MouseOver", true);
        }

        /// <summary>
        /// Same leave handling as for the account buttons, applied to the expertise group.
        /// </summary>
        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = sender as Button;
            if (button == lastPressedBtnGitExperiance)
                VisualStateManager.GoToState(button, "Pressed", true);
            else
                VisualStateManager.GoToState(button, "Normal", true);
        }

        /// <summary>
        /// Same hover handling as BtnAccountType_MouseEnter, applied to the expertise group.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = sender as Button;

            sfxHelper.PlaySecondaryMouseOverBtnSfx();

            if (button == lastPressedBtnGitExperiance && button.IsPressed)
                VisualStateManager.GoToState(button, "Pressed", true);
            else
                VisualStateManager.GoToState(button, "MouseOver", true);
        }

        /// <summary>
        /// An existing account skips sign-up: the account fields appear and the yes/no question is
        /// hidden.
        /// </summary>
        private void OnGitAccountYes(object sender, RoutedEventArgs e)
        {
            PanelGitAccount.Visibility = Visibility.Visible;
            PanelGitAccountYesNo.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the sign-up page for the chosen service. For self-hosted, a base URL is required
        /// first and gets the https prefix before use when it has no scheme.
        /// </summary>
        private void OnGitAccountNo(object sender, RoutedEventArgs e)
        {
            if (SelectedAccountType.Equals("GitLab Self Hosted", StringComparison.CurrentCultureIgnoreCase))
            {
                if (string.IsNullOrEmpty(txtBaseUrl.Text))
                {
                    DarkMessageBox.Show(Resource.Validate_Err_Url_Empty);
                    return;
                }

                txtBaseUrl.Text = txtBaseUrl.Text.Contains("://")
                    ? txtBaseUrl.Text
                    : "https://" + txtBaseUrl.Text;
            }
            // The self-hosted link uses the base URL that was just checked and prefixed above.
            string url = SelectedAccountType.ToLower() switch
            {
                "github" => "https://github.com/signup",
                "gitlab" => "https://gitlab.com/users/sign_up",
                "gitlab self hosted" => txtBaseUrl.Text + "/users/sign_up",
                _ => "about:blank"
            };

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // After opening sign-up, the account fields are shown so the new account's details can
            // be entered.
            PnlLocateEngine.Visibility = Visibility.Visible;
            PanelGitAccount.Visibility = Visibility.Visible;
            PanelGitAccountYesNo.Visibility = Visibility.Collapsed;
        }

        private async void BtnUpdateRemoteRepo_OnClick(object sender, RoutedEventArgs e)
        {
            var token = txtGitToken.Password;
            txtBaseUrl.Text = txtBaseUrl.Text.Contains("://") ? txtBaseUrl.Text : "https://" + txtBaseUrl.Text;
            if (SelectedAccountType.IndexOf("GitLab", StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                // Only a self-hosted server takes its base URL from the box; GitLab.com uses the default
                var results = SelectedAccountType.Equals("GitLab Self Hosted", StringComparison.CurrentCultureIgnoreCase)
                    ? await FetchGitLabProjects(token, txtBaseUrl.Text)
                    : await FetchGitLabProjects(token);
                Application.Current.Dispatcher.Invoke(() => cmbRepo.ItemsSource = results);
            }
            else
            {
                var results = await FetchGitHubRepositories(token);
                Application.Current.Dispatcher.Invoke(() => cmbRepo.ItemsSource = results);
            }
        }


        private void BtnRemoteYes_OnClick(object sender, RoutedEventArgs e)
        {
            PanelRemoteInfo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the new-project page of the chosen host, with a blank page for an unknown type. It
        /// then shows the remote info panel so the new repository's URL can be entered.
        /// </summary>
        private void BtnRemoteNo_OnClick(object sender, RoutedEventArgs e)
        {
            string url = SelectedAccountType.ToLower() switch
            {
                "github" => $"https://github.com/new",
                "gitlab" => "https://gitlab.com/projects/new",
                "gitlab self hosted" => txtBaseUrl.Text + "/projects/new",
                _ => "about:blank"
            };

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            PanelRemoteInfo.Visibility = Visibility.Visible;
        }
    }
}
