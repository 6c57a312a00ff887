using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Game;
using System.Numerics;

namespace WelreTo.Core.Gta.Map;

/// <summary>An object that ships in the world ymaps: placement as stored,
/// with rotation normalized to a quaternion and LOD attributes already
/// resolved (instance value, archetype fallback).</summary>
public struct WorldEnt
{
    public uint Arch;
    public Vector3 Pos;
    public Quaternion Rot;
    public float ScaleXY, ScaleZ;
    public float LodDist, ChildLodDist;
    public byte Level; public bool Mlo;
    public int Ymap, Index, Parent;
    public int FirstChild, ChildCount;
    /// <summary>
    /// Scale, then rotate, then translate (row-vector order in System.Numerics).
    /// </summary>
    public Matrix4x4 World => Matrix4x4.CreateScale(ScaleXY, ScaleXY, ScaleZ) * Matrix4x4.CreateFromQuaternion(Rot) * Matrix4x4.CreateTranslation(Pos);
}

/// <summary>Flat, read-only view of entity sets: each YMAP's
/// CEntityDef array with world transform precomputed. Kept as static
/// arrays + child lists so the per-frame pass stays cache-friendly.</summary>
public sealed class WorldEntities
{
    public WorldEnt[] E = [];
    public int[] ChildList = [];
    public string[] Ymaps = [];

    public const float CellSize = 100f;
    public const float NearRootDistance = 750f;
    public int[] FarRoots = [];
    /// <summary>
    /// Near roots bucketed by 100 m grid cell; key from Key(cellX, cellY).
    /// </summary>
    private readonly Dictionary<long, List<int>> cells = [];

    /// <summary>Build once per session from the world ymaps (or the disk cache),
    /// filling missing LOD distances from the archetype.</summary>
    public static WorldEntities Build(MapWorldIndex idx,
        Func<uint, float>? archetypeLodDist, string? cacheFile, string stamp,
        Action<string, float>? progress = null)
    {
        var e = cacheFile != null ? Load(cacheFile, stamp) : null;
        if (e == null)
        {
            // A failed or stale cache falls through to a full read; a failed save is ignored and
            // only costs the next start.
            e = Read(idx, progress);
            if (cacheFile != null) try { e.Save(cacheFile, stamp); } catch { }
        }
        // Back-fill any entity whose instance LOD was zero from its archetype.
        for (var i = 0; i < e.E.Length; i++)
            if (e.E[i].LodDist <= 0)
            {
                // Zero or negative LOD after the archetype lookup falls back to 120.
                var d = archetypeLodDist?.Invoke(e.E[i].Arch) ?? 0; e.E[i].LodDist = d > 0 ? d : 120f;
            }
        e.Index();
        progress?.Invoke($"{e.E.Length:N0} map objects ready", 1);
        return e;
    }

    static WorldEntities Read(MapWorldIndex idx, Action<string, float>? progress)
    {
        var w = new WorldEntities();
        var ymaps = idx.Ymaps.ToList();
        // File names keyed by ymap hash, so an extended map can name its
        // parent without anyone having loaded the parent.
        var names = ymaps.Select(y => y.Name.ToLowerInvariant()).ToArray();
        // Decode in parallel; results land in per-index slots, so the
        // output rows and their order stay exactly what a sequential pass gives.
        var perMap = new (WorldEnt[]? E, uint Parent, uint Guard, uint MapFlags, bool River)[ymaps.Count];
        // Per ymap, per kept def: flag bit 3 of the def. False means the parentIndex points into
        // the same ymap, true into the parent ymap.
        var inParent = new bool[ymaps.Count][];   // true = its LOD parent lives in the parent ymap
        int done = 0;
        Parallel.For(0, ymaps.Count, new() { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount - 2) }, i =>
        {
            try
            {
                var m = RpfFile.GetFile<YmapFile>(ymaps[i].Entry); if (m == null) return;
                var ents = new List<WorldEnt>();
                var allDef = m.AllEntities ?? [];
                var os = new List<bool>();
                for (int di = 0; di < allDef.Length; di++)
                {
                    var def = allDef[di];
                    // Interior children (MloParent set) are not world rows; os stays aligned with
                    // ents, not with allDef.
                    if (def == null || def.MloParent != null) continue;
                    var d = def._CEntityDef;
                    var o = def.Orientation;
                    os.Add((d.flags & (1 << 3)) != 0);
                    ents.Add(new WorldEnt
                    {
                        Arch = d.archetypeName.Hash, Pos = new(def.Position.X, def.Position.Y, def.Position.Z),
                        Rot = Quaternion.Normalize(new(o.X, o.Y, o.Z, o.W)), ScaleXY = def.Scale.X, ScaleZ = def.Scale.Z,
                        LodDist = d.lodDist, ChildLodDist = d.childLodDist, Level = (byte)Math.Clamp((int)d.lodLevel, 0, 5), Mlo = def.IsMlo, Ymap = i, Index = di, Parent = d.parentIndex
                    });
                }
                inParent[i] = os.ToArray(); perMap[i] = (ents.ToArray(), m._CMapData.parent.Hash, m._CMapData.name.Hash, m._CMapData.flags,
                    allDef.Length != 0 && allDef.All(x => (x?._CEntityDef.lodDist ?? 0) > 0 && x!._CEntityDef.lodDist <= 10));
            }
            catch { }
            var p = Interlocked.Increment(ref done);
            if (p % 300 == 0) progress?.Invoke($"Map objects {p:N0} / {ymaps.Count:N0}", (float)p / ymaps.Count);
        });
        var kept = ScriptedMaps.Kept(names, perMap.Select(p => (p.Guard, p.Parent, p.MapFlags, p.River, mapped: p.E != null)).ToArray());
        // Ymaps rejected by ScriptedMaps contribute no rows.
        for (int k = 0; k < ymaps.Count; k++) if (!kept[k]) perMap[k].E = null;
        var firstRow = new int[ymaps.Count];
        int total = 0;
        // Prefix sum: ymap i owns rows firstRow[i] .. firstRow[i]+count-1. E.g. counts 3,0,2 give
        // starts 0,3,3.
        for (int i = 0; i < ymaps.Count; i++) { firstRow[i] = total; total += perMap[i].E?.Length ?? 0; }
        var all = new WorldEnt[total];
        var byName = new Dictionary<uint, int>();
        // Guard names win over file-name hashes; TryAdd keeps the first ymap for a duplicate hash.
        for (int i = 0; i < names.Length; i++) if (kept[i] && perMap[i].Guard != 0) byName.TryAdd(perMap[i].Guard, i);
        for (int i = 0; i < names.Length; i++) if (kept[i]) byName.TryAdd(JenkHash.GenHash(names[i]), i);
        var rowByDef = new Dictionary<int, int>[ymaps.Count];
        for (int i = 0; i < ymaps.Count; i++) if (perMap[i].E is { } pm)
        {
            var at = rowByDef[i] = new(pm.Length);
            // rowByDef maps a def index within the ymap to its global row, so parent indices can
            // be rebased.
            for (int k = 0; k < pm.Length; k++) { all[firstRow[i] + k] = pm[k]; at[pm[k].Index] = firstRow[i] + k; }
        }
        for (int i = 0; i < ymaps.Count; i++) if (perMap[i].E is { } pm)
        {
            var host = perMap[i].Parent != 0 && byName.TryGetValue(perMap[i].Parent, out var h) ? h : -1;
            for (int k = 0; k < pm.Length; k++)
            {
                int row = firstRow[i] + k, def = all[row].Parent;
                int sameMap = inParent[i]?[k] == false ? i : host;   // defined in a parent: that's where it lives
                // A parent missing from the host (skipped MLO child, unkept ymap) or pointing to
                // itself leaves the row as a root.
                int up = sameMap >= 0 && def >= 0 && rowByDef[sameMap]?.TryGetValue(def, out var r) == true && r != row ? r : -1;
                // Only inherit LOD from a strictly coarser object, else the
                // same-LOD-level rule can force a small prop to a coarse
                // shell its own childLodDist was never tuned for.
                if (up >= 0 && Coarse(all[up].Level) <= Coarse(all[row].Level)) up = -1;
                all[row].Parent = up;   // rebased to a row
            }
        }
        w.E = all; w.Ymaps = names; return w;
    }

    /// <summary>
    /// Treats level 5 as level 0 when comparing coarseness.
    /// </summary>
    static int Coarse(byte l) => l == 5 ? 0 : l;               // streamedonly (5) ≈ orphanhd (0)

    /// <summary>Row for ymap + ymap-local index, or -1. Rows are sorted by index
    /// within a ymap (reader order), so this is a bounded binary search.</summary>
    public int Find(int ymap, int index)
    {
        if (mapFirst == null || ymap < 0 || ymap >= mapFirst.Length) return -1;
        // An unseen ymap has count 0, so hi < lo and the search returns -1 at once.
        int lo = mapFirst[ymap], hi = lo + mapCount[ymap] - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1, v = E[mid].Index;
            if (v == index) return mid;
            if (v < index) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }
    int[]? mapFirst, mapCount;

    /// <summary>By-name ymap lookup, built on first use.</summary>
    private Dictionary<string, int>? ymapIndex;
    public int YmapIndex(string name) =>
        (ymapIndex ??= Ymaps.Select((n, i) => (n, i)).GroupBy(x => x.n, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase)) is var map
        && name != null && map.TryGetValue(name, out var i) ? i : -1;

    /// <summary>
    /// X in the high 32 bits, y as unsigned low bits so a negative y cannot flip the high half.
    /// </summary>
    static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

    void Index()
    {
        // By-ymap row slices.
        mapFirst = new int[Ymaps.Length]; mapCount = new int[Ymaps.Length];
        // Walking backwards leaves mapFirst at the lowest row of each ymap; this relies on rows of
        // one ymap being contiguous.
        for (int i = E.Length - 1; i >= 0; i--)
        {
            int y = E[i].Ymap;
            if ((uint)y < mapFirst.Length) { mapFirst[y] = i; mapCount[y]++; }
        }
        // Group children contiguously so draw passes need no search for a
        // parent's children.
        var count = new int[E.Length];
        foreach (var e in E) if (e.Parent >= 0) count[e.Parent]++;
        int next = 0;
        // Counting sort: FirstChild is the prefix sum of child counts; ChildCount is reset and
        // refilled as the cursor in the next loop.
        for (int i = 0; i < E.Length; i++) { E[i].FirstChild = next; E[i].ChildCount = 0; next += count[i]; }
        ChildList = new int[next];
        for (int i = 0; i < E.Length; i++)
        {
            int p = E[i].Parent; if (p < 0) continue;
            // Children are stored in ascending row order.
            ChildList[E[p].FirstChild + E[p].ChildCount++] = i;
        }
        var far = new List<int>();
        cells.Clear();
        for (int i = 0; i < E.Length; i++)
        {
            if (E[i].Parent >= 0) continue;
            // Roots with a long LOD or any children are checked every frame; the rest only via
            // nearby cells.
            if (E[i].LodDist > NearRootDistance || E[i].ChildCount > 0) far.Add(i);
            else
            {
                var key = Key((int)MathF.Floor(E[i].Pos.X / CellSize), (int)MathF.Floor(E[i].Pos.Y / CellSize));
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = [];
                list.Add(i);
            }
        }
        FarRoots = far.ToArray();
    }

    /// <summary>The entity rows to draw for this camera: roots, with LOD
    /// children substituted where they take over, minus rows whose ymap
    /// <paramref name="skipMap"/> rejects.</summary>
    public List<int> Select(Vector3 cam, float mult, Func<int, bool>? skipMap = null, List<int>? into = null)
    {
        var res = into ?? new(8192); res.Clear();
        // Far roots always, near roots only from the cells around the camera;
        // Visit re-checks each one's own lod distance.
        foreach (var i in FarRoots) Visit(i, true, cam, mult, skipMap, res);
        float near = NearRootDistance * mult;
        // Cells cover the square of half-width NearRootDistance*mult; e.g. cam.X 250, mult 1 spans
        // cells -5..10.
        int x0 = (int)MathF.Floor((cam.X - near) / CellSize), x1 = (int)MathF.Floor((cam.X + near) / CellSize);
        int y0 = (int)MathF.Floor((cam.Y - near) / CellSize), y1 = (int)MathF.Floor((cam.Y + near) / CellSize);
        for (int cx = x0; cx <= x1; cx++)
            for (int cy = y0; cy <= y1; cy++)
                if (cells.TryGetValue(Key(cx, cy), out var r))
                    foreach (var i in r) Visit(i, true, cam, mult, skipMap, res);
        return res;
    }

    void Visit(int i, bool root, Vector3 cam, float mult, Func<int, bool>? skipMap, List<int> res)
    {
        ref var e = ref E[i];
        float d = Vector3.Distance(cam, e.Pos);
        // Only roots are culled by their own distance; children reached via HandsOver are visited
        // regardless.
        if (root && d > e.LodDist * mult) return;
        // LOD hierarchy: draw the children instead of the parent when the
        // camera is inside the parent's child-LOD distance, or when any child
        // is already within its own draw distance.
        if (e.ChildCount > 0 && HandsOver(i, d, cam, mult))
        {
            for (int c = 0; c < e.ChildCount; c++) Visit(ChildList[e.FirstChild + c], false, cam, mult, skipMap, res);
            return;
        }
        // A childless coarse object is skipped inside its own childLodDist;
        // orphanhd (0) and streamedonly (5) objects are always drawn.
        bool fineOnly = e.Level is 0 or 5;
        // Here the parent would hand over to finer detail, but it has no children to draw.
        if (!fineOnly && e.ChildCount == 0 && e.ChildLodDist > 0 && d < e.ChildLodDist * mult) return;
        if (skipMap != null && skipMap(e.Ymap)) return;
        res.Add(i);
    }

    bool HandsOver(int i, float d, Vector3 cam, float mult)
    {
        ref var e = ref E[i];
        if (e.ChildLodDist > 0 && d < e.ChildLodDist * mult) return true;
        for (int c = 0; c < e.ChildCount; c++)
        {
            ref var k = ref E[ChildList[e.FirstChild + c]];
            if (Vector3.Distance(cam, k.Pos) <= k.LodDist * mult) return true;
        }
        return false;
    }

    const int Magic = 0x45574D50;
    /// <summary>
    /// Bump when the row layout or order changes; Load then rejects old files and they are rebuilt.
    /// </summary>
    const int Version = 4;         // rows are grouped by owning ymap first

    void Save(string path, string stamp)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (var wa = new BinaryWriter(fs))
        {
            // The stamp is compared on load so a changed game or mod set invalidates the cache.
            wa.Write(Magic); wa.Write(Version); wa.Write(stamp ?? ""); wa.Write(Ymaps.Length);
            foreach (var n in Ymaps) wa.Write(n);
            wa.Write(E.Length);
            foreach (var e in E)
            {
                wa.Write(e.Arch); wa.Write(e.Pos.X); wa.Write(e.Pos.Y); wa.Write(e.Pos.Z);
                wa.Write(e.Rot.X); wa.Write(e.Rot.Y); wa.Write(e.Rot.Z); wa.Write(e.Rot.W);
                wa.Write(e.ScaleXY); wa.Write(e.ScaleZ); wa.Write(e.LodDist); wa.Write(e.ChildLodDist);
                wa.Write(e.Level); wa.Write(e.Mlo); wa.Write(e.Ymap); wa.Write(e.Index); wa.Write(e.Parent);
            }
        }
        // Written to .tmp and moved over, so a crash mid-write never leaves a truncated cache
        // under the real name.
        File.Move(tmp, path, true);
    }

    static WorldEntities? Load(string path, string stamp)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            using var rd = new BinaryReader(fs);
            // Any mismatch or read error returns null and triggers a rebuild.
            if (rd.ReadInt32() != Magic || rd.ReadInt32() != Version || rd.ReadString() != (stamp ?? "")) return null;
            var w = new WorldEntities { Ymaps = new string[rd.ReadInt32()] };
            for (int i = 0; i < w.Ymaps.Length; i++) w.Ymaps[i] = rd.ReadString();
            var n = rd.ReadInt32();
            var all = new WorldEnt[n];
            for (int i = 0; i < n; i++)
                all[i] = new WorldEnt
                {
                    Arch = rd.ReadUInt32(), Pos = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle()),
                    Rot = new Quaternion(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle()),
                    ScaleXY = rd.ReadSingle(), ScaleZ = rd.ReadSingle(), LodDist = rd.ReadSingle(), ChildLodDist = rd.ReadSingle(),
                    Level = rd.ReadByte(), Mlo = rd.ReadBoolean(), Ymap = rd.ReadInt32(), Index = rd.ReadInt32(), Parent = rd.ReadInt32()
                };
            // FirstChild, ChildCount and the cell index are not stored; Build recomputes them via
            // Index.
            w.E = all;
            return w;
        }
        catch { return null; }
    }
}
