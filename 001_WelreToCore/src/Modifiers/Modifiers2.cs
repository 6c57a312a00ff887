using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Flat mesh payload for stack modifiers that carry edits. Base-relative so it can be rebuilt on any
/// working mesh with the same topology (the relationship that makes EditablePoly modifiable late in a stack).</summary>
public sealed class MeshData
{
    /// <summary>
    /// Flat arrays keep the payload serialisable with System.Text.Json; V length is always a
    /// multiple of 3.
    /// </summary>
    public float[] V;      // xyz
    public int[] FV;       // corner indices, faces concatenated
    public int[] FN;       // corners per face
    public float[] UV;     // per corner
    public float[] C;      // per corner RGBA
    public int[] M;        // matId per face
    public uint[] S;       // smoothing flags per face

    public static MeshData From(PolyMesh m)
    {
        // Total corners across faces; FV, UV and C are all indexed by this running corner count.
        int corners = m.Faces.Sum(f => f.V.Length);
        var d = new MeshData
        {
            V = new float[m.Verts.Count * 3],
            FV = new int[corners], FN = new int[m.Faces.Count],
            UV = new float[corners * 2], C = new float[corners * 4],
            M = new int[m.Faces.Count], S = new uint[m.Faces.Count],
        };
        for (int i = 0; i < m.Verts.Count; i++) { d.V[i * 3] = m.Verts[i].X; d.V[i * 3 + 1] = m.Verts[i].Y; d.V[i * 3 + 2] = m.Verts[i].Z; }
        int c = 0;
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            Face f = m.Faces[fi];
            d.FN[fi] = f.V.Length; d.M[fi] = f.MatId; d.S[fi] = f.Smooth;
            for (int j = 0; j < f.V.Length; j++, c++)
            {
                d.FV[c] = f.V[j];
                d.UV[c * 2] = f.UV[j].X; d.UV[c * 2 + 1] = f.UV[j].Y;
                d.C[c * 4] = f.Col[j].X; d.C[c * 4 + 1] = f.Col[j].Y; d.C[c * 4 + 2] = f.Col[j].Z; d.C[c * 4 + 3] = f.Col[j].W;
            }
        }
        return d;
    }

    public PolyMesh ToMesh()
    {
        var m = new PolyMesh();
        // A trailing partial triple in V is ignored instead of throwing.
        for (int i = 0; i + 2 < V.Length; i += 3) m.Verts.Add(new Vector3(V[i], V[i + 1], V[i + 2]));
        int c = 0;
        for (int fi = 0; fi < FN.Length; fi++)
        {
            int n = FN[fi];
            var fv = new int[n];
            // FN gives each face's valence, so FV is read in face order with the running offset c.
            Array.Copy(FV, c, fv, 0, n);
            var f = new Face(fv, M[fi], S[fi]);
            for (int j = 0; j < n; j++, c++)
            {
                f.UV[j] = new Vector2(UV[c * 2], UV[c * 2 + 1]);
                f.Col[j] = new Vector4(C[c * 4], C[c * 4 + 1], C[c * 4 + 2], C[c * 4 + 3]);
            }
            m.Faces.Add(f);
        }
        return m;
    }
}

/// <summary>Topology fingerprint: vertex count + every face's valence and vertex pattern.
/// Positions are excluded on purpose so geometry edits above the modifier survive.</summary>
public static class Topology
{
    public static long Hash(PolyMesh m)
    {
        // FNV-1a style 64-bit mix seeded with the vertex count; face order, valence and vertex
        // indices all change the hash.
        long h = 1469598103934665603 ^ m.Verts.Count;
        foreach (Face f in m.Faces)
        {
            h = (h ^ f.V.Length) * 1099511628211;
            foreach (int v in f.V) h = (h ^ v) * 1099511628211;
        }
        return h;
    }
}

/// <summary>Edit Poly. Stores the user's edited mesh relative to its base geometry, per vertex,
/// so later per-shape edits on the stage below keep flowing through this stage's edits.</summary>
public sealed class EditPolyModifier : Modifier, IEditableModifier
{
    public MeshData? Result;
    public float[]? BasePos; // x,y,z per base vertex
    public long BaseTopo;
    public int[]? Origin;   // per result vertex: source base vertex index, or -1 if new

    [JsonIgnore] public string? Warning { get; private set; }
    [JsonIgnore] private PolyMesh? cache;

    public EditPolyModifier() => Name = "Edit Poly";
    public override string TypeName => "Edit Poly";
    public override ModifierCategory Category => ModifierCategory.Edit;
    public bool HasEdit => Result != null;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        // With no stored edit the stage passes the input through untouched.
        if (Result == null) { Warning = null; return m; }
        // The decoded result is cached and cloned per apply so callers can mutate the output
        // freely.
        cache ??= Result.ToMesh();
        PolyMesh outMesh = cache.Clone();
        // Rebasing needs the same topology and a base position for every input vertex; otherwise
        // Origin indices could read out of range.
        if (Topology.Hash(m) == BaseTopo && BasePos != null && BasePos.Length == m.Verts.Count * 3)
        {
            Warning = null;
            if (Origin != null)
                for (int i = 0; i < outMesh.Verts.Count && i < Origin.Length; i++)
                {
                    int o = Origin[i];
                    if (o < 0) continue; // vertex created in Edit Poly: absolute
                    // Carries movement from below: a result vertex shifts by how far its source
                    // base vertex moved since Store.
                    Vector3 delta = m.Verts[o] - new Vector3(BasePos[o * 3], BasePos[o * 3 + 1], BasePos[o * 3 + 2]);
                    if (delta != Vector3.Zero) outMesh.Verts[i] += delta;
                }
        }
        else
        {
            // On mismatch the stored mesh is still returned as is, without deltas, so the stage
            // keeps showing something.
            Warning = "The mesh below changed its topology: this Edit Poly shows its last result. Collapse or redo the edit.";
        }
        return outMesh;
    }

    /// <summary>Starts an interactive session: the stage shows its own edits (moving with anything below),
    /// the form edits a clone, and <see cref="Store"/> rebases everything on Done.</summary>
    public PolyMesh BeginEdit(PolyMesh input) => Apply(input.Clone(), false);

    public void Store(PolyMesh edited, PolyMesh input)
    {
        Result = MeshData.From(edited);
        // Drop the decoded cache so the next Apply rebuilds from the new Result.
        cache = null;
        BaseTopo = Topology.Hash(input);
        BasePos = new float[input.Verts.Count * 3];
        var index = new Dictionary<(int, int, int), int>();
        for (int i = 0; i < input.Verts.Count; i++)
        {
            var p = input.Verts[i];
            BasePos[i * 3] = p.X; BasePos[i * 3 + 1] = p.Y; BasePos[i * 3 + 2] = p.Z;
            // First vertex wins on coincident positions, so welded duplicates map to the lowest
            // index.
            index.TryAdd(Q(p), i);
        }
        Origin = new int[edited.Verts.Count];
        for (int i = 0; i < edited.Verts.Count; i++)
            Origin[i] = index.TryGetValue(Q(edited.Verts[i]), out int o) ? o : -1;
        Warning = null;
    }

    /// <summary>
    /// Quantises to 0.1 mm steps (1e-4 units). Example: x 1.23456 becomes 12346.
    /// </summary>
    static (int, int, int) Q(Vector3 p) => ((int)MathF.Round(p.X * 10000), (int)MathF.Round(p.Y * 10000), (int)MathF.Round(p.Z * 10000));
}

/// <summary>Unwrap UVW: UVs only, per face corner, flat ordered by face/corner index (valence is topology).</summary>
public sealed class UnwrapUvwModifier : Modifier, IEditableModifier
{
    public float[]? UV;
    public long BaseTopo;
    public int BaseFaces;
    /// <summary>Cut edges stored as canonical (lowest,highest) vertex-index pairs.
    /// Kept even when the peel came from Auto Unwrap, so later stack changes can offer peel-from-cut.</summary>
    public int[]? Seams;
    [JsonIgnore] public string? Warning { get; private set; }

    /// <summary>Pixels per metre for auto unwraps (default 512).</summary>
    public float Density = 512;
    /// <summary>Assumed longest side of the target texture in pixels (default 1024).</summary>
    public int TextureSize = 1024;
    /// <summary>Constrained-projection threshold in degrees (default 66).</summary>
    public float AngleLimit = 66;

    public UnwrapUvwModifier() => Name = "Unwrap UVW";
    public override string TypeName => "Unwrap UVW";
    public override ModifierCategory Category => ModifierCategory.Edit;
    public bool HasUv => UV != null;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        if (UV == null) { Warning = null; return m; }
        // The face count is checked alongside the hash so a hash collision with a different face
        // count still counts as a mismatch.
        if (Topology.Hash(m) != BaseTopo || m.Faces.Count != BaseFaces)
        {
            Warning = "The mesh below changed its topology: the stored UVs no longer fit. Use Auto Unwrap or Peel again.";
            return m;
        }
        Warning = null;
        int c = 0;
        foreach (Face f in m.Faces)
            for (int j = 0; j < f.UV.Length; j++, c++)
                if (c * 2 + 1 < UV.Length) f.UV[j] = new Vector2(UV[c * 2], UV[c * 2 + 1]);
        return m;
    }

    /// <summary>Starts a session on the stage's own unwrap; the peel form edits an isolated clone and
    /// <see cref="Store"/> writes the result back (UVs only - edits above keep their geometry).</summary>
    public PolyMesh BeginEdit(PolyMesh input) => Apply(input.Clone(), false);

    public void Store(PolyMesh edited, PolyMesh input)
    {
        // Only an edit with unchanged topology is accepted; otherwise the previous UVs stay
        // stored.
        PolyMesh? geo = edited.Faces.Count == input.Faces.Count && Topology.Hash(edited) == Topology.Hash(input) ? edited : null;
        if (geo == null)
        {
            Warning = "Unwrap UVW keeps only UVs: geometry changes were dropped.";
            return;
        }
        StoreUv(geo);
    }

    /// <summary>Stores the UVs of a freshly unwrapped mesh.</summary>
    public void StoreUv(PolyMesh m)
    {
        int corners = m.Faces.Sum(f => f.UV.Length);
        UV = new float[corners * 2];
        int c = 0;
        foreach (Face f in m.Faces)
            foreach (Vector2 uv in f.UV) { UV[c * 2] = uv.X; UV[c * 2 + 1] = uv.Y; c++; }
        BaseTopo = Topology.Hash(m);
        BaseFaces = m.Faces.Count;
        Warning = null;
    }

    public HashSet<EdgeKey> SeamSet()
    {
        var s = new HashSet<EdgeKey>();
        // Seams holds pairs; an odd trailing entry is skipped.
        if (Seams != null) for (int i = 0; i + 1 < Seams.Length; i += 2) s.Add(EdgeKey.Make(Seams[i], Seams[i + 1]));
        return s;
    }

    public void SetSeams(IEnumerable<EdgeKey> seams) => Seams = seams.SelectMany(e => new[] { e.A, e.B }).ToArray();
}

/// <summary>Free-Form Deformation: a box of control points trivariate Bernstein-deforms everything inside it.
/// Control points start at zero offset and only move when the user drags one in the editor.</summary>
public sealed class FfdModifier : Modifier
{
    /// <summary>
    /// Max starts below Min so HasBox is false until Fit sets real bounds.
    /// </summary>
    public float MinX, MinY, MinZ, MaxX = -1, MaxY = -1, MaxZ = -1;
    public int Nx = 3, Ny = 3, Nz = 3;
    /// <summary>Axis-flattened offsets: index = i + Nx*(j + Ny*k), axis x,y,z interleaved.</summary>
    public float[] Offsets = Array.Empty<float>();
    public bool InsideOnly = true;

    public FfdModifier() => Name = "FFD 3x3x3";
    public override string TypeName => "FFD";
    public override ModifierCategory Category => ModifierCategory.Deform;
    public int Count => Nx * Ny * Nz;
    public int Index(int i, int j, int k) => i + Nx * (j + Ny * k);
    public bool HasBox => MaxX >= MinX && MaxY >= MinY && MaxZ >= MinZ;
    public Vector3 Min => new(MinX, MinY, MinZ);
    public Vector3 Max => new(MaxX, MaxY, MaxZ);

    /// <summary>Changes the lattice resolution (clamped to 2..8 per axis) and resets every control point.
    /// No-op at the same resolution, so the editor can call it idly.</summary>
    public void SetResolution(int nx, int ny, int nz)
    {
        nx = Math.Clamp(nx, 2, 8); ny = Math.Clamp(ny, 2, 8); nz = Math.Clamp(nz, 2, 8);
        // Also re-runs when Offsets is out of step with the lattice, so a stale array is always
        // repaired.
        if (nx == Nx && ny == Ny && nz == Nz && Offsets.Length == Count * 3) return;
        Nx = nx; Ny = ny; Nz = nz;
        Offsets = new float[Count * 3];
        Name = Nx == Ny && Ny == Nz ? $"FFD {Nx}x{Nx}x{Nx}" : $"FFD (box) {Nx}x{Ny}x{Nz}";
    }

    /// <summary>Fits the box to the mesh bounds (padding flat axes); zeroes the control points when asked to
    /// or when their count no longer matches the lattice.</summary>
    public void Fit(PolyMesh m, bool reset)
    {
        if (m == null || m.Verts.Count == 0) return;
        var (lo, hi) = m.Bounds();
        Vector3 size = hi - lo;
        // Flat axes are widened by 1% of the longest side plus 0.001 so inv in Apply stays finite.
        // Example: a 2 x 2 x 0 plane gets Z from -0.021 to 0.021.
        float pad = MathF.Max(MathF.Max(size.X, size.Y), size.Z) * 0.01f + 0.001f;
        if (size.X < pad) { lo.X -= pad; hi.X += pad; }
        if (size.Y < pad) { lo.Y -= pad; hi.Y += pad; }
        if (size.Z < pad) { lo.Z -= pad; hi.Z += pad; }
        MinX = lo.X; MinY = lo.Y; MinZ = lo.Z; MaxX = hi.X; MaxY = hi.Y; MaxZ = hi.Z;
        if (reset || Offsets.Length != Count * 3) Offsets = new float[Count * 3];
    }

    /// <summary>
    /// Out-of-range or unsized offsets read as zero instead of throwing.
    /// </summary>
    public Vector3 Offset(int idx) => Offsets.Length < (idx + 1) * 3 ? Vector3.Zero
        : new Vector3(Offsets[idx * 3], Offsets[idx * 3 + 1], Offsets[idx * 3 + 2]);

    public void SetOffset(int idx, Vector3 v)
    {
        // A mis-sized array is replaced, which discards all other offsets.
        if (Offsets.Length != Count * 3) Offsets = new float[Count * 3];
        Offsets[idx * 3] = v.X; Offsets[idx * 3 + 1] = v.Y; Offsets[idx * 3 + 2] = v.Z;
    }

    public Vector3 RestPoint(int i, int j, int k)
    {
        Vector3 lo = Min, hi = Max;
        return new Vector3(lo.X + (hi.X - lo.X) * i / (Nx - 1f), lo.Y + (hi.Y - lo.Y) * j / (Ny - 1f), lo.Z + (hi.Z - lo.Z) * k / (Nz - 1f));
    }

    /// <summary>Current world position of one control point.</summary>
    public Vector3 Point(int idx)
    {
        // Inverse of Index: idx = i + Nx*(j + Ny*k).
        int i = idx % Nx, j = idx / Nx % Ny, k = idx / (Nx * Ny);
        return RestPoint(i, j, k) + Offset(idx);
    }

    // Bernstein basis of degree n-1 over t in [0,1] (span passed by caller - no alloc in the hot loop).
    static void Bernstein(int n, float t, Span<float> b)
    {
        int deg = n - 1;
        for (int i = 0; i < n; i++)
        {
            float bin = Binom(deg, i);
            b[i] = bin * MathF.Pow(t, i) * MathF.Pow(1 - t, deg - i);
        }
    }

    /// <summary>
    /// Multiplicative binomial coefficient; each step stays a whole number in float for degrees up
    /// to 7.
    /// </summary>
    static float Binom(int n, int k) { float r = 1f; for (int i = 1; i <= k; i++) r = r * (n - k + i) / i; return r; }

    /// <summary>True once a box is fitted and every control point is still at its rest offset.</summary>
    public override bool IsNoOp(PolyMesh m, bool render)
    {
        if (!HasBox) return false;
        // An unfitted box is never a no-op, so Apply still runs and fits it.
        foreach (float o in Offsets) if (o != 0f) return false;
        return true;
    }

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        if (m.Verts.Count == 0) return m;
        // The lattice resolution clamps to 2..8, matching the stackalloc of 8 basis values per
        // axis below.
        if (!HasBox || Offsets.Length != Count * 3) Fit(m, Offsets.Length != Count * 3);
        Vector3 lo = Min, span = Max - Min;
        var inv = new Vector3(
            1f / MathF.Max(span.X, 1e-9f),
            1f / MathF.Max(span.Y, 1e-9f),
            1f / MathF.Max(span.Z, 1e-9f));
        var offs = new Vector3[Count];
        bool any = false;
        // Offsets are snapshotted so the parallel loop reads a plain array with no bounds checks
        // against Offsets.
        for (int i = 0; i < Count; i++) { offs[i] = Offset(i); any |= offs[i] != Vector3.Zero; }
        if (!any) return m; // every control point still at rest: identity
        // Locals shadow the fields so the lambda uses a fixed lattice size.
        int Nx = this.Nx, Ny = this.Ny, Nz = this.Nz;
        var verts = m.Verts;
        const int chunk = 4096;
        // Chunks of 4096 vertices per task; each writes only its own range of the shared list.
        Parallel.For(0, (verts.Count + chunk - 1) / chunk, blk =>
        {
            Span<float> bx = stackalloc float[8], by = stackalloc float[8], bz = stackalloc float[8];
            int end = Math.Min(verts.Count, (blk + 1) * chunk);
            for (int v = blk * chunk; v < end; v++)
            {
                Vector3 p = verts[v];
                Vector3 u = (p - lo) * inv;
                // With InsideOnly, points more than 1e-5 outside the normalised box are left
                // untouched; otherwise they take clamped boundary weights.
                if (InsideOnly && (u.X < -1e-5f || u.Y < -1e-5f || u.Z < -1e-5f || u.X > 1 + 1e-5f || u.Y > 1 + 1e-5f || u.Z > 1 + 1e-5f)) continue;
                Bernstein(Nx, Math.Clamp(u.X, 0f, 1f), bx);
                Bernstein(Ny, Math.Clamp(u.Y, 0f, 1f), by);
                Bernstein(Nz, Math.Clamp(u.Z, 0f, 1f), bz);
                Vector3 acc = Vector3.Zero;
                for (int k = 0; k < Nz; k++)
                    for (int j = 0; j < Ny; j++)
                    {
                        float byz = by[j] * bz[k];
                        if (byz == 0f) continue;
                        int baseIdx = Nx * (j + Ny * k);
                        // Only offsets are summed: Bernstein weights sum to 1, so the rest lattice
                        // alone would reproduce p.
                        for (int i = 0; i < Nx; i++) acc += offs[baseIdx + i] * (bx[i] * byz);
                    }
                verts[v] = p + acc;
            }
        });
        return m;
    }

    public override Modifier Clone()
    {
        var c = (FfdModifier)MemberwiseClone();
        c.Offsets = (float[])Offsets.Clone();
        return c;
    }
}

/// <summary>Heavy tier: runs the QEM decimation pipeline in a stack, caching the result on a fingerprint of
/// its input and settings. Percent is the share of triangles kept; borders, UV seams and material borders
/// can each be protected.</summary>
public sealed class ProOptimizerModifier : Modifier
{
    public float Percent = 50f; // % of triangles kept
    public bool KeepBorders = true;
    public bool KeepUvSeams = true;
    public bool KeepMaterialBorders = true;

    [JsonIgnore] private PolyMesh? cacheIn;
    [JsonIgnore] private PolyMesh? cacheOut;
    private int cacheHash;

    public ProOptimizerModifier() => Name = "ProOptimizer";
    public override string TypeName => "ProOptimizer";
    public override ModifierCategory Category => ModifierCategory.Generate;

    /// <summary>Identity percent leaves the geometry unchanged: the decimate pipeline would only re-run for nothing.</summary>
    public override bool IsNoOp(PolyMesh m, bool render) => Percent >= 99.95f;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        // Keyed on counts, settings and a hash of every position and every face's corners, UVs,
        // colours (both sets), material and smoothing.
        int fp = System.HashCode.Combine(m.Verts.Count, m.Faces.Count, Percent, KeepBorders, KeepUvSeams, KeepMaterialBorders, Fingerprint(m));
        // Returns a clone so the caller cannot alter the cached mesh.
        if (cacheOut != null && fp == cacheHash) return cacheOut.Clone();
        var o = Decimate.Run(m, new Decimate.Options { Ratio = Percent / 100f, KeepBorders = KeepBorders, KeepUvSeams = KeepUvSeams, KeepMaterialBorders = KeepMaterialBorders });
        cacheHash = fp; cacheOut = o.Clone();
        return o;
    }

    private static int Fingerprint(PolyMesh m)
    {
        var h = new HashCode();
        // Hashes every vertex and every face attribute, so any upstream edit changes the key.
        foreach (Vector3 p in m.Verts) h.Add(p);
        foreach (Face f in m.Faces)
        {
            h.Add(f.MatId); h.Add(f.Smooth);
            foreach (int v in f.V) h.Add(v);
            foreach (Vector2 uv in f.UV) h.Add(uv);
            foreach (Vector4 col in f.Col) h.Add(col);
            foreach (Vector4 col in f.Col1 ?? []) h.Add(col);
        }
        return h.ToHashCode();
    }

    public override Modifier Clone()
    {
        var c = (ProOptimizerModifier)MemberwiseClone();
        // A clone starts with no cached output and decimates on first apply; cacheIn and cacheHash
        // are copied as is.
        c.cacheOut = null;
        return c;
    }
}
