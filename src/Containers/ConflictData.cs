namespace GitHammer.Containers;

/// <summary>
/// One conflicted file. MineContent and TheirsContent hold the file in git's conflict-marker form;
/// the resolver writes the resolved text back into MineContent.
/// </summary>
public class ConflictData
{
    public string FilePath { get; set; } = string.Empty;
    public string MineContent { get; set; } = string.Empty;
    public string TheirsContent { get; set; } = string.Empty;
    public string TheirCommitAuthor { get; set; } = string.Empty;
    public string TheirCommitMessage { get; set; } = string.Empty;
}
