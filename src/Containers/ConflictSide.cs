/*
 * Tells apart the two sides of a conflicted file: mine and theirs.
 */
namespace GitHammer.Containers;

public enum ConflictSide
{
    Mine,
    Theirs
}
