using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>
/// Reads an edit. With <see cref="FindOnly"/> set, reading creates nothing: a revert that tidies up after a failed edit
/// asks again, and must only find what is there.
/// </summary>
public sealed class EditReader : IDisposable
{
    private readonly BinaryReader _reader;

    /// <summary>Input; from <paramref name="offset"/> onwards (the applier has the tag in front).</summary>
    public EditReader(byte[] data, int offset = 0) => _reader = new BinaryReader(new MemoryStream(data, offset, data.Length - offset, writable: false), System.Text.Encoding.UTF8);

    /// <summary>The places a map can be.</summary>
    public required EditContext Context { get; init; }

    /// <summary>Do not fall back to creating what is missing.</summary>
    public bool FindOnly { get; init; }

    private MapLibrary Library => Context.Library;

    /// <summary>The whole message has been read: anything left over is information the applier did not act on.</summary>
    public bool AtEnd => _reader.BaseStream.Position == _reader.BaseStream.Length;

    /// <inheritdoc/>
    public void Dispose() => _reader.Dispose();

    /// <summary>Reads one true or false.</summary>
    public bool ReadBool() => _reader.ReadBoolean();

    /// <summary>Reads one raw byte.</summary>
    public byte ReadByte() => _reader.ReadByte();

    /// <summary>Reads one 32-bit signed integer.</summary>
    public int ReadInt() => _reader.ReadInt32();

    /// <summary>Reads one 32-bit unsigned integer.</summary>
    public uint ReadUInt() => _reader.ReadUInt32();

    /// <summary>Reads one 16-bit unsigned integer.</summary>
    public ushort ReadUShort() => _reader.ReadUInt16();

    /// <summary>Reads one 32-bit float.</summary>
    public float ReadFloat() => _reader.ReadSingle();

    /// <summary>Reads one string.</summary>
    public string ReadString() => _reader.ReadString();

    /// <summary>Reads one Vector3.</summary>
    public Vector3 ReadVector3() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    /// <summary>Reads one Quaternion.</summary>
    public Quaternion ReadQuaternion() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    /// <summary>Reads one placement made of position, rotation and scale.</summary>
    public Placement ReadPlacement() => new(ReadVector3(), ReadQuaternion(), ReadVector3());

    /// <summary>The writer puts the count first. A bogus one would allocate before it failed.</summary>
    public List<T> ReadList<T>(Func<T> read)
    {
        var count = _reader.ReadInt32();
        // A corrupt or hostile count is rejected before the list is sized; for example a count of
        // 2,000,000,000 would otherwise try to reserve that many slots.
        if (count is < 0 or > 10_000_000) { throw new InvalidDataException("Invalid list size."); }

        var list = new List<T>(count);
        for (var index = 0; index < count; index++) { list.Add(read()); }
        return list;
    }

    /// <summary>The same archive can be loaded more than once, so a name alone does not point at one.</summary>
    public MapData ReadMap()
    {
        if (_reader.ReadBoolean())
        {
            var file = _reader.ReadString();
            // An existing custom map is preferred over making another for the same file.
            if (Library.FindCustomMap(file) is { } custom) { return custom; }
            // Outside FindOnly a missing custom map is created, so an edit to a file the receiver
            // has not opened still applies.
            if (!FindOnly) { return Library.CreateCustomMap(file); }
            throw new InvalidDataException($"Map {file} not here.");
        }

        var hash = _reader.ReadUInt32();
        var ordinal = _reader.ReadInt32();
        // The ordinal counts down past earlier maps with the same hash: ordinal 1 picks the second
        // map with that hash, in library order.
        foreach (var map in Library.Maps) { if (map.NameHash == hash && ordinal-- == 0) { return map; } }
        throw new InvalidDataException($"Map 0x{hash:X8} not loaded here.");
    }

    /// <summary>
    /// An object, named by where it is. The list order is whatever the files chose, and a save stores it that way, so
    /// an index carries from one file to the other.
    /// </summary>
    public MapEntity ReadEntity()
    {
        switch (_reader.ReadByte())
        {
            // Tag 0 is an object directly in a map, 1 an object in an interior, 2 an object in an
            // entity set of an interior; 1 and 2 recurse to find the interior first.
            case 0:
                return At(ReadMap().Entities, _reader.ReadInt32());
            case 1:
                return At(ReadEntity().InteriorEntities, _reader.ReadInt32());
            case 2:
                // Set index then entity index, the order WriteEntity puts them in.
                var set = At(ReadEntity().EntitySets, _reader.ReadInt32());
                return At(set.Entities, _reader.ReadInt32());
            default:
                throw new InvalidDataException("Unknown object reference.");
        }
    }

    /// <summary>A selection, for one edit that takes several.</summary>
    public List<MapEntity> ReadEntities() => ReadList(ReadEntity);

    private static T At<T>(IReadOnlyList<T> list, int index)
    {
        // An index out of range means the two machines' lists have drifted apart, which is
        // reported rather than indexing past the end.
        if (index < 0 || index >= list.Count) { throw new InvalidDataException("Object not found here (the maps differ)."); }
        return list[index];
    }

    /// <summary>
    /// One object to be added, whole. Needs no map to name it: a selection nothing else points at can be a new object.
    /// </summary>
    public MapEntity ReadNewEntity() => new()
    {
        ArchetypeHash = _reader.ReadUInt32(),
        Position = ReadVector3(),
        StoredRotation = ReadQuaternion(),
        Scale = ReadVector3(),
        Flags = _reader.ReadUInt32(),
        Guid = _reader.ReadUInt32(),
        LodDistance = _reader.ReadSingle(),
        ChildLodDistance = _reader.ReadSingle(),
        LodLevel = (LodLevel)_reader.ReadInt32(),
        ParentIndex = _reader.ReadInt32(),
        InteriorRoom = _reader.ReadInt32(),
        InteriorPortal = _reader.ReadInt32(),
    };

    /// <summary>One room of an interior.</summary>
    public InteriorRoom ReadRoom() => new(ReadVector3(), ReadVector3())
    {
        Name = _reader.ReadString(),
        Flags = _reader.ReadUInt32(),
        ExteriorVisibilityDepth = _reader.ReadInt32(),
        TimecycleHash = _reader.ReadUInt32(),
        SecondaryTimecycleHash = _reader.ReadUInt32(),
        FloorId = _reader.ReadInt32(),
        SourceIndex = _reader.ReadInt32(),
    };

    /// <summary>One portal of an interior.</summary>
    public InteriorPortal ReadPortal() => new(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadUInt32())
    {
        Corners = ReadList(ReadVector3),
        MirrorPriority = _reader.ReadInt32(),
        Opacity = _reader.ReadInt32(),
        AudioOcclusionHash = _reader.ReadUInt32(),
        SourceIndex = _reader.ReadInt32(),
    };
}

/// <summary>
/// Writes an edit. A custom map is named as the file it is in, and any other map by its name hash and its place among
/// the maps of that name in this machine's library.
/// </summary>
public sealed class EditWriter : IDisposable
{
    private readonly BinaryWriter _writer;
    private readonly MapLibrary _library;
    private readonly MemoryStream _stream = new();

    /// <summary>Needs the library for the named ones, which are listed in it in the same order for everyone.</summary>
    public EditWriter(MapLibrary library)
    {
        _library = library;
        // leaveOpen keeps the stream usable after the writer is disposed, and ToArray flushes
        // first so buffered bytes are not lost.
        _writer = new BinaryWriter(_stream, System.Text.Encoding.UTF8, leaveOpen: true);
    }

    /// <summary>What has been written so far.</summary>
    public byte[] ToArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _writer.Dispose();
        _stream.Dispose();
    }

    /// <summary>Writes one true or false.</summary>
    public void Write(bool value) => _writer.Write(value);

    /// <summary>Writes one raw byte.</summary>
    public void Write(byte value) => _writer.Write(value);

    /// <summary>Writes one 32-bit signed integer.</summary>
    public void Write(int value) => _writer.Write(value);

    /// <summary>Writes one 32-bit unsigned integer.</summary>
    public void Write(uint value) => _writer.Write(value);

    /// <summary>Writes one 16-bit unsigned integer.</summary>
    public void Write(ushort value) => _writer.Write(value);

    /// <summary>Writes one 32-bit float.</summary>
    public void Write(float value) => _writer.Write(value);

    /// <summary>Writes one string.</summary>
    public void Write(string value) => _writer.Write(value);

    /// <summary>Writes one Vector3.</summary>
    public void Write(Vector3 v)
    {
        _writer.Write(v.X);
        _writer.Write(v.Y);
        _writer.Write(v.Z);
    }

    /// <summary>Writes one Quaternion.</summary>
    public void Write(Quaternion q)
    {
        _writer.Write(q.X);
        _writer.Write(q.Y);
        _writer.Write(q.Z);
        _writer.Write(q.W);
    }

    /// <summary>Writes one placement made of position, rotation and scale.</summary>
    public void Write(Placement p)
    {
        Write(p.Position);
        Write(p.Orientation);
        Write(p.Scale);
    }

    /// <summary>The count goes first, so the reader sizes its list before it fills it.</summary>
    public void WriteList<T>(IReadOnlyCollection<T> items, Action<T> write)
    {
        _writer.Write(items.Count);
        foreach (var item in items) { write(item); }
    }

    /// <summary>Named as the file when there is one, since that is the same wherever that file is connected.</summary>
    public void WriteMap(MapData map)
    {
        _writer.Write(map.IsCustom);
        if (map.IsCustom)
        {
            // A custom map has to have a file path, because that path is all the receiver gets to
            // find it.
            _writer.Write(map.FilePath ?? throw new InvalidOperationException("Custom map without a file name."));
            return;
        }

        _writer.Write(map.NameHash);
        _writer.Write(Ordinal(map));
    }

    /// <summary>
    /// Counts only earlier maps with the same hash, so the number stays the same whatever other
    /// maps sit between them, as long as every library lists them in the same order.
    /// </summary>
    private int Ordinal(MapData map)
    {
        var ordinal = 0;
        foreach (var candidate in _library.Maps)
        {
            // Compared by reference, since two loads of one archive look the same.
            if (ReferenceEquals(candidate, map)) { return ordinal; }
            if (candidate.NameHash == map.NameHash) { ordinal++; }
        }
        throw new InvalidOperationException("Map not in the library.");
    }

    /// <summary>
    /// An object, named by where it is rather than by what it is: two entities are usually identical, and pointing at one
    /// by its value would point at whichever of them a save finds first, which is not the one that was made.
    /// </summary>
    public void WriteEntity(MapEntity entity)
    {
        // An object with no interior lives straight in a map; otherwise it is named through its
        // interior, which may itself be named the same way.
        if (entity.Interior is null)
        {
            _writer.Write((byte)0);
            WriteMap(entity.Map ?? throw new InvalidOperationException("Object without a map."));
            _writer.Write(IndexOf(entity.Map.Entities, entity));
            return;
        }

        // Membership in an entity set is checked first, because such an object also has an
        // interior.
        if (entity.EntitySet is { } set)
        {
            _writer.Write((byte)2);
            WriteEntity(entity.Interior);
            _writer.Write(IndexOf(entity.Interior.EntitySets, set));
            _writer.Write(IndexOf(set.Entities, entity));
            return;
        }

        _writer.Write((byte)1);
        WriteEntity(entity.Interior);
        _writer.Write(IndexOf(entity.Interior.InteriorEntities, entity));
    }

    /// <summary>A selection, for one edit that takes several.</summary>
    public void WriteEntities(IReadOnlyCollection<MapEntity> entities) => WriteList(entities, WriteEntity);

    private static int IndexOf<T>(IReadOnlyList<T> list, T item) where T : class
    {
        // Found by reference, since an identical copy elsewhere in the list would give the wrong
        // index.
        for (var index = 0; index < list.Count; index++) { if (ReferenceEquals(list[index], item)) { return index; } }
        throw new InvalidOperationException("Object not found in its list.");
    }

    /// <summary>All there is to an object before it is in a map, and written kept or removed alike.</summary>
    public void WriteNewEntity(MapEntity e)
    {
        _writer.Write(e.ArchetypeHash);
        Write(e.Position);
        Write(e.StoredRotation);
        Write(e.Scale);
        _writer.Write(e.Flags);
        _writer.Write(e.Guid);
        _writer.Write(e.LodDistance);
        _writer.Write(e.ChildLodDistance);
        _writer.Write((int)e.LodLevel);
        _writer.Write(e.ParentIndex);
        _writer.Write(e.InteriorRoom);
        _writer.Write(e.InteriorPortal);
    }

    /// <summary>One room of an interior.</summary>
    public void Write(InteriorRoom room)
    {
        Write(room.BoundsMin);
        Write(room.BoundsMax);
        _writer.Write(room.Name);
        _writer.Write(room.Flags);
        _writer.Write(room.ExteriorVisibilityDepth);
        _writer.Write(room.TimecycleHash);
        _writer.Write(room.SecondaryTimecycleHash);
        _writer.Write(room.FloorId);
        _writer.Write(room.SourceIndex);
    }

    /// <summary>One portal of an interior.</summary>
    public void Write(InteriorPortal portal)
    {
        _writer.Write(portal.RoomFrom);
        _writer.Write(portal.RoomTo);
        _writer.Write(portal.Flags);
        WriteList(portal.Corners, Write);
        _writer.Write(portal.MirrorPriority);
        _writer.Write(portal.Opacity);
        _writer.Write(portal.AudioOcclusionHash);
        _writer.Write(portal.SourceIndex);
    }
}
