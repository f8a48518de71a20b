/*
 * Shows a block of text in a window that can be moved by dragging either the window or the text
 * box. The Save and Cancel buttons appear only when isFromShowResultingFile is true, on the
 * preview path that opens the window with ShowDialog, and they close it with DialogResult true or
 * false. The non-modal completion view opens without them.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace GitHammer.Merge
{
    public partial class MergedFileViewer : Window
    {
        /// <summary>
        /// Set when the left button goes down over the text box, and cleared by the first move made
        /// without the left button held.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// Window-relative point of the press. Each move shifts the window by the cursor's offset
        /// from this point, which puts the cursor back at the same window-relative point: a press
        /// at 100,50 moved to 110,55 shifts the window right 10 and down 5.
        /// </summary>
        private Point clickPosition;

        public bool IsFromShowResultingFile { get; set; } = false;

        public MergedFileViewer(string mergedContent, bool isFromShowResultingFile = false)
        {
            InitializeComponent();

            // Populate the RichTextBox with the content
            txtMergedContent.Document.Blocks.Clear();
            txtMergedContent.Document.Blocks.Add(new Paragraph(new Run(mergedContent)));

            this.IsFromShowResultingFile = isFromShowResultingFile;

            if (IsFromShowResultingFile)
            {
                btnSave.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Visible;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Save changes and close the window
            DialogResult = true; // Indicate that changes were saved
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Discard changes and close the window
            DialogResult = false;
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence this check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();  // This method allows you to drag the window around
            }
        }

        private void RichTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDragging = true;
            clickPosition = e.GetPosition(this);
            (sender as System.Windows.Controls.RichTextBox).CaptureMouse();
        }

        private void RichTextBox_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(this);
                this.Left += currentPosition.X - clickPosition.X;
                this.Top += currentPosition.Y - clickPosition.Y;
            }
            else
            {
                isDragging = false;
                (sender as System.Windows.Controls.RichTextBox)?.ReleaseMouseCapture();
            }
        }
    }
}
