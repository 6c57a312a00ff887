using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>A bone of the exported skeleton: name, tag (hash of the name), parent index and
/// its transform relative to the parent.</summary>
public sealed class SkinBone
{
    public string Name;
    public int Tag;
    public int Parent = -1;
    public Vector3 Translation;
    public Quaternion Rotation = Quaternion.Identity;
    /// <summary>Bone's rigid matrix at the bind pose, in model space.</summary>
    public Matrix4x4 Model = Matrix4x4.Identity;
}

public sealed class ModelSkin
{
    public List<SkinBone> Bones = new();
    /// <summary>Bind-pose model-space point of each source vertex, and its 4 bone indices (-1 = none) and weights.</summary>
    public Vector3[] Points = Array.Empty<Vector3>();
    public int[] Idx = Array.Empty<int>();
    public float[] W = Array.Empty<float>();
    /// <summary>Assigns a Blend to every vertex of the model (the main parts and the LODs too).</summary>
    public void Assign(GtaModel model)
    {
        // spatial grid over the bind points, cell size from their extent
        var grid = new Dictionary<(int, int, int), List<int>>();
        // Placeholder size only; it is replaced from the point extent below before the grid is
        // filled.
        float cell = 0.05f;
        (int, int, int) K(Vector3 p) =>
            ((int)MathF.Floor(p.X / cell), (int)MathF.Floor(p.Y / cell), (int)MathF.Floor(p.Z / cell));
        int Nearest(Vector3 p)
        {
            var (kx, ky, kz) = K(p);
            int best = -1;
            float bd = float.MaxValue;
            // Rings grow outward until a point is found, then one more ring is searched, because a
            // point in the next ring can be closer than one found in the first occupied ring. The
            // search stops after 64 rings and returns -1 if nothing was found.
            for (int ring = 0; ring < 64 && (best < 0 || ring <= 1); ring++)
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dy = -ring; dy <= ring; dy++)
                        for (int dz = -ring; dz <= ring; dz++)
                        {
                            // Only the shell of the cube at this ring distance is visited; the
                            // inner cells were done by earlier rings.
                            if (Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) != ring) continue;
                            if (!grid.TryGetValue((kx + dx, ky + dy, kz + dz), out var lst)) continue;
                            foreach (int j in lst)
                            {
                                float d = Vector3.DistanceSquared(Points[j], p);
                                if (d < bd) { bd = d; best = j; }
                            }
                        }
            return best;
        }

        if (Points.Length > 0)
        {
            var mn = Points.Aggregate(Vector3.Min);
            var mx = Points.Aggregate(Vector3.Max);
            float ext = MathF.Max(mx.X - mn.X, MathF.Max(mx.Y - mn.Y, mx.Z - mn.Z));
            // Aims for roughly 2·cbrt(N) cells along the longest side, e.g. 1000 points over 2
            // units give 2 / 20 = 0.1. The 0.001 floor keeps a flat or single-point cloud from
            // dividing by zero.
            cell = MathF.Max(0.001f, ext / MathF.Max(1f, MathF.Cbrt(Points.Length) * 2f));
        }
        for (int i = 0; i < Points.Length; i++)
        {
            var k = K(Points[i]);
            if (!grid.TryGetValue(k, out var lst)) grid[k] = lst = new List<int>();
            lst.Add(i);
        }

        foreach (var part in model.Parts.Concat(model.Lods.SelectMany(l => l.Parts)))
        {
            // 8 bytes per vertex: 4 weight bytes followed by 4 bone index bytes.
            part.Blend = new byte[part.Verts.Count * 8];
            for (int i = 0; i < part.Verts.Count; i++)
            {
                // A vertex takes the skin of the nearest bind point, so LODs and reworked meshes
                // need no matching vertex order.
                int b = Nearest(part.Verts[i].Position);
                // the 4 skin influences of the nearest bind point
                Span<int> bi = stackalloc int[4];
                Span<float> bw = stackalloc float[4];
                for (int k = 0; k < 4; k++)
                {
                    bi[k] = b >= 0 ? Idx[b * 4 + k] : -1;
                    // Negative weights count as zero, and a slot without a bone always carries
                    // weight 0.
                    bw[k] = b >= 0 && bi[k] >= 0 ? MathF.Max(0, W[b * 4 + k]) : 0;
                }
                Pack(bi, bw, part.Blend.AsSpan(i * 8, 8));
            }
        }
    }

    static void Pack(Span<int> bi, Span<float> bw, Span<byte> dst)
    {
        float sum = 0;
        for (int i = 0; i < 4; i++) sum += bw[i];
        // No usable weight binds the vertex fully to slot 0 with index 0, the root bone.
        if (sum <= 1e-6f) { dst.Clear(); dst[0] = 255; return; }
        int total = 0, dom = 0;
        for (int i = 0; i < 4; i++)
        {
            int p = (int)MathF.Round(bw[i] / sum * 255f);
            dst[i] = (byte)p;
            dst[4 + i] = (byte)Math.Max(0, bi[i]);
            total += p;
            // Ties keep the lowest slot, so the dominant slot is deterministic.
            if (bw[i] > bw[dom]) dom = i;
        }
        // rounding: the dominant influence soaks up the 255 difference
        dst[dom] = (byte)Math.Clamp(dst[dom] + 255 - total, 0, 255);
        // Zero-weight slots get index 0 so unused influences always point at the root.
        for (int i = 0; i < 4; i++) if (dst[i] == 0) dst[4 + i] = 0;
    }
}

/// <summary>
/// The Skin modifier → the game skeleton. A root bone named after the model comes first; the
/// Skin's bones follow, parented to their nearest ancestor that the Skin also deforms.
/// </summary>
public static class SkinExport
{
    /// <summary>Bone tag: ELF-style hash of the upper-case bone name, folded into the tag range.</summary>
    public static int Tag(string name)
    {
        uint h = 0;
        foreach (char c in name.ToUpperInvariant())
        {
            h = (h << 4) + c;
            uint g = h & 0xF0000000u;
            if (g != 0) h ^= g >> 24;
            h &= ~g;
        }
        // The result lies in 368..65534, keeping clear of 0, which the root uses.
        return (int)(h % 65167) + 368;
    }

    /// <summary>A Skin taken out of an object's stack, with the mesh it deformed (bind pose).</summary>
    public sealed class Source
    {
        public SkinModifier Skin;
        public Vector3[] Points;   // output of the modifiers below the Skin, in the object's local space
    }

    public static Dictionary<int, Source> Take(Scene scene, List<string> warnings)
    {
        var result = new Dictionary<int, Source>();
        foreach (var o in scene.Objects)
        {
            var ms = o.Modifiers;
            if (ms is null || ms.Count == 0) continue;
            // The last Skin enabled for render is used; disabled modifiers are ignored.
            int si = ms.FindLastIndex(m => m is SkinModifier && m.ShowRender);
            if (si < 0) continue;
            var skin = (SkinModifier)ms[si];
            // An enabled modifier above the Skin would change the skinned mesh, so such objects
            // are exported posed.
            if (ms.Skip(si + 1).Any(m => m.ShowRender))
            {
                warnings?.Add($"'{o.Name}': the Skin modifier is not the last one of the stack; exported posed, without bones.");
                continue;
            }
            // The bind mesh is the stack evaluated up to, but not including, the Skin.
            var mesh = ModifierStack.Evaluate(o.Mesh, ms.Take(si).ToList(), false, true);
            if (!skin.HasWeights(mesh.Verts.Count) || skin.BoneIds.Count == 0)
            {
                warnings?.Add($"'{o.Name}': the Skin has no weights for this mesh (press Bind); exported without bones.");
                continue;
            }
            // The limit leaves room for the root bone beside the Skin bones in the byte-sized
            // indices.
            if (skin.BoneIds.Count > 254)
            {
                warnings?.Add($"'{o.Name}': more than 254 bones; exported without bones."); continue;
            }
            result[o.Id] = new Source { Skin = (SkinModifier)skin.Clone(), Points = mesh.Verts.ToArray() };
            // The Skin is removed from the live object so the mesh exports in bind pose; the clone
            // kept in the Source holds the weights.
            o.Modifiers = ms.Where((m, i) => i != si).ToList();
            o.Touch();
        }
        return result;
    }

    /// <summary>Builds the skeleton: the bones deformed by the Skin (parents the Skin does not
    /// deform drop out, their children attach to the next deformed ancestor), each placed from
    /// its bind matrix, plus the vertex weights remapped to skeleton indices.</summary>
    public static ModelSkin Make(Scene scene, SceneObject o, Source src,
        Matrix4x4 toModel, string modelName)
    {
        var skin = src.Skin;
        var ms = new ModelSkin();

        // Undo the object's bind matrix, then go to model space.
        Matrix4x4.Invert(SkinModifier.Unpack(skin.BindObject), out var oi);
        // Row-vector order: a point goes through the inverse object bind first, then toModel.
        Matrix4x4 s = oi * toModel;

        // The first bone is the model's root; bone names are kept unique.
        string root = Clean(modelName) + "_root";
        ms.Bones.Add(new SkinBone { Name = root, Tag = 0, Parent = -1 });

        // Skeleton order: parents before children
        int n = skin.BoneIds.Count;
        var treeSlot = new int[n];   // index of the nearest deformed ancestor, -1 = none
        for (int i = 0; i < n; i++)
        {
            treeSlot[i] = -1;
            var b = scene.Find(skin.BoneIds[i]);
            var p = b != null ? scene.Parent(b) : null;
            // The walk stops after 256 steps so a cyclic parent chain cannot loop forever.
            for (int g = 0; p != null && g++ < 256; p = scene.Parent(p))
            {
                int pi = skin.BoneIds.IndexOf(p.Id);
                if (pi >= 0) { treeSlot[i] = pi; break; }
            }
        }
        var order = new List<int>();
        var placed = new bool[n];
        void Visit(int b, int depth)
        {
            // depth > n can only happen on a cycle in treeSlot; the bone is then added without its
            // ancestors first.
            if (placed[b] || depth > n) return;          // guard against cycles
            if (treeSlot[b] >= 0) Visit(treeSlot[b], depth + 1);
            if (!placed[b]) { placed[b] = true; order.Add(b); }
        }
        for (int i = 0; i < n; i++) Visit(i, 0);

        var fileOf = new int[n];
        // +1 because skeleton slot 0 is the root bone.
        for (int k = 0; k < order.Count; k++) fileOf[order[k]] = k + 1;

        var taken = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        foreach (int i in order)
        {
            string name = Clean(scene.Find(skin.BoneIds[i])?.Name ?? $"bone{i}");
            while (!taken.Add(name)) name += "_2";

            // Bones without a stored bind matrix fall back to the identity, placed only by s.
            Matrix4x4 mdl = Rigid((i < skin.BindBones.Count
                ? SkinModifier.Unpack(skin.BindBones[i])
                : Matrix4x4.Identity) * s);
            // Bones without a deformed ancestor hang from the root; the parent is already in Bones
            // because order puts parents first.
            int file = treeSlot[i] >= 0 ? fileOf[treeSlot[i]] : 0;
            Matrix4x4.Invert(ms.Bones[file].Model, out var toParent);
            Matrix4x4.Decompose(mdl * toParent, out _, out var rot, out var pos);
            ms.Bones.Add(new SkinBone
            {
                Name = name, Tag = Tag(name), Parent = file,
                Translation = pos, Rotation = Quaternion.Normalize(rot), Model = mdl
            });
        }

        // Source vertices in model space, and their weights remapped to skeleton indices.
        ms.Points = src.Points.Select(p => Vector3.Transform(p, toModel)).ToArray();
        int count = src.Points.Length;
        ms.Idx = new int[count * 4];
        ms.W = new float[count * 4];
        for (int i = 0; i < count * 4; i++)
        {
            int t = skin.WIdx[i];
            // Out-of-range or -1 source indices become -1 with weight 0.
            ms.Idx[i] = t >= 0 && t < n ? fileOf[t] : -1;
            ms.W[i] = ms.Idx[i] >= 0 ? skin.WVal[i] : 0f;
        }

        return ms;
    }

    /// <summary>Keeps a bone's rotation and translation and drops its scale.</summary>
    static Matrix4x4 Rigid(Matrix4x4 m)
    {
        if (!Matrix4x4.Decompose(m, out _, out var rot, out var pos))
        { rot = Quaternion.Identity; pos = m.Translation; }
        return Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rot))
             * Matrix4x4.CreateTranslation(pos);
    }

    /// <summary>Bone labels with only letters, digits and underscore.</summary>
    static string Clean(string s) => new((s ?? "bone").Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
}
