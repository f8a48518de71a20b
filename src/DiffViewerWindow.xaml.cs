using System.Windows;

namespace GitHammer;

/// <summary>
/// Shows the patch text of one change.
/// </summary>
public partial class DiffViewerWindow : Window
{
    public DiffViewerWindow(string diff)
    {
        InitializeComponent();
        txtDiff.Text = diff;
    }
}
