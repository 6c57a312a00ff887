/*
 * Indexes every .rpf archive under a game installation folder, except those under the top-level
 * mods folder, into one case-insensitive path table, then serves file reads from it by decrypting
 * and inflating bytes on demand. Open loads the keys and opens all handles one after another, so
 * each archive's disk index is fixed. It then parses archives in parallel into separate results
 * and merges them in sorted path order, so a later archive's entry replaces an earlier one with
 * the same path. Dispose closes handles and clears all state, and Open calls it first so a reopen
 * starts empty.
 */
using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Archives;

public sealed class RpfFileSystem(IArchiveKeySource keySource) : IGameFileSystem
{

    private readonly IArchiveKeySource _keySource = keySource;
    private ArchiveKeys? _keys;
    /// <summary>
    /// The position in this list is the Disk number stored in each RpfEntry; it is only appended to
    /// in Open's sequential loop, so the parallel workers just read it.
    /// </summary>
    private readonly List<SafeFileHandle> _disks = new();
    private readonly Dictionary<string, RpfEntry> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _archives = new();
    private readonly List<string> _errors = new();

    public GameInstallation? Installation { get; private set; }
    public IReadOnlyList<string> Errors => _errors;

    public byte[]? AudioKey => _keys?.AudioKey;

    /// <summary>
    /// Lit toutes les cles d'un coup (on en aura besoin pour des fichiers varies) puis toutes les
    /// archives. Celles-ci sont independantes entre elles, d'ou le traitement parallele.
    /// Les .rpf sous le dossier mods sont ignores.
    /// </summary>
    public void Open(GameInstallation installation, IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(installation);
        Dispose();

        progress?.Report("Lecture des clés du jeu...");
        var keys = _keySource.Load(installation, progress);

        var root = Path.GetFullPath(installation.FolderPath);
        // Only relative paths beginning with "mods" plus a separator are dropped, so a nested
        // folder such as x/mods is still read; the sort fixes the merge order.
        var paths = Directory.EnumerateFiles(root, "*.rpf", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(root, p))
            .Where(p => !p.StartsWith("mods" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // handles ouverts des le depart, l'index des disques en depend : on les range dans leur
        // ordre final pour n'avoir plus a y toucher ensuite depuis plusieurs threads
        var opened = new (string Path, int Disk, string? Error)[paths.Count];
        // A handle that fails to open gets disk -1 and an error, and adds nothing to _disks, so
        // later archives keep the index recorded for them.
        for (var i = 0; i < paths.Count; i++)
             try
              {
                  _disks.Add(File.OpenHandle(Path.Combine(root, paths[i]),
                      FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                      FileOptions.RandomAccess));
                  opened[i] = (paths[i], _disks.Count - 1, null);
              }
              catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
              {
                  opened[i] = (paths[i], -1, $"{paths[i]} : {ex.Message}");
              }

        var read = new (Dictionary<string, RpfEntry> Files, List<string> Archives, string? Error)[paths.Count];
        var done = 0;
        // Uses half the processor count, limited to 1 to 4: 16 cores give 4 workers and 2 cores
        // give 1.
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4) };
        Parallel.For(0, paths.Count, options, i =>
        {
            var (path, disk, error) = opened[i];
            var files = new Dictionary<string, RpfEntry>(StringComparer.OrdinalIgnoreCase);
            var archives = new List<string>();

            if (error is null)
                try
                {
                    var handle = _disks[disk];
                    var length = RandomAccess.GetLength(handle);
                    // Each worker fills its own dictionary and list, so no locking is needed while
                    // reading archives.
                    RpfArchive.Read(handle, disk, 0, Path.GetFileName(path),
                        (uint)length, path, keys, files, archives);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    error = $"{path} : {ex.Message}";
                }

            read[i] = (files, archives, error);
            // The counter is shared between workers, so reports may arrive out of path order, but
            // the count keeps rising.
            var count = Interlocked.Increment(ref done);
            progress?.Report($"Lecture des archives ({count} / {paths.Count}) : {path}");
        });

        // An archive that failed contributes only its error, even if it had already parsed some
        // entries.
        foreach (var (files, archives, error) in read)
        {
            if (error is not null) { _errors.Add(error); continue; }
            foreach (var (name, entry) in files) _files[name] = entry;
            _archives.AddRange(archives);
        }
        // Keys are stored only after the merge, so ReadFile throws until Open completes.
        _keys = keys;
        Installation = installation;
    }

    public bool FileExists(string path) => _files.ContainsKey(path);

    public byte[]? ReadFile(string path)
    {
        // An unknown path returns null before the key check, even when Open was never called.
        if (!_files.TryGetValue(path, out var entry))
            return null;
        var keys = _keys ?? throw new InvalidOperationException("Call Open() before reading game files.");
        var handle = _disks[entry.Disk];

        if (!entry.IsResource)
        {
            // une entree sans taille compressee n'est pas compressee
            var hasStoredSize = entry.StoredSize != 0;
            // With StoredSize 0 and Size 100, it reads 100 raw bytes; with StoredSize 60 and Size
            // 100, it reads 60 bytes, decrypts them and inflates them to 100.
            var data = new byte[(int)(hasStoredSize ? entry.StoredSize : entry.Size)];
            RpfArchive.ReadExactly(handle, data, entry.Offset);
            ArchiveCipher.Decrypt(entry.Encryption, keys, data, entry.Name, entry.Size);
            return hasStoredSize ? Inflate(data, (int)entry.Size) : data;
        }

        // A resource's first 16 bytes are a header that is skipped; an entry shorter than that
        // yields an empty array.
        if (entry.StoredSize < 16) return Array.Empty<byte>();
        var packed = new byte[(int)entry.StoredSize - 16];
        RpfArchive.ReadExactly(handle, packed, entry.Offset + 16);
        // le chiffrement ne couvre pas le petit en-tete de 16 octets
        ArchiveCipher.Decrypt(entry.Encryption, keys, packed, entry.Name, entry.StoredSize);

        try
        {
            // The expected length is the sum of the system and graphics page sizes;
            // InvalidDataException makes the decrypted bytes come back unchanged.
            return Inflate(packed, ResourcePages.Size(entry.SystemFlags) + ResourcePages.Size(entry.GraphicsFlags));
        }
        catch (InvalidDataException)
        {
            return packed; // ressources non compressees
        }
    }

    public ResourceHeader? GetResourceHeader(string path)
        => _files.TryGetValue(path, out var entry) && entry.IsResource
            ? new(ResourcePages.Version(entry.SystemFlags, entry.GraphicsFlags),
                entry.SystemFlags, entry.GraphicsFlags)
            : null;

    public IEnumerable<string> EnumerateFiles(string extension)
    {
        // "ydr" and ".ydr" match the same files; the list is a copy, so later changes to the table
        // do not affect it.
        if (!extension.StartsWith('.')) extension = "." + extension;
        return _files.Keys.Where(p => p.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public IEnumerable<string> EnumerateArchives() => _archives.ToList();

    /// <summary>Chemins de tous les fichiers connus.</summary>
    public IReadOnlyCollection<string> AllFiles => _files.Keys;

    /// <summary>
    /// For a resource, Size comes from the page flags; for a plain file, the stored size falls back
    /// to Size when the entry is not compressed.
    /// </summary>
    public ArchiveFileInfo? GetInfo(string path)
        => _files.TryGetValue(path, out var entry)
            ? entry.IsResource
                ? new(entry.StoredSize,
                    (long)ResourcePages.Size(entry.SystemFlags) + ResourcePages.Size(entry.GraphicsFlags),
                    true, ResourcePages.Version(entry.SystemFlags, entry.GraphicsFlags),
                    entry.Encryption != ArchiveEncryption.None)
                : new(entry.StoredSize == 0 ? entry.Size : entry.StoredSize, entry.Size, false, 0,
                    entry.Encryption != ArchiveEncryption.None)
            : null;

    public void Dispose()
    {
        foreach (var disk in _disks)
            disk.Dispose();
        _disks.Clear();
        _files.Clear();
        _archives.Clear();
        _errors.Clear();
        _keys = null;
        Installation = null;
    }

    private static byte[] Inflate(byte[] data, int expectedLength)
        => NodeRunner.Data.Native.Resources.ResourceFile.Inflate(data, expectedLength);
}

public readonly record struct ArchiveFileInfo(long StoredSize, long Size, bool IsResource,
    int ResourceVersion, bool IsEncrypted);

internal static class ResourcePages
{
    /// <summary>
    /// Packs the top four bits of each flag word: system 0x5… and graphics 0x2… give 0x52, which is
    /// 82.
    /// </summary>
    public static int Version(uint systemFlags, uint graphicsFlags)
        => (int)(systemFlags >> 28 & 0xF) << 4 | (int)(graphicsFlags >> 28 & 0xF);

    /// <summary>
    /// Starts from a base of 0x200 shifted left by the low four bits, then multiplies it by bit
    /// fields weighted 256, 128, 64, 32, 16, 8, 4, 2 and 1. For flags 0x11, the base is 1024 and
    /// bit 4 adds 256, giving 262144. The result is capped at int.MaxValue.
    /// </summary>
    public static int Size(uint flags)
    {
        var baseSize = 0x200L << (int)(flags & 0xF);
        var mult = (flags >> 4 & 1) * 256u + (flags >> 5 & 3) * 128u + (flags >> 7 & 0xF) * 64u
            + (flags >> 11 & 0x3F) * 32u + (flags >> 17 & 0x7F) * 16u + (flags >> 24 & 1) * 8u
            + (flags >> 25 & 1) * 4u + (flags >> 26 & 1) * 2u + (flags >> 27 & 1);
        return (int)Math.Min(baseSize * mult, int.MaxValue);
    }
}
