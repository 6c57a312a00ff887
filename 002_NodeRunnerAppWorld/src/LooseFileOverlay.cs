using System.Buffers.Binary;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.App.World;

/// <summary>
/// Loose files laid over the game's archives: those of the project's save folder, of the other
/// open projects' folders and of the prop library's packs. Each is listed under
/// <see cref="GameContent.LoosePrefix"/> (the library's under <see cref="GameContent.LibraryPrefix"/>
/// and its pack's name), so <see cref="GameContent"/> loads it after every archive and it wins over
/// the game's file of the same name. Maps are left out: they are read as saved maps.
/// </summary>
internal sealed class LooseFileOverlay : IGameFileSystem
{
    private const string ProjectPrefix = GameContent.LoosePrefix + @"project\";
    private const string ExtraPrefix = GameContent.LoosePrefix + "extra";

    private readonly IGameFileSystem _files;
    // Listed path -> file on disk.
    private readonly Dictionary<string, string> _loose = new(StringComparer.OrdinalIgnoreCase);
    // Listed path of a library file -> file on disk and its pack.
    private readonly Dictionary<string, (string File, string Pack)> _library = new(StringComparer.OrdinalIgnoreCase);

    private LooseFileOverlay(IGameFileSystem files) => _files = files;

    /// <summary>
    /// The archives with the folders' files laid over them, or the archives themselves when none of
    /// the folders holds a file.
    /// </summary>
    /// <param name="skipped">Names of the save folder's files that are not laid over.</param>
    public static IGameFileSystem Over(IGameFileSystem files, string? saveFolder, IReadOnlySet<string> skipped,
        string? libraryFolder, IReadOnlyList<string> extraFolders)
    {
        var overlay = new LooseFileOverlay(files);
        overlay.AddFolder(saveFolder, ProjectPrefix, skipped, null);
        for (int i = 0; i < extraFolders.Count; i++)
        {
            overlay.AddFolder(extraFolders[i], $@"{ExtraPrefix}{i + 1}\", null, null);
        }

        if (libraryFolder is not null && Directory.Exists(libraryFolder))
        {
            foreach (string pack in Directory.EnumerateDirectories(libraryFolder))
            {
                string name = Path.GetFileName(pack);
                overlay.AddFolder(pack, $@"{GameContent.LibraryPrefix}{name}\", null, name);
            }
        }

        return overlay._loose.Count == 0 ? files : overlay;
    }

    private void AddFolder(string? folder, string prefix, IReadOnlySet<string>? skipped, string? pack)
    {
        if (folder is null || !Directory.Exists(folder))
        {
            return;
        }

        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (file.EndsWith(".ymap", StringComparison.OrdinalIgnoreCase)
                || skipped?.Contains(Path.GetFileName(file)) == true)
            {
                continue;
            }

            string path = prefix + Path.GetRelativePath(folder, file).Replace('/', '\\');
            _loose[path] = file;
            if (pack is not null)
            {
                _library[path] = (file, pack);
            }
        }
    }

    /// <summary>How many files the library's packs lay over the archives.</summary>
    public int LibraryFileCount => _library.Count;

    /// <summary>The file on disk and the pack of a listed library file, or null for any other path.</summary>
    public (string File, string Pack)? LibraryFileOf(string path) =>
        _library.TryGetValue(path, out var found) ? found : null;

    public GameInstallation Installation => _files.Installation;

    public void Open(GameInstallation installation, IProgress<string>? progress = null) =>
        _files.Open(installation, progress!);

    public bool FileExists(string path) => _loose.ContainsKey(path) || _files.FileExists(path);

    /// <summary>A loose resource is read like an archived one: its pages inflated, without its header.</summary>
    public byte[] ReadFile(string path)
    {
        if (!_loose.TryGetValue(path, out string? file))
        {
            return _files.ReadFile(path);
        }

        byte[] bytes = File.ReadAllBytes(file);
        return IsResource(bytes) ? ResourceFile.Read(bytes).Content : bytes;
    }

    public ResourceHeader? GetResourceHeader(string path)
    {
        if (!_loose.TryGetValue(path, out string? file))
        {
            return _files.GetResourceHeader(path);
        }

        Span<byte> header = stackalloc byte[16];
        using (FileStream stream = File.OpenRead(file))
        {
            header = header[..stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false)];
        }

        return IsResource(header) ? ResourceFile.ReadHeader(header) : null;
    }

    public IEnumerable<string> EnumerateFiles(string extension)
    {
        if (!extension.StartsWith('.')) extension = "." + extension;
        return _files.EnumerateFiles(extension)
            .Concat(_loose.Keys.Where(p => p.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public IEnumerable<string> EnumerateArchives() => _files.EnumerateArchives();

    /// <summary>The archives belong to whoever opened them, and are not closed here.</summary>
    public void Dispose()
    {
    }

    // "RSC7", the magic of a resource file.
    private static bool IsResource(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 16 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == 0x37435352;
}
