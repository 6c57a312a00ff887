using NodeRunner.Data.Installation;

namespace NodeRunner.Data.Native.Archives;

/// <summary>
/// Obtient les clés des archives chiffrées du jeu.
/// </summary>
public interface IArchiveKeySource
{
    /// <summary>
    /// Progress receives free-form text messages; it may be null.
    /// </summary>
    ArchiveKeys Load(GameInstallation installation, IProgress<string>? progress);
}
