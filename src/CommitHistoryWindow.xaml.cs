/*
 * Shows the repository's commit history as a list beside a hand-drawn vertical graph of one circle
 * per commit joined by lines, and opens a commit's file changes on double-click. The constructor
 * loads the commits, which fills the list and draws the graph from the same materialised list, so
 * row order and circle order match. When the list loads, its inner ScrollViewer is hooked up so
 * the graph canvas scrolls with it. Double-clicking reuses an open ChangesWindow if there is one,
 * otherwise it opens a new one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GitHammer.Helpers.Git.Models;
using GitHammer.Services;

namespace GitHammer
{
    public partial class CommitHistoryWindow
    {
        private readonly IGitRepositoryManager _gitRepositoryManager;
        /// <summary>
        /// Assigned in LvCommits_Loaded; it stays null if no ScrollViewer is found, and then the
        /// graph does not follow scrolling.
        /// </summary>
        private ScrollViewer _lvScrollViewer;

        public CommitHistoryWindow(IGitRepositoryManager gitRepositoryManager)
        {
            InitializeComponent();
            _gitRepositoryManager = gitRepositoryManager;

            // The ScrollViewer lookup waits for Loaded because the list's visual tree is not built
            // yet at this point in the constructor.
            lvCommits.Loaded += LvCommits_Loaded;

            LoadCommits();
        }

        private void LvCommits_Loaded(object sender, RoutedEventArgs e)
        {
            // Locate the ScrollViewer within the ListView
            _lvScrollViewer = this.FindChild<ScrollViewer>(lvCommits);
            if (_lvScrollViewer != null)
            {
                _lvScrollViewer.ScrollChanged += LvScrollViewer_ScrollChanged;
            }
        }

        /// <summary>
        /// Shifting the canvas up by exactly the list's vertical offset keeps each circle level
        /// with its row while scrolling.
        /// </summary>
        private void LvScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Move the canvas down as the user scrolls
            Canvas.SetTop(canvasCommitGraph, -e.VerticalOffset);
        }

        private void LoadCommits()
        {
            // .Result blocks until the history task finishes, and ToList lets the list view and
            // the graph share one snapshot.
            var commitHistory = _gitRepositoryManager.GetCommitHistory().Result.ToList();

            lvCommits.ItemsSource = commitHistory;
            DrawCommitGraph(commitHistory);
        }

        /// <summary>
        /// Commits are stacked top to bottom at a fixed X of 20; with radius 5 and top margin 20
        /// the first centre is at Y 30, the next at 53, then 76, each 23 apart.
        /// </summary>
        private void DrawCommitGraph(List<CommitInfo> commitHistory)
        {
            const double circleRadius = 5;
            const double verticalSpacing = 23; // This will control the 'depth' between commits
            const double topMargin = 20;
            double currentY = topMargin + circleRadius * 2;
            const double centerX = 20; // A fixed horizontal position for a straight line
            Point? previousPoint = null;

            // Clearing any existing children of the canvas beforehand
            canvasCommitGraph.Children.Clear();

            foreach (var commit in commitHistory)
            {
                // Draw the line from the previous commit if it exists
                if (previousPoint.HasValue)
                {
                    // The line runs from the previous centre to the top edge of the current
                    // circle, e.g. from (20,30) to (20,48) for the second commit.
                    var line = new Line
                    {
                        Stroke = Brushes.LightSkyBlue,
                        X1 = previousPoint.Value.X,
                        Y1 = previousPoint.Value.Y,
                        X2 = centerX,
                        Y2 = currentY - circleRadius,
                        StrokeThickness = 2
                    };
                    canvasCommitGraph.Children.Add(line);
                }

                var commitCircle = new Ellipse
                {
                    Fill = Brushes.LightSkyBlue,
                    Width = circleRadius * 2,
                    Height = circleRadius * 2,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };

                // Draw the commit circle
                Canvas.SetLeft(commitCircle, centerX - circleRadius);
                Canvas.SetTop(commitCircle, currentY - circleRadius);
                canvasCommitGraph.Children.Add(commitCircle);

                // Update the previous point for the next iteration
                previousPoint = new Point(centerX, currentY);

                // Move to the next vertical position
                currentY += verticalSpacing;
            }
            
            // For 3 commits the height is 3 × 23 + 20 = 89, enough to hold the last circle, which
            // ends at Y 81; an empty history leaves the height unchanged.
            if(commitHistory.Any())
                canvasCommitGraph.Height = commitHistory.Count * verticalSpacing + topMargin;
        }
        
        private void LvCommits_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with nothing selected, or with a selection that is not a CommitInfo,
            // does nothing.
            if (lvCommits.SelectedItem is not CommitInfo commitInfo)
                return;
            
            var commitChanges = _gitRepositoryManager.FetchChangesForCommitAsync(commitInfo.CommitSha).Result;
            
            // Only the first open ChangesWindow is updated; its list is replaced with this
            // commit's changes and revert is hidden, since these are committed changes.
            var changeWindow = Application.Current.Windows.OfType<ChangesWindow>().FirstOrDefault();
            if (changeWindow != null)
            {
                changeWindow.UpdateFileChanges(commitChanges);
                changeWindow.HideRevert();
            }
            else
            {
                var newChangesWindow = new ChangesWindow(_gitRepositoryManager);
                
                // Changes are added one at a time into the window's existing FileChanges
                // collection.
                foreach (var change in commitChanges)
                    newChangesWindow.FileChanges.Add(change);
                
                newChangesWindow.HideRevert();
                newChangesWindow.Show();
            }
        }
    }
}
