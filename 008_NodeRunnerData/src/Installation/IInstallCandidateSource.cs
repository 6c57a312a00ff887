/*
 * A named source that lists candidate folders for a game installation.
 */
namespace NodeRunner.Data.Installation;

public interface IInstallCandidateSource
{
    string Name { get; }

    IEnumerable<string> GetCandidateFolders();
}
