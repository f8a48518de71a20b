using LibGit2Sharp;

namespace GitHammer.Containers;

public class Change
{
    /// <summary>
    /// The path relative to the work tree.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    public ChangeKind ChangeType { get; set; }
    /// <summary>
    /// The change's patch text.
    /// </summary>
    public string Diff { get; set; } = string.Empty;
    public bool ShouldShowRevertButton { get; set; }
}
