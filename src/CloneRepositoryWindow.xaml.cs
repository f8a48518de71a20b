/*
 * Polls the clipboard every second while open and copies any new text ending in ".git" into the
 * URL box. The clone button requires a non-blank URL, stores it in RepositoryHttpsUrl and ends the
 * dialog with a true result. The timer is stopped on clone, cancel and close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GitHammer;

/// <summary>
/// Interaction logic for CloneRepositoryWindow.xaml
/// </summary>
public partial class CloneRepositoryWindow : Window
{
    public string? RepositoryHttpsUrl;
    /// <summary>
    /// Because this field is static, the last seen URL outlives this window, so a URL still on the
    /// clipboard from an earlier window is not filled in again.
    /// </summary>
    public static string? RepoUrl;
    private DispatcherTimer clipboardCheckTimer;
    public CloneRepositoryWindow()
    {
        InitializeComponent();
        InitializeClipboardCheckTimer();
    }
    private void InitializeClipboardCheckTimer()
    {
        clipboardCheckTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        clipboardCheckTimer.Tick += ClipboardCheckTimer_Tick;
        clipboardCheckTimer.Start();
    }
    private async void ClipboardCheckTimer_Tick(object sender, EventArgs e)
    {
        try
        {
            var clipboardText = await GetTextFromClipboardAsync();
            if (!string.IsNullOrWhiteSpace(clipboardText) && clipboardText.EndsWith(".git") && clipboardText != RepoUrl)
            {
                RepoUrl = clipboardText;
                Dispatcher.Invoke(() => {txtRepoUrl.Text = clipboardText; });
            }
        }
        catch (Exception) { }
    }
    private Task<string> GetTextFromClipboardAsync() => Task.Run(() =>
    {
        // Clipboard calls are run on the application's dispatcher thread, because WPF clipboard
        // access needs the STA UI thread.
        return Application.Current.Dispatcher.Invoke(() => Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty);
    });
    private void BtnClone_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtRepoUrl.Text))
        {
            DarkMessageBox.Show("Please enter the repository HTTPS URL.");
            return;
        }
        RepositoryHttpsUrl = txtRepoUrl.Text;
        clipboardCheckTimer.Stop();
        // Setting DialogResult closes the window when it was opened with ShowDialog.
        DialogResult = true;
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        clipboardCheckTimer.Stop();
        DialogResult = false;
        Close();
    }
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        clipboardCheckTimer?.Stop();
    }
}
