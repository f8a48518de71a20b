using LibGit2Sharp;

namespace GitHammer.Tests;

/// <summary>
/// A bare repository as origin, with "main" holding one commit, in a temp folder, and clones of it.
/// </summary>
public sealed class TempRepos : IDisposable
{
    public static readonly Signature Someone = new("Someone", "someone@example.com", DateTimeOffset.Now);

    public string Root { get; } = Directory.CreateTempSubdirectory("githammer-").FullName;
    public string Origin => Path.Combine(Root, "origin.git");
    public string OriginUrl => new Uri(Origin).AbsoluteUri;

    public TempRepos()
    {
        Repository.Init(Origin, true);
        File.WriteAllText(Path.Combine(Origin, "HEAD"), "ref: refs/heads/main\n");

        var seed = Path.Combine(Root, "seed");
        Repository.Init(seed);
        using var repo = new Repository(seed);
        Commit(seed, "README.md", "hello\n", "Initial commit");
        repo.Branches.Rename(repo.Head, "main");
        repo.Network.Remotes.Add("origin", Origin);
        repo.Network.Push(repo.Network.Remotes["origin"], "refs/heads/main");
    }

    public string Clone(string name)
    {
        var path = Path.Combine(Root, name);
        Repository.Clone(OriginUrl, path);
        return path;
    }

    public static Commit Commit(string repoPath, string file, string content, string message)
    {
        using var repo = new Repository(repoPath);
        File.WriteAllText(Path.Combine(repoPath, file), content);
        Commands.Stage(repo, file);
        return repo.Commit(message, Someone, Someone);
    }

    /// <summary>
    /// Someone else's work: a commit on main in another clone, pushed to origin's branch (main
    /// unless named). Gives its sha.
    /// </summary>
    public string PushFromAnotherClone(string file, string content, string message, string branch = "main")
    {
        var other = Clone("other");
        var sha = Commit(other, file, content, message).Sha;
        using var repo = new Repository(other);
        repo.Network.Push(repo.Network.Remotes["origin"], $"refs/heads/main:refs/heads/{branch}");
        return sha;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
