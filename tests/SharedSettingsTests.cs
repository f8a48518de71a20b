/*
 * Each test assigns Settings.UserSettings itself, and Dispose resets it to null, so no test
 * inherits another's settings.
 */
using System.Diagnostics;
using GitHammer.Containers;
using GitHammer.Helpers;
using GitHammer.Util;

namespace GitHammer.Tests;

/// <summary>
/// Jobs that read the shared Settings.UserSettings, one at a time.
/// </summary>
[Collection(nameof(SharedSettingsTests))]
public class SharedSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, removed with its contents in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("githammer-").FullName;

    public void Dispose()
    {
        Settings.UserSettings = null;
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void AutoLauncher_StartsTheSavedEditorWithTheProjectPath_AndNothingWithoutOne()
    {
        var project = Path.Combine(_folder, "My Game");
        Settings.UserSettings = new UserSettings();
        // With no editor path saved, nothing may start; this step passes as long as the call
        // returns without throwing.
        AutoLauncher.TryAutoOpenEngine(project);

        var editorFolder = Directory.CreateDirectory(Path.Combine(_folder, "Editor")).FullName;
        var editor = Path.Combine(editorFolder, "Unity.exe");
        // Copies the Unity.exe placed beside the tests into the editor folder and marks it
        // executable for Unix. The assertion below expects the started program to write its
        // arguments to started-with.txt.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Unity.exe"), editor);
        File.SetUnixFileMode(editor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Settings.UserSettings = new UserSettings { UnityEnginePath = editorFolder };

        AutoLauncher.TryAutoOpenEngine(project);

        var record = Path.Combine(editorFolder, "started-with.txt");
        // The launch is not awaited, so the test polls for up to 20 seconds, then waits 200 ms
        // more so the file is complete.
        var clock = Stopwatch.StartNew();
        while (!File.Exists(record) && clock.Elapsed < TimeSpan.FromSeconds(20))
            Thread.Sleep(50);
        Thread.Sleep(200);
        Assert.Equal(["-projectPath", project], File.ReadAllLines(record));
    }

    [Fact]
    public void MockConflicts_AreWrittenIntoTheConfiguredRepository()
    {
        Settings.UserSettings = new UserSettings { RepoAccounts = [new RepoAccountMap { RepoPath = _folder }] };

        var conflicts = MockConflictData.GenerateMockConflicts();

        Assert.True(conflicts.Count >= 2);
        // Splitting on the marker gives more than two pieces only when a file holds at least two
        // conflict blocks.
        Assert.Contains(conflicts, c => c.MineContent.Split("<<<<<<< HEAD").Length > 2);
        foreach (var conflict in conflicts)
        {
            Assert.StartsWith(Path.Combine(_folder, "MockConflicts"), conflict.FilePath);
            // Line endings must already be the platform's, since the file read back is compared
            // with this text exactly.
            Assert.Equal(conflict.MineContent.ReplaceLineEndings(), conflict.MineContent);
            Assert.Equal(conflict.MineContent, File.ReadAllText(conflict.FilePath));
            Assert.Contains(">>>>>>>", conflict.TheirsContent);
            Assert.False(string.IsNullOrWhiteSpace(conflict.TheirCommitAuthor));
        }
    }
}
