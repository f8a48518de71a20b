/*
 * Creates two sample conflicted files, a C# script and a JSON config, each containing git conflict
 * markers. Each file is written to disk, and a matching ConflictData is returned for it, carrying
 * an author and a message for the incoming side.
 */
using System.IO;
using GitHammer.Util;

namespace GitHammer.Containers;

/// <summary>
/// Mock conflicts for MainWindow's "Test Merge Resolver" button. Each file is written, in git's
/// conflict-marker form with Environment.NewLine line endings, into a MockConflicts folder of the
/// configured repository's work tree, where the resolver screens read, rewrite and stage it.
/// </summary>
public static class MockConflictData
{
    /// <summary>
    /// Settings.UserSettings must already be loaded; if it is null, the null-forgiving access
    /// throws a NullReferenceException before any file is written.
    /// </summary>
    public static List<ConflictData> GenerateMockConflicts()
    {
        var repoPath = Settings.UserSettings!.GetRepoPath();

        // Each Write call writes its file immediately, so a second run overwrites both files with
        // fresh conflict markers.
        return
        [
            Write(repoPath, "PlayerController.cs",
                """
                public class PlayerController : MonoBehaviour
                {
                <<<<<<< HEAD
                    public float speed = 5f;
                =======
                    public float speed = 7.5f;
                >>>>>>> feature/faster-player
                    public float jumpHeight = 2f;

                    void Update()
                    {
                <<<<<<< HEAD
                        Move(Input.GetAxis("Horizontal"));
                =======
                        Move(Input.GetAxisRaw("Horizontal"));
                        Jump(Input.GetButtonDown("Jump"));
                >>>>>>> feature/faster-player
                    }
                }
                """,
                "Anna", "Make the player faster and let it jump"),
            Write(repoPath, "GameConfig.json",
                """
                {
                  "title": "My Game",
                <<<<<<< HEAD
                  "maxPlayers": 4,
                =======
                  "maxPlayers": 8,
                >>>>>>> feature/more-players
                  "difficulty": "normal"
                }
                """,
                "Ben", "Allow up to eight players")
        ];
    }

    private static ConflictData Write(string repoPath, string fileName, string content, string author, string message)
    {
        // For example, "GameConfig.json" becomes the work tree's path joined with MockConflicts
        // and GameConfig.json.
        var filePath = Path.Combine(repoPath, "MockConflicts", fileName);
        // Turns every line break of the raw literal into Environment.NewLine, so the text on disk
        // and MineContent match character for character; on Windows each "\n" becomes "\r\n".
        content = content.ReplaceLineEndings();
        // Creates the MockConflicts folder on the first run, which the write needs; if the folder
        // already exists, this does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, content);

        // Both sides start as the same marked-up text, because each side is read from the markers
        // within it.
        return new ConflictData
        {
            FilePath = filePath,
            MineContent = content,
            TheirsContent = content,
            TheirCommitAuthor = author,
            TheirCommitMessage = message
        };
    }
}
