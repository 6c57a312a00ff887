using System.Buffers.Binary;

namespace NodeRunner.Data.FileSystem;

/// <summary>
/// Resource files that cannot be read because they are encrypted (FiveM Asset Escrow): they carry
/// a resource extension but not the resource magic (RSC7).
/// </summary>
public static class ProtectedFile
{
    /// <summary>"RSC7", the magic of a resource file.</summary>
    public const uint ResourceMagic = 0x37435352;

    /// <summary>The extensions whose files are resources.</summary>
    public static readonly string[] ResourceExtensions =
        [".ymap", ".ytyp", ".ybn", ".ydr", ".ydd", ".yft", ".ytd", ".ynd", ".ynv", ".ycd"];

    /// <summary>Whether the file is a resource by its name whose bytes are not one.</summary>
    public static bool IsProtected(string path)
    {
        if (!ResourceExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || !File.Exists(path))
            return false;
        Span<byte> head = stackalloc byte[4];
        using var stream = File.OpenRead(path);
        return stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) < 4
            || BinaryPrimitives.ReadUInt32LittleEndian(head) != ResourceMagic;
    }

    /// <summary>Whether a read failed because the file is not a resource (RSC7) at all.</summary>
    public static bool IsError(InvalidDataException error) => error.Message.Contains("RSC7", StringComparison.Ordinal);
}
