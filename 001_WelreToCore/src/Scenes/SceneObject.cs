using System.Numerics;
using System.Text.Json.Serialization;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Paint;
using WelreTo.Core.Splats;

namespace WelreTo.Core.Scenes;

/// <summary>Per-object gaussian-splat look: how the static splat set reads over its mesh,
/// plus a world-space crop (drag the crop box to chop away unwanted floaters).
/// World space = the object's local frame × its pivot transform, so the crop lines up with
/// the mesh as you'd see it in the viewport.</summary>
public sealed class SplatLook
{
    public float Size = 1.0f;              // splat footprint multiplier
    public float Opacity = 1.0f;           // overall alpha scale
    public float Brightness = 1.0f;        // colour scale
    public float MinOpacity = 0.05f;       // floater floor — blends below this are dropped
    public bool Crop;                      // when on, splats outside the box are hidden
    public Vector3 CropMin, CropMax;      // world-space crop box (edit via "Fit crop to object" / handles)

    public SplatLook Clone() => (SplatLook)MemberwiseClone();
}

/// <summary>A paintable, moveable mesh object in the scene. The pivot is <see cref="Position"/>/<see cref="Rotation"/>/<see cref="Scale"/>;
/// the mesh itself holds the geometry in pivot-relative local space.</summary>
public sealed class SceneObject
{
    // Process-wide change counter: every Touch() takes a fresh, globally-unique value, so
    // (object, version) can be cached across snapshot clones without ABA collisions.
    private static int versionSeed = 1000;

    public int Id;
    public string Name = "Object";

    public PolyMesh Mesh = new();
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    public Vector3 WireColour = new(0.34f, 0.88f, 0.78f);
    public bool Hidden;
    /// <summary>Locked: the object (and everything under it) can't be selected or transformed in the viewport — it's a backdrop you paint on top of.</summary>
    public bool Frozen;
    /// <summary>Hidden because a (default-off) entity set excludes it — distinct from <see cref="Hidden"/> so the object's own visibility still round-trips even while its eSet is off. Never saved.</summary>
    public bool HiddenBySet;
    /// <summary>Free-form group name (no real GTA binding). Pure editor organisation.</summary>
    public string Folder = "";
    /// <summary>Parent object id for real (non-virtual) grouping, or -1 for a root object. Moving a parent drags its whole subtree.</summary>
    public int ParentId = -1;
    public GtaObjectType GtaType = GtaObjectType.MapObject;
    public GtaInfo Gta = new();
    /// <summary>Provenance: the Tripo generation this model was made with (so "edit this model" can retexture it instead of regenerating). Not exported to GTA.</summary>
    public string? TripoTaskId;
    /// <summary>The in-app paint layer for this object (null = no paint). Serialised to a sidecar file — see <see cref="PaintFile"/>.
    /// JSON-ignored: the project writer moves it into a sidecar file (<see cref="PaintFile"/>); inlining
    /// it would bloat the JSON document.</summary>
    [JsonIgnore]
    public PaintDoc? Paint;
    public string? PaintFile;                  // filename of the .png sidecar on disk
    /// <summary>Authored 3D-Gaussian splat set for this object (.spz, editor viewport only —
    /// never exported to GTA): a static radiance field laid over and around the
    /// mesh, so the model can read as photoreal. Null = no splats. Same
    /// sidecar mechanics as <see cref="PaintFile"/>.</summary>
    public string? SplatFile;
    /// <summary>How the static splat set renders over this object's mesh — size, opacity,
    /// minimum opacity, and the world-space crop box. Null = defaults. Persisted in the
    /// project document.</summary>
    public SplatLook? Splat;
    // JSON-ignored: the project writer moves it into a sidecar (SplatFile);
    // inlining it would embed tens of MB of base64 inside project.json.
    [JsonIgnore]
    public SplatCloud? SplatCloud;

    // ---- repeated-mesh instancing: objects sharing an InstanceKey render as ONE upload
    // + repositioned draws instead of cloned meshes ----
    public string? InstanceKey;
    /// <summary>Texture-atlas UV transform (u*sx+ox, v*sy+oy) applied to baked vertex UVs — the
    /// all-assets bake packs many textures into a few atlases (see AtlasPack.cs). Identity = off.</summary>
    public Vector4 UvRow0 = new(1, 0, 0, 0), UvRow1 = new(0, 1, 0, 0);
    /// <summary>Primitive body for newly-created or primitive-converted forms.</summary>
    public ShapeData? Shape;
    /// <summary>A bone-skeleton segment — mesh between two joints,
    /// rigidly bound so it deforms as a bone. Never exported to GTA.</summary>
    public bool IsBone;
    public float BoneLength = 0.3f;               // bone segment length
    /// <summary>Non-destructive modifier stack (each step working on the stack below — Blender's model): holes from a boolean
    /// cutter, building windows, …, and warps for primitive forms. Baking commits the stack into <see cref="Mesh"/> (clears it).</summary>
    public List<Modifier> Modifiers = new();

    /// <summary>In-edit gizmo edits on a modifier's HELD upstream (a boolean's cutter): the committed base,
    /// the full stack, and which modifier in it is being edited.</summary>
    public sealed class ModEditState { public PolyMesh Base = null!; public List<Modifier> All = null!; public int Index; }
    [JsonIgnore] public ModEditState? ModEdit;

    /// <summary>The displayed/rendered mesh when the modifier stack is non-empty (cached,
    /// keyed on version + edit/render flags). editMode skips heavyweight machinery (booleans …),
    /// render=true asks editable modifiers for their predicted render surface.</summary>
    public PolyMesh Evaluated(bool editMode = false, bool render = false)
    {
        // With an empty stack the object's own Mesh is returned, not a copy, so a caller that
        // mutates the result mutates the object.
        if (Modifiers == null || Modifiers.Count == 0) return Mesh;
        // A cached result is reused ONLY while its stamped version still matches the
        // object and it was evaluated with the same flags.
        if (evalCache != null && evalVersion == Version && evalEdit == editMode && evalRender == render) return evalCache;
        evalCache = ModifierStack.Evaluate(Mesh, Modifiers, editMode, render);
        evalVersion = Version;
        evalEdit = editMode;
        evalRender = render;
        return evalCache;
    }

    /// <summary>The stack being addressed right now: while editing a modifier in place this
    /// includes the edited one (sitting at <see cref="ModEdit"/>.Index).</summary>
    [JsonIgnore] public List<Modifier> FullStack => ModEdit?.All ?? Modifiers;

    /// <summary>The modifier whose upstream is currently held (in-place gizmo editing), or null.</summary>
    [JsonIgnore] public Modifier? EditedModifier => ModEdit?.All[ModEdit.Index];

    /// <summary>Swap this object's mesh + stack downstream of the modifier at
    /// <paramref name="index"/> for the modifier's held upstream (<see cref="IEditableModifier.BeginEdit"/>)
    /// — the viewport gizmos then drag the real cutter with the rest of the stack live. Returns false if
    /// the modifier has no editable upstream.</summary>
    public bool BeginModifierEdit(int index)
    {
        if (ModEdit != null)
        {
            // Asking again for the modifier already held is a no-op and keeps the current held
            // mesh.
            if (ModEdit.Index == index) return true;
            // A different modifier is requested, so the current one is stored back first. Nesting
            // held states would lose the outer Base.
            CommitModifierEdit();   // only one held upstream at a time
        }
        var all = Modifiers;
        // An out-of-range index or a non-editable modifier returns false with the object
        // unchanged.
        if (index < 0 || index >= all.Count || all[index] is not IEditableModifier editable) return false;
        // The upstream is the base mesh run through every modifier below the edited one, so the
        // cutter is positioned over what it actually acts on.
        var basePre = ModifierStack.Evaluate(Mesh, all.Take(index).ToList(), false, false);
        var held = editable.BeginEdit(basePre);
        if (held == Mesh) held = Mesh.Clone();   // the default hands back our own base — a held upstream must be a distinct mesh
        // Base and the full list are kept here, so the object can be restored exactly on commit.
        ModEdit = new ModEditState { Base = Mesh, All = all, Index = index };
        Mesh = held;
        // Only the modifiers above the edited one stay active, and Evaluated then runs them over
        // the held mesh. The edited modifier and those below are parked in ModEdit.All.
        Modifiers = all.Skip(index + 1).ToList();
        // Mesh and Modifiers were both replaced, so the version bump keeps the eval, triangle and
        // bounds caches from serving the pre-edit result.
        Touch();
        return true;
    }

    /// <summary>End the held edit: hand the held upstream back to the modifier together with the
    /// stack evaluated below it, and restore the object's real mesh + stack. No-op when nothing is held.</summary>
    public void CommitModifierEdit()
    {
        var s = ModEdit;
        if (s == null) return;
        // The lower stack is recomputed from the untouched Base, not reused from
        // BeginModifierEdit. Changes made while editing therefore see current inputs.
        var lower = ModifierStack.Evaluate(s.Base, s.All.Take(s.Index).ToList(), false, false);
        // If the slot no longer holds an editable modifier, the held mesh is simply dropped and
        // the original stack comes back.
        if (s.All[s.Index] is IEditableModifier editable) editable.Store(Mesh, lower);
        Mesh = s.Base.Clone();   // the editable's reference must not be mutated by later edits
        Modifiers = s.All;
        ModEdit = null;
        Touch();
    }

    /// <summary>Commit the modifier stack into <see cref="Mesh"/> (clears it). Needed before
    /// operations that address actual geometry, e.g. mirroring; baking lets you edit the result.</summary>
    public void BakeModifiers(bool render = true)
    {
        if (Modifiers == null || Modifiers.Count == 0) return;
        // Cloned so the baked mesh never aliases a mesh returned by the evaluator.
        Mesh = ModifierStack.Evaluate(Mesh, Modifiers, false, render).Clone();
        // A fresh list, not Clear(): ModEdit.All or clones may still reference the old list.
        Modifiers = new();
        Touch();
    }

    /// <summary>
    /// System.Numerics uses row vectors, so this applies scale first, then rotation, then
    /// translation.
    /// </summary>
    public Matrix4x4 World => Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(Rotation) * Matrix4x4.CreateTranslation(Position);

    /// <summary>Bumped whenever geometry or paint changes so the GPU layer knows to re-upload.</summary>
    [JsonIgnore]
    public int Version = Interlocked.Increment(ref versionSeed);

    /// <summary>Call after mutating <see cref="Mesh"/> or <see cref="Paint"/>.</summary>
    public void Touch() => Version = Interlocked.Increment(ref versionSeed);

    private int evalVersion = -1;
    private PolyMesh? evalCache;
    private bool evalEdit, evalRender;
    [JsonIgnore] private int statVersion = -1;
    [JsonIgnore] private int statTris;
    [JsonIgnore] private PolyMesh? statMesh;
    private long statSig;
    /// <summary>
    /// A cheap shape signature: face and vertex counts, plus the vertex count of the first and last
    /// eight faces. With 20 faces it reads faces 0–7 and 12–19. With 10 faces it reads 0–7 and 8–9,
    /// and never reads a face twice.
    /// </summary>
    private static long StatSig(PolyMesh m)
    {
        long h = m.Faces.Count * 1000003L + m.Verts.Count;
        int c = m.Faces.Count;
        for (int i = 0; i < Math.Min(c, 8); i++) h = h * 31 + m.Faces[i].V.Length;
        for (int i = Math.Max(8, c - 8); i < c; i++) h = h * 31 + m.Faces[i].V.Length;
        return h;
    }
    public int TriangleCount
    {
        get
        {
            // Only when the version or the mesh changes is the signature checked; the count is
            // recounted when the mesh itself or its signature differs, otherwise the cached count stands.
            if (statVersion != Version || !ReferenceEquals(statMesh, Mesh))
            {
                long sig = StatSig(Mesh);
                // A version bump alone does not force a full triangle recount. If the mesh
                // reference and signature are unchanged, the previous count is kept, so edits that
                // keep every sampled face size reuse the old number.
                if (!ReferenceEquals(statMesh, Mesh) || sig != statSig) statTris = Mesh.TriangleCount;
                statVersion = Version; statMesh = Mesh; statSig = sig;
            }
            return statTris;
        }
    }

    public SceneObject Clone() => Clone(null);
    /// <summary>Clone optionally carrying an already-cloned mesh (so the caller can remap mesh-keyed state, e.g. the selection, onto the new mesh).</summary>
    public SceneObject Clone(PolyMesh? mesh) => new()
    {
        Id = Id, Name = Name, Mesh = mesh ?? Mesh.Clone(), Position = Position, Rotation = Rotation, Scale = Scale,
        WireColour = WireColour, Hidden = Hidden, Frozen = Frozen, Folder = Folder, ParentId = ParentId, GtaType = GtaType, Version = Version,
        Gta = (Gta ?? new GtaInfo()).Clone(),
        TripoTaskId = TripoTaskId,
        Paint = Paint,                              // PaintDoc is treated as immutable; layers are value-cloned by the caller if needed
        PaintFile = PaintFile,
        SplatFile = SplatFile,
        Splat = Splat?.Clone(),
        SplatCloud = SplatCloud,        // cloned objects share it
        InstanceKey = InstanceKey,
        UvRow0 = UvRow0, UvRow1 = UvRow1,
        Shape = Shape?.Copy(),
        IsBone = IsBone, BoneLength = BoneLength,
        Modifiers = (Modifiers ?? new()).Select(m => m.Clone()).ToList(),
        ModEdit = ModEdit == null ? null : new ModEditState
            { Base = ModEdit.Base, All = ModEdit.All.Select(m => m.Clone()).ToList(), Index = ModEdit.Index },
    };

    private PolyMesh? boundsMesh;
    private int boundsVersion = int.MinValue;
    private Vector3 boundsMin, boundsMax;

    /// <summary>Object-local bounding box (min, max) in mesh coords, cached against the mesh
    /// instance + version — culling runs per object per camera every frame from several layers;
    /// recomputing the vertex sweep each time was pure waste for meshes that mostly don't move.</summary>
    public (Vector3 Min, Vector3 Max) LocalBounds()
    {
        // Key on (mesh, version): copies sharing the same mesh at the same version hit the
        // SHARED cache — the first one sweeps, the rest reuse it.
        if (!ReferenceEquals(boundsMesh, Mesh) || boundsVersion != Version || Mesh.Verts.Count == 0)
        {
            // An empty mesh never uses or fills the caches; it always yields a zero box at the
            // local origin.
            if (sharedBounds.TryGetValue(Mesh, out var sb) && sb.Version == Version && Mesh.Verts.Count > 0)
                (boundsMin, boundsMax) = (sb.Min, sb.Max);
            else
            {
                (boundsMin, boundsMax) = Mesh.Verts.Count > 0 ? Mesh.Bounds() : (Vector3.Zero, Vector3.Zero);
                // ConditionalWeakTable holds the entry only as long as the mesh is alive, so
                // dropped meshes do not leak boxes. The stored Version lets another object with
                // the same mesh and stamp reuse the sweep.
                sharedBounds.AddOrUpdate(Mesh, new SharedBox { Version = Version, Min = boundsMin, Max = boundsMax });
            }
            boundsMesh = Mesh; boundsVersion = Version;
        }
        return (boundsMin, boundsMax);
    }

    /// <summary>Shared local bounds keyed by mesh reference — instanced copies hitting the same immutable original.</summary>
    private sealed class SharedBox { public int Version; public Vector3 Min, Max; }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PolyMesh, SharedBox> sharedBounds = new();

    // Per-object world bounds: the sweep below runs per object PER CAMERA per frame in every
    // render pass. Cached per (version, mesh, transform).
    private int wbVersion = int.MinValue;
    private Vector3 wbPos, wbScale;
    private Vector3 wbMin, wbMax;
    private Quaternion wbRot;
    private PolyMesh? wbMesh;

    /// <summary>CACHED world AABB: the 8 transformed corners of the local bounding box —
    /// cached until the mesh version or pivot transform changes.</summary>
    public (Vector3 Min, Vector3 Max) FastWorldBounds()
    {
        // An empty mesh has no extent, so its world box collapses to the pivot point.
        if (Mesh.Verts.Count == 0) return (Position, Position);
        // Parented children (ParentId ≥ 0) skip the cache; root objects keep it.
        if (ParentId < 0 && wbVersion == Version && ReferenceEquals(wbMesh, Mesh) && wbPos == Position && wbRot == Rotation && wbScale == Scale)
            return (wbMin, wbMax);
        var b = FastWorldBoundsCore();
        // Only root objects write the cache; parented ones recompute on every call.
        if (ParentId < 0) { wbVersion = Version; wbMesh = Mesh; wbPos = Position; wbRot = Rotation; wbScale = Scale; (wbMin, wbMax) = b; }
        return b;
    }

    private (Vector3 Min, Vector3 Max) FastWorldBoundsCore()
    {
        var (mn, mx) = LocalBounds();
        var m = World;
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        // Bits 0, 1 and 2 of i pick max or min on X, Y and Z. For example, i = 5 gives (mx.X,
        // mn.Y, mx.Z). Rotation can make any corner extreme, so all eight are checked.
        for (int i = 0; i < 8; i++)
        {
            // All 8 corners — min/max over BOTH extremes per axis.
            var p = Vector3.Transform(new Vector3((i & 1) != 0 ? mx.X : mn.X, (i & 2) != 0 ? mx.Y : mn.Y, (i & 4) != 0 ? mx.Z : mn.Z), m);
            lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
        }
        return (lo, hi);
    }

    /// <summary>World-space bounding box (min, max) — every mesh vertex through the local→world transform.</summary>
    public (Vector3 Min, Vector3 Max) WorldBounds()
    {
        var m = World;
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        // An empty mesh returns the pivot point rather than the inverted MaxValue/MinValue box.
        if (Mesh.Verts.Count == 0) return (Position, Position);
        foreach (var corner in Mesh.Verts)
        {
            var p = Vector3.Transform(corner, m);
            lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
        }
        return (lo, hi);
    }

    /// <summary>Bake the pivot transform into the mesh and reset pivot to identity.</summary>
    public void ResetXForm()
    {
        // Translation is left out, so Position stays as the pivot. Only rotation and scale are
        // pushed into the vertices.
        var m = Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(Rotation);
        Mesh.Transform(m);
        Rotation = Quaternion.Identity;
        Scale = Vector3.One;
        Touch();
    }

    /// <summary>Recenter: move the mesh so its bounds centre sits at origin and compensate position so the object doesn't visibly shift.</summary>
    public void CenterPivot()
    {
        if (Mesh.Verts.Count == 0) return;
        var (mn, mx) = Mesh.Bounds();
        var c = (mn + mx) * 0.5f;
        // The mesh is shifted by -c in local space, so its bounds centre lands on the local
        // origin.
        for (int i = 0; i < Mesh.Verts.Count; i++) Mesh.Verts[i] -= c;
        // The local offset goes through the same scale and then rotation as World, so the object
        // stays put on screen. For example, c = (1,0,0) with Scale 2 and no rotation moves
        // Position by (2,0,0).
        Position += Vector3.Transform(c * Scale, Rotation);
        Touch();
    }

    /// <summary>Move pivot to the origin of the mesh's base (z=min, x/y centred).</summary>
    public void PivotToBase()
    {
        if (Mesh.Verts.Count == 0) return;
        var (mn, mx) = Mesh.Bounds();
        // The new pivot is the centre of the bottom face of the bounds: X and Y centred, Z at the
        // minimum. The object then rests on its Position.
        var c = new Vector3((mn.X + mx.X) * 0.5f, (mn.Y + mx.Y) * 0.5f, mn.Z);
        for (int i = 0; i < Mesh.Verts.Count; i++) Mesh.Verts[i] -= c;
        // The same compensation as CenterPivot keeps the world placement unchanged.
        Position += Vector3.Transform(c * Scale, Rotation);
        Touch();
    }
}
