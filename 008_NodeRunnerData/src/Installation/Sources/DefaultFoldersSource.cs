/*
 * Yields fixed candidate paths under the Program Files folders without checking that they exist;
 * GameInstallLocator validates each one.
 */
namespace NodeRunner.Data.Installation.Sources;

/// <summary>Well-known default install folders under Program Files / Program Files (x86).</summary>
public sealed class DefaultFoldersSource : IInstallCandidateSource
{
    /// <summary>
    /// This label is stored as GameInstallation.Source for installs found here.
    /// </summary>
    public string Name => "Dossier par défaut";

    public IEnumerable<string> GetCandidateFolders()
    {
        // Empty paths are dropped, and Distinct avoids yielding every candidate twice when both
        // folders resolve to the same path.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }.Where(r => !string.IsNullOrEmpty(r)).Distinct();

        foreach (string root in roots)
        {
            yield return Path.Combine(root, "Rockstar Games", "Grand Theft Auto V");
            yield return Path.Combine(root, "Rockstar Games", "Grand Theft Auto V Enhanced");
            yield return Path.Combine(root, "Epic Games", "GTAV");
            yield return Path.Combine(root, "Steam", "steamapps", "common", "Grand Theft Auto V");
            yield return Path.Combine(root, "Steam", "steamapps", "common", "Grand Theft Auto V Enhanced");
        }
    }
}
