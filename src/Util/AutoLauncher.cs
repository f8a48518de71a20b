using System.IO;
using System.Diagnostics;

namespace GitHammer.Util;

public static class AutoLauncher
{
    /// <summary>
    /// Opens the project in the Unity editor that the saved settings name; does nothing when none
    /// is saved.
    /// </summary>
    public static void TryAutoOpenEngine(string projectPath)
    {
        var enginePath = Settings.UserSettings?.UnityEnginePath;
        if (string.IsNullOrWhiteSpace(enginePath))
            return;

        var editorPath = Path.Combine(enginePath, "Unity.exe");
        if (!File.Exists(editorPath))
            return;

        var startInfo = new ProcessStartInfo(editorPath) { UseShellExecute = false };
        startInfo.ArgumentList.Add("-projectPath");
        startInfo.ArgumentList.Add(projectPath);
        Process.Start(startInfo);
    }
}
