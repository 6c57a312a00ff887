using System.Numerics;
using System.Text.Json;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Tools;

namespace WelreTo.Core.Scenes;

public sealed partial class Scene {
    // World placement of the GTA override origin. Zero otherwise.
    public Vector3 GtaOrigin = new();
    public List<SceneObject> Objects = new();
    public List<GtaMaterial> Materials = new();
    public List<string> Folders = new();

    public RoomPlanData Plan = new();

    public int NextObjectId = 1;
    public int NextMaterialId = 1;
    public GtaProjectSettings Gta = new();        // GTA adapter settings
    public WelreTo.Core.Anim.SceneAnim Anim = new(); // animation channels (layers)

    // Wireframe palette for object colours.
    private static readonly Vector3[] wires = [
        new(0.34f, 0.88f, 0.78f), new(0.90f, 0.60f, 0.84f), new(0.60f, 0.84f, 0.90f),
        new(0.69f, 0.58f, 0.10f), new(0.11f, 0.58f, 0.69f), new(0.53f, 0.35f, 0.84f),
        new(0.34f, 0.68f, 0.34f), new(0.88f, 0.56f, 0.34f), new(0.84f, 0.90f, 0.65f), new(0.69f, 0.10f, 0.10f)];

    public Scene() {
        Materials.Add(GtaMaterial.CreateDefault(0, "default_grey", new Vector3(0.72f, 0.72f, 0.72f)));
    }

    // Hot: called per face (viewport draw + cursor hit-test).
    // Cached resolver (position hint, rebuild-on-miss), O(1) amortized.
    private readonly Dictionary<int, int> matIndex = new();
    private int matIndexed;

    public GtaMaterial Material(int id) {
        if (Materials.Count == 0) Materials.Add(GtaMaterial.CreateDefault(0, "default_grey", new Vector3(0.72f)));
        // The cached position is trusted only if the material there still has this id. Removals or
        // reorders shift positions and fail this check.
        if (matIndex.TryGetValue(id, out int i) && i < Materials.Count && Materials[i].Id == id) return Materials[i];
        // Fast path: index only materials appended since the last pass before falling back to a
        // full rebuild.
        if (!matIndex.ContainsKey(id) && matIndexed <= Materials.Count) {
            for (int j = matIndexed; j < Materials.Count; j++) matIndex.TryAdd(Materials[j].Id, j);
            matIndexed = Materials.Count;
            if (matIndex.TryGetValue(id, out i) && i < Materials.Count && Materials[i].Id == id) return Materials[i];
        }
        matIndex.Clear();
        for (int j = 0; j < Materials.Count; j++) matIndex.TryAdd(Materials[j].Id, j);
        matIndexed = Materials.Count;
        // An unknown id resolves to Materials[0], the default grey added by the constructor, and
        // never returns null.
        return matIndex.TryGetValue(id, out i) ? Materials[i] : Materials[0];
    }

    public GtaMaterial AddMaterial(string name, Vector3 colour) {
        var m = GtaMaterial.CreateDefault(NextMaterialId++, name, colour);
        Materials.Add(m);
        return m;
    }

    public SceneObject Add(string baseName, PolyMesh mesh, Vector3 position, GtaObjectType type = GtaObjectType.Drawable) {
        var o = new SceneObject {
            Id = NextObjectId++,
            Name = UniqueName(baseName),
            Mesh = mesh,
            Position = position,
            GtaType = type,
            WireColour = wires[(NextObjectId - 2 + wires.Length) % wires.Length]
        };
        Objects.Add(o);
        return o;
    }

    // Cached name set + numbering hint. Insert-append keeps it
    // valid; Remove/Clear rebuild on count/identity change.
    private HashSet<string>? nameSet;
    private Dictionary<string, int>? nameHint;
    private List<SceneObject>? nameList;
    private int nameCount;

    public string UniqueName(string baseName) {
        if (nameSet is null || !ReferenceEquals(nameList, Objects) || nameCount > Objects.Count) {
            nameSet = new HashSet<string>(Objects.Select(o => o.Name), StringComparer.OrdinalIgnoreCase);
            nameHint = new(StringComparer.OrdinalIgnoreCase);
            // Rebuild whenever the cache is missing, Objects was replaced by another list, or the
            // list shrank. Otherwise only names appended since the last call are added. Names are
            // compared case-insensitively, so "Box001" and "box001" collide.
            nameList = Objects;
        } else for (int i = nameCount; i < Objects.Count; i++) nameSet.Add(Objects[i].Name);
        nameCount = Objects.Count;
        // The hint resumes numbering where the last call for this base name stopped. This avoids
        // rescanning from 1, e.g. after Box001..Box040 the next call starts at 41.
        int n = nameHint!.TryGetValue(baseName, out int h) ? h : 1;
        for (; ; n++) {
            // Three-digit zero padding: 7 gives "007". Numbers past 999 just grow wider ("1000").
            string cand = $"{baseName}{n:000}";
            if (nameSet.Contains(cand)) continue;
            // Positional duplicates (objects sharing a name) may not be in
            // nameSet: on small scenes verify the chosen name is free of objects too.
            if (Objects.Count < 64 && Objects.Any(o => string.Equals(o.Name, cand, StringComparison.OrdinalIgnoreCase)))
                continue;
            nameHint[baseName] = n + 1;
            nameSet.Add(cand);
            return cand;
        }
    }

    // Hot: every material lookup + delete-key lookup. O(1) via index.
    private Dictionary<int, SceneObject>? index;
    private List<SceneObject>? indexList;          // which backing list the index was built for
    private int indexCount = -1;
    public SceneObject? Find(int id) {
        // Replacing the Objects list or changing its count invalidates the index. An in-place id
        // change at the same count is caught by the miss path below.
        if (index is null || !ReferenceEquals(indexList, Objects) || indexCount != Objects.Count)
            RebuildIndex();
        // The Id check rejects an entry whose object has since been given a different id.
        if (index!.TryGetValue(id, out var f) && f.Id == id) return f;
        // Rare hash collision or foreign mutation: rebuild before giving up.
        if (f is null && id == lastMissId && lastMissCount == Objects.Count
            && ReferenceEquals(lastMissList, Objects))
            return null;                           // memoized miss
        // A miss may be stale. Rebuild once, then memoize the miss by id, count and list, so
        // repeated lookups of an absent id skip the rebuild.
        RebuildIndex();
        if (index!.TryGetValue(id, out f)) return f;
        lastMissId = id; lastMissCount = Objects.Count; lastMissList = Objects;
        return null;
    }
    private int lastMissId = int.MinValue;
    private int lastMissCount = -1;
    private List<SceneObject>? lastMissList;
    private void RebuildIndex() {
        index = new Dictionary<int, SceneObject>(Objects.Count);
        // TryAdd keeps the first object for a duplicated id. Later ones cannot be found by Find.
        foreach (var o in Objects) index.TryAdd(o.Id, o);
        indexList = Objects;
        indexCount = Objects.Count;
    }

    // ===== Instances ==============================================================
    // All objects sharing an InstanceKey share ONE PolyMesh instance: edit it and every
    // instance updates. Objects without a key behave as before.

    public List<SceneObject> InstancesOf(SceneObject o) =>
        o?.InstanceKey is not null ? Objects.Where(x => x.InstanceKey == o.InstanceKey).ToList()
        : o is not null ? new List<SceneObject> { o }
                        : new List<SceneObject>();

    public int InstanceCount(SceneObject o) => o?.InstanceKey is null ? 1
        : Objects.Count(x => x.InstanceKey == o.InstanceKey);

    /// <summary>Places a new instance of <paramref name="src"/> (its own position/rotation/scale);
    /// if <paramref name="src"/> isn't already an instance it becomes one. Shares mesh+modifiers.</summary>
    public SceneObject AddInstance(SceneObject src, string? name = null) {
        // Tagging the source first makes it and the new object share the key and, through
        // Clone(src.Mesh), the same PolyMesh.
        if (src.InstanceKey is null) src.InstanceKey = NewInstanceKey();
        var o = src.Clone(src.Mesh);
        o.Id = NextObjectId++;
        o.Name = name ?? UniqueName(BaseName(src.Name));
        o.Modifiers = src.Modifiers;          // shared Modifier refs (whole-stack sync; not per-instance)
        o.ParentId = src.ParentId;
        Objects.Add(o);
        return o;
    }

    public static string NewInstanceKey() => Guid.NewGuid().ToString("N")[..12];

    public static string BaseName(string n) => n.TrimEnd('0','1','2','3','4','5','6','7','8','9') is { Length: > 0 } b ? b : "Object";

    /// <summary>Move an object's origin by a local offset without changing any instance's
    /// world position: the mesh verts shift by the offset (so geometry stays put) and each
    /// instance's position moves by the rotated/scaled delta.</summary>
    public void MovePivotLocal(SceneObject o, System.Numerics.Vector3 local) {
        if (local == System.Numerics.Vector3.Zero) return;
        // Verts move opposite to the pivot, and each instance moves forward by the scaled and
        // rotated offset, so world geometry stays put. The mesh is shared, so this runs once for
        // all instances.
        for (int i = 0; i < o.Mesh.Verts.Count; i++) o.Mesh.Verts[i] -= local;
        foreach (var x in InstancesOf(o))
            x.Position += Vector3.Transform(local * x.Scale, x.Rotation);
        o.Touch();
    }

    /// <summary>Detach an instance onto its own copy of the mesh (and stack).</summary>
    public void MakeUnique(SceneObject o) {
        if (o.InstanceKey is null) return;
        string key = o.InstanceKey;
        // Clone mesh and modifiers before clearing the key, so edits to this object no longer
        // reach the other instances.
        o.Mesh = o.Mesh.Clone();
        o.Modifiers = (o.Modifiers ?? new()).Select(m => m.Clone()).ToList();
        o.InstanceKey = null;
        o.Touch();
        // If it was the last shared instance, drop the key so nothing reads as "shared".
        var left = Objects.Where(x => x.InstanceKey == key).ToList();
        // A lone remaining holder is un-keyed too. A key held by one object would still count as
        // shared in SyncInstances.
        if (left.Count == 1) left[0].InstanceKey = null;
    }

    // Order-independent per-frame sync cost: O(n) int-mixing, no strings, no
    // allocations, no hashtable when nothing changed. Signature = count + every keyed
    // object's id/version/mesh/modifiers/paint refs.
    private long syncSig = long.MinValue;

    public bool SyncInstances() {
        long sig = Objects.Count;
        foreach (var o in Objects)
            if (o.InstanceKey is not null)
                unchecked {
                    // Unchecked wrap-around is intended: this is a hash, not a value. Identity
                    // hashes detect swapped Mesh, Modifiers or Paint references without comparing
                    // contents.
                    sig = sig * 1000003L + o.Id * 7919L + o.Version
                        + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o.Mesh) * 31L
                        + (o.Modifiers is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o.Modifiers)) * 17L
                        + (o.Paint is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o.Paint));
                }
        if (sig == syncSig) return false;
        bool r = SyncInstancesCore();
        // After a sync that changed objects, the signature resets to MinValue so the next frame
        // runs a full pass and confirms the state settled.
        syncSig = r ? long.MinValue : sig;   // a changing sync forces another full pass
        return r;
    }

    private bool SyncInstancesCore() {
        // Newest (max Version) object per key is the canonical source.
        Dictionary<string, SceneObject>? latest = null;
        foreach (var o in Objects) {
            if (o.InstanceKey is null) continue;
            latest ??= new();
            // With equal versions the first object in list order stays canonical.
            if (!latest.TryGetValue(o.InstanceKey, out var cur) || o.Version > cur.Version)
                latest[o.InstanceKey] = o;
        }
        if (latest is null) return false;
        bool changed = false;
        foreach (var o in Objects) {
            if (o.InstanceKey is null) continue;
            var src = latest[o.InstanceKey];
            if (ReferenceEquals(o, src)) continue;
            // PaintFile is copied along with the rest but not compared, so a PaintFile difference
            // alone does not trigger a copy.
            if (!ReferenceEquals(o.Mesh, src.Mesh) || o.Version != src.Version || !ReferenceEquals(o.Modifiers, src.Modifiers) || !ReferenceEquals(o.Paint, src.Paint)) {
                o.Mesh = src.Mesh;
                o.Modifiers = src.Modifiers;
                o.Paint = src.Paint;
                o.PaintFile = src.PaintFile;
                o.Version = src.Version;
                changed = true;
            }
        }
        return changed;
    }
    // =============================================================================

    // ===== Hierarchy ==============================================================
    public SceneObject? Parent(SceneObject o) => o.ParentId < 0 ? null : Find(o.ParentId);

    public IEnumerable<SceneObject> Children(SceneObject o)
        => Objects.Where(c => c.ParentId == o.Id);

    public IEnumerable<SceneObject> Descendants(SceneObject o) {
        foreach (var c in Children(o)) { yield return c; foreach (var d in Descendants(c)) yield return d; }
    }

    /// <summary>Topmost ancestor (o itself if it has no parent). Cycle-safe.</summary>
    public SceneObject Root(SceneObject o) {
        var seen = new HashSet<int>();
        while (Parent(o) is { } p && seen.Add(o.Id)) o = p;
        return o;
    }

    public void RemoveObjects(Func<SceneObject, bool> pred) {
        var dead = Objects.Where(pred).Select(o => o.Id).ToHashSet();
        // Orphan any survivor whose parent (transitively) is being removed by pointing
        // it at its nearest surviving ancestor — never leave a dangling ParentId.
        foreach (var o in Objects) {
            if (dead.Contains(o.Id)) continue;
            int guard = 0;
            // Climbs past removed ancestors to the nearest survivor, or -1 if none is left. The
            // guard caps the walk at 1000 steps in case of a cycle among dead ids.
            while (o.ParentId >= 0 && dead.Contains(o.ParentId) && guard++ < 1000) {
                var gp = Find(o.ParentId);
                o.ParentId = gp?.ParentId ?? -1;
            }
        }
        // Remove only after re-parenting, because the loop above still needs Find to see the dead
        // parents.
        Objects.RemoveAll(o => dead.Contains(o.Id));
    }

    /// <summary>Parent child under parent (null = clear). Rejects cycles. Inherits folder.</summary>
    public bool SetParent(SceneObject child, SceneObject? parent) {
        if (parent is null) { child.ParentId = -1; return true; }
        // Rejects self-parenting or attaching under one's own descendant, which would create a
        // cycle.
        if (ReferenceEquals(parent, child) || Descendants(child).Contains(parent)) return false;
        child.ParentId = parent.Id;
        child.Folder = parent.Folder;
        // The whole subtree takes the parent's folder, not just the direct child.
        foreach (var d in Descendants(child)) d.Folder = parent.Folder;
        return true;
    }
    // =============================================================================

    public Scene Clone() => Clone(null);

    /// <summary>Full copy. With <paramref name="meshFor"/>, each object's clone is given
    /// the mesh it returns.</summary>
    public Scene Clone(Func<SceneObject, PolyMesh>? meshFor)
        => new() {
            NextObjectId = NextObjectId,
            NextMaterialId = NextMaterialId,
            GtaOrigin = GtaOrigin,
            Gta = (Gta ?? new GtaProjectSettings()).Clone(),
            Objects = Objects.Select(o => o.Clone(meshFor?.Invoke(o))).ToList(),
            Materials = Materials.Select(m => m.Clone()).ToList(),
            Folders = Folders.ToList(),
            Plan = JsonSerializer.Deserialize<RoomPlanData>(JsonSerializer.Serialize(Plan ?? new RoomPlanData()))!,
            Anim = (Anim ?? new()).Clone()
        };

    // Hot: Stats may run every frame. Incremental triangle sum guarded by each
    // mesh's last-known face count.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PolyMesh, StatBox> statTris = new();

    public (int objects, int faces, int tris, int verts) Stats() {
        int f = 0, t = 0, v = 0;
        foreach (var o in Objects) {
            var m = o.Mesh; if (m is null) continue;
            f += m.Faces.Count; v += m.Verts.Count;
            // With modifiers the object's own TriangleCount is used instead of the raw mesh's
            // count, and it is not cached here.
            if (o.Modifiers is { Count: > 0 }) { t += o.TriangleCount; continue; }
            // The weak table holds no reference to the mesh, so entries for meshes that are no
            // longer used get collected.
            var b = statTris.GetValue(m, _ => new StatBox());
            // The cache is refreshed only when the face count changes. An edit that keeps the
            // count but changes triangulation leaves the cached number stale.
            if (b.Faces != m.Faces.Count) { b.Faces = m.Faces.Count; b.Tris = m.TriangleCount; }
            t += b.Tris;
        }
        return (Objects.Count, f, t, v);
    }

    private sealed class StatBox { public int Tris; public int Faces = -1; }
}
