/*
 * Runs a three-pane window for resolving Git merge conflicts: each conflict's "mine" and "theirs"
 * text is shown with its conflict blocks tinted and a button beside each block line, and picked
 * lines are appended to a merged pane. The per-conflict pick state and merged text live in two
 * dictionaries keyed by the conflict object; the index and current conflict always move together
 * and are followed by a redisplay. Bulk buttons fill every conflict from one side at once. Save
 * writes each merged text to its file path and stages it in the repository from the user settings,
 * then closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using GitHammer.Containers;

namespace GitHammer.Merge
{
    public partial class MergeConflictResolver : Window
    {
        /// <summary>
        /// The conflict on screen; it stays null when the list is empty, so the display methods are
        /// only reached once a conflict exists.
        /// </summary>
        private ConflictData _currentConflict;
        /// <summary>
        /// Zero-based position of _currentConflict in Conflicts, shown to the user as one-based.
        /// </summary>
        private int _currentConflictIndex = 0;
        /// <summary>
        /// True once a conflict has non-blank merged text or was filled by an accept-all button;
        /// Save is enabled only when every entry is true.
        /// </summary>
        private Dictionary<ConflictData, bool> _conflictResolutionState = new Dictionary<ConflictData, bool>();
        /// <summary>
        /// Merged text per conflict, restored into the merged pane when navigating back to a
        /// conflict.
        /// </summary>
        private Dictionary<ConflictData, string> _resolvedContent = new Dictionary<ConflictData, string>();
        /// <summary>
        /// Re-entrancy guard for scroll syncing, set only while RichTextBox_ScrollChanged drives
        /// the other panes.
        /// </summary>
        private bool _isScrollingInternally = false;

        public List<ConflictData> Conflicts { get; private set; }
        /// <summary>
        /// Set to true only after a successful save, so callers can check it after the window
        /// closes.
        /// </summary>
        public bool AreConflictsResolved { get; private set; }

        public MergeConflictResolver(List<ConflictData> conflicts)
        {
            InitializeComponent();
            // A null list is treated as empty, so the later LINQ calls never see null.
            Conflicts = conflicts ?? new List<ConflictData>();

            foreach (var conflict in Conflicts)
            {
                // Every conflict starts unresolved with empty text; assigning by indexer means a
                // conflict listed twice shares one entry instead of throwing.
                _conflictResolutionState[conflict] = false;
                _resolvedContent[conflict] = string.Empty;
            }

            // With no conflicts nothing is displayed and the navigation and save buttons keep
            // their XAML state.
            if (Conflicts.Any())
            {
                _currentConflict = Conflicts[0];
                DisplayCurrentConflict();
                UpdateNavigationState();
            }

            if (Conflicts.Any() && !string.IsNullOrEmpty(Conflicts[0].FilePath))
            {
                // The title names only the first conflict's file, even when conflicts span several
                // files.
                this.Title = $"Resolving Conflicts: {System.IO.Path.GetFileName(Conflicts[0].FilePath)}";
            }
        }

        private void DisplayCurrentConflict()
        {
            // Rebuilds all three panes for _currentConflict, so callers must update the index and
            // _currentConflict first.
            txtFileInfo.Text = $"File: {_currentConflict.FilePath}";
            txtConflictStatus.Text = $"Conflict {_currentConflictIndex + 1} of {Conflicts.Count}";

            DisplayConflictContent(
                txtMine,
                canvasMineButtons,
                _currentConflict.MineContent,
                ConflictSide.Mine);

            DisplayConflictContent(
                txtTheirs,
                canvasTheirsButtons,
                _currentConflict.TheirsContent,
                ConflictSide.Theirs);

            // Empty merged text clears the pane rather than adding an empty paragraph.
            if (_resolvedContent.ContainsKey(_currentConflict) && !string.IsNullOrEmpty(_resolvedContent[_currentConflict]))
            {
                SetRichTextContent(txtMerged, _resolvedContent[_currentConflict]);
            }
            else
            {
                txtMerged.Document.Blocks.Clear();
            }

            // Recomputed here because accept-all and navigation both end in this method.
            saveButton.IsEnabled = AllConflictsResolved();
        }

        /// <summary>
        /// Renders one side as a single paragraph with one Run per line, and adds a pick button for
        /// each line inside a conflict block.
        /// </summary>
        private void DisplayConflictContent(RichTextBox textBox, Canvas buttonCanvas, string content, ConflictSide side)
        {
            textBox.Document.Blocks.Clear();
            buttonCanvas.Children.Clear();

            if (string.IsNullOrEmpty(content))
                return;

            var paragraph = new Paragraph();
            // Splitting on both separators handles CRLF and LF text; StringSplitOptions.None keeps
            // blank lines so line counts match the source.
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            bool inConflict = false;
            int lineNumber = 0;

            foreach (var line in lines)
            {
                Run lineRun;

                if (line.StartsWith("<<<<<<<") || line.StartsWith(">>>>>>>"))
                {
                    lineRun = new Run(line + Environment.NewLine)
                    {
                        Foreground = Brushes.Gray
                    };
                    // "<<<<<<<" opens a block and ">>>>>>>" closes it, while "=======" leaves the
                    // flag set, so lines on both halves of a block get buttons. For "<<<<<<< a",
                    // "x", "=======", "y", ">>>>>>> b", lines x and y get buttons.
                    inConflict = line.StartsWith("<<<<<<<");
                }
                else if (line.StartsWith("======="))
                {
                    lineRun = new Run(line + Environment.NewLine)
                    {
                        Foreground = Brushes.Gray
                    };
                }
                else
                {
                    lineRun = new Run(line + Environment.NewLine);

                    // Lines outside any block are shown plain and cannot be picked.
                    if (inConflict)
                    {
                        lineRun.Background = side == ConflictSide.Mine
                            ? new SolidColorBrush(Color.FromArgb(40, 255, 220, 100))
                            : new SolidColorBrush(Color.FromArgb(40, 100, 180, 255));

                        var button = CreateActionButton(
                            side == ConflictSide.Mine ? "Use Mine" : "Use Theirs",
                            side == ConflictSide.Mine ? Brushes.Gold : Brushes.LightSkyBlue);

                        // The tag carries the conflict, the raw line and the side, and is read
                        // back by the click handler and by UpdateButtonPositions.
                        button.Tag = new Tuple<ConflictData, string, ConflictSide>(_currentConflict, line, side);
                        // lineRun is declared inside the loop body, so each handler captures the
                        // Run for its own line.
                        button.Click += (s, e) => UseLineButton_Click(s, e, lineRun);

                        buttonCanvas.Children.Add(button);
                        // lineNumber counts every line, markers included, giving a first guess
                        // that the render-priority pass below replaces with measured positions.
                        PositionButton(button, buttonCanvas, lineNumber);
                    }
                }

                paragraph.Inlines.Add(lineRun);
                lineNumber++;
            }

            textBox.Document.Blocks.Add(paragraph);

            // Runs after layout, when character rectangles in the text box can be measured.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateButtonPositions(buttonCanvas, textBox);
            }), DispatcherPriority.Render);
        }

        private void PositionButton(Button button, Canvas canvas, int lineNumber)
        {
            double lineHeight = 20;
            Canvas.SetTop(button, lineNumber * lineHeight);
            Canvas.SetRight(button, 10);
        }

        /// <summary>
        /// Moves each button to the measured top of the Run holding its line, walking the
        /// document's positions from start to end.
        /// </summary>
        private void UpdateButtonPositions(Canvas buttonCanvas, RichTextBox textBox)
        {
            foreach (var child in buttonCanvas.Children)
            {
                // Each button is matched to the first run whose text is its line. Repeated lines
                // therefore all land at the first occurrence.
                if (child is Button button && button.Tag is Tuple<ConflictData, string, ConflictSide> data)
                {
                    string lineText = data.Item2;

                    for (var position = textBox.Document.ContentStart;
                         position != null && position.CompareTo(textBox.Document.ContentEnd) < 0;
                         position = position.GetNextContextPosition(LogicalDirection.Forward))
                    {
                        // Only positions at the start of a Run's text are tested, and each Run holds
                        // one line plus its newline, as built above.
                        if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text &&
                            position.GetTextInRun(LogicalDirection.Forward) == lineText + Environment.NewLine)
                        {
                            // Only the vertical position is copied; the offset is relative to the
                            // text box, so the canvas must line up with it.
                            Rect rect = position.GetCharacterRect(LogicalDirection.Forward);
                            Canvas.SetTop(button, rect.Top);
                            Canvas.SetRight(button, 10);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fixed-size pick button that is slightly transparent until hovered.
        /// </summary>
        private Button CreateActionButton(string text, Brush background)
        {
            var button = new Button
            {
                Content = text,
                Width = 80,
                Height = 24,
                Background = background,
                Foreground = Brushes.Black,
                BorderBrush = Brushes.DarkGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(0),
                Opacity = 0.85
            };

            // Hover raises opacity to full and leaving restores 0.85, matching the initial value.
            button.MouseEnter += (s, e) => { button.Opacity = 1.0; };
            button.MouseLeave += (s, e) => { button.Opacity = 0.85; };

            return button;
        }

        /// <summary>
        /// Replaces the whole box with one plain Run, so earlier formatting in the merged pane is
        /// not kept.
        /// </summary>
        private void SetRichTextContent(RichTextBox richTextBox, string content)
        {
            richTextBox.Document.Blocks.Clear();

            if (string.IsNullOrEmpty(content))
                return;

            var paragraph = new Paragraph(new Run(content));
            richTextBox.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Appends the tagged line to the merged text, then darkens the source line's tint and
        /// flashes it.
        /// </summary>
        private void UseLineButton_Click(object sender, RoutedEventArgs e, Run lineRun)
        {
            var button = sender as Button;
            // Ignores clicks whose sender is not a button carrying the expected tuple.
            if (button == null || !(button.Tag is Tuple<ConflictData, string, ConflictSide> data))
                return;

            string lineText = data.Item2;
            ConflictSide side = data.Item3;

            AppendLineToMergedContent(lineText);

            // Alpha rises from the 40 used in DisplayConflictContent to 80 to mark the line as
            // picked.
            lineRun.Background = side == ConflictSide.Mine
                ? new SolidColorBrush(Color.FromArgb(80, 255, 220, 100))
                : new SolidColorBrush(Color.FromArgb(80, 100, 180, 255));

            AnimateLineSelection(lineRun);
        }

        /// <summary>
        /// Appends one line to the merged pane's current text and stores the result for the current
        /// conflict.
        /// </summary>
        private void AppendLineToMergedContent(string line)
        {
            var textRange = new TextRange(txtMerged.Document.ContentStart, txtMerged.Document.ContentEnd);
            string currentContent = textRange.Text;
            // Trailing whitespace, such as the break after the paragraph text, is trimmed before
            // the new break. Merged "a" plus "b" gives "a", a newline and "b", not an extra blank
            // line.
            string newContent = string.IsNullOrWhiteSpace(currentContent)
                ? line
                : currentContent.TrimEnd() + Environment.NewLine + line;

            SetRichTextContent(txtMerged, newContent);
            _resolvedContent[_currentConflict] = newContent;

            // A conflict is marked resolved only when its merged text has non-whitespace content.
            if (!string.IsNullOrWhiteSpace(newContent))
            {
                _conflictResolutionState[_currentConflict] = true;
                AnimateContentAddition(txtMerged);
            }

            saveButton.IsEnabled = AllConflictsResolved();
        }

        /// <summary>
        /// Flashes the run from white back to its current tint over 500 ms; the cast expects a
        /// solid brush, which the click handler has just set.
        /// </summary>
        private void AnimateLineSelection(Run lineRun)
        {
            var originalColor = ((SolidColorBrush)lineRun.Background).Color;
            var flashColor = Colors.White;

            var animation = new ColorAnimation(flashColor, originalColor, TimeSpan.FromMilliseconds(500));
            // A new brush is animated rather than the stored one, so the tint brush is never
            // modified.
            var brush = new SolidColorBrush(flashColor);
            lineRun.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }

        private void AnimateContentAddition(RichTextBox textBox)
        {
            // The cast relies on the merged box having a solid background, which the XAML sets to
            // White. After the first call, the background is the animated brush itself, whose base
            // value keeps the original colour while it animates.
            var originalColor = (Color)((SolidColorBrush)textBox.Background).GetAnimationBaseValue(SolidColorBrush.ColorProperty);
            // Semi-transparent green that fades back to the base colour over 800 ms.
            var highlightColor = Color.FromArgb(100, 100, 255, 100);

            var animation = new ColorAnimation(highlightColor, originalColor, TimeSpan.FromMilliseconds(800));
            var brush = new SolidColorBrush(originalColor);
            textBox.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }

        /// <summary>
        /// Entries missing from the dictionary count as unresolved; an empty list counts as all
        /// resolved.
        /// </summary>
        private bool AllConflictsResolved()
        {
            return Conflicts.All(conflict =>
                _conflictResolutionState.ContainsKey(conflict) && _conflictResolutionState[conflict]);
        }

        private void UpdateNavigationState()
        {
            btnPrevious.IsEnabled = _currentConflictIndex > 0;
            btnNext.IsEnabled = _currentConflictIndex < Conflicts.Count - 1;

            // Progress reflects position, not resolution: index 1 of 4 gives (2 / 4) × 100 = 50.
            double progress = Conflicts.Count > 0
                ? ((double)(_currentConflictIndex + 1) / Conflicts.Count) * 100
                : 0;

            progressBar.Value = progress;
        }

        /// <summary>
        /// Moving only when a later conflict exists keeps the index within the list.
        /// </summary>
        private void NextConflict_Click(object sender, RoutedEventArgs e)
        {
            if (_currentConflictIndex < Conflicts.Count - 1)
            {
                _currentConflictIndex++;
                _currentConflict = Conflicts[_currentConflictIndex];
                DisplayCurrentConflict();
                UpdateNavigationState();
            }
        }

        private void PreviousConflict_Click(object sender, RoutedEventArgs e)
        {
            if (_currentConflictIndex > 0)
            {
                _currentConflictIndex--;
                _currentConflict = Conflicts[_currentConflictIndex];
                DisplayCurrentConflict();
                UpdateNavigationState();
            }
        }

        /// <summary>
        /// Scrolls the other two panes to the sender's vertical offset so all three stay aligned.
        /// </summary>
        private void RichTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_isScrollingInternally)
                return;

            // While set, any ScrollChanged raised on this path returns at once instead of
            // scrolling the panes again.
            _isScrollingInternally = true;

            try
            {
                double verticalOffset = e.VerticalOffset;

                if (sender != txtMine)
                    ScrollRichTextBox(txtMine, verticalOffset);

                if (sender != txtTheirs)
                    ScrollRichTextBox(txtTheirs, verticalOffset);

                if (sender != txtMerged)
                    ScrollRichTextBox(txtMerged, verticalOffset);
            }
            finally
            {
                _isScrollingInternally = false;
            }
        }

        /// <summary>
        /// Does nothing when the box has no ScrollViewer in its visual tree, for example before its
        /// template is applied.
        /// </summary>
        private void ScrollRichTextBox(RichTextBox richTextBox, double verticalOffset)
        {
            var scrollViewer = GetScrollViewer(richTextBox);
            scrollViewer?.ScrollToVerticalOffset(verticalOffset);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found, or null
        /// if none.
        /// </summary>
        private ScrollViewer GetScrollViewer(UIElement element)
        {
            if (element == null)
                return null;

            if (element is ScrollViewer scrollViewer)
                return scrollViewer;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                var result = GetScrollViewer(child as UIElement);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// After confirmation, fills every conflict with its "mine" text, marker lines dropped, and
        /// marks each resolved.
        /// </summary>
        private void AcceptAllMine_Click(object sender, RoutedEventArgs e)
        {
            if (ShowConfirmationDialog("Accept all content from your version? This will discard all other changes."))
            {
                foreach (var conflict in Conflicts)
                {
                    string filteredContent = RemoveConflictMarkers(conflict.MineContent, ConflictSide.Mine);
                    _resolvedContent[conflict] = filteredContent;
                    _conflictResolutionState[conflict] = true;
                }

                DisplayCurrentConflict();
                // Enabled without checking content; Save still rejects conflicts whose filtered
                // text is empty.
                saveButton.IsEnabled = true;
            }
        }

        private void AcceptAllTheirs_Click(object sender, RoutedEventArgs e)
        {
            if (ShowConfirmationDialog("Accept all content from their version? This will discard all your changes."))
            {
                foreach (var conflict in Conflicts)
                {
                    string filteredContent = RemoveConflictMarkers(conflict.TheirsContent, ConflictSide.Theirs);
                    _resolvedContent[conflict] = filteredContent;
                    _conflictResolutionState[conflict] = true;
                }

                DisplayCurrentConflict();
                saveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Drops every marker line and keeps lines outside blocks, plus the upper half of each
        /// block for Mine or the lower half for Theirs.
        /// </summary>
        private string RemoveConflictMarkers(string content, ConflictSide sidesToKeep)
        {
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            // Uses the same split as DisplayConflictContent, so blank lines survive and are
            // rejoined with the platform newline.
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var newLines = new List<string>();
            bool inConflict = false;
            bool keepBlock = false;

            foreach (var line in lines)
            {
                if (line.StartsWith("<<<<<<<"))
                {
                    inConflict = true;
                    keepBlock = (sidesToKeep == ConflictSide.Mine);
                }
                else if (line.StartsWith("======="))
                {
                    // For Mine, keepBlock turns false here, dropping the lower half; for Theirs it
                    // turns true.
                    keepBlock = (sidesToKeep == ConflictSide.Theirs);
                }
                else if (line.StartsWith(">>>>>>>"))
                {
                    // Leaving a block resets both flags so later lines are kept.
                    inConflict = false;
                    keepBlock = false;
                }
                else if (!inConflict || keepBlock)
                {
                    newLines.Add(line);
                }
            }

            return string.Join(Environment.NewLine, newLines);
        }

        /// <summary>
        /// Returns true only for Yes; closing the box counts as No.
        /// </summary>
        private bool ShowConfirmationDialog(string message)
        {
            return MessageBox.Show(message, "Confirm Resolution",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Refuses to save until every conflict is marked resolved and has non-empty text, then
        /// writes and stages each file.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!AllConflictsResolved())
            {
                MessageBox.Show("Please resolve all conflicts before saving.",
                    "Resolution Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            foreach (var conflict in Conflicts)
            {
                // Catches conflicts marked resolved whose text is empty, for example after an
                // accept-all from a side with no lines.
                if (!_resolvedContent.ContainsKey(conflict) || string.IsNullOrEmpty(_resolvedContent[conflict]))
                {
                    MessageBox.Show($"No resolution provided for conflict in {conflict.FilePath}",
                        "Missing Resolution", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Each file's resolved text goes to disk and is staged, as Screen2's SaveResolvedContent does.
            using (var repo = new LibGit2Sharp.Repository(Util.Settings.UserSettings?.GetRepoPath()))
            {
                foreach (var conflict in Conflicts)
                {
                    // Writes to the path held in the conflict data, replacing the file's whole
                    // content with the merged text.
                    System.IO.File.WriteAllText(conflict.FilePath, _resolvedContent[conflict]);
                    LibGit2Sharp.Commands.Stage(repo, conflict.FilePath);
                }
            }

            // Set only after every file is written and staged; an exception in the loop leaves the
            // window open with this false.
            AreConflictsResolved = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes with a false dialog result after confirmation; declining leaves the window and
        /// its state unchanged.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (ShowConfirmationDialog("Cancel conflict resolution? All changes will be lost."))
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Lets a left-button press drag the window, which suggests the window draws its own title
        /// bar.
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
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        /// <summary>
        /// The close button goes through the same confirmation as Cancel.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Cancel_Click(sender, e);
        }
    }
}
