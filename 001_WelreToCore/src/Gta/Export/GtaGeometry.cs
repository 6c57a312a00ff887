using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>One material's geometry as rendering data (model-local space).</summary>
public sealed class ModelPart
{
    public GtaMaterial Material = null!;
    public List<RenderVertex> Verts = new();
    public List<int> Indices = new();
    public byte[]? Blend;
}

/// <summary>A scene light converted into a model's local space.</summary>
public sealed class ModelLight
{
    public Vector3 Position;
    public Vector3 Direction = -Vector3.UnitZ;
    public Vector3 Tangent = Vector3.UnitX;
    public GtaLight L = null!;

    public static ModelLight From(SceneObject o, Matrix4x4 toModel)
    {
        // Object world transform followed by the conversion into model space.
        var m = o.World * toModel;
        return new()
        {
            Position = Vector3.Transform(Vector3.Zero, m),
            Direction = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, m)),
            Tangent = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, m)),
            L = o.Gta.Light ?? new GtaLight(),
        };
    }
}

/// <summary>
/// A renderable piece of a GTA map in any local space.
///
/// Faces are fully triangulated, grouped by material, each group split at
/// <see cref="MaxPartVerts"/>. Vertices are welded per part.
/// </summary>
public sealed class GtaModel
{
    public string Name;
    public List<ModelPart> Parts = new();
    /// <summary>
    /// Starts inverted so the first vertex sets both corners; Center and Radius guard the empty
    /// case where they would be meaningless.
    /// </summary>
    public Vector3 Min = new(float.MaxValue), Max = new(float.MinValue);
    public int VertexCount => Parts.Sum(p => p.Verts.Count);
    public bool IsEmpty => Parts.Count == 0;
    public Vector3 Center => IsEmpty ? Vector3.Zero : (Min + Max) * 0.5f;
    public float Radius => IsEmpty ? 0 : (Max - Min).Length() * 0.5f;
    public float LodDist = 100; // this model's own level-of-detail cutoff
    public List<GtaModel> Lods = new();
    public CollisionMesh? EmbeddedCollision;
    public float[]? LodDists;
    public List<ModelLight> Lights = new();
    public ModelSkin? Skin;                  // skeletal geometry bound to bones

    /// <summary>
    /// Collapses identical vertices (quantised: position/normal/uv/color) into
    /// shared vertices, so index buffers and vertex buffers can shrink.
    /// </summary>
    private readonly record struct VKey(int Px, int Py, int Pz, int Nx, int Ny, int Nz, int U, int V, uint C, int Tw, uint C1)
    {
        /// <summary>
        /// Position is snapped to 0.1 mm, normals to 0.001 and UVs to 0.00001; colour is packed to
        /// one byte per channel and only the sign of Tangent.W is kept, so vertices differing only
        /// in tangent direction still merge.
        /// </summary>
        public VKey(RenderVertex v) : this(
            Q(v.Position.X, 10000), Q(v.Position.Y, 10000), Q(v.Position.Z, 10000),
            Q(v.Normal.X, 1000), Q(v.Normal.Y, 1000), Q(v.Normal.Z, 1000),
            Q(v.UV.X, 100000), Q(v.UV.Y, 100000),
            (uint)(B(v.Colour.X) | B(v.Colour.Y) << 8 | B(v.Colour.Z) << 16 | B(v.Colour.W) << 24),
            v.Tangent.W < 0 ? -1 : 1, v.Colour1) { }
        private static int Q(float f, float s) => (int)System.MathF.Round(f * s);
        /// <summary>
        /// Adds 0.5 before the cast to round, and clamps so out-of-range colours cannot wrap into
        /// other bytes.
        /// </summary>
        private static int B(float f) => (int)Math.Clamp(f * 255 + 0.5f, 0, 255);
    }

    /// <summary>
    /// Kept below 65536 so every index in a part fits in 16 bits, leaving room for the three
    /// vertices of the last triangle.
    /// </summary>
    private const int MaxPartVerts = 65000;

    /// <summary>Build from scene items, each already placed into a common space
    /// (world space for maps, model space for props).</summary>
    public static GtaModel Build(string name, Scene scene, IEnumerable<(SceneObject obj, Matrix4x4 space)> items)
    {
        var m = new GtaModel { Name = name };
        var parts = new Dictionary<int, ModelPart>();
        var welds = new Dictionary<int, Dictionary<VKey, int>>();
        foreach (var (o, sp) in items)
        {
            // Cloned so transforming into the target space never alters the scene's own mesh.
            var pm = o.Mesh.Clone();
            pm.Transform(sp);
            foreach (var rg in RenderMeshBuilder.Build(pm))
            {
                var mat = scene.Material(rg.MaterialId);
                // Reads whole triangles only; a trailing one or two indices are ignored.
                for (int i = 0; i + 2 < rg.Indices.Count; i += 3)
                {
                    // A new part is opened per material when none exists or when adding one more
                    // triangle's three vertices could exceed MaxPartVerts; the weld map is reset
                    // with it, so vertices are only shared within one part.
                    if (!parts.TryGetValue(mat.Id, out var part) || part.Verts.Count > MaxPartVerts - 3)
                    {
                        part = new ModelPart { Material = mat };
                        m.Parts.Add(part);
                        parts[mat.Id] = part;
                        welds[mat.Id] = new();
                    }
                    var weld = welds[mat.Id];
                    for (int k = 0; k < 3; k++)
                    {
                        var v = rg.Vertices[rg.Indices[i + k]];
                        var key = new VKey(v);
                        if (!weld.TryGetValue(key, out int vi))
                        {
                            vi = part.Verts.Count;
                            part.Verts.Add(v);
                            weld[key] = vi;
                            // Bounds grow only on newly added vertices, since a welded duplicate
                            // has the same quantised position.
                            m.Min = Vector3.Min(m.Min, v.Position);
                            m.Max = Vector3.Max(m.Max, v.Position);
                        }
                        part.Indices.Add(vi);
                    }
                }
            }
        }
        return m;
    }
}
