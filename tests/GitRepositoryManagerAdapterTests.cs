/*
 * Runs GitRepositoryManagerAdapter against real repositories built by TempRepos: a bare origin,
 * the clone under test and other clones that push as teammates. Each test follows one user
 * workflow and checks both the adapter's results and the actual refs and files, often by opening
 * the repositories directly. xUnit creates a fresh instance for each test and disposes it
 * afterwards, which disposes the TempRepos.
 */
using GitHammer.Services;
using LibGit2Sharp;

namespace GitHammer.Tests;

/// <summary>
/// The git jobs, through the adapter, on real repositories: a bare origin and clones of it.
/// </summary>
public class GitRepositoryManagerAdapterTests : IDisposable
{
    /// <summary>
    /// Passed wherever the adapter asks for credentials; Email signs merges and commits.
    /// </summary>
    private const string User = "someone";
    private const string Token = "token";
    private const string Email = "someone@example.com";
    private readonly TempRepos _repos = new();

    public void Dispose() => _repos.Dispose();

    /// <summary>
    /// The expected texts use "\n", so these comparisons depend on the exact bytes written.
    /// </summary>
    private static string Read(string repoPath, string file) => File.ReadAllText(Path.Combine(repoPath, file));

    private string OriginMainTip()
    {
        // The repository is opened anew on each call so it sees the latest refs.
        using var origin = new Repository(_repos.Origin);
        return origin.Branches["main"].Tip.Sha;
    }

    [Fact]
    public async Task StartWorking_ClonesWithProgress_ThenPullsWorkPushedFromAnotherClone()
    {
        // The folder does not exist yet; the clone creates it.
        var path = Path.Combine(_repos.Root, "mine");
        var manager = new GitRepositoryManagerAdapter(path);
        var reports = new List<CloneProgressEventArgs>();
        manager.CloneProgressChanged += (_, e) => reports.Add(e);

        Assert.True(await manager.CloneRepositoryAsync(_repos.OriginUrl, path, User, Token) > 0);
        // At least one transfer report must arrive.
        Assert.NotEmpty(reports);
        Assert.Equal("hello\n", Read(path, "README.md"));

        // A teammate's push advances origin/main after the clone.
        _repos.PushFromAnotherClone("level.txt", "level 1\n", "Add level");

        Assert.True(await manager.FetchChangesAsync(User, Token));
        var info = await manager.GetProjectInfoAsync();
        // The current branch name makes the pull merge origin's branch of that name; this one
        // fast-forwards.
        Assert.True(await manager.PullChangesAsync(info.CurrBranch, User, Token, Email));
        Assert.Equal("level 1\n", Read(path, "level.txt"));
        // A clean pull leaves no merge in progress.
        Assert.Equal("None", (await manager.GetProjectInfoAsync()).CurrOperation);
    }

    [Fact]
    public async Task SubmitWork_CommitsAndPushes_AndPushesABranchOriginLacks()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        // One tracked file is modified and one new untracked file is created; the commit stages
        // both, which is checked on origin below.
        File.WriteAllText(Path.Combine(path, "README.md"), "changed\n");
        File.WriteAllText(Path.Combine(path, "new.txt"), "new\n");

        Assert.True(await manager.CommitChangesAsync("My work", User, Email));
        Assert.True(await manager.PushChangesAsync("main", User, Token));
        using (var origin = new Repository(_repos.Origin))
        {
            var tip = origin.Branches["main"].Tip;
            Assert.Equal("My work", tip.MessageShort);
            Assert.NotNull(tip["new.txt"]);
        }

        // The branch is created from HEAD and exists only locally until pushed.
        Assert.True(await manager.CreateAndCheckOutBranchAsync("feature/sky"));
        Assert.False(await manager.BranchExistsOnRemoteAsync("feature/sky"));
        Assert.True(await manager.PushBranchAsync("feature/sky", User, Token));
        Assert.True(await manager.BranchExistsOnRemoteAsync("feature/sky"));
        using var repo = new Repository(path);
        // The push also set the upstream, so HEAD now tracks origin's branch.
        Assert.Equal("origin/feature/sky", repo.Head.TrackedBranch.FriendlyName);
    }

    [Fact]
    public async Task ViewChanges_ListsChangesWithDiffs_AndRevertsAModifiedAndANewFile()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        // A modified tracked file, plus a new file in a subfolder.
        File.WriteAllText(Path.Combine(path, "README.md"), "hello\nworld\n");
        Directory.CreateDirectory(Path.Combine(path, "Assets"));
        File.WriteAllText(Path.Combine(path, "Assets", "new.txt"), "fresh\n");

        // Sorted so the assertions do not depend on diff order.
        var changes = (await manager.GetChangesAsync()).OrderBy(c => c.FileName).ToList();

        // Paths come with forward slashes, relative to the work tree.
        Assert.Equal(["Assets/new.txt", "README.md"], changes.Select(c => c.FileName));
        Assert.Equal(ChangeKind.Added, changes[0].ChangeType);
        Assert.Contains("+fresh", changes[0].Diff);
        Assert.Equal(ChangeKind.Modified, changes[1].ChangeType);
        Assert.Contains("+world", changes[1].Diff);
        Assert.All(changes, c => Assert.True(c.ShouldShowRevertButton));

        // The Added file is deleted, and the Modified one is restored from HEAD.
        foreach (var change in changes)
            Assert.True(await manager.RevertFileAsync(change.FileName, change.ChangeType));
        Assert.Equal("hello\n", Read(path, "README.md"));
        Assert.False(File.Exists(Path.Combine(path, "Assets", "new.txt")));
        // The emptied Assets folder is not listed, because git tracks files, not folders.
        Assert.Empty(await manager.GetChangesAsync());
    }

    [Fact]
    public async Task History_GivesCommitsNewestFirst_BranchesWithOriginMain_AndTheFilesOfACommit()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        // Committed directly in the clone, so origin does not have it.
        var second = TempRepos.Commit(path, "level.txt", "level 1\n", "Add level");

        var history = await manager.GetCommitHistory();
        Assert.Equal(["Add level", "Initial commit"], history.Select(c => c.Message));
        Assert.Equal(second.Sha, history[0].CommitSha);
        Assert.Equal(history[1].CommitSha, history[0].ParentShas.Single());
        Assert.Equal("Someone", history[0].Author);

        var branches = await manager.GetBranchesWithDetailedCommitsAsync();
        // origin/HEAD is left out, and only these two branches exist.
        Assert.Equal(["main", "origin/main"], branches.Select(b => b.Name).OrderBy(n => n));
        var main = branches.Single(b => b.Name == "main");
        Assert.True(main.IsCurrent);
        Assert.Equal(2, main.Commits.Count);
        // Nothing was pushed, so origin/main holds only the initial commit.
        Assert.Single(branches.Single(b => b.Name == "origin/main").Commits);

        var changes = await manager.FetchChangesForCommitAsync(second.Sha);
        var change = Assert.Single(changes);
        Assert.Equal("level.txt", change.FileName);
        Assert.Equal(ChangeKind.Added, change.ChangeType);
        Assert.Contains("+level 1", change.Diff);
        // A past commit's changes carry no revert button.
        Assert.False(change.ShouldShowRevertButton);
    }

    [Fact]
    public async Task WorkOnFeature_CreatesAndChecksOutTheBranch_AndSwitchesBackToAnExistingOne()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);

        Assert.True(await manager.CreateAndCheckOutBranchAsync("feature/sky"));
        Assert.Equal("feature/sky", (await manager.GetProjectInfoAsync()).CurrBranch);
        // Switching to an existing branch reuses it instead of creating one.
        Assert.True(await manager.CreateAndCheckOutBranchAsync("main"));
        Assert.Equal("main", (await manager.GetProjectInfoAsync()).CurrBranch);

        // A teammate's branch, known here only as origin/feature/x, is checked out as a local branch tracking it.
        _repos.PushFromAnotherClone("x.txt", "x\n", "Teammate's work", "feature/x");
        Assert.True(await manager.FetchChangesAsync(User, Token));
        Assert.True(await manager.CreateAndCheckOutBranchAsync("origin/feature/x"));
        using var repo = new Repository(path);
        // Not detached, because a local branch was created from the remote one.
        Assert.False(repo.Info.IsHeadDetached);
        Assert.Equal("feature/x", repo.Head.FriendlyName);
        Assert.Equal("origin/feature/x", repo.Head.TrackedBranch?.FriendlyName);
    }

    [Fact]
    public async Task FinishFeature_SquashesThenRebasesSoOriginsMainHoldsTheWork()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        await manager.CreateAndCheckOutBranchAsync("feature/sky");
        TempRepos.Commit(path, "sky.txt", "blue\n", "Sky part 1");
        TempRepos.Commit(path, "sky.txt", "blue sky\n", "Sky part 2");

        // The fork point with origin/main is the initial commit, so both sky commits collapse into
        // one.
        Assert.True(await manager.SquashAllCommitsAsync("feature/sky", "Sky", TempRepos.Someone));
        var feature = (await manager.GetBranchesWithDetailedCommitsAsync()).Single(b => b.Name == "feature/sky");
        Assert.Equal(["Sky", "Initial commit"], feature.Commits.Select(c => c.Message));
        // The squash keeps the tree, so the work file is unchanged.
        Assert.Equal("blue sky\n", Read(path, "sky.txt"));

        // origin/main moves ahead, so finishing the feature requires a rebase.
        var othersWork = _repos.PushFromAnotherClone("level.txt", "level 1\n", "Add level");

        Assert.True(await manager.RebaseAndMergeIntoMainAsync("feature/sky", User, Token, Email));
        using var origin = new Repository(_repos.Origin);
        var tip = origin.Branches["main"].Tip;
        Assert.Equal("Sky", tip.MessageShort);
        // The rebased squash sits directly on the teammate's commit, giving a linear history.
        Assert.Equal(othersWork, tip.Parents.Single().Sha);
        Assert.NotNull(tip["level.txt"]);
        // The feature branch stays checked out, and its hard reset brought level.txt into the work
        // tree.
        Assert.Equal("feature/sky", (await manager.GetProjectInfoAsync()).CurrBranch);
        Assert.Equal("level 1\n", Read(path, "level.txt"));
    }

    [Fact]
    public async Task HistoryView_CherryPicksAmendsTheAuthorAndRebasesOntoACommitOfMain()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        // Sky is committed on feature/sky, and then A and B on main.
        await manager.CreateAndCheckOutBranchAsync("feature/sky");
        var sky = TempRepos.Commit(path, "sky.txt", "blue\n", "Sky");
        await manager.CreateAndCheckOutBranchAsync("main");
        var first = TempRepos.Commit(path, "a.txt", "a\n", "A");
        TempRepos.Commit(path, "b.txt", "b\n", "B");

        // Copies Sky onto main after B, as a new commit with a different SHA.
        Assert.True(await manager.CherryPickCommitAsync(sky.Sha, User, Email));
        using (var repo = new Repository(path))
        {
            Assert.Equal("Sky", repo.Head.Tip.MessageShort);
            // AmendAuthor works synchronously; main's tip is rewritten and HEAD follows it.
            manager.AmendAuthor(repo.Head.Tip.Sha, "New Author", "new@example.com");
        }
        using (var repo = new Repository(path))
        {
            Assert.Equal("New Author", repo.Head.Tip.Author.Name);
            Assert.Equal("new@example.com", repo.Head.Tip.Author.Email);
            // Only the author changed, so the tree still holds the sky file.
            Assert.Equal("blue\n", repo.Head.Tip["sky.txt"].Target.Peel<Blob>().GetContentText());
        }

        // The copied Sky is a different commit, so main lacks the original; it is replayed onto A,
        // and A becomes its parent.
        Assert.True(await manager.RebaseOntoMain("feature/sky", User, Token, Email, "main", first.Sha));
        using (var repo = new Repository(path))
        {
            var tip = repo.Branches["feature/sky"].Tip;
            Assert.Equal("Sky", tip.MessageShort);
            Assert.Equal(first.Sha, tip.Parents.Single().Sha);
        }
    }

    [Fact]
    public async Task FailedGitWork_GivesFalse()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        // Origin and the clone now hold conflicting README commits.
        _repos.PushFromAnotherClone("README.md", "theirs\n", "Their readme");
        TempRepos.Commit(path, "README.md", "mine\n", "My readme");
        var originTip = OriginMainTip();

        // Everything is already committed, so there is nothing to commit.
        Assert.False(await manager.CommitChangesAsync("Nothing pending", User, Email));
        // The diverged main is rejected, and origin keeps its tip.
        Assert.False(await manager.PushChangesAsync("main", User, Token));
        Assert.Equal(originTip, OriginMainTip());
        // No origin/no-such-branch ref exists, so nothing is merged.
        Assert.False(await manager.PullChangesAsync("no-such-branch", User, Token, Email));
        // The README edits conflict, leaving the clone mid-merge.
        Assert.False(await manager.PullChangesAsync("main", User, Token, Email));
        Assert.Equal("Merge", (await manager.GetProjectInfoAsync()).CurrOperation);

        var missing = Path.Combine(_repos.Root, "missing");
        // Cloning from a path that does not exist gives 0.
        Assert.Equal(0, await manager.CloneRepositoryAsync(new Uri(missing + ".git").AbsoluteUri, missing, User, Token));
        // Opening the missing repository throws, and Try turns it into false.
        Assert.False(await new GitRepositoryManagerAdapter(missing).FetchChangesAsync(User, Token));
    }

    [Fact]
    public async Task RebaseThatConflicts_GivesFalseAndLeavesBranchAndOriginAsTheyWere()
    {
        var path = _repos.Clone("mine");
        var manager = new GitRepositoryManagerAdapter(path);
        await manager.CreateAndCheckOutBranchAsync("feature/readme");
        var mine = TempRepos.Commit(path, "README.md", "mine\n", "My readme");
        _repos.PushFromAnotherClone("README.md", "theirs\n", "Their readme");
        var originTip = OriginMainTip();

        // The conflict is found while replaying, before any ref moves.
        Assert.False(await manager.RebaseAndMergeIntoMainAsync("feature/readme", User, Token, Email));
        Assert.Equal(originTip, OriginMainTip());
        using var repo = new Repository(path);
        // The feature branch and its work file keep their pre-rebase state.
        Assert.Equal(mine.Sha, repo.Head.Tip.Sha);
        Assert.Equal("mine\n", Read(path, "README.md"));
    }
}
