/*
 * Stores an extracted polygon mesh and its material list in a binary file and reads it back. Save
 * writes to a temporary file named after the current thread, then moves it over the target. The
 * file holds a magic and version header, the material count and each material's fields in a fixed
 * order, the vertex count and positions, then the face count and per-face records. Load reads the
 * header and materials with a BinaryReader, then reads the vertex and face data from one buffer.
 * It must follow Save's field order exactly, and it returns null on a wrong header or any
 * exception.
 */
using System.IO;
using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Gta.Map;

/// Binary blob cache for the extracted room mesh. Validated only by its
/// magic and format version.
public static class MapMeshCache
{
    /// <summary>
    /// Four character codes packed low byte first; BinaryWriter writes ints little-endian, so the
    /// file starts with the bytes P, M, M, C in that order.
    /// </summary>
    private const int Magic = 'P' | ('M' << 8) | ('M' << 16) | ('C' << 24);
    /// <summary>
    /// Any change to the field order in Save or Load needs a new value here, so Load rejects an
    /// older file instead of misreading it.
    /// </summary>
    private const int Version = 7;

    public static void Save(string path, PolyMesh m, IReadOnlyList<GtaMaterial> mats)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Sidecar-per-thread: several threads can cache the same map at
        // once and would otherwise truncate each other.
        string tmp = path + "." + Environment.CurrentManagedThreadId + ".tmp";
        // FileShare.None keeps other handles off the temp file while it is written; the buffer is
        // 64 KiB.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        using (var w = new BinaryWriter(fs))
        {
            w.Write(Magic);
            w.Write(Version);
            w.Write(mats.Count);
            foreach (var x in mats)
            {
                // Every string goes through Str, which writes a presence flag first, so null and
                // empty strings stay distinct after a round trip.
                Str(w, x.Name); Str(w, x.Shader); Str(w, x.DiffuseTexture);
                Str(w, x.BumpTexture); Str(w, x.SpecTexture); Str(w, x.DetailTexture);
                w.Write(x.Bumpiness); w.Write(x.SpecularIntensity);
                w.Write(x.SpecularFalloff); w.Write(x.SpecularFresnel);
                V3(w, x.SpecMapIntMask); w.Write(x.EmissiveMultiplier);
                V4(w, x.DetailSettings); V3(w, x.ViewportColour);
                // All four layer slots are written even when empty; Load only touches the layer
                // arrays for slots that come back non-null.
                for (int i = 0; i < 4; i++)
                {
                    Str(w, x.Layer(i));
                    Str(w, x.LayerBump(i));
                }
                Str(w, x.TintTexture);
                Str(w, x.LookupTexture);
                w.Write(x.ShadowOnly);
                Str(w, x.HeightTexture);
                w.Write(x.HeightScale);
                w.Write(x.HeightBias);
                for (int i = 0; i < 4; i++) Str(w, x.LayerHeight(i));
                V4(w, x.LayerHeightScale); V4(w, x.LayerHeightBias);
            }
            w.Write(m.Verts.Count);
            foreach (var v in m.Verts) V3(w, v);
            w.Write(m.Faces.Count);
            foreach (var f in m.Faces)
            {
                // Face record: corner count, material index, smoothing value and a flags byte,
                // then the corners; Load reads this header as three 4-byte ints plus one byte.
                w.Write(f.V.Length);
                w.Write(f.MatId);
                w.Write(f.Smooth);
                // Bit 1 means a second colour set, bit 2 a second UV set. A face with only UV1
                // writes 2, and each of its corners carries two extra floats but no extra Vector4.
                w.Write((byte)((f.Col1 != null ? 1 : 0) | (f.UV1 != null ? 2 : 0)));
                // Each corner holds a vertex index (4 bytes), UV (8) and colour (16), plus 16 for
                // Col1 and 8 for UV1 when present. A triangle with both sets therefore takes 3 ×
                // 52 = 156 bytes after its header.
                for (int i = 0; i < f.V.Length; i++)
                {
                    w.Write(f.V[i]);
                    w.Write(f.UV[i].X); w.Write(f.UV[i].Y);
                    V4(w, f.Col[i]);
                    if (f.Col1 != null) V4(w, f.Col1[i]);
                    if (f.UV1 != null) { w.Write(f.UV1[i].X); w.Write(f.UV1[i].Y); }
                }
            }
        }
        // The move overwrites an existing cache, so when threads race, the last one to finish
        // leaves its file in place.
        File.Move(tmp, path, true);
    }

    /// Null on any stream error: the cache is a hint, and the caller must
    /// fall through to a full extract rather than propagate.
    public static (PolyMesh, List<GtaMaterial>)? Load(string path)
    {
        // A truncated or malformed file throws partway through the read, and the catch at the end
        // turns that into null.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            using var r = new BinaryReader(fs);
            // The || short-circuits, so the version is only read after the magic matches.
            if (r.ReadInt32() != Magic || r.ReadInt32() != Version) return null;
            int nm = r.ReadInt32();
            var mats = new List<GtaMaterial>(nm);
            for (int i = 0; i < nm; i++)
            {
                // Name and Shader fall back to defaults when stored as null; the other texture
                // strings stay null.
                var g = new GtaMaterial
                {
                    Name = Str(r) ?? "Material",
                    Shader = Str(r) ?? "normal_spec",
                    DiffuseTexture = Str(r), BumpTexture = Str(r), SpecTexture = Str(r),
                    DetailTexture = Str(r),
                    Bumpiness = r.ReadSingle(), SpecularIntensity = r.ReadSingle(),
                    SpecularFalloff = r.ReadSingle(), SpecularFresnel = r.ReadSingle(),
                    SpecMapIntMask = V3(r), EmissiveMultiplier = r.ReadSingle(),
                    DetailSettings = V4(r), ViewportColour = V3(r)
                };
                for (int l = 0; l < 4; l++)
                {
                    string? d = Str(r), b = Str(r);
                    // EnsureLayers is called only when a slot has a diffuse or bump texture, then
                    // both of that slot's values are set.
                    if (d != null || b != null) { g.EnsureLayers(); g.Layers[l] = d; g.LayerBumps[l] = b; }
                }
                g.TintTexture = Str(r);
                g.LookupTexture = Str(r);
                g.ShadowOnly = r.ReadBoolean();
                g.HeightTexture = Str(r);
                g.HeightScale = r.ReadSingle();
                g.HeightBias = r.ReadSingle();
                for (int l = 0; l < 4; l++)
                {
                    string? h = Str(r);
                    // The four-slot height array is created on the first non-null height and
                    // reused for later slots.
                    if (h != null) (g.LayerHeights ??= new string?[4])[l] = h;
                }
                g.LayerHeightScale = V4(r); g.LayerHeightBias = V4(r);
                mats.Add(g);
            }
            // One bulk read of the rest, then an index cursor instead of a
            // ReadInt32() call per component.
            byte[] b2 = new byte[fs.Length - fs.Position];
            for (int got = 0; got < b2.Length;)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full or the stream ends.
                int d = fs.Read(b2, got, b2.Length - got);
                if (d <= 0) break;
                got += d;
            }
            int pos = 0;
            // Each helper reads at pos and advances it by 4; reading past the buffer end throws,
            // which the outer catch turns into null.
            int Int() { int v = BitConverter.ToInt32(b2, pos); pos += 4; return v; }
            float Flt() { float v = BitConverter.ToSingle(b2, pos); pos += 4; return v; }

            var m = new PolyMesh();
            int nv = Int();
            var verts = new Vector3[nv];
            // Each vertex takes 12 bytes: X, Y, Z in the order V3 wrote them.
            for (int i = 0; i < nv; i++) verts[i] = new Vector3(Flt(), Flt(), Flt());
            m.Verts = new List<Vector3>(verts);
            int nf = Int();
            var faces = new Face[nf];
            for (int i = 0; i < nf; i++)
            {
                int A = Int(); int mat = Int(); uint smooth = (uint)Int();
                // The flags byte is read straight from the buffer and advances pos by one,
                // matching Save's single-byte write.
                byte flags = b2[pos++];
                bool hasC1 = (flags & 1) != 0, hasU1 = (flags & 2) != 0;
                var V = new int[A]; var UV = new Vector2[A]; var Col = new Vector4[A];
                // The optional arrays stay null when their flag bit is clear, mirroring Save's
                // null checks.
                var C1 = hasC1 ? new Vector4[A] : null;
                var U1 = hasU1 ? new Vector2[A] : null;
                for (int k = 0; k < A; k++)
                {
                    V[k] = Int();
                    UV[k] = new Vector2(Flt(), Flt());
                    Col[k] = new Vector4(Flt(), Flt(), Flt(), Flt());
                    if (hasC1) C1![k] = new Vector4(Flt(), Flt(), Flt(), Flt());
                    if (hasU1) U1![k] = new Vector2(Flt(), Flt());
                }
                faces[i] = Face.FromArrays(V, UV, Col, C1, mat, smooth);
                // UV1 is set after construction because FromArrays takes no second UV set.
                faces[i].UV1 = U1;
            }
            m.Faces = new List<Face>(faces);
            return (m, mats);
        }
        catch { return null; }
    }

    private static void Str(BinaryWriter w, string? s)
    {
        w.Write(s != null);
        if (s != null) w.Write(s);
    }

    private static string? Str(BinaryReader r)
        => r.ReadBoolean() ? r.ReadString() : null;

    private static void V3(BinaryWriter w, Vector3 v)
    {
        w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
    }

    private static void V4(BinaryWriter w, Vector4 v)
    {
        w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(v.W);
    }

    private static Vector3 V3(BinaryReader r)
        => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static Vector4 V4(BinaryReader r)
        => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
