using System.Windows;
using System.Windows.Controls;

namespace GitHammer.Merge
{
    public partial class ResolutionConfirmationDialog : Window
    {
        /// <summary>
        /// Must be opened with ShowDialog, since both buttons set DialogResult: true confirms,
        /// false cancels.
        /// </summary>
        public ResolutionConfirmationDialog(string message)
        {
            InitializeComponent();

            txtConfirmationMessage.Text = message;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true; // Indicate that the user wants to proceed with the resolution
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; // Indicate that the user wants to cancel
            Close();
        }
    }
}
