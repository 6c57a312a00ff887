// Stand-in for CodeWalker's game archive access (CodeWalker.GameFiles). The game's keys are not
// here: a game folder's archives are opened by the project's own NodeRunner.Data.Native
// (RpfFileSystem) with no keys, so the archives stored without encryption are read and an
// encrypted one is reported as an error. Compressing a resource body and putting the resource
// header in front of it are plain and do their real work.
using System.IO.Compression;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Native.Archives;

namespace CodeWalker.GameFiles;

static class StandIn
{
    public const string NoResources = "CodeWalker stand-in: game resources cannot be read or built here.";
}

/// <summary>No archive keys: only unencrypted archives open.</summary>
sealed class NoKeys : IArchiveKeySource
{
    public ArchiveKeys Load(GameInstallation installation, IProgress<string>? progress) => ArchiveKeys.None;
}

/// <summary>The game's archive keys. The stand-in finds none.</summary>
public static class GTA5Keys
{
    public static byte[]? PC_AES_KEY;

    /// <summary>Looks for the keys of the game in a folder. The stand-in has no key finder, so the key stays unset.</summary>
    public static void LoadFromPath(string folder, bool gen9, string? savedKey)
    {
        PC_AES_KEY = null;
    }
}

/// <summary>Every archive of a game folder.</summary>
public class RpfManager
{
    public List<RpfFile> AllRpfs { get; private set; } = new();

    /// <summary>
    /// Opens the archives of a game folder through NodeRunner.Data.Native with no keys; an archive
    /// that cannot be read (an encrypted one) goes to errorLog. Each file is listed in the
    /// innermost archive that holds it, its path split on the archive's backslash.
    /// </summary>
    public void Init(string folder, bool gen9, Action<string> updateStatus, Action<string> errorLog, bool rootOnly = false, bool buildIndex = true)
    {
        updateStatus?.Invoke("Opening the archives of " + folder + "...");
        var fs = new RpfFileSystem(new NoKeys());
        fs.Open(new GameInstallation(folder, gen9 ? GameEdition.Enhanced : GameEdition.Legacy, "CodeWalker stand-in"));
        foreach (var error in fs.Errors) errorLog?.Invoke(error);
        var rpfs = fs.EnumerateArchives().ToDictionary(a => Win(a), a => new RpfFile { Name = Name(Win(a)), Path = Win(a), Archives = fs }, StringComparer.OrdinalIgnoreCase);
        foreach (var key in fs.AllFiles)
        {
            var path = Win(key);
            RpfFile? rpf = null;
            // The longest leading part of the path that is an archive's.
            for (int at = path.LastIndexOf('\\'); at > 0 && !rpfs.TryGetValue(path[..at], out rpf); at = path.LastIndexOf('\\', at - 1)) { }
            if (rpf == null) continue;
            RpfFileEntry e = fs.GetResourceHeader(key) is { } h
                ? new RpfResourceFileEntry { SystemFlags = h.SystemFlags, GraphicsFlags = h.GraphicsFlags, Version = h.Version }
                : new RpfBinaryFileEntry();
            (e.File, e.Key, e.Path, e.Name, e.NameLower, e.FileSize) = (rpf, key, path, Name(path), Name(path).ToLowerInvariant(), (uint)fs.GetInfo(key)!.Value.StoredSize);
            rpf.AllEntries!.Add(e);
        }
        AllRpfs = rpfs.Values.ToList();
        updateStatus?.Invoke(AllRpfs.Count + " archive(s) opened.");
    }

    /// <summary>Uses archives that are already open.</summary>
    public void Init(List<RpfFile> rpfs, bool buildIndex = true)
    {
        AllRpfs = rpfs ?? new List<RpfFile>();
    }

    static string Win(string path) => path.Replace('/', '\\');
    static string Name(string path) => path[(path.LastIndexOf('\\') + 1)..];

    RpfFileEntry Find(string path) => AllRpfs.SelectMany(r => r.AllEntries ?? []).OfType<RpfFileEntry>()
        .FirstOrDefault(e => string.Equals(e.Path, Win(path), StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException("Not in the game's archives: " + path, path);

    /// <summary>A file's bytes by its path inside the archives, as <see cref="RpfFile.ExtractFile"/> gives them.</summary>
    public byte[] GetFileData(string path) { var e = Find(path); return e.File.ExtractFile(e)!; }

    /// <summary>A parsed game file by its path inside the archives.</summary>
    public T GetFile<T>(string path) where T : GameFile, new() => RpfFile.GetFile<T>(Find(path))!;
}

/// <summary>One archive.</summary>
public class RpfFile
{
    public string Name = "";
    public string Path = "";
    public List<RpfEntry>? AllEntries = new();
    internal RpfFileSystem? Archives;

    /// <summary>The bytes of one entry: a resource's body decompressed, without its header.</summary>
    public byte[]? ExtractFile(RpfFileEntry entry) => Archives?.ReadFile(entry.Key);

    /// <summary>Parses an archive entry; null when it has no data.</summary>
    public static T? GetFile<T>(RpfEntry entry) where T : GameFile, new()
    {
        if (entry is not RpfFileEntry f || f.File.ExtractFile(f) is not { } data) return null;
        var file = new T();
        file.Load(data, f);
        return file;
    }

    /// <summary>Parses a resource file held in memory into a game file; what cannot be read is said on the file.</summary>
    public static void LoadResourceFile<T>(T file, byte[] data, uint version) where T : GameFile
    {
        try { file.Load(data); }
        catch (Exception e) { file.Loaded = false; file.LoadException = e.Message; }
    }
}

/// <summary>One entry of an archive.</summary>
public abstract class RpfEntry
{
    public RpfFile File = null!;
    public string Name = "";
    public string NameLower = "";
    public string Path = "";
}

public class RpfFileEntry : RpfEntry
{
    public uint FileSize;
    /// <summary>The entry's path in NodeRunner.Data.Native's file system.</summary>
    internal string Key = "";
    public long GetFileSize() => FileSize;
}

/// <summary>A compressed resource entry: what its header says about its memory pages.</summary>
public class RpfResourceFileEntry : RpfFileEntry
{
    public uint SystemFlags;
    public uint GraphicsFlags;
    public int Version;
}

public class RpfBinaryFileEntry : RpfFileEntry { }

/// <summary>The resource header and compression of a resource file.</summary>
public static class ResourceBuilder
{
    /// <summary>Raw deflate of a resource body.</summary>
    public static byte[] Compress(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>Inflates a raw deflate body.</summary>
    public static byte[] Decompress(byte[] data)
    {
        using var src = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Puts the RSC7 header (magic, version, page flags) in front of a compressed body.</summary>
    public static byte[] AddResourceHeader(RpfResourceFileEntry entry, byte[] data)
    {
        var res = new byte[16 + data.Length];
        BitConverter.GetBytes(0x37435352u).CopyTo(res, 0);   // "RSC7"
        BitConverter.GetBytes(entry.Version).CopyTo(res, 4);
        BitConverter.GetBytes(entry.SystemFlags).CopyTo(res, 8);
        BitConverter.GetBytes(entry.GraphicsFlags).CopyTo(res, 12);
        Buffer.BlockCopy(data, 0, res, 16, data.Length);
        return res;
    }
}
