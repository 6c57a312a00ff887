/*
 * Serializes a tree of collision shapes into a little-endian binary image in which buffer offsets
 * become virtual addresses counted from a base address. Write reserves a shape's block first, then
 * fills composite children (recursively) or geometry tables, so each parent block sits before the
 * data it points to, and every allocation is 16-byte aligned by Alloc. Bounding boxes computed
 * from vertices and children flow back up to fill each parent's shared header and its quantized
 * BVH tree. Build pads the root image to a power of two of at least 8192 bytes and wraps it in a
 * resource file, while BuildEmbedded returns the raw bytes for a caller-chosen base. Each entry
 * point creates a fresh builder whose buffer, used length and base address are shared by all
 * writers.
 */
namespace NodeRunner.Data.Native.Collisions;

/// <summary>
/// Assemblage d'un fichier YBN : le nœud racine <c>pgBaseBound</c>/<c>BoundComposite</c> et ses enfants.
/// </summary>
internal sealed partial class YbnBuilder
{
    private const int Version = 0x2B;  // 43

    // Adresse de base du segment système.
    private const ulong SystemBase = 0x5000_0000;

    /// <summary>
    /// Working buffer; Alloc grows it, and bytes never written stay zero, which is why absent
    /// pointers and unused fields need no explicit write.
    /// </summary>
    private byte[] _data = new byte[16 * 1024];
    private int _length;
    /// <summary>
    /// Base added to every offset by Pointer; Build keeps SystemBase, BuildEmbedded replaces it so
    /// pointers match where the block will be placed.
    /// </summary>
    private ulong _address = SystemBase;

    /// <summary>Vtables des formes.</summary>
    private static uint Vft(byte type) => type switch
    {
        BoundType.Box => 0x4062DD58,
        BoundType.Capsule => 0x4062BE78,
        BoundType.Cylinder => 0x40629678,
        BoundType.Disc => 0x40630048,
        BoundType.Sphere => 0x4062E108,
        BoundType.Geometry4 => 0x4062F268,
        BoundType.Geometry8 => 0x4062FAB8,
        BoundType.Composite => 0x4062BAA8,
        _ => 0x4062E108,
    };

    public static byte[] Build(XmlBound root)
    {
        var builder = new YbnBuilder();
        builder.Write(root, isRoot: true);

        // Rounds the image up to a power of two from 8192: a 20000-byte image gives 16384, still
        // too small, then 32768.
        int size = 8192;
        while (size < builder._length)
            size *= 2;

        var data = new byte[size];
        builder._data.AsSpan(0, builder._length).CopyTo(data);

        // The page flags are derived from the padded size, not from the used length, so they agree
        // with the array actually written.
        uint virtualFlags = 0x2000_0000 | Resources.MetaDocument.PageFlags(1, size);
        const uint physicalFlags = 0xB000_0000;
        return Resources.ResourceFile.Write(new(Version, virtualFlags, physicalFlags), data);
    }

    /// <summary>Bloc binaire d'une forme, sans en-tête de ressource, placé à l'adresse donnée.</summary>
    internal static byte[] BuildEmbedded(XmlBound root, ulong address)
    {
        // No resource header is written here, so the root block lands at offset 0 and its address
        // is exactly the given one.
        var builder = new YbnBuilder { _address = address };
        builder.Write(root, isRoot: false);
        return builder._data.AsSpan(0, builder._length).ToArray();
    }

    private int Alloc(int size)
    {
        // Rounds the start up to a multiple of 16: a used length of 0x75 gives offset 0x80, and
        // the gap stays zero.
        int o = (_length + 15) & ~15;   // alignement 16
        // A negative size is treated as zero, so the call still aligns the length without
        // reserving bytes.
        int end = o + Math.Max(size, 0);
        if (end > _data.Length)
            Array.Resize(ref _data, Math.Max(end, _data.Length * 2));
        _length = end;
        return o;
    }

    /// <summary>Adresse virtuelle d'un décalage du tampon.</summary>
    private ulong Pointer(int offset) => _address + (ulong)offset;

    private Span<byte> At(int o, int n) => _data.AsSpan(o, n);

    private void U8(int o, byte v) => _data[o] = v;

    private void U16(int o, int v)
        => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(At(o, 2), (ushort)v);

    private void U32(int o, uint v)
        => System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(At(o, 4), v);

    private void U64(int o, ulong v)
        => System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(At(o, 8), v);

    private void F32(int o, float v)
        => System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(At(o, 4), v);

    private void Vec3(int o, System.Numerics.Vector3 v)
    {
        F32(o, v.X);
        F32(o + 4, v.Y);
        F32(o + 8, v.Z);
    }

    private void Vec4(int o, System.Numerics.Vector3 v, float w)
    {
        Vec3(o, v);
        F32(o + 12, w);
    }

    /// <summary>Taille du bloc d'une forme (en-tête partagé inclus).</summary>
    private static int BlockSize(byte type) => type switch
    {
        BoundType.Composite => 0xB0,
        BoundType.Geometry4 => 0x130,
        BoundType.Geometry8 => 0x150,
        BoundType.Capsule => 0x80,
        BoundType.Disc => 0x80,
        BoundType.Cylinder => 0x80,
        _ => 0x70,                    // sphères et boîtes
    };

    /// <summary>
    /// Écrit une forme (et ses enfants) ; renvoie le décalage de son bloc et sa boîte
    /// englobante, pour les boîtes du conteneur parent.
    /// </summary>
    private (int block, System.Numerics.Vector3 boxMin, System.Numerics.Vector3 boxMax) Write(XmlBound b, bool isRoot)
    {
        // Reserved before any child or table, so the root block is at offset 0 and child data
        // always follows its parent.
        int o = Alloc(BlockSize(b.Type));

        if (isRoot)
        {
            // The root's extra 0x18-byte record is allocated right after its block, and the
            // block's field at +8 points to it.
            int header = Alloc(0x18);
            U8(header + 8, 1);
            U64(o + 8, Pointer(header));
        }

        // First eight bytes: the type's vtable value and a constant 1; unknown types fall back to
        // the sphere vtable.
        U32(o, Vft(b.Type));
        U32(o + 4, 1);

        var boxMin = b.BoxMin;
        var boxMax = b.BoxMax;

        // Composites and geometries replace the input box with the one computed from their
        // content; other shapes keep the given box.
        if (b.Type == BoundType.Composite)
            (boxMin, boxMax) = WriteComposite(o, b);
        else if (b.Type is BoundType.Geometry4 or BoundType.Geometry8)
            (boxMin, boxMax) = WriteGeometry(o, b);

        bool geometric = b.Type is BoundType.Composite or BoundType.Geometry4 or BoundType.Geometry8;
        // For computed boxes the centre is the box middle; for box (-1,-2,-3)..(1,2,3) the centre
        // is 0 and the radius below is √14 ≈ 3.74, the distance to a corner.
        var center = geometric ? (boxMin + boxMax) * 0.5f : b.BoxCenter;

        // En-tête partagé.
        U8(o + 16, b.Type);
        F32(o + 20, geometric ? (boxMax - center).Length() : b.SphereRadius);
        Vec3(o + 32, boxMax);
        F32(o + 44, b.Margin);
        Vec3(o + 48, boxMin);
        U32(o + 60, b.UnkType);
        Vec3(o + 64, center);
        U8(o + 76, b.MaterialIndex);
        U8(o + 77, b.ProceduralId);
        // Packs room id in bits 0–4 and ped density in bits 5–7: room 3 and density 2 give 3 |
        // 2<<5 = 0x43; higher bits of either are dropped.
        U8(o + 78, (byte)((b.RoomId & 0x1F) | ((b.PedDensity & 0x7) << 5)));
        U8(o + 79, b.UnkFlags);
        Vec3(o + 80, geometric ? center : b.SphereCenter);
        U8(o + 92, b.PolyFlags);
        U8(o + 93, b.MaterialColourIndex);
        Vec3(o + 96, b.Inertia);
        F32(o + 108, b.Volume);

        return (o, boxMin, boxMax);
    }


    /// <summary>
    /// Écrit les enfants d'un composite et ses tables : pointeurs, matrices (deux copies), boîtes
    /// placées, drapeaux (deux copies) et l'arbre BVH des enfants. Renvoie la boîte des enfants
    /// placés ; sans enfant, celle donnée en entrée.
    /// </summary>
    private (System.Numerics.Vector3, System.Numerics.Vector3) WriteComposite(int o, XmlBound b)
    {
        int count = b.Children.Count;
        if (count == 0)
            return (b.BoxMin, b.BoxMax);

        // Six tables are reserved in a row before any child is written, so child blocks come after
        // all of them.
        int childrenAt = Alloc(count * 8);
        int transformsAt = Alloc(count * 64);
        int lastTransformsAt = Alloc(count * 64);
        int boxesAt = Alloc(count * 32);
        int flagsAt = Alloc(count * 8);
        int lastFlagsAt = Alloc(count * 8);

        var boxes = new List<(System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)>();
        // Sentinel box: if no child is written it stays inverted (min.X > max.X), which the check
        // after the loop detects.
        var min = new System.Numerics.Vector3(float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue);
        for (int i = 0; i < count; i++)
        {
            XmlBound? child = b.Children[i];
            // A missing child still gets an identity matrix, zero flags and a zero box in every
            // table.
            var m = child?.Transform ?? System.Numerics.Matrix4x4.Identity;
            var (lo, hi) = (System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero);
            // A None child keeps a null pointer and an empty box, so the others keep their index.
            if (child is not null)
            {
                var (block, childMin, childMax) = Write(child, isRoot: false);
                U64(childrenAt + i * 8, Pointer(block));
                (lo, hi) = TransformBox(childMin, childMax, m);
                min = System.Numerics.Vector3.Min(min, lo);
                max = System.Numerics.Vector3.Max(max, hi);
            }
            boxes.Add((lo, hi));

            // The same 64 bytes go to both matrix tables: each matrix row is stored as a 16-byte
            // vector, translation in the last row.
            foreach (int at in new[] { transformsAt + i * 64, lastTransformsAt + i * 64 })
            {
                Vec4(at, new(m.M11, m.M12, m.M13), m.M14);
                Vec4(at + 16, new(m.M21, m.M22, m.M23), m.M24);
                Vec4(at + 32, new(m.M31, m.M32, m.M33), m.M34);
                Vec4(at + 48, new(m.M41, m.M42, m.M43), m.M44);
            }
            // Each placed box takes 32 bytes, min at +0 and max at +16; the fourth float of each
            // half stays zero.
            Vec3(boxesAt + i * 32, lo);
            Vec3(boxesAt + i * 32 + 16, hi);
            foreach (int at in new[] { flagsAt + i * 8, lastFlagsAt + i * 8 })
            {
                U32(at, child?.Flags1 ?? 0);
                U32(at + 4, child?.Flags2 ?? 0);
            }
        }
        // Happens only when every child is null, since one written child makes min ≤ max.
        if (min.X > max.X)
            (min, max) = (b.BoxMin, b.BoxMax);

        U64(o + 0x70, Pointer(childrenAt));
        U64(o + 0x78, Pointer(transformsAt));
        U64(o + 0x80, Pointer(lastTransformsAt));
        U64(o + 0x88, Pointer(boxesAt));
        U64(o + 0x90, Pointer(flagsAt));
        U64(o + 0x98, Pointer(lastFlagsAt));
        // The count is stored twice, in both 16-bit fields that follow the six table pointers.
        U16(o + 0xA0, count);
        U16(o + 0xA2, count);
        // One child per leaf, in the children's own order, as BoundsFile rebuilds it.
        var tree = BvhBuilder.Build(boxes, threshold: 1, reorder: false);
        // The tree is quantized over the union of placed child boxes, the same box returned to the
        // parent.
        U64(o + 0xA8, Pointer(WriteTree(tree, min, max, tree.Nodes.Count)));
        return (min, max);
    }
    /// <summary>
    /// Validates the geometry, orders polygons (by BVH for Geometry8), then writes quantized
    /// vertices, 16-byte polygons, materials, colours and the tree, and fills the geometry part of
    /// the block; returns the box of all polygons in absolute coordinates.
    /// </summary>
    private (System.Numerics.Vector3, System.Numerics.Vector3) WriteGeometry(int o, XmlBound b)
    {
        var vertices = b.Vertices;

        // Vertex indices are stored in 16 bits with bit 15 used as a flag for triangles, so at
        // most 0x7FFF vertices fit.
        if (vertices.Count > 0x7FFF)
            throw new System.IO.InvalidDataException(
                    $"Trop de sommets dans une géométrie de collision ({vertices.Count}, 32 767 au plus).");

        if (b.Polygons.Count > 0x7FFF)
            throw new System.IO.InvalidDataException(
                    $"Trop de polygones dans une géométrie de collision ({b.Polygons.Count}, 32 767 au plus).");

        if (b.Materials.Count > 0xFF)
            throw new System.IO.InvalidDataException(
                    "Trop de matériaux dans une géométrie de collision (255 au plus).");

        foreach (var poly in b.Polygons)
        {
            // With no material listed, index 0 is still accepted, since one material slot is
            // always reserved below.
            if (poly.Material < 0 || poly.Material >= Math.Max(b.Materials.Count, 1))
                throw new System.IO.InvalidDataException(
                        $"Polygone avec un matériau inexistant (m=\"{poly.Material}\").");

            // Sommets référencés selon la primitive.
            int[] refs = poly.Kind switch
            {
                XmlPolygon.Triangle => [poly.V1, poly.V2, poly.V3],
                XmlPolygon.Sphere => [poly.V1],
                XmlPolygon.Box => [poly.V1, poly.V2, poly.V3, poly.V4],
                _ => [poly.V1, poly.V2],   // capsule, cylindre
            };

            foreach (int v in refs)
            {
                if (v < 0 || v >= vertices.Count)
                    throw new System.IO.InvalidDataException(
                            $"Polygone qui renvoie à un sommet inexistant ({v}).");
            }
        }

        // Boîtes des polygones en coordonnées absolues (centre de la géométrie ajouté).
        var center = b.GeometryCenter;

        // Boxes include GeometryCenter and primitive radii, while the stored vertices below stay
        // local.
        var polygons = b.Polygons.ToList();
        var boxes = polygons.Select(p => PolygonBox(p, vertices, center)).ToList();

        // Pour une géométrie à arbre BVH, les polygones et leurs boîtes sont
        // réordonnés selon l'arbre construit.
        BvhBuilder.Result? tree = null;

        if (b.Type == BoundType.Geometry8 && polygons.Count > 0)
        {
            tree = BvhBuilder.Build(boxes, threshold: 4, reorder: true);

            // tree.Order gives, for each new position, the original polygon index; polygons and
            // boxes are reordered together so index i matches in both.
            polygons = tree.Order.Select(i => b.Polygons[i]).ToList();
            boxes = tree.Order.Select(i => boxes[i]).ToList();
        }

        var boxMin = new System.Numerics.Vector3(float.MaxValue);
        var boxMax = new System.Numerics.Vector3(float.MinValue);

        foreach (var (lo, hi) in boxes)
        {
            boxMin = System.Numerics.Vector3.Min(boxMin, lo);
            boxMax = System.Numerics.Vector3.Max(boxMax, hi);
        }

        // Without polygons the sentinel box would remain inverted, so the input box is used
        // instead.
        if (boxes.Count == 0)
        {
            boxMin = b.BoxMin;
            boxMax = b.BoxMax;
        }

        // Quantification des sommets sur 16 bits signés.
        var extent = new System.Numerics.Vector3(1e-6f);

        // Per-axis largest absolute coordinate, at least 1e-6 so the quantum never reaches zero.
        foreach (var v in vertices)
            extent = System.Numerics.Vector3.Max(extent, System.Numerics.Vector3.Abs(v));

        // One quantum is the extent divided by 32767: with extent 10 on X, a vertex at -10 maps to
        // -32767 and one at 0 to 0.
        var quantum = extent / 32767f;

        // Sommets (6 o), quantifiés dans le repère local de la géométrie.
        int verticesAt = Alloc(vertices.Count * 6);

        for (int i = 0; i < vertices.Count; i++)
        {
            // Clamping keeps values in -32767..32767, so -32768 is never produced.
            var q = System.Numerics.Vector3.Clamp(
                System.Numerics.Vector3.Round(vertices[i] / quantum), new(-32767), new(32767));

            U16(verticesAt + i * 6, (short)q.X);
            U16(verticesAt + i * 6 + 2, (short)q.Y);
            U16(verticesAt + i * 6 + 4, (short)q.Z);
        }

        // Polygones par blocs de 16 o.
        int polysAt = Alloc(polygons.Count * 16);
        // Computed on the final, possibly reordered list, because neighbour values are positions
        // in that list.
        var neighbours = TriangleNeighbours(polygons);

        for (int i = 0; i < polygons.Count; i++)
        {
            var p = polygons[i];
            int at = polysAt + i * 16;

            switch (p.Kind)
            {
                case XmlPolygon.Triangle:
                    // aire · v1 v2 v3 · voisins.
                    var a = vertices[p.V1];
                    float area = System.Numerics.Vector3.Cross(vertices[p.V2] - a, vertices[p.V3] - a).Length() * 0.5f;

                    F32(at, area);
                    // Bit 15 of each vertex index carries that vertex's flag from bits 0, 1 and 2
                    // of VertexFlags.
                    U16(at + 4, p.V1 | ((p.VertexFlags & 1) != 0 ? 0x8000 : 0));
                    U16(at + 6, p.V2 | ((p.VertexFlags & 2) != 0 ? 0x8000 : 0));
                    U16(at + 8, p.V3 | ((p.VertexFlags & 4) != 0 ? 0x8000 : 0));
                    U16(at + 10, neighbours[i * 3]);
                    U16(at + 12, neighbours[i * 3 + 1]);
                    U16(at + 14, neighbours[i * 3 + 2]);
                    break;

                case XmlPolygon.Sphere:
                    U16(at + 2, p.V1);
                    F32(at + 4, p.Radius);
                    break;

                case XmlPolygon.Capsule:
                case XmlPolygon.Cylinder:
                    U16(at + 2, p.V1);
                    F32(at + 4, p.Radius);
                    U16(at + 8, p.V2);
                    break;

                case XmlPolygon.Box:
                    U16(at + 4, p.V1);
                    U16(at + 6, p.V2);
                    U16(at + 8, p.V3);
                    U16(at + 10, p.V4);
                    break;
            }

            // Written last, after every field: the low three bits of byte 0 hold the kind,
            // replacing the lowest bits of a triangle's area, while for the other kinds byte 0 was
            // still zero.
            _data[at] = (byte)((_data[at] & 0xF8) | p.Kind);
        }

        // Matériaux (8 o) : configuration, puis index.
        int materialCount = Math.Max(b.Materials.Count, 1);
        // At least four 8-byte entries are reserved even with fewer materials; the unused ones
        // stay zero.
        int materialsAt = Alloc(Math.Max(materialCount, 4) * 8);

        for (int i = 0; i < b.Materials.Count; i++)
        {
            U32(materialsAt + i * 8, b.Materials[i].Index);
            U32(materialsAt + i * 8 + 4, b.Materials[i].Colour);
        }

        // One byte per polygon, in the final order, giving each polygon's material index.
        int materialsIndexAt = Alloc(polygons.Count);

        for (int i = 0; i < polygons.Count; i++)
            _data[materialsIndexAt + i] = (byte)polygons[i].Material;

        int coloursAt = -1;
        var colours = b.MaterialColours;

        if (colours is { Count: > 0 })
        {
            // Colour entries beyond 255 are dropped, matching the byte-sized count stored at +289.
            coloursAt = Alloc(Math.Min(colours.Count, 0xFF) * 4);

            for (int i = 0; i < Math.Min(colours.Count, 0xFF); i++)
                U32(coloursAt + i * 4, colours[i]);
        }

        int colourIndexAt = -1;
        var vertexColours = b.VertexColours;

        // Vertex colours are written only when there is exactly one per vertex; otherwise the flag
        // at +130 stays 0 and the pointer stays null.
        if (vertexColours is { Count: > 0 } && vertexColours.Count == vertices.Count)
        {
            colourIndexAt = Alloc(vertexColours.Count * 4);

            for (int i = 0; i < vertexColours.Count; i++)
                U32(colourIndexAt + i * 4, vertexColours[i]);
        }

        // Empty tables get null pointers instead of addresses of zero-length allocations.
        U16(o + 130, colourIndexAt >= 0 ? 1 : 0);
        U32(o + 132, (uint)vertices.Count);
        U64(o + 136, polygons.Count > 0 ? Pointer(polysAt) : 0);
        Vec3(o + 144, quantum);
        F32(o + 156, b.UnkFloat1);
        Vec3(o + 160, center);
        F32(o + 172, b.UnkFloat2);
        U64(o + 176, vertices.Count > 0 ? Pointer(verticesAt) : 0);
        U64(o + 184, colourIndexAt >= 0 ? Pointer(colourIndexAt) : 0);
        U32(o + 208, (uint)vertices.Count);
        U32(o + 212, (uint)polygons.Count);
        U64(o + 240, Pointer(materialsAt));
        U64(o + 248, coloursAt >= 0 ? Pointer(coloursAt) : 0);
        U64(o + 280, polygons.Count > 0 ? Pointer(materialsIndexAt) : 0);
        U8(o + 288, (byte)Math.Min(b.Materials.Count, 0xFF));
        U8(o + 289, (byte)(coloursAt >= 0 ? Math.Min(b.MaterialColours!.Count, 0xFF) : 0));

        // Geometry4 gets no tree; Geometry8 always gets 0xFFFF at +320, and a tree pointer only
        // when it has polygons.
        if (b.Type == BoundType.Geometry8)
        {
            U16(o + 320, 0xFFFF);

            if (tree is not null)
                U64(o + 304, Pointer(WriteTree(tree, boxMin, boxMax, tree.Nodes.Count)));
        }

        return (boxMin, boxMax);
    }

    /// <summary>
    /// Écrit un arbre BVH quantifié (0x80 o, nœuds de 16 o, arbres de 16 o).
    /// Les encadrements recouvrent la géométrie d'un pas de quantification, de sorte que
    /// le test « boîte du nœud en premier » ne rejette jamais un polygone touché.
    /// <paramref name="nodeCapacity"/> est le nombre d'emplacements de nœuds réservés.
    /// </summary>
    private int WriteTree(BvhBuilder.Result tree, System.Numerics.Vector3 min, System.Numerics.Vector3 max, int nodeCapacity)
    {
        // Quantization is centred on the box: quantum is the larger half-extent per axis divided
        // by 32767, inverse its reciprocal.
        var center = (min + max) * 0.5f;
        var quantum = System.Numerics.Vector3.Max(System.Numerics.Vector3.Max(max - center, center - min),
                new System.Numerics.Vector3(1e-6f)) / 32767f;
        var inverse = System.Numerics.Vector3.One / quantum;

        void Box(int at, System.Numerics.Vector3 lo, System.Numerics.Vector3 hi)
        {
            // Each bound is pushed out by one quantum before rounding outward: with half-extent 10
            // (inverse 3276.7), lo = 5 gives 16383.5 - 1 = 16382.5, floored to 16382.
            var a = System.Numerics.Vector3.Clamp((lo - center) * inverse - System.Numerics.Vector3.One,
                    new(-32767), new(32767));
            var b = System.Numerics.Vector3.Clamp((hi - center) * inverse + System.Numerics.Vector3.One,
                    new(-32767), new(32767));

            U16(at, (short)System.MathF.Floor(a.X));
            U16(at + 2, (short)System.MathF.Floor(a.Y));
            U16(at + 4, (short)System.MathF.Floor(a.Z));
            U16(at + 6, (short)System.MathF.Ceiling(b.X));
            U16(at + 8, (short)System.MathF.Ceiling(b.Y));
            U16(at + 10, (short)System.MathF.Ceiling(b.Z));
        }

        // Header, node table and tree table are contiguous; the header offset is returned so the
        // caller stores its address.
        int header = Alloc(0x80);
        int nodesAt = Alloc(nodeCapacity * 16);
        int treesAt = Alloc(tree.Trees.Count * 16);

        for (int i = 0; i < nodeCapacity; i++)
        {
            int at = nodesAt + i * 16;

            if (i < tree.Nodes.Count)
            {
                var n = tree.Nodes[i];

                Box(at, n.Min, n.Max);
                U16(at + 12, n.ItemId);
                U16(at + 14, n.ItemCount);
            }
            else
            {
                U16(at + 12, 1);   // emplacement libre, aucun élément
            }
        }

        for (int i = 0; i < tree.Trees.Count; i++)
        {
            var t = tree.Trees[i];
            int at = treesAt + i * 16;

            Box(at, t.Min, t.Max);
            U16(at + 12, t.FirstNode);
            U16(at + 14, t.EndNode);
        }

        // Stored counts: used nodes, then reserved slots; the decoding vectors follow at +32, each
        // padded with a NaN fourth float.
        U64(header, Pointer(nodesAt));
        U32(header + 8, (uint)tree.Nodes.Count);
        U32(header + 12, (uint)nodeCapacity);
        Vec4(header + 32, min, float.NaN);
        Vec4(header + 48, max, float.NaN);
        Vec4(header + 64, center, float.NaN);
        Vec4(header + 80, inverse, float.NaN);
        Vec4(header + 96, quantum, float.NaN);
        U64(header + 112, tree.Trees.Count > 0 ? Pointer(treesAt) : 0);
        U16(header + 120, tree.Trees.Count);    // TreeCount1
        U16(header + 122, tree.Trees.Count);    // TreeCount2

        return header;
    }

    /// <summary>
    /// Triangles voisins par le côté partagé (65535 s'il n'y en a pas). Seuls les deux
    /// premiers triangles d'un côté sont reliés.
    /// </summary>
    private static int[] TriangleNeighbours(System.Collections.Generic.List<XmlPolygon> polygons)
    {
        // Three slots per polygon, one per edge; every slot starts at 65535, which non-triangles
        // and unshared edges keep.
        var result = new int[polygons.Count * 3];
        Array.Fill(result, 65535);

        var open = new System.Collections.Generic.Dictionary<(int, int), (int tri, int edge, int count)>();

        for (int t = 0; t < polygons.Count; t++)
        {
            if (polygons[t].Kind != XmlPolygon.Triangle)
                continue;

            int[] v = [polygons[t].V1, polygons[t].V2, polygons[t].V3];

            for (int e = 0; e < 3; e++)
            {
                int a = v[e], b = v[(e + 1) % 3];
                // Edges are keyed by sorted vertex pair, so (1,2) and (2,1) match whatever the
                // winding.
                var key = a < b ? (a, b) : (b, a);

                if (!open.TryGetValue(key, out var found))
                {
                    // Edge e runs from vertex e to vertex e+1: for triangle 0 = (0,1,2) edge 1 is
                    // (1,2), and triangle 1 = (2,1,3) edge 0 meets it.
                    open[key] = (t, e, 1);
                }
                else if (found.count == 1)
                {
                    // The second triangle links both ways: result[0*3+1] = 1 and result[1*3+0] = 0
                    // in the example above; count 2 blocks further links.
                    result[found.tri * 3 + found.edge] = t;
                    result[t * 3 + e] = found.tri;
                    open[key] = (found.tri, found.edge, 2);
                }
                // Plus de deux triangles par côté : géométrie dégénérée, on laisse 65535.
            }
        }

        return result;
    }

    /// <summary>Boîte d'un polygone : sommets, rayons et segments des primitives compris.</summary>
    private static (System.Numerics.Vector3, System.Numerics.Vector3) PolygonBox(
            XmlPolygon p, System.Collections.Generic.List<System.Numerics.Vector3> vertices,
            System.Numerics.Vector3 center)
    {
        // Vertices are shifted by the geometry centre so boxes are absolute, unlike the local
        // quantized vertices.
        System.Numerics.Vector3 V(int k) => vertices[k] + center;

        var points = new System.Collections.Generic.List<System.Numerics.Vector3>();
        float radius = 0f;

        switch (p.Kind)
        {
            case XmlPolygon.Triangle:
                points.AddRange([V(p.V1), V(p.V2), V(p.V3)]);
                break;

            case XmlPolygon.Sphere:
                points.Add(V(p.V1));
                radius = p.Radius;
                break;

            case XmlPolygon.Capsule:
            case XmlPolygon.Cylinder:
                points.AddRange([V(p.V1), V(p.V2)]);
                radius = p.Radius;
                break;

            case XmlPolygon.Box:
                var q = new[] { V(p.V1), V(p.V2), V(p.V3), V(p.V4) };
                // The four given corners are mirrored through their centroid, which adds the four
                // opposite corners of the box.
                var middle = (q[0] + q[1] + q[2] + q[3]) * 0.25f;
                points.AddRange(q);
                points.AddRange(q.Select(c => 2f * middle - c));
                break;
        }

        var min = new System.Numerics.Vector3(float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue);

        foreach (var point in points)
        {
            min = System.Numerics.Vector3.Min(min, point);
            max = System.Numerics.Vector3.Max(max, point);
        }

        // The radius is added on every axis: a sphere at (1,0,0) with radius 2 gives
        // (-1,-2,-2)..(3,2,2); it is 0 for triangles and boxes.
        return (min - new System.Numerics.Vector3(radius), max + new System.Numerics.Vector3(radius));
    }

    /// <summary>Boîte d'un enfant transformée par sa matrice affine.</summary>
    private static (System.Numerics.Vector3, System.Numerics.Vector3) TransformBox(
            System.Numerics.Vector3 min, System.Numerics.Vector3 max, System.Numerics.Matrix4x4 m)
    {
        // Identity needs no corner scan; the box is returned unchanged.
        if (m.IsIdentity)
            return (min, max);

        var boxMin = new System.Numerics.Vector3(float.MaxValue);
        var boxMax = new System.Numerics.Vector3(float.MinValue);

        // Bits 0, 1 and 2 of c pick min or max on X, Y and Z, covering all eight corners.
        for (int c = 0; c < 8; c++)
        {
            var corner = new System.Numerics.Vector3(
                (c & 1) != 0 ? max.X : min.X,
                (c & 2) != 0 ? max.Y : min.Y,
                (c & 4) != 0 ? max.Z : min.Z);

            // Uses the row-vector convention of System.Numerics, so the translation in M41..M43 is
            // applied to each corner.
            var p = System.Numerics.Vector3.Transform(corner, m);
            boxMin = System.Numerics.Vector3.Min(boxMin, p);
            boxMax = System.Numerics.Vector3.Max(boxMax, p);
        }

        return (boxMin, boxMax);
    }
}
