namespace GitHammer.Services;

public interface IDialogService
{
    Task ShowErrorAsync(string message, string title = "Error");
    Task ShowMessageAsync(string message);
    /// <summary>
    /// Gives the typed text on OK and null on cancel.
    /// </summary>
    Task<string?> ShowInputDialogAsync(string prompt, string title);
    /// <summary>
    /// Shows the message while work runs off the UI thread, and gives work's result.
    /// </summary>
    Task<T> ShowProgressDialogAsync<T>(string message, string title, Func<IProgress<double>, Task<T>> work);
}
