/*
 * Steps the user through a conflicted file one conflict block at a time. ProcessConflicts cuts
 * ConflictData.MineContent into ConflictBlock items, and DisplayCurrentConflict shows the block at
 * _currentConflictIndex in two RichTextBoxes whose clicks toggle which sides are chosen. OK runs
 * ResolveAndAdvance, which builds the chosen text with GetFinalContentWithMergeMarkersReplaced,
 * swaps it into MineContent and into the file on disk, then advances the index. Once the index
 * passes the last block, DisplayCurrentConflict briefly shows the merged text, sets DialogResult
 * and closes. The file is staged when its last block is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GitHammer.Containers;
using LibGit2Sharp;
using System.Windows.Media.Animation;
using System.Text;
using GitHammer.Util;

namespace GitHammer.Merge
{
    public partial class MergeConflictResolverScreen2 : Window
    {
        /// <summary>
        /// Set to true only when the index passes the last block; a Cancel close leaves it false.
        /// </summary>
        public bool IsConflictResolved { get; private set; }
        public ConflictData ConflictData { get; private set; }

        /// <summary>
        /// Side choices for the shown block, toggled independently by clicks and cleared whenever a
        /// block is shown. Both true keeps the Mine lines followed by the Theirs lines; both false
        /// drops the conflicted lines and keeps only the surrounding text.
        /// </summary>
        private bool _isMyChangesSelected;
        private bool _isTheirChangesSelected;
        /// <summary>
        /// Index into _conflictBlocks. Only ResolveAndAdvance raises it, and a value equal to Count
        /// ends the dialog.
        /// </summary>
        private int _currentConflictIndex = 0;
        private List<ConflictBlock> _conflictBlocks;
        /// <summary>
        /// One brush shared by whichever boxes are selected, so they pulse in step. It is made in
        /// SetupSelectedAnimation, from the constructor, before any click can use it.
        /// </summary>
        private SolidColorBrush _animatedBorder;

        /// <summary>
        /// OriginalConflict holds the raw text from just after the previous block's closing marker
        /// (or from the file start) through this block's closing marker, each line ended with
        /// Environment.NewLine. It is the search text that gets replaced on resolve.
        /// </summary>
        public class ConflictBlock
        {
            public List<Line> MineLines { get; set; } = new List<Line>();
            public List<Line> TheirsLines { get; set; } = new List<Line>();
            public string OriginalConflict; // Full text of the conflict block
        }

        /// <summary>
        /// One displayed line; IsConflicted is true for lines between the markers, which are drawn
        /// with an IndianRed background.
        /// </summary>
        public class Line
        {
            public string Text { get; set; }
            public bool IsConflicted { get; set; }

            public Line(string text, bool isConflicted)
            {
                Text = text;
                IsConflicted = isConflicted;
            }
        }

        public MergeConflictResolverScreen2(ConflictData conflictData)
        {
            ConflictData = conflictData;

            // Initialize conflict blocks
            _conflictBlocks = ProcessConflicts(ConflictData.MineContent);

            InitializeComponent();
            TheirInfo.Text = String.Concat("Changes made by ", conflictData.TheirCommitAuthor, Environment.NewLine, conflictData.TheirCommitMessage);

            SetupSelectedAnimation();
            // Shown once loaded, because a file with no conflict blocks left sets DialogResult and
            // closes, which a window not yet shown as a dialog cannot do.
            Loaded += (s, e) => DisplayCurrentConflict();
        }

        /// <summary>
        /// Starts a colour animation on _animatedBorder that cycles from LightBlue to Blue and
        /// back, two seconds per cycle, without end; the brush keeps animating whether or not a box
        /// is using it.
        /// </summary>
        private void SetupSelectedAnimation()
        {
            // Create a pulsing border animation
            var pulsingAnimation = new DoubleAnimation
            {
                From = 4,
                To = 2,
                Duration = TimeSpan.FromSeconds(1),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            // Create a color animation for the border
            var colorAnimation = new ColorAnimation
            {
                From = Colors.LightBlue,
                To = Colors.Blue,
                Duration = TimeSpan.FromSeconds(1),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            // Apply the animation on a brush
            _animatedBorder = new SolidColorBrush(Colors.LightBlue);
            _animatedBorder.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }

        private void DisplayCurrentConflict()
        {
            // An index equal to Count, reached after the last block or at once when the list is
            // empty, takes the completion branch.
            if (_currentConflictIndex >= 0 && _currentConflictIndex < _conflictBlocks.Count)
            {
                _isTheirChangesSelected = false;
                _isMyChangesSelected = false;

                // Both flags were just cleared, so both borders become transparent.
                MyChangesTextBox.BorderBrush = _isTheirChangesSelected ? new SolidColorBrush(Colors.Cyan) : new SolidColorBrush(Colors.Transparent);
                TheirChangesTextBox.BorderBrush = _isTheirChangesSelected ? new SolidColorBrush(Colors.Cyan) : new SolidColorBrush(Colors.Transparent);

                var conflict = _conflictBlocks[_currentConflictIndex];

                PopulateRichTextBox(MyChangesTextBox, conflict.MineLines);
                PopulateRichTextBox(TheirChangesTextBox, conflict.TheirsLines);
            }
            else
            {
                // By this point every block in MineContent has been replaced, so the viewer shows
                // the final merged text. It is shown non-modally so it can stay open while this
                // window closes.
                var viewer = new MergedFileViewer(ConflictData.MineContent);

                viewer.Show();

                var effect = (DropShadowEffect)viewer.FindResource("GlowEffect");

                // Animate glowing effect opacity
                var fadeInAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(1)
                };

                // Animation to fade out glow
                var fadeOutAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(1),
                    BeginTime = TimeSpan.FromSeconds(3)
                };

                // Attach animation to the glow border
                var storyboard = new Storyboard();
                // The glow rises from 0 to 1 over the first second, holds, then falls back to 0
                // between seconds 3 and 4.
                storyboard.Children.Add(fadeInAnimation);
                storyboard.Children.Add(fadeOutAnimation);

                Storyboard.SetTarget(fadeInAnimation, viewer.GlowingBorder);
                Storyboard.SetTarget(fadeOutAnimation, viewer.GlowingBorder);
                // The path reaches the Opacity of the effect set as GlowingBorder's Effect.
                Storyboard.SetTargetProperty(fadeInAnimation, new PropertyPath("Effect.Opacity"));
                Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath("Effect.Opacity"));

                // After fade-out, close text viewer window
                fadeOutAnimation.Completed += (s, e) => viewer.Close();

                // Start the animation
                storyboard.Begin();

                // Set before Close so that ShowDialog in the caller returns true.
                IsConflictResolved = true;
                DialogResult = true;

                Close(); // All conflicts resolved
            }
        }

        /// <summary>
        /// Renders the whole file at once with every conflict highlighted, unlike the per-block
        /// view built from ProcessConflicts.
        /// </summary>
        private void PopulateRichTextBoxes()
        {
            // Process conflicts
            var (mineLines, theirLines) = ProcessConflict(ConflictData.MineContent);

            PopulateRichTextBox(MyChangesTextBox, mineLines);
            PopulateRichTextBox(TheirChangesTextBox, theirLines);
        }

        /// <summary>
        /// Replaces the box's content with one Paragraph holding one Run per line, each ending in
        /// Environment.NewLine; conflicted lines get an IndianRed background.
        /// </summary>
        private void PopulateRichTextBox(RichTextBox richTextBox, List<MergeConflictResolverScreen2.Line> lines)
        {
            richTextBox.Document.Blocks.Clear();
            var paragraph = new Paragraph();

            foreach (var line in lines)
            {
                var run = new Run(line.Text + Environment.NewLine);

                // Highlight conflicted lines
                paragraph.Inlines.Add(run);
                if (line.IsConflicted)
                {
                    run.Background = Brushes.IndianRed;
                }
            }

            richTextBox.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Each click flips the flag for the box that was clicked. A selected box ends up with the
        /// shared animated brush and a deselected one with a transparent border; the other box
        /// keeps its state.
        /// </summary>
        private void RichTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var richTextBox = sender as RichTextBox;

            if (richTextBox == MyChangesTextBox)
            {
                _isMyChangesSelected = !_isMyChangesSelected;
                richTextBox.BorderBrush = _isMyChangesSelected ? new SolidColorBrush(Colors.Cyan) : new SolidColorBrush(Colors.Transparent);

                if (_isMyChangesSelected) richTextBox.BorderBrush = _animatedBorder;
            }
            else if (richTextBox == TheirChangesTextBox)
            {
                _isTheirChangesSelected = !_isTheirChangesSelected;
                richTextBox.BorderBrush = _isTheirChangesSelected ? new SolidColorBrush(Colors.Cyan) : new SolidColorBrush(Colors.Transparent);

                if (_isTheirChangesSelected) richTextBox.BorderBrush = _animatedBorder;
            }

            // Prevent text caret from being placed in the text area
            e.Handled = true;
        }

        /// <summary>
        /// Splits the text into two full-length views with the markers removed. Lines outside any
        /// conflict go unmarked into both lists; lines between the opening and separator markers go
        /// to Mine, and lines between the separator and closing markers go to Theirs, both marked
        /// conflicted. For a, &lt;&lt;&lt;&lt;&lt;&lt;&lt;, b, =======, c,
        /// &gt;&gt;&gt;&gt;&gt;&gt;&gt;, d this gives Mine a, b*, d and Theirs a, c*, d.
        /// </summary>
        public (List<Line> MineLines, List<Line> TheirsLines) ProcessConflict(string content)
        {
            // CRLF is listed before LF so a Windows line break counts once; text that ends with a
            // newline yields a final empty line.
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            var mineLines = new List<Line>();
            var theirLines = new List<Line>();

            bool inHead = false;
            bool inSHA = false;

            foreach (var line in lines)
            {
                if (line.StartsWith("<<<<<<<"))
                {
                    inHead = true; // Start capturing for 'Mine'
                }
                else if (line.StartsWith("======="))
                {
                    inHead = false;
                    inSHA = true; // Start capturing for 'Theirs'
                }
                else if (line.StartsWith(">>>>>>>"))
                {
                    inSHA = false; // End capturing for 'Theirs'
                }
                else if (inHead)
                {
                    // Add lines to 'Mine' and mark them as conflicted
                    mineLines.Add(new Line(line, true));
                }
                else if (inSHA)
                {
                    // Add lines to 'Theirs' and mark them as conflicted
                    theirLines.Add(new Line(line, true));
                }
                else
                {
                    // Add common lines to both 'Mine' and 'Theirs'
                    mineLines.Add(new Line(line, false)); // No highlight for non-conflicted lines
                    theirLines.Add(new Line(line, false)); // No highlight for non-conflicted lines
                }
            }

            return (mineLines, theirLines);
        }

        /// <summary>
        /// Shows the lines as raw text with the marker lines kept and coloured LightCoral; nothing
        /// else is highlighted.
        /// </summary>
        private void PopulateRichTextBox(RichTextBox richTextBox, List<string> lines)
        {
            // Clear existing content
            richTextBox.Document.Blocks.Clear();

            var paragraph = new Paragraph();

            foreach (var line in lines)
            {
                var run = new Run(line + Environment.NewLine);

                // Highlight both <<<<<<< and >>>>>>> markers with a distinct color
                if (line.StartsWith("<<<<<<<") || line.StartsWith("=======") || line.StartsWith(">>>>>>>"))
                {
                    run.Background = Brushes.LightCoral;
                }

                paragraph.Inlines.Add(run);
            }

            richTextBox.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Highlights indices conflictStart through conflictEnd inclusive, so start 2 and end 4
        /// colour three lines; a start past the end colours nothing.
        /// </summary>
        private void PopulateRichTextBox(RichTextBox richTextBox, List<string> lines, int conflictStart, int conflictEnd)
        {
            richTextBox.Document.Blocks.Clear();
            var paragraph = new Paragraph();

            for (int i = 0; i < lines.Count; i++)
            {
                var run = new Run(lines[i] + Environment.NewLine);

                if (i >= conflictStart && i <= conflictEnd)
                {
                    run.Background = Brushes.IndianRed; // Highlight conflicted lines
                }

                paragraph.Inlines.Add(run);
            }

            richTextBox.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Returns the lines from start up to start + count, clamped to the array, skipping marker
        /// lines. The end bound uses start as given, so start -2 with count 5 on ten lines reads
        /// indices 0 to 2, which is three lines, not five.
        /// </summary>
        private List<string> GetContextLines(string[] allLines, int start, int count)
        {
            var context = new List<string>();
            int startIdx = Math.Max(start, 0);
            int endIdx = Math.Min(start + count, allLines.Length);

            for (int i = startIdx; i < endIdx; i++)
            {
                if (!allLines[i].StartsWith("<<<<<<<") && !allLines[i].StartsWith("=======") && !allLines[i].StartsWith(">>>>>>>"))
                {
                    context.Add(allLines[i]);
                }
            }

            return context;
        }

        /// <summary>
        /// ResolveAndAdvance reads the selection fields itself, so the flags passed here match what
        /// it uses.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ResolveAndAdvance(_isMyChangesSelected, _isTheirChangesSelected);
        }

        /// <summary>
        /// Closes without setting DialogResult, so the caller's ShowDialog returns false. Blocks
        /// already resolved stay written to the file and to MineContent.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Previews the whole current MineContent with the present selections applied to every
        /// block still in it; neither MineContent nor the file changes here.
        /// </summary>
        private void ShowResultingFile_Click(object sender, RoutedEventArgs e)
        {
            var resultingContent = GetFinalContentWithMergeMarkersReplaced(ConflictData.MineContent, _isMyChangesSelected, _isTheirChangesSelected);
            var viewer = new MergedFileViewer(resultingContent, true);
            viewer.ShowDialog();
        }

        /// <summary>
        /// Builds the blocks in one pass. An opening marker starts a block with up to contextLines
        /// earlier lines as unmarked context shown on both sides. Lines up to the separator go to
        /// Mine and lines up to the closing marker go to Theirs, both marked conflicted. The
        /// closing marker adds up to contextLines later lines and stores the block. Text with no
        /// opening marker gives an empty list.
        /// </summary>
        public List<ConflictBlock> ProcessConflicts(string content, int contextLines = 3)
        {
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var conflictBlocks = new List<ConflictBlock>();
            ConflictBlock currentBlock = null;
            bool inHead = false, inSHA = false;

            var originalContent = new StringBuilder();

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                // Every line, whether context or inside a conflict, is appended, so
                // OriginalConflict covers all the text since the previous block ended. Lines after
                // the last closing marker are never stored.
                originalContent.AppendLine(line); // Preserve original formatting

                if (line.StartsWith("<<<<<<<"))
                {
                    inHead = true;

                    // Start a new conflict block
                    int contextStart = Math.Max(i - contextLines, 0);
                    currentBlock = new ConflictBlock();

                    // Add context before conflict
                    for (int j = contextStart; j < i; j++)
                    {
                        if (lines[j].StartsWith(">>>>>>>"))
                        {
                            break;
                        }

                        currentBlock.MineLines.Add(new Line(lines[j], false));
                        currentBlock.TheirsLines.Add(new Line(lines[j], false));
                    }
                }
                else if (line.StartsWith("======="))
                {
                    inHead = false;
                    inSHA = true;
                }
                else if (line.StartsWith(">>>>>>>"))
                {
                    inSHA = false;


                    // Add context after conflict
                    int contextEnd = Math.Min(i + contextLines, lines.Length - 1);
                    for (int j = i + 1; j <= contextEnd; j++)
                    {
                        // Stopping at the next opening marker keeps the following block's lines
                        // out of this block's context.
                        if (lines[j].StartsWith("<<<<<<<"))
                        {
                            break;
                        }

                        currentBlock.MineLines.Add(new Line(lines[j], false));
                        currentBlock.TheirsLines.Add(new Line(lines[j], false));
                    }

                    // Store the original conflict block
                    currentBlock.OriginalConflict = originalContent.ToString();
                    // The buffer is cleared only here, so text between blocks carries into the
                    // next block's OriginalConflict.
                    originalContent.Clear(); // Reset for the next conflict block

                    // Finish the current conflict block
                    conflictBlocks.Add(currentBlock);
                    currentBlock = null;
                }
                else if (inHead)
                {
                    currentBlock.MineLines.Add(new Line(lines[i], true));
                }
                else if (inSHA)
                {
                    currentBlock.TheirsLines.Add(new Line(lines[i], true));
                }
            }

            return conflictBlocks;
        }

        /// <summary>
        /// Order matters: SaveResolvedContent runs before the index is raised, because it decides
        /// whether to stage by comparing the current index with the last block.
        /// </summary>
        private void ResolveAndAdvance(bool useMine, bool useTheirs)
        {
            var current = _conflictBlocks[_currentConflictIndex];

            // For block text a, <<<<<<<, b, =======, c, >>>>>>>, followed by a trailing empty
            // line, choosing Mine gives a, b and a final newline; choosing both gives a, b, c;
            // choosing neither gives just a.
            var resolvedContent = GetFinalContentWithMergeMarkersReplaced(current.OriginalConflict, _isMyChangesSelected, _isTheirChangesSelected);
            // MineContent is brought to Environment.NewLine endings because OriginalConflict was
            // built with AppendLine; without that the search text would not match. Replace changes
            // every identical occurrence.
            ConflictData.MineContent = ConflictData.MineContent.ReplaceLineEndings().Replace(current.OriginalConflict, resolvedContent);

            SaveResolvedContent(resolvedContent, current);

            // Move to the next conflict block
            _currentConflictIndex++;
            DisplayCurrentConflict();
        }
        private void SaveResolvedContent(string resolvedContent, ConflictBlock conflictBlock)
        {
            // The file is read again on each call, so edits from earlier blocks are already in it;
            // if the stored block text is not found, the file is rewritten unchanged.
            string filePath = ConflictData.FilePath;
            // Read the current file content from disk.
            string fileContent = File.ReadAllText(filePath);
            // The stored block has platform line endings; the file keeps its own.
            string lineEnding = fileContent.Contains("\r\n") ? "\r\n" : "\n";

            // Replace the conflict block (which includes conflict markers)
            // with the resolved content.
            string updatedContent = fileContent.Replace(conflictBlock.OriginalConflict.ReplaceLineEndings(lineEnding), resolvedContent.ReplaceLineEndings(lineEnding));

            // Write the updated content back to disk.
            File.WriteAllText(filePath, updatedContent);

            // The file is staged only once its last conflict block is resolved.
            if (_currentConflictIndex < _conflictBlocks.Count - 1)
                return;

            // Commands.Stage records the file's current working-tree content in the index of the
            // repository at the configured path.
            using (var repo = new Repository(Settings.UserSettings?.GetRepoPath()))
            {
                Commands.Stage(repo, filePath);
            }
        }

        /// <summary>
        /// Rebuilds the text with each conflict reduced to the chosen sides. Lines outside markers
        /// are kept, Mine lines are kept when useMine is set, Theirs lines are kept when useTheirs
        /// is set, and marker lines are always removed.
        /// </summary>
        private string GetFinalContentWithMergeMarkersReplaced(string content, bool useMine, bool useTheirs)
        {
            string headMarker = "<<<<<<<"; // The conflict marker that opens Mine, whatever its label
            string separatorMarker = "=======";
            string theirMarker = ">>>>>>>";

            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var resultLines = new List<string>();
            bool inHead = false, inSHA = false;

            foreach (var line in lines)
            {
                if (line.StartsWith(headMarker))
                {
                    inHead = true;
                    // A closing marker clears only inHead, so inSHA stays true after it; resetting
                    // it at each opening marker keeps the next block's Mine lines from being read
                    // as Theirs.
                    inSHA = false; // Reset this flag if present
                }
                else if (line.StartsWith(separatorMarker))
                {
                    inSHA = true;
                }
                else if (line.StartsWith(theirMarker))
                {
                    // After this, lines fall to the !inHead branch and are kept whatever inSHA
                    // holds.
                    inHead = false;
                }
                else if (!inHead) // Outside conflict
                {
                    resultLines.Add(line); // Keep unchanged lines
                }

                // If within a conflict block, check if we should include these lines
                else if (inHead && !inSHA && useMine)
                {
                    resultLines.Add(line); // Include this line only in the HEAD section
                }
                else if ((inHead && inSHA) && useTheirs)
                {
                    resultLines.Add(line);
                }
            }

            // Lines are joined with Environment.NewLine whatever endings the input had; a trailing
            // empty line from the split restores the final newline.
            return string.Join(Environment.NewLine, resultLines);
        }
    }
}
