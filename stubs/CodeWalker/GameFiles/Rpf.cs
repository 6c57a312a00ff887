// Stand-in for CodeWalker's game archive access (CodeWalker.GameFiles). Opening the game's
// archives needs the game's own files and keys, which are not here: the stand-in opens no
// archive, finds no file and says so. Compressing a resource body and putting the resource
// header in front of it are plain and do their real work.
using System.IO.Compression;

namespace CodeWalker.GameFiles;

static class StandIn
{
    public const string NoArchives = "CodeWalker stand-in: the game's archives cannot be read here, no archive was opened.";
    public const string NoResources = "CodeWalker stand-in: game resources cannot be read or built here.";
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

    /// <summary>Opens the archives of a game folder. The stand-in opens none and reports that through both callbacks.</summary>
    public void Init(string folder, bool gen9, Action<string> updateStatus, Action<string> errorLog, bool rootOnly = false, bool buildIndex = true)
    {
        AllRpfs = new List<RpfFile>();
        updateStatus?.Invoke(StandIn.NoArchives);
        errorLog?.Invoke(StandIn.NoArchives + " Folder: " + folder);
    }

    /// <summary>Uses archives that are already open.</summary>
    public void Init(List<RpfFile> rpfs, bool buildIndex = true)
    {
        AllRpfs = rpfs ?? new List<RpfFile>();
    }

    /// <summary>A file's bytes by its path inside the archives.</summary>
    public byte[] GetFileData(string path) => throw new FileNotFoundException(StandIn.NoArchives, path);

    /// <summary>A parsed game file by its path inside the archives.</summary>
    public T GetFile<T>(string path) where T : GameFile, new() => throw new FileNotFoundException(StandIn.NoArchives, path);
}

/// <summary>One archive.</summary>
public class RpfFile
{
    public string Name = "";
    public string Path = "";
    public List<RpfEntry>? AllEntries = new();

    /// <summary>The bytes of one entry; the stand-in has no archive data to give.</summary>
    public byte[]? ExtractFile(RpfFileEntry entry) => null;

    /// <summary>Parses an archive entry. The stand-in has no entry data, so there is nothing to parse.</summary>
    public static T? GetFile<T>(RpfEntry entry) where T : GameFile, new() => null;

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
