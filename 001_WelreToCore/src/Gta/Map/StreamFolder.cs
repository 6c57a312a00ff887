using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Game;
using System.Collections.Concurrent;

namespace WelreTo.Core.Gta.Map;

/// <summary>A foreign asset folder (e.g. FiveM <c>resources/[map]/stream</c>):
/// loose files read next to the game's own archives.</summary>
public sealed class StreamFolder
{
    /// <summary>
    /// Root folder this instance was read from; Contains tests other paths against it.
    /// </summary>
    public string Folder = default!;
    public readonly List<string> Ymaps = [];
    public readonly Dictionary<uint, string> Models = [];       // yft path by hash
    public readonly Dictionary<uint, string> Dictionaries = []; // ydd path by hash
    /// <summary>A map mod's redirect/addon data: the game's idea of
    /// "model X lives in drawable dictionary Y".</summary>
    public readonly Dictionary<uint, uint> DictionaryOf = []; // archetype → drawable dict
    public readonly Dictionary<uint, string> Ytds = [];        // texture dictionary hash → ytd path
    public readonly Dictionary<uint, uint> TextureDictOf = []; // archetype/model hash → its texture dict hash
    private readonly ConcurrentDictionary<string, Lazy<YtdFile>> parsedYtd = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A failed load is cached as null, so a broken ytd is tried once and then skipped on every
    /// later call.
    /// </summary>
    public YtdFile? ParsedYtd(string file)
    {
        // Shared per-file cache: each ytd is parsed once.
        return parsedYtd.GetOrAdd(file, f => new(() => { try { var yt = new YtdFile(); yt.Load(File.ReadAllBytes(f)); return yt; } catch { return null!; } })).Value;
    }
    public readonly Dictionary<uint, string> Interiors = []; // archetype → ytyp path
    public readonly Dictionary<uint, string> Names = [];    // hash → model name (ymap ref resolution)
    public readonly List<string> Ytyps = [];
    public readonly List<string> Errors = [];

    /// <summary>Textures for a model, in lookup order: the ytd its archetype links,
    /// its own ytd, then every ytd in the folder, then the game's own texture
    /// chains. Each ytd is parsed once and the first to carry a hash wins.</summary>
    public IList<object> TexturesFor(GameFiles? g, uint hash)
    {
        List<object> res = []; var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // done holds paths already added, so a ytd reached by several keys appears only once in
        // the result.
        void Local(uint k) { if (Ytds.TryGetValue(k, out var f) && done.Add(f)) { var yt = ParsedYtd(f); if (yt != null) res.Add(yt); } }
        // The archetype's own texture dict comes first, so its copy of a texture
        // wins over a same-named one from another dict.
        if (TextureDictOf.TryGetValue(hash, out var lib))
        {
            Local(lib);
            // The game chain is used only when the folder has no ytd under that dict hash, so a
            // loose dict fully replaces the game's.
            if (g != null && !Ytds.ContainsKey(lib))
                try { res.AddRange(g.ParsedTextureChain(lib)); } catch { }
        }
        Local(hash);
        // Sorted by path so the order of the fallback ytds, and so which duplicate texture wins,
        // does not depend on dictionary order.
        foreach (var f in Ytds.Values.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) if (done.Add(f) && ParsedYtd(f) is { } yt) res.Add(yt);
        // Plain game dependency chains.
        if (g != null && !TextureDictOf.ContainsKey(hash))
        {
            try
            {
                res.AddRange(g.ParsedTextureChain(hash));
                if (g.FindModel(hash) is { } asset)
                    foreach (var liveMap in g.TextureChainOf(asset, hash))
                        res.AddRange(g.ParsedTextureChain(liveMap.Hash));
            }
            catch { }
        }
        return res;
    }

    public static StreamFolder Read(string folder)
    {
        var f = new StreamFolder { Folder = folder };
        foreach (var file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            // Every file is keyed by the hash of its lowercased base name, so two files with the
            // same name in different subfolders overwrite each other: the last one enumerated
            // wins.
            var h = MapDocument.Hash(name);
            switch (ext)
            {
                case ".ymap":
                    f.Ymaps.Add(file);
                    break;
                case ".ydr":
                case ".yft":
                    // _hi .yft variants are skipped.
                    if ((ext == ".yft" && name.EndsWith("_hi"))) break;
                    // A .ydr and a .yft with the same name share one key; whichever is enumerated
                    // last is kept.
                    f.Models[h] = file; f.Names[h] = name;
                    break;
                case ".ydd": f.Dictionaries[h] = file; break;
                case ".ytyp": f.Ytyps.Add(file); break;
                case ".ytd": f.Ytds[h] = file; break;
            }
        }
        // Ytyps are read after the file walk so Models is complete when deciding whether an
        // archetype needs a drawable dict redirect.
        foreach (var t in f.Ytyps) try
        {
            var ytyp = new YtypFile();
            // A loose file has no RPF entry.
            ytyp.RpfFileEntry = new RpfResourceFileEntry { Name = Path.GetFileName(t) };
            ytyp.Load(File.ReadAllBytes(t));
            foreach (var a in ytyp.AllArchetypes ?? [])
            {
                if (a is null) continue;
                var h = a.Hash.Hash;
                // TryAdd keeps the file name from the walk over an archetype name; names still in
                // 0x form are unresolved and not stored.
                if (!string.IsNullOrEmpty(a.Name) && !a.Name.StartsWith("0x")) f.Names.TryAdd(h, a.Name.ToLowerInvariant());
                if (a.TextureDict.Hash != 0) f.TextureDictOf[h] = a.TextureDict.Hash;
                if (a is MloArchetype) f.Interiors[h] = t;
                else if (a.DrawableDict.Hash != 0 && !f.Models.ContainsKey(h)) f.DictionaryOf[h] = a.DrawableDict.Hash;
            }
        }
        catch (Exception ex) { f.Errors.Add(Path.GetFileName(t) + ": " + ex.Message); }
        f.Ymaps.Sort(StringComparer.OrdinalIgnoreCase);
        return f;
    }

    public string? ModelFile(uint hash) =>
        Models.TryGetValue(hash, out var p) ? p
        : DictionaryOf.TryGetValue(hash, out var d) && Dictionaries.TryGetValue(d, out var dp) ? dp : null;

    /// <summary>
    /// The trailing separator stops a sibling such as "stream2" from matching the folder "stream".
    /// </summary>
    public bool Contains(string? path) => path != null && Path.GetFullPath(path).StartsWith(
        Path.GetFullPath(Folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
