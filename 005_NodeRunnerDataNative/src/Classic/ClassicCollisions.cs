/*
 * Parses a buffer of back-to-back collision entries. Each entry has an 8-byte header (a four-byte
 * tag, then a uint32 size counting the bytes after the header), a 24-byte name and a 40-byte
 * bounding block. Entries walks that chain into a list of tag, start and size. ReadBounds decodes
 * only the bounding block, while ReadMeshes passes each entry to the COLL or newer-tag decoder.
 * Those decoders push spheres, boxes and triangles into a fresh MeshBuilder, which flattens them
 * all into one triangle list. Surface maps material bytes on its own.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Collisions;

namespace NodeRunner.Data.Native.Classic;

/// <summary>
/// GTA III/VC collision records ("COLL" through "COL4"): bounding volumes and
/// collision meshes built from spheres, boxes and triangles.
/// </summary>
public static class ClassicCollisions
{
    private const uint Coll = 0x4C4C4F43; // "COLL"
    private const uint Col2 = 0x324C4F43; // "COL2"
    private const uint Col3 = 0x334C4F43; // "COL3"
    private const uint Col4 = 0x344C4F43; // "COL4"
    private const int HeaderSize = 8;
    private const int NameSize = 24;
    private const int BoundsSize = 40;
    private const int MaxCount = 100_000;

    public static List<ClassicBounds> ReadBounds(ReadOnlySpan<byte> data)
    {
        List<ClassicBounds> bounds = [];
        foreach ((uint tag, int offset, int size) in Entries(data))
        {
            ReadOnlySpan<byte> payload = data.Slice(offset + HeaderSize + NameSize, BoundsSize);
            // Only the first 22 of the 24 name bytes are read.
            string name = Name(data.Slice(offset + HeaderSize, 22));
            // The bounding-block layout depends on the tag: COLL stores radius (0), center (4),
            // min (16) and max (28), while the newer tags store min (0), max (12), center (24) and
            // radius (36). Entries guarantees all 40 bytes exist.
            if (tag == Coll)
            {
                bounds.Add(new ClassicBounds(name,
                    Vec(payload[16..]), Vec(payload[28..]), Vec(payload[4..]), Float(payload)));
            }
            else
            {
                bounds.Add(new ClassicBounds(name,
                    Vec(payload), Vec(payload[12..]), Vec(payload[24..]), Float(payload[36..])));
            }
        }
        return bounds;
    }

    /// <summary>Collision meshes, keyed by model name.</summary>
    public static List<(string Model, CollisionMesh Mesh)> ReadMeshes(ReadOnlySpan<byte> data)
    {
        List<(string, CollisionMesh)> meshes = [];
        foreach ((uint tag, int offset, int size) in Entries(data))
        {
            // The slice ends at the entry's declared end, so a count or list offset that
            // overreaches throws instead of reading the following entry.
            ReadOnlySpan<byte> entry = data.Slice(offset, HeaderSize + size);
            MeshBuilder builder = new();
            // Count throws ArgumentOutOfRangeException for bad counts, and span slicing and
            // BinaryPrimitives throw it for short input. Catching it keeps whatever the builder
            // already received, so a damaged entry can still yield a partial mesh.
            try
            {
                if (tag == Coll)
                {
                    ReadVersion1(entry, builder);
                }
                else
                {
                    ReadVersion2(entry, builder);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            // This is null when the entry produced no triangles, for example only lines, zero
            // counts or spheres with rejected radii; such models are left out.
            CollisionMesh? mesh = builder.Mesh();
            if (mesh != null)
            {
                meshes.Add((Name(entry.Slice(HeaderSize, 22)), mesh));
            }
        }
        return meshes;
    }

    /// <summary>
    /// The walk stops at the first entry whose tag is unknown, or whose declared size is under 64
    /// bytes or runs past the buffer. Trailing padding or a truncated tail therefore ends the walk
    /// without throwing, and earlier entries are still returned.
    /// </summary>
    private static IEnumerable<(uint Tag, int Offset, int Size)> Entries(ReadOnlySpan<byte> data)
    {
        List<(uint, int, int)> entries = [];
        int offset = 0;
        while (offset + HeaderSize + NameSize + BoundsSize <= data.Length)
        {
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
            if (tag is not (Coll or Col2 or Col3 or Col4))
            {
                break;
            }
            // The size is read as long so that offset + 8 + size cannot overflow int before the
            // bounds check, even for a size near uint.MaxValue.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 4)..]);
            if (size < NameSize + BoundsSize || offset + HeaderSize + size > data.Length)
            {
                break;
            }
            entries.Add((tag, offset, (int)size));
            offset += HeaderSize + (int)size;
        }
        return entries;
    }

    /// <summary>
    /// COLL geometry is five counted lists in fixed order starting at byte 72 (8 header + 24 name +
    /// 40 bounds): spheres, lines, boxes, vertices and triangles. Each list is preceded by an int32
    /// count that Count validates and steps past.
    /// </summary>
    private static void ReadVersion1(ReadOnlySpan<byte> e, MeshBuilder builder)
    {
        int at = 72;

        int spheres = Count(e, ref at);
        for (int i = 0; i < spheres; i++, at += 20)
        {
            // Each sphere record is 20 bytes: radius at 0, center at 4 and material at 16.
            builder.AddSphere(Vec(e[(at + 4)..]), Float(e[at..]), e[at + 16]);
        }

        int lines = Count(e, ref at);
        // Lines produce no geometry here, so their 24-byte records are only skipped over.
        at += lines * 24;

        int boxes = Count(e, ref at);
        for (int i = 0; i < boxes; i++, at += 28)
        {
            builder.AddBox(Vec(e[at..]), Vec(e[(at + 12)..]), e[at + 24]);
        }

        int verts = Count(e, ref at);
        Vector3[] vertices = new Vector3[verts];
        for (int i = 0; i < verts; i++, at += 12)
        {
            vertices[i] = Vec(e[at..]);
        }

        int tris = Count(e, ref at);
        for (int i = 0; i < tris; i++, at += 16)
        {
            int a = BinaryPrimitives.ReadInt32LittleEndian(e[at..]);
            int b = BinaryPrimitives.ReadInt32LittleEndian(e[(at + 4)..]);
            int c = BinaryPrimitives.ReadInt32LittleEndian(e[(at + 8)..]);
            // The unsigned casts reject negative indices in the same test, so triangles pointing
            // outside the vertex list are dropped rather than thrown on.
            if ((uint)a < verts && (uint)b < verts && (uint)c < verts)
            {
                builder.AddTriangle(vertices[a], vertices[b], vertices[c], e[at + 12]);
            }
        }
    }

    /// <summary>
    /// Newer entries start at byte 72 with uint16 counts of spheres, boxes and triangles, followed
    /// by uint32 list offsets from byte 84. Offset reads slot n at 84 + 4n, so slots 0, 1, 3 and 4
    /// give spheres (84), boxes (88), vertices (96) and triangles (100). No vertex count is read,
    /// so vertex reads are bounded only by the entry slice.
    /// </summary>
    private static void ReadVersion2(ReadOnlySpan<byte> e, MeshBuilder builder)
    {
        int at = 72;
        int spheres = BinaryPrimitives.ReadUInt16LittleEndian(e[at..]);
        int boxes = BinaryPrimitives.ReadUInt16LittleEndian(e[(at + 2)..]);
        int tris = BinaryPrimitives.ReadUInt16LittleEndian(e[(at + 4)..]);
        int sphereOffset = Offset(e, at, 0);
        int boxOffset = Offset(e, at, 1);
        int vertexOffset = Offset(e, at, 3);
        int triOffset = Offset(e, at, 4);

        for (int i = 0; i < spheres; i++)
        {
            int p = sphereOffset + i * 20;
            // Unlike COLL, this sphere record puts the center first and the radius at 12.
            builder.AddSphere(Vec(e[p..]), Float(e[(p + 12)..]), e[p + 16]);
        }
        for (int i = 0; i < boxes; i++)
        {
            int p = boxOffset + i * 28;
            builder.AddBox(Vec(e[p..]), Vec(e[(p + 12)..]), e[p + 24]);
        }
        for (int i = 0; i < tris; i++)
        {
            // Each triangle record is 8 bytes: three uint16 vertex indices, then a material byte
            // at 6.
            ReadOnlySpan<byte> t = e.Slice(triOffset + i * 8, 8);
            builder.AddTriangle(
                Vertex(e, vertexOffset, BinaryPrimitives.ReadUInt16LittleEndian(t)),
                Vertex(e, vertexOffset, BinaryPrimitives.ReadUInt16LittleEndian(t[2..])),
                Vertex(e, vertexOffset, BinaryPrimitives.ReadUInt16LittleEndian(t[4..])), t[6]);
        }
    }

    // The COL2 header stores list offsets relative to byte 4 of the entry.
    private static int Offset(ReadOnlySpan<byte> e, int header, int field) =>
        (int)BinaryPrimitives.ReadUInt32LittleEndian(e[(header + 12 + field * 4)..]) + 4;

    /// <summary>
    /// Vertices are 6-byte records of int16 components divided by 128. A raw 256 gives 2.0, and the
    /// reachable range is about -256 to 256.
    /// </summary>
    private static Vector3 Vertex(ReadOnlySpan<byte> e, int start, int index)
    {
        ReadOnlySpan<byte> s = e.Slice(start + index * 6, 6);
        return new Vector3(BinaryPrimitives.ReadInt16LittleEndian(s),
            BinaryPrimitives.ReadInt16LittleEndian(s[2..]),
            BinaryPrimitives.ReadInt16LittleEndian(s[4..])) / 128f;
    }

    /// <summary>
    /// Reads the int32 count at `at` and advances past it. Counts that are negative or above
    /// 100,000 throw, and ReadMeshes treats that as the end of usable data for the entry.
    /// </summary>
    private static int Count(ReadOnlySpan<byte> e, ref int at)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(e[at..]);
        at += 4;
        if (count < 0 || count > MaxCount)
        {
            throw new ArgumentOutOfRangeException(nameof(e));
        }
        return count;
    }

    /// <summary>
    /// Maps a classic collision material to a surface class.
    /// </summary>
    public static CollisionSurface Surface(ClassicGame game, byte material)
    {
        // Switch arms are tried top to bottom, so overlapping ranges resolve to the first match.
        // For example, 19, 20 and 23 lie inside the 18–37 Glass range but map to Soft.
        if (game == ClassicGame.ViceCity)
        {
            return material switch
            {
                >= 1 and <= 8 or 89 => CollisionSurface.Hard,
                >= 9 and <= 17 or 19 or 20 or 23 or 40 or 41 or >= 80 and <= 84 or 87 => CollisionSurface.Soft,
                >= 18 and <= 37 or >= 74 and <= 79 or 85 or 86 or 88 or >= 96 and <= 98 => CollisionSurface.Glass,
                38 or 39 => CollisionSurface.Wood,
                45 or 46 or 47 => CollisionSurface.Rubber,
                _ => CollisionSurface.None
            };
        }

        // For every other game only the listed bytes are classified. Byte 19 becomes Wood only for
        // Lcs and None otherwise, as does any unlisted byte.
        return material switch
        {
            1 or 5 => CollisionSurface.Hard,
            2 or 25 => CollisionSurface.Soft,
            3 or 4 or 18 or 26 or 33 or 34 => CollisionSurface.Glass,
            19 when game == ClassicGame.Lcs => CollisionSurface.Wood,
            7 => CollisionSurface.Rubber,
            _ => CollisionSurface.None
        };
    }

    /// <summary>
    /// Cuts at the first NUL, or uses the whole field when there is none, then trims surrounding
    /// whitespace.
    /// </summary>
    private static string Name(ReadOnlySpan<byte> field)
    {
        int end = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? field : field[..end]).Trim();
    }

    private static float Float(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadSingleLittleEndian(s);

    private static Vector3 Vec(ReadOnlySpan<byte> s) => new(Float(s), Float(s[4..]), Float(s[8..]));

    /// <summary>Accumulates a collision mesh.</summary>
    private sealed class MeshBuilder
    {
        /// <summary>
        /// Geometry is unindexed: every triangle appends three new vertices and three indices
        /// pointing at them, plus one material byte. So _materials[i] belongs to indices 3i to
        /// 3i+2.
        /// </summary>
        private readonly List<Vector3> _vertices = [];
        private readonly List<int> _indices = [];
        private readonly List<byte> _materials = [];

        public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, byte material)
        {
            _indices.AddRange([_vertices.Count, _vertices.Count + 1, _vertices.Count + 2]);
            _vertices.AddRange([a, b, c]);
            _materials.Add(material);
        }

        public void AddBox(Vector3 min, Vector3 max, byte material)
        {
            // P(i) takes X, Y and Z from bits 0, 1 and 2 of i, a set bit meaning max. For example,
            // P(5) = (max.X, min.Y, max.Z).
            Vector3 P(int i) => new((i & 1) != 0 ? max.X : min.X,
                (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z);
            // Six quads, each split into two triangles, give 12 triangles. Each quad's corner
            // order makes the cross product of the first two edges point out of the box when min <
            // max.
            foreach (int[] q in((int[][])[[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4],
                [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]]))
            {
                AddTriangle(P(q[0]), P(q[1]), P(q[2]), material);
                AddTriangle(P(q[0]), P(q[2]), P(q[3]), material);
            }
        }

        public void AddSphere(Vector3 center, float radius, byte material)
        {
            // `!(radius > 0)` also rejects NaN, so only radii in (0, 1000] add geometry.
            if (!(radius > 0) || radius > 1000) return;
            // The sphere is approximated as an octahedron: four equator points and two poles give
            // eight triangles.
            Vector3 px = Vector3.UnitX * radius, py = Vector3.UnitY * radius, pz = Vector3.UnitZ * radius;
            foreach (Vector3 p in (Vector3[])[pz, -pz])
            {
                Vector3[] top = [px, py, -px, -py];
                for (int i = 0; i < 4; i++)
                {
                    (Vector3 a, Vector3 b) = p.Z > 0 ? (top[i], top[(i + 1) % 4]) : (top[(i + 1) % 4], top[i]);
                    AddTriangle(center + a, center + b, center + p, material);
                }
            }
        }

        public CollisionMesh? Mesh()
        {
            if (_indices.Count == 0) return null;
            // The seeds start at the extreme floats so the first vertex sets both min and max. A
            // non-empty _indices guarantees at least one vertex exists.
            Vector3 min = new(float.MaxValue), max = new(float.MinValue);
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            return new CollisionMesh
            {
                BoundsMin = min,
                BoundsMax = max,
                Vertices = _vertices,
                Indices = _indices,
                Materials = _materials
            };
        }
    }
}
