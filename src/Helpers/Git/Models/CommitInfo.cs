using LibGit2Sharp;

namespace GitHammer.Helpers.Git.Models;

public class CommitInfo
{
    public string CommitSha { get; set; } = string.Empty;
    public List<string> ParentShas { get; set; } = new();
    public DateTimeOffset CommitDate { get; set; }
    public bool IsMergeCommit { get; set; }
    /// <summary>
    /// The first line of the commit message; MessageLong holds all of it.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    public string MessageLong { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public Signature? SigAuthor { get; set; }
}
