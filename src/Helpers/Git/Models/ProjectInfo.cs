namespace GitHammer.Helpers.Git.Models;

public class ProjectInfo
{
    public string WorkingDirectory { get; set; } = string.Empty;
    /// <summary>
    /// The repository's current operation, such as "Merge" or "Rebase"; "None" when nothing is in
    /// progress.
    /// </summary>
    public string CurrOperation { get; set; } = "None";
    public string CurrBranch { get; set; } = string.Empty;
}
