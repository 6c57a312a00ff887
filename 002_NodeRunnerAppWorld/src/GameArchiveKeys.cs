using NodeRunner.Data.Installation;
using NodeRunner.Data.Native.Archives;

namespace NodeRunner.App.World;

/// <summary>
/// The archive keys of the installation being opened, read from the game's own executable. This
/// build knows no way to find the keys in it, and holds none of its own: only the archives the
/// game stores without encryption (and those written by the editor) can be read.
/// </summary>
internal sealed class GameArchiveKeys : IArchiveKeySource
{
    /// <summary>
    /// Throws <see cref="FileNotFoundException"/> when the folder holds no game executable, so a
    /// folder that is not a game's is refused before any archive is opened.
    /// </summary>
    public ArchiveKeys Load(GameInstallation installation, IProgress<string>? progress)
    {
        string executable = installation.Edition == GameEdition.Enhanced
            ? GameFolderValidator.EnhancedExecutable
            : GameFolderValidator.LegacyExecutable;
        if (GameFolderValidator.DetectEdition(installation.FolderPath) is null)
        {
            throw new FileNotFoundException(
                $"{executable} introuvable dans {installation.FolderPath} : ce n'est pas un dossier du jeu.",
                Path.Combine(installation.FolderPath, executable));
        }

        return ArchiveKeys.None;
    }
}
