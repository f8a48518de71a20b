/*
 * Edits the user's settings in a window whose repo tabs and account panels are built in code, not
 * in markup. Loading fills the global combo boxes and path boxes from saved UserSettings, then
 * builds one tab per saved repo mapping, a trailing "+" tab, and one group box per saved account.
 * Saving walks those built controls back, finding them by type, child position and name prefix,
 * and writes a fresh UserSettings. The two counters number the built controls, and the repo
 * counter also fixes where new tabs are inserted. Tabs must be built before the "+" tab is added.
 */
using Microsoft.Win32;
using GitHammer.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GitHammer
{
    /// <summary>
    /// Interaction logic for SetupWindow.xaml
    /// </summary>
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Number for the next account group box; it starts at 0, so the first group is headed
        /// "Account 0". It only grows, so numbers are never reused after a group is removed.
        /// </summary>
        private int accountUICounter = 0;
        /// <summary>
        /// Number for the next repo tab, and also one more than the count of repo tabs, since tabs
        /// are only ever added. AddOrLoadRepoTab uses it both for names and for the insertion
        /// index, and CollectRepoMappings uses it as its loop bound.
        /// </summary>
        private int repoTabCounter = 1;
        public SetupWindow()
        {
            InitializeComponent();

            // Must follow InitializeComponent, because the named controls it fills only exist
            // after that call.
            LoadSettings();
        }

        private void LoadSettings()
        {
            // Each helper below calls UserSettings.Load on its own rather than receiving this
            // instance.
            UserSettings savedSettings = UserSettings.Load();

            // With no saved settings, only the repo tabs, "+" tab and a blank account are built.
            if (savedSettings != null)
            {
                if (!string.IsNullOrWhiteSpace(savedSettings.ExpertiseLevel))
                {
                    // Items are matched on their displayed text. If no item matches,
                    // FirstOrDefault gives null and the selection is cleared.
                    var itemToSelect = cmbGlobalExpertiseLevel.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(item => item.Content.ToString() == savedSettings.ExpertiseLevel);
                    cmbGlobalExpertiseLevel.SelectedItem = itemToSelect;
                }

                if (!string.IsNullOrWhiteSpace(savedSettings.Engine))
                {
                    var itemToSelect = cmbGlobalEngine.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(item => item.Content.ToString() == savedSettings.Engine);
                    cmbGlobalEngine.SelectedItem = itemToSelect;
                }

                txtGlobalUnityEnginePath.Text = savedSettings.UnityEnginePath;
                txtGlobalUnityHubPath.Text = savedSettings.UnityHubInstallationPath;
                txtGlobalYamlMergeToolPath.Text = savedSettings.UnityYamlMergerPath;
            }
            // Repo tabs come first so the "+" tab appended next sits last. LoadAccounts runs after
            // them, so each tab's account list is filled before this method has built the account
            // panel.
            LoadRepos();
            AddPlusTab();
            LoadAccounts();
        }

        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove may only be called while the left button is down; WPF throws otherwise.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Builds a complete new settings object from the current controls rather than editing the
        /// loaded one. Language is not editable here and is copied from Util.Settings so that
        /// saving does not lose it.
        /// </summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Create a new UserSettings object
            var settings = new UserSettings
            {
                // Save global settings (engine expertise and unity engine path)
                ExpertiseLevel = (cmbGlobalExpertiseLevel.SelectedItem as ComboBoxItem)?.Content.ToString(),
                Engine = (cmbGlobalEngine.SelectedItem as ComboBoxItem)?.Content.ToString(),
                UnityEnginePath = txtGlobalUnityEnginePath.Text,
                UnityHubInstallationPath = txtGlobalUnityHubPath.Text,
                UnityYamlMergerPath = txtGlobalYamlMergeToolPath.Text,
                RepoAccounts = CollectRepoMappings(),
                // Save account details
                Accounts = CollectAccountDetails(),
                Language = Util.Settings.Language,
            };
            // Save the settings to a JSON file
            settings.Save();
            // Reports acceptance to the caller's ShowDialog. WPF allows this only for a window
            // opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Reports cancellation, so nothing edited in this window is written.
            this.DialogResult = false;
            this.Close();
        }

        private void RepoTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting the "+" tab adds a new repo tab in front of it and selects that, so "+"
            // doesn't stay selected. This also fires while the tab list is being built, when the
            // first repo tab is added to an empty control; that selection adds nothing.
            if (RepoTabControl.SelectedItem is TabItem { Header: "+" })
            {
                RepoTabControl.SelectedItem = AddOrLoadRepoTab(null);
            }
        }

        /// <summary>
        /// Builds one repo tab holding an account combo box and a path box with a browse button,
        /// and fills them from repoAccountMap when it is given. A null map gives a blank tab.
        /// Returns the tab so callers can select it.
        /// </summary>
        private TabItem AddOrLoadRepoTab(RepoAccountMap repoAccountMap)
        {
            // New Repo Tab
            int newRepoIndex = repoTabCounter;
            TabItem newRepoTab = new TabItem
            {
                Header = $"Repo {newRepoIndex}",
                Name = $"TabRepo{newRepoIndex}"
            };

            StackPanel repoPanel = new StackPanel
            {
                Name = $"PanelRepo{newRepoIndex}",
            };

            // The numbered name ties the combo box to its tab for reading back.
            // CollectRepoMappings finds the tab by its TabRepo name and the combo box by type.
            ComboBox cmbAccountSelection = new ComboBox
            {
                Name = $"cmbAccountSelection{newRepoIndex}"
            };

            // Populate ComboBox with existing accounts
            PopulateAccountsComboBox(cmbAccountSelection);
            // Set the selected account based on the repoAccountMap
            cmbAccountSelection.SelectedItem = repoAccountMap?.AccountName;

            // TextBox for Repo Path
            TextBox txtRepoPath = new TextBox
            {
                Name = $"txtRepoPath{newRepoIndex}",
                Text = repoAccountMap?.RepoPath ?? "",
                Width = 300
            };

            // Browse Button for selecting repo directory
            Button btnBrowse = new Button
            {
                Content = "...",
                Name = $"btnBrowse{newRepoIndex}"
            };
            // The lambda captures this tab's own text box, so each browse button fills only its
            // own path.
            btnBrowse.Click += (s, e) => GetFolderLocation(txtRepoPath);

            // TextBox and Browse Button combined in a horizontal stack panel
            StackPanel repoPathPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            // The text box must stay the first child, because CollectRepoMappings reads the path
            // from Children[0] of this panel.
            repoPathPanel.Children.Add(txtRepoPath);
            repoPathPanel.Children.Add(btnBrowse);

            // The combo box and the path panel are told apart by type when collecting, so adding
            // another ComboBox or StackPanel here would change what is read.
            repoPanel.Children.Add(cmbAccountSelection);
            repoPanel.Children.Add(repoPathPanel);
            newRepoTab.Content = repoPanel;

            // newRepoIndex - 1 repo tabs exist, so inserting there puts the new tab just before the
            // "+" tab, which keeps "+" last. While loading, "+" isn't there yet, so this appends.
            RepoTabControl.Items.Insert(newRepoIndex - 1, newRepoTab);
            // Advanced after insertion so the insert index above still equals the number of repo
            // tabs before this one. For example, with two loaded repos the counter is 3, "+" is at
            // index 2, the new "Repo 3" goes to index 2, and "+" moves to 3.
            repoTabCounter++;
            return newRepoTab;
        }

        private void AddPlusTab()
        {
            TabItem plusTab = new TabItem
            {
                Header = "+"
            };

            // Adds a tab only if "+", the last item, is still selected when the button is
            // released. When SelectionChanged has already moved the selection to a new tab, this
            // adds nothing.
            plusTab.MouseLeftButtonUp += (s, e) =>
            {
                if (RepoTabControl.SelectedIndex == RepoTabControl.Items.Count - 1)
                {
                    TabItem newTab = AddOrLoadRepoTab(null);
                    RepoTabControl.SelectedItem = newTab;
                }
            };

            // Added after all loaded repo tabs so it is the last item. Its Name is left unset, so
            // CollectRepoMappings never matches it.
            RepoTabControl.Items.Add(plusTab);
        }

        private void LoadRepos()
        {
            UserSettings savedSettings = UserSettings.Load();

            // Null settings or an empty or null repo list both produce a single blank tab, so the
            // control always has at least one repo tab.
            if (savedSettings != null && savedSettings.RepoAccounts?.Any() == true)
            {
                foreach (var dir in savedSettings.RepoAccounts)
                {
                    AddOrLoadRepoTab(dir);
                }
            }
            else
            {
                AddOrLoadRepoTab(null);
            }
        }


        /// <summary>
        /// The account list is a union: saved account names first, then names from the account
        /// panel that are not already present, so duplicates are skipped. Because
        /// CollectAccountDetails runs here, every new tab also re-reads and re-encrypts all account
        /// fields.
        /// </summary>
        private void PopulateAccountsComboBox(ComboBox comboBox)
        {
            // Populate with saved account names
            UserSettings savedSettings = UserSettings.Load();
            if (savedSettings != null)
            {
                foreach (var account in savedSettings.Accounts)
                {
                    comboBox.Items.Add(account.Name);
                }
            }
            // Accounts added in this window but not saved yet
            foreach (var account in CollectAccountDetails().Where(a => !comboBox.Items.Contains(a.Name)))
            {
                comboBox.Items.Add(account.Name);
            }
        }

        private List<RepoAccountMap> CollectRepoMappings()
        {
            List<RepoAccountMap> repoAccounts = new List<RepoAccountMap>();

            // Walking numbers 1 to repoTabCounter, and looking up each tab by name, returns
            // mappings in creation order whatever the tab order. The last number has no tab yet
            // and matches nothing.
            for (int i = 1; i <= repoTabCounter; i++)
            {
                foreach (var item in RepoTabControl.Items)
                {
                    if (item is TabItem tabItem && tabItem.Name == $"TabRepo{i}")
                    {
                        string selectedAccount = null;
                        string repoPath = null;

                        foreach (UIElement element in (tabItem.Content as StackPanel).Children)
                        {
                            if (element is ComboBox comboBox)
                            {
                                selectedAccount = comboBox.SelectedItem?.ToString();
                            }
                            else if (element is StackPanel panel)
                            {
                                // Relies on the path text box being the first child of the inner
                                // panel, as AddOrLoadRepoTab builds it.
                                if (panel.Children[0] is TextBox textBox)
                                {
                                    repoPath = textBox.Text;
                                }
                            }
                        }

                        // A tab is saved only when both an account was selected and a path was
                        // read, so a tab with no account selection is dropped silently.
                        if (selectedAccount != null && repoPath != null)
                        {
                            repoAccounts.Add(new RepoAccountMap
                            {
                                AccountName = selectedAccount,
                                RepoPath = repoPath
                            });
                        }
                    }
                }
            }

            return repoAccounts;
        }


        private void LoadAccounts()
        {
            // Clears first so every group in the panel is one built by AddAccountUI, which
            // CollectAccountDetails expects when it treats each child as a GroupBox.
            AccountSetupStackPanel.Children.Clear();
            UserSettings savedSettings = UserSettings.Load();

            if (savedSettings != null)
            {
                foreach (var account in savedSettings.Accounts)
                {
                    AddAccountUI(account);
                }
            }
            else
            {
                // Without saved settings, one blank account is shown. With saved settings but no
                // accounts, the panel stays empty.
                AddAccountUI();
            }
        }

        /// <summary>
        /// Reads each account group back into a UserAccount. Controls are found by type and by the
        /// name prefixes AddAccountUI gives them, so the numeric suffixes and any gaps left by
        /// removed groups do not matter.
        /// </summary>
        private List<UserAccount> CollectAccountDetails()
        {
            List<UserAccount> accounts = new List<UserAccount>();

            // The foreach casts every child to GroupBox, so only GroupBoxes may be placed in this
            // panel.
            foreach (GroupBox accountGroup in AccountSetupStackPanel.Children)
            {
                if (accountGroup.Content is StackPanel accountPanel)
                {
                    ComboBox cmbAccountType = accountPanel.Children.OfType<ComboBox>().FirstOrDefault();
                    TextBox txtUsername = accountPanel.Children.OfType<TextBox>().FirstOrDefault(tb => tb.Name.StartsWith("txtUsername"));
                    TextBox txtEmail = accountPanel.Children.OfType<TextBox>().FirstOrDefault(tb => tb.Name.StartsWith("txtEmail"));
                    PasswordBox pwdPassword = accountPanel.Children.OfType<PasswordBox>().FirstOrDefault(pb => pb.Name.StartsWith("pwdPassword"));
                    PasswordBox txtToken = accountPanel.Children.OfType<PasswordBox>().FirstOrDefault(tb => tb.Name.StartsWith("txtToken"));
                    TextBox txtBaseUrl = accountPanel.Children.OfType<TextBox>().FirstOrDefault(tb => tb.Name.StartsWith("txtBaseUrl"));

                    // A group missing any of these five controls is skipped rather than saved
                    // partly. The base URL box is not part of the check.
                    if (cmbAccountType != null && txtUsername != null && txtEmail != null && pwdPassword != null && txtToken != null)
                    {
                        var selectedItem = cmbAccountType.SelectedItem as ComboBoxItem;
                        // The password and token are encrypted with CryptoHelper before being
                        // stored. The base URL is kept only for "GitLab Self Hosted"; for other
                        // types it is saved as null even if text was typed.
                        accounts.Add(new UserAccount
                        {
                            AccountType = selectedItem?.Content.ToString(),
                            Username = txtUsername.Text,
                            Email = txtEmail.Text,
                            EncryptedPassword = CryptoHelper.EncryptString(pwdPassword.Password),
                            GitToken = CryptoHelper.EncryptString(txtToken.Password),
                            BaseUrl = selectedItem?.Content.ToString() == "GitLab Self Hosted"
                            ? txtBaseUrl.Text
                            : null,
                        });
                    }
                }
            }

            return accounts;
        }

        private void AddAccountUI(UserAccount account = null)
        {
            // The post-increment takes the current value and advances the counter, so groups are
            // numbered 0, 1, 2 and so on.
            int index = accountUICounter++;

            GroupBox accountGroup = new GroupBox
            {
                Header = $"Account {index}",
                Margin = new Thickness(5),
                Foreground = System.Windows.Media.Brushes.White,
            };
            StackPanel accountPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(5)
            };
            accountGroup.Content = accountPanel;

            Label lblAccountType = new Label
            {
                Content = "Account Type",
                Margin = new Thickness(5)
            };

            ComboBox cmbAccountType = new ComboBox
            {
                Margin = new Thickness(5)
            };
            cmbAccountType.Items.Add(new ComboBoxItem { Content = "GitLab" });
            cmbAccountType.Items.Add(new ComboBoxItem { Content = "GitLab Self Hosted" });
            cmbAccountType.Items.Add(new ComboBoxItem { Content = "GitHub" });
            // The default is set before the handler is attached, so it raises no visibility
            // change; the base URL controls start collapsed to match "GitLab".
            cmbAccountType.SelectedIndex = 0;
            // This handler finds the base URL controls through the combo box's parent panel, so it
            // only works once the children below are added.
            cmbAccountType.SelectionChanged += AccountTypeComboBox_SelectionChanged;

            Label lblUsername = new Label
            {
                Content = "Username",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke),
                Margin = new Thickness(5)
            };
            TextBox txtUsername = new TextBox
            {
                Margin = new Thickness(5),
                Name = $"txtUsername{index}"
            };

            Label lblEmail = new Label
            {
                Content = "Email",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke),
                Margin = new Thickness(5)
            };

            TextBox txtEmail = new TextBox
            {
                Margin = new Thickness(5),
                Name = $"txtEmail{index}"
            };

            Label lblPassword = new Label
            {
                Content = "Password",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke),
                Margin = new Thickness(5)
            };
            PasswordBox pwdPassword = new PasswordBox
            {
                Margin = new Thickness(5),
                Name = $"pwdPassword{index}"
            };

            Label lblToken = new Label
            {
                Content = "Token",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke),
                Margin = new Thickness(5)
            };
            PasswordBox txtToken = new PasswordBox
            {
                Margin = new Thickness(5),
                Name = $"txtToken{index}"
            };

            Label lblBaseUrl = new Label
            {
                Content = "Base URL",
                Name = $"labelBaseUrl{index}",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke),
                Margin = new Thickness(5),
                Visibility = Visibility.Collapsed
            };
            TextBox txtBaseUrl = new TextBox
            {
                Margin = new Thickness(5),
                Name = $"txtBaseUrl{index}",
                Visibility = Visibility.Collapsed
            };

            // The children are added before the saved values are applied, so a type change made by
            // SelectComboBoxValue fires the handler with the base URL controls already in place.
            accountPanel.Children.Add(lblAccountType);
            accountPanel.Children.Add(cmbAccountType);
            accountPanel.Children.Add(lblUsername);
            accountPanel.Children.Add(txtUsername);
            accountPanel.Children.Add(lblEmail);
            accountPanel.Children.Add(txtEmail);
            accountPanel.Children.Add(lblPassword);
            accountPanel.Children.Add(pwdPassword);
            accountPanel.Children.Add(lblToken);
            accountPanel.Children.Add(txtToken);
            accountPanel.Children.Add(lblBaseUrl);
            accountPanel.Children.Add(txtBaseUrl);

            if (account != null)
            {
                // An unknown saved type leaves "GitLab" selected. The explicit visibility lines
                // below then set the base URL controls from the saved type string either way.
                SelectComboBoxValue(cmbAccountType, account.AccountType);
                txtUsername.Text = account.Username;
                txtEmail.Text = account.Email;
                pwdPassword.Password = CryptoHelper.DecryptString(account.EncryptedPassword);
                txtToken.Password = CryptoHelper.DecryptString(account.GitToken);
                txtBaseUrl.Text = account.BaseUrl;
                txtBaseUrl.Visibility = account.AccountType == "GitLab Self Hosted" ? Visibility.Visible : Visibility.Collapsed;
                lblBaseUrl.Visibility = account.AccountType == "GitLab Self Hosted" ? Visibility.Visible : Visibility.Collapsed;
            }

            // Only groups added after the first one get a Remove button, so the first account
            // group cannot be removed.
            if (AccountSetupStackPanel.Children.Count > 0)
            {
                Button btnRemove = new Button
                {
                    Content = "Remove",
                    Margin = new Thickness(5),
                    Style = (Style)FindResource("RoundedButton")
                };
                // Removes only this group. Repo tab combo boxes that already list its name keep
                // it.
                btnRemove.Click += (s, e) => AccountSetupStackPanel.Children.Remove(accountGroup);

                accountPanel.Children.Add(btnRemove);
            }
            AccountSetupStackPanel.Children.Add(accountGroup);
        }

        private void SelectComboBoxValue(ComboBox comboBox, string valueToSelect)
        {
            // Each item is cast to ComboBoxItem and its Content compared as a string; the first
            // match wins, and if nothing matches the selection is unchanged.
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if ((string)item.Content == valueToSelect)
                {
                    comboBox.SelectedItem = item;
                    break;  // If found, exit the loop
                }
            }
        }
        private void AccountTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                // Assumes the combo box sits directly in the account StackPanel. The base URL
                // label and box are found among its siblings by name prefix.
                StackPanel panel = (StackPanel)comboBox.Parent;
                Label labelBaseUrl = panel.Children.Cast<FrameworkElement>().FirstOrDefault(x => x is Label lbl && lbl.Name.StartsWith("labelBaseUrl")) as Label;
                TextBox txtBaseUrl = panel.Children.Cast<FrameworkElement>().FirstOrDefault(x => x is TextBox tb && tb.Name.StartsWith("txtBaseUrl")) as TextBox;

                var selectedItem = comboBox.SelectedItem as ComboBoxItem;
                // Any type whose text contains "Self Hosted" shows the base URL fields; every
                // other type collapses them.
                if (selectedItem != null && selectedItem.Content.ToString().Contains("Self Hosted"))
                {
                    if (txtBaseUrl != null)
                    {
                        txtBaseUrl.Visibility = Visibility.Visible;
                    }
                    if (labelBaseUrl != null)
                    {
                        labelBaseUrl.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    if (txtBaseUrl != null)
                    {
                        txtBaseUrl.Visibility = Visibility.Collapsed;
                    }
                    if (labelBaseUrl != null)
                    {
                        labelBaseUrl.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }


        private void AddAccount_Click(object sender, RoutedEventArgs e)
        {
            AddAccountUI();
        }

        public void GetFolderLocation(TextBox textBox)
        {
            // Uses a file dialog as a folder picker. CheckFileExists is false so the preset
            // placeholder name can be accepted without a real file, and CheckPathExists still
            // requires the folder to exist.
            OpenFileDialog dialog = new OpenFileDialog
            {
                CheckFileExists = false,
                CheckPathExists = true,
                Filter = "Folders|\n",
                FileName = "Select Folder"
            };
            if (dialog.ShowDialog() == true)
            {
                // The folder is the directory part of the accepted path. For example, accepting
                // the placeholder inside C:\Repos\Game gives "C:\Repos\Game\Select Folder" and
                // then "C:\Repos\Game". An empty result leaves the text box unchanged.
                string dir = System.IO.Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    textBox.Text = dir;
                }
            }
        }
    }
}
