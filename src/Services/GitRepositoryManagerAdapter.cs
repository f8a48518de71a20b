/*
 * Carries out the app's git jobs on one repository path through LibGit2Sharp. Most jobs open a
 * fresh Repository through Read, run synchronously on the calling thread and return a task that is
 * already complete. Try turns any exception into false. The network jobs share Fetch, Push and
 * Credentials for the remote named origin. Squashing, rebasing and amending build new commits in
 * the object database and then move branch references to them.
 */
using System.IO;
using GitHammer.Containers;
using GitHammer.Helpers.Git.Models;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Branch = GitHammer.Helpers.Git.Models.Branch;

namespace GitHammer.Services;

/// <summary>
/// The git jobs of the repository at one path, done with LibGit2Sharp. HTTPS remotes authenticate
/// with the user name and the decrypted token that callers pass.
/// </summary>
public class GitRepositoryManagerAdapter(string repositoryPath) : IGitRepositoryManager
{
    /// <summary>
    /// Remote branches are looked up by prefixing this name; for example, "main" becomes
    /// "origin/main".
    /// </summary>
    private const string Origin = "origin";

    /// <summary>
    /// Raised from the clone's transfer callback on the thread that runs the clone.
    /// </summary>
    public event EventHandler<CloneProgressEventArgs>? CloneProgressChanged;

    /// <summary>
    /// CurrentOperation's enum name gives values such as "None" or "Merge".
    /// </summary>
    public Task<ProjectInfo> GetProjectInfoAsync() => Read(repo => new ProjectInfo
    {
        WorkingDirectory = repo.Info.WorkingDirectory,
        CurrOperation = repo.Info.CurrentOperation.ToString(),
        CurrBranch = repo.Head.FriendlyName
    });

    public Task<bool> FetchChangesAsync(string username, string token) => Try(repo =>
    {
        Fetch(repo, username, token);
        return true;
    });

    public Task<bool> PullChangesAsync(string branchName, string username, string token, string email) => Try(repo =>
    {
        Fetch(repo, username, token);
        var remoteBranch = repo.Branches[$"{Origin}/{branchName}"];
        // Gives false when origin's branch is unknown locally, or when the merge stops on
        // conflicts; in that case the repository stays in the merge state. Fast-forward and
        // up-to-date merges count as success.
        return remoteBranch != null && repo.Merge(remoteBranch, Now(username, email)).Status != MergeStatus.Conflicts;
    });

    /// <summary>
    /// Comparing HEAD's tree with both the index and the working directory covers staged and
    /// unstaged edits together.
    /// </summary>
    public Task<List<Change>> GetChangesAsync() => Read(repo =>
        repo.Diff.Compare<Patch>(repo.Head.Tip?.Tree, DiffTargets.Index | DiffTargets.WorkingDirectory)
            .Select(entry => ToChange(entry, true)).ToList());

    public Task<bool> RevertFileAsync(string fileName, ChangeKind changeType) => Try(repo =>
    {
        // A new file is dropped; any other change is restored from HEAD.
        if (changeType == ChangeKind.Added)
        {
            // The entry is removed from the index before the file is deleted, so a staged new file
            // does not stay staged; Write persists the index.
            repo.Index.Remove(fileName);
            repo.Index.Write();
            File.Delete(Path.Combine(repo.Info.WorkingDirectory, fileName));
        }
        else
        {
            // Force overwrites the working copy with HEAD's version and discards local edits to
            // that path.
            repo.CheckoutPaths("HEAD", [fileName], new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });
        }
        return true;
    });

    public Task<bool> CommitChangesAsync(string message, string username, string email) => Try(repo =>
    {
        // "*" stages every change, including new files. With nothing to commit, Commit throws, and
        // Try turns that into false.
        Commands.Stage(repo, "*");
        var signature = Now(username, email);
        repo.Commit(message, signature, signature);
        return true;
    });

    /// <summary>
    /// Reads only the local remote-tracking refs, so the answer reflects the last fetch or push.
    /// </summary>
    public Task<bool> BranchExistsOnRemoteAsync(string branchName) =>
        Try(repo => repo.Branches[$"{Origin}/{branchName}"] != null);

    public Task<bool> PushBranchAsync(string branchName, string username, string token) => Try(repo =>
    {
        // The upstream is set only after a successful push.
        if (!Push(repo, branchName, username, token))
            return false;
        var branch = repo.Branches[branchName];
        // For feature/sky, the merge ref becomes refs/heads/feature/sky on origin, so the branch
        // tracks origin/feature/sky.
        repo.Branches.Update(branch, b => b.Remote = Origin, b => b.UpstreamBranch = branch.CanonicalName);
        return true;
    });

    public Task<bool> PushChangesAsync(string branchName, string username, string token) =>
        Try(repo => Push(repo, branchName, username, token));

    public Task<bool> CreateAndCheckOutBranchAsync(string branchName) => Try(repo =>
    {
        var branch = repo.Branches[branchName];
        if (branch is { IsRemote: true })
        {
            var remoteBranch = branch;
            // Strips the remote prefix: "origin/feature/x" minus the 6 characters of "origin" plus
            // the slash gives "feature/x".
            var localName = remoteBranch.FriendlyName[(remoteBranch.RemoteName.Length + 1)..];
            // An existing local branch is reused; otherwise a new one is created at the remote tip
            // and set to track it.
            branch = repo.Branches[localName]
                ?? repo.Branches.Update(repo.CreateBranch(localName, remoteBranch.Tip), b => b.TrackedBranch = remoteBranch.CanonicalName);
        }
        // A null branch means the name is unknown, so the branch is created at HEAD's tip.
        Commands.Checkout(repo, branch ?? repo.CreateBranch(branchName));
        return true;
    });

    public Task<List<CommitInfo>> GetCommitHistory() =>
        Read(repo => repo.Head.Commits.Select(ToCommitInfo).ToList());

    public Task<List<Branch>> GetBranchesWithDetailedCommitsAsync() => Read(repo =>
    {
        // Without a local main, no branch gets a ParentBranch.
        var mainTip = repo.Branches["main"]?.Tip;
        return repo.Branches
            .Where(b => b.Tip != null && !b.CanonicalName.EndsWith("/HEAD"))
            .Select(b => new Branch
            {
                Name = b.FriendlyName,
                Commits = b.Commits.Select(ToCommitInfo).ToList(),
                CommitSha = b.Tip.Sha,
                IsCurrent = b.IsCurrentRepositoryHead,
                ParentBranch = mainTip == null || b.FriendlyName == "main"
                    ? null
                    : new Branch { Name = "main", CommitSha = repo.ObjectDatabase.FindMergeBase(b.Tip, mainTip)?.Sha ?? string.Empty }
            })
            .ToList();
    });

    public Task<List<Change>> FetchChangesForCommitAsync(string commitSha) => Read(repo =>
    {
        // commitSha must name an existing commit; otherwise the null lookup throws, and Read does
        // not catch it.
        var commit = repo.Lookup<Commit>(commitSha);
        // Only the first parent is compared, so a merge commit shows what it brought in relative
        // to that parent; a root commit passes null as the old tree.
        return repo.Diff.Compare<Patch>(commit.Parents.FirstOrDefault()?.Tree, commit.Tree).Select(entry => ToChange(entry, false)).ToList();
    });

    /// <summary>
    /// The clone runs before the task is returned; 1 means success and 0 means any exception.
    /// </summary>
    public Task<int> CloneRepositoryAsync(string url, string path, string username, string token)
    {
        var fetchOptions = new FetchOptions
        {
            CredentialsProvider = Credentials(username, token),
            OnTransferProgress = progress =>
            {
                CloneProgressChanged?.Invoke(this, new CloneProgressEventArgs(progress.ReceivedObjects, progress.TotalObjects));
                // Returning true lets the transfer continue; false would cancel it.
                return true;
            }
        };
        try
        {
            Repository.Clone(url, path, new CloneOptions(fetchOptions));
            return Task.FromResult(1);
        }
        catch (Exception)
        {
            return Task.FromResult(0);
        }
    }

    public Task<bool> SquashAllCommitsAsync(string branchName, string message, Signature signature) => Try(repo =>
    {
        var branch = repo.Branches[branchName];
        // Needs a local origin/main; the fork point is where the branch left it.
        var forkPoint = repo.ObjectDatabase.FindMergeBase(branch.Tip, repo.Branches[$"{Origin}/main"].Tip);
        // The single new commit keeps the tip's tree and has the fork point as its only parent, so
        // file contents stay the same while the intermediate commits drop out of the branch.
        var squashed = repo.ObjectDatabase.CreateCommit(signature, signature, message, branch.Tip.Tree, [forkPoint], true);
        // Only the ref moves; because the tree matches the old tip, a checked-out branch shows no
        // pending changes afterwards.
        repo.Refs.UpdateTarget(branch.Reference, squashed.Id, "squash");
        return true;
    });

    public Task<bool> RebaseAndMergeIntoMainAsync(string branchName, string username, string token, string email) => Try(repo =>
    {
        // The fetch runs first, so origin/main is current before the rebase.
        Fetch(repo, username, token);
        var originMain = repo.Branches[$"{Origin}/main"].Tip;
        // Passing origin/main as both upstream and onto replays the branch's commits that
        // origin/main lacks on top of it. A false result leaves every ref where it was.
        if (!Rebase(repo, repo.Branches[branchName], originMain, originMain, Now(username, email)))
            return false;

        // Read again, because Rebase has moved the branch.
        var featureTip = repo.Branches[branchName].Tip;
        var main = repo.Branches["main"];
        if (main == null)
            repo.CreateBranch("main", featureTip);
        else
            repo.Refs.UpdateTarget(main.Reference, featureTip.Id, $"merge {branchName}");
        // If this push fails, the local branch and main keep their new targets.
        return Push(repo, "main", username, token);
    });

    public Task<bool> RebaseOntoMain(string branchName, string username, string token, string email, string mainBranch, string targetSha) =>
        Try(repo => Rebase(repo, repo.Branches[branchName], repo.Branches[mainBranch].Tip,
            repo.Lookup<Commit>(targetSha), Now(username, email)));

    public Task<bool> CherryPickCommitAsync(string commitSha, string username, string email) =>
        Try(repo => repo.CherryPick(repo.Lookup<Commit>(commitSha), Now(username, email)).Status == CherryPickStatus.CherryPicked);

    /// <summary>
    /// Not wrapped in Try, so a failure throws to the caller.
    /// </summary>
    public void AmendAuthor(string commitSha, string name, string email)
    {
        using var repo = new Repository(repositoryPath);
        var commit = repo.Lookup<Commit>(commitSha);
        // Keeps the author time, committer, message, tree and parents; only the author name and
        // email change, which gives a new SHA.
        var amended = repo.ObjectDatabase.CreateCommit(new Signature(name, email, commit.Author.When), commit.Committer,
            commit.Message, commit.Tree, commit.Parents, false);
        // Only local branches whose tip is this commit are moved; a checked-out branch carries
        // HEAD with it.
        foreach (var branch in repo.Branches.Where(b => !b.IsRemote && b.Tip?.Sha == commitSha).ToList())
            repo.Refs.UpdateTarget(branch.Reference, amended.Id, "amend author");
    }

    /// <summary>
    /// Puts the branch's commits that upstream lacks on top of onto, one by one as git rebase
    /// does (merge commits are dropped), then moves the branch to the result. Refused while the
    /// branch is checked out with uncommitted changes, and when a commit doesn't apply cleanly.
    /// </summary>
    private static bool Rebase(Repository repo, LibGit2Sharp.Branch branch, Commit upstream, Commit onto, Signature committer)
    {
        // Untracked files do not block the rebase. The check applies only to the checked-out
        // branch, because that branch gets a hard reset at the end.
        if (branch.IsCurrentRepositoryHead && repo.RetrieveStatus(new StatusOptions { IncludeUntracked = false }).IsDirty)
            return false;

        // Topological plus Reverse orders the commits oldest first, with parents before children,
        // so each commit replays onto the previous result. The filter keeps only single-parent
        // commits.
        var commits = repo.Commits.QueryBy(new CommitFilter
        {
            IncludeReachableFrom = branch.Tip,
            ExcludeReachableFrom = upstream,
            SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Reverse
        }).Where(c => c.Parents.Count() == 1).ToList();

        // For commits A and B onto O: A' is A picked onto O, then B' is B picked onto A'. With no
        // commits to replay, the branch simply moves to onto.
        var tip = onto;
        foreach (var commit in commits)
        {
            // The pick is computed in memory against mainline 0, so a conflict returns false
            // before any ref or file changes.
            var picked = repo.ObjectDatabase.CherryPickCommit(commit, tip, 0, new MergeTreeOptions());
            if (picked.Status != MergeTreeStatus.Succeeded)
                return false;
            // Each replayed commit keeps its original author but gets the new committer and the
            // single parent tip.
            tip = repo.ObjectDatabase.CreateCommit(commit.Author, committer, commit.Message, picked.Tree, [tip], false);
        }

        repo.Refs.UpdateTarget(branch.Reference, tip.Id, "rebase");
        // The hard reset makes the index and working tree match the new tip of the checked-out
        // branch.
        if (branch.IsCurrentRepositoryHead)
            repo.Reset(ResetMode.Hard, tip);
        return true;
    }

    private static void Fetch(Repository repo, string username, string token)
    {
        var remote = repo.Network.Remotes[Origin];
        // Uses origin's configured refspecs, so the fetch updates its remote-tracking refs.
        Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(spec => spec.Specification),
            new FetchOptions { CredentialsProvider = Credentials(username, token) }, null);
    }

    private static bool Push(Repository repo, string branchName, string username, string token)
    {
        var pushed = true;
        // Pushes the local branch to the same name on origin; each rejected ref clears the pushed
        // flag.
        repo.Network.Push(repo.Network.Remotes[Origin], $"refs/heads/{branchName}", new PushOptions
        {
            CredentialsProvider = Credentials(username, token),
            OnPushStatusError = _ => pushed = false
        });
        return pushed;
    }

    private static CredentialsHandler Credentials(string username, string token) =>
        (_, _, _) => new UsernamePasswordCredentials { Username = username, Password = token };

    private static Signature Now(string username, string email) => new(username, email, DateTimeOffset.Now);

    /// <summary>
    /// Pending changes can be reverted; a commit's changes can't.
    /// </summary>
    private static Change ToChange(PatchEntryChanges entry, bool revertable) =>
        new() { FileName = entry.Path, ChangeType = entry.Status, Diff = entry.Patch, ShouldShowRevertButton = revertable };

    /// <summary>
    /// CommitDate comes from the committer, so rebased commits show the time they were replayed.
    /// </summary>
    private static CommitInfo ToCommitInfo(Commit commit) => new()
    {
        CommitSha = commit.Sha,
        ParentShas = commit.Parents.Select(p => p.Sha).ToList(),
        CommitDate = commit.Committer.When,
        IsMergeCommit = commit.Parents.Count() > 1,
        Message = commit.MessageShort,
        MessageLong = commit.Message,
        Author = commit.Author.Name,
        SigAuthor = commit.Author
    };

    private Task<T> Read<T>(Func<Repository, T> read)
    {
        // The repository is disposed as soon as read returns, so read must materialize its
        // results, for example with ToList, while the repository is open.
        using var repo = new Repository(repositoryPath);
        return Task.FromResult(read(repo));
    }

    private Task<bool> Try(Func<Repository, bool> work)
    {
        try
        {
            // Read runs synchronously, so exceptions raised while opening the repository or doing
            // the work surface here.
            return Read(work);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }
}
