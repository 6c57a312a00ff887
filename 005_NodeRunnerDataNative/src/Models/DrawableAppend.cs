using System.Buffers.Binary;
using System.Numerics;

namespace NodeRunner.Data.Native.Models;

/// <summary>
/// Fait grandir un modèle (.ydr) : on ajoute des sommets et des triangles à ses
/// géométries. La partie système est recomposée derrière ce qu'on garde, les pointeurs
/// et les compteurs des tampons de sommets et d'indices sont relevés, et les volumes
/// englobants peuvent être élargis. Les sommets ajoutés sont déjà dans le format de la
/// géométrie qui les reçoit, les indices sur seize bits.
/// </summary>
public static class DrawableAppend
{
    /// <summary>Où vont les sommets et les indices de la partie qu'on ajoute.</summary>
    public sealed record Addition(
        DrawableReader.StoredGeometry Geometry,
        byte[] Vertices,
        ushort[] Indices);

    private const int MinPageSize = 8192;
    private const int MaxUnitSize = 16 * 1024 * 1024;
    private const int MaxUnits = 2047;
    private const ulong SystemBase = 0x50000000UL;

    /// <summary>Combien d'octets la partie système occupe.</summary>
    public static int SystemLength(FileSystem.ResourceHeader header) =>
        Archives.ResourcePages.Size(header.SystemFlags);

    /// <summary>
    /// Recopie les sommets et les indices des triangles choisis d'une géométrie. On les
    /// renumérote dans l'ordre où les sommets apparaissent.
    /// </summary>
    public static Addition Copy(
        ReadOnlySpan<byte> content, DrawableReader.StoredGeometry geometry, IEnumerable<int> triangles)
    {
        var map = new Dictionary<int, ushort>();
        var vertices = new List<byte>();
        var indices = new List<ushort>();
        foreach (var triangle in triangles)
        {
            for (var corner = 0; corner < 3; corner++)
            {
                var from = geometry.Indices[triangle * 3 + corner];
                if (!map.TryGetValue(from, out var to))
                {
                    // A new index is the number of vertices copied before it, so indices follow
                    // the order in which vertices first appear. A vertex used by several chosen
                    // triangles is copied only once.
                    map[from] = to = (ushort)map.Count;
                    vertices.AddRange(content.Slice(
                        geometry.VertexAt + from * geometry.Stride,
                        geometry.Stride));
                }
                indices.Add(to);
            }
        }
        return new Addition(geometry, [.. vertices], [.. indices]);
    }

    /// <summary>Six faces de quatre sommets et douze triangles, les faces orientées vers l'extérieur.</summary>
    public static (List<DrawableReader.VertexValues> Vertices, ushort[] Indices) Cube(
        Vector3 center, Vector3 size, bool perMetre)
    {
        (Vector3 normal, Vector3 across, Vector3 up)[] faces =
        [
            (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ),
            (-Vector3.UnitX, -Vector3.UnitY, Vector3.UnitZ),
            (Vector3.UnitY, -Vector3.UnitX, Vector3.UnitZ),
            (-Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ),
            (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY),
            (-Vector3.UnitZ, Vector3.UnitX, -Vector3.UnitY),
        ];
        return Faces(center, size, perMetre, faces);
    }

    /// <summary>Un rectangle dans le plan XY, tourné vers les Z positifs.</summary>
    public static (List<DrawableReader.VertexValues> Vertices, ushort[] Indices) Plane(
        Vector3 center, Vector2 size, bool perMetre) =>
        Faces(center, new Vector3(size, 0f), perMetre, [(Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY)]);

    private static (List<DrawableReader.VertexValues> Vertices, ushort[] Indices) Faces(
        Vector3 center, Vector3 size, bool perMetre,
        (Vector3 normal, Vector3 across, Vector3 up)[] faces)
    {
        var half = size * 0.5f;
        float Extent(Vector3 axis) => MathF.Abs(Vector3.Dot(axis, half));

        var vertices = new List<DrawableReader.VertexValues>();
        var triangles = new List<ushort>();
        foreach (var (normal, across, up) in faces)
        {
            var (a, v) = (Extent(across), Extent(up));
            // In perMetre mode the texture repeats once per metre, so the UV span equals the face
            // size. For example, a 4 × 2 face gets UVs from 0 to 4 and from 0 to 2. The 0.01 floor
            // keeps a flat face from getting a zero span.
            var repeat = perMetre ? new Vector2(Math.Max(2f * a, 0.01f), Math.Max(2f * v, 0.01f)) : Vector2.One;
            var baseIndex = vertices.Count;
            foreach (var (sign, updown) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                vertices.Add(new(
                    center + normal * Extent(normal) + across * (sign * a) + up * (updown * v),
                    normal,
                    new((sign + 1f) * 0.5f * repeat.X, (1f - updown) * 0.5f * repeat.Y),
                    Vector4.One,
                    new Vector4(across, 1f)));
            }
            // Each face becomes two triangles, (0,1,2) and (0,2,3), which share the diagonal from
            // corner 0 to corner 2.
            triangles.AddRange([
                (ushort)baseIndex, (ushort)(baseIndex + 1), (ushort)(baseIndex + 2),
                (ushort)baseIndex, (ushort)(baseIndex + 2), (ushort)(baseIndex + 3),
            ]);
        }
        return (vertices, [.. triangles]);
    }

    /// <summary>Encode des sommets dans le format de la géométrie, son premier sommet
    /// servant de modèle ; null si ce format n'est pas connu.</summary>
    public static Addition? Make(
        ReadOnlySpan<byte> content, DrawableReader.StoredGeometry geometry,
        IReadOnlyList<DrawableReader.VertexValues> vertices, ushort[] indices)
    {
        var layout = geometry.Vertices;
        // The first stored vertex serves as the model for the encoding, so a part with no vertices
        // or no known layout cannot be encoded.
        if (layout is null || geometry.VertexAt < 0 || geometry.VertexCount == 0)
        {
            return null;   // une partie dont le format est inconnu : on ne la réécrit pas.
        }
        var encoded = layout.Make(content.Slice(geometry.VertexAt, geometry.Stride), vertices);
        return encoded is null ? null : new Addition(geometry, encoded, indices);
    }

    /// <summary>
    /// Reconstruit la partie système avec les ajouts : la table des pages, puis les
    /// sommets et les indices des géométries touchées sont reposés derrière la partie
    /// gardée, leurs pointeurs et leurs compteurs relevés, et les flags système
    /// recalculés. La partie graphique est recopiée telle quelle.
    /// </summary>
    public static (FileSystem.ResourceHeader Header, byte[] Content) Apply(
        FileSystem.ResourceHeader header, byte[] content, int systemKept,
        IReadOnlyList<DrawableReader.StoredGeometry> all, IReadOnlyList<Addition> additions)
    {
        // These two versions are refused before any change is made.
        if (header.Version is 159 or 171)
        {
            throw new InvalidDataException(
                "Les modèles de GTA V Enhanced ne peuvent pas encore être agrandis.");
        }
        var systemLength = Archives.ResourcePages.Size(header.SystemFlags);
        var graphicsLength = Archives.ResourcePages.Size(header.GraphicsFlags);
        var largest = LargestPage(header.SystemFlags);
        // The kept length must be at least 16, because the page-table pointer is written at offset
        // 8.
        if (systemLength + graphicsLength > content.Length || systemKept > systemLength
            || systemKept < 16 || largest > MaxUnitSize)
        {
            throw new InvalidDataException("Pages du fichier inhabituelles : le modèle ne peut pas être agrandi.");
        }
        var byGeometry = additions.GroupBy(a => a.Geometry.GeometryAt)
            .ToDictionary(g => g.Key, g => g.ToList());
        // These offsets point into the part of the system section that is not copied over. Data
        // found there must be laid out again even if nothing is added to it.
        bool Dropped(int at) => at >= systemKept && at < systemLength;
        // Les géométries qui reçoivent un ajout, et celles dont les données se trouvent
        // derrière la partie gardée : toutes sont reposées à la fin.
        var geometries = all
            .Where(g => byGeometry.ContainsKey(g.GeometryAt) || Dropped(g.VertexAt) || Dropped(g.IndicesAt))
            .GroupBy(g => g.GeometryAt).Select(g => g.First()).ToList();
        foreach (var geometry in geometries)
        {
            if (geometry.GeometryAt < 0 || geometry.VertexBufferAt < 0
                || geometry.IndexBufferAt < 0 || geometry.VertexAt < 0 || geometry.Stride <= 0)
            {
                throw new InvalidDataException("Une partie du modèle n'a pas pu être lue en entier.");
            }
            // When a buffer is shared, rewriting it for one part would change the other parts too,
            // so such models are refused.
            if (all.Any(o => o.GeometryAt != geometry.GeometryAt && (o.VertexBufferAt == geometry.VertexBufferAt
                || o.IndexBufferAt == geometry.IndexBufferAt)))
            {
                throw new InvalidDataException("Ce modèle partage ses sommets entre plusieurs parties : il ne peut pas être agrandi.");
            }
        }
        // D'abord ce que ces parties deviennent : leurs sommets et leurs indices
        // d'origine, suivis de ceux qu'on ajoute.
        var grown = new List<(DrawableReader.StoredGeometry Geometry, byte[] Vertices, byte[] Indices,
            int VertexCount, int IndexCount)>();
        foreach (var geometry in geometries)
        {
            // The index count is read from offset 8 of the index buffer.
            var indexCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(
                content.AsSpan(geometry.IndexBufferAt + 8));
            var vertices = new List<byte>(content.AsSpan(geometry.VertexAt,
                geometry.VertexCount * geometry.Stride).ToArray());
            var indices = new List<ushort>(indexCount);
            for (var n = 0; n < indexCount; n++)
            {
                indices.Add(System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(
                    content.AsSpan(geometry.IndicesAt + 2 * n)));
            }
            var vertexCount = geometry.VertexCount;
            foreach (var addition in byGeometry.GetValueOrDefault(geometry.GeometryAt) ?? [])
            {
                if (addition.Vertices.Length % geometry.Stride != 0 || addition.Indices.Length % 3 != 0)
                {
                    throw new InvalidDataException("Ajout mal formé.");
                }
                // Added indices are shifted by the vertex count reached so far. This has to happen
                // before those vertices are counted, so that an addition's index 0 points at its
                // own first vertex.
                indices.AddRange(addition.Indices.Select(i => (ushort)(i + vertexCount)));
                vertexCount += addition.Vertices.Length / geometry.Stride;
                vertices.AddRange(addition.Vertices);
            }
            // Indices are stored on 16 bits, so one part can hold at most 65,535 vertices.
            if (vertexCount > 65535)
            {
                throw new InvalidDataException(
                    $"Trop de sommets dans une partie du modèle ({vertexCount} ; 65 535 au plus).");
            }
            var indexBytes = new byte[indices.Count * 2];
            for (var n = 0; n < indices.Count; n++)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(indexBytes.AsSpan(2 * n), indices[n]);
            }
            grown.Add((geometry, [.. vertices], indexBytes, vertexCount, indices.Count));
        }

        var graphicsChunks = Chunks(header.GraphicsFlags);
        // La page doit au moins contenir le plus grand bloc qu'on y pose.
        var size = Math.Max(MinPageSize, largest);
        // The page size doubles until the widest vertex or index block fits with 16 bytes to
        // spare. The spare bytes cover the gap that 16-byte alignment can leave in front of it.
        for (var widest = grown.Count == 0 ? 0 : grown.Max(b => Math.Max(b.Vertices.Length, b.Indices.Length));
            size < widest + 16; size *= 2) { }

        // La table des pages passe derrière la partie gardée, suivie des sommets et des
        // indices de chaque géométrie ; aucun bloc ne chevauche deux pages. La table
        // grandit avec le nombre de pages : on recommence tant qu'elle ne tient pas.
        var pageMapLength = 16 + 8 * (Chunks(header.SystemFlags) + graphicsChunks);
        int[] offsets;
        int pages, unitSize, units;
        while (true)
        {
            var lengths = new List<int> { pageMapLength };
            foreach (var part in grown)
            {
                lengths.Add(part.Vertices.Length);
                lengths.Add(part.Indices.Length);
            }
            offsets = new int[lengths.Count];
            var cursor = systemKept;
            for (var n = 0; n < lengths.Count; n++)
            {
                // Every block starts on a 16-byte boundary. For example, a cursor at 0x1234 moves
                // to 0x1240.
                cursor = (cursor + 15) & -16;
                // A block that would run past the end of its page starts at the beginning of the
                // next page instead, so no block ever spans two pages.
                if (cursor / size != (cursor + lengths[n] - 1) / size)
                {
                    cursor = (cursor / size + 1) * size;
                }
                offsets[n] = cursor;
                cursor += lengths[n];
            }
            pages = (cursor + size - 1) / size;
            unitSize = Math.Min(size, MaxUnitSize);
            // A page larger than MaxUnitSize is split into units of MaxUnitSize. For example, 32
            // MiB pages give two units per page.
            units = pages * (size / unitSize);
            // Too many units is fixed by doubling the page size, which lowers the page count.
            // Sizes above 256 MiB are refused.
            if (units > MaxUnits)
            {
                size *= 2;
                if (size <= 256 * 1024 * 1024)
                {
                    continue;
                }
                throw new InvalidDataException("Modèle trop grand pour être agrandi.");
            }
            // The table needs 16 bytes plus 8 per size-class entry. If the new unit count needs
            // more entries than were reserved, the whole layout runs again with the larger table.
            var needed = 16 + 8 * (ChunkCount(units) + graphicsChunks);
            if (needed <= pageMapLength)
            {
                break;
            }
            pageMapLength = needed;
        }

        var systemSize = pages * size;
        var output = new byte[systemSize + graphicsLength];
        content.AsSpan(0, systemKept).CopyTo(output);
        // The graphics section is copied unchanged, but it now starts right after the new system
        // size.
        content.AsSpan(systemLength, graphicsLength).CopyTo(output.AsSpan(systemSize));
        var span = output.AsSpan();
        var pageMapAt = offsets[0];
        // The table header stores the number of system size classes, then the number of graphics
        // size classes.
        output[pageMapAt + 8] = (byte)ChunkCount(units);
        output[pageMapAt + 9] = (byte)graphicsChunks;
        // Pointers are written as SystemBase plus the offset inside the system section.
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(8), SystemBase + (ulong)pageMapAt);
        for (var n = 0; n < grown.Count; n++)
        {
            var (geometry, vertices, indices, vertexCount, indexCount) = grown[n];
            var vertexAt = offsets[1 + 2 * n];
            var indexAt = offsets[2 + 2 * n];
            vertices.CopyTo(output, vertexAt);
            indices.CopyTo(output, indexAt);
            var vertexPointer = SystemBase + (ulong)vertexAt;
            var indexPointer = SystemBase + (ulong)indexAt;
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(geometry.VertexBufferAt + 16), vertexPointer);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(geometry.VertexBufferAt + 24), (uint)vertexCount);
            // This second vertex pointer is updated only when it was set, so a field that was zero
            // stays zero.
            if (BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(geometry.VertexBufferAt + 32)) != 0)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(geometry.VertexBufferAt + 32), vertexPointer);
            }
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(geometry.IndexBufferAt + 8), (uint)indexCount);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(geometry.IndexBufferAt + 16), indexPointer);
            // The part's own header keeps its copy of the index count, the triangle count (index
            // count / 3) and the vertex count.
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(geometry.GeometryAt + 88), (uint)indexCount);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(geometry.GeometryAt + 92), (uint)(indexCount / 3));
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(geometry.GeometryAt + 96), (ushort)vertexCount);
            // As with the buffer's second pointer, this field is rewritten only when it was not
            // zero.
            if (BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(geometry.GeometryAt + 120)) != 0)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(geometry.GeometryAt + 120), vertexPointer);
            }
        }
        // The top four flag bits are kept. Only the page description is rebuilt from the units and
        // the unit size.
        var systemFlags = header.SystemFlags & 0xF0000000u | Resources.MetaDocument.PageFlags(units, unitSize);
        return (new FileSystem.ResourceHeader(header.Version, systemFlags, header.GraphicsFlags), output);
    }

    /// <summary>Élargit les boîtes et la sphère englobantes d'une géométrie pour
    /// qu'elles contiennent ces points.</summary>
    public static void Grow(
        byte[] content, DrawableReader.StoredGeometry geometry, IReadOnlyCollection<Vector3> points)
    {
        if (points.Count == 0)
        {
            return;
        }
        foreach (var box in geometry.Boxes)
        {
            // Boxes whose offsets fall outside the content are skipped instead of written.
            if (box >= 0 && box + 32 <= content.Length)
            {
                var min = Read(content, box);
                var max = Read(content, box + 16);
                foreach (var point in points)
                {
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
                Write(content, box, min);
                Write(content, box + 16, max);
            }
        }
        if (geometry.SphereAt >= 0 && geometry.SphereAt + 16 <= content.Length)
        {
            var center = Read(content, geometry.SphereAt);
            var radius = BinaryPrimitives.ReadSingleLittleEndian(content.AsSpan(geometry.SphereAt + 12));
            foreach (var point in points)
            {
                // The sphere's center never moves. Only its radius grows, to the farthest new
                // point.
                radius = MathF.Max(radius, Vector3.Distance(center, point));
            }
            BinaryPrimitives.WriteSingleLittleEndian(content.AsSpan(geometry.SphereAt + 12), radius);
        }
    }

    private static Vector3 Read(byte[] c, int at) => new(
        BinaryPrimitives.ReadSingleLittleEndian(c.AsSpan(at)),
        BinaryPrimitives.ReadSingleLittleEndian(c.AsSpan(at + 4)),
        BinaryPrimitives.ReadSingleLittleEndian(c.AsSpan(at + 8)));

    private static void Write(byte[] c, int at, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(c.AsSpan(at), v.X);
        BinaryPrimitives.WriteSingleLittleEndian(c.AsSpan(at + 4), v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(c.AsSpan(at + 8), v.Z);
    }

    /// <summary>La plus grande page que la classe de taille la plus forte des flags produit.</summary>
    private static int LargestPage(uint flags)
    {
        // The base page is 0x200 bytes shifted by the low nibble of the flags. For example, a
        // nibble of 4 gives 8192 bytes.
        var unit = 0x200L << ((int)flags & 0xF);
        // Classes are checked from the largest multiple down, so the first class with a non-zero
        // count gives the largest page.
        foreach (var (shift, mask, chunk) in Classes)
        {
            if (((flags >> shift) & mask) != 0)
            {
                return (int)Math.Min(unit * chunk, int.MaxValue);
            }
        }
        return 0;
    }

    /// <summary>Combien de classes de taille ces flags posent.</summary>
    private static int Chunks(uint flags) =>
        Classes.Sum(c => (int)(flags >>> c.Shift) & (int)c.Mask);

    /// <summary>Combien de classes de taille il faut pour poser ce nombre d'unités.</summary>
    private static int ChunkCount(int units) =>
        (units >> 4) + BitOperations.PopCount((uint)(units & 15));

    /// <summary>Les classes de taille des flags : décalage, masque et multiple de la page de base.</summary>
    private static readonly (int Shift, uint Mask, int Chunk)[] Classes =
    [
        (4, 0x1u, 0x100), (5, 0x3u, 0x80), (7, 0xFu, 0x40), (11, 0x3Fu, 0x20),
        (17, 0x7Fu, 0x10), (24, 0x1u, 0x8), (25, 0x1u, 0x4), (26, 0x1u, 0x2), (27, 0x1u, 0x1),
    ];
}
