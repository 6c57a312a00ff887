using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using CodeWalker.GameFiles;
using WelreTo.Core.IO;
using WelreTo.Core.Tools.Interior;
using WelreTo.Core.Tools.Modular;

namespace WelreTo.Core.Gta.Game;

/// <summary>
/// A game's assets as one in memory view. Built once, shared by the standalone
/// browser and by any editor that wants to import straight from the game.
/// </summary>
public sealed partial class GameFiles
{
    private static readonly HashSet<string> ModelExt = new(StringComparer.OrdinalIgnoreCase)
        { ".ydr", ".yft", ".ydd", ".ybn" };

    private static readonly string[] KnownInteriors =
    {
        "v_franklins", "v_franklinshouse", "v_lesters", "v_lesterhouse", "v_trevors", "v_michael", "v_janitor", "v_trailer", "v_trailerb",
        "v_motel_mp", "v_studio_lo", "v_studio_hi", "v_apart_midspaz", "v_mid", "v_low", "v_hi", "v_methlab", "v_lab", "v_recycle",
        "v_garagel", "v_garagem", "v_garages", "v_cinema", "v_strip3", "v_gun", "v_gun2", "v_tattoo", "v_carshowroom", "v_bahama",
        "v_comedy", "v_coroner", "v_chopshop", "v_lab_meth", "v_31_tun", "v_fib01", "v_fib02", "v_fib03", "v_fib04", "v_farmhouse",
        "v_ranch", "v_hanger", "v_foundry", "v_abattoir", "v_sweat", "v_rockclub", "v_barbers", "v_clotheslo", "v_clothesmid",
        "v_clotheshi", "v_shop_247", "v_gasstation", "v_bank", "v_bank_fleeca", "v_jewel2", "v_psycheoffice", "v_torture",
        "v_dt_office", "v_lift", "v_police", "v_policehub", "v_hospital", "v_church", "v_cashdepot", "v_epsilonism", "v_stadium",
        "v_trailer_park", "v_lesters_factory", "v_franklins_house",
        "bkr_biker_dlc_int_ware01", "bkr_biker_dlc_int_ware02", "bkr_biker_dlc_int_ware03", "bkr_biker_dlc_int_ware04",
        "bkr_biker_dlc_int_ware05", "bkr_biker_dlc_int_01", "bkr_biker_dlc_int_02",
        "ex_exec_warehouse_placement_interior_0_int_warehouse_s_dlc_milo", "imp_impexp_interior_placement_interior_0_impexp_int_01_milo_",
        "gr_grdlc_int_01", "gr_grdlc_int_02", "xm_x17dlc_int_01", "ba_dlc_int_01_ba", "ch_dlc_casino_heist", "h4_dlc_int_01_h4",
        "sf_dlc_studio_sec", "sum_mp_apa_yacht",
        "apa_v_mp_h_01", "apa_v_mp_h_02", "apa_v_mp_h_03", "apa_v_mp_h_04", "apa_v_mp_h_05", "apa_v_mp_h_06", "apa_v_mp_h_07", "apa_v_mp_h_08",
        "hei_dlc_apart_high_new", "hei_hw1_blimp_interior_v_apart_midspaz_milo_", "hei_dlc_garage_high_new",
        "v_garagem_sp", "v_carmod", "v_carmod3", "v_lockup"
    };

    public readonly List<GameAsset> Models = new();
    private readonly Dictionary<uint, GameAsset> ytdByHash = new();
    private readonly Dictionary<uint, GameAsset> modelByHash = new();
    private readonly Dictionary<uint, uint> txdOfArchetype = new();
    private readonly Dictionary<uint, float> sizeOfArchetype = new();
    private readonly Dictionary<uint, (Vector3 Min, Vector3 Max)> boxOfArchetype = new();
    private readonly Dictionary<uint, uint> yddOfArchetype = new();
    private readonly Dictionary<uint, GameAsset> yddByHash = new();
    private readonly Dictionary<uint, uint> assetOfArchetype = new();
    private readonly Dictionary<uint, RpfFileEntry> ytypOfMlo = new();
    private readonly ConcurrentDictionary<uint, uint> physOfArchetype = new();
    private readonly Dictionary<uint, uint> parentTxd = new();
    private readonly object typeLock = new();
    private readonly Dictionary<uint, List<GamePlacement>> placements = new();
    private readonly ConcurrentDictionary<uint, float> lodDistOfArchetype = new();
    private readonly ConcurrentDictionary<uint, uint> timeOfArchetype = new();
    private readonly ConcurrentDictionary<RpfFileEntry, Lazy<YtdFile>> ytdParsed = new();
    private readonly ConcurrentQueue<RpfFileEntry> ytdOrder = new();
    public static long ReadModelTicks;

    public RpfManager Rpf { get; private set; } = null!;
    /// <summary>
    /// Base64 of the key the keys loader holds, so a caller can save it and pass it back to Open as
    /// savedKey. Null until a key is loaded.
    /// </summary>
    public static string? CurrentKey => GTA5Keys.PC_AES_KEY == null ? null : Convert.ToBase64String(GTA5Keys.PC_AES_KEY);
    public bool Gen9 { get; private set; }
    public string Folder { get; private set; } = "";

    /// <summary>Archetypes in the archives that use one of these model or drawable dictionary hashes: what a hash means and which dictionaries it needs, for diagnosing a model that will not load.</summary>
    public List<string> DescribeArchetypes(HashSet<uint> hashes, int max = 12)
    {
        var found = new List<string>();
        foreach (var rpf in Rpf.AllRpfs)
        {
            if (rpf.AllEntries == null) continue;
            foreach (var e in rpf.AllEntries)
            {
                if (e is not RpfFileEntry f || !(f.NameLower ?? "").EndsWith(".ytyp")) continue;
                try
                {
                    var yt = RpfFile.GetFile<YtypFile>(f);
                    if (yt?.AllArchetypes == null) continue;
                    foreach (var a in yt.AllArchetypes)
                        if (a != null && (hashes.Contains(a._BaseArchetypeDef.name.Hash) || hashes.Contains(a._BaseArchetypeDef.assetName.Hash)))
                        {
                            found.Add($"{f.Name}: name {a._BaseArchetypeDef.name.Hash:X8} ({a.Name}) asset {a._BaseArchetypeDef.assetName.Hash:X8} ({a.AssetName}) type {a._BaseArchetypeDef.assetType} ydd {a.DrawableDict.Hash:X8} txd {a.TextureDict.Hash:X8}");
                            if (found.Count >= max) return found;
                        }
                }
                catch { }
            }
        }
        return found;
    }

    /// <summary>What CodeWalker reads from a drawable dictionary: drawables, their dictionary keys and shaders.</summary>
    public string DescribeYdd(GameAsset a)
    {
        try
        {
            var y = RpfFile.GetFile<YddFile>(a.Entry);
            return $"CodeWalker reads {a.Name}.ydd: {y?.Drawables?.Length} drawables, keys " + string.Join(",", y?.Dict?.Keys.Select(k => k.ToString("X8")) ?? Enumerable.Empty<string>()) + "; "
                + string.Join(" | ", (y?.Drawables ?? Array.Empty<Drawable>()).Select(dw => $"{dw?.Name}: {((DrawableBase)dw)?.DrawableModels?.High?.Length ?? 0} high models, {((DrawableBase)dw)?.DrawableModels?.High?.Sum(m => m.Geometries?.Length ?? 0) ?? 0} geoms, shaders {string.Join("/", ((DrawableBase)dw)?.ShaderGroup?.Shaders?.data_items?.Select(sh => sh.Name.ToString()) ?? Enumerable.Empty<string>())}"));
        }
        catch (Exception ex) { return "CodeWalker ydd read failed: " + ex.Message; }
    }
    /// <summary>The drawable a fragment or archetype hash loads in the game (archetype to asset).</summary>
    public uint AssetOf(uint archetype)
    {
        BuildTypeIndex();
        return assetOfArchetype.TryGetValue(archetype, out var a) ? a : archetype;
    }
    public bool TypesIndexed { get; private set; }
    public bool MapIndexed { get; private set; }

    public static bool LooksLikeGta(string folder, out bool gen9)
    {
        gen9 = File.Exists(Path.Combine(folder ?? "", "GTA5_Enhanced.exe"));
        return gen9 || File.Exists(Path.Combine(folder ?? "", "GTA5.exe"));
    }

    /// <summary>Loads the keys, scans every archive, indexes the models.</summary>
    public static GameFiles Open(string folder, Action<string>? status, string? savedKey = null)
    {
        if (!LooksLikeGta(folder, out var gen9))
            throw new DirectoryNotFoundException("GTA5.exe not found in " + folder);

        // A saved key is tried first; scanning the exe is the fallback.
        status?.Invoke(savedKey == null ? "Finding the game keys in the exe (first time only)..." : "Reading the game keys...");
        // When loading with the saved key throws, the exe is scanned again without it. The filter
        // limits the retry to calls that had a saved key, so a failed first-time scan still
        // throws.
        try { GTA5Keys.LoadFromPath(folder, gen9, savedKey); }
        catch when (savedKey != null) { GTA5Keys.LoadFromPath(folder, gen9, null); }   // a changed exe: scan again

        var rpf = new RpfManager();
        var errors = new List<string>();
        // Archive errors are collected under a lock because the callback may be called from
        // several threads.
        rpf.Init(folder, gen9, s => status?.Invoke(s), e => { lock (errors) errors.Add(e); }, false, false);
        var gf = new GameFiles { Rpf = rpf, Gen9 = gen9, Folder = folder };
        status?.Invoke("Indexing models...");
        gf.Index(rpf.AllRpfs);
        return gf;
    }

    /// <summary>Indexes archives that are already open.</summary>
    public static GameFiles FromRpfs(List<RpfFile> rpfs)
    {
        var rpf = new RpfManager();
        rpf.Init(rpfs, false);
        var gf = new GameFiles { Rpf = rpf };
        gf.Index(rpf.AllRpfs);
        return gf;
    }

    static int Rank(string path)
    {
        var p = (path ?? "").ToLowerInvariant();
        // Priority of an archive path: update 3, dlc patch 2, other dlcpacks 1, base game 0. For
        // example "update/x64/dlcpacks/patchday/..." ranks 3, because the update prefix is checked
        // first.
        if (p.StartsWith("update\\") || p.StartsWith("update/")) return 3;
        if (p.Contains("dlcpacks")) return p.Contains("patch") ? 2 : 1;
        return 0;
    }

    // The newest version of a name wins: the update archive copy replaces the disc copy of the same model.
    static void Put(Dictionary<uint, GameAsset> d, GameAsset a)
    { if (!d.TryGetValue(a.Hash, out var old) || Rank(a.Path) >= Rank(old.Path)) d[a.Hash] = a; }

    void Index(IEnumerable<RpfFile> rpfs)
    {
        foreach (var r in rpfs)
        {
            if (r.AllEntries == null) continue;
            foreach (var e in r.AllEntries)
            {
                if (e is not RpfFileEntry f) continue;
                var ext = Path.GetExtension(f.NameLower ?? f.Name ?? "");
                var name = Path.GetFileNameWithoutExtension(f.NameLower ?? f.Name ?? "");
                // Keyed by file name hashed exactly as CodeWalker hashes any resource
                // dictionary: JenkHash.GenHash(name.ToLowerInvariant()).
                if (ext == ".ytd") Put(ytdByHash, new GameAsset { Name = name, Ext = ext, Path = f.Path, Entry = f, Hash = JenkHash.GenHash(name) });
                else if (ModelExt.Contains(ext))
                {
                    var m = new GameAsset { Name = name, Ext = ext, Path = f.Path, Entry = f, Hash = JenkHash.GenHash(name), Size = f.GetFileSize() };
                    Models.Add(m);
                    // .ybn files are listed in Models for search but never put in modelByHash, so
                    // FindModel never returns collision files.
                    if (ext is ".ydr" or ".yft") Put(modelByHash, m); else if (ext == ".ydd") Put(yddByHash, m);
                }
            }
        }
        // Ordinal sort keeps the order stable whatever the culture; Models is sorted once, after
        // every archive is read.
        Models.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
    }

    public IEnumerable<GameAsset> Search(string text, bool ydr = true, bool yft = true, bool ydd = true, bool ybn = false)
    {
        // Every space-separated word must appear somewhere in the name, in any order. Empty text
        // matches every model of the chosen types.
        var words = (text ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Models.Where(a => (a.Ext == ".ydr" && ydr || a.Ext == ".yft" && yft || a.Ext == ".ydd" && ydd || a.Ext == ".ybn" && ybn)
            && words.All(w => a.Name.Contains(w)));
    }

    /// <summary>Takes every placement in the world so one model's scatter can be found. Idempotent.</summary>
    public void BuildMapIndex(Action<string, float>? progress = null)
    {
        if (MapIndexed) return;
        var ymaps = new List<(RpfFile r, RpfFileEntry f)>();
        var types = new List<(RpfFile r, RpfFileEntry f)>();
        foreach (var r in Rpf.AllRpfs)
        {
            if (r.AllEntries == null) continue;
            foreach (var e in r.AllEntries)
            {
                if (e is not RpfFileEntry f) continue;
                var n = f.NameLower ?? "";
                if (n.EndsWith(".ymap")) ymaps.Add((r, f));
                else if (n.EndsWith(".ytyp")) types.Add((r, f));
            }
        }
        int done = 0;
        int total = ymaps.Count + types.Count;
        // The type pass reports its own 0 to 1 progress, scaled down to its share of all files.
        // For example, with 300 ytyps and 700 ymaps, halfway through the types reports 0.15.
        BuildTypeIndex((st, p) => progress?.Invoke(st, p * types.Count / Math.Max(1, total)));
        // The map phase continues from where the type phase ended, so progress never jumps
        // backward.
        done = types.Count;
        foreach (var (_, f) in ymaps)
        {
            try
            {
                var ym = RpfFile.GetFile<YmapFile>(f);
                if (ym?.AllEntities == null) continue;
                foreach (var e in ym.AllEntities)
                {
                    // Entities inside an interior are not world placements; only top-level map
                    // entities are collected.
                    if (e == null || e.MloParent != null) continue;
                    var hash = e.CEntityDef.archetypeName.Hash;
                    // The list starts with capacity 1 because most archetypes are placed only a
                    // few times.
                    if (!placements.TryGetValue(hash, out var list)) placements[hash] = list = new List<GamePlacement>(1);
                    var p = e.Position; var q = e.Orientation; var s = e.Scale;
                    list.Add(new GamePlacement(new Vector3(p.X, p.Y, p.Z), new Quaternion(q.X, q.Y, q.Z, q.W), new Vector3(s.X, s.Y, s.Z), f.Name));
                }
            }
            catch { }
            // Progress is reported every 200 files to keep the callbacks cheap; a file that fails
            // to parse still counts.
            if (++done % 200 == 0) progress?.Invoke("Maps " + f.Name, (float)done / total);
        }
        MapIndexed = true;
        progress?.Invoke("Map index ready", 1f);
    }

    /// <summary>Every archetype's texture dictionary and every custom .ytd's parent, from the archives' own gtxd metadata.</summary>
    public void BuildTypeIndex(Action<string, float>? progress = null)
    {
        lock (typeLock)
        {
            if (TypesIndexed) return;
            var ytyps = new List<RpfFileEntry>();
            var gtxds = new List<RpfFileEntry>();
            foreach (var r in Rpf.AllRpfs)
            {
                if (r.AllEntries == null) continue;
                foreach (var e in r.AllEntries)
                {
                    if (e is not RpfFileEntry f) continue;
                    var n = f.NameLower ?? "";
                    if (n.EndsWith(".ytyp")) ytyps.Add(f);
                    else if (n.StartsWith("gtxd") && (n.EndsWith(".ymt") || n.EndsWith(".meta"))) gtxds.Add(f);
                }
            }
            int done = 0;
            foreach (var f in ytyps)
            {
                try
                {
                    var yt = RpfFile.GetFile<YtypFile>(f);
                    if (yt?.AllArchetypes != null)
                        foreach (var a in yt.AllArchetypes)
                        {
                            if (a == null) continue;
                            uint defName = a._BaseArchetypeDef.name.Hash;
                            uint own = a.Hash.Hash;
                            // An archetype is found by its own hash and by its definition's name when the two differ.
                            foreach (var key in defName != 0 && defName != own ? new[] { own, defName } : new[] { own })
                            {
                                // TryAdd means the first ytyp scanned that defines a key wins, and
                                // later duplicates are ignored. This order is archive order, not
                                // the Rank order used for models.
                                txdOfArchetype.TryAdd(key, a.TextureDict.Hash);
                                var extent = a.BBMax - a.BBMin;
                                // Longest side of the box. For example, a box of 2 × 0.5 × 10
                                // gives 10.
                                sizeOfArchetype.TryAdd(key, Math.Max(extent.X, Math.Max(extent.Y, extent.Z)));
                                boxOfArchetype.TryAdd(key, (new Vector3(a.BBMin.X, a.BBMin.Y, a.BBMin.Z), new Vector3(a.BBMax.X, a.BBMax.Y, a.BBMax.Z)));
                                lodDistOfArchetype.TryAdd(key, a.LodDist);
                                if (a is TimeArchetype t) timeOfArchetype.TryAdd(key, t.TimeFlags);
                                if (a.DrawableDict.Hash != 0) yddOfArchetype.TryAdd(key, a.DrawableDict.Hash);
                                if (a._BaseArchetypeDef.physicsDictionary.Hash != 0) physOfArchetype.TryAdd(key, a._BaseArchetypeDef.physicsDictionary.Hash);
                                if (a is MloArchetype) ytypOfMlo.TryAdd(key, f);
                            }
                            // Maps a definition name to the archetype's own hash, so FindModel,
                            // NameOf and AssetOf can go from either name to the loaded asset.
                            if (defName != 0 && defName != own) assetOfArchetype.TryAdd(defName, own);
                        }
                }
                catch { }
                if (++done % 200 == 0) progress?.Invoke("Types " + f.Name, (float)done / Math.Max(1, ytyps.Count));
            }
            foreach (var f in gtxds)
            {
                try
                {
                    if (f.NameLower.EndsWith(".ymt"))
                    {
                        var ymt = RpfFile.GetFile<YmtFile>(f);
                        if (ymt?.CMapParentTxds != null)
                            foreach (var kv in ymt.CMapParentTxds) AddParent(kv.Key, kv.Value);
                    }
                    else
                    {
                        var xml = System.Text.Encoding.UTF8.GetString(f.File.ExtractFile(f) ?? Array.Empty<byte>());
                        // The pattern expects a parent element directly followed by its child
                        // element; pairs written in the other order are not matched.
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(xml, @"<parent>\s*([^<\s]+)\s*</parent>\s*<child>\s*([^<\s]+)\s*</child>"))
                            AddParent(m.Groups[2].Value, m.Groups[1].Value);
                    }
                }
                catch { }
            }
            TypesIndexed = true;
            progress?.Invoke($"Texture index ready ({txdOfArchetype.Count:N0} archetypes, {parentTxd.Count:N0} parent links)", 1f);
        }
    }

    void AddParent(string child, string parent)
    {
        if (string.IsNullOrWhiteSpace(child) || string.IsNullOrWhiteSpace(parent)) return;
        // Names are lowercased before hashing to match the lowercase file-name keys in ytdByHash.
        parentTxd.TryAdd(JenkHash.GenHash(child.ToLowerInvariant()), JenkHash.GenHash(parent.ToLowerInvariant()));
    }

    /// <summary>The drawable dictionary an archetype's model lives in, null when none is in the archives.</summary>
    public GameAsset? FindDictionaryOf(uint archetypeHash)
    {
        BuildTypeIndex();
        // Null when the archetype names no drawable dictionary, or when the one it names is not in
        // any archive.
        return yddOfArchetype.TryGetValue(archetypeHash, out var ydd) && yddByHash.TryGetValue(ydd, out var a) ? a : null;
    }

    /// <summary>The raw .ytyp that defines an interior, with its file name.</summary>
    public byte[]? InteriorTypeFile(uint mloHash, out string? name)
    {
        BuildTypeIndex();
        name = null;
        if (!ytypOfMlo.TryGetValue(mloHash, out var f)) return null;
        name = Path.GetFileNameWithoutExtension(f.NameLower ?? f.Name);
        return FileBytes(f);
    }

    /// <summary>Why an archetype hash has no model to load.</summary>
    public string WhyNoModel(uint h)
    {
        BuildTypeIndex();
        // Every indexed archetype has a txd entry, even when its hash is 0, so its absence means
        // no ytyp defined the hash.
        if (!txdOfArchetype.ContainsKey(h)) return "archetype in no .ytyp";
        if (!yddOfArchetype.TryGetValue(h, out var ydd)) return "no .ydr/.yft and no drawable dictionary";
        return $"drawable dictionary {JenkIndex.TryGetString(ydd)} (0x{ydd:X8}) not in the archives";
    }

    public List<GameAsset> TextureChainOf(GameAsset a) => TextureChainOf(a, a.Hash);

    /// <summary>The texture dictionary an archetype asks for, then its parents, at most ten deep; the model's own .ytd when none is found.</summary>
    public List<GameAsset> TextureChainOf(GameAsset a, uint archetypeHash)
    {
        var chain = new List<GameAsset>();
        // Without a type entry the model's own name hash is used as the texture dictionary.
        uint txd = txdOfArchetype.TryGetValue(archetypeHash, out var t) ? t : a.Hash;
        var seen = new HashSet<uint>();
        // The seen set stops a parent loop, such as A to B to A, and the counter caps the walk at
        // ten dictionaries.
        for (int i = 0; i < 10 && seen.Add(txd); i++)
        {
            if (ytdByHash.TryGetValue(txd, out var y)) chain.Add(y);
            // TryGetValue overwrites txd with the parent, moving the walk up one level; with no
            // parent the walk stops.
            if (!parentTxd.TryGetValue(txd, out txd)) break;
        }
        // Fallback for when no dictionary in the chain exists: a .ytd sharing the model's name.
        if (chain.Count == 0 && ytdByHash.TryGetValue(a.Hash, out var own)) chain.Add(own);
        return chain;
    }

    /// <summary>A texture dictionary and its parents, parsed.</summary>
    public List<YtdFile> ParsedTextureChain(uint txd)
    {
        BuildTypeIndex();
        var chain = new List<YtdFile>();
        var seen = new HashSet<uint>();
        for (int i = 0; i < 10 && seen.Add(txd); i++)
        {
            // A dictionary that fails to parse is skipped, so the chain can be shorter than the
            // links it follows.
            if (ytdByHash.TryGetValue(txd, out var a) && ParsedYtd(a.Entry) is { } y) chain.Add(y);
            if (!parentTxd.TryGetValue(txd, out txd)) break;
        }
        return chain;
    }

    /// <summary>The .ydr or .yft for a model or archetype hash.</summary>
    public GameAsset? FindModel(uint hash)
    {
        if (modelByHash.TryGetValue(hash, out var a)) return a;
        // The archetype-to-asset alias is only used once the type index exists; before that, only
        // direct model hashes resolve.
        return TypesIndexed && assetOfArchetype.TryGetValue(hash, out var asset) && modelByHash.TryGetValue(asset, out a) ? a : null;
    }

    public IReadOnlyList<GamePlacement> PlacementsOf(GameAsset a)
        => placements.TryGetValue(a.Hash, out var list) ? list : Array.Empty<GamePlacement>();

    public GameAsset? TextureDictionaryOf(GameAsset a)
    {
        // The full chain is used only after the index is built; before that, the lookups below
        // still work on whatever was indexed.
        if (TypesIndexed)
        {
            var chain = TextureChainOf(a);
            if (chain.Count > 0) return chain[0];
        }
        if (txdOfArchetype.TryGetValue(a.Hash, out var txd) && ytdByHash.TryGetValue(txd, out var t)) return t;
        return ytdByHash.TryGetValue(a.Hash, out var own) ? own : null;
    }

    /// <summary>Every archive file of this name as xml text, optionally only those containing a word.</summary>
    public IEnumerable<(string path, string text)> ReadTextFiles(string fileName, string? mustContain = null)
    {
        foreach (var r in Rpf.AllRpfs)
        {
            if (r.AllEntries == null) continue;
            foreach (var e in r.AllEntries)
            {
                if (e is not RpfFileEntry f || !string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase)) continue;
                string? text = null;
                try
                {
                    var data = f.File.ExtractFile(f);
                    if (data == null) continue;
                    // Past a byte order mark and white space, a file opening with '<' is already xml; anything else is binary metadata.
                    int i = 0;
                    while (i < data.Length && (data[i] == 0xEF || data[i] == 0xBB || data[i] == 0xBF || data[i] <= 32)) i++;
                    text = i < data.Length && data[i] == (byte)'<'
                        ? System.Text.Encoding.UTF8.GetString(data, i, data.Length - i)
                        : MetaXml.GetXml(f, data, out _, "");
                }
                catch { }
                // Files that failed to read or convert are skipped silently, not reported.
                if (string.IsNullOrEmpty(text)) continue;
                if (mustContain == null || text.IndexOf(mustContain, StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return (f.Path, text);
            }
        }
    }

    /// <summary>LOD distance per archetype hash, 0 when unknown.</summary>
    public float ArchetypeLodDist(uint hash)
    {
        BuildTypeIndex();
        // Non-finite values are reported as 0, like missing ones.
        return lodDistOfArchetype.TryGetValue(hash, out var d) && float.IsFinite(d) ? d : 0f;
    }

    /// <summary>Hours an interior is visible (a 24-bit mask), all of the day when no time archetype set one.</summary>
    public uint ArchetypeHours(uint hash)
    {
        // Unlike the other lookups, this one does not build the index; before it exists, every
        // archetype reads as visible all day.
        if (!TypesIndexed) return 0x00FFFFFF;
        return timeOfArchetype.TryGetValue(hash, out var t) ? t : 0x00FFFFFF;
    }

    /// <summary>Longest extent of an archetype's bounding box, -1 when unknown: a prop spanning tens of metres is an exterior world piece.</summary>
    public float ArchetypeSize(uint hash)
    {
        BuildTypeIndex();
        // Non-finite sizes are treated like a missing size and return -1.
        return sizeOfArchetype.TryGetValue(hash, out var s) && float.IsFinite(s) ? s : -1f;
    }

    public YtdFile? LoadYtd(GameAsset a) => RpfFile.GetFile<YtdFile>(a.Entry);
    internal YdrFile? LoadYdr(GameAsset a) => RpfFile.GetFile<YdrFile>(a.Entry);
    internal YbnFile? LoadYbn(GameAsset a) => RpfFile.GetFile<YbnFile>(a.Entry);

    /// <summary>Every MLO archetype (the prebuilt game decors) and which props each one places, with the entity sets folded in.</summary>
    public List<(string name, string setFile, List<uint> objects)> Interiors(Action<string, float>? progress = null)
    {
        BuildTypeIndex(progress);
        var list = new List<(string name, string setFile, List<uint> objects)>();
        // Distinct, because an interior indexed under both its own hash and its definition name
        // points at the same file twice.
        foreach (var f in ytypOfMlo.Values.Distinct())
        {
            try
            {
                var yt = RpfFile.GetFile<YtypFile>(f);
                if (yt?.AllArchetypes == null) continue;
                foreach (var a in yt.AllArchetypes)
                {
                    if (a is not MloArchetype m) continue;
                    var objs = new List<uint>();
                    if (m.entities != null)
                        foreach (var e in m.entities) objs.Add(e._Data.archetypeName.Hash);
                    if (m.entitySets != null)
                        foreach (var s in m.entitySets)
                            if (s?.Entities != null)
                                foreach (var e in s.Entities) objs.Add(e._Data.archetypeName.Hash);   // the set's own props
                    // The set file name is the ytyp the interior came from, not an entity set.
                    list.Add((m.Name ?? CodeWalker.GameFiles.JenkIndex.TryGetString(m.Hash.Hash), System.IO.Path.GetFileNameWithoutExtension(f.NameLower ?? f.Name), objs));
                }
            }
            catch { }
        }
        return list;
    }

    /// <summary>An archetype's own bounding box, null when unknown.</summary>
    public (Vector3 Min, Vector3 Max)? ArchetypeBox(uint hash)
    {
        BuildTypeIndex();
        return boxOfArchetype.TryGetValue(hash, out var b) ? b : null;
    }

    /// <summary>The model's name when a .ydr or .yft carries it, otherwise the name of the model the archetype loads, then the hashed-name lookup table.</summary>
    public string? NameOf(uint hash)
    {
        if (modelByHash.TryGetValue(hash, out var a)) return a.Name;
        if (assetOfArchetype.TryGetValue(hash, out var asset) && modelByHash.TryGetValue(asset, out a)) return a.Name;
        var n = CodeWalker.GameFiles.JenkIndex.TryGetString(hash);
        return string.IsNullOrEmpty(n) ? null : n;
    }

    /// <summary>Walks every prebuilt interior's rooms and the props they place, one sample per room.</summary>
    public IEnumerable<GameRoomSample> InteriorRoomSamples(Action<string, float>? progress = null)
    {
        BuildTypeIndex(progress);
        var files = ytypOfMlo.Values.Distinct().ToList();
        int done = 0;
        foreach (var fe in files)
        {
            var res = new List<GameRoomSample>();
            try
            {
                var yt = RpfFile.GetFile<YtypFile>(fe);
                foreach (var arch in yt?.AllArchetypes ?? Array.Empty<Archetype>())
                {
                    if (arch is not MloArchetype m || m.rooms == null) continue;
                    // Falls back to the ytyp file name when no name resolves for the hash.
                    var name = NameOf(arch.Hash.Hash) ?? Path.GetFileNameWithoutExtension(fe.NameLower ?? "");
                    var ents = m.entities ?? Array.Empty<MCEntityDef>();
                    var own = new List<GameRoomSample>();
                    foreach (var r in m.rooms)
                    {
                        var sample = new GameRoomSample { Interior = name, Room = r.RoomName ?? "", Min = new(r.BBMin.X, r.BBMin.Y, r.BBMin.Z), Max = new(r.BBMax.X, r.BBMax.Y, r.BBMax.Z) };
                        own.Add(sample);
                        foreach (var i in r.AttachedObjects ?? Array.Empty<uint>())
                            if (i < ents.Length) AddEntity(sample, ents[i]);
                    }
                    foreach (var s in m.entitySets ?? Array.Empty<MCMloEntitySet>())
                        foreach (var e in s?.Entities ?? Array.Empty<MCEntityDef>())
                        {
                            var p = e._Data.position;
                            // Entity-set props go to the first room, after room 0, whose box holds
                            // their position. A prop outside every room is dropped.
                            var owner = own.Skip(1).FirstOrDefault(r => p.X >= r.Min.X && p.X <= r.Max.X && p.Y >= r.Min.Y && p.Y <= r.Max.Y && p.Z >= r.Min.Z && p.Z <= r.Max.Z);
                            if (owner != null) AddEntity(owner, e);
                        }
                    // Room 0 is skipped here but kept above, so the attached-object indices still
                    // line up with m.rooms.
                    res.AddRange(own.Skip(1));     // the room-0 catch-all holds nothing a measurement can use
                }
            }
            catch { }
            // One ytyp's rooms are yielded only after the whole file is read, so a file that fails
            // partway yields nothing.
            foreach (var r in res) yield return r;
            if (++done % 20 == 0) progress?.Invoke("Interiors " + fe.Name, (float)done / Math.Max(1, files.Count));
        }
    }

    void AddEntity(GameRoomSample s, MCEntityDef e)
    {
        var d = e._Data;
        var q = new System.Numerics.Quaternion(d.rotation.X, d.rotation.Y, d.rotation.Z, d.rotation.W);
        // A rotation with almost zero length cannot be normalized, so it becomes identity.
        // Otherwise the stored rotation is normalized and inverted; for a unit quaternion the
        // conjugate is the inverse.
        q = (q.IsIdentity || q.LengthSquared() < 1e-8f) ? System.Numerics.Quaternion.Identity : System.Numerics.Quaternion.Conjugate(System.Numerics.Quaternion.Normalize(q));
        var arch = d.archetypeName.Hash;
        if (!boxOfArchetype.TryGetValue(arch, out var b)) return;   // without the archetype's box the placement cannot be measured
        s.Entities.Add((arch, NameOf(arch), new System.Numerics.Vector3(d.position.X, d.position.Y, d.position.Z), q, b.Min, b.Max));
    }

    /// <summary>Raw file bytes straight from the archive (resources decompressed but not texture decoded), for modders who want the asset itself.</summary>
    public byte[] ModelBytes(GameAsset a) => FileBytes(a.Entry);

    /// <summary>Reads any archive file by its in-archive path, for the modders who want globals.ysc, ymt metadata or any other asset unmodeled by this app.</summary>
    public byte[]? ReadPath(string path)
    {
        try { return Rpf.GetFileData(path); }
        catch { return null; }
    }

    static byte[]? FileBytes(RpfFileEntry e)
    {
        var raw = e.File.ExtractFile(e);
        if (raw == null) return null;
        // Resource entries come out decompressed, so they are compressed again and given their
        // resource header to form a file the game's tools can open.
        return e is RpfResourceFileEntry r ? ResourceBuilder.AddResourceHeader(r, ResourceBuilder.Compress(raw)) : raw;
    }

    /// <summary>Parsed ytd for one archive entry, built once and shared by the texture chains and the in memory import path.</summary>
    YtdFile? ParsedYtd(RpfFileEntry e)
    {
        // ExecutionAndPublication means one entry is parsed once, even when several threads ask
        // for it at the same time.
        var lazy = ytdParsed.GetOrAdd(e, ee => new Lazy<YtdFile>(() =>
        {
            // An entry joins the eviction queue only when it is first parsed, not when its Lazy is
            // created.
            ytdOrder.Enqueue(ee);
            var raw = ee.File.ExtractFile(ee);
            // A missing file is cached as a null result, so it is not read again while it stays
            // cached.
            if (raw == null) return null!;
            var y = new YtdFile();
            if (ee is RpfResourceFileEntry r) y.Load(raw, r); else y.Load(raw);
            return y;
        }, LazyThreadSafetyMode.ExecutionAndPublication));
        // At most 40 parsed dictionaries are kept, the oldest dropped first.
        while (ytdParsed.Count > 40 && ytdOrder.TryDequeue(out var f)) ytdParsed.TryRemove(f, out _);
        try { return lazy.Value; }
        catch { return null; }
    }

    /// <summary>The model's raw resource and the texture chain its archetype asks for, parsed: everything an editor needs to import in memory.</summary>
    public (byte[] raw, RpfResourceFileEntry entry, List<YtdFile> chain) ReadModel(GameAsset a, uint archetypeHash)
    {
        var entry = a.Entry as RpfResourceFileEntry;
        // A non-resource entry returns all nulls; ImportInMemory treats a null raw as "cannot
        // import".
        if (entry == null) return (null!, null!, null!);
        var raw = entry.File.ExtractFile(entry);
        BuildTypeIndex();
        var chain = new List<YtdFile>();
        foreach (var t in TextureChainOf(a, archetypeHash)) chain.Add(ParsedYtd(t.Entry)!);
        return (raw, entry, chain);
    }

    public WelreTo.Core.IO.ImportResult? ImportInMemory(GameAsset a, uint archetypeHash, string folder, WelreTo.Core.IO.ImportOptions opt)
    {
        var t0 = Stopwatch.GetTimestamp();
        var (raw, entry, chain) = ReadModel(a, archetypeHash);
        // Total stopwatch ticks spent reading across all threads, added atomically; divide by
        // Stopwatch.Frequency for seconds.
        Interlocked.Add(ref ReadModelTicks, Stopwatch.GetTimestamp() - t0);
        if (raw == null) return null;
        return WelreTo.Core.Gta.Import.GtaImporter.ImportResource(a.Name, a.Ext, raw, entry, chain, folder, opt);
    }

    /// <summary>Extracts one model and its assets into a folder.</summary>
    public string Extract(GameAsset a, string folder) => Extract(a, folder, a.Hash);

    /// <summary>Extracts one placement's model, with the texture chain its archetype asks for as name.ytd and name.parentN.ytd.</summary>
    public string Extract(GameAsset a, string folder, uint archetypeHash)
    {
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, a.Name + a.Ext);
        File.WriteAllBytes(dest, FileBytes(a.Entry) ?? throw new InvalidDataException("Could not read " + a.Name + a.Ext + " from the archive."));
        BuildTypeIndex();
        // Deletion failures are ignored so that a locked old file does not stop the extraction.
        foreach (var stale in Directory.GetFiles(folder, a.Name + ".parent*.ytd")) try { File.Delete(stale); } catch { }   // a folder reused for another model would otherwise keep parents from the last one
        int i = 0;
        foreach (var t in TextureChainOf(a, archetypeHash))
        {
            var b = FileBytes(t.Entry);
            if (b != null)
            {
                // The first dictionary is name.ytd and its parents name.parent1.ytd,
                // name.parent2.ytd, and so on. Unreadable ones are skipped without leaving a gap
                // in the numbering.
                File.WriteAllBytes(Path.Combine(folder, i == 0 ? a.Name + ".ytd" : $"{a.Name}.parent{i}.ytd"), b);
                i++;
            }
        }
        return dest;
    }

    /// <summary>All prebuilt interiors as (joaat, name when known, ytyp name).</summary>
    public List<(uint hash, string? name, string ytyp)> InteriorEntries()
    {
        BuildTypeIndex();
        // Built-in names resolve hashes that the global string table may not know.
        var known = KnownInteriors.ToDictionary(n => JenkHash.GenHash(n), n => n);
        // Both the own hash and the definition name are keys, so one interior can appear in two
        // entries.
        return ytypOfMlo
            .Select(kv =>
            {
                var n = known.TryGetValue(kv.Key, out var k) ? k : JenkIndex.TryGetString(kv.Key);
                return (kv.Key, name: string.IsNullOrEmpty(n) ? null : n,
                        ytyp: Path.GetFileNameWithoutExtension(kv.Value.NameLower ?? kv.Value.Name));
            })
            .ToList();
    }

    /// <summary>All prebuilt interior names in the archives (a built-in list merged with whatever the hash table resolves), sorted for a combo box, named ones first, unresolved ones as ytyp · joaat.</summary>
    public List<string> InteriorNames() => InteriorEntries()
        .Select(e => e.name ?? $"{e.ytyp} · 0x{e.hash:X8}")
        .Distinct()
        .OrderBy(n => n.StartsWith("v_") || n.Contains('_') && !n.Contains(" · ") ? 0 : 1)
        .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Reads one prebuilt interior as a Vanilla Interior: its shell rooms with bounds, and every prop CodeWalker found in the MLO's entities and entity sets, with position, rotation and authored bounding box.</summary>
    public VanillaInterior? ReadInterior(string name)
    {
        BuildTypeIndex();
        var m2 = System.Text.RegularExpressions.Regex.Match(name ?? "", "0x([0-9A-Fa-f]{8})");
        // A "0x" followed by eight hex digits, as in the unresolved names from InteriorNames, is
        // read directly as the hash; any other text is lowercased and hashed.
        uint h = m2.Success ? Convert.ToUInt32(m2.Groups[1].Value, 16) : JenkHash.GenHash((name ?? "").ToLowerInvariant());
        if (!ytypOfMlo.TryGetValue(h, out var ytypFile)) return null;
        var yt = RpfFile.GetFile<YtypFile>(ytypFile);
        if (yt?.AllArchetypes == null) return null;
        var arch = yt.AllArchetypes.OfType<MloArchetype>().FirstOrDefault(a => a.Hash.Hash == h || a._BaseArchetypeDef.name.Hash == h);
        if (arch == null) return null;

        var res = new VanillaInterior { Name = name, Ytyp = Path.GetFileNameWithoutExtension(ytypFile.NameLower ?? ytypFile.Name) };
        var ents = arch.entities ?? Array.Empty<MCEntityDef>();
        // roomOf stays null for entities that no room attaches; those get a room from their
        // position.
        var roomOf = new string[ents.Length];
        foreach (var r in arch.rooms ?? Array.Empty<MCMloRoomDef>())
        {
            var rname = r.RoomName ?? "";
            res.Rooms.Add((rname, new Vector3(r.BBMin.X, r.BBMin.Y, r.BBMin.Z), new Vector3(r.BBMax.X, r.BBMax.Y, r.BBMax.Z)));
            foreach (var i in r.AttachedObjects ?? Array.Empty<uint>()) if (i < roomOf.Length) roomOf[i] = rname;
        }
        string RoomAt(Vector3 p)
        {
            foreach (var r in res.Rooms.Skip(1))
                if (p.X >= r.Min.X && p.X <= r.Max.X && p.Y >= r.Min.Y && p.Y <= r.Max.Y && p.Z >= r.Min.Z && p.Z <= r.Max.Z) return r.Name;
            // A point inside no room belongs to room 0, or to "" when the interior has no rooms.
            return res.Rooms.Count > 0 ? res.Rooms[0].Name : "";
        }
        void AddEntity(MCEntityDef e, string room, string set)
        {
            var d = e._Data;
            uint a = d.archetypeName.Hash;
            var q = new Quaternion(d.rotation.X, d.rotation.Y, d.rotation.Z, d.rotation.W);
            q = (q.IsIdentity || q.LengthSquared() < 1e-8f) ? Quaternion.Identity : Quaternion.Conjugate(Quaternion.Normalize(q));
            var pos = new Vector3(d.position.X, d.position.Y, d.position.Z);
            // Archetypes absent from the installed ytyp files fall back to a 0.5 m box about the origin.
            var bx = boxOfArchetype.TryGetValue(a, out var bb) ? bb : (new Vector3(-0.25f), new Vector3(0.25f));
            // A null room means the room is found from the position; entity-set props always take
            // this path.
            res.Entities.Add(new VanillaEntity(a, NameOf(a) ?? $"0x{a:X8}", pos, q, bx.Item1, bx.Item2, room ?? RoomAt(pos), set));
        }
        // Room bounds are rebuilt from these props before the entity sets are added, so set props
        // never widen a room.
        for (int j = 0; j < ents.Length; j++) AddEntity(ents[j], roomOf[j], "");
        for (int i = 1; i < res.Rooms.Count; i++)     // a room that holds props takes its bounds from them; the others keep the bounds the ytyp gives
        {
            var roomName = res.Rooms[i].Name;
            var e = res.Entities.Where(x => x.Room == roomName).ToList();
            if (e.Count == 0) continue;
            // Oriented corners, not just local extents: a rotated prop reaches outside its local half size.
            var pts = e.SelectMany(x => Enumerable.Range(0, 8).Select(k => x.Position + Vector3.Transform(new Vector3(
                (k & 1) == 0 ? x.BoxMin.X : x.BoxMax.X, (k & 2) == 0 ? x.BoxMin.Y : x.BoxMax.Y, (k & 4) == 0 ? x.BoxMin.Z : x.BoxMax.Z), x.Rotation))).ToList();
            // The room becomes the world-aligned box around every rotated corner. For example, a 1
            // × 1 box turned 45° about Z spans about 1.41 on X and on Y.
            res.Rooms[i] = (roomName, pts.Aggregate(Vector3.Min), pts.Aggregate(Vector3.Max));
        }
        foreach (var s in arch.entitySets ?? Array.Empty<MCMloEntitySet>())
        {
            var set = s.Name ?? s.Data.name.ToString();
            foreach (var e in s.Entities ?? Array.Empty<MCEntityDef>()) AddEntity(e, null!, set);
        }
        return res;
    }

    readonly ConcurrentDictionary<uint, bool?> collisionOf = new();

    /// <summary>Whether an archetype carries collision of its own: a physics dictionary, a fragment, or a bound on its drawable. Null when unknown.</summary>
    public bool? HasOwnCollision(uint archetypeHash)
    {
        // Results are cached, including null, so an archetype that cannot be read is not parsed
        // again.
        if (collisionOf.TryGetValue(archetypeHash, out var hit)) return hit;
        BuildTypeIndex();
        bool? r = null;
        try
        {
            // A physics dictionary named in the type metadata means collision.
            if (physOfArchetype.ContainsKey(archetypeHash)) r = true;
            else if (FindModel(archetypeHash) is { } m)
            {
                // A fragment is treated as always having collision, without being parsed.
                if (m.Ext == ".yft") r = true;
                else if (m.Ext == ".ydr") r = RpfFile.GetFile<YdrFile>(m.Entry)?.Drawable?.Bound != null;
            }
            else if (yddOfArchetype.TryGetValue(archetypeHash, out var ydd) && yddByHash.TryGetValue(ydd, out var a))
            {
                var drawables = RpfFile.GetFile<YddFile>(a.Entry);
                var key = AssetOf(archetypeHash);
                // The dictionary is searched first by the asset the archetype loads, then by the
                // archetype hash itself. No match gives null, not false.
                var d = drawables?.Dict != null && (drawables.Dict.TryGetValue(key, out var hit2) || drawables.Dict.TryGetValue(archetypeHash, out hit2)) ? hit2 : null;
                r = d == null ? null : d.Bound != null;
            }
        }
        catch { r = null; }
        collisionOf[archetypeHash] = r;
        return r;
    }
}
