using System.Buffers.Binary;
using System.Text;

namespace NodeRunner.Data.Native.Archives;

/// <summary>
/// Écriture d'une archive RPF7 non chiffrée, avec ses dossiers.
/// </summary>
public sealed class RpfWriter
{
    /// <summary>
    /// In-memory tree of the archive; children are keyed by exact lowercase name, and sorting
    /// happens only when the archive is written.
    /// </summary>
    private sealed class Directory(string name)
    {
        public string Name { get; } = name;
        public Dictionary<string, Directory> Directories { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Func<Stream>> Files { get; } = new(StringComparer.Ordinal);
    }

    private readonly Directory _root = new("");

    public int FileCount { get; private set; }

    /// <summary>Ajoute un fichier. Chemins en minuscules, <c>\</c> ou <c>/</c> comme séparateur.</summary>
    public void Add(string path, byte[] data) => Add(path, () => new MemoryStream(data, writable: false));

    /// <summary>
    /// Ajoute un fichier depuis le disque. Le fichier est ouvert au moment de <see cref="Write(Stream)"/>,
    /// à la demande, pour ne le garder en mémoire que le temps d'être écrit.
    /// </summary>
    public void AddFile(string path, string sourceFile) => Add(path, () => File.OpenRead(sourceFile));

    /// <summary>
    /// Ajoute un fichier depuis la source qu'on veut. Chemins en minuscules, <c>\</c> ou <c>/</c>
    /// comme séparateur.
    /// </summary>
    public void Add(string path, Func<Stream> open)
    {
        // Both separators become one and the name is lowercased, so "A/b" and "a\\b" reach the
        // same entry.
        var parts = path.Replace('/', '\\').Trim('\\').ToLowerInvariant()
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) throw new ArgumentException("Chemin vide.", nameof(path));
        foreach (var part in parts)
        {
            // Only printable ASCII is accepted, because names are written with the ASCII encoding;
            // "." and ".." are refused.
            if (part is not ("." or ".." ) && part.All(c => c >= 0x20 && c <= 0x7E)) continue;
            throw new ArgumentException("Nom invalide dans une archive : " + path, nameof(path));
        }
        var folder = _root;
        foreach (var part in parts[..^1])
        {
            // A name cannot be both a file and a folder at the same level.
            if (folder.Files.ContainsKey(part)) throw new ArgumentException(path + " : " + part + " est déjà un fichier.", nameof(path));
            if (!folder.Directories.TryGetValue(part, out var sub)) folder.Directories[part] = sub = new Directory(part);
            folder = sub;
        }
        var name = parts[^1];
        if (folder.Directories.ContainsKey(name)) throw new ArgumentException(path + " : c'est déjà un dossier.", nameof(path));
        // Adding the same path again replaces its source without counting it twice.
        if (!folder.Files.ContainsKey(name)) FileCount++;
        folder.Files[name] = open;
    }

    public byte[] ToArray()
    {
        using var memory = new MemoryStream();
        Write(memory);
        return memory.ToArray();
    }

    public void Write(string file)
    {
        using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
        Write(output);
    }

    /// <summary>
    /// One row of the entry table; Folder and Open are mutually exclusive, and a null Folder marks
    /// a file.
    /// </summary>
    private sealed record Entry(Directory? Folder, Func<Stream>? Open, int NameOffset)
    {
        /// <summary>Nom du fichier dans son dossier, pour les messages d'erreur.</summary>
        public string Name { get; init; } = "";
        /// <summary>Premier enfant dans la table, pour les dossiers.</summary>
        public int First { get; init; }
        public int Count { get; init; }
    }

    public void Write(Stream output)
    {
        var staging = new List<Entry>();
        var names = new MemoryStream();
        int NameOffset(string name)
        {
            var offset = (int)names.Length;
            names.Write(Encoding.ASCII.GetBytes(name));
            names.WriteByte(0);
            return offset;
        }

        // L'entrée racine est la première de la table et de la file de parcours.
        staging.Add(new Entry(_root, null, NameOffset("")));
        // Breadth-first walk: the children of a folder are appended together, so First and Count
        // describe a contiguous range of rows.
        for (var index = 0; index < staging.Count; index++)
        {
            var folder = staging[index].Folder;
            if (folder is null) continue;
            // Folders and files are sorted together by ordinal order, so each folder's range stays
            // ordered by name.
            var children = folder.Directories.Keys.Concat(folder.Files.Keys).Order(StringComparer.Ordinal).ToList();
            staging[index] = staging[index] with { First = staging.Count, Count = children.Count };
            foreach (var name in children)
            {
                if (folder.Directories.TryGetValue(name, out var sub)) staging.Add(new Entry(sub, null, NameOffset(name)) { Name = name });
                else staging.Add(new Entry(null, folder.Files[name], NameOffset(name)) { Name = name });
            }
        }
        while (names.Length % 16 != 0) names.WriteByte(0);
        // Name offsets are stored in 16 bits in file entries, so the name table cannot go beyond
        // 64 KiB.
        if (names.Length > 0x10000) throw new InvalidDataException("Trop de noms de fichiers pour une seule archive.");

        // Les entrées sont écrites d'un bloc à la fin, mais leur place est réservée devant.
        var headerSize = 16 + staging.Count * 16 + (int)names.Length;
        var header = new byte[headerSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), staging.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), (int)names.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), OpenMarker);
        names.ToArray().CopyTo(header, 16 + staging.Count * 16);
        // The header is known only after every file has been written, so zeros hold its place; the
        // output must therefore support seeking.
        output.Write(new byte[Align(headerSize)]); // place réservée pour l'en-tête
        var cursor = Align(headerSize);
        var buffer = new byte[1024 * 1024];

        for (var index = 0; index < staging.Count; index++)
        {
            var entry = staging[index];
            var field = header.AsSpan(16 + index * 16, 16);
            if (entry.Folder is not null)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(field, (uint)entry.NameOffset);
                BinaryPrimitives.WriteUInt32LittleEndian(field[4..], DirectoryMarker);
                BinaryPrimitives.WriteInt32LittleEndian(field[8..], entry.First);
                BinaryPrimitives.WriteInt32LittleEndian(field[12..], entry.Count);
            }
            else
            {
                var start = cursor;
                // The source is opened here and closed at the end of the iteration, so only one
                // file is open at a time.
                using var source = entry.Open!();
                cursor += WriteFile(source, output, field, entry, start, buffer);
            }
            // Aligné sur un bloc de 512 octets avant le fichier suivant.
            var padding = Align(cursor) - cursor;
            output.Write(new byte[padding]);
            cursor += padding;
            // Offsets are counted in 512-byte blocks and the cursor must stay below 4 GiB.
            if (cursor > MaxArchiveSize) throw new InvalidDataException("Archive trop grande (4 Go au plus).");
        }
        // The header is written last, and the position is then restored to the end of the data.
        output.Position = 0;
        output.Write(header);
        output.Position = cursor;
    }

    /// <summary>RPF7</summary>
    private const uint Magic = 0x52504637;
    /// <summary>OPEN</summary>
    private const uint OpenMarker = 0x4E45504F;
    /// <summary>
    /// The offset field of a directory entry carries this value.
    /// </summary>
    private const uint DirectoryMarker = 0x7FFFFF00;
    /// <summary>Mot de tête d'une ressource .rsc (RSC7).</summary>
    private const uint ResourceMagic = 0x37435352;
    private const int BlockSize = 512;
    /// <summary>Plus grande taille que l'entrée d'une ressource peut porter (24 bits).</summary>
    private const uint MaxStoredSize = 0x00FFFFFF;
    /// <summary>
    /// The largest multiple of 512 that fits in 32 bits.
    /// </summary>
    private const long MaxArchiveSize = 0xFFFFFE00;

    /// <summary>
    /// Écrit un fichier, remplit son entrée et rend la taille écrite. Une ressource .rsc garde dans son
    /// entrée ses deux mots de version ; si sa taille dépasse ce que l'entrée peut porter, la taille est
    /// reportée dans l'en-tête de la ressource.
    /// </summary>
    private static long WriteFile(Stream source, Stream output, Span<byte> entryField, Entry entry, long start, byte[] buffer)
    {
        // The start is always aligned, so this division is exact; for example, 1536 gives block 3.
        var firstBlock = start / BlockSize;
        var first = new byte[16];
        int read = ReadUpTo(source, first);
        // A file counts as a resource only if all 16 header bytes were read and the magic matches;
        // nested .rpf archives are stored as raw data.
        if (read == first.Length && BinaryPrimitives.ReadUInt32LittleEndian(first) == ResourceMagic
            && !entry.Name.EndsWith(".rpf", StringComparison.Ordinal))
        {
            var version1 = BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(8));
            var version2 = BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(12));
            var size = CopyRest(source, output, buffer, first.AsSpan(0, read));
            // A size of 0xFFFFFF or more does not fit in the 24-bit field, so the real size is
            // written back into the resource header at the start of the file.
            if (size >= MaxStoredSize)
            {
                if (size > uint.MaxValue) throw new InvalidDataException(entry.Name + " : fichier trop grand.");
                var resume = output.Position;
                output.Position = start;
                // The 32 bits of the size are spread over these bytes: the high byte into [2],
                // then [5], [14] and [7] for the low byte.
                first[2] = (byte)(size >> 24);
                first[5] = (byte)(size >> 16);
                first[7] = (byte)size;
                first[14] = (byte)(size >> 8);
                output.Write(first);
                output.Position = resume;
            }
            // A large resource therefore keeps 0xFFFFFF in its entry.
            var storedSize = Math.Min(size, MaxStoredSize);
            BinaryPrimitives.WriteUInt64LittleEndian(entryField,
                (uint)entry.NameOffset | ((ulong)storedSize << 16) | (((ulong)firstBlock | 0x800000UL) << 40));
            BinaryPrimitives.WriteUInt32LittleEndian(entryField[8..], version1);
            BinaryPrimitives.WriteUInt32LittleEndian(entryField[12..], version2);
            return size;
        }
        var total = CopyRest(source, output, buffer, first.AsSpan(0, read));
        if (total > uint.MaxValue) throw new InvalidDataException(entry.Name + " : fichier trop grand.");
        // The compressed size stays at 0 here; the real size goes into the next field.
        BinaryPrimitives.WriteUInt64LittleEndian(entryField, (uint)entry.NameOffset | ((ulong)firstBlock << 40));
        BinaryPrimitives.WriteUInt32LittleEndian(entryField[8..], (uint)total);
        BinaryPrimitives.WriteUInt32LittleEndian(entryField[12..], 0);
        return total;
    }

    private static long CopyRest(Stream source, Stream output, byte[] buffer, ReadOnlySpan<byte> head)
    {
        output.Write(head);
        long size = head.Length, read;
        // The head bytes that were already read are counted in the size that is returned.
        while ((read = source.Read(buffer)) > 0) { output.Write(buffer, 0, (int)read); size += read; }
        return size;
    }

    /// <summary>
    /// A stream can return fewer bytes than requested; this loop gathers up to the full span and
    /// stops early at the end of the stream.
    /// </summary>
    private static int ReadUpTo(Stream source, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = source.Read(buffer[total..]);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Rounds up to a block boundary: for example, 513 gives 1024 and 512 stays 512.
    /// </summary>
    private static long Align(long value) => (value + BlockSize - 1) / BlockSize * BlockSize;
}
