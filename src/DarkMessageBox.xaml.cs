/*
 * A dark-styled modal message dialog with an OK button, plus a progress mode that runs work on a
 * background task while the dialog stays open and closes it when the work ends.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;

namespace GitHammer
{
    public partial class DarkMessageBox
    {
        public DarkMessageBox(string message)
        {
            InitializeComponent();
            txtMessage.Text = message;
        }

        /// <summary>
        /// Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        public static bool Show(string message, string title = "") => new DarkMessageBox(message) { Title = title }.ShowDialog() ?? false;

        /// <summary>
        /// A true result maps to Yes; false or null maps to No.
        /// </summary>
        public static MessageBoxResult Show(string message, string title, MessageBoxButton whatButtons) =>
            new DarkMessageBox(message) { Title = title }.ShowDialog() ?? false ? MessageBoxResult.Yes : MessageBoxResult.No;

        /// <summary>
        /// Goes through the Dispatcher so it can be called from a background thread, such as from
        /// inside a ShowProgress action.
        /// </summary>
        public void UpdateMessage(string message) => Dispatcher.Invoke(() => txtMessage.Text = message);

        public static void ShowProgress(string message, string title, Action action)
        {
            var msgBox = new DarkMessageBox(message);

            msgBox.Title = title;
            
            Exception? error = null;
            // The dialog is closed in finally, so it closes whether the action succeeds or throws;
            // the exception is kept for the caller.
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    msgBox.Dispatcher.Invoke(() => msgBox.Close());
                }
            });

            // ShowDialog blocks the caller until the background task closes the box.
            msgBox.ShowDialog();
            // The action's exception is thrown on to the caller once the box has closed.
            if (error != null)
                ExceptionDispatchInfo.Throw(error);
        }
    }
}
