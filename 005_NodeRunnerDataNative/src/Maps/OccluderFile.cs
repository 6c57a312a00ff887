/*
 * Reads, edits and creates the occluder part of a .ymap MetaData document: a box array and a model
 * array, each reached through a pointer in the root block. Every public method parses its input
 * with Open, works on the document's in-memory blocks and serializes them with Write. Edits go
 * through WriteOccluders, which rebuilds the box array, compacts the model array after Shorten
 * trims geometry in place, and then widens extents in the root data to cover all surviving model
 * vertices and box corners. BuildOccluders drops the template's blocks and builds a fresh root
 * block and box block.
 */
using System.Buffers.Binary;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Maps;

/// <summary>
/// Occlusion boxes and occlusion models of .ymap files (16 bytes per box, 64 bytes per model).
/// </summary>
public sealed class OccluderFile : IOccluderReader, IOccluderWriter
{
    // MetaData layout of the .ymap
    private const int MapBoxOccluders = 0x80;
    private const int MapOccludeModels = 0x90;

    private const int BoxSize = 16;
    public const int MaxBoxesPerFile = 1024;   // The .ymap holds its occlusion boxes in a 16 KB block

    private const int ModelSize = 64;

    private const int ModelMin = 0;
    private const int ModelMax = 16;
    private const int ModelDataSize = 32;      // uint: size of the geometry in bytes
    private const int ModelData = 40;          // pointer to the geometry data
    private const int ModelVertexBytes = 48;
    private const int ModelTriangleCount = 50; // ushort; the high bit is a flag
    /// <summary>
    /// Only the low 15 bits hold the triangle count; Shorten keeps bit 15 as it found it.
    /// </summary>
    private const ushort TriangleCountFlag = 0x8000;

    // The geometry holds the vertices, then one byte per triangle corner
    private const uint BoxStructure = 0x3A282E1D;

    // Map_YMAP MetaData layout
    private const int MapName = 0x08;          // Joaat
    private const int MapContentFlags = 0x14;  // flags
    private const uint OccluderContentFlag = 1 << 5;

    /// <summary>
    /// Each box and each model gets its position in its array as index; WriteOccluders relies on
    /// these indices to match boxes against the file and triangle removals against models. An
    /// absent array yields an empty list, because Array returns a count of zero for it.
    /// </summary>
    public MapOccluders ReadOccluders(ReadOnlySpan<byte> map)
    {
        var document = Open(map);
        var data = document.Blocks[document.RootBlock].Data;
        var boxes = new List<OccluderBox>();
        var (boxBlock, boxOffset, boxCount) = Array(data, MapBoxOccluders);
        for (var i = 0; i < boxCount; i++)
        {
            boxes.Add(ReadBox(document.Blocks[boxBlock].Data.AsSpan(boxOffset + i * BoxSize), i));
        }

        var models = new List<OccluderModel>();
        var (modelBlock, modelOffset, modelCount) = Array(data, MapOccludeModels);
        for (var i = 0; i < modelCount; i++)
        {
            var (vertices, triangles) = ReadModel(document, document.Blocks[modelBlock].Data.AsSpan(modelOffset + i * ModelSize));
            models.Add(new OccluderModel(i, vertices, triangles));
        }

        return new MapOccluders(boxes, models);
    }

    /// <summary>
    /// Boxes are dropped by the Index they had when read, so the indices must come from
    /// ReadOccluders on the same bytes; the triangle removals pass through unchanged, keyed by
    /// model index and then by triangle number within that model.
    /// </summary>
    public MapFileContent RemoveOccluders(ReadOnlySpan<byte> map, IReadOnlySet<int> boxes, IReadOnlyDictionary<int, IReadOnlySet<int>> triangles)
    {
        return WriteOccluders(map, ReadOccluders(map).Boxes.Where(b => !boxes.Contains(b.Index)).ToList(), triangles);
    }

    public MapFileContent WriteOccluders(ReadOnlySpan<byte> map, IReadOnlyList<OccluderBox> boxes, IReadOnlyDictionary<int, IReadOnlySet<int>> triangles)
    {
        var document = Open(map);
        var data = document.Blocks[document.RootBlock].Data;
        // The boxes as currently stored are needed to tell which of the given boxes are unchanged.
        var previous = ReadOccluders(map).Boxes;

        // Boxes are written back as they were read: an orientation only moves the angle rounding
        var (boxBlock, boxOffset, boxCount) = Array(data, MapBoxOccluders);
        var block = new byte[boxes.Count * BoxSize];
        for (var i = 0; i < boxes.Count; i++)
        {
            var box = boxes[i];
            var item = block.AsSpan(i * BoxSize, BoxSize);
            // A box whose Index points into the stored array and equals the box read there keeps
            // its original 16 bytes. Re-encoding would not reproduce them: a stored sine 0 and
            // cosine 16000 read back as angle 0 but would be written with cosine 16384.
            if (box.Index >= 0 && box.Index < boxCount && box == previous[box.Index])
            {
                document.Blocks[boxBlock].Data.AsSpan(boxOffset + box.Index * BoxSize, BoxSize).CopyTo(item);
            }
            else
            {
                WriteBox(item, box);
            }
        }

        // An empty list zeroes the old box bytes and stores a null pointer with count and capacity
        // zero; the block keeps its length.
        if (boxes.Count == 0)
        {
            if (boxBlock >= 0)
            {
                document.Blocks[boxBlock].Data.AsSpan(boxOffset, boxCount * BoxSize).Clear();
            }

            SetCount(data, MapBoxOccluders, boxBlock, boxOffset, 0);
        }
        else if (boxBlock >= 0)
        {
            var existing = document.Blocks[boxBlock].Data;
            // The new array replaces everything from boxOffset to the end of the block, so this is
            // allowed only when the box array is the last thing in its block; otherwise data
            // behind it would be lost or shifted.
            if (existing.Length != boxOffset + boxCount * BoxSize)
            {
                throw new InvalidDataException("Bloc des boîtes d'occlusion inattendu.");
            }

            CheckBlockLength(boxOffset + block.Length);
            document.Blocks[boxBlock].Data = [.. existing.AsSpan(0, boxOffset), .. block];
            SetCount(data, MapBoxOccluders, boxBlock, boxOffset, boxes.Count);
        }
        else
        {
            // Adding a block requires the document to describe the box structure; the new block
            // holds the array at offset 0.
            if (document.FindStructure(BoxStructure) is null)
            {
                throw new InvalidDataException("Ce fichier ne décrit pas les boîtes d'occlusion.");
            }

            CheckBlockLength(block.Length);
            document.Blocks.Add(new(BoxStructure, block));
            SetCount(data, MapBoxOccluders, document.Blocks.Count - 1, 0, boxes.Count);
        }

        // Models: an untouched one is copied back, a modified one is rewritten shortened, the ones
        // left without triangles are dropped.
        var (modelBlock, modelOffset, modelCount) = Array(data, MapOccludeModels);
        var bounds = Bounds.Empty;
        if (modelCount > 0)
        {
            var modelData = document.Blocks[modelBlock].Data;
            var kept = 0;
            for (var i = 0; i < modelCount; i++)
            {
                var offset = modelOffset + i * ModelSize;
                // Shorten runs only for models with a non-empty removal set, and it rewrites the
                // entry and its geometry in place before the entry moves down to slot kept.
                // Triangle numbers refer to the model as read: {0, 2} on a four-triangle model
                // keeps triangles 1 and 3.
                if (!triangles.TryGetValue(i, out var removed) || removed.Count <= 0 || Shorten(document, modelData.AsSpan(offset, ModelSize), removed))
                {
                    if (kept != i)
                    {
                        modelData.AsSpan(offset, ModelSize).CopyTo(modelData.AsSpan(modelOffset + kept * ModelSize));
                    }

                    // The entry is read back after the move, so the bounds use the shortened
                    // geometry.
                    foreach (var v in ReadModel(document, modelData.AsSpan(modelOffset + kept * ModelSize, ModelSize)).vertices)
                    {
                        bounds = bounds.Add(v);
                    }

                    kept += 1;
                }
            }

            // Entries past the new count are zeroed, and the block keeps its length.
            modelData.AsSpan(modelOffset + kept * ModelSize, (modelCount - kept) * ModelSize).Clear();
            SetCount(data, MapOccludeModels, modelBlock, modelOffset, kept);
        }

        // Corners come from the given list, so the bounds cover copied and re-encoded boxes alike.
        foreach (var box in boxes)
        {
            foreach (var corner in box.Corners())
            {
                bounds = bounds.Add(corner);
            }
        }

        // Extents are only widened here, never shrunk; if no model and no box remains, they stay
        // as they were.
        if (!bounds.IsEmpty)
        {
            // These are the same four root-data byte offsets, 32/48 and 64/80, that BuildOccluders
            // fills; here the model constants serve only as offsets.
            GrowExtents(data, ModelDataSize, ModelVertexBytes, bounds);
            GrowExtents(data, ModelSize, ModelSize + ModelMax, bounds);
        }

        var (content, resourceVersion) = document.Write();
        return new(content, resourceVersion);
    }

    /// <summary>
    /// The template must describe the box structure and at least one box must be given. The new
    /// root block is zero-filled at the length of the template's root block, so every field not set
    /// below is zero.
    /// </summary>
    public MapFileContent BuildOccluders(ReadOnlySpan<byte> template, string name, IReadOnlyList<OccluderBox> boxes)
    {
        var document = Open(template);
        if (document.FindStructure(BoxStructure) is null)
        {
            throw new InvalidDataException("Le modèle ne décrit pas les boîtes d'occlusion.");
        }

        if (boxes.Count == 0)
        {
            throw new InvalidDataException("Aucune boîte d'occlusion à écrire.");
        }

        var data = new byte[document.Blocks[document.RootBlock].Data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(MapName), Joaat.Hash(name));
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(MapContentFlags), OccluderContentFlag);

        var block = new byte[boxes.Count * BoxSize];
        var bounds = Bounds.Empty;
        for (var i = 0; i < boxes.Count; i++)
        {
            WriteBox(block.AsSpan(i * BoxSize, BoxSize), boxes[i]);
            foreach (var corner in boxes[i].Corners())
            {
                bounds = bounds.Add(corner);
            }
        }

        CheckBlockLength(block.Length);
        WriteVector3(data.AsSpan(ModelDataSize), bounds.Min);
        WriteVector3(data.AsSpan(ModelVertexBytes), bounds.Max);
        WriteVector3(data.AsSpan(ModelSize + ModelMin), bounds.Min);
        WriteVector3(data.AsSpan(ModelSize + ModelMax), bounds.Max);

        // All template blocks are dropped: the root becomes block 0 and the boxes block 1, the
        // block index that SetCount stores in the pointer.
        document.Blocks.Clear();
        document.Name = null;
        document.Blocks.Add(new(0xD3593FA6, data));
        document.RootBlock = 0;
        document.Blocks.Add(new(BoxStructure, block));
        SetCount(data, MapBoxOccluders, 1, 0, boxes.Count);

        var (content, resourceVersion) = document.Write();
        return new(content, resourceVersion);
    }

    private static MetaDocument Open(ReadOnlySpan<byte> map)
    {
        // Anything whose root index is out of range, or whose root block is not of the structure
        // that BuildOccluders also uses for its root, is rejected.
        var document = MetaDocument.Read(map, -1, false);
        var root = document.RootBlock;
        if (root < 0 || root >= document.Blocks.Count || document.Blocks[root].Structure != 0xD3593FA6)
        {
            throw new InvalidDataException("Ce fichier n'est pas un fichier de carte (.ymap).");
        }

        return document;
    }

    private static OccluderBox ReadBox(ReadOnlySpan<byte> item, int index)
    {
        // A box is eight little-endian int16 values: center XYZ and size XYZ in quarter units,
        // with the angle's sine and cosine in slots 3 and 7. A raw center X of 402 gives 100.5;
        // sine 16384 and cosine 0 give π/2. Atan2 uses only their ratio, so the scale of the pair
        // does not matter.
        Span<float> v = stackalloc float[8];
        for (var i = 0; i < 8; i++)
        {
            v[i] = BinaryPrimitives.ReadInt16LittleEndian(item[(i * 2)..]);
        }

        var center = new Vector3(v[0], v[1], v[2]) / 4;
        var size = new Vector3(v[4], v[5], v[6]) / 4;
        var angle = MathF.Atan2(v[3], v[7]);
        return new(index, center, size, angle);
    }

    private static (Vector3[] vertices, byte[] triangles) ReadModel(MetaDocument document, ReadOnlySpan<byte> item)
    {
        // The geometry is vertexBytes of 12-byte float triples, then one index byte per triangle
        // corner. With dataSize 40 and vertexBytes 24 there are two vertices and 16 index bytes,
        // trimmed to 15, giving five triangles. A pointer outside the document, geometry running
        // past its block, or an index at or above the vertex count throws.
        var dataSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(item[ModelDataSize..]);
        var vertexBytes = BinaryPrimitives.ReadUInt16LittleEndian(item[ModelVertexBytes..]);
        var (block, offset) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(item[ModelData..]));
        if (block < 0 || block >= document.Blocks.Count || dataSize < vertexBytes || offset + dataSize > document.Blocks[block].Data.Length)
        {
            throw new InvalidDataException("Maillage d'occlusion invalide.");
        }

        var data = document.Blocks[block].Data.AsSpan(offset, dataSize);
        // Any remainder of vertexBytes that does not fill a whole 12-byte vertex is ignored.
        var vertices = new Vector3[vertexBytes / 12];
        for (var i = 0; i < vertices.Length; i++)
        {
            vertices[i] = ReadVector3(data[(i * 12)..]);
        }

        var triangles = data[vertexBytes..].ToArray()[..((data.Length - vertexBytes) / 3 * 3)];
        if (triangles.Any(i => i >= vertices.Length))
        {
            throw new InvalidDataException("Maillage d'occlusion invalide (sommet hors liste).");
        }

        return (vertices, triangles);
    }

    // Keeps the triangles NOT in "removed", with their own copy of each vertex still used. Returns
    // false when nothing is left, so the model goes away.
    private static bool Shorten(MetaDocument document, Span<byte> item, IReadOnlySet<int> removed)
    {
        var (vertices, triangles) = ReadModel(document, item);
        var keptVertices = new List<Vector3>();
        var keptTriangles = new List<byte>();
        var remap = new Dictionary<int, byte>();
        for (var t = 0; t < triangles.Length / 3; t++)
        {
            if (removed.Contains(t)) continue;
            for (var i = 0; i < 3; i++)
            {
                var vertex = triangles[t * 3 + i];
                // Vertices are renumbered in the order a kept triangle first uses them, so source
                // vertex 7 used first becomes 0, and vertices no longer used vanish. Source
                // indices are single bytes, so at most 256 distinct vertices occur and every new
                // index fits in a byte.
                if (!remap.TryGetValue(vertex, out var index))
                {
                    index = (byte)keptVertices.Count;
                    remap[vertex] = index;
                    keptVertices.Add(vertices[vertex]);
                }

                keptTriangles.Add(index);
            }
        }

        if (keptTriangles.Count == 0)
        {
            return false;
        }

        var (block, offset) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(item[ModelData..]));
        var dataSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(item[ModelDataSize..]);
        var data = document.Blocks[block].Data.AsSpan(offset, dataSize);
        // The shortened geometry overwrites the old one at the same pointer. It can only be
        // smaller, and the zeroed slack remains; dataSize and vertexBytes are then set to the new
        // sizes.
        data.Clear();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (var i = 0; i < keptVertices.Count; i++)
        {
            WriteVector3(data[(i * 12)..], keptVertices[i]);
            min = Vector3.Min(min, keptVertices[i]);
            max = Vector3.Max(max, keptVertices[i]);
        }

        var indexed = keptVertices.Count * 12;
        for (var i = 0; i < keptTriangles.Count; i++)
        {
            data[indexed + i] = keptTriangles[i];
        }

        // Min and max are recomputed from the kept vertices only, and the float after each of them
        // is set to its X.
        WriteVector3(item[ModelMin..], min);
        BinaryPrimitives.WriteSingleLittleEndian(item[(ModelMin + 12)..], min.X);
        WriteVector3(item[ModelMax..], max);
        BinaryPrimitives.WriteSingleLittleEndian(item[(ModelMax + 12)..], max.X);
        BinaryPrimitives.WriteUInt32LittleEndian(item[ModelDataSize..], (uint)(indexed + keptTriangles.Count));
        BinaryPrimitives.WriteUInt16LittleEndian(item[ModelVertexBytes..], (ushort)indexed);
        // Example: a stored 0x8005 with two triangles kept becomes 0x8002.
        var flag = BinaryPrimitives.ReadUInt16LittleEndian(item[ModelTriangleCount..]) & TriangleCountFlag;
        BinaryPrimitives.WriteUInt16LittleEndian(item[ModelTriangleCount..], (ushort)(keptTriangles.Count / 3 | flag));
        return true;
    }

    /// <summary>
    /// The pointer sits at field and a ushort count at field+8. A negative block from DecodePointer
    /// marks an absent array and yields (-1, 0, 0), which is why callers test the block against
    /// zero.
    /// </summary>
    private static (int block, int offset, int count) Array(byte[] mapData, int field)
    {
        var (block, offset) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(mapData.AsSpan(field)));
        var count = BinaryPrimitives.ReadUInt16LittleEndian(mapData.AsSpan(field + 8));
        return block < 0 ? (-1, 0, 0) : (block, offset, count);
    }

    // An "array" of this MetaData layout is a pointer into a data block, a count and a capacity
    private static void SetCount(byte[] mapData, int field, int block, int offset, int count)
    {
        var data = mapData.AsSpan(field);
        // A count of zero stores a null pointer; otherwise count and capacity both get the count,
        // so three boxes write 3 at +8 and at +10.
        BinaryPrimitives.WriteUInt64LittleEndian(data, count == 0 ? 0UL : MetaDocument.Pointer(block, offset));
        BinaryPrimitives.WriteUInt16LittleEndian(data[8..], (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(data[10..], (ushort)count);
    }

    private static void WriteBox(Span<byte> item, OccluderBox box)
    {
        // Values are scaled and then checked against the int16 range, so centers and sizes must
        // lie within −8192 to 8191.75 map units, or the write throws. Sine and cosine are scaled
        // by 16384, so angle 0 stores 0 and 16384 and reads back as 0.
        static short Value(float v) => v is >= short.MinValue and <= short.MaxValue
            ? (short)MathF.Round(v)
            : throw new InvalidDataException("Boîte d'occlusion hors des limites de la carte.");
        const float Scale = 4;
        Span<float> v = [
            Value(box.Center.X * Scale), Value(box.Center.Y * Scale), Value(box.Center.Z * Scale), Value(MathF.Sin(box.Angle) * 16384),
            Value(box.Size.X * Scale), Value(box.Size.Y * Scale), Value(box.Size.Z * Scale), Value(MathF.Cos(box.Angle) * 16384),
        ];
        for (var i = 0; i < 8; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(item[(i * 2)..], (short)v[i]);
        }
    }

    private static void CheckBlockLength(int length)
    {
        // 0x4000 bytes is 16384, which is 1024 boxes of 16 bytes, the limit in MaxBoxesPerFile.
        if (length > 0x4000)
        {
            throw new InvalidDataException($"Trop de boîtes d'occlusion dans un fichier ({MaxBoxesPerFile} au plus).");
        }
    }

    // Widens the extents stored at the two fields; extents that are all zero are replaced.
    private static void GrowExtents(byte[] mapData, int minField, int maxField, Bounds bounds)
    {
        var min = ReadVector3(mapData.AsSpan(minField));
        var max = ReadVector3(mapData.AsSpan(maxField));
        // Example: a stored min of zero with a max of (10,10,10) counts as non-empty, so bounds
        // with min (5,-2,1) produce the min (0,-2,0).
        var empty = min == Vector3.Zero && max == Vector3.Zero;
        WriteVector3(mapData.AsSpan(minField), empty ? bounds.Min : Vector3.Min(min, bounds.Min));
        WriteVector3(mapData.AsSpan(maxField), empty ? bounds.Max : Vector3.Max(max, bounds.Max));
    }

    private static Vector3 ReadVector3(ReadOnlySpan<byte> data) => new(
        BinaryPrimitives.ReadSingleLittleEndian(data),
        BinaryPrimitives.ReadSingleLittleEndian(data[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(data[8..]));

    private static void WriteVector3(Span<byte> data, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(data[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(data[8..], v.Z);
    }

    private readonly record struct Bounds(Vector3 Min, Vector3 Max)
    {
        /// <summary>
        /// Min starts at float.MaxValue and Max at float.MinValue, so the first Add sets both to
        /// that point and IsEmpty turns false.
        /// </summary>
        public static Bounds Empty => new(new(float.MaxValue), new(float.MinValue));

        public bool IsEmpty => Min.X > Max.X;

        public Bounds Add(Vector3 p) => new(Vector3.Min(Min, p), Vector3.Max(Max, p));
    }
}
