using NodeRunner.Data.Installation;

namespace NodeRunner.Data.FileSystem;

public interface IGameFileSystem : IDisposable
{
    GameInstallation Installation { get; }

    /// <param name="progress">
    /// Receives the name of the package currently being read.
    /// </param>
    void Open(GameInstallation installation, IProgress<string> progress = null);

    bool FileExists(string path);

    /// <summary>
    /// Read by path as listed by EnumerateFiles.
    /// </summary>
    byte[] ReadFile(string path);

    /// <summary>
    /// Null when the path has no resource header.
    /// </summary>
    ResourceHeader? GetResourceHeader(string path);

    IEnumerable<string> EnumerateFiles(string extension);

    IEnumerable<string> EnumerateArchives();
}
