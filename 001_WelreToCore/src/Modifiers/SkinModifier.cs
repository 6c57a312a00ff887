using System.Numerics;
using System.Text.Json.Serialization;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>
/// Linear blend skinning whose rig is the <b>scene hierarchy itself</b> — no
/// bone data model. Each bone is a reference to a scene object by its id; at
/// evaluation the bones' current world transforms are resolved through
/// <see cref="WorldOf"/> and
/// skin = Rbind · Binv(bone) · W(bone) · inv(Wobj).
/// Skin animation therefore works by just animating the bone objects.
///
/// Weights are per-vertex flat arrays ×4 (index + weight, renormalised ≤4
/// influences); Paint() is the weight brush.
/// The no-op guard: when every bone matrix is identity the modifier costs
/// nothing until the rig moves.
/// </summary>
public sealed class SkinModifier : Modifier
{
    /// <summary>Scene object id of each bone.</summary>
    public List<int> BoneIds = new();

    /// <summary>Parallel to BoneIds: each bone object's bind world (16 floats
    /// row-major); BindObject is the owning object's bind world.</summary>
    public List<float[]> BindBones = new();
    /// <summary>
    /// If this is null, Unpack treats the bind world as identity.
    /// </summary>
    public float[] BindObject;

    /// <summary>Owning object's id, for the world transform lookup.</summary>
    public int OwnerId = -1;

    public int VertexCount;
    /// <summary>
    /// Slot layout is vertex*4+slot; an index of -1 marks an empty slot, and its weight is ignored.
    /// </summary>
    public int[] WIdx = Array.Empty<int>();     // vert*4, -1 = unused slot
    public float[] WVal = Array.Empty<float>(); // vert*4, rows sum to 1

    [JsonIgnore]
    public static Func<int, Matrix4x4?>? WorldOf;

    public SkinModifier() => Name = "Skin";
    public override string TypeName => "Skin";
    public override ModifierCategory Category => ModifierCategory.Deform;

    // — matrix packing (float[] survives JSON) —
    public static float[] Pack(Matrix4x4 m) => new[]
    {
        m.M11,m.M12,m.M13,m.M14, m.M21,m.M22,m.M23,m.M24,
        m.M31,m.M32,m.M33,m.M34, m.M41,m.M42,m.M43,m.M44
    };

    public static Matrix4x4 Unpack(float[] a) => (a == null || a.Length != 16)
        ? Matrix4x4.Identity
        : new Matrix4x4(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7],
                        a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);

    /// <summary>
    /// Weights are valid only while the vertex count matches the bind; a topology change upstream
    /// turns the modifier into a pass-through.
    /// </summary>
    public bool HasWeights(int verts) => VertexCount == verts && WIdx.Length == verts * 4 && WVal.Length == verts * 4;

    /// <summary>skin = Rbind · Binv(bone) · W(bone) · inv(Wobj) — maps captured
    /// vertices into the owning object's local space for any animation time.</summary>
    public Matrix4x4[] BoneMatrices()
    {
        var mats = new Matrix4x4[BoneIds.Count];
        // If no live world lookup is set, the bind world stands in for the owner, so only bone
        // motion moves the skin.
        var wobj = (OwnerId >= 0 ? WorldOf?.Invoke(OwnerId) : null) ?? Unpack(BindObject);
        Matrix4x4.Invert(wobj, out var winv);
        var bindObj = Unpack(BindObject);
        for (int i = 0; i < BoneIds.Count; i++)
        {
            var bind = i < BindBones.Count ? Unpack(BindBones[i]) : Matrix4x4.Identity;
            // A bone with no resolvable world is treated as still at bind, so its matrix reduces
            // to identity.
            var now = WorldOf?.Invoke(BoneIds[i]) ?? bind;
            Matrix4x4.Invert(bind, out var binv);
            // Row-vector order applies bind object, then inverse bone bind, current bone, and
            // inverse current object; at rest this is identity.
            mats[i] = bindObj * binv * now * winv;
        }
        return mats;
    }

    public override bool IsNoOp(PolyMesh m, bool render)
    {
        // With no valid weights or no bones, Apply would return the mesh unchanged, so reporting a
        // no-op here keeps the two in agreement.
        if (!HasWeights(m.Verts.Count) || BoneIds.Count == 0) return true;
        foreach (var mat in BoneMatrices())
            if (!Near(mat, Matrix4x4.Identity)) return false;
        return true;
    }

    private static bool Near(Matrix4x4 a, Matrix4x4 b)
    {
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++)
                if (MathF.Abs(a[r, c] - b[r, c]) > 1e-5f) return false;
        return true;
    }

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        if (!HasWeights(m.Verts.Count) || BoneIds.Count == 0) return m;
        var mats = BoneMatrices();
        var v = m.Verts;
        for (int i = 0; i < v.Count; i++)
        {
            var p = v[i];
            var acc = Vector3.Zero;
            float wsum = 0;
            for (int s = 0; s < 4; s++)
            {
                int bi = WIdx[i * 4 + s];
                float w = WVal[i * 4 + s];
                // Out-of-range bone indices and zero weights are skipped, so a shortened bone list
                // does not throw.
                if (bi < 0 || bi >= mats.Length || w <= 0) continue;
                acc += Vector3.Transform(p, mats[bi]) * w;
                wsum += w;
            }
            // Dividing by the weight actually used keeps the result correct when slots were
            // skipped or rows do not add up to 1.
            v[i] = wsum > 1e-6f ? acc / wsum : p; // unweighted verts rest in place
        }
        return m;
    }

    public override Modifier Clone()
    {
        // Arrays and lists are copied deeply so painting a clone never changes the original's
        // weights.
        var c = (SkinModifier)MemberwiseClone();
        c.BoneIds = new List<int>(BoneIds);
        c.BindBones = BindBones.Select(a => (float[])a.Clone()).ToList();
        c.BindObject = (float[])BindObject?.Clone();
        c.WIdx = (int[])WIdx.Clone();
        c.WVal = (float[])WVal.Clone();
        return c;
    }

    // — weight editing (used by the paint brush) —
    public float Weight(int v, int bone)
    {
        for (int s = 0; s < 4; s++)
            if (WIdx[v * 4 + s] == bone) return WVal[v * 4 + s];
        return 0;
    }

    /// <summary>Set bone influence on vert (up to 4 kept, smallest dropped),
    /// re-normalising the rest so the row still sums to 1.</summary>
    public void SetWeight(int v, int bone, float w)
    {
        w = Math.Clamp(w, 0f, 1f);
        int baseI = v * 4;
        int slot = -1;
        // If a row holds the same bone twice, the last slot with it is the one edited.
        for (int s = 0; s < 4; s++) if (WIdx[baseI + s] == bone) slot = s;

        if (slot < 0)
        {
            // Setting a zero weight for a bone that is not already present changes nothing.
            if (w <= 0) return;
            slot = 0;
            // New influences take the first empty slot; if there is none, they replace the
            // smallest weight, and slot 0 is used when all four are equal.
            for (int s = 1; s < 4; s++)
            {
                if (WIdx[baseI + s] < 0 || WVal[baseI + s] < WVal[baseI + slot])
                {
                    slot = s;
                    if (WIdx[baseI + s] < 0) break;
                }
            }
            WIdx[baseI + slot] = bone;
        }

        float others = 0;
        for (int s = 0; s < 4; s++) if (s != slot && WIdx[baseI + s] >= 0) others += WVal[baseI + s];
        WVal[baseI + slot] = w;
        // The other influences are scaled in proportion to fill 1-w, e.g. w=0.4 with others 0.3
        // and 0.3 gives 0.3 each.
        float target = 1f - w;
        for (int s = 0; s < 4; s++)
            if (s != slot && WIdx[baseI + s] >= 0)
                WVal[baseI + s] = others > 1e-6f ? WVal[baseI + s] / others * target : 0f;
        // With no other influence to take the remainder, the edited bone takes the whole weight
        // even if w was smaller.
        if (others <= 1e-6f) WVal[baseI + slot] = 1f;

        for (int s = 0; s < 4; s++) // prune spent slots so they can be reused
            if (WIdx[baseI + s] >= 0 && WVal[baseI + s] <= 1e-4f && s != slot)
            { WIdx[baseI + s] = -1; WVal[baseI + s] = 0; }
    }

    /// <summary>Inverse-distance weighting from each vert to the nearest point on
    /// each bone SEGMENT (the bone's bind position along its local +Z by its
    /// length): the 4 nearest bones are kept, with a tight inverse falloff and
    /// imperceptible influences pruned.</summary>
    public void Bind(PolyMesh m, Matrix4x4 objWorld,
                     IReadOnlyList<(int Id, Matrix4x4 Bind, float Length)> bones)
    {
        BoneIds = bones.Select(b => b.Id).ToList();
        BindBones = bones.Select(b => Pack(b.Bind)).ToList();
        BindObject = Pack(objWorld);
        int nv = m.Verts.Count;
        VertexCount = nv;
        WIdx = new int[nv * 4];
        WVal = new float[nv * 4];
        Array.Fill(WIdx, -1);

        // Each bone becomes a segment from its bind origin to local +Z times its length; the 0.001
        // floor keeps the segment from collapsing.
        var segs = bones.Select(b => { var p = b.Bind.Translation; return (p, Vector3.Transform(new Vector3(0, 0, MathF.Max(b.Length, 0.001f)), b.Bind)); }).ToArray();
        float figScale = 0f;
        foreach (var (p, c) in segs) figScale = MathF.Max(figScale, Vector3.Distance(p, c));

        float[] dist = new float[segs.Length];
        for (int i = 0; i < nv; i++)
        {
            var p = Vector3.Transform(m.Verts[i], objWorld);
            for (int b = 0; b < segs.Length; b++)
            {
                var (pos, child) = segs[b];
                var ax = child - pos;
                // The point is projected onto the segment and clamped to its ends.
                float t = ax.LengthSquared() < 1e-12f ? 0f
                        : Math.Clamp(Vector3.Dot(p - pos, ax) / ax.LengthSquared(), 0f, 1f);
                dist[b] = Vector3.Distance(p, pos + ax * t);
            }
            // Fewer than four bones gives shorter rows; if the bone list is empty, indexing
            // near[0] throws.
            int[] near = Enumerable.Range(0, segs.Length).OrderBy(b => dist[b]).Take(4).ToArray();
            float d0 = dist[near[0]];
            float eps = 1e-4f, softFloor = 0.05f * figScale;
            float[] w = new float[near.Length];
            float sum = 0;
            for (int s = 0; s < near.Length; s++)
            {
                // 1/d^6 relative to the nearest bone's distance, softened by a
                // floor scaled to the figure size.
                float den = d0 + eps + softFloor;
                // The nearest bone gets weight near 1 relative to the others; a bone twice as far
                // gets about 1/64 unless softFloor brings the two closer.
                w[s] = 1f / MathF.Pow((dist[near[s]] + eps) / den, 6f);
                sum += w[s];
            }
            for (int s = 0; s < near.Length; s++)
            {
                float nw = w[s] / sum;
                // Pruned slots stay -1, and Normalize redistributes their share over the bones
                // that are kept.
                if (nw < 0.01f) continue; // prune imperceptible influences
                WIdx[i * 4 + s] = near[s];
                WVal[i * 4 + s] = nw;
            }
            Normalize(i);
        }
    }

    public void Normalize(int v)
    {
        int baseI = v * 4;
        float sum = 0;
        for (int s = 0; s < 4; s++) if (WIdx[baseI + s] >= 0) sum += WVal[baseI + s];
        // Rows with no influence are left at zero rather than divided by zero.
        if (sum <= 1e-6f) return;
        for (int s = 0; s < 4; s++) if (WIdx[baseI + s] >= 0) WVal[baseI + s] /= sum;
    }

    /// <summary>Paint / soften / smooth-towards-neighbours. Returns count changed.</summary>
    public int Paint(IReadOnlyList<Vector3> pts, Vector3 centre, float radius, int bone, float strength, int mode,
                     List<int>[] vertNeighbours = null)
    {
        if (!HasWeights(pts.Count)) return 0;
        int changed = 0;
        // gather first, then commit
        var list = new List<(int v, float w)>();
        for (int i = 0; i < pts.Count; i++)
        {
            float d = Vector3.Distance(pts[i], centre); if (d > radius) continue;
            // Smoothstep falloff: full strength at the centre, zero at the radius edge.
            float fall = 1f - d / radius; fall = fall * fall * (3 - 2 * fall);
            float cur = Weight(i, bone);
            float target;
            if (mode == 0) target = cur + (1f - cur) * strength * fall;        // add
            else if (mode == 1) target = cur - cur * strength * fall;           // soften
            else
            {                                                                   // smooth towards neighbours
                if (vertNeighbours == null || vertNeighbours[i].Count == 0) continue;
                float avg = 0;
                foreach (int n in vertNeighbours[i]) avg += Weight(n, bone);
                avg /= vertNeighbours[i].Count;
                target = cur + (avg - cur) * strength * fall;
            }
            // Changes below 1e-5 are dropped so that strokes which do nothing report no changes.
            if (MathF.Abs(target - cur) <= 1e-5f) continue;
            list.Add((i, target));
        }
        foreach (var (i, w) in list) { SetWeight(i, bone, w); changed++; }
        return changed;
    }
}
