/*
 * Shows dialogs as WPF windows. The message and input methods finish before returning and hand
 * back completed tasks, while the progress dialog returns the background work's own task.
 */
namespace GitHammer.Services;

public class DialogService : IDialogService
{
    public Task ShowErrorAsync(string message, string title = "Error")
    {
        DarkMessageBox.Show(message, title);
        return Task.CompletedTask;
    }

    public Task ShowMessageAsync(string message)
    {
        DarkMessageBox.Show(message);
        return Task.CompletedTask;
    }

    public Task<string?> ShowInputDialogAsync(string prompt, string title)
    {
        var dialog = new InputDialog { Title = $"{title}: {prompt}" };
        // Only a true result from ShowDialog gives the typed text; false or null gives null.
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.CommitMessage : null);
    }

    public Task<T> ShowProgressDialogAsync<T>(string message, string title, Func<IProgress<double>, Task<T>> work)
    {
        var messageBox = new DarkMessageBox(message) { Title = title };
        // The Progress is built on the UI thread, so its reports update the box there; for
        // example, 42.6 is shown as 43 %.
        var progress = new Progress<double>(percent =>
            messageBox.UpdateMessage($"{message}{Environment.NewLine}{percent:0} %"));

        // The close is queued on the dispatcher, so it only runs once ShowDialog is pumping.
        var task = Task.Run(() => work(progress));
        // Runs whether the work succeeds or throws, so the box closes and ShowDialog returns in
        // both cases.
        task.ContinueWith(_ => messageBox.Dispatcher.Invoke(messageBox.Close));
        messageBox.ShowDialog();
        return task;
    }
}
