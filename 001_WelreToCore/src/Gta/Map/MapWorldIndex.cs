/*
 * Builds an index of every .ymap across the game's rpf archives, with one YmapInfo row per
 * distinct file name. Build collects the entries and keeps the last entry for each name. It then
 * works out which names are superseded by prefixed replacements, and fills each row from a JSON
 * cache when the stamp matches or otherwise by parsing the ymap. Every row goes into byName for
 * Find, but only rows that are not replaced go into Ymaps, which Near scans. Open and Bytes use
 * the archive entry that Build sets on each row, including rows taken from the cache.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Game;

namespace WelreTo.Core.Gta.Map;

/// One row per .ymap in the game's rpfs. Entity lists stay on disk; open
/// one on demand via <see cref="MapWorldIndex.Open"/>.
public sealed class YmapInfo
{
    public string Name { get; set; } = null!;
    public string Path { get; set; } = null!;
    public uint ContentFlags { get; set; }
    public uint Flags { get; set; }
    public float[] EMin { get; set; } = new float[3];
    public float[] EMax { get; set; } = new float[3];
    public int Entities { get; set; }
    /// Entities at LOD 0 (HD) and 5 (orphan HD) that sit in no MLO.
    public int HdEntities { get; set; }
    /// Has entities, but none of them HD.
    public bool LodOnly { get; set; }
    /// Content flag 8 is set, or any entity is an MLO.
    public bool Interior { get; set; }
    /// <summary>
    /// Indexed by LOD level 0 to 5, counting entities that have no MLO parent.
    /// </summary>
    public int[] Levels { get; set; } = new int[6];

    /// <summary>
    /// A field, not a property, so the JSON cache leaves it out; Build sets it from the current
    /// scan for cached and fresh rows alike.
    /// </summary>
    internal RpfFileEntry? Entry;

    [JsonIgnore] public Vector3 Min => new(EMin[0], EMin[1], EMin[2]);
    [JsonIgnore] public Vector3 Max => new(EMax[0], EMax[1], EMax[2]);
    /// <summary>The middle of the extents seen from above (XY).</summary>
    [JsonIgnore] public Vector2 Center => new((EMin[0] + EMax[0]) * 0.5f, (EMin[1] + EMax[1]) * 0.5f);
    public override string ToString() => Name;
}

public sealed class MapWorldIndex
{
    private readonly GameFiles game;
    public readonly List<YmapInfo> Ymaps = new();
    /// <summary>
    /// Keys are names without extension compared case-insensitively; replaced maps are kept here so
    /// Find still resolves them.
    /// </summary>
    private readonly Dictionary<string, YmapInfo> byName = new(StringComparer.OrdinalIgnoreCase);
    public string? Stamp { get; private set; }

    private MapWorldIndex(GameFiles g) { game = g; }

    /// Looks a map up by file name; the extension is optional.
    public YmapInfo? Find(string name)
        => byName.TryGetValue(System.IO.Path.GetFileNameWithoutExtension(name ?? ""), out var y) ? y : null;

    public static MapWorldIndex Build(GameFiles g, string? cacheFile,
        Action<string, float>? progress = null)
    {
        var idx = new MapWorldIndex(g);
        var files = new List<RpfFileEntry>();
        foreach (var rpf in g.Rpf.AllRpfs)
            if (rpf.AllEntries != null)
                foreach (var e in rpf.AllEntries)
                    if (e is RpfFileEntry fe && (fe.NameLower ?? "")
                        .EndsWith(".ymap", StringComparison.Ordinal))
                        files.Add(fe);

        // Dedup by name; a later rpf overrides an earlier one.
        var byRpf = new Dictionary<string, RpfFileEntry>(StringComparer.OrdinalIgnoreCase);
        // A new key gets the count of distinct keys before it, and a repeat gets the current
        // count. Keys a, b, a give a = 0, b = 1, then a = 2.
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            string key = System.IO.Path.GetFileNameWithoutExtension(f.NameLower);
            byRpf[key] = f; // later rpf wins
            order[key] = order.Count;
        }

        // Computed over all deduplicated names before any row is built, so rows can be sorted as
        // they are created.
        var replaced = ReplacedMaps(byRpf.Keys, order);

        // Cache key: format tag, game folder, map count and exe write time.
        string stamp = $"v2|{g.Folder}|{byRpf.Count}|" +
            (g.Folder != null && File.Exists(System.IO.Path.Combine(g.Folder, g.Gen9 ? "GTA5_Enhanced.exe" : "GTA5.exe"))
                ? File.GetLastWriteTimeUtc(System.IO.Path.Combine(g.Folder, g.Gen9 ? "GTA5_Enhanced.exe" : "GTA5.exe")).Ticks
                : 0);
        // The stamp changes when the game folder, the map count or the exe's write time changes. A
        // missing exe contributes 0.
        idx.Stamp = stamp;

        Dictionary<string, YmapInfo>? cached = null;
        // An unreadable or malformed cache, or duplicate names in it (ToDictionary throws), leaves
        // cached null, and every map is parsed.
        try
        {
            if (cacheFile != null && File.Exists(cacheFile))
            {
                var c = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(cacheFile));
                if (c?.Stamp == stamp && c.Ymaps != null)
                    cached = c.Ymaps.ToDictionary(y => y.Name, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { cached = null; }

        int n2 = 0;
        foreach (var (name, e) in byRpf)
        {
            YmapInfo y;
            // Only rows in Ymaps are saved to the cache, so replaced maps take the parse branch
            // even when the cache matches.
            if (cached != null && cached.TryGetValue(name, out var hit)) y = hit;
            else
            {
                y = new YmapInfo { Name = name, Path = e.Path };
                try
                {
                    // A parse failure is swallowed; the row keeps zero extents and zero counts and
                    // is still added.
                    var yf = RpfFile.GetFile<YmapFile>(e);
                    if (yf != null)
                    {
                        var cm = yf._CMapData;
                        y.EMin = new[] { cm.entitiesExtentsMin.X, cm.entitiesExtentsMin.Y, cm.entitiesExtentsMin.Z };
                        y.EMax = new[] { cm.entitiesExtentsMax.X, cm.entitiesExtentsMax.Y, cm.entitiesExtentsMax.Z };
                        y.ContentFlags = cm.contentFlags;
                        y.Flags = cm.flags;
                        var ents = yf.AllEntities ?? Array.Empty<YmapEntityDef>();
                        y.Entities = ents.Length;
                        y.HdEntities = ents.Count(e => e != null && e.MloParent == null
                            && (e._CEntityDef.lodLevel == rage__eLodType.LODTYPES_DEPTH_HD
                             || e._CEntityDef.lodLevel == rage__eLodType.LODTYPES_DEPTH_ORPHANHD));
                        // LodOnly is false for a map with no entities, but Near still skips it
                        // because HdEntities is 0.
                        y.LodOnly = y.Entities > 0 && y.HdEntities == 0;
                        y.Interior = (cm.contentFlags & 8) != 0
                            || ents.Any(e => e != null && e.IsMlo); // genuinely flagless MLOs
                        foreach (var ent in ents)
                            if (ent != null && ent.MloParent == null)
                            {
                                // LOD values outside 0 to 5 are not counted in Levels.
                                int L = (int)ent._CEntityDef.lodLevel;
                                if (L >= 0 && L < 6) y.Levels[L]++;
                            }
                    }
                }
                catch { }
            }
            y.Entry = e;
            if (!replaced.Contains(name))
                idx.Ymaps.Add(y);
            idx.byName[name] = y;
            // Progress is reported every 250 maps as a fraction of the deduplicated total.
            if (++n2 % 250 == 0)
                progress?.Invoke($"Maps {n2:N0} / {byRpf.Count:N0}", (float)n2 / byRpf.Count);
        }

        // The cache is written only when none was loaded, holding only the rows that are not
        // replaced; write errors are ignored.
        if (cached == null && cacheFile != null)
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cacheFile)!);
                File.WriteAllText(cacheFile, JsonSerializer.Serialize(new CacheFile { Stamp = stamp, Ymaps = idx.Ymaps }));
            }
            catch { }
        progress?.Invoke($"{idx.Ymaps.Count:N0} maps indexed", 1f);
        return idx;
    }

    /// Names hidden by a replacement: a map `prefix_name` (prefix of 2 to 6
    /// chars) whose `name` also exists supersedes it. Among several
    /// replacements the one latest in `order` wins; the rest are hidden too.
    public static HashSet<string> ReplacedMaps(
        IEnumerable<string> names, IReadOnlyDictionary<string, int> order)
    {
        var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in set)
        {
            // The prefix is everything before the first underscore and must be 2 to 6 characters
            // long. For "ab_cd_ef" the bare name is "cd_ef"; "abcdefg_x" (prefix of 7) is never a
            // candidate.
            int u = n.IndexOf('_');
            if (u >= 2 && u <= 6)
            {
                string bare = n.Substring(u + 1);
                if (set.Contains(bare))
                {
                    if (!groups.TryGetValue(bare, out var grp))
                        groups[bare] = grp = new List<string> { bare };
                    grp.Add(n);
                }
            }
        }
        var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var grp in groups.Values)
        {
            // Any prefixed name is longer than grp[0], so it ranks above the bare name, and the
            // latest order breaks ties between prefixed names. For name (3), aa_name (1) and
            // bbb_name (5), bbb_name is kept and the other two are hidden.
            string keep = grp
                .OrderByDescending(n => n.Length > grp[0].Length ? 1 : 0)
                .ThenByDescending(n => order.TryGetValue(n, out var o) ? o : 0)
                .First();
            foreach (var n in grp)
                if (!string.Equals(n, keep, StringComparison.OrdinalIgnoreCase))
                    replaced.Add(n);
        }
        return replaced;
    }

    /// Maps with HD entities whose extents come within `radius` of p in XY.
    public IEnumerable<YmapInfo> Near(Vector3 p, float radius)
    {
        foreach (var y in Ymaps)
        {
            if (y.LodOnly || y.HdEntities == 0) continue;
            // Clamping p into the box gives the box point nearest to p. Only X and Y enter the
            // distance: p = (10, 0, 0) against x from 0 to 5 gives c = (5, 0, 0), at distance 5.
            var c = Vector3.Clamp(p, y.Min, y.Max);
            if (new Vector2(c.X - p.X, c.Y - p.Y).Length() <= radius) yield return y;
        }
    }

    public MapDocument Open(YmapInfo y)
    {
        // Entry is set only by Build; a null parse result throws InvalidDataException, and
        // archetype hashes are resolved to model names through the game files.
        var doc = MapDocument.FromYmap(RpfFile.GetFile<YmapFile>(y.Entry!)
               ?? throw new System.IO.InvalidDataException("Could not read " + y.Name),
               y.Name, h => game.FindModel(h)?.Name);
        doc.FromGame = true;
        return doc;
    }
    public byte[] Bytes(YmapInfo y)
    {
        // Resource entries extract decompressed, so compress again and put
        // the resource header back.
        byte[] body = y.Entry!.File.ExtractFile(y.Entry);
        // Non-resource entries are returned exactly as extracted.
        return y.Entry is RpfResourceFileEntry re
            ? CodeWalker.GameFiles.ResourceBuilder.AddResourceHeader(
                re, CodeWalker.GameFiles.ResourceBuilder.Compress(body))
            : body;
    }

    private sealed class CacheFile { public string? Stamp { get; set; } public List<YmapInfo>? Ymaps { get; set; } }
}
