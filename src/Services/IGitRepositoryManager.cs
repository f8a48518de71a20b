using GitHammer.Containers;
using GitHammer.Helpers.Git.Models;
using LibGit2Sharp;
using Branch = GitHammer.Helpers.Git.Models.Branch;

namespace GitHammer.Services;

/// <summary>
/// Every git job of one repository. Each Task-returning member has done its git work when it
/// returns its task; failed git work gives false.
/// </summary>
public interface IGitRepositoryManager
{
    event EventHandler<CloneProgressEventArgs>? CloneProgressChanged;

    Task<ProjectInfo> GetProjectInfoAsync();
    Task<bool> FetchChangesAsync(string username, string token);
    /// <summary>
    /// Fetches, then merges origin's branchName into the current branch.
    /// </summary>
    Task<bool> PullChangesAsync(string branchName, string username, string token, string email);
    Task<List<Change>> GetChangesAsync();
    Task<bool> RevertFileAsync(string fileName, ChangeKind changeType);
    Task<bool> CommitChangesAsync(string message, string username, string email);
    Task<bool> BranchExistsOnRemoteAsync(string branchName);
    /// <summary>
    /// Pushes a branch that origin lacks and makes it track origin's.
    /// </summary>
    Task<bool> PushBranchAsync(string branchName, string username, string token);
    Task<bool> PushChangesAsync(string branchName, string username, string token);
    /// <summary>
    /// Checks the branch out, creating it from HEAD when it doesn't exist. A remote-tracking branch's
    /// name checks out the local branch of the same name, created from it and tracking it when missing.
    /// </summary>
    Task<bool> CreateAndCheckOutBranchAsync(string branchName);
    Task<List<CommitInfo>> GetCommitHistory();
    Task<List<Branch>> GetBranchesWithDetailedCommitsAsync();
    /// <summary>
    /// The files that commit changed against its first parent.
    /// </summary>
    Task<List<Change>> FetchChangesForCommitAsync(string commitSha);
    /// <summary>
    /// Positive on success.
    /// </summary>
    Task<int> CloneRepositoryAsync(string url, string path, string username, string token);
    /// <summary>
    /// The branch's commits that origin/main lacks become one commit.
    /// </summary>
    Task<bool> SquashAllCommitsAsync(string branchName, string message, Signature signature);
    /// <summary>
    /// Puts the branch's commits on top of origin/main, brings main up to them and pushes main.
    /// </summary>
    Task<bool> RebaseAndMergeIntoMainAsync(string branchName, string username, string token, string email);
    /// <summary>
    /// Puts the branch's commits that mainBranch lacks on top of the commit targetSha.
    /// </summary>
    Task<bool> RebaseOntoMain(string branchName, string username, string token, string email, string mainBranch, string targetSha);
    Task<bool> CherryPickCommitAsync(string commitSha, string username, string email);
    /// <summary>
    /// Gives the commit at the tip of a branch a new author.
    /// </summary>
    void AmendAuthor(string commitSha, string name, string email);
}

public class CloneProgressEventArgs(int progress, int total) : EventArgs
{
    public int Progress { get; } = progress;
    public int Total { get; } = total;
}
