/*
 * Lets the user pick one of the given signatures, listed by Name, and exposes the choice as
 * SelectedAuthor once confirm closes the dialog.
 */
using LibGit2Sharp;
using System.Windows;
namespace GitHammer
{
    /// <summary>
    /// Interaction logic for ChangeAuthorPopup.xaml
    /// </summary>
    public partial class ChangeAuthorPopup : Window
    {
        public ChangeAuthorPopup(List<Signature> authors)
        {
            InitializeComponent();
            AuthorDropdown.ItemsSource = authors;
            AuthorDropdown.DisplayMemberPath = "Name";
        }
        public Signature? SelectedAuthor { get; private set; }
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected this is null, even though DialogResult is still true.
            SelectedAuthor = AuthorDropdown.SelectedItem as Signature;
            DialogResult = true;
            Close();
        }
    }
}
