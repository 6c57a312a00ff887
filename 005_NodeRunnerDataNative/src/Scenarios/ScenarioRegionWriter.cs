/*
 * Writes edited scenario-region points back into a meta-resource byte image, either by patching
 * the existing bytes or by rebuilding the region's tables. Write compares the file's point count,
 * own-point count and type list with the region. When nothing structural differs, Patch overwrites
 * each 64-byte point in a copy and moves matching chain nodes. Otherwise Rebuild reorders own
 * points by a freshly computed cell grid and re-emits the point, type, cluster and grid arrays as
 * MetaDocument blocks through SetArray, and UpdateChains moves or drops chain nodes and reindexes
 * edges and chains. ChainChangesOf must read the original bytes before anything is rewritten,
 * since it keys every change by the positions stored there.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Data.Native.Scenarios;

/// <summary>
/// Patche les points d'une région de scénario de <c>.ymap</c>.
///
/// <para>un point utilise 64 octets, l'indice de son type à l'octet 21.</para>
/// </summary>
public static class ScenarioRegionWriter
{
    /// <summary>
    /// Point flag bit: when any point in a cell carries it, that cell's end entry gets
    /// ExtendedRangeCell, bit 15, ORed in.
    /// </summary>
    private const uint ExtendedRangeFlag = 0x40_0000;
    private const ushort ExtendedRangeCell = 0x8000;
    /// <summary>
    /// MakeGrid keeps doubling the cell size until the grid has at most this many cells.
    /// </summary>
    private const int MaxCells = 999;
    private const float FirstCellSize = 32f;
    /// <summary>
    /// Byte offsets inside the grid structure that sits at root offset 0xB8; the cell size is
    /// written to both the X and the Y dimension.
    /// </summary>
    private const int GridMinCellX = 0xC, GridMaxCellX = 0x10, GridMinCellY = 0x14, GridMaxCellY = 0x18;
    private const int GridCellDimX = 0x2C, GridCellDimY = 0x30;
    /// <summary>
    /// Block kinds passed to SetArray; they are used only when the array has no existing block
    /// whose structure can be copied.
    /// </summary>
    private const uint UnsignedShortBlock = 0x13;
    private const uint HashBlock = 0x4A;

    /// <summary>
    /// Order lists own-point indices cell by cell; CellEnds[i] is the running point count after
    /// cell i, possibly with bit 15 set.
    /// </summary>
    public readonly record struct Grid(float CellSize, int MinX, int MinY, int MaxX, int MaxY,
        int[] Order, ushort[] CellEnds);

    /// <summary>
    /// Byte sizes of one chain node, one edge and one chain record, and offsets inside them: node
    /// type hash at 0x14, incoming and outgoing flag bytes, and a chain's edge-index array field at
    /// 0x8.
    /// </summary>
    private const int ChainNodeSize = 0x20, ChainEdgeSize = 0x8, ChainSize = 0x28;
    private const int NodeType = 0x14, NodeHasIncoming = 0x18, NodeHasOutgoing = 0x19, ChainEdgeIds = 0x8;

    /// <summary>
    /// Moves maps a point's original file position to its new position, old type and new type; Gone
    /// holds file positions that no kept point comes from.
    /// </summary>
    private sealed record ChainChanges(
        Dictionary<Vector3, (Vector3 Position, uint OldType, uint NewType)> Moves,
        HashSet<Vector3> Gone)
    {
        public bool IsEmpty => Moves.Count == 0 && Gone.Count == 0;
    }

    /// <summary>
    /// Réécrit la région : sur place quand la structure du fichier n'a pas changé,
    /// sinon en reconstruisant ses tables.
    /// </summary>
    public static (byte[] Data, uint? OwnPointRoot) Write(ReadOnlySpan<byte> content, ScenarioRegion region)
    {
        var meta = new MetaResource(content);
        int region0 = ScenarioRegionReader.Region(meta);
        var offsets = ScenarioRegionReader.PointOffsets(meta, region0);
        // Reads the own-point count from the array header at region offset 0x18.
        var (_, ownInFile) = meta.ReadArray(region0 + 0x18, ScenarioRegionReader.PointSize);
        var known = ReadTypes(meta, region0).ToHashSet();
        // Patching is possible only when the layout is unchanged: same point count, same own-point
        // count and no type hash missing from the file's type table, which cannot grow in place.
        if (!region.Restructured && offsets.Count == region.Points.Count && ownInFile == region.OwnPointCount
            && !region.Points.Any(p => !known.Contains(p.TypeHash)))
        {
            // The patched bytes come with no root value, so the caller receives null.
            return (Patch(content, region), null);
        }

        return Rebuild(content, region, ownInFile);
    }

    public static byte[] Patch(ReadOnlySpan<byte> content, ScenarioRegion region)
    {
        // Writes go to a copy, while meta keeps reading the original content.
        var data = content.ToArray();
        var meta = new MetaResource(content);
        int region0 = ScenarioRegionReader.Region(meta);
        var offsets = ScenarioRegionReader.PointOffsets(meta, region0);
        // Points are matched to file offsets by position in the list, so any difference in count
        // is fatal here.
        if (offsets.Count != region.Points.Count)
        {
            throw new InvalidDataException(
                $"{offsets.Count} points dans le fichier, {region.Points.Count} attendus");
        }

        var fileTypes = ReadTypes(meta, region0);
        var indices = TypeIndices(fileTypes);
        // Computed from the untouched file bytes, before any point is overwritten.
        var chainChanges = ChainChangesOf(meta, offsets, region, fileTypes);

        // Only the fields set by WritePoint change; every other byte of a point keeps its file
        // value.
        for (int point = 0; point < offsets.Count; point++)
        {
            WritePoint(data.AsSpan(offsets[point], ScenarioRegionReader.PointSize), region.Points[point].Values, indices);
        }

        // Chain nodes at region offset 0x60 are moved in place. Gone is not consulted, so no node
        // is removed on this path.
        var (nodeStart, nodeCount) = meta.ReadArray(region0 + 0x60, ChainNodeSize);
        for (int node = 0; node < nodeCount; node++)
        {
            MoveNode(data.AsSpan(nodeStart + node * ChainNodeSize, ChainNodeSize), chainChanges);
        }

        return data;
    }

    /// <summary>
    /// Recalcule le maillage de cellules d'une région : le contour de chaque cellule et
    /// les numéros des points qu'elle contient. Un point est rangé dans la cellule la plus
    /// proche, sans condition de rayon.
    /// </summary>
    public static Grid MakeGrid(IReadOnlyList<(Vector3 Position, uint Flags)> points)
    {
        // Bounds use X and Y only; Z never affects the grid.
        var minimum = new Vector2(float.MaxValue);
        var maximum = new Vector2(float.MinValue);
        foreach (var (position, _) in points)
        {
            minimum = Vector2.Min(minimum, new Vector2(position.X, position.Y));
            maximum = Vector2.Max(maximum, new Vector2(position.X, position.Y));
        }

        // An empty list would leave the bounds inverted at the float limits; zeroing them yields a
        // single cell containing the origin.
        if (points.Count == 0)
        {
            minimum = maximum = default;
        }

        // La maille grossit jusqu'à passer sous le plafond de cellules du format.
        float cellSize = FirstCellSize;
        int minX, minY, maxX, maxY, cellsX, cellsY;
        // Example: points spanning X 0..2000 and Y 0..1000 give 63 × 32 = 2016 cells at size 32,
        // which is too many; at size 64 they give 32 × 16 = 512, so the loop stops there.
        while (true)
        {
            minX = (int)MathF.Floor(minimum.X / cellSize);
            minY = (int)MathF.Floor(minimum.Y / cellSize);
            maxX = (int)MathF.Floor(maximum.X / cellSize);
            maxY = (int)MathF.Floor(maximum.Y / cellSize);
            cellsX = maxX - minX + 1;
            cellsY = maxY - minY + 1;
            if (cellsX * cellsY <= MaxCells)
            {
                break;
            }

            cellSize *= 2;
        }

        int cellCount = cellsX * cellsY;
        var cells = new List<int>[cellCount];
        for (int point = 0; point < points.Count; point++)
        {
            var position = points[point].Position;
            // The cell index is row-major with X varying fastest; the clamp keeps it inside the
            // grid's bounds.
            int cellX = Math.Clamp((int)MathF.Floor(position.X / cellSize) - minX, 0, cellsX - 1);
            int cellY = Math.Clamp((int)MathF.Floor(position.Y / cellSize) - minY, 0, cellsY - 1);
            (cells[cellX + cellY * cellsX] ??= []).Add(point);
        }

        // Cells are concatenated in index order. Example: cells holding 2, 0 and 3 points give
        // ends 2, 2 and 5, and the last entry becomes 5 | 0x8000 = 32773 if one of its points has
        // the extended-range flag.
        var order = new List<int>(points.Count);
        var ends = new ushort[cells.Length];
        for (int index = 0; index < cells.Length; index++)
        {
            bool extended = false;
            foreach (int point in cells[index] ?? [])
            {
                order.Add(point);
                extended |= (points[point].Flags & ExtendedRangeFlag) != 0;
            }

            // The count fits below bit 15 because Rebuild rejects 0x8000 or more own points.
            ends[index] = (ushort)(order.Count | (extended ? ExtendedRangeCell : 0));
        }

        return new Grid(cellSize, minX, minY, maxX, maxY, [.. order], ends);
    }

    private static (byte[] Data, uint? OwnPointRoot) Rebuild(
        ReadOnlySpan<byte> content, ScenarioRegion region, int ownInFile)
    {
        // Keeps every cell end below bit 15, which is reserved for the extended-range marker.
        if (region.OwnPointCount >= 0x8000)
        {
            throw new InvalidDataException($"trop de points ({region.OwnPointCount})");
        }

        var meta = new MetaResource(content);
        int region0 = ScenarioRegionReader.Region(meta);
        var offsets = ScenarioRegionReader.PointOffsets(meta, region0);
        // Cluster sizes may change, but the number of clusters must match the file's.
        var sizes = ScenarioRegionReader.ClusterSizes(meta, region0);
        if (sizes.Count != region.ClusterSizes.Count)
        {
            throw new InvalidDataException("le nombre de groupes (clusters) a changé");
        }

        bool clustersUnchanged = sizes.SequenceEqual(region.ClusterSizes);
        var types = ReadTypes(meta, region0);
        // Read before new types are appended, while the list still matches the indices stored in
        // the original points.
        var chainChanges = ChainChangesOf(meta, offsets, region, types);
        // New hashes go at the end, so the indices of existing types stay valid.
        foreach (var point in region.Points)
        {
            if (!types.Contains(point.TypeHash))
            {
                types.Add(point.TypeHash);
            }
        }

        // Each point stores its type index in a single byte at offset 21.
        if (types.Count > 0xFF)
        {
            throw new InvalidDataException("plus de 255 types de scénario dans la région");
        }

        var indices = TypeIndices(types);

        var data0 = content.ToArray();
        if (clustersUnchanged)
        {
            // Cluster points follow the own points in region.Points and are written over their
            // file offsets. Example: with 10 own points in the file and 12 in the region, region
            // point 12 maps to offsets[10].
            for (int extra = region.OwnPointCount; extra < region.Points.Count; extra++)
            {
                WritePoint(data0.AsSpan(offsets[ownInFile + extra - region.OwnPointCount], ScenarioRegionReader.PointSize),
                    region.Points[extra].Values, indices);
            }
        }

        // Own points are the first OwnPointCount entries of region.Points.
        var own = region.Points.Take(region.OwnPointCount).ToList();
        var grid = MakeGrid([.. own.Select(p => (p.Position, p.Flags))]);
        // Rows are laid out in grid order. A point's Source bytes are copied first so that fields
        // WritePoint does not touch keep their file values; a point without Source starts zeroed.
        var orderedData = new byte[own.Count * ScenarioRegionReader.PointSize];
        for (int slot = 0; slot < grid.Order.Length; slot++)
        {
            var point = own[grid.Order[slot]];
            var target = orderedData.AsSpan(slot * 64, 64);
            if (point.Source is not null)
            {
                point.Source.AsSpan(0, 64).CopyTo(target);
            }

            WritePoint(target, point.Values, indices);
        }
        // Type table: one little-endian 4-byte hash per entry, in list order.
        var typeBytes = new byte[types.Count * 4];
        for (int index = 0; index < types.Count; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(typeBytes.AsSpan(index * 4), types[index]);
        }

        var gridBytes = new byte[grid.CellEnds.Length * 2];
        for (int index = 0; index < grid.CellEnds.Length; index++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(gridBytes.AsSpan(index * 2), grid.CellEnds[index]);
        }

        // Parsed from data0, which already holds the in-place cluster writes.
        var document = MetaDocument.Read(data0);
        var root = document.Blocks[document.RootBlock].Data;
        const uint point64Block = 0xF48F9112;
        const int graphLocation = 0xB8;
        // Root offsets: 0x18 own points, 0x118 types, 0x108 clusters, 0xF8 cell ends, 0xB8 grid
        // structure, and 0x60, 0x70 and 0x80 for chain nodes, edges and chains.
        SetArray(document, root, 0x18, orderedData, own.Count, point64Block);
        SetArray(document, root, 0x118, typeBytes, types.Count, HashBlock);
        if (!clustersUnchanged)
        {
            WriteClusters(document, root, region, indices);
        }

        // Runs after the point arrays are replaced, using changes computed from the original file.
        UpdateChains(document, root, chainChanges);

        // Une région vidée n'a plus de grille : cette table n'est pas réécrite.
        if (own.Count == 0)
        {
            var (emptyData, emptyRoot) = document.Write();
            return (emptyData, emptyRoot);
        }

        SetArray(document, root, 0xf8, gridBytes, grid.CellEnds.Length, UnsignedShortBlock);
        // The grid structure is patched directly in the root block's bytes.
        var grid0 = root.AsSpan(graphLocation);
        BinaryPrimitives.WriteInt32LittleEndian(grid0[GridMinCellX..], grid.MinX);
        BinaryPrimitives.WriteInt32LittleEndian(grid0[GridMaxCellX..], grid.MaxX);
        BinaryPrimitives.WriteInt32LittleEndian(grid0[GridMinCellY..], grid.MinY);
        BinaryPrimitives.WriteInt32LittleEndian(grid0[GridMaxCellY..], grid.MaxY);
        BinaryPrimitives.WriteSingleLittleEndian(grid0[GridCellDimX..], grid.CellSize);
        BinaryPrimitives.WriteSingleLittleEndian(grid0[GridCellDimY..], grid.CellSize);

        var (data, ownPointRoot) = document.Write();
        return (data, ownPointRoot);
    }

    /// <summary>
    /// Remplace la table de groupes de points. Les groupes vidés sont retirés de la table.
    /// </summary>
    private static void WriteClusters(MetaDocument document, byte[] root, ScenarioRegion region,
        Dictionary<uint, byte> indices)
    {
        // Cluster entries are 0x50 bytes each, held in the array at root offset 0x108.
        var (entries, entriesOffset, count) = RootArray(document, root, 0x108, 0x50);
        var body = new List<byte>();

        // Cluster points follow the own points in region.Points, cluster after cluster, each
        // taking ClusterSizes[cluster] entries.
        int index = region.OwnPointCount;
        for (int cluster = 0; cluster < count; cluster++)
        {
            int size = region.ClusterSizes[cluster];
            var data = new byte[size * ScenarioRegionReader.PointSize];
            for (int point = 0; point < size; point++)
            {
                var value = region.Points[index + point];
                var target = data.AsSpan(point * 64, 64);
                if (value.Source is not null)
                {
                    value.Source.AsSpan(0, 64).CopyTo(target);
                }

                WritePoint(target, value.Values, indices);
            }

            index += size;

            // Works on a copy of the entry, so SetArray rewrites the copy's points field at 0x10
            // rather than the old table.
            var entry = entries.AsSpan(entriesOffset + cluster * 0x50, 0x50).ToArray();
            const uint point64Block = 0xF48F9112;
            SetArray(document, entry, 0x10, data, size, point64Block);

            // The points of an empty cluster are still set, with count 0, but its entry is left
            // out of the new table.
            if (size > 0)
            {
                body.AddRange(entry);
            }
        }

        // Cluster entries that remain are written as one new table; kind 0 applies only if no
        // existing block supplies a structure.
        SetArray(document, root, 0x108, body.ToArray(), body.Count / 0x50, 0);
    }

    /// <summary>
    /// Remplace le contenu d'un tableau : sur place quand son bloc peut le recevoir,
    /// sinon dans un nouveau bloc.
    /// </summary>
    private static void SetArray(MetaDocument document, byte[] root, int field, byte[] items, int count, uint blockKind)
    {
        // Array field layout: an 8-byte block pointer followed by 16-bit values at +8 and +10; the
        // value at +8 is read as the old count and the new count is written to both.
        var slot = root.AsSpan(field);
        ulong pointer = BinaryPrimitives.ReadUInt64LittleEndian(slot);
        int capacity = BinaryPrimitives.ReadUInt16LittleEndian(slot[8..]);
        int target;
        // An empty array gets a zero pointer and no block.
        if (count == 0)
        {
            target = -1;
        }
        else if (capacity > 0 && MetaDocument.DecodePointer(pointer) is var (block, local)
                              && local == 0 && block >= 0 && block < document.Blocks.Count
                              && block != document.RootBlock
                              && document.Blocks[block].Data.Length * count == items.Length * capacity)
        {
            target = block;
            // The block's whole byte content is replaced.
            document.Blocks[target].Data = items;
        }
        else
        {
            // Le nouveau bloc garde la structure de l'ancien.
            uint kind = capacity > 0 && MetaDocument.DecodePointer(pointer) is var (currentBlock, _)
                        && currentBlock >= 0 && currentBlock < document.Blocks.Count
                ? document.Blocks[currentBlock].Structure
                : blockKind;
            // The old block, if any, stays in the list; only this field's pointer moves to the new
            // block.
            document.Blocks.Add(new MetaDocument.Block(kind, items));
            target = document.Blocks.Count - 1;
        }
        // A non-empty array always points at offset 0 of its block.
        BinaryPrimitives.WriteUInt64LittleEndian(slot, target < 0 ? 0 : MetaDocument.Pointer(target, 0));
        BinaryPrimitives.WriteUInt16LittleEndian(slot[8..], (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(slot[10..], (ushort)count);
    }

    private static Vector3 SourcePosition(ReadOnlySpan<byte> point)
    {
        // A point's position is three floats at 0x30, the same place WritePoint writes it.
        return new Vector3(BinaryPrimitives.ReadSingleLittleEndian(point[0x30..]),
            BinaryPrimitives.ReadSingleLittleEndian(point[0x34..]),
            BinaryPrimitives.ReadSingleLittleEndian(point[0x38..]));
    }

    /// <summary>
    /// Comparaison point par point du fichier d'origine.
    /// </summary>
    private static ChainChanges ChainChangesOf(MetaResource meta, List<int> offsets,
        ScenarioRegion region, List<uint> fileTypes)
    {
        var sources = new HashSet<Vector3>();
        var moves = new Dictionary<Vector3, (Vector3, uint, uint)>();
        foreach (var point in region.Points)
        {
            // Only points read from the file that have a full 64-byte source can be matched to
            // chain nodes.
            if (!point.FromFile || point.Source is not { Length: >= ScenarioRegionReader.PointSize })
            {
                continue;
            }

            var original = SourcePosition(point.Source);
            sources.Add(original);
            // Byte 21 of the original bytes is the old type index; an index outside the list gives
            // type 0.
            int index = point.Source[21];
            uint oldType = index < fileTypes.Count ? fileTypes[index] : 0;
            if (point.Position != original || point.TypeHash != oldType)
            {
                // If several points share an original position, the first one's change is kept.
                moves.TryAdd(original, (point.Position, oldType, point.TypeHash));
            }
        }

        // Matching uses exact Vector3 equality on the stored floats.
        var gone = new HashSet<Vector3>();
        foreach (int offset in offsets)
        {
            var position = SourcePosition(meta.Data.Bytes(offset, ScenarioRegionReader.PointSize));
            if (!sources.Contains(position))
            {
                gone.Add(position);
            }
        }

        return new ChainChanges(moves, gone);
    }

    private static Vector3 NodePosition(ReadOnlySpan<byte> node)
    {
        // A chain node's position is the first three floats of its record.
        return new Vector3(BinaryPrimitives.ReadSingleLittleEndian(node),
            BinaryPrimitives.ReadSingleLittleEndian(node[0x4..]),
            BinaryPrimitives.ReadSingleLittleEndian(node[0x8..]));
    }

    private static void MoveNode(Span<byte> node, ChainChanges changes)
    {
        // Nodes are matched to points by exact original position.
        if (!changes.Moves.TryGetValue(NodePosition(node), out var moved))
        {
            return;
        }

        BinaryPrimitives.WriteSingleLittleEndian(node, moved.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(node[0x4..], moved.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(node[0x8..], moved.Position.Z);
        // The type is replaced only when the node still carries the point's old type; a node with
        // another type keeps it and only moves.
        if (BinaryPrimitives.ReadUInt32LittleEndian(node[NodeType..]) == moved.OldType)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(node[NodeType..], moved.NewType);
        }
    }

    private static (byte[] Data, int Start, int Count) RootArray(
        MetaDocument document, byte[] owner, int field, int itemSize)
    {
        // The count is read at +8; a zero count returns an empty array without decoding the
        // pointer.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(owner.AsSpan(field)[8..]);
        if (count == 0)
        {
            return ([], 0, 0);
        }

        var (block, local) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(owner.AsSpan(field)));
        // Returns the whole backing block plus a start offset, and throws if the items would run
        // past the block's end.
        if (block < 0 || block >= document.Blocks.Count || local + count * itemSize > document.Blocks[block].Data.Length)
        {
            throw new InvalidDataException("chaînes de scénarios illisibles");
        }

        return (document.Blocks[block].Data, local, count);
    }

    /// <summary>
    /// Met à jour les chaînes de scénarios : les nœuds sont déplacés ou retirés, puis les
    /// arêtes et les chaînes sont réindexées.
    /// </summary>
    private static void UpdateChains(MetaDocument document, byte[] root, ChainChanges changes)
    {
        if (changes.IsEmpty)
        {
            return;
        }

        var (nodes, nodeStart, nodeCount) = RootArray(document, root, 0x60, ChainNodeSize);
        if (nodeCount == 0)
        {
            return;
        }

        // Maps each old node index to its new index, or -1 for a removed node.
        var oldToNew = new int[nodeCount];
        var remaining = new List<byte[]>();

        for (int index = 0; index < nodeCount; index++)
        {
            var node = nodes.AsSpan(nodeStart + index * ChainNodeSize, ChainNodeSize);
            var copy = node.ToArray();
            if (changes.Gone.Contains(NodePosition(copy)))
            {
                oldToNew[index] = -1;
                continue;
            }

            MoveNode(copy, changes);
            oldToNew[index] = remaining.Count;
            remaining.Add(copy);
        }

        // Edges and chains keep their indices, so only the node bytes are written back into the
        // existing block.
        if (remaining.Count == nodeCount)
        {
            // Aucun nœud retiré : les nœuds sont réécrits sur place.
            for (int index = 0; index < nodeCount; index++)
            {
                remaining[index].CopyTo(nodes, nodeStart + index * ChainNodeSize);
            }

            return;
        }

        var (edges, edgeStart, edgeCount) = RootArray(document, root, 0x70, ChainEdgeSize);
        var edgeOldToNew = new int[edgeCount];
        var edgeBytes = new List<byte[]>();
        // Flags are cleared and then set again from the edges that survive.
        foreach (var node in remaining)
        {
            node[NodeHasIncoming] = 0;
            node[NodeHasOutgoing] = 0;
        }

        for (int index = 0; index < edgeCount; index++)
        {
            var composition = edges.AsSpan(edgeStart + index * ChainEdgeSize, ChainEdgeSize);
            var edge = composition.ToArray();
            int first = BinaryPrimitives.ReadUInt16LittleEndian(edge);
            int second = BinaryPrimitives.ReadUInt16LittleEndian(edge.AsSpan(2));
            // Edge endpoints are 16-bit node indices at 0 and 2; an edge is dropped when either
            // endpoint was removed or is out of range.
            int newFirst = first < nodeCount ? oldToNew[first] : -1;
            int newSecond = second < nodeCount ? oldToNew[second] : -1;
            if (newFirst < 0 || newSecond < 0)
            {
                edgeOldToNew[index] = -1;
                continue;
            }

            BinaryPrimitives.WriteUInt16LittleEndian(edge, (ushort)newFirst);
            BinaryPrimitives.WriteUInt16LittleEndian(edge.AsSpan(2), (ushort)newSecond);
            remaining[newFirst][NodeHasOutgoing] = 1;
            remaining[newSecond][NodeHasIncoming] = 1;
            edgeOldToNew[index] = edgeBytes.Count;
            edgeBytes.Add(edge);
        }

        var (composed, composedStart, composedCount) = RootArray(document, root, 0x80, ChainSize);
        var composedBytes = new List<(byte[] Chain, List<ushort> Kept)>();
        var extensionsKind = UnsignedShortBlock;
        for (int item = 0; item < composedCount; item++)
        {
            var composition = composed.AsSpan(composedStart + item * ChainSize, ChainSize);
            var composedChain = composition.ToArray();
            // Each chain lists edge indices through the array at its offset 0x8; these are
            // remapped, and a chain with no kept edges is dropped.
            var (extensions, extensionStart, extensionCount) = RootArray(document, composedChain, 0x8, 2);
            if (extensionCount > 0)
            {
                // The structure kind is taken from the last chain that has edge indices; otherwise
                // UnsignedShortBlock is kept.
                extensionsKind = document.Blocks[
                    MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(composedChain.AsSpan(8))).Item1].Structure;
            }
            var kept = new List<ushort>();
            for (int index = 0; index < extensionCount; index++)
            {
                int old = BinaryPrimitives.ReadUInt16LittleEndian(extensions.AsSpan(extensionStart + index * 2));
                if (old < edgeCount && edgeOldToNew[old] >= 0)
                {
                    kept.Add((ushort)edgeOldToNew[old]);
                }
            }

            if (kept.Count > 0)
            {
                composedBytes.Add((composedChain, kept));
            }
        }

        // All kept index lists are packed into one new block. Example: lists of 3 and 2 indices
        // get byte offsets 0 and 6.
        int extensionTotal = composedBytes.Sum(chain => chain.Kept.Count);
        int extensionBlock = -1;
        if (extensionTotal > 0)
        {
            var buffer = new byte[extensionTotal * 2];
            int write = 0;
            foreach (var (_, kept) in composedBytes)
            {
                foreach (ushort extension in kept)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(write), extension);
                    write += 2;
                }
            }
            document.Blocks.Add(new MetaDocument.Block(extensionsKind, buffer));
            extensionBlock = document.Blocks.Count - 1;
        }

        int extensionOffset = 0;
        foreach (var (chain, kept) in composedBytes)
        {
            int count = kept.Count;
            var slot = chain.AsSpan(8);
            BinaryPrimitives.WriteUInt64LittleEndian(slot, MetaDocument.Pointer(extensionBlock, extensionOffset * 2));
            BinaryPrimitives.WriteUInt16LittleEndian(slot[8..], (ushort)count);
            BinaryPrimitives.WriteUInt16LittleEndian(slot[10..], (ushort)count);
            extensionOffset += count;
        }

        // Node, edge and chain tables are replaced through SetArray, in place when the item size
        // allows.
        SetArray(document, root, 0x60, remaining.SelectMany(n => n).ToArray(), remaining.Count, 0);
        SetArray(document, root, 0x70, edgeBytes.SelectMany(e => e).ToArray(), edgeBytes.Count, 0);
        SetArray(document, root, 0x80, composedBytes.SelectMany(c => c.Chain).ToArray(), composedBytes.Count, 0);
    }

    private static List<uint> ReadTypes(MetaResource meta, int region)
    {
        // Type hashes are consecutive 4-byte values starting at the table's start.
        var (start, count) = ScenarioRegionReader.TypeList(meta, region);
        var types = new List<uint>(count);
        for (int index = 0; index < count; index++)
        {
            types.Add(meta.Data.UInt32(start + index * 4));
        }

        return types;
    }

    private static Dictionary<uint, byte> TypeIndices(List<uint> types)
    {
        var indices = new Dictionary<uint, byte>();
        // La première occurrence l'emporte.
        for (int index = types.Count - 1; index >= 0; index--)
        {
            indices[types[index]] = (byte)index;
        }

        return indices;
    }

    private static void WritePoint(Span<byte> target, ScenarioValues values, Dictionary<uint, byte> types)
    {
        // Every written point's type must already be in the map; Rebuild adds new hashes to it
        // beforehand.
        if (!types.TryGetValue(values.TypeHash, out byte index))
        {
            throw new InvalidDataException("type de scénario absent du fichier");
        }

        // One byte each at 21 (type index) and 0x19 to 0x1E, flags at 0x24, position at 0x30 and
        // heading at 0x3C; all other bytes are left as they are.
        target[21] = index;
        target[0x19] = values.Probability;
        target[0x1A] = values.Availability;
        target[0x1B] = values.StartHour;
        target[0x1C] = values.EndHour;
        target[0x1D] = values.Radius;
        target[0x1E] = values.TimeTillPedLeaves;
        BinaryPrimitives.WriteUInt32LittleEndian(target[0x24..], values.Flags);
        var position = target[0x30..];
        BinaryPrimitives.WriteSingleLittleEndian(position, values.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(position[4..], values.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(position[8..], values.Position.Z);
        BinaryPrimitives.WriteSingleLittleEndian(position[0xC..], values.Heading);
    }
}
