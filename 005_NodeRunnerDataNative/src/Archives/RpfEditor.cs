/*
 * Opens one unencrypted RPF7 archive in a FileStream, keeps its entry and name tables in memory,
 * and lets callers read or replace plain (non-resource) files by slash or backslash path. Find
 * walks from root entry 0, matching each path segment case-insensitively, and Read and Replace
 * decode the 16-byte entry it returns. Replace appends the new data block-aligned at the end of
 * the file, flushes, then rewrites only that entry in memory and on disk, leaving the old bytes in
 * place. The instance owns the stream until Dispose.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace NodeRunner.Data.Native.Archives;

/// <summary>
/// Lecture et édition d'archives RPF7 non chiffrées.
/// </summary>
public sealed class RpfEditor : IDisposable
{
    private const uint Magic = 0x52504637;         // "RPF7"
    private const uint OpenMarker = 0x4E45504F;    // "OPEN"
    private const uint AesMarker = 0x0FFFFFF9;
    private const uint NgMarker = 0x0FEFFFFF;
    private const uint DirectoryMarker = 0x7FFFFF00;
    private const int BlockSize = 512;
    /// <summary>
    /// Largest 23-bit block index; 0x7FFFFF × 512 bytes is just under 4 GiB of addressable offset.
    /// </summary>
    private const long MaxBlock = 0x7FFFFF;

    private readonly FileStream _file;
    private readonly byte[] _entries;
    private readonly byte[] _names;

    /// <summary>
    /// A read-only editor lets other processes write; a writable one lets them only read.
    /// </summary>
    public RpfEditor(string path, bool writable = true)
    {
        _file = new FileStream(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read, writable ? FileShare.Read : FileShare.ReadWrite);
        try
        {
            (int entryCount, int namesLength, uint encryption) = ReadHeader(_file, path);
            // The tables are never decrypted here, so encrypted archives are rejected outright.
            if (encryption is NgMarker or AesMarker)
                throw new InvalidDataException($"{Path.GetFileName(path)} : archive chiffrée, impossible de la modifier.");

            _entries = new byte[entryCount * 16];
            _names = new byte[namesLength];
            ReadAt(_file, 16, _entries);
            ReadAt(_file, 16 + _entries.Length, _names);
        }
        catch
        {
            // The object is never returned on failure, so the stream is closed here or it would
            // stay open.
            _file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads only the header; an invalid header throws exactly as the constructor would.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        using var file = File.OpenRead(path);
        uint encryption = ReadHeader(file, path).Encryption;
        return encryption is NgMarker or AesMarker;
    }

    /// <summary>
    /// Returns null when the path is absent and throws for resource entries.
    /// </summary>
    public byte[]? Read(string path)
    {
        if (Find(path) is not int index)
            return null;

        var entry = _entries.AsSpan(index * 16, 16);
        ulong raw = BinaryPrimitives.ReadUInt64LittleEndian(entry);
        if ((BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]) & 0x80000000) != 0)
            throw new InvalidDataException($"{path} : ressource, pas un fichier simple.");
        uint storedSize = (uint)((raw >> 16) & 0xFFFFFF);
        uint fileSize = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
        // The offset is taken from file start, since the editor works on a top-level archive.
        long offset = (long)((raw >>> 40) & 0x7FFFFF) * BlockSize;
        // A nonzero stored size is the compressed length; zero means the file is stored raw with
        // fileSize bytes.
        long length = storedSize != 0 ? storedSize : fileSize;
        if (length > Array.MaxLength || offset + length > _file.Length)
            throw new InvalidDataException($"{path} : entrée hors des limites de l'archive.");
        var data = new byte[length];
        ReadAt(_file, offset, data);

        if (storedSize != 0)
        {
            // Compressed entries are raw deflate with no zlib header.
            using var source = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
            // Initial capacity is capped at 64 MiB so a huge announced size does not allocate up
            // front.
            using var decompressed = new MemoryStream((int)Math.Min(fileSize, 64 * 1024 * 1024));
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Output longer than the announced size is rejected; shorter output is returned as
                // is.
                if (decompressed.Length + read > fileSize)
                    throw new InvalidDataException($"{path} : données décompressées plus grandes que la taille annoncée.");
                decompressed.Write(buffer, 0, read);
            }
            return decompressed.ToArray();
        }
        return data;
    }

    public void Replace(string path, ReadOnlySpan<byte> data)
    {
        if (Find(path) is not int index)
            throw new FileNotFoundException($"{path} absent de l'archive.");

        var entry = _entries.AsSpan(index * 16, 16);
        if ((BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]) & 0x80000000) != 0)
            throw new InvalidDataException($"{path} : ressource, pas un fichier simple.");

        long oldSize = _file.Length;
        // Rounds up to the next 512-byte boundary, e.g. a 1000-byte file gets new data at 1024.
        long offset = Align(oldSize);
        if (offset / BlockSize > MaxBlock)
            throw new InvalidDataException("Archive trop grande pour y ajouter un fichier.");

        _file.Position = offset;
        _file.Write(data);
        // Zero padding to the next boundary keeps the file length aligned for the following
        // append; an aligned end writes nothing.
        _file.Write(new byte[Align(offset + data.Length) - offset - data.Length]);

        // Flush obligatoire avant la mise à jour de l'entrée : sinon l'entrée neuve pourrait
        // pointer au-delà de la fin du fichier écrit sur disque.
        _file.Flush(true);

        // Only bits 0–15 (name offset) survive; stored size becomes 0 so the data reads back as
        // uncompressed.
        ulong extension = BinaryPrimitives.ReadUInt64LittleEndian(entry) & 0xFFFF;
        BinaryPrimitives.WriteUInt64LittleEndian(entry, extension | ((ulong)(offset / BlockSize) << 40));
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)data.Length);
        // Clears bytes 12–15, which Read in RpfArchive treats as the encryption flag for plain
        // files.
        BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], 0);
        // Entry i lives at 16 + i × 16 on disk, right after the header.
        _file.Position = 16 + index * 16;
        _file.Write(entry);
        // Second flush so the updated entry is on disk when Replace returns.
        _file.Flush(true);
    }

    /// <summary>
    /// Every segment but the last must match a directory, the last must match a file; "a/b.txt"
    /// becomes ["a", "b.txt"], and an empty path returns null.
    /// </summary>
    private int? Find(string path)
    {
        string[] parts = path.Replace('/', '\\').Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        int directory = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            var header = _entries.AsSpan(directory * 16, 16);
            int first = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            int count = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
            int? found = default;
            // The scan also stops at the end of the table, so a bad child range cannot index past
            // it.
            for (int j = first; j < first + count && j < _entries.Length / 16; j++)
            {
                var child = _entries.AsSpan(j * 16, 16);
                bool childIsDirectory = BinaryPrimitives.ReadUInt32LittleEndian(child[4..]) == DirectoryMarker;
                int nameOffset = childIsDirectory ? BinaryPrimitives.ReadInt32LittleEndian(child) : BinaryPrimitives.ReadUInt16LittleEndian(child) & 0xFFFF;
                if (childIsDirectory == (i < parts.Length - 1) && Name(nameOffset).Equals(parts[i], StringComparison.OrdinalIgnoreCase))
                {
                    found = j;
                    break;
                }
            }

            if (found is not int next)
                return null;
            if (i == parts.Length - 1)
                return next;
            directory = next;
        }
        return null;
    }

    /// <summary>
    /// Same lookup as RpfArchive.Name, over this archive's name table.
    /// </summary>
    private string Name(int offset)
    {
        if (offset < 0 || offset >= _names.Length)
            return "";
        int end = Array.IndexOf(_names, (byte)0, offset);
        return Encoding.ASCII.GetString(_names, offset, (end < 0 ? _names.Length : end) - offset);
    }

    public void Dispose()
        => _file.Dispose();

    /// <summary>
    /// Same logic as Name, over a caller-supplied table.
    /// </summary>
    private static string EntryName(byte[] names, int offset)
    {
        if (offset < 0 || offset >= names.Length)
            return "";
        int end = Array.IndexOf(names, (byte)0, offset);
        return Encoding.ASCII.GetString(names, offset, (end < 0 ? names.Length : end) - offset);
    }

    /// <summary>
    /// Checks length, magic and table bounds, then returns the raw marker word for callers to
    /// compare.
    /// </summary>
    private static (int EntryCount, int NamesLength, uint Encryption) ReadHeader(FileStream file, string path)
    {
        Span<byte> header = stackalloc byte[16];
        if (file.Length < 16)
            throw new InvalidDataException($"{Path.GetFileName(path)} n'est pas une archive RPF7.");
        ReadAt(file, 0, header);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
            throw new InvalidDataException($"{Path.GetFileName(path)} n'est pas une archive RPF7.");

        int entryCount = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        int namesLength = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        if (entryCount <= 0 || entryCount > 1_000_000 || namesLength < 0 || namesLength > 16_000_000)
            throw new InvalidDataException($"{Path.GetFileName(path)} : table des fichiers invalide.");
        return (entryCount, namesLength, BinaryPrimitives.ReadUInt32LittleEndian(header[12..]));
    }

    /// <summary>
    /// Seeks the shared stream before reading, so every caller's position is overwritten; a short
    /// read throws EndOfStreamException.
    /// </summary>
    private static void ReadAt(FileStream file, long offset, Span<byte> buffer)
    {
        file.Position = offset;
        file.ReadExactly(buffer);
    }

    private static long Align(long value)
        => (value + BlockSize - 1) / BlockSize * BlockSize;
}
