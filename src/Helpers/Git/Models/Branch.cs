namespace GitHammer.Helpers.Git.Models;

public class Branch
{
    /// <summary>
    /// Local names such as "main" or "feature/x", remote-tracking ones such as "origin/main".
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Every commit reachable from the branch tip, newest first.
    /// </summary>
    public List<CommitInfo> Commits { get; set; } = new();
    public string CommitSha { get; set; } = string.Empty;
    /// <summary>
    /// The branch this one forked from; its CommitSha is the fork point.
    /// </summary>
    public Branch? ParentBranch { get; set; }
    public bool IsCurrent { get; set; }
}
