using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Native.Classic;

/// <summary>
/// The classic game’s models: RenderWare clump files, rigid geometry only. This produces the
/// shared <see cref="ModelData"/>, with frame positions already baked into the vertices and
/// one mesh per material group. Colour, texture and the blend mode all live on the mesh.
/// </summary>
public static class ClassicModels
{
    // RenderWare geometry flags that matter here.
    private const uint Prelit = 8, Textured = 4, Textured2 = 128, Native = 0x01000000;

    private const int AtomicRender = 4; // RpFlags.Render

    // "NightColors" plugin: a second RGBA vertex colour layer for night lighting.
    private const uint NightColorsPlugin = 0x0253F2F9;

    private sealed record Frame(string Name, Matrix4x4 Local, Matrix4x4 World, int Parent);
    private sealed record Material(string? Texture, Vector4 Color);

    /// <summary>
    /// Reads the model inside a clump. nameHash is not in the file, it comes from the
    /// archive that named the entry. Returns null when the clump holds nothing visible.
    /// When the clump has no wheel of its own, pass the game's shared wheel model and its
    /// scale to place one at every wheel frame (<see cref="AddWheels"/>).
    /// </summary>
    public static ModelData? ReadClump(byte[] data, uint nameHash,
        IReadOnlyList<ModelMesh>? wheel = null, float wheelScale = 1f)
    {
        // Skip any chunks before the first clump header.
        RwChunk? head = RwChunk.At(data, 0, data.Length);
        // Chunks before the first clump are stepped over; a missing or unreadable one stops the
        // loop.
        while (head is { } padding && padding.Type != 0x10)
            head = RwChunk.At(data, padding.End, data.Length);
        if (head is not { Type: 0x10 } clump)
            throw new InvalidDataException("pas un modèle RenderWare (clump)");
        var children = clump.Children(data);

        RwChunk frameList = children.FirstOrDefault(c => c.Type == 0x0E);
        var frames = frameList.Type == 0x0E ? ReadFrames(data, frameList) : new List<Frame>();

        RwChunk geometryList = children.FirstOrDefault(c => c.Type == 0x1A);
        var geometries = geometryList.Type == 0x1A
            ? geometryList.Children(data).Where(c => c.Type == 0x0F).ToList()
            : new List<RwChunk>();
        // Atomics on a missing frame get an empty name, so they are drawn but never grouped or
        // left out.
        string name(int frame) => frame >= 0 && frame < frames.Count ? frames[frame].Name : "";

        // Atomics in draw order: (frame, geometry), only those flagged for rendering.
        var atomics = new List<(int Frame, int Geometry)>();
        foreach (RwChunk atomic in children.Where(c => c.Type == 0x14))
            if (atomic.Child(data, 1) is { Size: >= 16 } r
                && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(r.Offset)) is var fi
                && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(r.Offset + 4)) is var gi
                && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(r.Offset + 8)) is var rendering
                && gi >= 0 && gi < geometries.Count && (rendering & AtomicRender) != 0)
                atomics.Add((fi, gi));

        // Detail-level variants: of each group, only its lowest suffix is drawn; names
        // without a suffix always are.
        var bestLod = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var atomic in atomics) {
            (string group, int level) = DetailLevel(name(atomic.Frame));
            // Only suffixed names take part; for group "door" with atomics at _l0 and _l2,
            // bestLod["door"] is 0 and _l2 is dropped below.
            if (level >= 0 && (!bestLod.TryGetValue(group, out int best) || level < best))
                bestLod[group] = level;
        }
        var meshes = new List<ModelMesh>();
        foreach (var (frameIndex, geometryIndex) in atomics) {
            string frameName = name(frameIndex);
            if (IsLeftOut(frameName)) continue;
            (string group, int level) = DetailLevel(frameName);
            // bestLod always holds this group, since the loop above saw every suffixed atomic.
            if (level >= 0 && bestLod[group] != level) continue;
            Matrix4x4 world = frameIndex >= 0 && frameIndex < frames.Count
                ? frames[frameIndex].World : Matrix4x4.Identity;
            meshes.AddRange(ReadGeometry(data, geometries[geometryIndex], world));
        }
        AddWheels(data, frames, geometries, atomics, meshes, wheel, wheelScale);

        // Bounds are taken after wheels are added, so they include them.
        if (meshes.Count == 0) return null;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var mesh in meshes)
            foreach (var p in mesh.Positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        return new ModelData { NameHash = nameHash, Meshes = meshes, BoundsMin = min, BoundsMax = max };
    }

    /// <summary>
    /// Every wheel frame (wheel_…_dummy) gets a wheel there. The clump's own atomic on a frame
    /// named "wheel" is used in its local space; without one, the shared wheel scaled by
    /// scale stands in. The frame that already holds the clump's wheel is skipped. Left-side
    /// wheels are mirrored on X and get their triangle winding swapped.
    /// </summary>
    private static void AddWheels(byte[] data, List<Frame> frames, List<RwChunk> geometries,
        List<(int Frame, int Geometry)> atomics, List<ModelMesh> meshes,
        IReadOnlyList<ModelMesh>? shared, float scale)
    {
        var sockets = Enumerable.Range(0, frames.Count)
            .Where(i => frames[i].Name.StartsWith("wheel_", StringComparison.OrdinalIgnoreCase)
                        && frames[i].Name.EndsWith("_dummy", StringComparison.OrdinalIgnoreCase)).ToList();
        if (sockets.Count == 0) return;
        List<ModelMesh>? wheel = null;
        int root = -1;
        foreach (var (frameIndex, geometryIndex) in atomics)
            if (frameIndex >= 0 && frameIndex < frames.Count
                && frames[frameIndex].Name.Equals("wheel", StringComparison.OrdinalIgnoreCase)) {
                root = frames[frameIndex].Parent;
                // Local, not World: the wheel is read in its own space so every socket's world
                // matrix can place it.
                wheel = ReadGeometry(data, geometries[geometryIndex], frames[frameIndex].Local);
                break;
            }
        if (wheel == null && shared != null)
            wheel = shared.Select(m => Transformed(m, Matrix4x4.CreateScale(scale), false)).ToList();
        if (wheel == null) return;
        foreach (int socket in sockets) {
            // The frame that holds the clump's own wheel is not a socket to fill; adding there
            // would draw that wheel twice.
            if (socket == root) continue;
            bool left = frames[socket].Name.StartsWith("wheel_l", StringComparison.OrdinalIgnoreCase);
            // The mirror is applied in the frame's own space before its world placement, so a left
            // wheel flips about its own axle, not the vehicle's centre.
            Matrix4x4 place = (left ? Matrix4x4.CreateScale(-1, 1, 1) : Matrix4x4.Identity) * frames[socket].World;
            meshes.AddRange(wheel.Select(m => Transformed(m, place, left)));
        }
    }

    // A mesh through a matrix, mirrored meshes with their triangle winding flipped.
    private static ModelMesh Transformed(ModelMesh mesh, Matrix4x4 transform, bool mirrored)
    {
        // A copy, so flipping the winding never touches the source mesh, which every socket
        // shares.
        var indices = mesh.Indices.ToArray();
        if (mirrored)
            for (int j = 0; j + 2 < indices.Length; j += 3)
                (indices[j + 1], indices[j + 2]) = (indices[j + 2], indices[j + 1]);
        return new ModelMesh {
            Positions = mesh.Positions.Select(p => Vector3.Transform(p, transform)).ToArray(),
            Normals = mesh.Normals.Select(n => SafeNormalize(Vector3.TransformNormal(n, transform))).ToArray(),
            TexCoords = mesh.TexCoords, Colors = mesh.Colors, Indices = indices,
            DiffuseTextureName = mesh.DiffuseTextureName, DiffuseColor = mesh.DiffuseColor,
            NightColors = mesh.NightColors, ClassicPrelit = mesh.ClassicPrelit,
            BlendMode = mesh.BlendMode,
        };
    }

    /// <summary>
    /// One named piece's meshes at its most detailed level: the atomics whose frame (without
    /// its detail suffix) or parent frame has that name. Of several levels only the lowest
    /// suffix is kept.
    /// </summary>
    public static List<ModelMesh> ReadPart(byte[] data, string part)
    {
        RwChunk? head = RwChunk.At(data, 0, data.Length);
        // Unlike ReadClump, leading chunks are not skipped; anything but a clump first yields no
        // part.
        if (head is not { Type: 0x10 } clump) return new List<ModelMesh>();
        var children = clump.Children(data);
        RwChunk frameList = children.FirstOrDefault(c => c.Type == 0x0E);
        var frames = frameList.Type == 0x0E ? ReadFrames(data, frameList) : new List<Frame>();
        RwChunk geometryList = children.FirstOrDefault(c => c.Type == 0x1A);
        var geometries = geometryList.Type == 0x1A
            ? geometryList.Children(data).Where(c => c.Type == 0x0F).ToList()
            : new List<RwChunk>();

        var found = new List<(int Rank, int Geometry)>();
        foreach (RwChunk atomic in children.Where(c => c.Type == 0x14))
            if (atomic.Child(data, 1) is { Size: >= 16 } r
                && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(r.Offset)) is var fi
                && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(r.Offset + 4)) is var gi
                && fi >= 0 && fi < frames.Count && gi >= 0 && gi < geometries.Count) {
                string framePart = frames[fi].Name;
                int parent = frames[fi].Parent;
                string parentPart = parent >= 0 && parent < frames.Count ? frames[parent].Name : "";
                (string group, int level) = DetailLevel(framePart);
                if (group.Equals(part, StringComparison.OrdinalIgnoreCase)
                    || parentPart.Equals(part, StringComparison.OrdinalIgnoreCase))
                    found.Add((Math.Max(level, 0), gi));
            }
        if (found.Count == 0) return new List<ModelMesh>();
        int best = found.Min(f => f.Rank);
        return found.Where(f => f.Rank == best)
            .SelectMany(f => ReadGeometry(data, geometries[f.Geometry], Matrix4x4.Identity)).ToList();
    }

    // Left out: damaged variants (_dam) and low-detail versions (_lo, _vlo).
    private static bool IsLeftOut(string name) =>
        name.EndsWith("_dam", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("_lo", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("_vlo", StringComparison.OrdinalIgnoreCase);

    // model_name_l3 → ("model_name", 3); plain names → (name, -1).
    private static (string Group, int Level) DetailLevel(string name)
    {
        // Length over 3 keeps a bare "_l3" from becoming an empty group.
        bool suffix = name.Length > 3 && name[^3] == '_'
                      && name[^2] is 'l' or 'L' && char.IsAsciiDigit(name[^1]);
        // Only a single digit is a level: "wheel_l3" gives ("wheel", 3), but "_l12" is a plain
        // name.
        return suffix ? (name[..^3], name[^1] - '0') : (name, -1);
    }

    private static List<Frame> ReadFrames(byte[] data, RwChunk list)
    {
        var children = list.Children(data);
        RwChunk structData = children.FirstOrDefault(c => c.Type == 0x01);
        if (structData.Type != 0x01 || structData.Size < 4) return new List<Frame>();
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(structData.Offset));
        // Each frame record is 56 bytes: a 3×3 rotation, a position and a parent index, plus a
        // trailing field not read here. Longs keep a huge count from overflowing the check.
        if (count < 0 || 4L + count * 56L > structData.Size) return new List<Frame>();
        var names = children.Where(c => c.Type == 0x03).ToList();
        var frames = new List<Frame>(count);
        for (int i = 0; i < count; i++) {
            int at = structData.Offset + 4 + i * 56;
            float F(int o) => BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(at + o));
            // Three rotation rows, then the position in the last row.
            var local = new Matrix4x4(F(0), F(4), F(8), 0,
                                      F(12), F(16), F(20), 0,
                                      F(24), F(28), F(32), 0,
                                      F(36), F(40), F(44), 1);
            int parent = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 48));
            // A parent is only honoured when it comes earlier in the list, so its world matrix is
            // already built; a forward or out-of-range parent leaves the frame at the root.
            // Row-vector order: local first, then the parent's world.
            Matrix4x4 world = parent >= 0 && parent < i ? local * frames[parent].World : local;
            // Names come from each frame's extension, in frame order; a frame without one gets an
            // empty name.
            string frameName = i < names.Count && names[i].Child(data, 0x0253F2FE) is { } n
                ? Encoding.ASCII.GetString(data, n.Offset, n.Size).TrimEnd('\0') : "";
            frames.Add(new Frame(frameName, local, world, parent >= 0 && parent < i ? parent : -1));
        }
        return frames;
    }

    private static List<ModelMesh> ReadGeometry(byte[] data, RwChunk geometry, Matrix4x4 transform)
    {
        var children = geometry.Children(data);
        RwChunk structChunk = children.FirstOrDefault(c => c.Type == 0x01);
        if (structChunk.Type != 0x01 || structChunk.Size < 16) return new List<ModelMesh>();
        var d = data.AsSpan(structChunk.Offset, structChunk.Size);
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(d);
        int triangles = BinaryPrimitives.ReadInt32LittleEndian(d[4..]);
        int vertices = BinaryPrimitives.ReadInt32LittleEndian(d[8..]);
        int uvSets = BinaryPrimitives.ReadInt32LittleEndian(d[12..]);
        // Native geometry: the data is in the platform's own layout.
        if ((flags & Native) != 0 || triangles <= 0 || vertices <= 0 || vertices > 65536 || uvSets < 1)
            return new List<ModelMesh>();
        // Files before this version carry three floats of surface lighting here, which are
        // skipped.
        int at = 16 + (geometry.Version < 0x34000 ? 12 : 0);   // ambient/specular/diffuse

        Vector4[]? colors = null;
        if ((flags & Prelit) != 0) {
            Need(d, at, vertices * 4L);
            colors = new Vector4[vertices];
            for (int i = 0; i < vertices; i++, at += 4)
                colors[i] = new Vector4(d[at], d[at + 1], d[at + 2], d[at + 3]) / 255f;
        }
        // Night colours are only looked for on prelit geometry; they pair with the day colour
        // layer.
        var nightColors = colors == null ? null : NightColors(data, children, vertices);
        // The geometry flags' byte 16–23 gives the tex coord set count; when zero, older files
        // only mark one or two sets through Textured and Textured2. Only the first set is read,
        // but every set's bytes are skipped so the triangles are found.
        int set = (int)(flags >> 16 & 0xFF); if (set == 0) set = (flags & Textured2) != 0 ? 2 : (flags & Textured) != 0 ? 1 : 0;
        var uv = new Vector2[vertices];
        if (set > 0) {
            Need(d, at, vertices * 8L * set);
            for (int i = 0; i < vertices; i++)
                uv[i] = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(d[(at + i * 8)..]),
                                    BinaryPrimitives.ReadSingleLittleEndian(d[(at + i * 8 + 4)..]));
            at += vertices * 8 * set;   // further sets are extra tex coords, unused
        }
        Need(d, at, triangles * 8L);
        var tris = new (int A, int B, int C, int Material)[triangles];
        // Each triangle is stored as (B, A, Material, C) in 16-bit fields, so A, B and C are read
        // out of order to keep the file's winding; the material index sits between them.
        for (int i = 0; i < triangles; i++, at += 8)
            tris[i] = (BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 2)..]),
                       BinaryPrimitives.ReadUInt16LittleEndian(d[at..]),
                       BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 6)..]),
                       BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 4)..]));
        // Bounding sphere, then the vertex stream: positions, and normals when present.
        Need(d, at, 24);
        // The first 16 bytes are the bounding sphere, followed by the two flags.
        bool hasVertices = BinaryPrimitives.ReadInt32LittleEndian(d[(at + 16)..]) != 0;
        bool hasNormals = BinaryPrimitives.ReadInt32LittleEndian(d[(at + 20)..]) != 0;
        at += 24;
        // Geometry without its own positions has nothing drawable here.
        if (!hasVertices) return new List<ModelMesh>();
        Need(d, at, vertices * 12L * (hasNormals ? 2 : 1));
        var positions = new Vector3[vertices];
        for (int i = 0; i < vertices; i++, at += 12)
            positions[i] = Vector3.Transform(Vec(d[at..]), transform);
        Vector3[]? normals = null;
        if (hasNormals) {
            normals = new Vector3[vertices];
            for (int i = 0; i < vertices; i++, at += 12)
                normals[i] = SafeNormalize(Vector3.TransformNormal(Vec(d[at..]), transform));
        }
        if (normals == null)
            normals = ComputeNormals(positions, tris);

        // Materials follow; each material group takes its texture, colour and blend mode.
        var materials = children.FirstOrDefault(c => c.Type == 0x08) is { Type: 0x08 } matlist
            ? ReadMaterials(data, matlist) : new List<Material>();
        var meshes = new List<ModelMesh>();
        // One mesh per material, in material order.
        foreach (var group in tris.GroupBy(t => t.Material).OrderBy(g => g.Key)) {
            // A material index past the list falls back to untextured white.
            var mat = group.Key < materials.Count ? materials[group.Key] : new Material(null, Vector4.One);
            // Each group is a submesh: only the vertices its triangles reference, with the
            // indices compacted into that range.
            var remap = new Dictionary<int, ushort>();
            var indices = new List<ushort>();
            foreach (var t in group)
                if (t.A < vertices && t.B < vertices && t.C < vertices)
                    foreach (int v in new[] { t.A, t.B, t.C })
                        indices.Add(remap.TryGetValue(v, out ushort nv) ? nv : remap[v] = (ushort)remap.Count);
            if (indices.Count == 0) continue;
            // Ordering by the new index lines the vertex arrays up with the compacted indices.
            var used = remap.OrderBy(p => p.Value).Select(p => p.Key).ToArray();
            meshes.Add(new ModelMesh {
                Positions = used.Select(v => positions[v]).ToArray(),
                Normals = used.Select(v => normals[v]).ToArray(),
                TexCoords = used.Select(v => uv[v]).ToArray(),
                Colors = colors == null
                    ? used.Select(_ => Vector4.One).ToArray()
                    : used.Select(v => colors[v]).ToArray(),
                NightColors = nightColors == null ? null : used.Select(v => nightColors[v]).ToArray(),
                ClassicPrelit = colors != null,
                Indices = indices.ToArray(),
                DiffuseTextureName = mat.Texture,
                DiffuseColor = mat.Color == Vector4.One ? null : mat.Color,
                BlendMode = mat.Color.W < 1f ? MeshBlendMode.Translucent
                    : mat.Texture != null ? MeshBlendMode.Cutout : MeshBlendMode.Opaque,
            });
        }
        return meshes;
    }

    // NightColors plugin block (geometry extension → 0x0253F2F9: a non-zero flag, then RGBA
    // per vertex). Geometry without it has no second colour layer.
    private static Vector4[]? NightColors(byte[] data, List<RwChunk> children, int vertices)
    {
        RwChunk extension = children.FirstOrDefault(c => c.Type == 0x03);
        if (extension.Type != 0x03
            || extension.Child(data, NightColorsPlugin) is not { } plugin
            || plugin.Size < 4 + vertices * 4L
            || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(plugin.Offset)) == 0)
            return null;
        var night = new Vector4[vertices];
        for (int i = 0, at = plugin.Offset + 4; i < vertices; i++, at += 4)
            night[i] = new Vector4(data[at], data[at + 1], data[at + 2], data[at + 3]) / 255f;
        return night;
    }

    private static List<Material> ReadMaterials(byte[] data, RwChunk list)
    {
        var children = list.Children(data);
        RwChunk structChunk = children.FirstOrDefault(c => c.Type == 0x01);
        if (structChunk.Type != 0x01 || structChunk.Size < 4) return new List<Material>();
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(structChunk.Offset));
        if (count < 0 || 4L + count * 4L > structChunk.Size) return new List<Material>();
        var materials = children.Where(c => c.Type == 0x07).ToList();
        var result = new List<Material>(count);
        // Only entries that do not link back use up a material chunk, so next can lag behind i.
        int next = 0;   // a link to an earlier entry repeats it; otherwise the next material is read
        for (int i = 0; i < count; i++) {
            int link = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(structChunk.Offset + 4 + i * 4));
            // A negative link, or one not yet read, means a fresh material.
            if (link >= 0 && link < result.Count) {
                result.Add(result[link]);
                continue;
            }
            result.Add(next < materials.Count ? ReadMaterial(data, materials[next++])
                                              : new Material(null, Vector4.One));
        }
        return result;
    }

    private static Material ReadMaterial(byte[] data, RwChunk material)
    {
        var color = Vector4.One;
        if (material.Child(data, 0x01) is { Size: >= 16 } col) {
            // The first four bytes of the material struct are skipped; the RGBA colour follows.
            var c = data.AsSpan(col.Offset + 4, 4);
            color = new Vector4(c[0], c[1], c[2], c[3]) / 255f;
        }
        string? texture = null;
        if (material.Child(data, 0x06) is { } tex && tex.Child(data, 0x02) is { } name) {
            texture = name.ReadString(data);
            if (texture.Length == 0) texture = null;
        }
        return new Material(texture, color);
    }

    private static Vector3[] ComputeNormals(Vector3[] positions, (int A, int B, int C, int Material)[] tris)
    {
        var normals = new Vector3[positions.Length];
        foreach (var (a, b, c, _) in tris) {
            if (a >= positions.Length || b >= positions.Length || c >= positions.Length) continue;
            var face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
            // Face normals are summed unnormalised, so larger triangles weigh more in the vertex
            // normal.
            normals[a] += face; normals[b] += face; normals[c] += face;
        }
        for (int i = 0; i < normals.Length; i++) normals[i] = SafeNormalize(normals[i]);
        return normals;
    }

    /// <summary>
    /// A degenerate normal becomes +Z rather than NaN.
    /// </summary>
    private static Vector3 SafeNormalize(Vector3 v) => v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : Vector3.UnitZ;

    private static Vector3 Vec(ReadOnlySpan<byte> s) => new(
        BinaryPrimitives.ReadSingleLittleEndian(s),
        BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(s[8..]));

    private static void Need(ReadOnlySpan<byte> d, int at, long count)
    {
        // Counts are longs so a large vertex count cannot overflow before it is compared.
        if (at + count > d.Length) throw new InvalidDataException("géométrie tronquée");
    }
}
