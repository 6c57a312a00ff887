/*
 * Reads and edits a collision file held as a byte array by walking its nodes depth-first from
 * offset 0. Each geometry node's polygons are numbered globally by a running count, and Collect,
 * SetMaterials, Remove and Add all walk in the same order so they agree on those numbers. Edits
 * that keep a table's size go straight into the array. Grown tables are only queued, and
 * WithAppended turns them into a new array, so each later step needs a new BoundsFile over that
 * array, as AddTriangles shows. Vertices are 16-bit values scaled by a per-part quantum around a
 * center, so moving or adding points means re-deriving that cube, the part's box, its tree frame
 * and the boxes of the composites above it, with tree rebuilds left to a Remove pass.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Native.Collisions;

/* Lecture et retouche d'un fichier de collision : ajout de triangles, déplacement de surfaces,
   percement d'ouvertures. Les tableaux agrandis sont ajoutés en fin de fichier et les pointeurs
   qui les désignent sont redirigés vers eux. */
internal sealed class BoundsFile
{
    /// <summary>
    /// Offsets 0x70 to 0xA8 belong to composite nodes. Several later constants reuse the same
    /// numbers for geometry nodes (0x78, 0x88, 0x90), so the node's type byte decides which layout
    /// applies.
    /// </summary>
    private const int ChildrenPointer = 0x70;
    private const int Transforms1Pointer = 0x78;
    private const int Transforms2Pointer = 0x80;
    private const int ChildBoxesPointer = 0x88;
    private const int ChildFlags1Pointer = 0x90;
    private const int ChildFlags2Pointer = 0x98;
    private const int ChildrenCount1 = 0xA0;
    private const int ChildrenCount2 = 0xA2;
    private const int CompositeBvhPointer = 0xA8;
    private const int PolygonsPointer = 0x88;
    private const int QuantumOffset = 0x90;
    private const int CenterOffset = 0xA0;
    private const int VerticesPointer = 0xB0;
    private const int ShrunkVerticesPointer = 0x78;
    private const int ShrunkVerticesCount = 0x84;
    private const int VerticesCount = 0xD0;
    private const int PolygonsCount = 0xD4;
    private const int MaterialsPointer = 0xF0;
    private const int VertexColoursPointer = 0xB8;
    private const int PolygonMaterialsPointer = 0x118;
    private const int MaterialsCount = 0x120;
    private const int GeometryBvhPointer = 0x130;
    /// <summary>
    /// BvhNodesPointer through BvhTreesCapacity are offsets inside a search-tree header, not inside
    /// a node. WriteTree also reuses BvhNodesCapacity (0x0C) and the literal 0x0E as field offsets
    /// inside each 16-byte node and tree record.
    /// </summary>
    private const int BvhNodesPointer = 0x00;
    private const int BvhNodesCount = 0x08;
    private const int BvhNodesCapacity = 0x0C;
    private const int BvhTreesPointer = 0x70;
    private const int BvhTreesCount = 0x78;
    private const int BvhTreesCapacity = 0x7A;
    /// <summary>
    /// A node's box stores its maximum before its minimum.
    /// </summary>
    private const int BoxMaxOffset = 0x20;
    private const int BoxMinOffset = 0x30;
    private const int BoxCenterOffset = 0x40;
    private const int BvhBoxMin = 0x20;
    private const int BvhBoxMax = 0x30;
    private const int BvhCenter = 0x40;
    private const int BvhQuantumInverse = 0x50;
    private const int BvhQuantum = 0x60;
    private const int OctantsPointer = 0xC0;
    private const int MaterialIndexOffset = 0x4C;
    /// <summary>
    /// TypeOffset also serves throughout as the 16-byte size of polygon, tree-node and tree
    /// records.
    /// </summary>
    private const int TypeOffset = 0x10;
    private const int SphereRadiusOffset = 0x14;
    private const int SphereCenterOffset = 0x50;
    private const int MaterialEntrySize = 8;
    /// <summary>
    /// Also used as the 0x7FFF mask that strips the top bit of triangle vertex indices, so no point
    /// index may exceed it.
    /// </summary>
    private const int MaxVertices = 32767;
    /// <summary>
    /// Quantized coordinates span ±32767, so a cube's half-extent divided by this gives the
    /// quantum.
    /// </summary>
    private const float QuantizedRange = 32767f;
    /// <summary>
    /// Minimum absolute cosine between a box axis and the opening normal for SplitBox to cut that
    /// box; below it the box is counted in UnsplitBoxes and kept whole.
    /// </summary>
    private const float AxisAlignment = 0.97f;
    /// <summary>
    /// Pieces shorter than this, measured in the units of the decoded points, are dropped by
    /// SplitBox and CutRoundShapes.
    /// </summary>
    private const float MinPiece = 0.01f;
    /// <summary>
    /// CutTriangles builds the sides of an opening only when the removed faces' mean depths differ
    /// by at least this, meaning two wall faces were crossed.
    /// </summary>
    private const float TwoFaces = 0.05f;

    /// <summary>
    /// Type codes stored in the byte at TypeOffset. Collect, Remove and SetMaterials act only on
    /// geometry and composite nodes, while Add also emits boxes and spheres.
    /// </summary>
    private const byte Sphere = 0, Box = 3, Geometry = 4, GeometryBvh = 8, Composite = 10;

    /// <summary>
    /// Edited in place and never resized; growth is queued in _appended instead.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Each entry pairs the file offset of a pointer field with the block it should point to.
    /// WithAppended places the blocks in list order, so a later entry for the same pointer field
    /// wins.
    /// </summary>
    private readonly List<(int Pointer, byte[] Block)> _appended = [];
    /// <summary>
    /// Offsets of geometry nodes whose tree frame WritePart rewrote. RemoveFromGeometry rebuilds
    /// their trees even when none of their polygons is dropped.
    /// </summary>
    private readonly HashSet<int> _rebuild = [];

    /// <summary>
    /// The given array is kept and edited directly, not copied.
    /// </summary>
    public BoundsFile(byte[] data) => _data = data;

    /// <summary>
    /// Works in three passes, each over a fresh BoundsFile because WithAppended returns a new
    /// array: grow geometry, then set material and flag entries, then refit boxes and rebuild
    /// trees.
    /// </summary>
    public static byte[] AddTriangles(byte[] data, IReadOnlyList<PlacedTriangle> triangles)
    {
        // With no triangles the input array comes back untouched.
        if (triangles.Count == 0) return data;
        var file = new BoundsFile(data);
        var parts = new List<Part>();
        var composites = new List<int>();
        var polygon = 0;
        // Collect gives every part its global FirstPolygon, and the material pass below must
        // reproduce that numbering.
        file.Collect(0, Matrix4x4.Identity, parts, composites, ref polygon);

        // Only parts with polygons, decoded points, a search tree and a null octant pointer may
        // grow. PlanPart enforces the same requirement for openings.
        var usable = parts.Where(p => p.PolygonCount > 0 && p.Points.Length > 0 &&
                                      file.U8(p.Offset + TypeOffset) == GeometryBvh &&
                                      file.U64(p.Offset + OctantsPointer) == 0).ToList();
        if (usable.Count == 0)
            throw new InvalidDataException(
                "Ce fichier de collision ne peut pas recevoir de nouvelles surfaces (aucun morceau avec arbre de recherche).");

        // Each triangle goes to the usable part whose point bounds lie nearest its centroid, with
        // distance 0 inside the bounds. Example: a centroid 2 units above one part's box and 5
        // from another's goes to the first.
        var byPart = triangles
            .GroupBy(t => usable.MinBy(p => file.DistanceToPart(p, (t.A + t.B + t.C) / 3)))
            .ToDictionary(g => g.Key, g => g.ToList());

        var added = new Dictionary<int, byte>();          // surface : matériau
        var addedAt = new Dictionary<int, ushort>();      // surface : drapeaux de collision
        var touched = new HashSet<int>();
        var newPolygons = 0;
        // Walking parts in Collect order rather than byPart order keeps newPolygons meaningful. It
        // counts polygons already added to earlier parts, and those shift every later global
        // number.
        foreach (var part in parts)
        {
            if (!byPart.TryGetValue(part, out var inside)) continue;
            // The grown list starts with the part's own points; new points follow them.
            var grown = new Corners(part);
            var generated = new List<NewPolygon>();
            foreach (var triangle in inside)
                generated.Add(new(0, [grown.Add(triangle.A, triangle.A, 0), grown.Add(triangle.B, triangle.B, 0), grown.Add(triangle.C, triangle.C, 0)]));
            // Point indices must fit the 15-bit mask used for triangle corners.
            if (grown.Points.Count > MaxVertices)
                throw new InvalidDataException("Trop de sommets dans ce morceau de collision pour y ajouter ces surfaces.");
            // With refit true the part's cube is recomputed over old and new points, so new
            // corners are not clamped. removedCount 0 sizes the tree tables for every polygon.
            file.WriteGrown(part, grown, generated, 0, true);
            for (var i = 0; i < inside.Count; i++)
            {
                // Added polygons sit after the part's existing ones. Example: a part with
                // FirstPolygon 10 and 20 polygons, after an earlier part received 3, gets its
                // first new triangle at 10 + 3 + 20 = 33.
                added[part.FirstPolygon + newPolygons + part.PolygonCount + i] = inside[i].Material;
                addedAt[part.FirstPolygon + newPolygons + part.PolygonCount + i] = inside[i].Flags;
            }
            newPolygons += generated.Count;
            touched.Add(part.Offset);
        }

        // Grown tables go at the end of the array, so existing node offsets, including those in
        // touched, stay valid.
        data = file.WithAppended();
        var materials = new BoundsFile(data);
        var next = 0;
        // next restarts at 0 and advances in Collect's depth-first order, so the keys computed
        // above name the new triangles.
        materials.SetMaterials(0, added, addedAt, ref next);
        data = materials.WithAppended();

        // Refit and Remove only write in place, so their edits land in data, which is what gets
        // returned.
        var bounds = new BoundsFile(data);
        bounds.Refit(touched);
        var changed = 0;
        // An empty removal set drops nothing. The call still rebuilds the trees of the parts Refit
        // recorded in _rebuild, using the tables WriteGrown reserved.
        bounds.Remove(0, new HashSet<int>(), ref changed);
        return data;
    }

    /// <summary>
    /// Clamping the point into the box of the part's placed points gives the nearest box point; the
    /// distance to it is 0 for points inside.
    /// </summary>
    private float DistanceToPart(Part part, Vector3 point)
    {
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        foreach (var corner in part.Points) { low = Vector3.Min(low, corner); high = Vector3.Max(high, corner); }
        return Vector3.Distance(point, Vector3.Clamp(point, low, high));
    }

    /* Les sommets ajoutés peuvent sortir de la boîte écrite : on remet cette boîte et le cube de
       quantification des morceaux touchés, puis les boîtes des composites qui les contiennent. */
    private void Refit(IReadOnlySet<int> offsets)
    {
        var parts = new List<Part>();
        var composites = new List<int>();
        var polygon = 0;
        // Parts are collected again from the grown file, so Points include the new vertices
        // decoded with the cube WriteGrown wrote.
        Collect(0, Matrix4x4.Identity, parts, composites, ref polygon);

        var changed = new HashSet<int>();
        foreach (var part in parts.Where(p => offsets.Contains(p.Offset)))
        {
            // WritePart re-encodes the vertices and box, and marks tree parts for rebuild.
            WritePart(part);
            changed.Add(part.Offset);
        }

        /* Les composites sont parcourus à l'envers : un composite contenu passe avant celui qui
           le contient. */
        for (var i = composites.Count - 1; i >= 0; i--)
            if (UpdateComposite(composites[i], changed))
                changed.Add(composites[i]);
    }

    /// <summary>
    /// Walks nodes depth-first with the same polygon counter as Collect. Both dictionaries are
    /// keyed by global polygon number, and a polygon may appear in either or both.
    /// </summary>
    public void SetMaterials(int o, IReadOnlyDictionary<int, byte> changes, IReadOnlyDictionary<int, ushort> flags, ref int polygon)
    {
        switch (U8(o + TypeOffset))
        {
            case Composite:
                var count = U16(o + ChildrenCount1);
                var pointers = Resolve(U64(o + ChildrenPointer), count, 8);
                for (var i = 0; i < count; i++)
                {
                    // 0x70 is only the minimum node size Resolve checks. Non-geometry children add
                    // nothing to the counter, matching Collect.
                    var child = Resolve(U64(pointers + i * 8), 1, 0x70);
                    if (child >= 0) SetMaterials(child, changes, flags, ref polygon);
                }
                return;
            case GeometryBvh:
            case Geometry:
                SetGeometryMaterials(o, changes, flags, ref polygon);
                break;
        }
    }

    private void SetGeometryMaterials(int o, IReadOnlyDictionary<int, byte> changes, IReadOnlyDictionary<int, ushort> flags, ref int polygon)
    {
        var count = (int)U32(o + PolygonsCount);
        // The counter advances before any early return below, so later parts keep their numbers.
        var first = polygon; polygon += count;
        var touched = Enumerable.Range(0, count).Where(i => changes.ContainsKey(first + i) || flags.ContainsKey(first + i)).ToList();
        // The table count is a single byte, and the per-polygon slots are single bytes too.
        int table = U8(o + MaterialsCount);
        // At least one entry is bounds-checked even when the count is 0; that case then returns
        // below.
        var materials = Resolve(U64(o + MaterialsPointer), Math.Max(table, 1), 8);
        if (touched.Count == 0 || materials < 0 || table == 0) return;

        // Entries are copied as 8-byte arrays so they can be compared, edited and written out
        // again.
        var entries = Enumerable.Range(0, table).Select(j => _data.AsSpan(materials + j * 8, 8).ToArray()).ToList();
        var indexPointer = Resolve(U64(o + PolygonMaterialsPointer), count, 1);
        // Without a slot table every polygon uses slot 0, and a new table is appended further
        // down.
        var indices = indexPointer >= 0 ? _data.AsSpan(indexPointer, count).ToArray() : new byte[count];
        var rewrote = false;

        foreach (var i in touched)
        {
            // The wanted entry starts from the polygon's current entry, with out-of-range slots
            // clamped to the last one, so bytes other than the material (0) and flags (3 and 4)
            // carry over. Example: flags 0x0102 put 0x02 in byte 3 and 0x01 in byte 4.
            var wanted = (byte[])entries[Math.Min(indices[i], entries.Count - 1)].Clone();
            if (changes.TryGetValue(first + i, out var change)) wanted[0] = change;
            if (flags.TryGetValue(first + i, out var flag)) { wanted[3] = (byte)flag; wanted[4] = (byte)(flag >> 8); }

            // An identical existing entry is reused before any new one is added.
            var slot = entries.FindIndex(e => e.AsSpan().SequenceEqual(wanted));
            if (slot < 0)
            {
                // Compact drops entries no slot refers to. rewrote then forces the table to be
                // written again, even if its size ends up equal to the old count.
                if (entries.Count >= 255) { Compact(entries, indices); rewrote = true; }
                if (entries.Count >= 255)
                {
                    /* Table pleine : on prend une entrée de même matériau et de mêmes drapeaux
                       plutôt que de refuser. */
                    slot = entries.FindIndex(e => e[0] == wanted[0] && e[3] == wanted[3] && e[4] == wanted[4]);
                    if (slot < 0)
                        throw new InvalidDataException("Trop de matériaux différents dans ce morceau de collision.");
                }
                else
                {
                    entries.Add(wanted);
                    slot = entries.Count - 1;
                }
            }
            // The slot fits a byte because the table never grows past 255 entries here.
            indices[i] = (byte)slot;
        }

        // Existing entries are never edited, only added or removed, so the table is re-emitted
        // only when its size changed or it was compacted.
        if (entries.Count != table || rewrote)
        {
            _appended.Add((o + MaterialsPointer, entries.SelectMany(e => e).ToArray()));
            // The count byte is updated in place; the new table itself waits for WithAppended.
            At(o + MaterialsCount, 1)[0] = (byte)entries.Count;
        }
        // An existing slot table keeps its size, so it is overwritten in place.
        if (indexPointer >= 0) indices.CopyTo(_data, indexPointer);
        else _appended.Add((o + PolygonMaterialsPointer, indices));
    }

    /// <summary>
    /// Keeps only the entries some slot refers to, in slot order, and renumbers the slots. Example:
    /// slots {2, 7, 2} shrink the table to two entries and become {0, 1, 0}; slots beyond the table
    /// map to 0.
    /// </summary>
    private static void Compact(List<byte[]> entries, byte[] indices)
    {
        var used = indices.Where(s => s < entries.Count).Distinct().Order().ToList();
        var newOf = new Dictionary<byte, byte>();
        var compacted = new List<byte[]>();
        foreach (var slot in used) { newOf[slot] = (byte)compacted.Count; compacted.Add(entries[slot]); }
        for (var i = 0; i < indices.Length; i++) indices[i] = newOf.TryGetValue(indices[i], out var n) ? n : (byte)0;
        entries.Clear(); entries.AddRange(compacted);
    }

    /// <summary>
    /// Each queued block starts at the next 16-byte boundary after the previous end. Its pointer
    /// field, at an offset inside the old data, receives 0x50000000 plus that position. Example: a
    /// 0x1234-byte file with one 0x30-byte block puts it at 0x1240, and the result is 0x1270 bytes
    /// long.
    /// </summary>
    public byte[] WithAppended()
    {
        // With nothing queued the same array comes back, carrying any in-place edits.
        if (_appended.Count == 0) return _data;
        var length = _data.Length;
        var offsets = new List<int>();
        foreach (var (_, block) in _appended) { length = (length + 15) & ~15; offsets.Add(length); length += block.Length; }
        var result = new byte[length];
        _data.CopyTo(result, 0);
        for (var i = 0; i < _appended.Count; i++)
        {
            var (pointer, block) = _appended[i];
            block.CopyTo(result, offsets[i]);
            // Pointer fields lie in the copied original bytes, so writing into result redirects
            // them; _data keeps its old pointers.
            BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(pointer), 0x50000000UL + (ulong)offsets[i]);
        }
        return result;
    }

    /// <summary>
    /// Each move names global polygons. Every point in any part sitting at the exact position of
    /// one of their corners is transformed, so corners shared by touching parts move together.
    /// </summary>
    public void Move(IReadOnlyList<CollisionMove> moves)
    {
        if (moves.Count == 0) return;
        var parts = new List<Part>();
        var composites = new List<int>();
        var polygon = 0;
        Collect(0, Matrix4x4.Identity, parts, composites, ref polygon);

        foreach (var move in moves)
        {
            var wanted = move.Polygons.ToHashSet();
            var corners = new HashSet<Vector3>();
            foreach (var part in parts)
                for (var i = 0; i < part.PolygonCount; i++)
                    if (wanted.Contains(part.FirstPolygon + i))
                        foreach (var c in VertexIndices(part.Polygons + i * TypeOffset))
                            if (c >= 0 && c < part.Points.Length) corners.Add(part.Points[c]);
            // A move whose polygons match no corner does nothing.
            if (corners.Count == 0) continue;
            var transform = move.Transform;
            foreach (var part in parts)
                for (var i = 0; i < part.Points.Length; i++)
                    if (corners.Contains(part.Points[i]))
                    {
                        part.Points[i] = Vector3.Transform(part.Points[i], transform);
                        // The shrunk copy moves by the same transform, keeping it paired with its
                        // vertex.
                        if (part.ShrunkPoints is { } shrunk) shrunk[i] = Vector3.Transform(shrunk[i], transform);
                        part.Changed = true;
                    }
        }

        var changed = new HashSet<int>();
        // Only changed parts are rewritten, and their offsets seed the composite pass below.
        foreach (var part in parts.Where(p => p.Changed)) { WritePart(part); changed.Add(part.Offset); }

        /* Les composites sont parcourus à l'envers : un composite contenu passe avant celui qui
           le contient. */
        for (var i = composites.Count - 1; i >= 0; i--)
            if (UpdateComposite(composites[i], changed))
                changed.Add(composites[i]);
    }

    /// <summary>
    /// Records every geometry node as a Part with its decoded points, and every composite offset in
    /// visiting order, so an enclosing composite is listed before the composites inside it. polygon
    /// is the running global polygon number.
    /// </summary>
    private void Collect(int o, Matrix4x4 placement, List<Part> parts, List<int> composites, ref int polygon)
    {
        switch (U8(o + TypeOffset))
        {
            case Geometry or GeometryBvh:
            {
                var count = (int)U32(o + PolygonsCount);
                var vertexCount = (int)U32(o + VerticesCount);
                var part = new Part
                {
                    Offset = o, Placement = placement, FirstPolygon = polygon, PolygonCount = count,
                    Polygons = Resolve(U64(o + PolygonsPointer), count, TypeOffset),
                    Vertices = Resolve(U64(o + VerticesPointer), vertexCount, 6),
                };
                polygon += count;
                // A part without a polygon or vertex table still consumes its numbers but is left
                // out of parts.
                if (part.Polygons < 0 || part.Vertices < 0) { part.PolygonCount = 0; return; }
                var quantum = Vec3(o + QuantumOffset);
                var center = Vec3(o + CenterOffset);
                part.Points = new Vector3[vertexCount];
                for (var i = 0; i < vertexCount; i++)
                    part.Points[i] = Vector3.Transform(Vertex(part.Vertices, i) * quantum + center, placement);
                // Shrunk points are read only when the table exists and matches the vertex count,
                // so both arrays share indices.
                if (U64(o + ShrunkVerticesPointer) != 0 && U32(o + ShrunkVerticesCount) == vertexCount)
                {
                    part.Shrunk = Resolve(U64(o + ShrunkVerticesPointer), vertexCount, 6);
                    part.ShrunkPoints = new Vector3[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                        part.ShrunkPoints[i] = Vector3.Transform(Vertex(part.Shrunk, i) * quantum + center, placement);
                }
                parts.Add(part);
                break;
            }
            case Composite:
                composites.Add(o);
                var n = U16(o + ChildrenCount1);
                var children = Resolve(U64(o + ChildrenPointer), n, 8);
                // Transform tables hold one 64-byte matrix per child.
                var edits = Resolve(TransformsOf(o), n, 64);
                for (var i = 0; i < n; i++)
                {
                    var child = Resolve(U64(children + i * 8), 1, 0x70);
                    // A child's placement is its own entry in this composite's table and is not
                    // combined with the placement passed in, so its points sit in the frame of the
                    // composite that holds it.
                    if (child >= 0)
                        Collect(child, edits >= 0 ? Transform(edits + i * 64) : Matrix4x4.Identity, parts, composites, ref polygon);
                }
                break;
        }
    }

    /* Les placements des enfants d'un composite sont dans la première table, sinon dans la seconde. */
    private ulong TransformsOf(int composite)
    {
        var edits = U64(composite + Transforms1Pointer);
        return edits == 0 ? U64(composite + Transforms2Pointer) : edits;
    }

    /// <summary>
    /// Lists the point indices a polygon record uses, by the kind in its low three bits. Kind 0 is
    /// a triangle with three 15-bit indices at +4, 1 a sphere with one at +2, 2 a capsule and 4 a
    /// cylinder with ends at +2 and +8, and 3 a box with four signed corners at +4. Other kinds
    /// list none.
    /// </summary>
    private IEnumerable<int> VertexIndices(int p) => (U8(p) & 7) switch
    {
        0 => [U16(p + 4) & 0x7FFF, U16(p + 6) & 0x7FFF, U16(p + 8) & 0x7FFF],
        1 => [U16(p + 2)],
        2 or 4 => [U16(p + 2), U16(p + 8)],
        3 => [I16(p + 4), I16(p + 6), I16(p + 8), I16(p + 10)],
        _ => [],
    };

    /// <summary>
    /// Re-encodes a part's Points into its existing vertex tables, which keep their size, then
    /// refreshes the cube, the node box and, for tree parts, the tree frame.
    /// </summary>
    private void WritePart(Part part)
    {
        var offset = part.Offset;
        // Points are in the placement frame and must go back to the node's own frame before
        // quantizing, so a singular placement is rejected.
        if (!Matrix4x4.Invert(part.Placement, out var toLocal))
            throw new InvalidDataException("Placement d'un morceau de collision non inversible.");
        var local = part.Points.Select(p => Vector3.Transform(p, toLocal)).ToArray();
        var localShrunk = part.ShrunkPoints?.Select(p => Vector3.Transform(p, toLocal)).ToArray();

        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        // The cube spans both main and shrunk points so that both encode with one quantum and
        // center.
        foreach (var p in local.Concat(localShrunk ?? [])) { low = Vector3.Min(low, p); high = Vector3.Max(high, p); }
        // With no points, nothing is written.
        if (local.Length == 0) return;

        var center = (low + high) / 2;
        // The quantum maps the half-extent onto ±32767, with a floor of 1e-6 so a flat axis never
        // divides by zero. Example: X from -10 to 30 gives center 10 and quantum 20 / 32767, so 30
        // encodes as 32767.
        var quantum = Vector3.Max((high - low) / 2 / QuantizedRange, new(1e-6f));
        WriteVec3(offset + QuantumOffset, quantum);
        WriteVec3(offset + CenterOffset, center);
        // Vertex tables are overwritten in place because the point count has not changed.
        WriteVertices(part.Vertices, local, center, quantum);
        if (localShrunk is not null) WriteVertices(part.Shrunk, localShrunk, center, quantum);

        /* La boîte du morceau couvre chaque surface, rayons compris, relue depuis les sommets
           qui viennent d'être écrits. */
        var boxLow = new Vector3(float.MaxValue);
        var boxHigh = new Vector3(float.MinValue);
        for (var i = 0; i < part.PolygonCount; i++)
        {
            // PolygonBox reads back the vertices just written, so the box follows the rounded
            // positions and includes sphere, capsule and cylinder radii.
            var (lo, hi) = PolygonBox(offset, part.Polygons + i * TypeOffset);
            boxLow = Vector3.Min(boxLow, lo);
            boxHigh = Vector3.Max(boxHigh, hi);
        }
        // With no polygons, the point bounds stand in for the box.
        if (part.PolygonCount == 0) { boxLow = low; boxHigh = high; }
        WriteBox(offset, boxLow, boxHigh);

        if (U8(offset + TypeOffset) == GeometryBvh)
        {
            var tree = Resolve(U64(offset + GeometryBvhPointer), 1, 0x80);
            // Only the frame is written here; the nodes are rebuilt later by RemoveFromGeometry,
            // which checks _rebuild.
            if (tree >= 0) { WriteTreeFrame(tree, boxLow, boxHigh); _rebuild.Add(offset); }
        }
    }

    /// <summary>
    /// Writes three little-endian signed shorts, 6 bytes, per point at that point's index. Values
    /// are clamped to ±32767 before rounding so they fit a short.
    /// </summary>
    private void WriteVertices(int at, Vector3[] points, Vector3 center, Vector3 quantum)
    {
        for (var i = 0; i < points.Length; i++)
        {
            var q = Vector3.Clamp((points[i] - center) / quantum, new(-QuantizedRange), new(QuantizedRange));
            W16(at + i * 6, (short)MathF.Round(q.X));
            W16(at + i * 6 + 2, (short)MathF.Round(q.Y));
            W16(at + i * 6 + 4, (short)MathF.Round(q.Z));
        }
    }

    /// <summary>
    /// Writes the node's box (max first), its center at both 0x40 and 0x50, and a bounding radius
    /// of half the diagonal. Example: min (0,0,0) and max (2,2,1) give center (1,1,0.5) and radius
    /// 1.5.
    /// </summary>
    private void WriteBox(int o, Vector3 min, Vector3 max)
    {
        var spot = (min + max) / 2;
        WriteVec3(o + BoxMaxOffset, max);
        WriteVec3(o + BoxMinOffset, min);
        WriteVec3(o + BoxCenterOffset, spot);
        WriteVec3(o + SphereCenterOffset, spot);
        WriteF32(o + SphereRadiusOffset, Vector3.Distance(min, max) / 2);
    }

    /// <summary>
    /// Sets the tree's quantization frame from a box: min, max, center, the reciprocal quantum that
    /// WriteTree multiplies by, and the quantum itself, with the same 1e-6 floor as parts.
    /// </summary>
    private void WriteTreeFrame(int bvh, Vector3 min, Vector3 max)
    {
        var quantum = Vector3.Max((max - min) / 2 / QuantizedRange, new(1e-6f));
        WriteVec3(bvh + 0x20, min);
        WriteVec3(bvh + 0x30, max);
        WriteVec3(bvh + 0x40, (min + max) / 2);
        WriteVec3(bvh + 0x50, Vector3.One / quantum);
        WriteVec3(bvh + 0x60, quantum);
    }

    /// <summary>
    /// Children listed in changed have their boxes placed into this composite's frame and written
    /// to its child box table. Other children contribute their stored boxes, and the union becomes
    /// the composite's box. Returns true when any child changed, so the caller can add this
    /// composite for its own parent.
    /// </summary>
    private bool UpdateComposite(int o, HashSet<int> changed)
    {
        var count = U16(o + ChildrenCount1);
        var children = Resolve(U64(o + ChildrenPointer), count, 8);
        var boxes = Resolve(U64(o + ChildBoxesPointer), count, 0x20);
        var edits = Resolve(TransformsOf(o), count, 64);

        var any = false;
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        var cells = new List<(Vector3 Low, Vector3 High)>();
        for (var i = 0; i < count; i++)
        {
            var child = Resolve(U64(children + i * 8), 1, 0x70);
            Vector3 min, max;
            // A changed child's box is read from the child itself, already rewritten by WritePart
            // or by an earlier UpdateComposite.
            if (child >= 0 && changed.Contains(child))
            {
                var place = edits >= 0 ? Transform(edits + i * 64) : Matrix4x4.Identity;
                (min, max) = Placed(Vec3(child + BoxMinOffset), Vec3(child + BoxMaxOffset), place);
                if (boxes >= 0) { WriteVec3(boxes + i * 0x20, min); WriteVec3(boxes + i * 0x20 + 0x10, max); }
                any = true;
            }
            else if (boxes >= 0)
            {
                // An unchanged child reuses its stored box; without a box table it is left out of
                // the union.
                min = Vec3(boxes + i * 0x20);
                max = Vec3(boxes + i * 0x20 + 0x10);
            }
            else continue;
            cells.Add((min, max));
            low = Vector3.Min(low, min);
            high = Vector3.Max(high, max);
        }
        // No changed child means no write; cells is empty only when no child box is known.
        if (!any || cells.Count == 0) return any;

        WriteBox(o, low, high);
        var tree = Resolve(U64(o + CompositeBvhPointer), 1, 0x80);
        // The tree is rebuilt only when every child has a box. reorder is false because the
        // per-child tables are indexed by child position and are not permuted here.
        if (tree >= 0 && cells.Count == count)
        {
            WriteTreeFrame(tree, low, high);
            WriteTree(tree, cells, 1, false);
        }
        return true;
    }

    /* Boîte alignée qui englobe les huit coins placés. */
    private static (Vector3 Low, Vector3 High) Placed(Vector3 min, Vector3 max, Matrix4x4 placement)
    {
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        for (var c = 0; c < 8; c++)
        {
            // Bits 0, 1 and 2 of c choose min or max on X, Y and Z. Example: c = 5 gives (max.X,
            // min.Y, max.Z).
            var corner = Vector3.Transform(
                new Vector3((c & 1) == 0 ? min.X : max.X, (c & 2) == 0 ? min.Y : max.Y, (c & 4) == 0 ? min.Z : max.Z), placement);
            low = Vector3.Min(low, corner);
            high = Vector3.Max(high, corner);
        }
        return (low, high);
    }

    private void WriteF32(int o, float v) =>
        BinaryPrimitives.WriteSingleLittleEndian(At(o, 4), v);

    private void WriteVec3(int o, Vector3 v) { WriteF32(o, v.X); WriteF32(o + 4, v.Y); WriteF32(o + 8, v.Z); }

    /* Boîtes laissées entières par la dernière ouverture, faute d'axe assez aligné sur sa normale. */
    public int UnsplitBoxes { get; private set; }

    /// <summary>
    /// Cuts the opening through every part, queuing grown tables in _appended, and returns the
    /// global numbers of original polygons to drop. These numbers already count the polygons added
    /// to earlier parts, since each part's additions follow its own polygons. They therefore match
    /// the numbering Remove uses on the file produced by WithAppended.
    /// </summary>
    public HashSet<int> PlanOpening(Opening opening)
    {
        var parts = new List<Part>();
        var composites = new List<int>();
        var polygon = 0;
        Collect(0, Matrix4x4.Identity, parts, composites, ref polygon);

        var removed = new HashSet<int>();
        var at = 0;
        // Reset on each call; SplitBox increments it.
        UnsplitBoxes = 0;
        foreach (var part in parts)
        {
            var taken = PlanPart(part, opening, out var gone);
            // Example: if the first part added 6 polygons, polygon 2 of a second part with
            // FirstPolygon 40 is reported as 48.
            foreach (var i in gone) removed.Add(part.FirstPolygon + at + i);
            at += taken;
        }
        return removed;
    }

    /// <summary>
    /// The three cutters share one grown point list. removed receives local indices, and the return
    /// value is the number of polygons added.
    /// </summary>
    private int PlanPart(Part part, Opening opening, out List<int> removed)
    {
        removed = [];
        var offset = part.Offset;
        var grown = new Corners(part);
        var added = new List<NewPolygon>();

        CutTriangles(part, opening, removed, added, grown);
        CutBoxes(part, opening, removed, added, grown);
        CutRoundShapes(part, opening, removed, added, grown);

        // Nothing added means no tables grow, even when removed is not empty (a sphere, or a box
        // fully inside the hole), because dropping alone needs no space.
        if (added.Count == 0) return 0;
        if (U8(offset + TypeOffset) != GeometryBvh || U64(offset + OctantsPointer) != 0)
            throw new InvalidDataException(
                "Ce morceau de collision n'a pas d'arbre de recherche : il ne peut pas être percé.");
        if (grown.Points.Count > MaxVertices)
            throw new InvalidDataException("Trop de sommets dans ce morceau de collision pour le percer.");

        // removedCount lets WriteGrown size the tree for the polygons that will remain.
        WriteGrown(part, grown, added, removed.Count);
        return added.Count;
    }

    /* Les triangles coupés sont remplacés par ce qui reste autour de l'ouverture. Si l'ouverture
       traverse deux faces du mur, on ajoute ses côtés et, quand elle est entière, son dessus. */
    private void CutTriangles(Part part, Opening opening, List<int> removed, List<NewPolygon> added, Corners grown)
    {
        var triangles = new List<int>();
        var vertices = new List<ushort>();
        // triangles holds the local indices of kind-0 polygons, and vertices holds their corners
        // three by three, so list entry t owns vertices[3t] to vertices[3t+2].
        for (var i = 0; i < part.PolygonCount; i++)
        {
            var p = part.Polygons + i * TypeOffset;
            if ((U8(p) & 7) != 0) continue;
            triangles.Add(i);
            vertices.Add((ushort)(U16(p + 4) & MaxVertices));
            vertices.Add((ushort)(U16(p + 6) & MaxVertices));
            vertices.Add((ushort)(U16(p + 8) & MaxVertices));
        }
        if (triangles.Count == 0) return;

        // WallOpening returns positions in the triangle list to remove, new vertices as a list
        // position plus three weights over that triangle's corners, and index triples over those
        // new vertices.
        var cut = WallOpening.Cut(part.Points, vertices, opening);
        if (cut.IsEmpty) return;
        removed.AddRange(cut.Removed.Select(t => triangles[t]));

        var mixed = new int[cut.Vertices.Count];
        for (var i = 0; i < cut.Vertices.Count; i++)
        {
            var (vertex, weights) = cut.Vertices[i];
            // Each new vertex is the weighted mix of its triangle's corners and takes the colour
            // of the heaviest one.
            mixed[i] = grown.Mix([
                (vertices[vertex * 3], weights.X), (vertices[vertex * 3 + 1], weights.Y), (vertices[vertex * 3 + 2], weights.Z)]);
        }
        // Each new triangle copies the record of the original triangle its first vertex came from.
        for (var i = 0; i + 2 < cut.Indices.Count; i += 3)
            added.Add(new(triangles[cut.Vertices[cut.Indices[i]].Triangle],
                [mixed[cut.Indices[i]], mixed[cut.Indices[i + 1]], mixed[cut.Indices[i + 2]]]));

        // Only removed triangles facing along the opening's depth axis count: the normal's Z share
        // must reach 0.25 of its length in the opening frame. Their mean depths mark the two wall
        // faces, and their highest Y caps the sides.
        float low = float.MaxValue, high = float.MinValue, highest = 0;
        var sample = -1;
        var colour = 0;
        foreach (var t in cut.Removed)
        {
            var a = opening.Local(part.Points[vertices[t * 3]]);
            var b = opening.Local(part.Points[vertices[t * 3 + 1]]);
            var c = opening.Local(part.Points[vertices[t * 3 + 2]]);
            var normal = Vector3.Cross(b - a, c - a);
            if (normal.LengthSquared() < 1e-12f || MathF.Abs(normal.Z) / normal.Length() < 0.25f) continue;
            var z = (a.Z + b.Z + c.Z) / 3;
            low = MathF.Min(low, z);
            high = MathF.Max(high, z);
            highest = MathF.Max(highest, MathF.Max(a.Y, MathF.Max(b.Y, c.Y)));
            sample = triangles[t];
            colour = vertices[t * 3];
        }
        // Faces closer than 0.05 in depth mean a single surface, which gets no sides.
        if (sample < 0 || high - low < TwoFaces) return;
        var half = opening.Width * 0.5f;
        // The sides reach the opening's height, or stop lower where the removed wall ends lower.
        var top = MathF.Min(opening.Height, highest);

        // New points use their own position as shrunk position and take the colour of a corner of
        // the last facing triangle.
        int AddPoint(float x, float y, float z) => grown.Add(opening.World(x, y, z), opening.World(x, y, z), colour);
        // Each quad is split along a–c into two triangles whose corners run opposite to the
        // argument order.
        void AddQuad(int a, int b, int c, int d) { added.Add(new(sample, [a, c, b])); added.Add(new(sample, [a, d, c])); }
        var back0 = AddPoint(-half, 0, low); var back1 = AddPoint(half, 0, low);
        var back2 = AddPoint(-half, top, low); var back3 = AddPoint(half, top, low);
        var front0 = AddPoint(-half, 0, high); var front1 = AddPoint(half, 0, high);
        var front2 = AddPoint(-half, top, high); var front3 = AddPoint(half, top, high);

        // Left side at x = -half, right side at x = half; no bottom quad is made.
        AddQuad(back0, front0, front2, back2);
        AddQuad(front1, back1, back3, front3);
        // The top is closed only when the sides reach the full opening height, within 1e-3.
        if (top >= opening.Height - 1e-3f) AddQuad(back2, front2, front3, back3);
    }

    /// <summary>
    /// Each kind-3 box the opening crosses is removed and replaced by the pieces SplitBox returns.
    /// The shrunk box is cut with the same fractions so it stays matched to the main box.
    /// </summary>
    private void CutBoxes(Part part, Opening opening, List<int> removed, List<NewPolygon> added, Corners grown)
    {
        for (var i = 0; i < part.PolygonCount; i++)
        {
            var p = part.Polygons + i * TypeOffset;
            if ((U8(p) & 7) != 3) continue;
            var corners = new[] { I16(p + 4), I16(p + 6), I16(p + 8), I16(p + 10) };
            // Boxes with a negative or out-of-range corner are skipped.
            if (corners.Any(c => c < 0 || c >= part.Points.Length)) continue;

            var box = BoxOf(corners.Select(c => part.Points[c]).ToArray());
            var shrunk = part.ShrunkPoints is { } points ? BoxOf(corners.Select(c => points[c]).ToArray()) : box;
            var pieces = SplitBox(box, opening);
            if (pieces is null) continue;
            removed.Add(i);
            foreach (var (lo, hi) in pieces)
            {
                var at = BoxCorners(box, lo, hi);
                var shrunkAt = BoxCorners(shrunk, lo, hi);
                // New corners take the colour of the box's first corner.
                added.Add(new(i, Enumerable.Range(0, 4).Select(k => grown.Add(at[k], shrunkAt[k], corners[0])).ToArray()));
            }
        }
    }

    /// <summary>
    /// Inverse of BoxCorners: the four stored corners average to the center, and the midpoint of
    /// corner 0 with corner 1, 2 or 3, minus the center, gives half-axis 0, 1 or 2. Example:
    /// corners c+h0+h1+h2 and c+h0-h1-h2 average to c+h0.
    /// </summary>
    private static BoxShape BoxOf(Vector3[] c)
    {
        var center = (c[0] + c[1] + c[2] + c[3]) * 0.25f;
        return new(center, [(c[0] + c[1]) * 0.5f - center, (c[0] + c[2]) * 0.5f - center, (c[0] + c[3]) * 0.5f - center]);
    }

    /// <summary>
    /// lo and hi are per-axis fractions from -1 to 1 along the half-axes. The piece's center moves
    /// to their midpoint and its half-axes scale by half their span. Example: lo -1 and hi -0.5
    /// shift the center by -0.75 of that half-axis and scale it by 0.25. Corners come out in the
    /// order BoxOf expects.
    /// </summary>
    private static Vector3[] BoxCorners(BoxShape box, Vector3 lo, Vector3 hi)
    {
        var center = box.Center;
        var half = new Vector3[3];
        for (var k = 0; k < 3; k++)
        {
            center += box.Half[k] * ((lo[k] + hi[k]) * 0.5f);
            half[k] = box.Half[k] * ((hi[k] - lo[k]) * 0.5f);
        }
        return [center + half[0] + half[1] + half[2], center + half[0] - half[1] - half[2],
            center - half[0] + half[1] - half[2], center - half[0] - half[1] + half[2]];
    }

    /// <summary>
    /// Returns the pieces left around the hole as fraction ranges, an empty list when the hole
    /// covers the whole box, or null when the box stays as it is.
    /// </summary>
    private List<(Vector3, Vector3)>? SplitBox(BoxShape box, Opening opening)
    {
        // A flat axis can be neither normalized nor split.
        if (box.Half.Any(h => h.LengthSquared() < 1e-10f)) return null;

        var corners = BoxCorners(box, -Vector3.One, Vector3.One);
        // All eight corners: the four stored ones and their mirrors through the center.
        var cut = corners.Concat(corners.Select(c => 2 * box.Center - c)).Select(opening.Local).ToList();
        var half = opening.Width * 0.5f;
        // The corners' bounds in the opening frame must overlap the opening's box: x within
        // ±width/2, y within 0 to height, z within ±depth.
        if (cut.Max(c => c.X) <= -half || cut.Min(c => c.X) >= half || cut.Max(c => c.Y) <= 0 ||
            cut.Min(c => c.Y) >= opening.Height || cut.Min(c => c.Z) > opening.Depth || cut.Max(c => c.Z) < -opening.Depth)
            return null;

        var axes = new[] { 0, 1, 2 };
        // through is the axis most parallel to the opening normal, up is the remaining one closest
        // to world Z, and across is the last; since the indices sum to 3, subtraction finds it.
        var through = axes.MaxBy(k => MathF.Abs(Vector3.Dot(Vector3.Normalize(box.Half[k]), opening.Normal)));
        var up = axes.Where(k => k != through).MaxBy(k => MathF.Abs(Vector3.Normalize(box.Half[k]).Z));
        var across = 3 - through - up;

        // acos(0.97) is about 14 degrees, so boxes tilted more than that from the normal stay
        // whole.
        if (MathF.Abs(Vector3.Dot(Vector3.Normalize(box.Half[through]), opening.Normal)) < AxisAlignment)
        {
            UnsplitBoxes++;
            return null;
        }

        var window = new[]
        {
            opening.World(-half, 0, 0), opening.World(half, 0, 0),
            opening.World(half, opening.Height, 0), opening.World(-half, opening.Height, 0),
        };
        // Projects a point onto half-axis k, so -1 and 1 are the box faces. Example: a point 0.5
        // along a half-axis of length 2 gives 0.25.
        float fraction(int k, Vector3 point) => Vector3.Dot(point - box.Center, box.Half[k]) / box.Half[k].LengthSquared();
        // The hole's range on the across and up axes is the span of the opening's four corners,
        // clamped to the box.
        var acrossLow = Math.Max(window.Min(p => fraction(across, p)), -1);
        var acrossHigh = Math.Min(window.Max(p => fraction(across, p)), 1);
        var upLow = Math.Max(window.Min(p => fraction(up, p)), -1);
        var upHigh = Math.Min(window.Max(p => fraction(up, p)), 1);
        // No overlap in the face plane means the box stays.
        if (acrossLow >= acrossHigh || upLow >= upHigh) return null;

        List<(Vector3, Vector3)> pieces = [];
        void Add(float acrossLo, float acrossHi, float upLo, float upHi)
        {
            // Pieces shorter than MinPiece in world length along across or up are skipped.
            if ((acrossHi - acrossLo) * box.Half[across].Length() < MinPiece ||
                (upHi - upLo) * box.Half[up].Length() < MinPiece) return;
            var min = new Vector3(-1);
            var max = Vector3.One;
            min[across] = acrossLo; max[across] = acrossHi;
            min[up] = upLo; max[up] = upHi;
            pieces.Add((min, max));
        }

        // Left and right full-height strips first, then the parts below and above the hole within
        // its width; the through axis always spans -1 to 1. Example: a hole from -0.25 to 0.25
        // across a half-axis of length 2 leaves side strips 1.5 wide.
        Add(-1, acrossLow, -1, 1);
        Add(acrossHigh, 1, -1, 1);
        Add(acrossLow, acrossHigh, -1, upLow);
        Add(acrossLow, acrossHigh, upHigh, 1);
        return pieces;
    }

    /* Sphères, capsules et cylindres qui touchent l'ouverture sont retirés ; pour les capsules et
       les cylindres, on garde les portions d'axe de part et d'autre de l'ouverture. */
    private void CutRoundShapes(Part part, Opening opening, List<int> removed, List<NewPolygon> added, Corners grown)
    {
        for (var i = 0; i < part.PolygonCount; i++)
        {
            var p = part.Polygons + i * TypeOffset;
            var kind = U8(p) & 7;
            if (kind is not (1 or 2 or 4)) continue;
            var first = U16(p + 2);
            // A sphere uses its one point as both ends, which turns the segment test into a point
            // test.
            var second = kind == 1 ? first : U16(p + 8);
            if (first >= part.Points.Length || second >= part.Points.Length) continue;
            // Negative radii count as 0.
            var radius = MathF.Max(F32(p + 4), 0);
            if (SegmentInside(opening, opening.Local(part.Points[first]), opening.Local(part.Points[second]), radius) is not { } span) continue;

            removed.Add(i);
            // Spheres are removed with nothing in their place.
            if (kind == 1) continue;
            var length = Vector3.Distance(part.Points[first], part.Points[second]);
            // Keeps the pieces before entry and after exit, with from and to as fractions along
            // the axis. Example: enter 0.375 on a 4-unit axis keeps a 1.5-unit piece from the
            // first end.
            foreach (var (from, to) in new[] { (0f, span.Enter), (span.Leave, 1f) })
            {
                if ((to - from) * length < MinPiece) continue;
                // Both ends of a kept piece become new points, even at fraction 0 or 1.
                var on = grown.Mix([(first, 1 - from), (second, from)]);
                var end = grown.Mix([(first, 1 - to), (second, to)]);
                added.Add(new(i, [on, end]));
            }
        }
    }

    /* Portion du segment, en fractions de sa longueur, qui se trouve dans la boîte de l'ouverture
       grandie du rayon. */
    private static (float Enter, float Leave)? SegmentInside(Opening opening, Vector3 a, Vector3 b, float radius)
    {
        // Slab clipping: on each axis the segment's parameter range inside the grown box narrows
        // the running enter and leave. Example: X from -2 to 2, width 1 and radius 0 give the slab
        // 0.375 to 0.625; with Y and Z inside, the result is (0.375, 0.625).
        var half = opening.Width * 0.5f + radius;
        var low = new Vector3(-half, -radius, -opening.Depth);
        var high = new Vector3(half, opening.Height + radius, opening.Depth);
        float enter = 0, leave = 1;
        var direction = b - a;
        for (var k = 0; k < 3; k++)
        {
            // A segment parallel to this axis is either inside for every parameter or outside for
            // every parameter.
            if (MathF.Abs(direction[k]) < 1e-9f)
            {
                if (a[k] < low[k] || a[k] > high[k]) return null;
                continue;
            }
            var (first, last) = ((low[k] - a[k]) / direction[k], (high[k] - a[k]) / direction[k]);
            enter = MathF.Max(enter, MathF.Min(first, last));
            leave = MathF.Min(leave, MathF.Max(first, last));
            // Touching at a single parameter value counts as no overlap.
            if (enter >= leave) return null;
        }
        return (enter, leave);
    }

    /// <summary>
    /// Queues the part's enlarged tables: all vertices (and shrunk ones), polygons with the added
    /// records after the old ones, the slot table, vertex colours and, for a tree, zeroed node and
    /// tree tables large enough for the later rebuild. Counts are written in place at once, while
    /// the pointers change only in WithAppended.
    /// </summary>
    private void WriteGrown(Part part, Corners grown, List<NewPolygon> added, int removedCount, bool refit = false)
    {
        var offset = part.Offset;
        var all = grown.Points;
        var allShrunk = grown.Shrunk;
        if (!Matrix4x4.Invert(part.Placement, out var toLocal))
            throw new InvalidDataException("Placement d'un morceau de collision non inversible.");

        /* Les nouveaux sommets sont quantifiés dans le cube du morceau. Avec refit, ce cube est
           recalculé sur tous les points, et tous les sommets sont réécrits. */
        var quantum = Vec3(offset + QuantumOffset);
        var center = Vec3(offset + CenterOffset);
        // Quantized runs after the refit block below and reads center and quantum when it runs, so
        // the refit values apply.
        byte[] Quantized(IReadOnlyList<Vector3> all, int from)
        {
            var result = new byte[all.Count * 6];
            // Without refit, old vertices keep their stored bytes and only new ones are encoded,
            // clamped to the existing cube; with refit every vertex is encoded afresh.
            var kept = refit ? 0 : part.Points.Length;
            _data.AsSpan(from, kept * 6).CopyTo(result);
            for (var j = kept; j < all.Count; j++)
            {
                var q = Vector3.Clamp((Vector3.Transform(all[j], toLocal) - center) / quantum, new(-QuantizedRange), new(QuantizedRange));
                BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(j * 6), (short)MathF.Round(q.X));
                BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(j * 6 + 2), (short)MathF.Round(q.Y));
                BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(j * 6 + 4), (short)MathF.Round(q.Z));
            }
            return result;
        }
        if (refit)
        {
            // The refit cube spans main and shrunk points in the node's own frame.
            var local = (allShrunk is null ? all : all.Concat(allShrunk)).Select(p => Vector3.Transform(p, toLocal)).ToList();
            var low = new Vector3(float.MaxValue);
            var high = new Vector3(float.MinValue);
            foreach (var p in local) { low = Vector3.Min(low, p); high = Vector3.Max(high, p); }
            center = (low + high) / 2;
            quantum = Vector3.Max((high - low) / 2 / QuantizedRange, new(1e-6f));
            WriteVec3(offset + QuantumOffset, quantum);
            WriteVec3(offset + CenterOffset, center);
        }

        var total = part.PolygonCount + added.Count;
        var polygons = new byte[total * TypeOffset];
        // Old records are copied unchanged and added ones follow, so existing polygons keep their
        // local indices.
        _data.AsSpan(part.Polygons, part.PolygonCount * TypeOffset).CopyTo(polygons);
        var materialsPointer = Resolve(U64(offset + PolygonMaterialsPointer), part.PolygonCount, 1);
        var indices = new byte[total];
        if (materialsPointer >= 0) _data.AsSpan(materialsPointer, part.PolygonCount).CopyTo(indices);
        for (var i = 0; i < added.Count; i++)
        {
            var (source, extra) = added[i];
            var entry = polygons.AsSpan((part.PolygonCount + i) * TypeOffset, TypeOffset);
            // An added record starts as a copy of its source polygon, which keeps kind-specific
            // fields such as the radius at +4 for two-corner shapes.
            _data.AsSpan(part.Polygons + source * TypeOffset, TypeOffset).CopyTo(entry);
            /* Deux coins : capsule ou cylindre raccourci. Trois : triangle, son aire en tête et
               sans voisins. Quatre : boîte. */
            if (extra.Length == 2)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(entry[2..], (ushort)extra[0]);
                BinaryPrimitives.WriteUInt16LittleEndian(entry[8..], (ushort)extra[1]);
            }
            else if (extra.Length == 3)
            {
                var a = all[extra[0]]; var b = all[extra[1]]; var c = all[extra[2]];
                // The area fills bytes 0 to 3, and its low three bits share byte 0 with the kind.
                // Clearing them marks the record as a triangle at a negligible cost to the area.
                BinaryPrimitives.WriteSingleLittleEndian(entry, Vector3.Cross(b - a, c - a).Length() * 0.5f);
                entry[0] &= 0xF8;
                for (var v = 0; v < 3; v++) BinaryPrimitives.WriteUInt16LittleEndian(entry[(4 + 2 * v)..], (ushort)extra[v]);
                // Neighbour slots at +10, +12 and +14 get 0xFFFF, meaning no neighbour.
                for (var v = 0; v < 3; v++) BinaryPrimitives.WriteUInt16LittleEndian(entry[(10 + 2 * v)..], 0xFFFF);
            }
            else
            {
                for (var j = 0; j < 4; j++) BinaryPrimitives.WriteInt16LittleEndian(entry[(4 + 2 * j)..], (short)extra[j]);
            }
            // The new polygon inherits its source's material slot; AddTriangles replaces it
            // afterwards.
            indices[part.PolygonCount + i] = indices[source];
        }

        _appended.Add((offset + VerticesPointer, Quantized(all, part.Vertices)));
        // The count is updated now, while the pointer still names the old, shorter table until
        // WithAppended runs.
        W32(offset + VerticesCount, (uint)all.Count);
        if (part.Shrunk >= 0 && allShrunk is not null)
        {
            _appended.Add((offset + ShrunkVerticesPointer, Quantized(allShrunk, part.Shrunk)));
            // The shrunk count equals the main count because both lists grow together.
            W32(offset + ShrunkVerticesCount, (uint)all.Count);
        }
        _appended.Add((offset + PolygonsPointer, polygons)); W32(offset + PolygonsCount, (uint)total);
        _appended.Add((offset + PolygonMaterialsPointer, indices));

        // Colours take 4 bytes per vertex. Each added vertex copies the colour of the original
        // vertex recorded in ColourOf.
        var coloursPointer = Resolve(U64(offset + VertexColoursPointer), part.Points.Length, 4);
        if (coloursPointer >= 0)
        {
            var colours = new byte[all.Count * 4];
            _data.AsSpan(coloursPointer, part.Points.Length * 4).CopyTo(colours);
            for (var i = part.Points.Length; i < all.Count; i++)
                _data.AsSpan(coloursPointer + grown.ColourOf[i - part.Points.Length] * 4, 4).CopyTo(colours.AsSpan(i * 4));
            _appended.Add((offset + VertexColoursPointer, colours));
        }

        /* L'arbre n'est pas encore réécrit : on lui réserve ici des tables assez grandes pour
           qu'il puisse être refait avec les surfaces ajoutées. */
        var bvh = Resolve(U64(offset + GeometryBvhPointer), 1, 0x80);
        if (bvh < 0) return;
        // At least one, so the builder always has an item to measure.
        var kept = Math.Max(total - removedCount, 1);
        /* Une boîte factice par surface gardée suffit à mesurer la place de l'arbre. */
        var items = new List<(Vector3 Low, Vector3 High)>();
        items.AddRange(Enumerable.Repeat((Vector3.Zero, Vector3.One), kept));
        // Threshold 4 with reordering matches the first attempt WriteTree makes for
        // RemoveFromGeometry.
        var rebuilt = BvhBuilder.Build(items, 4, true);
        // Capacities never shrink: an existing larger capacity is kept.
        var nodes = Math.Max((int)U32(bvh + BvhNodesCapacity), rebuilt.Nodes.Count);
        var trees = Math.Max((int)U16(bvh + BvhTreesCapacity), rebuilt.Trees.Count);
        if (trees > ushort.MaxValue)
            throw new InvalidDataException("L'arbre de recherche de la collision serait trop grand.");

        // BvhNodesPointer is 0, so the tree header's own offset is the pointer field. Node records
        // are 16 bytes each.
        _appended.Add((bvh, new byte[nodes * TypeOffset])); W32(bvh + BvhNodesCapacity, (uint)nodes);
        // The tree table grows only when the tree already has one.
        if (U64(bvh + BvhTreesPointer) != 0) { _appended.Add((bvh + BvhTreesPointer, new byte[trees * TypeOffset])); W16(bvh + BvhTreesCapacity, (ushort)trees); }
    }

    /// <summary>
    /// Drops the listed global polygons and rebuilds trees, walking in Collect's order. Returns
    /// true when the node ends with no polygons, so its composite removes it; other node kinds are
    /// always kept.
    /// </summary>
    public bool Remove(int o, IReadOnlySet<int> removed, ref int polygon)
    {
        switch (U8(o + TypeOffset))
        {
            case Geometry or GeometryBvh: return RemoveFromGeometry(o, removed, ref polygon);
            case Composite: return RemoveFromComposite(o, removed, ref polygon);
            default: return false;
        }
    }

    private bool RemoveFromComposite(int o, IReadOnlySet<int> removed, ref int polygon)
    {
        var count = U16(o + ChildrenCount1);
        var children = Resolve(U64(o + ChildrenPointer), count, 8);
        List<int> keep = [];
        for (var i = 0; i < count; i++)
        {
            var child = Resolve(U64(children + i * 8), 1, 0x70);
            // An emptied child is dropped; children that cannot be resolved stay in place.
            if (child >= 0 && Remove(child, removed, ref polygon)) continue;
            keep.Add(i);
        }
        // With no child dropped, the tables and the composite tree stay as they are, although the
        // children were already processed.
        if (keep.Count == count) return false;

        var pointers = new HashSet<int>();
        /* Chaque table par enfant est resserrée sur les enfants gardés. */
        var tables = new[]
        {
            (ChildrenPointer, 8), (Transforms1Pointer, 64), (Transforms2Pointer, 64),
            (ChildBoxesPointer, 32), (ChildFlags1Pointer, 8), (ChildFlags2Pointer, 8),
        };
        foreach (var (pointerAt, size) in tables)
        {
            var table = Resolve(U64(o + pointerAt), count, size);
            // A table shared by two pointer fields is compacted only once, since a second pass
            // would shift its entries again.
            if (table < 0 || !pointers.Add(table)) continue;
            for (var i = 0; i < keep.Count; i++)
                _data.AsSpan(table + keep[i] * size, size).CopyTo(_data.AsSpan(table + i * size, size));
            // The freed tail is zeroed.
            _data.AsSpan(table + keep.Count * size, (count - keep.Count) * size).Clear();
        }
        W16(o + ChildrenCount1, (ushort)keep.Count);
        W16(o + ChildrenCount2, (ushort)keep.Count);

        var bvh = Resolve(U64(o + CompositeBvhPointer), 1, 0x80);
        if (bvh >= 0)
        {
            /* L'arbre est refait sur les boîtes des enfants gardés. */
            var boxes = Resolve(U64(o + ChildBoxesPointer), keep.Count, 32);
            if (boxes < 0 && keep.Count > 0) throw new InvalidDataException("Boîtes des morceaux de collision absentes.");
            var items = Enumerable.Range(0, keep.Count).Select(j => (Vec3(boxes + j * 0x20), Vec3(boxes + j * 0x20 + 0x10))).ToList();
            WriteTree(bvh, items, threshold: 1, reorder: false);
        }

        // A composite is never reported empty, even with no children left.
        return false;
    }

    /// <summary>
    /// Compacts the polygon records and slot table, in the order the rebuilt tree asks for when the
    /// part has one, and renumbers triangle neighbours to match.
    /// </summary>
    private bool RemoveFromGeometry(int o, IReadOnlySet<int> removed, ref int polygon)
    {
        var count = (int)U32(o + PolygonsCount);
        var first = polygon; polygon += count;
        List<int> kept = [];
        for (var i = 0; i < count; i++) if (!removed.Contains(first + i)) kept.Add(i);
        // No removal and no rewritten frame leave nothing to do.
        if (kept.Count == count && !_rebuild.Contains(o)) return false;
        var polygons = Resolve(U64(o + PolygonsPointer), count, TypeOffset);
        var materialsPointer = Resolve(U64(o + PolygonMaterialsPointer), count, 1);
        var hasTree = U8(o + TypeOffset) == GeometryBvh;
        var bvh = hasTree ? Resolve(U64(o + GeometryBvhPointer), 1, 0x80) : -1;

        var order = Enumerable.Range(0, kept.Count).ToArray();
        if (bvh >= 0)
        {
            var boxes = kept.Select(i => PolygonBox(o, polygons + i * TypeOffset)).ToList();
            // WriteTree returns a permutation of positions in kept: new polygon k becomes
            // kept[order[k]].
            order = WriteTree(bvh, boxes, threshold: 4, reorder: true);
        }

        // Snapshots are needed because the loop writes into the same tables it reads.
        var old = _data.AsSpan(polygons, count * TypeOffset).ToArray();
        var oldMaterials = materialsPointer >= 0 ? _data.AsSpan(materialsPointer, count).ToArray() : null;
        var newOf = new int[count];
        Array.Fill(newOf, -1);
        // newOf maps old local indices to new ones, with -1 for removed polygons. Example:
        // removing polygon 1 of 0..3 with identity order gives {0, -1, 1, 2}.
        for (var newIndex = 0; newIndex < order.Length; newIndex++) newOf[kept[order[newIndex]]] = newIndex;

        for (var newIndex = 0; newIndex < order.Length; newIndex++)
        {
            var oldIndex = kept[order[newIndex]];
            var entry = polygons + newIndex * TypeOffset;
            old.AsSpan(oldIndex * TypeOffset, TypeOffset).CopyTo(_data.AsSpan(entry, TypeOffset));
            /* Les triangles gardent les indices de leurs voisins : ils suivent le nouvel ordre. */
            if ((old[oldIndex * TypeOffset] & 7) == 0)
                for (var v = 10; v <= 14; v += 2)
                {
                    var vertex = U16(entry + v);
                    // A neighbour that was removed or is out of range becomes 0xFFFF.
                    W16(entry + v, vertex < count && newOf[vertex] >= 0 ? (ushort)newOf[vertex] : (ushort)0xFFFF);
                }
            if (oldMaterials is not null) _data[materialsPointer + newIndex] = oldMaterials[oldIndex];
        }
        _data.AsSpan(polygons + order.Length * TypeOffset, (count - order.Length) * TypeOffset).Clear();
        if (materialsPointer >= 0) _data.AsSpan(materialsPointer + order.Length, count - order.Length).Clear();
        W32(o + PolygonsCount, (uint)order.Length);
        if (bvh >= 0 && order.Length == 0) { W32(bvh + BvhNodesCount, 0); W16(bvh + BvhTreesCount, 0); }
        // True makes the parent composite drop this node.
        return order.Length == 0;
    }

    /* Boîte d'une surface dans les coordonnées du morceau (points non transformés). */
    private (Vector3 Min, Vector3 Max) PolygonBox(int o, int p)
    {
        var vertexCount = (int)U32(o + VerticesCount);
        var vertices = Resolve(U64(o + VerticesPointer), vertexCount, 6);
        var quantum = Vec3(o + QuantumOffset);
        var center = Vec3(o + CenterOffset);
        // An index outside the table reads as the center.
        Vector3 V(int index) => (index >= 0 && index < vertexCount ? Vertex(vertices, index) * quantum : Vector3.Zero) + center;
        var points = new List<Vector3>();
        var extra = 0f;
        switch (U8(p) & 7)
        {
            case 0: points.AddRange([V(U16(p + 4) & 0x7FFF), V(U16(p + 6) & 0x7FFF), V(U16(p + 8) & 0x7FFF)]); break;
            case 1: points.Add(V(U16(p + 2))); extra = F32(p + 4); break;
            case 2 or 4: points.AddRange([V(U16(p + 2)), V(U16(p + 8))]); extra = F32(p + 4); break;
            case 3:
                var c = new[] { V(I16(p + 4)), V(I16(p + 6)), V(I16(p + 8)), V(I16(p + 10)) };
                var middle = (c[0] + c[1] + c[2] + c[3]) * 0.25f;
                points.AddRange(c);
                // A box contributes eight corners: the four stored ones and their mirrors through
                // the middle.
                points.AddRange(c.Select(c => 2 * middle - c));
                break;
        }
        Vector3 low = new(float.MaxValue), high = new(float.MinValue);
        foreach (var point in points) { low = Vector3.Min(low, point); high = Vector3.Max(high, point); }
        // Kinds with a radius widen the box by it on every side; unknown kinds give a zero box.
        return points.Count == 0 ? (Vector3.Zero, Vector3.Zero) :
            (low - new Vector3(extra), high + new Vector3(extra));
    }

    /// <summary>
    /// Largest leaf threshold WriteTree tries when it may reorder.
    /// </summary>
    private const int BvhThresholdCap = 32;

    /* Le seuil de feuille double, jusqu'à BvhThresholdCap quand l'ordre des surfaces peut changer,
       tant que l'arbre ne tient pas dans les tables réservées. */
    private int[] WriteTree(int bvh, List<(Vector3 Min, Vector3 Max)> items, int threshold, bool reorder)
    {
        // Capacities, not counts, bound the rebuild; the tables come from WriteGrown or from the
        // original file.
        var nodes = (int)U32(bvh + BvhNodesCapacity);
        var trees = U16(bvh + BvhTreesCapacity);
        var nodeData = Resolve(U64(bvh + BvhNodesPointer), nodes, TypeOffset);
        var treeData = Resolve(U64(bvh + BvhTreesPointer), trees, TypeOffset);
        // No items or no node table: counts are zeroed and an empty order is returned.
        if (items.Count == 0 || nodeData < 0)
        { W32(bvh + BvhNodesCount, 0); W16(bvh + BvhTreesCount, 0); return []; }

        BvhBuilder.Result? result = null;
        // Example: threshold 4 with reorder tries 4, 8, 16 and 32; without reorder only the given
        // threshold is tried.
        for (var seed = threshold; seed <= (reorder ? BvhThresholdCap : threshold); seed *= 2)
        {
            var built = BvhBuilder.Build(items, threshold: seed, reorder);
            // An absent tree table puts no limit on the tree count.
            if (built.Nodes.Count <= nodes && (treeData < 0 || built.Trees.Count <= trees)) { result = built; break; }
        }
        result = result ?? throw new InvalidDataException("L'arbre de recherche de la collision ne tient pas dans le fichier.");

        var center = Vec3(bvh + BvhCenter);
        var inverse = Vec3(bvh + BvhQuantumInverse);

        // Every reserved record is rewritten. Used ones get a quantized box, the first item at
        // +0x0C (the value of BvhNodesCapacity) and the item count at +0x0E; unused ones get 1 at
        // +0x0C.
        for (var i = 0; i < nodes; i++)
        {
            var at = nodeData + i * TypeOffset;
            _data.AsSpan(at, TypeOffset).Clear();
            if (i < result.Nodes.Count)
            {
                var n = result.Nodes[i];
                Quantize(at, n.Min, n.Max);
                W16(at + BvhNodesCapacity, (short)n.ItemId);
                W16(at + 0xE, (short)n.ItemCount);
            }
            else W16(at + BvhNodesCapacity, 1);
        }
        W32(bvh + BvhNodesCount, (uint)result.Nodes.Count);

        if (treeData >= 0)
        {
            for (var i = 0; i < trees; i++)
            {
                var at = treeData + i * TypeOffset;
                _data.AsSpan(at, TypeOffset).Clear();
                // Tree records keep their box and, at +0x0C and +0x0E, their first and end node.
                if (i < result.Trees.Count) { var t = result.Trees[i]; Quantize(at, t.Min, t.Max); W16(at + BvhNodesCapacity, (short)t.FirstNode); W16(at + 0xE, (short)t.EndNode); }
            }
            W16(bvh + BvhTreesCount, (ushort)result.Trees.Count);
        }
        return result.Order;

        // Boxes are mapped into the tree frame with a one-unit margin, then floored and ceiled
        // outward so the stored box contains the float box. Example: center 0 and inverse 100 turn
        // min 0.123 into 11 and max 0.5 into 51.
        void Quantize(int at, Vector3 min, Vector3 max)
        {
            var lowQ = Vector3.Clamp((min - center) * inverse - Vector3.One, new(-QuantizedRange), new(QuantizedRange));
            var highQ = Vector3.Clamp((max - center) * inverse + Vector3.One, new(-QuantizedRange), new(QuantizedRange));
            W16(at, (short)MathF.Floor(lowQ.X)); W16(at + 2, (short)MathF.Floor(lowQ.Y)); W16(at + 4, (short)MathF.Floor(lowQ.Z));
            W16(at + 6, (short)MathF.Ceiling(highQ.X)); W16(at + 8, (short)MathF.Ceiling(highQ.Y)); W16(at + 10, (short)MathF.Ceiling(highQ.Z));
        }
    }

    /// <summary>
    /// Every read and write passes this check, so a bad offset raises InvalidDataException instead
    /// of an index error.
    /// </summary>
    private Span<byte> At(int offset, int length)
    {
        if (offset < 0 || offset + length > _data.Length)
            throw new InvalidDataException($"Lecture hors du fichier de collision à 0x{offset:X}.");
        return _data.AsSpan(offset, length);
    }

    /// <summary>
    /// All values are little-endian.
    /// </summary>
    private byte U8(int o) => At(o, 1)[0];
    private ushort U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(At(o, 2));
    private short I16(int o) => BinaryPrimitives.ReadInt16LittleEndian(At(o, 2));
    private uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(At(o, 4));
    private ulong U64(int o) => BinaryPrimitives.ReadUInt64LittleEndian(At(o, 8));
    private float F32(int o) => BinaryPrimitives.ReadSingleLittleEndian(At(o, 4));
    private Vector3 Vec3(int o) => new(F32(o), F32(o + 4), F32(o + 8));
    private void W16(int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(At(o, 2), v);
    private void W16(int o, short v) => BinaryPrimitives.WriteInt16LittleEndian(At(o, 2), v);
    private void W32(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(At(o, 4), v);

    /* Les pointeurs du fichier portent 0x5 dans le quartet haut de leurs 32 bits ; le reste est
       la position dans le fichier. */
    private int Resolve(ulong pointer, long count, int size)
    {
        // A null pointer or a zero count means the table is absent (-1).
        if (pointer == 0 || count == 0) return -1;
        if ((pointer & 0xF0000000UL) != 0x50000000UL)
            throw new InvalidDataException($"Pointeur invalide dans le fichier de collision : 0x{pointer:X}.");
        // Example: 0x50001A40 resolves to offset 0x1A40.
        var offset = pointer - 0x50000000UL;
        // The whole table, count times size bytes, must fit in the array.
        if ((long)offset + count * size > _data.Length)
            throw new InvalidDataException("Données de collision hors du fichier.");
        return (int)offset;
    }

    /// <summary>
    /// Reads 64 bytes as four 16-byte rows, using only the first three floats of each and forcing
    /// the last column to (0,0,0,1). The translation is in the fourth row, as System.Numerics
    /// expects.
    /// </summary>
    private Matrix4x4 Transform(int o) => new(
        F32(o), F32(o + 4), F32(o + 8), 0,
        F32(o + 16), F32(o + 20), F32(o + 24), 0,
        F32(o + 32), F32(o + 36), F32(o + 40), 0,
        F32(o + 48), F32(o + 52), F32(o + 56), 1);

    /// <summary>
    /// The root node sits at offset 0.
    /// </summary>
    public (Vector3 Min, Vector3 Max) RootBox() => (Vec3(BoxMinOffset), Vec3(BoxMaxOffset));

    /// <summary>
    /// Returns -1 when the size bytes at o fall outside the file or the pointer at o + pointer is
    /// null; a malformed pointer still throws.
    /// </summary>
    public int Follow(int o, int size, int pointer, int targetSize)
    {
        if (o < 0 || o + size > _data.Length) return -1;
        return Resolve(U64(o + pointer), 1, targetSize);
    }

    /// <summary>
    /// Feeds every node's shapes to the builder, depth-first, with the same placement rule and
    /// polygon numbering as Collect. builder.Polygon is -1 for shapes that are not geometry
    /// polygons.
    /// </summary>
    public void Add(CollisionMeshBuilder builder, int o, Matrix4x4 transform, ref int polygon)
    {
        builder.Polygon = -1;
        switch (U8(o + TypeOffset))
        {
            case Geometry or GeometryBvh:
                AddGeometry(builder, o, transform, ref polygon);
                break;
            case Box:
                builder.AddBox(Vec3(o + BoxMinOffset), Vec3(o + BoxMaxOffset), transform, U8(o + MaterialIndexOffset));
                break;
            case Sphere:
                // The sphere's center is placed, but its radius is not scaled by the transform.
                builder.AddSphere(Vector3.Transform(Vec3(o + SphereCenterOffset), transform), F32(o + SphereRadiusOffset), U8(o + MaterialIndexOffset));
                break;
            case Composite:
                var count = U16(o + ChildrenCount1);
                var children = Resolve(U64(o + ChildrenPointer), count, 8);
                var edits = Resolve(TransformsOf(o), count, 64);
                for (var i = 0; i < count; i++)
                {
                    var child = Resolve(U64(children + i * 8), 1, 0x70);
                    if (child >= 0)
                        Add(builder, child, edits >= 0 ? Transform(edits + i * 64) : Matrix4x4.Identity, ref polygon);
                }
                break;
        }
    }

    private void AddGeometry(CollisionMeshBuilder builder, int o, Matrix4x4 transform, ref int polygon)
    {
        var count = (int)U32(o + PolygonsCount);
        var first = polygon; polygon += count;
        var vertexCount = (int)U32(o + VerticesCount);
        var polygons = Resolve(U64(o + PolygonsPointer), count, TypeOffset);
        var vertices = Resolve(U64(o + VerticesPointer), vertexCount, 6);
        // When tables are missing, the part's numbers are still consumed but nothing is emitted.
        if (polygons < 0 || vertices < 0) return;
        var quantum = Vec3(o + QuantumOffset);
        var center = Vec3(o + CenterOffset);
        // Out-of-range indices fall back to the center, as in PolygonBox.
        Vector3 Point(int index) =>
            Vector3.Transform((index >= 0 && index < vertexCount ? Vertex(vertices, index) * quantum : Vector3.Zero) + center, transform);

        var materialOf = Materials(o, count);
        var flagsOf = MaterialFlags(o, count);
        for (var i = 0; i < count; i++)
        {
            // builder.Polygon carries the global number, the same one Move, PlanOpening and Remove
            // use.
            builder.Polygon = first + i;
            var p = polygons + i * TypeOffset;
            var material = materialOf(i);
            builder.Flags = flagsOf(i);
            switch (U8(p) & 7)
            {
                case 0:
                    builder.AddTriangle(Point(U16(p + 4) & MaxVertices), Point(U16(p + 6) & MaxVertices), Point(U16(p + 8) & MaxVertices), material);
                    break;
                case 1:
                    builder.AddSphere(Point(U16(p + 2)), F32(p + 4), material);
                    break;
                case 2:
                    builder.AddCapsule(Point(U16(p + 2)), Point(U16(p + 8)), F32(p + 4), material);
                    break;
                case 3:
                    builder.AddBoxFromCorners(Point(I16(p + 4)), Point(I16(p + 6)), Point(I16(p + 8)), Point(I16(p + 10)), material);
                    break;
                case 4:
                    builder.AddCylinder(Point(U16(p + 2)), Point(U16(p + 8)), F32(p + 4), material);
                    break;
            }
        }
        // Reset so that shapes added later are not tagged with this part's last polygon.
        builder.Polygon = -1;
        builder.Flags = 0;
    }

    /// <summary>
    /// Each vertex is three signed shorts, 6 bytes.
    /// </summary>
    private Vector3 Vertex(int vertices, int index)
    {
        var at = vertices + index * 6;
        return new Vector3(I16(at), I16(at + 2), I16(at + 4));
    }

    /// <summary>
    /// Returns a lookup of each polygon's flags, taken from bytes 3 and 4 of its material entry,
    /// which are the bytes SetGeometryMaterials writes. Missing tables or out-of-range slots give
    /// 0.
    /// </summary>
    private Func<int, ushort> MaterialFlags(int o, int polygonCount)
    {
        int materialCount = U8(o + MaterialsCount);
        var materials = Resolve(U64(o + MaterialsPointer), Math.Max(materialCount, 1), MaterialEntrySize);
        var indices = Resolve(U64(o + PolygonMaterialsPointer), polygonCount, 1);
        return i =>
        {
            var slot = indices < 0 ? 0 : _data[indices + i];
            if (materials < 0 || slot >= materialCount) return 0;
            return (ushort)(_data[materials + slot * MaterialEntrySize + 3] | _data[materials + slot * MaterialEntrySize + 4] << 8);
        };
    }

    /// <summary>
    /// Same lookup as MaterialFlags, but returns byte 0 of the entry, the material.
    /// </summary>
    private Func<int, byte> Materials(int o, int polygonCount)
    {
        int materialCount = U8(o + MaterialsCount);
        var materials = Resolve(U64(o + MaterialsPointer), Math.Max(materialCount, 1), MaterialEntrySize);
        var indices = Resolve(U64(o + PolygonMaterialsPointer), polygonCount, 1);
        return i =>
        {
            var slot = indices < 0 ? 0 : _data[indices + i];
            if (materials < 0 || slot >= materialCount) return 0;
            return _data[materials + slot * MaterialEntrySize];
        };
    }

    /// <summary>
    /// One geometry node as Collect sees it: its offset, its placement, the global number of its
    /// first polygon, its table offsets, and its points decoded into the placement frame.
    /// </summary>
    private sealed class Part
    {
        public int Offset;
        public Matrix4x4 Placement;
        public int FirstPolygon;
        /// <summary>
        /// Set to 0 when the node's tables are missing.
        /// </summary>
        public int PolygonCount;
        public int Polygons;
        public int Vertices;
        public Vector3[] Points = [];
        /// <summary>
        /// Offset of the shrunk vertex table, or -1 when there is none.
        /// </summary>
        public int Shrunk = -1;
        public Vector3[]? ShrunkPoints;
        /// <summary>
        /// Set by Move when one of this part's points was transformed.
        /// </summary>
        public bool Changed;
    }

    /* Points du morceau et ceux qu'on lui ajoute ; pour chaque ajout, le sommet d'origine dont il
       reprend la couleur. */
    private sealed class Corners(Part part)
    {
        public readonly List<Vector3> Points = [.. part.Points];
        /// <summary>
        /// Null when the part has no shrunk points; shrunk positions passed to Add are then
        /// dropped.
        /// </summary>
        public readonly List<Vector3>? Shrunk = part.ShrunkPoints?.ToList();
        /// <summary>
        /// ColourOf[k] is the original vertex whose colour added point k, at index
        /// part.Points.Length + k, copies.
        /// </summary>
        public readonly List<int> ColourOf = [];

        /// <summary>
        /// Adds a point as the weighted sum of existing points, applying the same weights to their
        /// shrunk points, and takes the colour of the corner with the largest weight. Example:
        /// weights 0.7 and 0.3 on corners 4 and 9 copy corner 4's colour.
        /// </summary>
        public int Mix((int Corner, float Weight)[] mix)
        {
            var position = Vector3.Zero;
            var pulled = Vector3.Zero;
            foreach (var (corner, weight) in mix)
            {
                position += Points[corner] * weight;
                if (Shrunk is not null) pulled += Shrunk[corner] * weight;
            }
            return Add(position, pulled, mix.MaxBy(m => m.Weight).Corner);
        }

        public int Add(Vector3 point, Vector3 shrunk, int colourOf)
        {
            Points.Add(point); Shrunk?.Add(shrunk);
            // An index of an added point is followed to that point's own source, so entries name
            // original vertices. Example: with 10 original points, colourOf 12 takes ColourOf[2].
            ColourOf.Add(colourOf < part.Points.Length ? colourOf : ColourOf[colourOf - part.Points.Length]);
            return Points.Count - 1;
        }
    }

    /// <summary>
    /// Source is the local index of the polygon whose record serves as template; Corners are 2, 3
    /// or 4 indices into the grown point list.
    /// </summary>
    private readonly record struct NewPolygon(int Source, int[] Corners);
    /// <summary>
    /// A box as a center plus three half-axis vectors.
    /// </summary>
    private readonly record struct BoxShape(Vector3 Center, Vector3[] Half);
}
