using GitHammer.Containers;
using GitHammer.Util;
using static GitHammer.Util.Settings;
using LibGit2Sharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GitHammer.Merge
{
    public partial class MergeConflictResolverScreen1 : Window
    {
        public List<ConflictData> Conflicts { get; private set; }
        public bool ManualConflictResolutionRequired { get; private set; } = false;
        public bool ConflictsResolved { get; private set; } = false;

        private int _totalConflicts;
        private int _resolvedConflicts = 0;
        private readonly HashSet<string> _resolvedFiles = new HashSet<string>();
        private int currentResolveIndex;

        public MergeConflictResolverScreen1(List<ConflictData> conflicts)
        {
            InitializeComponent();

            // A null list is treated as empty, so the counts and the loops below never see null.
            // With no conflicts the header stays blank and no preview is shown.
            Conflicts = conflicts ?? new List<ConflictData>();
            _totalConflicts = Conflicts.Count;
            _resolvedConflicts = 0;

            this.DataContext = this;
            InitializeUI();

            // Load the first conflict in preview
            if (Conflicts.Any())
            {
                _previewConflict = Conflicts.First();
                LoadConflictPreview(_previewConflict);
            }
        }

        private void InitializeUI()
        {
            if (Conflicts.Any())
            {
                txtConflictCount.Text = $"{Conflicts.Count} conflict{(Conflicts.Count > 1 ? "s" : "")} detected";

                var firstConflict = Conflicts.First();
                txtDescShort.Text = $"Merge conflict with {firstConflict.TheirCommitAuthor}'s changes";

                if (Conflicts.Count == 1)
                {
                    // Single file with conflict - simplified view
                    txtFilePath.Text = $"File: {ShortenPath(firstConflict.FilePath)}";
                }
                else
                {
                    // Multiple files with conflicts
                    txtFilePath.Text = $"Files: {Conflicts.Count} files with conflicts";
                    lstConflictFiles.Visibility = Visibility.Visible;
                    lstConflictFiles.ItemsSource = Conflicts.Select(c => ShortenPath(c.FilePath)).ToList();

                    // Select the first file
                    if (lstConflictFiles.Items.Count > 0)
                        lstConflictFiles.SelectedIndex = 0;
                }

                if (!string.IsNullOrEmpty(firstConflict.TheirCommitMessage))
                {
                    // The first 100 characters of the first conflict's commit message are shown,
                    // with "..." added only when it was longer. This header always describes the
                    // first conflict, whatever file is selected.
                    txtCommitInfo.Text = $"Their commit: {firstConflict.TheirCommitMessage.Substring(0, Math.Min(100, firstConflict.TheirCommitMessage.Length))}";
                    if (firstConflict.TheirCommitMessage.Length > 100)
                        txtCommitInfo.Text += "...";
                }

                UpdateProgress(0, _totalConflicts);
            }

            // Setup button hover animations
            SetupButtonAnimations();
        }

        private string ShortenPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            string repoPath = UserSettings.GetRepoPath();
            // The prefix test is ordinal and case-sensitive, so a path that differs from the repo
            // path only in case falls through to the length rule.
            if (!string.IsNullOrEmpty(repoPath) && path.StartsWith(repoPath))
            {
                return path.Substring(repoPath.Length).TrimStart('\\', '/');
            }

            // Over 40 characters, only the last folder and the file name are kept. For example,
            // "C:\a\very\long\folder\path\src\Util\Helpers.cs" becomes ".../Util/Helpers.cs".
            if (path.Length > 40)
            {
                string fileName = System.IO.Path.GetFileName(path);
                string directoryName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
                return $".../{directoryName}/{fileName}";
            }

            return path;
        }

        private void SetupButtonAnimations()
        {
            foreach (var button in MainButtonPanel.Children.OfType<Button>())
            {
                button.MouseEnter += (s, e) =>
                {
                    var colorAnimation = new ColorAnimation
                    {
                        To = (Color)ColorConverter.ConvertFromString("#3a3a3a"),
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    // A fresh brush is assigned on every enter because brushes taken from XAML may
                    // be frozen, and animating a frozen brush throws. The leave handler then
                    // animates whichever brush the enter handler assigned.
                    button.Background = new SolidColorBrush(Colors.Transparent);
                    ((SolidColorBrush)button.Background).BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                };

                button.MouseLeave += (s, e) =>
                {
                    var colorAnimation = new ColorAnimation
                    {
                        To = Colors.Transparent,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    ((SolidColorBrush)button.Background).BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                };
            }
        }

        #region Preview Handling
        private ConflictData _previewConflict;

        private void LoadConflictPreview(ConflictData conflict)
        {
            if (conflict == null)
                return;

            // Clear existing content
            previewMine.Document.Blocks.Clear();
            previewTheirs.Document.Blocks.Clear();

            // Load "Your Version" content
            LoadFormattedContent(previewMine, conflict.MineContent, "Your Version");

            // Load "Their Version" content
            LoadFormattedContent(previewTheirs, conflict.TheirsContent, "Their Version");

            // Show preview section
            previewSection.Visibility = Visibility.Visible;
        }

        private void LoadFormattedContent(RichTextBox textBox, string content, string header)
        {
            // Create a paragraph with header
            Paragraph paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run(header + ":\n") { FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.LightGray) });
            paragraph.Inlines.Add(new Run("---------------------\n") { Foreground = new SolidColorBrush(Colors.DarkGray) });

            // Add content lines, highlighting text between conflict markers
            if (!string.IsNullOrEmpty(content))
            {
                // Splitting on both separators handles CRLF and LF files. A trailing newline
                // yields one final empty line in the preview.
                string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                bool isInConflictMarker = false;

                foreach (var line in lines)
                {
                    // Marker lines are dropped from the preview. "<<<<<<<" switches highlighting
                    // on and ">>>>>>>" switches it off; "=======" leaves it on, so both halves of a
                    // conflict are tinted and the lines after it are not.
                    if (line.StartsWith("<<<<<<<") || line.StartsWith("=======") || line.StartsWith(">>>>>>>"))
                    {
                        isInConflictMarker = line.StartsWith("<<<<<<<") || (isInConflictMarker && line.StartsWith("======="));
                    }
                    else
                    {
                        Run lineRun = new Run(line + "\n");

                        if (isInConflictMarker)
                        {
                            // Highlight content within conflict markers
                            lineRun.Background = header.Contains("Your")
                                ? new SolidColorBrush(Color.FromArgb(40, 255, 220, 100))
                                : new SolidColorBrush(Color.FromArgb(40, 100, 180, 255));
                        }

                        paragraph.Inlines.Add(lineRun);
                    }
                }
            }
            else
            {
                paragraph.Inlines.Add(new Run("(No content available)") { Foreground = new SolidColorBrush(Colors.Gray) });
            }

            textBox.Document.Blocks.Add(paragraph);
        }
        #endregion

        #region Progress Handling
        private void UpdateProgress(int resolved, int total)
        {
            if (total > 0)
            {
                // For example, 1 of 3 resolved gives about 33.3, on the bar's 0 to 100 scale.
                double percentage = ((double)resolved / total) * 100;
                progressBar.Value = percentage;
                progressText.Text = $"{resolved} of {total} conflicts resolved";
            }
            else
            {
                progressBar.Value = 0;
                progressText.Text = "No conflicts to resolve";
            }
        }

        private void OnConflictResolved(string filePath)
        {
            _resolvedFiles.Add(filePath);
            _resolvedConflicts = _resolvedFiles.Count;
            UpdateProgress(_resolvedConflicts, _totalConflicts);

            // Files are counted once each, so a restarted cycle that resolves a file again does
            // not count it twice. With zero conflicts this is never reached, because
            // StartNextConflictResolution does nothing on an empty list.
            if (_resolvedConflicts >= _totalConflicts)
            {
                ConflictsResolved = true;
                ShowResolutionSuccess();
            }
        }

        private void ShowResolutionSuccess()
        {
            MessageBox.Show(
                "All conflicts have been successfully resolved.",
                "Resolution Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            this.DialogResult = true;
            this.Close();
        }
        #endregion

        #region Button Click Handlers
        private void SubmitMyWork_Click(object sender, RoutedEventArgs e)
        {
            string message = Conflicts.Count == 1
                ? $"Use only your changes for this file? This will discard the other version."
                : $"Use only your changes for all files? This will discard all other versions.";

            if (!ShowConfirmationDialog(message))
                return;

            try
            {
                // Resolve all conflicts using "mine" strategy
                ResolveAllConflictsUsingMine();
                // The counters are forced to complete without calling OnConflictResolved. This
                // skips the per-file progress and the success message box, and the window closes
                // itself here instead.
                _resolvedConflicts = _totalConflicts;
                ConflictsResolved = true;
                AnimateSuccess();

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error resolving conflicts: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TakeTheirVersion_Click(object sender, RoutedEventArgs e)
        {
            string message = Conflicts.Count == 1
                ? $"Use only their changes for this file? This will discard your version."
                : $"Use only their changes for all files? This will discard all your versions.";

            if (!ShowConfirmationDialog(message))
                return;

            try
            {
                // Resolve all conflicts using "theirs" strategy
                ResolveAllConflictsUsingTheirs();
                _resolvedConflicts = _totalConflicts;
                ConflictsResolved = true;
                AnimateSuccess();

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error resolving conflicts: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ViewConflict_Click(object sender, RoutedEventArgs e)
        {
            // Open full merge conflict resolver
            var resolver = new MergeConflictResolver(Conflicts);
            var result = resolver.ShowDialog();

            // The full resolver closes this dialog only when it both returns true and reports the
            // conflicts resolved. Any other result leaves this dialog open with its state
            // unchanged.
            if (result == true && resolver.AreConflictsResolved)
            {
                _resolvedConflicts = _totalConflicts;
                ConflictsResolved = true;

                this.DialogResult = true;
                this.Close();
            }
        }

        private void SimpleResolver_Click(object sender, RoutedEventArgs e)
        {
            ManualConflictResolutionRequired = true;
            ResolveCycleUI.Visibility = Visibility.Visible;
            MainButtonPanel.Visibility = Visibility.Collapsed;

            // Start the first conflict resolution
            currentResolveIndex = 0;
            StartNextConflictResolution();
        }

        private void StartNextConflictResolution()
        {
            if (currentResolveIndex < Conflicts.Count)
            {
                var conflict = Conflicts[currentResolveIndex];
                txtCurrentFile.Text = $"Resolving: {ShortenPath(conflict.FilePath)}";

                var resolutionDialog = new MergeConflictResolverScreen2(conflict);
                bool? dialogResult = resolutionDialog.ShowDialog();

                // Each file dialog is modal, so the cycle advances one file at a time by
                // recursion. A cancel or an unresolved result stops the cycle at the current
                // index, and the main buttons come back. Files already resolved keep their count,
                // and a later restart from index 0 does not count them again.
                if (dialogResult == true && resolutionDialog.IsConflictResolved)
                {
                    // When this resolves the last file, OnConflictResolved shows the success box
                    // and closes the window. The lines after it still run against the closed
                    // window.
                    OnConflictResolved(conflict.FilePath);

                    currentResolveIndex++;
                    if (currentResolveIndex < Conflicts.Count)
                    {
                        // Continue with next conflict
                        StartNextConflictResolution();
                    }
                    else
                    {
                        // All conflicts resolved, hide the cycle UI
                        ResolveCycleUI.Visibility = Visibility.Collapsed;
                        MainButtonPanel.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // Conflict resolution cancelled
                    ResolveCycleUI.Visibility = Visibility.Collapsed;
                    MainButtonPanel.Visibility = Visibility.Visible;
                }
            }
        }

        private void AnimateSuccess()
        {
            // Set the progress bar to 100%
            progressBar.Value = 100;
            progressText.Text = "All conflicts resolved!";
        }
        #endregion

        #region File Selection
        private void lstConflictFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The range check guards against the -1 index sent when the selection is cleared. List
            // positions map one-to-one to Conflicts because ItemsSource was built from it in
            // order.
            if (lstConflictFiles.SelectedIndex >= 0 && lstConflictFiles.SelectedIndex < Conflicts.Count)
            {
                _previewConflict = Conflicts[lstConflictFiles.SelectedIndex];
                LoadConflictPreview(_previewConflict);
            }
        }
        #endregion

        #region Resolution Methods
        private void ResolveAllConflictsUsingMine()
        {
            using (var repo = new Repository(UserSettings.GetRepoPath()))
            {
                // Walks the repository index's conflicts, not the Conflicts list this dialog was
                // given. Our blob's bytes overwrite the working file, which is then staged. A file
                // our side deleted is removed from the working directory and the index.
                foreach (var conflict in repo.Index.Conflicts)
                {
                    if (conflict.Ours == null)
                    {
                        File.Delete(Path.Combine(repo.Info.WorkingDirectory, conflict.Theirs.Path));
                        repo.Index.Remove(conflict.Theirs.Path);
                        continue;
                    }

                    // Use "ours" version (current/mine)
                    using (var ourContent = repo.Lookup<Blob>(conflict.Ours.Id).GetContentStream())
                    using (var file = File.Create(Path.Combine(repo.Info.WorkingDirectory, conflict.Ours.Path)))
                        ourContent.CopyTo(file);
                    Commands.Stage(repo, conflict.Ours.Path);
                }

                // The staged entries are persisted only by this write. An exception before it
                // leaves the on-disk index unchanged, although working-tree files may already have
                // been modified.
                repo.Index.Write();
            }
        }

        private void ResolveAllConflictsUsingTheirs()
        {
            using (var repo = new Repository(UserSettings.GetRepoPath()))
            {
                // Walks the repository index's conflicts, not the Conflicts list. The incoming
                // blob's bytes overwrite the working file, which is then staged; a file their side
                // deleted is removed from the working directory and the index. A failure on one
                // entry throws out of the loop, so earlier files are already overwritten and
                // staged but the index is not written.
                foreach (var conflict in repo.Index.Conflicts)
                {
                    if (conflict.Theirs == null)
                    {
                        File.Delete(Path.Combine(repo.Info.WorkingDirectory, conflict.Ours.Path));
                        repo.Index.Remove(conflict.Ours.Path);
                        continue;
                    }

                    // Use "theirs" version (incoming changes)
                    // Get content from the "theirs" blob
                    var theirBlob = repo.Lookup<Blob>(conflict.Theirs.Id);

                    // Write their content to the file, byte for byte
                    using (var theirContent = theirBlob.GetContentStream())
                    using (var file = File.Create(Path.Combine(repo.Info.WorkingDirectory, conflict.Theirs.Path)))
                        theirContent.CopyTo(file);

                    // Stage the file
                    Commands.Stage(repo, conflict.Theirs.Path);
                }

                repo.Index.Write();
            }
        }

        private bool ShowConfirmationDialog(string message)
        {
            var dialog = new ResolutionConfirmationDialog(message);
            var result = dialog.ShowDialog();

            return result == true;
        }
        #endregion
    }
}
