using System.Buffers.Binary;
using System.IO.Compression;
using Microsoft.Win32.SafeHandles;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>Entrée d'une <see cref="ImgArchive"/>, sans la table globale des noms.</summary>
public readonly record struct ImgEntry(string Name, int Disk, long Offset, int Size, bool IsResource, uint ResourceType, uint ResourceFlags);

/// <summary>
/// Archive <c>.img</c> de GTA IV (version 3) : un en-tête de 20 octets, puis une entrée
/// de 16 octets par fichier (offset en blocs de 2048 octets, taille en blocs moins le
/// padding), suivie d'une table de noms null-terminés. L'en-tête et la table peuvent
/// être chiffrés avec la clé du jeu. Parsing pur, rien n'est lu hors de l'en-tête et
/// de la table.
/// </summary>
public static class ImgArchive
{
    /// <summary>Signature des archives version 3.</summary>
    public const uint Magic = 2840472146;

    /// <summary>"RSC\x05" : ressources compressées.</summary>
    public const uint ResourceMagic = 0x05435352;

    public const int BlockSize = 2048;
    public const int HeaderSize = 20;
    public const int ResourceHeaderSize = 12;
    private const int EntrySize = 0x10;

    private const ushort ResourceFlag = 0x2000;
    private const ushort PaddingMask = 0x7FF;

    /// <summary>
    /// Détecte une archive chiffrée avant <see cref="Read"/>. Un seul pread sur 4 octets.
    /// </summary>
    public static bool IsEncrypted(SafeFileHandle handle)
    {
        Span<byte> magic = stackalloc byte[sizeof(uint)];
        return RandomAccess.Read(handle, magic, 0) == magic.Length
            && BinaryPrimitives.ReadUInt32LittleEndian(magic) != Magic;
    }

    /// <summary>
    /// Table des entrées de <paramref name="handle"/>. Ne lit que l'en-tête et la table ;
    /// les noms sont directement utilisables tels quels (ASCII), sans passer par la table
    /// globale de l'<c>.rpf</c>.
    /// </summary>
    public static List<ImgEntry> Read(SafeFileHandle handle, int disk, Gta4Cipher? cipher)
    {
        long length = RandomAccess.GetLength(handle);
        var header = new byte[HeaderSize];
        ReadExactly(handle, header, 0);
        // A readable header must hold the magic in clear, so any other value is treated as
        // encrypted. It is then checked again after decryption.
        var encrypted = BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic;
        if (encrypted)
        {
            if (cipher is null)
            {
                throw new InvalidDataException("archive chiffrée, clé du jeu introuvable");
            }

            // Only the first 16 bytes go through the cipher here; they hold the magic, the
            // version, the entry count and the table size, which is all that is read from the
            // header.
            cipher.Decrypt(header.AsSpan(0, EntrySize));
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic
            || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) != 3)
        {
            throw new InvalidDataException("pas une archive .img de GTA IV (version 3)");
        }

        var entries = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
        var tableSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        // The product is taken in long so that a huge entry count cannot overflow. The table must
        // hold every 16-byte record and fit within the file after the header.
        if (entries < 0 || tableSize < entries * (long)EntrySize || (long)HeaderSize + tableSize > length)
        {
            throw new InvalidDataException("table des fichiers invalide");
        }

        // La table est chiffrée comme l'en-tête : un seul pread puis déchiffrement CPU.
        var table = new byte[tableSize];
        ReadExactly(handle, table, HeaderSize);
        if (encrypted)
        {
            cipher!.Decrypt(table);
        }

        var result = new List<ImgEntry>(entries);
        // Names follow the records in order, one null-terminated string per entry. After this
        // check, this product cannot exceed tableSize.
        var nameOffset = entries * EntrySize;
        for (var i = 0; i < entries; i++)
        {
            var record = table.AsSpan(i * EntrySize, EntrySize);
            // Once the names run past the end of the table, each remaining entry gets the name
            // "file" plus its index.
            var terminator = nameOffset < tableSize ? Array.IndexOf(table, (byte)0, nameOffset) : -1;
            if (terminator < 0)
            {
                // Nom non terminé : le reste de la table compte comme le nom.
                terminator = tableSize;
            }

            var name = nameOffset < tableSize
                ? System.Text.Encoding.ASCII.GetString(table, nameOffset, terminator - nameOffset)
                : "file" + i;
            // The name is consumed even when the entry is skipped below, so later names stay
            // aligned with their records.
            nameOffset = terminator + 1;

            var flags = BinaryPrimitives.ReadUInt32LittleEndian(record);
            var resourceType = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(4));
            var offset = (long)BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(8)) * BlockSize;
            var sizeField = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(12));
            var padding = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(14));
            // Bits 0–10 of the padding word are unused bytes in the last block. For example, 3
            // blocks with padding 0x100 give 6144 - 256 = 5888 bytes.
            var size = Math.Max(0, (int)sizeField * BlockSize - (padding & PaddingMask));
            // Entries that run past the end of the file, or that have an empty name, are dropped,
            // so the result can hold fewer than entries.
            if (offset + size > length || name.Length == 0)
            {
                continue;
            }

            // Bit 0x2000 of the padding word marks a resource. Type and flags are kept only for
            // resources and set to 0 otherwise.
            var isResource = (padding & ResourceFlag) != 0;
            result.Add(new ImgEntry(name, disk, offset, size, isResource, isResource ? resourceType : 0, isResource ? flags : 0));
        }

        return result;
    }

    /// <summary>
    /// Tailles inflatées d'une ressource : (system, graphics) en octets, depuis les
    /// champs de taille des deux pools, plafonnées chacune à <see cref="int.MaxValue"/>.
    /// </summary>
    public static (int System, int Graphics) ResourceSizes(uint flags) => (
        (int)Math.Min((long)(flags & 0x7FF) << (((int)(flags >> 11) & 0xF) + 8), int.MaxValue),
        (int)Math.Min((long)((flags >> 15) & 0x7FF) << (((int)(flags >> 26) & 0xF) + 8), int.MaxValue));

    /// <summary>
    /// Ressource complète (en-tête + flux zlib) -> octets inflatés. Prend tous les
    /// octets de la ressource (RSC5 + payload), pas les seuls octets utiles de l'entrée.
    /// </summary>
    public static byte[] InflateResource(ReadOnlySpan<byte> stored)
    {
        if (stored.Length < ResourceHeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(stored) != ResourceMagic)
        {
            throw new InvalidDataException("ressource invalide");
        }

        // Each pool size is its 11-bit count shifted by its 4-bit exponent plus 8. For example, a
        // count of 2 with exponent 0 gives 2 << 8 = 512 bytes.
        var (system, graphics) = ResourceSizes(BinaryPrimitives.ReadUInt32LittleEndian(stored.Slice(8)));
        using var payload = new MemoryStream(stored.Slice(ResourceHeaderSize).ToArray());
        using var inflater = new ZLibStream(payload, CompressionMode.Decompress);
        // The header sizes only set the initial capacity, capped at 32 MiB, so a forged header
        // cannot force a large allocation up front.
        using var output = new MemoryStream(Math.Clamp(system + graphics, 0, 32 * 1024 * 1024));
        inflater.CopyTo(output);

        // When the output exactly fills the buffer, it is returned without a copy.
        return output.Length == output.Capacity ? output.GetBuffer() : output.ToArray();
    }

    /// <summary>Lecture totale depuis <paramref name="offset"/>, sur les pread répétés nécessaires.</summary>
    internal static void ReadExactly(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        while (!buffer.IsEmpty)
        {
            var read = RandomAccess.Read(handle, buffer, offset);
            // A read of zero bytes before the buffer is full means the file is shorter than its
            // table claims.
            if (read <= 0)
            {
                throw new EndOfStreamException("archive tronquée");
            }

            buffer = buffer[read..];
            offset += read;
        }
    }
}
