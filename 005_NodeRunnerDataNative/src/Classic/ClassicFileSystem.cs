/*
 * Builds a case-insensitive index of virtual files from the .img archives found under a game
 * folder's models, anim and data subfolders, and reads their bytes on demand. Open first clears
 * any previous state, then opens each archive with a read handle that stays open until Dispose. It
 * asks ClassicImgArchive for the archive's directory: from the archive header when the file starts
 * with the VER2 signature, otherwise from a .dir file beside it. Each entry keeps the index of its
 * handle, a byte offset and a size, which ReadFile later uses for positional reads. Paths missing
 * from the index fall back to loose files under the game folder.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;
using NodeRunner.Data.Installation;

namespace NodeRunner.Data.Native.Classic;

/// <summary>
/// Fichiers virtuels des jeux classiques, lus dans leurs archives .img.
/// </summary>
public sealed class ClassicFileSystem : IDisposable
{
    // dossiers du jeu parcourus à la recherche des archives .img
    private static readonly string[] GameFolders = ["models", "anim", "data"];

    // un seul descripteur par archive, partagé entre toutes les lectures
    private readonly List<SafeFileHandle> _disks = [];
    /// <summary>
    /// Keys are the archive's relative path, a directory separator and the entry name; a later
    /// entry with the same key replaces the earlier one and is counted in Duplicates.
    /// </summary>
    private readonly Dictionary<string, ClassicImgEntry> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _archives = [];
    private readonly List<string> _errors = [];

    public string? Folder { get; private set; }

    public ClassicGame Game { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public IReadOnlyCollection<string> AllFiles => _files.Keys;

    public int Duplicates { get; private set; }

    public void Open(string folder, ClassicGame game, IProgress<string>? progress = null)
    {
        // Clears handles, entries and errors from an earlier call; Folder stays null until every
        // archive has been scanned.
        Dispose();

        var root = Path.GetFullPath(folder);
        // Sorting by relative path, ignoring case, fixes the disk indices and decides which entry
        // wins when keys collide.
        var archives = GameFolders
            .Select(sub => Path.Combine(root, sub))
            .Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.img", SearchOption.AllDirectories))
            .Select(path => Path.GetRelativePath(root, path))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (var i = 0; i < archives.Count; i++)
        {
            progress?.Report($"Lecture des archives ({i + 1} / {archives.Count}) : {archives[i]}");
            SafeFileHandle? handle = null;
            try
            {
                handle = File.OpenHandle(Path.Combine(root, archives[i]), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess);
                // The index the handle will have once added to _disks; a failing archive is never
                // added, so the indices stay contiguous.
                var disk = _disks.Count;
                List<ClassicImgEntry> entries;
                if (ClassicImgArchive.IsVersion2(handle))
                {
                    entries = ClassicImgArchive.Read(handle, disk);
                }
                else
                {
                    // VER1 : un fichier .dir à côté de l'.img, sans en-tête
                    var directoryPath = Path.ChangeExtension(Path.Combine(root, archives[i]), ".dir");
                    if (!File.Exists(directoryPath))
                    {
                        // Caught below, so a missing .dir only records an error and the scan moves
                        // on to the next archive.
                        throw new InvalidDataException("fichier .dir introuvable à côté de l'archive");
                    }

                    entries = ClassicImgArchive.Read(handle, File.ReadAllBytes(directoryPath), disk);
                }

                _disks.Add(handle);
                // From here _disks owns the handle; clearing the local keeps the finally block
                // from closing it, while a handle from a failed archive is closed there.
                handle = null;
                _archives.Add(archives[i]);
                foreach (var entry in entries)
                {
                    var key = $"{archives[i]}{Path.DirectorySeparatorChar}{entry.Name}";
                    if (_files.ContainsKey(key))
                    {
                        Duplicates++;
                    }

                    _files[key] = entry;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // EndOfStreamException from a truncated archive derives from IOException and lands
                // here too; other exception types escape Open.
                _errors.Add($"{archives[i]} : {ex.Message}");
            }
            finally
            {
                handle?.Dispose();
            }
        }

        Folder = root;
        Game = game;
    }

    public IEnumerable<string> EnumerateArchives() => [.._archives];

    public IEnumerable<string> EnumerateFiles(string extension)
    {
        if (!extension.StartsWith('.'))
        {
            // Accepts both "dff" and ".dff".
            extension = "." + extension;
        }

        // ToList copies the keys, so a later Open or Dispose does not alter a result that is still
        // being enumerated.
        return _files.Keys.Where(p => p.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public bool FileExists(string path) => _files.ContainsKey(path) || LoosePath(path) is not null;

    /// <summary>
    /// Only archive entries have a size here; loose files give null even though FileExists and
    /// ReadFile accept them.
    /// </summary>
    public long? GetSize(string path) =>
        _files.TryGetValue(path, out var entry) ? entry.Size : null;

    public byte[]? ReadFile(string path)
    {
        if (!_files.TryGetValue(path, out var entry))
        {
            // fichier hors archive, posé dans le dossier du jeu
            var loose = LoosePath(path);
            return loose is null ? null : File.ReadAllBytes(loose);
        }

        // Entry sizes never exceed int.MaxValue, because ClassicImgArchive.Add drops larger
        // entries.
        var buffer = new byte[entry.Size];
        // RandomAccess sur le handle partagé : sûr face aux lectures
        // concurrentes, l'offset est passé à chaque appel
        ClassicImgArchive.ReadExactly(_disks[entry.Disk], buffer, entry.Offset);
        return buffer;
    }

    // le chemin doit rester sous le dossier du jeu, sans tenir compte de la casse
    private string? LoosePath(string path)
    {
        if (Folder is null || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // GetFullPath resolves ".." segments, so a path such as "../x" lands outside Folder
            // and fails the prefix test; a rooted path replaces Folder in Combine and is tested
            // the same way.
            var candidate = Path.GetFullPath(Path.Combine(Folder, path));
            // The trailing separator keeps a sibling folder such as "game2" from matching a root
            // named "game".
            var prefix = Path.EndsInDirectorySeparator(Folder) ? Folder : $"{Folder}{Path.DirectorySeparatorChar}";
            return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate)
                ? candidate
                : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var disk in _disks)
        {
            disk.Dispose();
        }
        _disks.Clear();
        _files.Clear();
        _archives.Clear();
        _errors.Clear();
        Duplicates = 0;
        Folder = null;
    }
}

/// <summary>Entrée du répertoire d'une archive d'un jeu classique.</summary>
public readonly record struct ClassicImgEntry(string Name, int Disk, long Offset, int Size);

/// <summary>
/// Archives .img des jeux classiques : VER2, avec le répertoire en tête de
/// l'archive, ou VER1, avec le répertoire dans un fichier .dir séparé.
/// </summary>
public static class ClassicImgArchive
{
    /// <summary>
    /// Directory offsets and sizes are counted in 2048-byte blocks.
    /// </summary>
    public const int BlockSize = 2048;
    public const uint Version2Magic = 0x32524556; // "VER2"

    private const int EntrySize = 32;
    private const int NameSize = 24;
    /// <summary>
    /// Caps the directory at 1,048,576 entries, so count times 32 bytes stays within an int.
    /// </summary>
    private const int MaxEntries = 1 << 20;

    public static bool IsVersion2(SafeFileHandle handle)
    {
        Span<byte> sign = stackalloc byte[4];
        // A file shorter than four bytes is not treated as VER2 and goes to the VER1 path.
        return RandomAccess.Read(handle, sign, 0) == 4
            && BinaryPrimitives.ReadUInt32LittleEndian(sign) == Version2Magic;
    }

    public static List<ClassicImgEntry> Read(SafeFileHandle handle, int disk)
    {
        var length = RandomAccess.GetLength(handle);
        var header = new byte[8];
        ReadExactly(handle, header, 0);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Version2Magic)
        {
            throw new InvalidDataException("pas une archive .img de San Andreas (VER2)");
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // The product is computed in long so a large count cannot overflow; for example 1000
        // entries require at least 8 + 32000 bytes in the archive.
        if (count < 0 || count > MaxEntries || 8L + count * (long)EntrySize > length)
        {
            throw new InvalidDataException("table des fichiers invalide");
        }

        var directory = new byte[count * EntrySize];
        ReadExactly(handle, directory, 8);

        var entries = new List<ClassicImgEntry>(count);
        for (var i = 0; i < count; i++)
        {
            var entry = directory.AsSpan(i * EntrySize, EntrySize);
            // Each 32-byte entry holds a uint32 offset in blocks, two uint16 sizes in blocks and a
            // 24-byte name.
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry) * (long)BlockSize;
            var archiveSize = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(4));
            var streamingSize = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(6));
            // The streaming size is used when it is non-zero, otherwise the archive size.
            Add(entries, Name(entry.Slice(8)), disk, offset, streamingSize != 0 ? streamingSize : archiveSize, length);
        }

        return entries;
    }

    // VER1 : répertoire lu dans le fichier .dir, taille en blocs sur uint32
    public static List<ClassicImgEntry> Read(SafeFileHandle handle, ReadOnlySpan<byte> directory, int disk)
    {
        if (directory.Length % EntrySize != 0 || directory.Length / EntrySize > MaxEntries)
        {
            throw new InvalidDataException("fichier .dir invalide");
        }

        var length = RandomAccess.GetLength(handle);
        var count = directory.Length / EntrySize;
        var entries = new List<ClassicImgEntry>(count);
        for (var i = 0; i < count; i++)
        {
            var entry = directory.Slice(i * EntrySize, EntrySize);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry) * (long)BlockSize;
            // In VER1 the size is a single uint32 block count at byte 4.
            var blocks = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(4));
            Add(entries, Name(entry.Slice(8)), disk, offset, blocks, length);
        }

        return entries;
    }

    private static void Add(List<ClassicImgEntry> entries, string name, int disk, long offset, long blocks, long length)
    {
        var size = blocks * (long)BlockSize;
        if (offset + size > length)
        {
            // Clamps an entry that runs past the end of the file: offset 4096 with 3 blocks in an
            // 8192-byte archive gives 6144, cut to 4096. An offset beyond the end gives a negative
            // size, which is then dropped.
            size = length - offset;
        }

        // Entries with an empty name, no bytes left in the file or a size above int.MaxValue are
        // skipped without an error.
        if (name.Length == 0 || size <= 0 || size > int.MaxValue)
        {
            return;
        }

        entries.Add(new ClassicImgEntry(name, disk, offset, (int)size));
    }

    private static string Name(ReadOnlySpan<byte> field)
    {
        field = field[..NameSize];
        // The name ends at the first zero byte, or spans all 24 bytes when there is none.
        var end = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? field : field[..end]).Trim();
    }

    // le noyau peut rendre moins que demandé, même sur un fichier local
    internal static void ReadExactly(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        while (!buffer.IsEmpty)
        {
            var read = RandomAccess.Read(handle, buffer, offset);
            if (read <= 0)
            {
                // A zero-byte read means the file ended before the buffer was filled.
                throw new EndOfStreamException("archive tronquée");
            }

            buffer = buffer[read..];
            offset += read;
        }
    }
}
