using System.Buffers.Binary;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Structures et énumérations décrites par les fichiers Meta des données de jeu.
/// La description est extensible : les ressources graphiques redécrivent les leurs,
/// le schéma complet vient donc des archives scannées.
/// </summary>
public sealed class MetaSchema
{
    /// <summary>
    /// Keyed by name hash; duplicates across files resolve by the rules in Add.
    /// </summary>
    private readonly Dictionary<uint, MetaDocument.StructureInfo> _structures;
    private readonly Dictionary<uint, MetaDocument.EnumInfo> _enums;
    private readonly Queue<IEnumerator<byte[]>> _pending;
    private readonly IEnumerable<byte[]>? _main;
    private bool _mainRead;
    private MetaDocument? _template;

    /// <summary>
    /// Les fichiers Meta ne sont lus qu'à la demande. <paramref name="sources"/> sont lus
    /// dans l'ordre.
    /// </summary>
    public MetaSchema(params IEnumerable<byte[]>[] sources)
    {
        _structures = new Dictionary<uint, MetaDocument.StructureInfo>();
        _enums = new Dictionary<uint, MetaDocument.EnumInfo>();
        // The first source is read eagerly and whole; the others are pulled one file at a time,
        // only when a lookup misses.
        _pending = new Queue<IEnumerator<byte[]>>(
            sources.Skip(1).Select(s => s.GetEnumerator()));
        _main = sources.FirstOrDefault();
    }

    /// <summary>Premier document lu, servant de base.</summary>
    public MetaDocument Template
    {
        get
        {
            ReadMain();
            // If the main source yields nothing usable, pending files are read until one succeeds.
            while (_template == null && ReadNext())
            {
            }

            return _template ?? throw new InvalidDataException("aucun fichier Meta du jeu n'a pu être lu");
        }
    }

    public MetaDocument.StructureInfo? Structure(uint hash)
    {
        ReadMain();
        // Lookup reads further files only until the hash appears, so later larger descriptions of
        // a found structure are not seen.
        while (!_structures.ContainsKey(hash) && ReadNext())
        {
        }

        return _structures.GetValueOrDefault(hash);
    }

    public MetaDocument.EnumInfo? Enum(uint hash)
    {
        ReadMain();
        while (!_enums.ContainsKey(hash) && ReadNext())
        {
        }

        return _enums.GetValueOrDefault(hash);
    }

    public void Add(MetaDocument document)
    {
        // The first document added becomes the template, whatever its source.
        _template ??= document;
        foreach (var structure in document.Structures)
        {
            // La plus grande description l'emporte.
            if (!_structures.TryGetValue(structure.NameHash, out var existing) ||
                structure.Size > existing.Size)
            {
                _structures[structure.NameHash] = structure;
            }
        }

        foreach (var enumeration in document.Enums)
        {
            // For enums the first description seen is kept.
            _enums.TryAdd(BinaryPrimitives.ReadUInt32LittleEndian(enumeration.Info), enumeration);
        }
    }

    private void ReadMain()
    {
        if (_mainRead)
        {
            return;
        }

        // Set before reading so an exception during enumeration does not trigger a second read.
        _mainRead = true;
        if (_main == null)
        {
            return;
        }

        foreach (var content in _main)
        {
            TryAdd(content);
        }
    }

    /// <returns>
    /// True s'il restait des fichiers et que le prochain a été (tenté d'être) lu.
    /// </returns>
    private bool ReadNext()
    {
        while (_pending.TryPeek(out var source))
        {
            if (source.MoveNext())
            {
                TryAdd(source.Current);
                return true;
            }

            // An exhausted source is disposed and removed so the next lookup moves to the
            // following one.
            source.Dispose();
            _pending.Dequeue();
        }

        return false;
    }

    private void TryAdd(byte[] content)
    {
        try
        {
            // Seules les descriptions.
            Add(MetaDocument.Read(content, descriptionsOnly: true));
        }
        catch (InvalidDataException)
        {
            // Fichier illisible : il ne nourrit pas le schéma.
        }
    }
}
