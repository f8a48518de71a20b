namespace GitHammer.Util;

/// <summary>
/// A project of GitLab's project list, as FirstTimeSetup reads it.
/// </summary>
public class GitLabProject
{
    public string name { get; set; } = string.Empty;
    public string name_with_namespace { get; set; } = string.Empty;
    public string http_url_to_repo { get; set; } = string.Empty;
}

/// <summary>
/// A repository of GitHub's repository list, as FirstTimeSetup reads it.
/// </summary>
public class GitHubProject
{
    public string name { get; set; } = string.Empty;
    public string full_name { get; set; } = string.Empty;
    public string clone_url { get; set; } = string.Empty;
}
