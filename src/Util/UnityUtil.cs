using System.IO;

namespace GitHammer.Util;

/// <summary>
/// Looks where Unity Hub and its editors install on Windows.
/// </summary>
public static class UnityUtil
{
    private static readonly string ProgramFiles =
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public static string? FindUnityHubPath()
    {
        var hubPath = Path.Combine(ProgramFiles, "Unity Hub", "Unity Hub.exe");
        return File.Exists(hubPath) ? hubPath : null;
    }

    /// <summary>
    /// The Editor folder, holding Unity.exe, of the newest editor that the hub installed.
    /// </summary>
    public static string? FindUnityEngineRootPath()
    {
        var editorsPath = Path.Combine(ProgramFiles, "Unity", "Hub", "Editor");
        if (!Directory.Exists(editorsPath))
            return null;

        return Directory.GetDirectories(editorsPath)
            .OrderByDescending(Path.GetFileName)
            .Select(version => Path.Combine(version, "Editor"))
            .FirstOrDefault(editor => File.Exists(Path.Combine(editor, "Unity.exe")));
    }

    public static string? FindYamlMergerPath(string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            return null;

        var mergerPath = Path.Combine(rootPath, "Data", "Tools", "UnityYAMLMerge.exe");
        return File.Exists(mergerPath) ? mergerPath : null;
    }
}
