/*
 * Builds a branch name from a branch-type combo box and a free-text box, shows the combined name
 * live as either input changes, and returns it through BranchNameResult when OK closes the dialog
 * with a true result.
 */
using System.Windows;
using System.Windows.Controls;
namespace GitHammer;
public partial class BranchName
{
    public string BranchNameResult;
    public BranchName()
    {
        InitializeComponent();
        UpdateCombinedBranchName();
    }
    private void CmbBranchType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCombinedBranchName();
    }
    private void TxtBranchName_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCombinedBranchName();
    }
    private void UpdateCombinedBranchName()
    {
        var selectedBranchType = (cmbBranchType.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "";
        // The text is trimmed and inner spaces become hyphens, so type "feature" with " fix login
        // " gives "feature/fix-login", while the "custom" type gives just "fix-login". A missing
        // text box gives an empty part, and a missing output box skips the update.
        var branchNamePart = txtBranchName?.Text.Trim().Replace(" ", "-") ?? string.Empty;
        if (txtCombinedBranchName is null)
            return;
        if (selectedBranchType == "custom")
        {
            txtCombinedBranchName.Text = branchNamePart;
        }
        else
        {
            txtCombinedBranchName.Text = $"{selectedBranchType}/{branchNamePart}";
        }
    }
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Recomputed before reading, so the result always matches the current inputs.
        UpdateCombinedBranchName();
        BranchNameResult = txtCombinedBranchName.Text;
        DialogResult = true;
        Close();
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    private void TxtBranchName_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCombinedBranchName();
    }

    private void CmbBranchType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCombinedBranchName();
    }
}
