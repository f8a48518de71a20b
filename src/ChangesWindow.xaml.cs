/*
 * Shows the file changes reported by an IGitRepositoryManager in a list bound to a collection view
 * over FileChanges, so searching and sorting hide or reorder rows without touching the collection.
 * Refresh fetches changes on a worker task and then replaces the collection. Every revert path
 * (selection, row button, revert-all, Ctrl+R) leads to RevertChangesAsync, which reverts on a
 * worker task and removes only the files that succeeded. IsLoading drives the loading indicator
 * around both operations, and double-clicking a text file opens a diff viewer next to this window.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GitHammer.Containers;
using GitHammer.Services;
namespace GitHammer;
public partial class ChangesWindow : Window
{
    public ObservableCollection<Change> FileChanges { get; private set; }
    private ICollectionView? _fileChangesView;
    private readonly IGitRepositoryManager _gitRepositoryManager;
    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            // The setter touches a UI element, so IsLoading is set only from the UI thread, before
            // and after the awaited background work.
            loadingIndicator.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    /// <summary>
    /// IsTextBasedFile lowercases the extension before lookup, so entries must be lowercase and
    /// include the leading dot.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(){".txt", ".cs", ".json", ".xml", ".xaml", ".html", ".js", ".css", ".md", ".yml", ".yaml", ".config", ".sh", ".bat", ".ps1", ".py", ".java"};
    public ChangesWindow(IGitRepositoryManager gitRepositoryManager)
    {
        InitializeComponent();
        FileChanges = [];
        _gitRepositoryManager = gitRepositoryManager;
        _fileChangesView = CollectionViewSource.GetDefaultView(FileChanges);
        _fileChangesView.SortDescriptions.Add(new SortDescription("FileName", ListSortDirection.Ascending));
        lvFileChanges.ItemsSource = _fileChangesView;
        SetupKeyboardShortcuts();
        DataContext = this;
    }
    private void SetupKeyboardShortcuts()
    {
        var refreshKey = new KeyBinding { Key = Key.F5, Command = new RelayCommand(async _ => await RefreshChangesAsync()) };
        // Ctrl+R passes null for sender and event args, which RevertSelected_Click never reads.
        var revertKey = new KeyBinding { Key = Key.R, Modifiers = ModifierKeys.Control, Command = new RelayCommand(_ => RevertSelected_Click(null, null)) };
        InputBindings.Add(refreshKey);
        InputBindings.Add(revertKey);
    }
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) { await RefreshChangesAsync(); }
    public async Task RefreshChangesAsync()
    {
        try
        {
            IsLoading = true;
            // The manager call runs on the thread pool. After the await, execution returns to the
            // calling UI context, so UpdateFileChanges can edit the bound collection. Any failure
            // is shown as a message, and the indicator is cleared in finally either way.
            var changes = await Task.Run(() => _gitRepositoryManager.GetChangesAsync());
            UpdateFileChanges(changes);
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show($"Error refreshing changes: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
    private async void RevertSelected_Click(object sender, RoutedEventArgs? e)
    {
        if (lvFileChanges.SelectedItems.Count == 0) return;
        var selectedChanges = lvFileChanges.SelectedItems.OfType<Change>().ToList();
        // Only multi-file reverts ask for confirmation; a single selected file is reverted at
        // once.
        if (selectedChanges.Count > 1)
        {
            var result = DarkMessageBox.Show($"Are you sure you want to revert {selectedChanges.Count} files?", "Confirm Revert", MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;
        }
        await RevertChangesAsync(selectedChanges);
    }
    /// <summary>
    /// Each caller passes a separate list rather than FileChanges itself, so the worker loop never
    /// reads the collection that is edited after the await. Files are reverted one at a time.
    /// Results are gathered into lists so message boxes appear only after the background work
    /// finishes.
    /// </summary>
    private async Task RevertChangesAsync(IEnumerable<Change> changes)
    {
        IsLoading = true;
        var removedFiles = new List<Change>();
        var successMessages = new List<string>();
        var failureMessages = new List<string>();
        try
        {
            await Task.Run(() =>
            {
                foreach (var change in changes)
                {
                    if (_gitRepositoryManager.RevertFileAsync(change.FileName, change.ChangeType).Result)
                    {
                        successMessages.Add($"Reverted changes in: {change.FileName}");
                        removedFiles.Add(change);
                    }
                    else
                    {
                        failureMessages.Add($"Failed to revert: {change.FileName}");
                    }
                }
            });
            // Only files whose revert returned true leave the list; failed ones stay visible. For
            // three files with one failure, one box lists two reverted files and a second "Revert
            // Failures" box lists the third.
            foreach (var removedFile in removedFiles)
                FileChanges.Remove(removedFile);
            if (successMessages.Any()) DarkMessageBox.Show(string.Join(Environment.NewLine, successMessages));
            if (failureMessages.Any()) DarkMessageBox.Show(string.Join(Environment.NewLine, failureMessages), "Revert Failures");
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show($"Error during revert operation: {ex.Message}", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }
    private void lvFileChanges_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Extension matching ignores case, so "Readme.MD" opens a viewer. A file with no extension
        // yields an empty extension and is ignored.
        if (lvFileChanges.SelectedItem is Change selectedChange && IsTextBasedFile(selectedChange.FileName))
        {
            var diffViewer = new DiffViewerWindow(selectedChange.Diff) { Owner = this };
            PositionDiffViewer(diffViewer);
            diffViewer.Show();
        }
    }
    private void PositionDiffViewer(Window diffViewer)
    {
        var screenWidth = SystemParameters.WorkArea.Width;
        var screenHeight = SystemParameters.WorkArea.Height;
        var screenLeft = SystemParameters.WorkArea.Left;
        var screenTop = SystemParameters.WorkArea.Top;
        // The viewer goes to the right of this window, raised by 30, when it fits in the work
        // area. For example, Left 100, Width 800 and a 600-wide viewer end at 1500, which fits a
        // 1920-wide area, so the viewer's Left becomes 900. Otherwise it is placed below, and if
        // that overflows the bottom it is centred over this window.
        if (Left + Width + diffViewer.Width <= screenLeft + screenWidth)
        {
            diffViewer.Left = Left + Width;
            diffViewer.Top = Top - 30;
        }
        else
        {
            diffViewer.Left = Left;
            diffViewer.Top = Top + Height;
            if (diffViewer.Top + diffViewer.Height <= screenTop + screenHeight) return;
            diffViewer.Left = Left + (Width - diffViewer.Width) / 2;
            diffViewer.Top = Top + (Height - diffViewer.Height) / 2;
        }
    }
    private bool IsTextBasedFile(string fileName) => TextExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());
    private async void RevertButton_Click(object sender, RoutedEventArgs e)
    {
        // The row button's DataContext is its Change item, so this reverts exactly that row,
        // always after confirmation.
        if (sender is Button { DataContext: Change change })
        {
            var result = DarkMessageBox.Show($"Are you sure you want to revert changes in: {change.FileName}?", "Confirm Revert", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes) await RevertChangesAsync([change]);
        }
    }
    private async void RevertAll_Click(object sender, RoutedEventArgs e)
    {
        if (!FileChanges.Any()) return;
        var result = DarkMessageBox.Show($"Are you sure you want to revert ALL changes? This will affect {FileChanges.Count} files.", "Confirm Revert All", MessageBoxButton.YesNo);
        if (result != MessageBoxResult.Yes) return;
        // A copy is passed because RevertChangesAsync removes succeeded items from FileChanges.
        await RevertChangesAsync(FileChanges.ToList());
    }
    /// <summary>
    /// Replaces the current file changes with the provided new changes.
    /// </summary>
    /// <param name="newChanges">The new collection of changes to be displayed.</param>
    public void UpdateFileChanges(List<Change> newChanges)
    {
        FileChanges.Clear();
        foreach (var change in newChanges) { FileChanges.Add(change); }
        // The empty message counts the whole collection, not the filtered view, so a search with
        // no matches does not show it.
        noChangesMessage.Visibility = FileChanges.Any() ? Visibility.Collapsed : Visibility.Visible;
    }
    public void HideRevert()
    {
        btnRevertSelected.Visibility = Visibility.Collapsed;
        btnRevertAll.Visibility = Visibility.Collapsed;
        SetRevertVisibilityInGrid(false);
    }
    public void ShowRevert()
    {
        btnRevertSelected.Visibility = Visibility.Visible;
        btnRevertAll.Visibility = Visibility.Visible;
        SetRevertVisibilityInGrid(true);
    }
    public void SetRevertVisibilityInGrid(bool visible)
    {
        // Only items present now are updated; changes loaded later by UpdateFileChanges keep
        // whatever flag they arrive with.
        foreach (var change in FileChanges)
            change.ShouldShowRevertButton = visible;
    }
    private void BtnClose_OnClick(object sender, RoutedEventArgs? e)
    {
        Close();
    }
    private void BtnMinimize_OnClick(object sender, RoutedEventArgs? e)
    {
        WindowState = WindowState.Minimized;
    }
    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException when the left button is not down, and the
            // catch absorbs it.
            if (e.LeftButton == MouseButtonState.Pressed && GetWindow(this).IsActive) DragMove();
        }
        catch (InvalidOperationException) { }
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_fileChangesView is not null)
        {
            // Both the query and the file name or change type name are lowercased, so "SRC"
            // matches "src/App.cs". Each keystroke replaces the filter with one capturing the
            // current text, and blank text removes filtering.
            var searchText = searchBox.Text.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                _fileChangesView.Filter = null;
            }
            else
            {
                _fileChangesView.Filter = item => 
                {
                    if (item is Change change)
                    {
                        return change.FileName.ToLowerInvariant().Contains(searchText) ||
                               change.ChangeType.ToString().ToLowerInvariant().Contains(searchText);
                    }
                    return false;
                };
            }
        }
    }
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (searchBox is not null)
            searchBox.Focus();
    }
    private void SortByFileName_Click(object sender, RoutedEventArgs e)
    {
        ApplySorting("FileName", true);
    }
    private void SortByChangeType_Click(object sender, RoutedEventArgs e)
    {
        ApplySorting("ChangeType", true);
    }
    private void ApplySorting(string propertyName, bool clearExisting)
    {
        if (_fileChangesView is not null)
        {
            if (clearExisting)
                _fileChangesView.SortDescriptions.Clear();
            var sortDescription = _fileChangesView.SortDescriptions
                .FirstOrDefault(sd => sd.PropertyName == propertyName);  
            // A missing entry comes back as a default SortDescription with a null PropertyName.
            // Both sort handlers pass clearExisting true, so the list is empty here and the
            // property is added ascending. The toggle branch applies only when existing sorts are
            // kept.
            if (sortDescription.PropertyName != null)
            {
                var newDirection = sortDescription.Direction == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
                _fileChangesView.SortDescriptions.Remove(sortDescription);
                _fileChangesView.SortDescriptions.Add(new SortDescription(propertyName, newDirection));
            }
            else
                _fileChangesView.SortDescriptions.Add(new SortDescription(propertyName, ListSortDirection.Ascending));
        }
    }
    private class RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : ICommand
    {
        private readonly Action<object?> _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        public bool CanExecute(object? parameter) => canExecute == null || canExecute(parameter);
        public void Execute(object? parameter) => _execute(parameter);
        /// <summary>
        /// Routing through CommandManager.RequerySuggested lets WPF re-query CanExecute. With no
        /// predicate, as in both key bindings, the command is always enabled.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
