using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GitHammer.Helpers.Git.Models;
using GitHammer.Services;
using static GitHammer.Util.Settings;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Signature = LibGit2Sharp.Signature;
namespace GitHammer;

/// <summary>
/// Interaction logic for HistoryViewer.xaml
/// </summary>
public partial class HistoryViewer : Window
{
    private readonly IGitRepositoryManager _gitRepositoryManager;
    private MainWindow _mainWindow;
    private Ellipse? _activeIndicator;
    private Point? _activeIndicatorOrigPos;
    private Ellipse? _activeCommitTarget;
    private Line? _activeDivergenceLine;
    private Point? _activeLineOrigStartPos;
    private Point? _activeLineOrigEndPos;
    private Ellipse? _highlightedCommit;
    private Border? _currentlyAnimatedBorder;
    private DateTime _lastClickTime = DateTime.MinValue;
    private object? _lastClickedLabel;
    private bool _isResizing;
    private Point _initialMousePosition;

    // Data structures for drawing
    private readonly Dictionary<string, SolidColorBrush> _branchColors = new Dictionary<string, SolidColorBrush>();
    private readonly Dictionary<string, double> _commitHeights = []; // Stores y-coordinates of commits by SHA
    private readonly Dictionary<string, List<string>> _commitToParentsMap = []; // Track commit-to-parent relationships
    private readonly Dictionary<string, Ellipse> _commitEllipses = []; // Track ellipses by SHA
    private readonly List<Ellipse> _mainCommits = [];
    private readonly Dictionary<string, Line> _divergenceLines = [];
    private readonly Dictionary<double, List<string>> _xAxisBranchMapping = [];
    private readonly Dictionary<double, double> _commitPositionMapping = [];
    private readonly HashSet<string> _processedMerges = [];
    private List<Signature> _authors = [];

    // Constants for drawing
    private const double BranchSpacing = 250; // Space between branches
    private const double CommitSpacing = 60;  // Space between commits
    private const int SizeCommitPoint = 10;
    private const int SizeMergeCommitPoint = 12;
    private const int SizeCommitHitBoxSize = 30;

    private void HistoryViewer_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private readonly List<SolidColorBrush> _colors =
    [
        Brushes.Blue,
        Brushes.Green,
        Brushes.Red,
        Brushes.Purple,
        Brushes.Orange,
        Brushes.DeepPink,
        Brushes.Teal,
        Brushes.DarkOrange,
        Brushes.MediumVioletRed,
        Brushes.DarkCyan,
        Brushes.DarkGoldenrod
    ];

    public HistoryViewer(IGitRepositoryManager gitRepositoryManager, MainWindow mainWindow)
    {
        InitializeComponent();
        _gitRepositoryManager = gitRepositoryManager;
        _mainWindow = mainWindow;
        MouseMove += MouseMoved;
        MouseLeftButtonUp += ButtonUp;
    }

    public void DrawFromData(List<Branch> branches)
    {
        DrawCommitGraph(historyCanvas, branches);
    }

    /// <summary>
    /// Main method to draw the commit graph, handling branches and commits visualization.
    /// </summary>
    private void DrawCommitGraph(Canvas canvas, List<Branch> branches)
    {
        ClearCanvasAndCollections(canvas);
        PreprocessBranches(branches);
        SetupBranchColors(branches);

        const double xMain = 100; // Initial X position for the "main" branch
        const double yMain = 20;  // Initial Y position for the "main" branch

        var branchHeights = new Dictionary<string, double>();

        // Draw the main branch and other branches
        var mainBranch = branches.FirstOrDefault(b => b.Name == "main");
        var mainBranchCommits = mainBranch != null
            ? new HashSet<string>(mainBranch.Commits.Select(c => c.CommitSha))
            : new HashSet<string>();

        // Calculate offset for main branch to avoid overlapping with other branches
        double mainBranchCommitOffset = CalculateMainBranchOffset(branches, mainBranchCommits);
        double adjustedMainY = yMain + mainBranchCommitOffset;

        if (mainBranch != null)
        {
            branchHeights[mainBranch.Name] = DrawBranch(canvas, mainBranch, xMain, adjustedMainY);
        }

        var originMainBranch = branches.FirstOrDefault(b => b.Name == "origin/main");
        branches = ProcessAndSortBranches(branches);

        // Handle origin/main branch
        if (originMainBranch != null)
        {
            DrawOriginMainBranch(canvas, originMainBranch, mainBranchCommits, xMain, adjustedMainY, branchHeights);
        }

        // This must run before DrawFeatureBranches. DetermineBranchStartY reads
        // ParentBranch.CommitSha, and that lookup only succeeds if the parent's commit already has
        // a y-value in _commitHeights.
        foreach (var branch in branches) // Updated so we can check the parent of each branch
        {
            // An empty branch gets an empty string. That SHA never appears in _commitHeights, so
            // the lookup falls through to the other checks.
            branch.CommitSha = branch.Commits.LastOrDefault()?.CommitSha ?? string.Empty;
        }

        // Draw feature branches
        DrawFeatureBranches(canvas, branches, mainBranchCommits, xMain, yMain, branchHeights);

        // Draw merge commit connections after commits are drawn
        DrawMergeConnections(canvas);


        // Set overall canvas size based on content
        SetCanvasSize(canvas, branches, branchHeights, xMain, yMain);
    }

    /// <summary>
    /// Clears the canvas and underlying collections.
    /// </summary>
    private void ClearCanvasAndCollections(Canvas canvas)
    {
        _xAxisBranchMapping.Clear();
        canvas.Children.Clear();
        _divergenceLines.Clear();
        _highlightedCommit = null;
        _branchColors.Clear();
        _commitHeights.Clear();
        _mainCommits.Clear();
        _commitPositionMapping.Clear();
        _commitEllipses.Clear();
        _commitToParentsMap.Clear();
        _processedMerges.Clear();
    }

    /// <summary>
    /// Preprocesses branches to build commit-to-parent relationships.
    /// </summary>
    private void PreprocessBranches(List<Branch> branches)
    {
        foreach (var branch in branches)
        {
            foreach (var commit in branch.Commits)
            {
                if (commit.ParentShas != null && commit.ParentShas.Count > 0)
                {
                    // Only commits with at least one parent are recorded. A SHA that appears in
                    // several branches keeps the parent list from the last branch visited.
                    _commitToParentsMap[commit.CommitSha] = commit.ParentShas;
                }
            }
        }
    }

    /// <summary>
    /// Calculates the vertical offset for the main branch to avoid overlapping with other branches.
    /// </summary>
    private double CalculateMainBranchOffset(List<Branch> branches, HashSet<string> mainBranchCommitShas)
    {
        // Calculate the maximum number of non-main branch commits before the first main branch commit
        int maxCommitsBeforeMain = 0;

        var mainBranch = branches.FirstOrDefault(b => b.Name == "main");
        if (mainBranch == null)
        {
            return 0;
        }
        foreach (var branch in branches.Where(b => b.Name != "main"))
        {
            // Only branches with at least as many commits as main are counted.
            if (branch.Commits.Count >= mainBranch.Commits.Count)
            {
                var commitsBeforeMain = branch.Commits.Count(commit => !mainBranchCommitShas.Contains(commit.CommitSha));
                maxCommitsBeforeMain = Math.Max(maxCommitsBeforeMain, commitsBeforeMain);
            }
        }

        // The offset is one CommitSpacing per commit that is not on main, taken from the largest
        // qualifying branch. Three such commits give 3 * 60 = 180 pixels.
        return maxCommitsBeforeMain * CommitSpacing;
    }

    /// <summary>
    /// Processes and sorts feature branches.
    /// </summary>
    private List<Branch> ProcessAndSortBranches(List<Branch> branches)
    {
        var groupedBranches = branches
            .GroupBy(b => b.Name.StartsWith("origin/") ? b.Name.Substring(7) : b.Name)
            .ToDictionary(g => g.Key, g => g.ToList());

        var mostRecentDevBranches = new List<Branch>();

        foreach (var group in groupedBranches)
        {
            // Every branch must have at least one commit here, because Max on an empty sequence
            // throws. Within a group, the branch with the newest commit date is kept and the
            // others are dropped from the drawing.
            var mostRecent = group.Value.MaxBy(b => b.Commits.Max(c => c.CommitDate));
            if (mostRecent != null)
            {
                mostRecentDevBranches.Add(mostRecent);
            }
        }

        return mostRecentDevBranches
            .OrderBy(b => b.Name != "main" && b.Name != "origin/main")
            .ThenBy(b => b.Name)
            .ToList();
    }

    /// <summary>
    /// Draws the "origin/main" branch.
    /// </summary>
    private void DrawOriginMainBranch(Canvas canvas, Branch originMainBranch, HashSet<string> mainBranchCommits,
        double xMain, double adjustedMainY, Dictionary<string, double> branchHeights)
    {
        // Filter out commits already present in the main branch
        var uniqueOriginMainCommits = originMainBranch.Commits
            .Where(c => !mainBranchCommits.Contains(c.CommitSha))
            .ToList();

        // The branch object itself is overwritten here, so after this call its Commits holds only
        // the commits that are not on main.
        originMainBranch.Commits = uniqueOriginMainCommits;


        // Draw the origin/main branch commits
        var originMainHeight = DrawBranch(canvas, originMainBranch, xMain,
            adjustedMainY - (originMainBranch.Commits.Count * CommitSpacing));
        branchHeights[originMainBranch.Name] = originMainHeight;

        // Update mainBranchCommits to include the unique commits
        foreach (var commit in originMainBranch.Commits)
        {
            // Adding these SHAs here means feature branches drawn later also drop commits that
            // only exist on origin/main.
            mainBranchCommits.Add(commit.CommitSha);
        }
    }

    /// <summary>
    /// Draws feature branches.
    /// </summary>
    private void DrawFeatureBranches(Canvas canvas, List<Branch> branches, HashSet<string> mainBranchCommits,
    double xMain, double y, Dictionary<string, double> branchHeights)
    {
        var nonMainBranches = branches
            .Where(b => b.Name != "main" && b.Name != "origin/main");

        foreach (var branch in nonMainBranches)
        {
            // Filter out commits already present in the main branch
            var uniqueCommits = branch.Commits.Where(c => !mainBranchCommits.Contains(c.CommitSha));
            var uniqueCommitsList = uniqueCommits.ToList();
            // Feature branches are drawn upward (direction 1), so the order is reversed. The first
            // element of the reversed list is drawn at the fork row.
            uniqueCommitsList.Reverse();
            // This replaces the branch's commit list with the filtered, reversed one, so later
            // code sees only the unique commits.
            branch.Commits = uniqueCommitsList;

            // A branch fully contained in main gets height 0 and no divergence line or column.
            if (branch.Commits.Count == 0) // Avoid branches with no unique commits
            {
                branchHeights[branch.Name] = 0;
                continue;
            }

            // Determine Y-coordinate for the branch's first commit
            double commitStartY = DetermineBranchStartY(branch, y);

            // Calculate X position to avoid overlap
            double xBranchPos = GetXPositionForBranch(xMain, commitStartY, branch);


            // Draw divergence line with improved marker
            DrawDivergenceLine(canvas, xMain, commitStartY, xBranchPos, commitStartY, branch.Name);

            // Draw the feature branch commits
            var branchHeight = DrawBranch(canvas, branch, xBranchPos, commitStartY, 1);
            branchHeights[branch.Name] = branchHeight;
        }
    }

    /// <summary>
    /// Determines the starting Y-coordinate for a branch based on its parent commit.
    /// </summary>
    private double DetermineBranchStartY(Branch branch, double defaultY)
    {
        // Check for the immediate parent of the branch
        if (branch.ParentBranch?.CommitSha != null && _commitHeights.TryGetValue(branch.ParentBranch.CommitSha, out var commitStartY))
        {
            return commitStartY;
        }

        // Check for the immediate parent commit in the branch commits
        if (branch.Commits.Count > 0 &&
            branch.Commits.First().ParentShas != null &&
            branch.Commits.First().ParentShas.Count > 0)
        {
            var parentSha = branch.Commits.First().ParentShas.First();
            if (_commitHeights.TryGetValue(parentSha, out var parentY))
            {
                return parentY;
            }
        }

        return defaultY;
    }

    /// <summary>
    /// Draws merge commit connections with lines.
    /// </summary>
    private void DrawMergeConnections(Canvas canvas)
    {
        foreach (var kvp in _commitToParentsMap)
        {
            var commitSha = kvp.Key;
            var parentShas = kvp.Value;

            // A commit counts as a merge only when it has more than one parent and its dot is on
            // the canvas. _processedMerges keeps it from being restyled or connected twice.
            if (parentShas.Count > 1 && _commitEllipses.TryGetValue(commitSha, out var commitEllipse) &&
                !_processedMerges.Contains(commitSha))
            {
                _processedMerges.Add(commitSha);
                commitEllipse.Fill = Brushes.Gold; // Highlight merge commit
                commitEllipse.StrokeThickness = 2;

                Point commitPoint = new Point(
                    Canvas.GetLeft(commitEllipse) + commitEllipse.Width / 2,
                    Canvas.GetTop(commitEllipse) + commitEllipse.Height / 2
                );

                // The loop starts at 1 because the first parent is not given a merge curve. Only
                // the other parents whose dots exist are connected.
                for (int i = 1; i < parentShas.Count; i++)
                {
                    if (_commitEllipses.TryGetValue(parentShas[i], out var parentEllipse))
                    {
                        Point parentPoint = new Point(
                            Canvas.GetLeft(parentEllipse) + parentEllipse.Width / 2,
                            Canvas.GetTop(parentEllipse) + parentEllipse.Height / 2
                        );

                        // Draw the merge line
                        DrawMergeLine(canvas, commitPoint, parentPoint, Brushes.Gold);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws a merge line with a Bezier curve.
    /// </summary>
    private void DrawMergeLine(Canvas canvas, Point start, Point end, Brush brush)
    {
        Path mergePath = new Path
        {
            Stroke = brush,
            StrokeThickness = 1.5,
            StrokeDashArray = [3, 2],
            Data = CreateBezierPathGeometry(start, end)
        };
        canvas.Children.Add(mergePath);
    }

    /// <summary>
    /// Creates a Bezier path geometry between two points.
    /// </summary>
    private PathGeometry CreateBezierPathGeometry(Point start, Point end)
    {
        // Both control points share the horizontal midpoint, so the curve leaves and enters the
        // dots horizontally. From (100, 50) to (350, 200), the control points are (225, 50) and
        // (225, 200).
        var midX = Math.Min(start.X, end.X) + (Math.Abs(start.X - end.X) / 2);

        var geometry = new PathGeometry();
        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false
        };
        figure.Segments.Add(new BezierSegment(
            new Point(midX, start.Y),
            new Point(midX, end.Y),
            end,
            isStroked: true));
        geometry.Figures.Add(figure);

        return geometry;
    }
    /// <summary>
    /// Sets the size of the canvas based on branches.
    /// </summary>
    private void SetCanvasSize(Canvas canvas, List<Branch> branches, Dictionary<string, double> branchHeights,
        double xMain, double y)
    {
        // Width is one BranchSpacing per drawn branch plus the main-line x. Four branches give 4 *
        // 250 + 100 = 1100.
        canvas.Width = (branches.Count * BranchSpacing) + xMain;

        double maxHeight = 0;
        foreach (var branch in branches)
        {
            if (branchHeights.TryGetValue(branch.Name, out var height) && height > maxHeight)
            {
                maxHeight = height;
            }
        }

        // The tallest branch end plus the top margin is tripled, leaving room below for branches
        // that rise above their fork.
        canvas.Height = (maxHeight + y) * 3;
    }

    /// <summary>
    /// Draws a single branch with its commits..
    /// </summary>
    private double DrawBranch(Canvas canvas, Branch branch, double x, double y, int direction = 0)
    {
        return DrawBranch(canvas, branch, x, y, CommitSpacing, direction);
    }

    /// <summary>
    /// Draws a single branch with vertical layout
    /// </summary>
    private double DrawBranch(Canvas canvas, Branch branch, double x, double y, double commitSpacing, int direction = 0)
    {
        // Set branch color
        var branchColor = _branchColors.TryGetValue(branch.Name, out var color) ? color : Brushes.Black;

        // Calculate end Y-coordinate of the branch vertical line
        double lineEndY = direction == 0 ? y + branch.Commits.Count * commitSpacing : y - branch.Commits.Count * commitSpacing + (commitSpacing);

        // Draw vertical line representing the branch
        var verticalLine = CreateBranchLine(x, y, x, lineEndY, branchColor);

        if (branch.IsCurrent)
        {
            ApplyCurrentBranchAnimation(verticalLine);
        }

        canvas.Children.Add(verticalLine);

        // Initialize Y position for the first commit
        double commitY = y;
        // Main is drawn newest first, a feature branch (direction 1) oldest first
        var newestCommit = direction == 0 ? branch.Commits.FirstOrDefault() : branch.Commits.LastOrDefault();

        // Draw each commit dot vertically
        foreach (var commit in branch.Commits)
        {
            // Merge commits are 12 pixels wide; all other dots are 10.
            int size = commit.IsMergeCommit || commit.ParentShas?.Count > 1 ? SizeMergeCommitPoint : SizeCommitPoint;

            // Create commit dot
            var commitEllipse = CreateCommitEllipse(commit, size, commit == newestCommit);

            // Position commit dot
            Canvas.SetLeft(commitEllipse, x - (commitEllipse.Width / 2));
            Canvas.SetTop(commitEllipse, commitY - (commitEllipse.Height / 2));

            // Add to canvas
            canvas.Children.Add(commitEllipse);

            // Only dots of main and origin/main go into _mainCommits. These are the only drop
            // targets for the divergence indicator and the only dots highlighted during a drag.
            if ((branch.Name.Equals("main", StringComparison.CurrentCultureIgnoreCase) || branch.Name.Equals("origin/main", StringComparison.CurrentCultureIgnoreCase)))
            {
                _mainCommits.Add(commitEllipse);
            }

            // Track commit dots for merges
            _commitEllipses[commit.CommitSha] = commitEllipse;

            AddCommitDetails(canvas, commit, x + 15, commitY - 2, commit == newestCommit);

            _commitHeights[commit.CommitSha] = commitY;

            commitY = direction == 0 ? commitY + commitSpacing : commitY - commitSpacing;
        }

        AddBranchLabel(canvas, branch, x, commitY);

        // The returned y is one step past the last commit in the drawing direction, not the last
        // commit's own y. Callers store it as the branch height.
        return commitY;
    }

    private Line CreateBranchLine(double x1, double y1, double x2, double y2, Brush color)
    {
        return new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = color,
            StrokeThickness = 2
        };
    }

    private void ApplyCurrentBranchAnimation(Line branchLine)
    {
        var colorAnimation = new ColorAnimation
        {
            From = Colors.LightBlue,
            To = Colors.Blue,
            Duration = TimeSpan.FromSeconds(1),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        var thicknessAnimation = new DoubleAnimation
        {
            From = 4,
            To = 2,
            Duration = TimeSpan.FromSeconds(1),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        var brush = new SolidColorBrush(Colors.LightBlue);
        brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        branchLine.Stroke = brush;
        branchLine.BeginAnimation(Shape.StrokeThicknessProperty, thicknessAnimation);
    }

    private Ellipse CreateCommitEllipse(CommitInfo commit, double size, bool isFirstCommit)
    {
        // Every drawn commit adds its author, including commits drawn again on later redraws.
        _authors.Add(commit.SigAuthor);
        return new Ellipse
        {
            Width = size,
            Height = size,
            Fill = commit.IsMergeCommit || commit.ParentShas?.Count > 1 ? Brushes.Gold : Brushes.Black,
            Stroke = Brushes.White,
            StrokeThickness = 1,
            Tag = commit.CommitSha,
            ContextMenu = CreateCommitContextMenu(commit.CommitSha, isFirstCommit)
        };
    }

    private void AddBranchLabel(Canvas canvas, Branch branch, double x, double y)
    {
        var branchLabel = new TextBlock
        {
            Text = GetAsciiBranchNameTitle(branch.Name),
            Tag = branch.Name,
            Foreground = Brushes.LightGray,
            FontWeight = FontWeights.DemiBold
        };

        branchLabel.MouseDown += BranchLabel_MouseDown;

        // Special handling for origin/main label placement
        var labelX = branch.Name.Equals("origin/main", StringComparison.CurrentCultureIgnoreCase) ? x - 80 : x;

        // Position 25 pixels below last commit
        var labelY = branch.Name.Equals("origin/main", StringComparison.CurrentCultureIgnoreCase) ? y - 10 : y + 25;

        Canvas.SetLeft(branchLabel, labelX);
        Canvas.SetTop(branchLabel, labelY);

        canvas.Children.Add(branchLabel);
    }

    private async void BranchLabel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click is detected by hand: two MouseDown events within 500 ms on the same
        // branch label count as one.
        if ((DateTime.Now - _lastClickTime).TotalMilliseconds <= 500 && sender == _lastClickedLabel)
        {
            // It's a double click
            // Perform actions: checkout the branch
            await CheckOutBranch((string)((TextBlock)sender).Tag);

            // Redraw the canvas
            DrawCommitGraph(historyCanvas, await _gitRepositoryManager.GetBranchesWithDetailedCommitsAsync());
        }
        _lastClickTime = DateTime.Now;
        _lastClickedLabel = sender;
    }

    /// <summary>
    /// Draws the divergence line with a draggable indicator at the divergence point.
    /// </summary>
    private void DrawDivergenceLine(Canvas canvas, double xMain, double yMain, double xBranch, double yBranch, string branchName)
    {
        var asciiBranchName = GetAsciiBranchNameUnder(branchName);
        var branchColor = _branchColors.TryGetValue(branchName, out var color) ? color : Brushes.Black;

        // Create a draggable dot indicator at the divergence point (xMain, yMain)
        CreateDivergenceIndicator(canvas, new Point(xMain, yMain), branchName);

        // Horizontal divergence line
        var divergenceLine = new Line
        {
            X1 = xMain + 5, // Start just after the indicator's edge
            Y1 = yMain,
            X2 = xBranch - 13,
            Y2 = yMain,
            Stroke = branchColor,
            StrokeThickness = 2,
            StrokeDashArray = [4, 2]
        };

        // Vertical line to the branch's first commit
        var verticalLine = new Line
        {
            X1 = xBranch - 20,
            Y1 = yMain,
            X2 = xBranch - 20,
            Y2 = yBranch,
            Stroke = Brushes.Gray,
            StrokeThickness = 2,
            StrokeDashArray = [4, 2]
        };

        // Small indicator at the end of the divergence
        var endIndicator = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = Brushes.DarkSlateGray,
            Stroke = Brushes.White,
            StrokeThickness = 1
        };

        var branchNameText = new TextBlock
        {
            Text = asciiBranchName,
            Foreground = branchColor,
            RenderTransform = new RotateTransform(45)
        };

        // Add lines and indicators to the canvas
        canvas.Children.Add(divergenceLine);
        canvas.Children.Add(verticalLine);
        canvas.Children.Add(endIndicator);

        Canvas.SetLeft(endIndicator, xBranch - 15);
        Canvas.SetTop(endIndicator, yMain - 3);

        Canvas.SetLeft(branchNameText, xBranch - 15);
        Canvas.SetTop(branchNameText, yMain + 5);
        canvas.Children.Add(branchNameText);

        // Track the divergence line
        if (!_divergenceLines.ContainsKey(branchName))
        {
            _divergenceLines.Add(branchName, divergenceLine);
        }
    }

    /// <summary>
    /// Creates the draggable divergence indicator.
    /// </summary>
    private void CreateDivergenceIndicator(Canvas canvas, Point position, string branchName)
    {
        var indicator = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = Brushes.Orange, // Background dot color
            Stroke = Brushes.White,
            StrokeThickness = 1,
            Tag = branchName
        };

        Canvas.SetLeft(indicator, position.X - indicator.Width / 2);
        Canvas.SetTop(indicator, position.Y - indicator.Height / 2);

        canvas.Children.Add(indicator);

        // Add event handlers for drag-and-drop functionality
        indicator.MouseLeftButtonDown += DivergenceIndicator_MouseLeftButtonDown;
        indicator.MouseMove += DivergenceIndicator_MouseMove;
        indicator.MouseLeftButtonUp += DivergenceIndicator_MouseLeftButtonUp;
    }

    /// <summary>
    /// Adds commit details including author, date, and message.
    /// </summary>
    private void AddCommitDetails(Canvas canvas, CommitInfo commit, double x, double y, bool isFirstCommit)
    {
        if (commit is null)
            return;
        // Create a stack panel for commit details
        var detailsPanel = new StackPanel
        {
            Width = 150,
            Orientation = Orientation.Vertical,
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = commit.MessageLong ?? "",
            Background = new LinearGradientBrush(Color.FromArgb(50, 20, 20, 20), Color.FromArgb(50, 20, 20, 20), 5),
            ContextMenu = CreateCommitContextMenu(commit.CommitSha, isFirstCommit)
        };

        // Add a mouse click event to show the new window
        detailsPanel.Tag = new { CommitSha = commit.CommitSha };
        detailsPanel.MouseLeftButtonDown += StackPanel_MouseLeftButtonDown;

        // Commit message
        var messageText = new TextBlock
        {
            Text = commit.Message, // Truncate message
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // Commit author
        var authorText = new TextBlock
        {
            Text = commit.Author,
            Foreground = Brushes.LightGray,
            FontWeight = FontWeights.DemiBold
        };

        // Commit date
        var dateText = new TextBlock
        {
            Text = commit.CommitDate.ToString("g"),
            Foreground = Brushes.LightBlue,
            FontWeight = FontWeights.Light
        };

        // Add the commit details to the panel
        detailsPanel.Children.Add(messageText);
        detailsPanel.Children.Add(authorText);
        detailsPanel.Children.Add(dateText);

        // Create a border around the entire stack panel
        var border = new Border
        {
            Width = 170,
            Height = CommitSpacing, // Match the CommitSpacing for consistent size
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(5),
            Child = detailsPanel // Add the stack panel as the child of the border
        };

        // Position the border on the canvas
        Canvas.SetLeft(border, x - 5); // Adjust positioning so text isn't too close to edge
        Canvas.SetTop(border, y - 5);

        // Add the border to the canvas
        canvas.Children.Add(border);

        // Update the StackPanel tag to include a reference to the border
        detailsPanel.Tag = new { CommitSha = commit.CommitSha, Border = border };
    }

    private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Get the sender as a StackPanel
        if (sender is StackPanel detailsPanel)
        {
            // Retrieve the Tag containing the commit SHA and the border
            var tag = detailsPanel.Tag;
            if (tag != null)
            {
                // A Tag without a Border member would make this dynamic access throw, which is why
                // the Tag is always set with both members.
                dynamic? commitData = tag;
                Border? border = commitData.Border as Border;   // Extract the border

                // Start blinking the glow effect
                if (border != null)
                    StartBlinkingGlowEffect(border);

                // Show commit details in the new window
                string? commitSha = commitData.CommitSha as string;       // Extract commit SHA
                ShowCommitDetails(commitSha);
            }
        }
    }
    private async void ShowCommitDetails(string commitSha)
    {
        if (string.IsNullOrEmpty(commitSha))
            return;

        var changes = await _gitRepositoryManager.FetchChangesForCommitAsync(commitSha);
        // A single ChangesWindow is reused. Only a newly created one is placed below the main
        // window and has revert hidden.
        var existingWindow = Application.Current.Windows.OfType<ChangesWindow>().FirstOrDefault();
        if (existingWindow != null)
        {
            existingWindow.UpdateFileChanges(changes);
            existingWindow.Activate();
        }
        else
        {
            var changesWindow = new ChangesWindow(_gitRepositoryManager)
            {
                Owner = _mainWindow,
                Left = _mainWindow.Left,
                Top = _mainWindow.Top + _mainWindow.Height
            };
            foreach (var change in changes)
            {
                changesWindow.FileChanges.Add(change);
            }
            changesWindow.HideRevert();
            changesWindow.Show();
        }
    }

    /// <summary>
    /// Starts a blinking glow effect on the provided border to indicate commit selection.
    /// </summary>
    private void StartBlinkingGlowEffect(Border border)
    {
        // Track the border that is currently animated
        if (_currentlyAnimatedBorder != null)
        {
            StopBlinkingGlowEffect(_currentlyAnimatedBorder);
        }

        // Update the currently animated border
        _currentlyAnimatedBorder = border;

        // A fresh brush is created each time, because the animation runs on the brush and a shared
        // one would blink everywhere it is used.
        var originalBrush = new SolidColorBrush(Colors.Transparent);
        border.BorderBrush = originalBrush;

        var blinkAnimation = new ColorAnimation
        {
            From = Colors.Transparent,
            To = Colors.Gold,
            Duration = TimeSpan.FromSeconds(0.5),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        originalBrush.BeginAnimation(SolidColorBrush.ColorProperty, blinkAnimation);
    }

    /// <summary>
    /// Stops the blinking glow effect by clearing animations and restoring the border to its original state.
    /// </summary>
    private void StopBlinkingGlowEffect(Border border)
    {
        // Stop any ongoing animation
        border.BorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);

        // Restore the original border state
        border.BorderBrush = new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Handles left mouse button down on the divergence indicator to start dragging.
    /// </summary>
    private void DivergenceIndicator_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Ellipse indicator)
        {
            // Mark all main branch commits
            HighlightMainCommits();

            // Increase size of the dragged indicator
            ResizeAndRepositionEllipse(indicator, indicator.Width * 1.5, indicator.Height * 1.5);

            _activeIndicator = indicator;

            // Store the indicator's starting position
            _activeIndicatorOrigPos = new Point(Canvas.GetLeft(indicator), Canvas.GetTop(indicator));

            // Capture the mouse
            Mouse.Capture(indicator);

            // Find the associated divergence line
            _activeDivergenceLine = GetAssociatedDivergenceLine(indicator);
            if (_activeDivergenceLine != null)
            {
                // Store the line's starting position
                _activeLineOrigStartPos = new Point(_activeDivergenceLine.X1, _activeDivergenceLine.Y1);
                _activeLineOrigEndPos = new Point(_activeDivergenceLine.X2, _activeDivergenceLine.Y2);
            }
        }
    }

    /// <summary>
    /// Handles mouse move events to drag the indicator and update the divergence line end point.
    /// </summary>
    private void DivergenceIndicator_MouseMove(object sender, MouseEventArgs e)
    {
        if (_activeIndicator != null && e.LeftButton == MouseButtonState.Pressed)
        {
            if (sender is Ellipse indicator)
            {
                var newPosition = e.GetPosition(historyCanvas);

                // Update the indicator's position without changing its size
                Canvas.SetLeft(indicator, newPosition.X - (indicator.Width / 2));
                Canvas.SetTop(indicator, newPosition.Y - (indicator.Height / 2));

                // Check for highlights on nearby commit points
                var highlightedPoint = GetCommitPointAtPosition(newPosition);

                // Highlight the target point only if it's different from the current one
                HighlightPotentialTargets(highlightedPoint);

                // Update the divergence line's end point if it exists
                if (_activeDivergenceLine != null)
                {
                    // If a target commit point is highlighted, anchor to its center
                    Point anchorPoint = highlightedPoint != null
                        ? new Point(
                            Canvas.GetLeft(highlightedPoint) + highlightedPoint.Width / 2,
                            Canvas.GetTop(highlightedPoint) + highlightedPoint.Height / 2)
                        : newPosition;

                    // Only the start point follows the drag; X2 and Y2 stay at the branch end.
                    _activeDivergenceLine.X1 = anchorPoint.X;
                    _activeDivergenceLine.Y1 = anchorPoint.Y;
                }
            }
        }
    }

    /// <summary>
    /// Handles left mouse button up to reset the indicator if not dropped at a commit point.
    /// </summary>
    private void DivergenceIndicator_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is Ellipse indicator)
        {
            var newPosition = e.GetPosition(historyCanvas);
            var targetCommitPoint = GetCommitPointAtPosition(newPosition);

            if (targetCommitPoint != null)
            {
                // A drop back on the main commit the branch forks from today (the start of its
                // divergence line, saved on mouse-down) resets the indicator; any other commit is rebased onto
                if (_activeLineOrigStartPos is Point forkPoint && GetCommitPointAtPosition(forkPoint)?.Tag.Equals(targetCommitPoint.Tag) == true) {
                    ResetDivergenceIndicator(indicator);
                }
                else
                {
                    // The indicator's Tag holds the branch name, and the target dot's Tag holds
                    // the commit SHA.
                    PerformRebaseOperation(indicator.Tag.ToString(), (string)targetCommitPoint.Tag);
                }
            }
            else
            {
                // Restore the background, divergence line, and indicator to their original states
                ResetDivergenceIndicator(indicator);
            }

            // Reset the highlight colors on target commit points
            ClearHighlightFromTargets();

            // Reset the dot size of the indicator
            ResetCommitDotSize(indicator);

            // Release mouse capture
            _activeIndicator = null;
            Mouse.Capture(null);
        }
    }

    /// <summary>
    /// Highlights all main branch commits with a thicker border.
    /// </summary>
    private void HighlightMainCommits()
    {
        var blinkAnimation = new ColorAnimation
        {
            From = Colors.LightBlue,
            To = Colors.Blue,
            Duration = TimeSpan.FromSeconds(1),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        foreach (var commit in _mainCommits)
        {
            commit.StrokeThickness = 3;

            // Resize the commit dot to make it larger
            ResizeAndRepositionEllipse(commit, 15, 15);

            // Apply color animation instead of setting a static brush
            SolidColorBrush animatedBrush = new (Colors.Goldenrod);
            animatedBrush.BeginAnimation(SolidColorBrush.ColorProperty, blinkAnimation);
            commit.Stroke = animatedBrush;
        }
    }

    /// <summary>
    /// Gets a commit point at a specific position within a tolerance.
    /// </summary>
    private Ellipse? GetCommitPointAtPosition(Point mousePosition)
    {
        foreach (var commit in _mainCommits)
        {
            double commitX = Canvas.GetLeft(commit) + (commit.Width / 2);
            double commitY = Canvas.GetTop(commit) + (commit.Height / 2);

            // Use a tolerance of 30 pixels for highlighting
            if (Math.Abs(commitX - mousePosition.X) < SizeCommitHitBoxSize && Math.Abs(commitY - mousePosition.Y) < SizeCommitHitBoxSize)
            {
                return commit;
            }
        }
        return null;
    }

    /// <summary>
    /// Highlights only one potential target circle at a time.
    /// </summary>
    private void HighlightPotentialTargets(Ellipse? potentialTarget)
    {
        // Skip if the highlighted point hasn't changed
        if (potentialTarget == _activeCommitTarget)
            return;

        // Reset the highlight on the previous target
        if (_activeCommitTarget != null)
        {
            ResetHighlight(_activeCommitTarget);
        }

        // Apply highlight to the new target
        if (potentialTarget != null)
        {
            potentialTarget.Stroke = Brushes.LightGreen;
            potentialTarget.StrokeThickness = 2;

            // Resize the highlighted potential target
            ResizeAndRepositionEllipse(potentialTarget, potentialTarget.Width * 2, potentialTarget.Height * 2);
        }

        // Update the currently highlighted target
        _activeCommitTarget = potentialTarget;
    }

    /// <summary>
    /// Resets the highlight appearance on a commit point to its original style.
    /// </summary>
    private void ResetHighlight(Ellipse ellipse)
    {
        ellipse.Stroke = Brushes.White;
        ellipse.StrokeThickness = 1;

        // Reset the size of the potential target
        ResizeAndRepositionEllipse(ellipse, SizeCommitPoint, SizeCommitPoint);
    }

    /// <summary>
    /// Clears the highlight from commit points after dragging ends.
    /// </summary>
    private void ClearHighlightFromTargets()
    {
        foreach (var commit in _mainCommits)
        {
            commit.StrokeThickness = 1;
            commit.Stroke = Brushes.White;
            ResetCommitDotSize(commit);
        }
    }

    /// <summary>
    /// Resets the divergence indicator, line, and draggable dot to their original positions.
    /// </summary>
    private void ResetDivergenceIndicator(Ellipse indicator)
    {
        // Restore the indicator to its original position
        if (_activeIndicatorOrigPos.HasValue)
        {
            Canvas.SetLeft(indicator, _activeIndicatorOrigPos.Value.X);
            Canvas.SetTop(indicator, _activeIndicatorOrigPos.Value.Y);
        }

        // Restore the divergence line to its original position
        if (_activeDivergenceLine != null && _activeLineOrigStartPos.HasValue)
        {
            _activeDivergenceLine.X1 = _activeLineOrigStartPos.Value.X;
            _activeDivergenceLine.Y1 = _activeLineOrigStartPos.Value.Y;

            if (_activeLineOrigEndPos.HasValue)
            {
                _activeDivergenceLine.X2 = _activeLineOrigEndPos.Value.X;
                _activeDivergenceLine.Y2 = _activeLineOrigEndPos.Value.Y;
            }

            _activeDivergenceLine = null;
        }
    }

    /// <summary>
    /// Resizes an ellipse while keeping its center in the same position.
    /// </summary>
    private void ResizeAndRepositionEllipse(Ellipse ellipse, double newWidth, double newHeight)
    {
        // Calculate the difference in size
        double deltaWidth = newWidth - ellipse.Width;
        // The centre stays in place: growing a 10-pixel dot at left 95 to 15 pixels moves its left
        // edge to 92.5.
        double deltaHeight = newHeight - ellipse.Height;

        // Get the current position of the ellipse
        double currentLeft = Canvas.GetLeft(ellipse);
        double currentTop = Canvas.GetTop(ellipse);

        // Adjust the position to keep the center in place
        Canvas.SetLeft(ellipse, currentLeft - (deltaWidth / 2));
        Canvas.SetTop(ellipse, currentTop - (deltaHeight / 2));

        // Update the size of the ellipse
        ellipse.Width = newWidth;
        ellipse.Height = newHeight;
    }

    /// <summary>
    /// Resets the size of the draggable dot back to its original size.
    /// </summary>
    private void ResetCommitDotSize(Ellipse ellipse)
    {
        // Every dot passed here, including the 15-pixel dragged indicator and 12-pixel merge dots,
        // ends up 10 pixels wide.
        ResizeAndRepositionEllipse(ellipse, SizeCommitPoint, SizeCommitPoint);
    }

    private ContextMenu CreateCommitContextMenu(string commitSha, bool isLatestCommit)
    {
        var contextMenu = new ContextMenu
        {
            Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)), // Modern dark background
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(28, 151, 234)), // Accent border
            BorderThickness = new Thickness(1)
        };

        // Check out this commit
        var checkOutItem = CreateMenuItem("Check out this commit", () => CheckoutCommit(commitSha));
        contextMenu.Items.Add(checkOutItem);

        // View details
        var viewDetailsItem = CreateMenuItem("View details", () => ViewCommitDetails(commitSha));
        contextMenu.Items.Add(viewDetailsItem);

        // Cherry-Pick commit
        var cherryPickItem = CreateMenuItem("Cherry-Pick commit", () => CherryPickCommit(commitSha));
        contextMenu.Items.Add(cherryPickItem);

        // Change Author of Commit (only if it's the latest commit)
        if (isLatestCommit)
        {
            var changeAuthorItem = CreateMenuItem("Change Author of Commit", () => ChangeCommitAuthor(commitSha));
            contextMenu.Items.Add(changeAuthorItem);
        }

        return contextMenu;
    }

    private MenuItem CreateMenuItem(string header, Action clickAction)
    {
        var menuItem = new MenuItem
        {
            Header = header,
            Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
            Foreground = Brushes.White,
            BorderBrush = Brushes.Transparent
        };

        menuItem.Click += (s, e) => clickAction();

        return menuItem;
    }

    private async void ChangeCommitAuthor(string commitSha)
    {
       // _authors is not cleared on redraw, so it grows with each draw. Grouping by name and email
       // gives the popup each author once.
       var changeAuthorPopup = new ChangeAuthorPopup(_authors.GroupBy(author => new { author.Name, author.Email }).Select(group => group.First()).ToList());
        changeAuthorPopup.ShowDialog();
        if (changeAuthorPopup.DialogResult == true && changeAuthorPopup.SelectedAuthor != null)
        {
            // Perform the author change operation
            _gitRepositoryManager.AmendAuthor(commitSha, changeAuthorPopup.SelectedAuthor.Name, changeAuthorPopup.SelectedAuthor.Email);

            // Redraw the canvas
            DrawCommitGraph(historyCanvas, await _gitRepositoryManager.GetBranchesWithDetailedCommitsAsync());
        }
    }

    private async void CherryPickCommit(string commitSha)
    {
        var loggedInAccount = UserSettings.GetActiveAccount();
        if (await _gitRepositoryManager.CherryPickCommitAsync(commitSha, loggedInAccount.Username, loggedInAccount.Email))
        {
            // Redraw the canvas
            DrawCommitGraph(historyCanvas, await _gitRepositoryManager.GetBranchesWithDetailedCommitsAsync());
        }
    }

    private void CheckoutCommit(string commitSha)
    {
        DarkMessageBox.Show("Not implemented yet: would be checking out commit: " + commitSha, "");
    }

    private void ViewCommitDetails(string commitSha)
    {
        // Logic to show commit details
        ShowCommitDetails(commitSha);
    }

    private async void PerformRebaseOperation(string branch, string targetCommitPoint)
    {
        var loggedInAccount = UserSettings.GetActiveAccount();
        // The main branch name is fixed to "main".
        var result = await _gitRepositoryManager.RebaseOntoMain(branch, loggedInAccount.Username, loggedInAccount.GetDecryptedToken(),
            loggedInAccount.Email, "main", targetCommitPoint);

        if (result)
        {
            // Redraw the canvas
            DrawCommitGraph(historyCanvas, await _gitRepositoryManager.GetBranchesWithDetailedCommitsAsync());
        }
    }

    private async Task CheckOutBranch(string branch)
    {
        var loggedInAccount = UserSettings.GetActiveAccount();
        // Any pending change stops the checkout before fetch and pull touch the tree.
        if ((await _gitRepositoryManager.GetChangesAsync()).Any())
        {
            DarkMessageBox.Show("Please commit or push all changes before moving to a new branch", "");
            return;
        }
        await _gitRepositoryManager.FetchChangesAsync(loggedInAccount.Username, UserSettings.GetDecryptedToken());
        await _gitRepositoryManager.PullChangesAsync("main", loggedInAccount.Username, UserSettings.GetDecryptedToken(), loggedInAccount.Email);
        var result = await _gitRepositoryManager.CreateAndCheckOutBranchAsync(branch);

        if (result)
        {
            // Redraw the canvas
            DrawCommitGraph(historyCanvas, await _gitRepositoryManager.GetBranchesWithDetailedCommitsAsync());
        }
    }

    private void SetupBranchColors(List<Branch> branches)
    {
        var colorIndex = 0;
        foreach (var branch in branches)
        {
            if (!_branchColors.ContainsKey(branch.Name))
            {
                // The modulo cycles through the 11 colours, so the twelfth branch reuses the first
                // colour. Branch names already present are skipped, so duplicates keep their first
                // colour.
                _branchColors[branch.Name] = _colors[colorIndex % _colors.Count];
                colorIndex++;
            }
        }
    }

    /// <summary>
    /// Picks the column for a branch so it does not sit on top of an earlier branch on the same
    /// rows. The default is one BranchSpacing right of startingX: with startingX 100 the column is
    /// 350. If a row is already taken at 350, the branch moves to 350 + 250 = 600.
    /// </summary>
    private double GetXPositionForBranch(double startingX, double yPos, Branch branch)
    {
        double branchX = startingX + BranchSpacing;

        // Check existing branches at the starting Y position
        if (_commitPositionMapping.TryGetValue(yPos, out var occupiedX))
        {
            branchX = occupiedX + BranchSpacing;
        }

        // Check subsequent commits for existing branches
        for (int i = 0; i < branch.Commits.Count; i++)
        {
            var commitY = yPos - i * CommitSpacing;

            // This only pushes the column further right, never left. A row taken at a column left
            // of the current choice does not move it.
            if (_commitPositionMapping.TryGetValue(commitY, out var occupiedCommitX))
            {
                if (occupiedCommitX >= branchX)
                {
                    branchX = occupiedCommitX + BranchSpacing;
                }
            }
        }

        // Update mapping for all commits of this branch
        for (int i = 0; i < branch.Commits.Count + 1; i++)
        {
            // Every slot from the branch's start row up through one row past its last commit is
            // claimed, keyed by the exact double y-value. A later branch only sees the clash if
            // its rows are computed the same way, as yPos - i * CommitSpacing (drawn upward).
            _commitPositionMapping[yPos - i * CommitSpacing] = branchX;
        }

        return branchX;
    }

    private Line? GetAssociatedDivergenceLine(Ellipse indicator)
    {
        if (indicator?.Tag == null) return null;

        var branchName = indicator.Tag.ToString();
        if (_divergenceLines.TryGetValue(branchName, out var line))
        {
            return line;
        }

        return null;
    }

    private string GetAsciiBranchNameTitle(string branchName)
    {
        // The "origin/feature/" replacement must run first. Otherwise "origin/" would be replaced
        // first and leave "feature/" to become a second symbol.
        return branchName.Replace("origin/feature/", "👥").Replace("origin/", "👥").Replace("feature/", "👤")
               + (branchName.Equals("origin/main", StringComparison.CurrentCultureIgnoreCase) ? " ↑" : " ↴");
    }

    private string GetAsciiBranchNameUnder(string branchName)
    {
        return branchName.Replace("origin/feature/", "👥").Replace("origin/", "👥").Replace("feature/", "👤");
    }


    private void MouseMoved(object sender, MouseEventArgs e)
    {
        if (_isResizing)
        {
            Point currentMousePosition = e.GetPosition(this); // Current mouse position
            // The delta is doubled, so the window changes size twice as fast as the pointer moves.
            // MinWidth and MinHeight set the lower limit.
            double deltaX = (currentMousePosition.X - _initialMousePosition.X) * 2;
            double deltaY = (currentMousePosition.Y - _initialMousePosition.Y) * 2;

            Width = Math.Max(MinWidth, Width + deltaX);
            Height = Math.Max(MinHeight, Height + deltaY);

            // Using the latest position makes each move apply only its own step, not the total
            // since the press.
            _initialMousePosition = currentMousePosition; // Update _initialMousePosition to the latest position
        }
    }

    private void ButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isResizing = true;
        _initialMousePosition = e.GetPosition(this); // Stores initial mouse position
        Mouse.Capture(this);
    }


    private void ButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The mouse capture is released on every left button up in the window, including the one
        // that ends a divergence drag.
        _isResizing = false; // Stop resizing immediately
        Mouse.Capture(null); // Release the mouse capture
    }

    // Close button click event to close the window
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    // Maximize button click event to maximize or restore the window
    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

}
