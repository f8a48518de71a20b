/*
 * Collects a commit message in a modal WPF dialog. OK or Enter copies the text box into
 * CommitMessage and sets DialogResult true, so ShowDialog returns true; Cancel returns false.
 */
using System.Windows;
using System.Windows.Input;

// Keyboard
using Key = System.Windows.Input.Key;
using TextBox = System.Windows.Controls.TextBox;


namespace GitHammer
{
    public partial class InputDialog : Window
    {
        public string CommitMessage { get; private set; }
        

        public InputDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CommitMessage keeps the passed value until OK or Enter replaces it with the text box
        /// contents.
        /// </summary>
        public InputDialog(string commitMessage)
        {
            CommitMessage = commitMessage;
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CommitMessage = txtCommitMessage.Text;
            // Setting DialogResult on a window opened with ShowDialog closes it, so no Close call
            // is needed.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TxtCommitMessage_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Enter confirms the same way OK does; every other key only edits the text.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            CommitMessage = txtCommitMessage.Text;
            DialogResult = true;
        }
    }
}
