using System.Linq;
using WelreTo.Core.Mesh;
namespace WelreTo.Core.Scenes;
/// <summary>Undo / redo over whole-scene snapshots (Scene.Clone) of the live scene.  Meshes that did not change since
/// the last snapshot are shared with a cached frozen copy instead of being cloned again.  Very large scenes switch to
/// copy-on-write: a snapshot is logical and only the meshes an edit may mutate are copied before it runs.
/// Holds at most Capacity steps (and, in copy-on-write mode, at most BudgetBytes).  A new snapshot clears Redo.</summary>
public sealed class UndoStack
{
    // (name, snapshot), oldest first.
    private readonly LinkedList<(string Name, Scene S)> undo = new();
    // clock tick of each undo entry (creation, or later update), so we can tell which entry came first.
    private readonly LinkedList<long> undoStamp = new();
    private readonly Stack<(string Name, Scene S)> redo = new();
    public int Capacity = 60;                  // maximum number of undo steps
    public long BigFaces = 2_500_000;          // copy-on-write mode begins past this many faces
    public int BigObjects = 15000;             // ... or past this many objects
    // Hard cap on the metered history memory in copy-on-write mode; old steps go first.
    public long BudgetBytes = 1536L << 20;   // 1.5 GB
    public long HistoryBytes { get { long b = 0; foreach (var x in undoBytes) b += x; return b; } }     // live history cost
    // The metered byte cost of every remembered step, oldest first. Per-step, because the budget
    // evicts the oldest steps first rather than clearing the whole history.
    private readonly LinkedList<long> undoBytes = new();
    // Pre-edit meshes saved by the current edit (CoW mode): released as soon as the edit turns out to be a no-op.
    private readonly List<(int Id, PolyMesh Pre, PolyMesh Post, int Ver, long Sig, long Bytes)> pendingCopies = new();

    private static long Sig(PolyMesh m)   // cheap content fingerprint for the no-op check in ReleaseUnchanged
    {
        // Seeding with the counts makes a change in vertex or face count alter the result even
        // when every sampled element is unchanged.
        long h = m.Verts.Count * 31L + m.Faces.Count;
        // Only about 4096 evenly spaced vertices and faces are hashed, so cost stays bounded on
        // huge meshes. An edit that touches only unsampled elements gives the same value and
        // passes as unchanged. Example: 1,000,000 verts gives a stride of 244.
        int vs = Math.Max(1, m.Verts.Count / 4096);
        for (int i = 0; i < m.Verts.Count; i += vs) h = unchecked(h * 1000003L ^ m.Verts[i].X.GetHashCode() * 3 + m.Verts[i].Y.GetHashCode() * 7 + m.Verts[i].Z.GetHashCode());
        int fs = Math.Max(1, m.Faces.Count / 4096);
        // Reads f.V[0], so every face must have at least one vertex index.
        for (int i = 0; i < m.Faces.Count; i += fs) { var f = m.Faces[i]; h = unchecked(h * 1000003L ^ f.V.Length * 17 + f.V[0] + f.MatId * 131); }
        return h;
    }

    /// <summary>Linear tick counter: monotone, so a later step always gets a larger value.</summary>
    private long clock;
    public long Tick() => ++clock;
    /// <summary>Clock value of the last snapshot taken (0 if none yet).</summary>
    public long LastStamp => undoStamp.Last?.Value ?? 0;
    /// <summary>Objects an edit may mutate; in copy-on-write mode only their meshes are copied before the edit.
    /// Null = every object's mesh is copied.</summary>
    public Func<Scene, IEnumerable<SceneObject>>? Editable;
    public bool CopyOnWrite { get; private set; }
    public static long MeshBytes(PolyMesh? m) => m == null ? 0 : m.Faces.Count * 280L + m.Verts.Count * 16 + 200;  // estimated cost of one mesh copy
    private LinkedListNode<long>? pendingStep;            // which undo step the in-flight copies count toward
    private (string Name, Scene S)[]? redoBackup;                 // an edit still in flight: its redo snap, re-seeded if the edit turns out to be a no-op
    // Frozen (snapshot) copy per object id, valid while the object's version and live mesh are unchanged.
    private readonly Dictionary<int, (int Ver, PolyMesh? Live, PolyMesh? Frozen)> frozen = new();
    // Identity-dedup'd frozen copy per shared Live mesh (O(1) clone-cache lookup).
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<PolyMesh, Tuple3> frozenByLiveT = new();
    private sealed class Tuple3 { public (int Ver, PolyMesh? Live, PolyMesh? Frozen) V; }
    private sealed class ByLive
    {
        private readonly UndoStack u; public ByLive(UndoStack u) => this.u = u;
        public bool TryGetValue(PolyMesh m, out (int Ver, PolyMesh? Live, PolyMesh? Frozen) v)
        { if (u.frozenByLiveT.TryGetValue(m, out var t)) { v = t.V!; return true; } v = default; return false; }
        public (int Ver, PolyMesh? Live, PolyMesh? Frozen) this[PolyMesh m] { set => u.frozenByLiveT.AddOrUpdate(m, new Tuple3 { V = value }); }
    }
    private ByLive? frozenByLiveW;  // cached view
    private ByLive frozenByLive => frozenByLiveW ??= new ByLive(this);
    private Task<List<(int Id, int Ver, PolyMesh Live, PolyMesh? Frozen)>>? prefreeze;            // background frozen-copy pass, overlapped with editing

    // Snapshots share mesh objects with the live scene, so an edit must NEVER mutate a mesh in place - it must
    // rebuild it. Set by the host.
    public bool ImmutableMeshes;
    public Func<SceneObject, bool>? MutableMesh;                // per-object exception: true while this object's mesh is editable
    // True if this object does NOT need a per-snapshot copy of its mesh: meshes are immutable and this object's
    // mesh is not currently editable, so the undo snapshot can share the live object's mesh.
    private bool Shared(SceneObject o) => ImmutableMeshes && (MutableMesh == null || !MutableMesh(o));
    private bool Fresh(SceneObject o) => frozen.TryGetValue(o.Id, out var f) && f.Ver == o.Version && ReferenceEquals(f.Live, o.Mesh) && f.Frozen!.Verts.Count == o.Mesh.Verts.Count && f.Frozen!.Faces.Count == o.Mesh.Faces.Count;

    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public string? UndoName => undo.Last?.Value.Name;
    public string? RedoName => redo.Count > 0 ? redo.Peek().Name : null;

    /// <summary>
    /// A pending background pass is dropped and the frozen caches are emptied, because
    /// copy-on-write snapshots share live meshes and never read these caches.
    /// </summary>
    private void GoCopyOnWrite() { prefreeze = null; frozen.Clear(); frozenByLiveT.Clear(); CopyOnWrite = true; }
    private bool IsBig(Scene s)
    {
        if (s.Objects.Count >= BigObjects) return true;
        long faces = 0;
        foreach (var o in s.Objects) { faces += o.Mesh?.Faces.Count ?? 0; if (faces >= BigFaces) return true; }
        return false;
    }
    // Put back the original mesh for every pre-edit copy the last edit left unchanged, and refund its bytes.
    private void ReleaseUnchanged(Scene? live)
    {
        if (pendingCopies.Count == 0) return;
        // Duplicate ids are possible, so they are grouped and the first object per id wins instead
        // of ToDictionary throwing.
        var cur = live == null ? null : live.Objects.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First());
        long freed = 0;
        foreach (var (id, pre, post, ver, sig, bytes) in pendingCopies)
        {
            // The mesh counts as untouched only if the object still holds the exact copy made for
            // it, its version did not move, and the counts and sampled fingerprint still match the
            // pre-edit mesh.
            if (cur != null && cur.TryGetValue(id, out var o) && ReferenceEquals(o.Mesh, post) && o.Version == ver
                && post.Verts.Count == pre.Verts.Count && post.Faces.Count == pre.Faces.Count && Sig(post) == sig)
            {
                // Every instance that was moved to the copy goes back to the original, so
                // instances keep sharing one mesh and the snapshot and live scene share it again.
                foreach (var x in live!.Objects) if (ReferenceEquals(x.Mesh, post)) x.Mesh = pre;
                freed += bytes;
            }
        }
        // A step already evicted by Capacity or the budget is detached (List is null) and is not
        // adjusted; the refund is clamped so the metered cost never goes negative.
        if (pendingStep != null && pendingStep.List != null) pendingStep.Value = Math.Max(0, pendingStep.Value - freed);
        pendingCopies.Clear();
        pendingStep = null;
    }
    // Copy-on-write: give each mesh the edit may mutate a fresh copy in the live scene; the snapshot keeps the original.
    private long ProtectForEdit(Scene live, IEnumerable<SceneObject> objs)
    {
        long total = 0;
        var seen = new HashSet<PolyMesh>(ReferenceEqualityComparer.Instance);
        foreach (var o in objs)
        {
            // Instances share one mesh, so it is copied once; the reference set skips the later
            // instances.
            if (o?.Mesh == null || !seen.Add(o.Mesh)) continue;
            var pre = o.Mesh; var post = pre.Clone(); long bytes = MeshBytes(pre);
            // Instanced objects all switch to the same copy so they keep sharing one mesh after
            // the edit.
            if (o.InstanceKey != null) { foreach (var x in live.Objects) if (ReferenceEquals(x.Mesh, pre)) x.Mesh = post; }   // every instance moves to the copy
            else o.Mesh = post;
            // The fingerprint is taken of the pre-edit mesh so ReleaseUnchanged can compare the
            // copy against it after the edit.
            pendingCopies.Add((o.Id, pre, post, o.Version, Sig(pre), bytes));
            total += bytes;
        }
        return total;
    }
    private void TrimToBudget()   // evict the oldest steps until the metered history fits BudgetBytes (always keeps one)
    {
        long total = HistoryBytes;
        // At least one step is always kept, even if that step alone is over budget.
        while (undo.Count > 1 && total > BudgetBytes) { total -= undoBytes.First!.Value; undo.RemoveFirst(); undoStamp.RemoveFirst(); undoBytes.RemoveFirst(); }
    }

    private PolyMesh FrozenMesh(SceneObject o)
    {
        if (Shared(o)) return o.Mesh;
        if (Fresh(o)) return frozen[o.Id].Frozen!;
        var cached = frozenByLive;
        // A cached copy made for a sibling instance is reused only if the version and counts still
        // match; otherwise the mesh is cloned again.
        if (o.InstanceKey != null && cached.TryGetValue(o.Mesh, out var hit) && hit.Ver == o.Version && hit.Frozen!.Verts.Count == o.Mesh.Verts.Count && hit.Frozen!.Faces.Count == o.Mesh.Faces.Count)
        {
            frozen[o.Id] = hit; return hit.Frozen!;      // sibling instance reuses ONE frozen copy per shared mesh
        }
        var m = o.Mesh.Clone();
        // Both caches are filled so the next snapshot, or a sibling instance, can take this copy
        // without cloning.
        frozen[o.Id] = (o.Version, o.Mesh, m); hit = (o.Version, o.Mesh, m); frozenByLive[o.Mesh] = hit;
        return m;
    }
    /// <summary>Kick off (or keep) the background frozen-copy pass so the copies are made while the user edits,
    /// not at the next snapshot. Small scenes are skipped; a big scene switches to copy-on-write instead.</summary>
    public void Prefreeze(Scene s, int minFaces = 50000)
    {
        if (ImmutableMeshes || CopyOnWrite) return;
        if (IsBig(s)) { GoCopyOnWrite(); return; }
        // Only one background pass runs at a time. A finished one is merged first so its copies
        // count as Fresh and are not queued again.
        if (prefreeze != null) { if (prefreeze.IsCompleted) Merge(); else return; }
        // Captured on the calling thread: the task only clones meshes and never reads the scene.
        var stale = s.Objects.Where(o => !Fresh(o) && o.Mesh.Faces.Count > 0).Select(o => (o.Id, o.Version, o.Mesh)).ToList();
        if (stale.Sum(x => (long)x.Mesh.Faces.Count) < minFaces) return;
        prefreeze = Task.Run(() =>
        {
            var distinct = stale.Select(x => x.Mesh).Distinct(ReferenceEqualityComparer.Instance).Cast<PolyMesh>().ToList();
            var copies = new PolyMesh[distinct.Count];
            // A frozen-copy failure must NOT destroy the whole batch: that one mesh is just left without a copy.
            Parallel.For(0, distinct.Count, i => { try { copies[i] = distinct[i].Clone(); } catch { copies[i] = null!; } });
            var copyOf = new Dictionary<PolyMesh, PolyMesh?>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < distinct.Count; i++) copyOf[distinct[i]] = copies[i];
            // A failed clone leaves a null copy here; Merge skips null entries.
            return stale.Select(x => (x.Id, x.Version, x.Mesh, copyOf[x.Mesh]!)).ToList();
        });
    }
    private void Merge()
    {
        if (prefreeze == null) return;
        List<(int Id, int Ver, PolyMesh Live, PolyMesh? Frozen)> done;
        try { done = prefreeze.Result; } catch { done = new(); }   // a failed prefreeze must not poison every later edit
        prefreeze = null;
        foreach (var (id, ver, live, copy) in done)
            if (copy != null && copy.Verts.Count == live.Verts.Count && copy.Faces.Count == live.Faces.Count)
            { frozen[id] = (ver, live, copy); var f2 = frozenByLive; f2[live] = (ver, live, copy); }
    }

    private Scene Snapshot(Scene s)             // share frozen copies instead of deep-copying (with dedup)
    {
        if (ImmutableMeshes) return s.Clone(FrozenMesh);
        if (CopyOnWrite) return s.Clone(o => o.Mesh);                       // no-op edits get released later (ReleaseUnchanged)
        // Merged before the staleness test so copies from the background pass count as Fresh.
        Merge();                                 // adopt whatever the background pass already froze
        var stale = s.Objects.Where(o => !Fresh(o)).ToList();
        // Parallel copying only pays off for more than one stale mesh and over 20000 faces in
        // total; otherwise FrozenMesh clones them one by one.
        if (stale.Count > 1 && stale.Sum(o => (long)o.Mesh.Faces.Count) > 20000)
        {   // several stale meshes: copy them in parallel, once per distinct mesh
            var distinct = stale.Select(o => o.Mesh).Distinct(ReferenceEqualityComparer.Instance).Cast<PolyMesh>().ToList();
            var copies = new PolyMesh[distinct.Count];
            Parallel.For(0, distinct.Count, i => copies[i] = distinct[i].Clone());
            var copyOf = new Dictionary<PolyMesh, PolyMesh?>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < distinct.Count; i++) copyOf[distinct[i]] = copies[i];
            foreach (var o in stale)
            {
                frozen[o.Id] = (o.Version, o.Mesh, copyOf[o.Mesh]);
                frozenByLive[o.Mesh] = (o.Version, o.Mesh, copyOf[o.Mesh]);
            }
        }
        return s.Clone(FrozenMesh);
    }
    public Scene SnapshotForSave(Scene s) => Snapshot(s);
    private Scene Live(Scene state, Scene? current)         // fresh copy; shares cached frozen meshes with the snapshot
    {
        // In copy-on-write mode the live scene shares meshes with the stored state; ProtectForEdit
        // copies them before the next edit mutates them.
        if (CopyOnWrite && !ImmutableMeshes) { var l0 = state.Clone(o => o.Mesh); l0.SyncInstances(); return l0; }
        if (ImmutableMeshes)
        {
            var live = state.Clone(o => Shared(o) ? o.Mesh : o.Mesh.Clone());
            foreach (var o in live.Objects)
            {
                // A SHARED mesh enters the live scene read-only: keep its version (the snapshot already holds it
                // at this version), so the next edit does not re-snapshot an unchanged mesh.
                if (!Shared(o)) o.Touch();
            }
            live.SyncInstances();
            return live;
        }
        // Re-use the current mesh of every object that is unchanged since its frozen copy was taken.
        var cur = current == null ? null : System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.GroupBy(current.Objects, o => o.Id), g => g.Key, g => g.First());
        var reused = new HashSet<int>();
        // Deduplicate per shared mesh - instances share one mesh, and would otherwise clone it once per instance.
        var copies = new Dictionary<PolyMesh, PolyMesh>(ReferenceEqualityComparer.Instance);
        var outScene = state.Clone(o =>
        {
            // Reuse needs the stored mesh to be this object's frozen copy and the current object
            // to still hold the same live mesh at the same version. Then the frozen copy is known
            // to match it.
            if (cur != null && cur.TryGetValue(o.Id, out var c) && frozen.TryGetValue(o.Id, out var f) && ReferenceEquals(o.Mesh, f.Frozen) && ReferenceEquals(c.Mesh, f.Live) && c.Version == f.Ver)
            { reused.Add(o.Id); return c.Mesh; }       // unchanged since the snapshot - ONE shared mesh, no copy
            // Returning null leaves the mesh to Scene.Clone.
            if (o.InstanceKey == null) return null;    // not an instance: left to Scene.Clone
            if (!copies.TryGetValue(o.Mesh, out var m)) copies[o.Mesh] = m = o.Mesh.Clone();
            return m;                                  // one copy per shared mesh
        });
        // Rebuilt objects get a new version, so their frozen cache entries go stale and the next
        // snapshot copies them again; reused objects keep their version.
        foreach (var o in outScene.Objects) { if (!reused.Contains(o.Id)) o.Touch(); }
        outScene.SyncInstances();
        return outScene;
    }

    public void Record(string name, Scene current, bool anyObject = false)       // call BEFORE the operation mutates current
    {
        // Pre-edit copies left from the previous edit are settled first, so their refund goes to
        // that edit's step and not to this one.
        ReleaseUnchanged(current);
        // The switch happens before the snapshot so this snapshot is already logical.
        if (!ImmutableMeshes && !CopyOnWrite && IsBig(current)) GoCopyOnWrite();
        long bytes = 0;
        var snap = Snapshot(current);
        if (CopyOnWrite && !ImmutableMeshes)                       // protect THIS edit's pre-meshes; the snapshot itself is logical/O(1)
        {
            // A flat 1500 bytes per object is metered for the logical snapshot itself. Example:
            // 20000 objects gives 30,000,000 bytes.
            bytes = current.Objects.Count * 1500L;                  // the metered share of one logical snapshot
            // Copy only the meshes this edit can actually mutate (Editable); with anyObject or without
            // an Editable hook, every object's mesh is copied.
            bytes += ProtectForEdit(current, anyObject || Editable == null ? current.Objects.ToList() : Editable(current).ToList());
        }
        undo.AddLast((name, snap));
        undoStamp.AddLast(Tick());
        undoBytes.AddLast(bytes);
        // ReleaseUnchanged refunds unchanged copies to this step, and only while it is still in
        // the history.
        pendingStep = undoBytes.Last;
        while (undo.Count > Capacity) { undo.RemoveFirst(); undoStamp.RemoveFirst(); undoBytes.RemoveFirst(); }
        if (CopyOnWrite) TrimToBudget();
        // Hold the redo steps of the EDIT IN FLIGHT - if the edit turns out to be a no-op the host calls
        // DropLast() and they are restored instead of being lost.
        redoBackup = redo.Reverse().ToArray();  // the redo steps this edit is discarding (if it doesn't drop)
        redo.Clear();
    }
    /// <summary>Call once the edit has run: in copy-on-write mode the pre-edit copies of meshes it left unchanged are released.</summary>
    public void EditDone(Scene current) { if (CopyOnWrite) ReleaseUnchanged(current); }
    public Scene? Undo(Scene current)
    {
        if (undo.Count == 0) return null;
        ReleaseUnchanged(current);
        // The current scene is snapshotted before the stored state is returned, so redo can
        // restore exactly what was live.
        var e = undo.Last!.Value; undo.RemoveLast(); undoStamp.RemoveLast(); if (undoBytes.Count>0) undoBytes.RemoveLast(); redo.Push((e.Name, Snapshot(current))); return Live(e.S, current);
    }
    public Scene? Redo(Scene current)
    {
        if (redo.Count == 0) return null;
        ReleaseUnchanged(current);
        // A redo does not clear the redo stack, unlike Record; the remaining redo steps stay
        // available.
        var e = redo.Pop(); undo.AddLast((e.Name, Snapshot(current))); undoStamp.AddLast(Tick());   // snapshot current so the re-undo stays linear
        // Only the flat logical cost is metered here; no pre-edit copies are made, and
        // TrimToBudget is not run.
        undoBytes.AddLast(current.Objects.Count * 1500L);  // keep the per-step bytes aligned with the snapshot we just added
        return Live(e.S, current);
    }
    /// <summary>Withdraw the last Record (the edit was a no-op) and restore the redo steps that Record discarded.</summary>
    public void DropLast()
    {
        if (undo.Count > 0) { undo.RemoveLast(); undoStamp.RemoveLast(); if (undoBytes.Count > 0) undoBytes.RemoveLast(); }
        // The saved redo steps are restored only once; redoBackup is cleared so a second DropLast
        // keeps the redo stack.
        if (redoBackup != null) { redo.Clear(); foreach (var e in redoBackup) redo.Push(e); redoBackup = null; }
    }
    /// <summary>Withdraw the last Record but leave the redo stack as it is.</summary>
    public void DropLastKeepRedo()
    {
        if (undo.Count > 0) { undo.RemoveLast(); undoStamp.RemoveLast(); if (undoBytes.Count > 0) undoBytes.RemoveLast(); }
    }
    /// <summary>Undo the most recent Record and hand back its live state without moving it to redo.</summary>
    public Scene? PopLast(Scene? current = null)                  // last step out: no redo push
    {
        if (undo.Count == 0) return null;
        var e = undo.Last!.Value; undo.RemoveLast(); undoStamp.RemoveLast(); if (undoBytes.Count > 0) undoBytes.RemoveLast();
        return Live(e.S, current);
    }
    public void Clear()
    {
        // Waits for the background pass so it does not finish later and fill the caches; its
        // failure is ignored.
        try { prefreeze?.Wait(); } catch { }
        prefreeze = null;
        undo.Clear(); undoStamp.Clear(); undoBytes.Clear();
        // Leaving copy-on-write means the next Record checks scene size again.
        redo.Clear(); frozen.Clear(); frozenByLiveT.Clear(); pendingCopies.Clear(); pendingStep = null; CopyOnWrite = false;
    }
}
