/*
 * Turns GTA V model files (.ydr, .ydd, .yft, .ybn and their .xml forms) into editable scene meshes
 * and materials: Import reads a path from disk, and ImportResource takes bytes already in memory.
 * Both fill a per-call Ctx with known, own and parent texture dictionaries, then hand the loaded
 * file to DoYdr, DoYdd, DoYft or AddBounds, and end in Finish. Each drawable adds at most one
 * PolyMesh built from its high LOD; MaterialFor resolves each geometry's shader to a preset by
 * Jenkins hash, and TextureRef converts a pending texture to .dds the first time a sampler needs
 * it. Bounds are flattened by Collect and split by AddBounds into one collision mesh per material
 * and room. EnsurePresets must run before MaterialFor, which dereferences the shared static preset
 * table.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using System.Xml;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using SharpDX;
using Half2 = SharpDX.Half2;
using Half4 = SharpDX.Half4;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;
using CVector3 = System.Numerics.Vector3;
using Texture = CodeWalker.GameFiles.Texture;
using MetaXml = WelreTo.Core.Gta.Export.MetaXml;

namespace WelreTo.Core.Gta.Import;

/// <summary>GTA V streaming assets into the WelreTo scene: the imported geometry is editable
/// polygons, and every model material references the game's shader preset with its
/// sampler/float parameters already in place.</summary>
public static class GtaImporter
{
    /// <summary>
    /// CanImport also accepts each of these with ".xml" appended, while ImportResource's switch
    /// handles only the first three and throws for ".ybn".
    /// </summary>
    public static readonly string[] Extensions = [".ydr", ".ydd", ".yft", ".ybn"];

    /// <summary>Per-stage ticks for <see cref="ImportResource"/>: acquire (load),
    /// build (DoYdr etc.), dds (texture write), finish.</summary>
    public static readonly long[] Prof = new long[4];

    /// <summary>
    /// State for one import call, created fresh by Import or ImportResource and passed to every
    /// helper; only PresetByHash is shared between calls.
    /// </summary>
    private sealed class Ctx
    {
        /// <summary>
        /// The result being filled; MaterialFor appends materials so that each material's Id equals
        /// its index in Res.Materials, which AddDrawable relies on when it indexes
        /// Materials[matIdx].
        /// </summary>
        public ImportResult Res = null!;
        public string Name = null!;
        public string Dir = null!;
        /// <summary>
        /// Folder the .dds files go to; defaults to "&lt;name&gt;_textures" beside the model when
        /// the options give no folder.
        /// </summary>
        public string TexDir = null!;
        /// <summary>
        /// When set, a .dds already on disk at the target path is reused instead of being converted
        /// again.
        /// </summary>
        public bool SkipExisting;
        /// <summary>
        /// Set only by ImportResource from OnlyUsedTextures; it makes SaveTextures defer every
        /// texture to Pending and makes TextureRef queue the conversion through PendingFiles
        /// instead of writing at once.
        /// </summary>
        public bool Lazy;
        /// <summary>Texture name → written file.</summary>
        public readonly Dictionary<string, string> TextureFiles = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>"drawable/shader index" → material id.</summary>
        public readonly Dictionary<string, int> MaterialKey = new();
        /// <summary>Textures still inside their .ytd, keyed by name. Written only when a
        /// shader asks for them.</summary>
        public readonly Dictionary<string, CodeWalker.GameFiles.Texture> Pending =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Jenkins hash → preset name, in a static so the model pass reads it without
        /// re-enumerating every preset per .ydr.</summary>
        public static Dictionary<uint, string>? PresetByHash;
        /// <summary>
        /// Defaults to true, but both entry points overwrite it from ImportOptions.WeldVertices.
        /// </summary>
        public bool Weld = true;
    }

    /// <summary>
    /// Decides by name only: "Car.YFT.xml" lowercases to "car.yft.xml", which ends with ".yft.xml",
    /// so it is accepted without the file being opened.
    /// </summary>
    public static bool CanImport(string path)
    {
        var p = path.ToLowerInvariant();
        return Extensions.Any(e => p.EndsWith(e) || p.EndsWith(e + ".xml"));
    }

    public static ImportResult Import(string path, ImportOptions? opt = null)
    {
        // A null options object means default settings.
        opt ??= new();
        var c = new Ctx
        {
            Res = new(),
            Dir = Path.GetDirectoryName(Path.GetFullPath(path))!,
            SkipExisting = opt.SkipExistingTextures,
            Weld = opt.WeldVertices,
        };
        // For "Prop.ydr.xml", p is "prop.ydr.xml", xml is true, inner is "prop.ydr", t is ".ydr",
        // and stripping the extension twice from the original path gives the name "Prop" with its
        // casing kept.
        var p = path.ToLowerInvariant();
        var xml = p.EndsWith(".xml");
        var inner = xml ? p[..^4] : p;
        var t = Path.GetExtension(inner);
        c.Name = ModelImporter.SafeName(Path.GetFileNameWithoutExtension(xml ? Path.GetFileNameWithoutExtension(path) : path), "model");
        c.TexDir = opt.TextureFolder ?? Path.Combine(c.Dir, c.Name + "_textures");
        // The preset table must exist before any drawable reaches MaterialFor.
        EnsurePresets();

        // Textures the caller already has.
        if (opt.KnownTextures != null)
            foreach (var kv in opt.KnownTextures) c.TextureFiles[kv.Key] = kv.Value;

        // The .ytd of the same name beside the model. SaveTextures keeps the first of each.
        var ytdp = Path.Combine(c.Dir, c.Name + ".ytd");
        // The sibling .ytd is read only when the caller passed no KnownTextures; since Import
        // never sets Lazy, SaveTextures writes its textures right away.
        if (opt.KnownTextures == null && File.Exists(ytdp))
        {
            // A broken .ytd becomes a warning, and the model still imports with those textures
            // unresolved.
            try { var yt = new YtdFile(); yt.Load(File.ReadAllBytes(ytdp)); SaveTextures(c, yt.TextureDict); }
            catch (Exception e) { c.Res.Warnings.Add($"{c.Name}.ytd: {e.Message}"); }
        }

        // Parent dictionaries (name.parent.ytd, name.parent1.ytd …): their textures are only
        // written when a shader asks for them.
        if (opt.KnownTextures == null)
            foreach (var f in Directory.GetFiles(c.Dir, c.Name + ".parent*.ytd")
                         .OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal))
            {
                // Files are visited shortest path first, then ordinal, so "name.parent.ytd" comes
                // before "name.parent1.ytd" and "parent2" before "parent10"; because of TryAdd,
                // the first dictionary holding a texture name wins.
                try
                {
                    var yt = new YtdFile();
                    yt.Load(File.ReadAllBytes(f));
                    // Only names not already mapped to a file are queued; an unreadable parent
                    // dictionary adds a warning and the loop goes on to the next.
                    foreach (var tex in yt.TextureDict?.Textures?.data_items ?? Array.Empty<Texture>())
                        if (tex?.Name != null && !c.TextureFiles.ContainsKey(tex.Name))
                            c.Pending.TryAdd(tex.Name, tex);
                }
                catch (Exception e) { c.Res.Warnings.Add($"{Path.GetFileName(f)}: {e.Message}"); }
            }

        // The caller's textures, already loaded: they fill in whatever is not known yet.
        if (opt.ExtraDictionaries != null)
            foreach (var d in opt.ExtraDictionaries)
                if (d is YtdFile yd)
                    foreach (var tex in yd.TextureDict?.Textures?.data_items ?? Array.Empty<Texture>())
                        if (tex?.Name != null && !c.TextureFiles.ContainsKey(tex.Name))
                            c.Pending.TryAdd(tex.Name, tex);

        // Dispatch uses the inner extension, so an .xml twin is parsed through the matching Xml*
        // reader with the model's folder passed along, while a binary file is read whole by
        // LoadRes.
        switch (t)
        {
            case ".ydr": DoYdr(c, xml ? XmlYdr.GetYdr(LoadXml(path), c.Dir) : LoadRes<YdrFile>(path, (y, d) => y.Load(d))); break;
            case ".ydd": DoYdd(c, xml ? XmlYdd.GetYdd(LoadXml(path), c.Dir) : LoadRes<YddFile>(path, (y, d) => y.Load(d))); break;
            case ".yft": DoYft(c, xml ? XmlYft.GetYft(LoadXml(path), c.Dir) : LoadRes<YftFile>(path, (y, d) => y.Load(d))); break;
            case ".ybn":
                var bn = xml ? XmlYbn.GetYbn(LoadXml(path)) : LoadRes<YbnFile>(path, (y, d) => y.Load(d));
                // A .ybn without bounds is an error; otherwise its whole bound tree becomes
                // collision under the model's name at identity.
                if (bn?.Bounds == null) throw new InvalidDataException("No bounds in this file.");
                AddBounds(c, bn.Bounds, c.Name, Matrix4x4.Identity);
                break;
            // Any other extension, for example ".obj", throws here, after the texture dictionaries
            // have already been read.
            default: throw new NotSupportedException($"{t} is not a GTA model file.");
        }
        return Finish(c);
    }

    /// <summary>
    /// Shared tail of both entry points: adjusts materials, drops faceless meshes and makes sure at
    /// least one material exists.
    /// </summary>
    private static ImportResult Finish(Ctx c)
    {
        // When the model carries tree shaders, its cpv_only geometry only casts shadows.
        if (c.Res.Materials.Any(m => m.Shader != null &&
                m.Shader.StartsWith("trees", StringComparison.OrdinalIgnoreCase)))
            foreach (var m in c.Res.Materials)
                if (string.Equals(m.Shader, "cpv_only", StringComparison.OrdinalIgnoreCase))
                    m.ShadowOnly = true;

        // Every mesh is cleaned first, so a mesh whose faces were all removed by CleanFaces ends
        // with zero faces and is dropped on the next line.
        foreach (var m in c.Res.Meshes) { m.Mesh.CleanFaces(); m.Mesh.RemoveUnusedVertices(); }
        c.Res.Meshes.RemoveAll(m => m.Mesh.Faces.Count == 0);
        // A model with no geometry still returns one grey material, with id 0.
        if (c.Res.Materials.Count == 0)
            c.Res.Materials.Add(GtaMaterial.CreateDefault(0, "imported", new(0.75f, 0.75f, 0.75f)));
        c.Res.KeepFileOrigin = true;
        return c.Res;
    }

    /// <summary>
    /// The drawable's embedded bound, when present, becomes collision named "&lt;name&gt;_col" next
    /// to the visual mesh.
    /// </summary>
    private static void DoYdr(Ctx c, YdrFile f)
    {
        if (f?.Drawable == null) throw new InvalidDataException("No drawable in this file.");
        AddDrawable(c, f.Drawable, c.Name, null);
        if (f.Drawable.Bound != null) AddBounds(c, f.Drawable.Bound, c.Name + "_col", Matrix4x4.Identity);
    }

    /// <summary>
    /// A .ydd produces one visual mesh per drawable, each tagged with the dictionary hash it was
    /// stored under.
    /// </summary>
    private static void DoYdd(Ctx c, YddFile f)
    {
        // A null file or a null Drawables array both count as an empty dictionary and throw.
        var list = f?.Drawables ?? [];
        if (list.Length == 0) throw new InvalidDataException("No drawable in this dictionary.");
        var names = new Dictionary<Drawable, uint>();
        // Dict maps hash to drawable; this builds the reverse lookup, and TryAdd keeps the first
        // hash if one drawable appears under two keys.
        if (f!.Dict != null) foreach (var kv in f.Dict) if (kv.Value != null) names.TryAdd(kv.Value, kv.Key);
        foreach (var d in list)
        {
            // Each drawable is named after itself, falling back to the file name when it has none.
            var name = ModelImporter.SafeName(d.Name, c.Name);
            // The mesh count before this drawable marks where its meshes start, so the loop below
            // tags only the meshes it added, collision meshes included; a drawable missing from
            // Dict gets hash 0.
            var before = c.Res.Meshes.Count;
            AddDrawable(c, d, name, null);
            if (d.Bound != null) AddBounds(c, d.Bound, name + "_col", Matrix4x4.Identity);
            // Which entry each produced mesh belongs to, so the exported .ydd knows where
            // each mesh goes.
            var hash = names.TryGetValue(d, out var h) ? h : 0;
            for (int i = before; i < c.Res.Meshes.Count; i++) c.Res.Meshes[i].DrawableHash = hash;
        }
    }

    /// <summary>
    /// Only the fragment's main drawable is imported, with its skeleton used to place unskinned
    /// models on bones; collision comes from PhysicsLOD1 alone.
    /// </summary>
    private static void DoYft(Ctx c, YftFile f)
    {
        var frag = f?.Fragment ?? throw new InvalidDataException("No fragment in this file.");
        if (frag.Drawable != null) AddDrawable(c, frag.Drawable, c.Name, frag.Drawable.Skeleton);
        var col = frag.PhysicsLODGroup?.PhysicsLOD1;
        if (col?.Bound != null) AddBounds(c, col.Bound, c.Name + "_col", Matrix4x4.Identity);
        // Glass windows and cloth are reported as warnings only, with no geometry added for them.
        if ((frag.GlassWindows?.data_items?.Length ?? 0) > 0)
            c.Res.Warnings.Add($"{frag.GlassWindows!.data_items.Length} breakable glass window(s) are not imported.");
        if ((frag.Cloths?.data_items?.Length ?? 0) > 0) c.Res.Warnings.Add("Cloth is not imported.");
    }

    #region Drawables

    /// <summary>Current Stopwatch timestamp.</summary>
    private static long Now => Stopwatch.GetTimestamp();

    /// <summary>Import a GTA asset from bytes already in memory, without writing the resource
    /// to disk and reading it back. The first dictionary in <paramref name="textures"/> is the
    /// model's own; textures of the others are written only when a shader asks for them.</summary>
    public static ImportResult ImportResource(string name, string ext, byte[] raw,
        RpfResourceFileEntry entry, IList<YtdFile> textures, string folder,
        ImportOptions? opt = null)
    {
        opt ??= new();
        // Unlike Import, nothing is looked up beside the model: all dictionaries come from the
        // textures list, and Lazy comes from OnlyUsedTextures.
        var c = new Ctx { Res = new(), Dir = folder, SkipExisting = opt.SkipExistingTextures,
            Weld = opt.WeldVertices, Lazy = opt.OnlyUsedTextures };
        c.Name = ModelImporter.SafeName(name, "model");
        c.TexDir = opt.TextureFolder ?? Path.Combine(folder, c.Name + "_textures");
        EnsurePresets();
        if (opt.KnownTextures != null)
            foreach (var kv in opt.KnownTextures) c.TextureFiles[kv.Key] = kv.Value;
        // Entry 0 goes through SaveTextures (written unless Lazy); later entries only add unknown
        // names to Pending; a null entry or dictionary is skipped, and a failing dictionary warns
        // and the loop moves on.
        if (textures != null)
            for (int i = 0; i < textures.Count; i++)
            {
                var td = textures[i]?.TextureDict;
                if (td == null) continue;
                try
                {
                    if (i == 0) SaveTextures(c, td);           // the model's own
                    else
                        // Further dictionaries: only the textures a shader asks for are written.
                        foreach (var tex in td.Textures?.data_items ?? Array.Empty<Texture>())
                            if (tex?.Name != null && !c.TextureFiles.ContainsKey(tex.Name))
                                c.Pending.TryAdd(tex.Name, tex);
                }
                catch (Exception e) { c.Res.Warnings.Add($"textures: {e.Message}"); }
            }

        // For each type, the span from t0 to t1 (load) is added to Prof[0] and the span after t1
        // (build) to Prof[1]; build time includes any .dds writes by TextureRef, which are also
        // counted in Prof[2]; if loading or building throws, nothing is added.
        switch (ext.ToLowerInvariant())
        {
            case ".ydr": { var t0 = Now; var f = new YdrFile(); f.Load(raw, entry); var t1 = Now; DoYdr(c, f); Interlocked.Add(ref Prof[0], t1 - t0); Interlocked.Add(ref Prof[1], Now - t1); break; }
            case ".ydd": { var t0 = Now; var f = new YddFile(); f.Load(raw, entry); var t1 = Now; DoYdd(c, f); Interlocked.Add(ref Prof[0], t1 - t0); Interlocked.Add(ref Prof[1], Now - t1); break; }
            case ".yft": { var t0 = Now; var f = new YftFile(); f.Load(raw, entry); var t1 = Now; DoYft(c, f); Interlocked.Add(ref Prof[0], t1 - t0); Interlocked.Add(ref Prof[1], Now - t1); break; }
            // ".ybn" is not handled on this path and lands here.
            default: throw new NotSupportedException($"{ext} is not a GTA model file.");
        }
        var tt = Now;
        // Finish time goes to Prof[3] alone.
        var r = Finish(c);
        Interlocked.Add(ref Prof[3], Now - tt);   // finish
        return r;
    }

    private static XmlDocument LoadXml(string path) { var d = new XmlDocument(); d.Load(path); return d; }
    /// <summary>
    /// Generic loader: reads the whole file into memory and hands the bytes to the type's Load
    /// delegate.
    /// </summary>
    private static T LoadRes<T>(string path, Action<T, byte[]> load) where T : new()
    {
        var r = new T(); load(r, File.ReadAllBytes(path)); return r;
    }


    /// <summary>Jenkins hash of a preset's file name → preset name, so each material is
    /// matched by one 32-bit integer.</summary>
    private static void EnsurePresets()
    {
        // The table is built once per process and then reused by every import.
        if (Ctx.PresetByHash != null) return;
        // Each preset is registered under two hashes, "<name>.sps" and the bare name, because
        // MaterialFor first tries the shader's FileName hash and then its Name hash.
        var dict = new Dictionary<uint, string>();
        // Catalog first, hard-coded later — the first copy of a hash wins.
        foreach (var name in ShaderDb.AllPresets())
        { dict.TryAdd(MetaXml.Jenkins(name + ".sps"), name); dict.TryAdd(MetaXml.Jenkins(name), name); }
        // Hard-coded presets come after the catalog, so with TryAdd a catalog entry keeps any hash
        // both share.
        foreach (var p in GtaShaders.All)
        { dict.TryAdd(MetaXml.Jenkins(p.Name + ".sps"), p.Name); dict.TryAdd(MetaXml.Jenkins(p.Name), p.Name); }
        Ctx.PresetByHash = dict;
    }
    #endregion

    #region Textures

    /// <summary>
    /// Writes a dictionary's textures to TexDir as .dds, or, when Lazy, only parks them in Pending
    /// for TextureRef.
    /// </summary>
    private static void SaveTextures(Ctx c, TextureDictionary? td)
    {
        // A missing dictionary or texture array is a no-op.
        var d = td?.Textures?.data_items; if (d == null) return;
        if (c.Lazy)
        {
            // Only the textures a shader asks for are written; the rest wait in Pending.
            foreach (var t in d)
                if (t?.Name != null && !c.TextureFiles.ContainsKey(t.Name)) c.Pending.TryAdd(t.Name, t);
            return;
        }
        // With SkipExisting, files written by an earlier import are reused.
        foreach (var t in d)
        {
            // A name already mapped, from KnownTextures or an earlier dictionary, is skipped, so
            // the first source of a texture name wins.
            if (t?.Name == null || c.TextureFiles.ContainsKey(t.Name)) continue;
            try
            {
                var path = Path.Combine(c.TexDir, ModelImporter.SafeName(t.Name, "texture") + ".dds");
                // A reused file is mapped but not added to TexturesWritten, which lists only files
                // written by this call.
                if (c.SkipExisting && File.Exists(path)) { c.TextureFiles[t.Name] = path; continue; }
                // Conversion runs before the folder is created and the file is written; if it
                // throws, the catch records a warning for that texture and the rest still go out.
                var dds = DDSIO.GetDDSFile(t);
                Directory.CreateDirectory(c.TexDir);
                File.WriteAllBytes(path, dds);
                c.TextureFiles[t.Name] = path;
                c.Res.TexturesWritten.Add(path);
            }
            catch (Exception e) { c.Res.Warnings.Add($"Texture {t.Name}: {e.Message}"); }
        }
    }


    /// <summary>
    /// Turns a sampler parameter into the texture string a material stores: a mapped .dds path, a
    /// newly written or queued path for a pending texture, the bare texture name when no dictionary
    /// has it, or null when the parameter holds no named texture.
    /// </summary>
    private static string? TextureRef(Ctx c, object? data)
    {
        if (data is not TextureBase tb || string.IsNullOrEmpty(tb.Name)) return null;
        // Mapped files are checked first, so a texture left in Pending after being written is not
        // converted twice.
        if (c.TextureFiles.TryGetValue(tb.Name, out var known)) return known;
        if (c.Pending.TryGetValue(tb.Name, out var tex))
        {
            var t0 = Now;
            try
            {
                Directory.CreateDirectory(c.TexDir);
                var path = Path.Combine(c.TexDir, ModelImporter.SafeName(tex.Name, "texture") + ".dds");
                // Conversion is skipped only with SkipExisting when the file exists or
                // PendingFiles already holds it; in that case the path is still mapped and listed
                // below.
                if (!c.SkipExisting || (!File.Exists(path) && !PendingFiles.IsPending(path)))
                {
                    // In lazy mode, the conversion is queued as a closure over a local copy of the
                    // texture, to run when PendingFiles produces the file.
                    if (c.Lazy)
                    {
                        var copy = tex;
                        PendingFiles.Queue(path, () => DDSIO.GetDDSFile(copy));
                    }
                    else File.WriteAllBytes(path, DDSIO.GetDDSFile(tex));
                }
                // Only conversions that succeed add their time to Prof[2].
                Interlocked.Add(ref Prof[2], Now - t0);
                c.TextureFiles[tex.Name] = path;
                c.Res.TexturesWritten.Add(path);
                return path;
            }
            catch (Exception e) { c.Res.Warnings.Add($"Texture {tex.Name}: {e.Message}"); }
        }
        // After a failed conversion, control falls through to here, and the material keeps the
        // bare texture name.
        return tb.Name;
    }

    #endregion

    #region Materials from shader presets

    /// <summary>
    /// Parameter hashes are computed once, so each shader parameter is matched by comparing 32-bit
    /// integers.
    /// </summary>
    private static readonly uint HDiffuse = MetaXml.Jenkins("DiffuseSampler");
    private static readonly uint HBump = MetaXml.Jenkins("BumpSampler");
    private static readonly uint HSpec = MetaXml.Jenkins("SpecSampler");
    private static readonly uint HDetail = MetaXml.Jenkins("DetailSampler");
    private static readonly uint HTexture = MetaXml.Jenkins("TextureSampler");
    private static readonly uint HTint = MetaXml.Jenkins("TintPaletteSampler");
    private static readonly uint HLookup = MetaXml.Jenkins("lookupSampler");
    /// <summary>
    /// HLayer[i] is the hash of "TextureSampler_layer" + i, so the array index found by
    /// Array.IndexOf is the layer number 0 to 3; the four arrays below follow the same rule.
    /// </summary>
    private static readonly uint[] HLayer = Enumerable.Range(0, 4).Select(i => MetaXml.Jenkins("TextureSampler_layer" + i)).ToArray();
    private static readonly uint[] HLayerBump = Enumerable.Range(0, 4).Select(i => MetaXml.Jenkins("BumpSampler_layer" + i)).ToArray();
    private static readonly uint[] HLayerHeight = Enumerable.Range(0, 4).Select(i => MetaXml.Jenkins("heightMapSamplerLayer" + i)).ToArray();
    private static readonly uint[] HLayerHScale = Enumerable.Range(0, 4).Select(i => MetaXml.Jenkins("heightScale" + i)).ToArray();
    private static readonly uint[] HLayerHBias = Enumerable.Range(0, 4).Select(i => MetaXml.Jenkins("heightBias" + i)).ToArray();
    private static readonly uint HHeight = MetaXml.Jenkins("heightSampler");
    private static readonly uint HHeightScale = MetaXml.Jenkins("heightScale");
    private static readonly uint HHeightBias = MetaXml.Jenkins("heightBias");

    /// <summary>
    /// Builds or reuses the material for one shader slot of one drawable and returns its id, which
    /// is also its index in Res.Materials.
    /// </summary>
    private static int MaterialFor(Ctx c, ShaderFX? s, string drawableName, int shaderIndex)
    {
        // The cache key is the drawable name plus shader index, for example "door/2", so every
        // geometry of "door" using shader 2 shares a single material, whatever shader object it
        // carries.
        var key = $"{drawableName}/{shaderIndex}";
        if (c.MaterialKey.TryGetValue(key, out var existing)) return existing;
        var hash = s != null ? (uint)s.FileName : 0u;     // the .sps name's Jenkins hash
        var nameHash = s != null ? (uint)s.Name : 0u;
        var preset = Ctx.PresetByHash!.TryGetValue(hash, out var found) ? found
                   : Ctx.PresetByHash.TryGetValue(nameHash, out found) ? found : null;
        // An unresolved shader gets a warning with its FileName hash in hex and falls back to the
        // "default" preset.
        if (preset == null) { c.Res.Warnings.Add($"{drawableName}: unknown shader {hash:X8}, imported as default."); preset = "default"; }

        var m = GtaMaterial.CreateDefault(c.Res.Materials.Count, $"{drawableName}_{shaderIndex}", new(0.75f, 0.75f, 0.75f));
        m.Shader = preset;
        var p = s?.ParametersList;
        // Hashes and Parameters are parallel arrays; the loop stops at the shorter one.
        if (p?.Parameters != null && p.Hashes != null)
            for (int i = 0; i < p.Parameters.Length && i < p.Hashes.Length; i++)
            {
                var h = (uint)p.Hashes[i];
                var par = p.Parameters[i];
                // DataType 0 entries are treated as textures; the other entries are read only when
                // their Data is a Vector4.
                if (par.DataType == 0)
                {
                    var tex = TextureRef(c, par.Data);
                    if (tex == null) continue;
                    // A layer sampler fills the slot of its layer; the code relies on EnsureLayers
                    // leaving both Layers and LayerBumps non-null.
                    int lr = Array.IndexOf(HLayer, h), lb = Array.IndexOf(HLayerBump, h);
                    if (lr >= 0 || lb >= 0)
                    { m.EnsureLayers(); if (lr >= 0) m.Layers[lr] = tex; else m.LayerBumps![lb] = tex; }
                    else
                    {
                        int lh = Array.IndexOf(HLayerHeight, h);
                        // Layer height maps get a four-slot array allocated on first use.
                        if (lh >= 0) { m.LayerHeights ??= new string?[4]; m.LayerHeights[lh] = tex; }
                        else if (h == HHeight) m.HeightTexture = tex;
                        else if (h == HDiffuse || h == HTexture) m.DiffuseTexture = tex;
                        else if (h == HBump) m.BumpTexture = tex;
                        else if (h == HSpec) m.SpecTexture = tex;
                        else if (h == HDetail) m.DetailTexture = tex;
                        else if (h == HTint) m.TintTexture = tex;
                        else if (h == HLookup) m.LookupTexture = tex;
                    }
                }
                else if (par.Data is SharpDX.Vector4 v)
                {
                    // Scalar parameters take only the X component of their Vector4.
                    if (h == MetaXml.Jenkins("bumpiness")) m.Bumpiness = v.X;
                    else if (h == MetaXml.Jenkins("specularIntensityMult")) m.SpecularIntensity = v.X;
                    else if (h == MetaXml.Jenkins("specularFalloffMult")) m.SpecularFalloff = v.X;
                    else if (h == MetaXml.Jenkins("specularFresnel")) m.SpecularFresnel = v.X;
                    else if (h == MetaXml.Jenkins("emissiveMultiplier")) m.EmissiveMultiplier = v.X;
                    else if (h == HHeightScale) m.HeightScale = v.X;
                    else if (h == HHeightBias) m.HeightBias = v.X;
                    else
                    {
                        // Per-layer height scale/bias.
                        int lh = Array.IndexOf(HLayerHScale, h);
                        // The vector is read, one component set by layer index (0 to X … 3 to W),
                        // and assigned back, so the change reaches m whether the member is a field
                        // or a property.
                        if (lh >= 0) { var sv = m.LayerHeightScale; if (lh==0) sv.X=v.X; else if (lh==1) sv.Y=v.X; else if (lh==2) sv.Z=v.X; else sv.W=v.X; m.LayerHeightScale=sv; }
                        else { int lb2 = Array.IndexOf(HLayerHBias, h);
                            if (lb2 >= 0) { var bv = m.LayerHeightBias; if (lb2==0) bv.X=v.X; else if (lb2==1) bv.Y=v.X; else if (lb2==2) bv.Z=v.X; else bv.W=v.X; m.LayerHeightBias=bv; } }
                    }
                }
            }
        // A material that has layers but no diffuse map shows its first non-null layer as diffuse,
        // and takes the first layer bump only if no bump is set.
        if (m.DiffuseTexture == null && (m.Layers?.FirstOrDefault(t => t != null) is {} layer))
        { m.DiffuseTexture = layer; m.BumpTexture ??= m.LayerBumps?.FirstOrDefault(t => t != null); }
        // The material is named after its diffuse texture when it has one: "…/brick_d.dds" or a
        // bare "brick_d" both give "brick_d"; otherwise it keeps "<drawable>_<shaderIndex>".
        if (m.DiffuseTexture != null)
            m.Name = ModelImporter.SafeName(Path.GetFileNameWithoutExtension(m.DiffuseTexture), m.Name);
        c.Res.Materials.Add(m);
        c.MaterialKey[key] = m.Id;
        return m.Id;
    }

    #endregion

    #region Geometry

    /// <summary>
    /// Copies a SharpDX matrix element by element into System.Numerics, keeping the same row
    /// layout.
    /// </summary>
    private static Matrix4x4 M(Matrix m) => new(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
        m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);
    private static CVector3 V(SharpDX.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Merges every model and geometry of the drawable's high LOD into one PolyMesh named name;
    /// lower LODs are not read.
    /// </summary>
    private static void AddDrawable(Ctx c, DrawableBase d, string name, Skeleton? skel)
    {
        // The drawable's own dictionary is saved first, so TextureRef finds its textures already
        // mapped.
        SaveTextures(c, d.ShaderGroup?.TextureDictionary);
        var models = d.DrawableModels?.High;
        // With no high LOD, the drawable adds only a warning and no mesh.
        if (models == null || models.Length == 0) { c.Res.Warnings.Add($"{name}: no high LOD model."); return; }
        var shaders = d.ShaderGroup?.Shaders?.data_items ?? [];
        var bones = skel?.Bones?.Items;
        var mesh = new PolyMesh();
        bool warnedSkin = false;

        foreach (var model in models)
        {
            var xf = Matrix4x4.Identity;
            // An unskinned model bound to a bone index above 0 and within range is moved by that
            // bone's absolute transform; bone 0, skinned models and drawables without a skeleton
            // stay at identity.
            if (bones != null && model.HasSkin == 0 && model.BoneIndex < bones.Length && model.BoneIndex > 0)
                xf = M(bones[model.BoneIndex].AbsTransform);
            // One warning per drawable, however many skinned models it has.
            if (model.HasSkin != 0 && !warnedSkin)
            { c.Res.Warnings.Add($"{name}: skinned mesh imported in its bind pose (the rig is not imported yet)."); warnedSkin = true; }
            foreach (var geo in model.Geometries ?? [])
            {
                var vd = geo.VertexData; var idx = geo.IndexBuffer?.Indices;
                // Geometries with no vertex data, no index buffer or zero vertices are skipped.
                if (vd == null || idx == null || vd.VertexCount == 0) continue;
                var id = geo.ShaderID;
                // The geometry's own shader reference is preferred; otherwise ShaderID indexes the
                // group, and an out-of-range id passes null to MaterialFor.
                var sid = geo.Shader ?? (id < shaders.Length ? shaders[id] : null);
                var matIdx = MaterialFor(c, sid, name, id);
                // Flags carry one bit per VertexSemantics value, which Has tests as 1 << semantic.
                var flags = vd.Info?.Flags ?? 0;
                // Second colour and second UV set are kept only where the material can use them.
                bool Has(VertexSemantics s) => (flags & (1 << (int)s)) != 0;
                // Indices in the buffer count from this geometry's first vertex, so start shifts
                // them to positions in the merged mesh.
                int start = mesh.Verts.Count;
                var uv = new Vector2[vd.VertexCount];
                var col = new Vector4[vd.VertexCount];
                // The second colour is kept only for layered materials whose vertices carry
                // Colour1; the second UV also needs that colour, a lookup texture and TexCoord1.
                var col1 = c.Res.Materials[matIdx].Layers != null && Has(VertexSemantics.Colour1) ? new Vector4[vd.VertexCount] : null;
                var uv1 = col1 != null && c.Res.Materials[matIdx].LookupTexture != null && Has(VertexSemantics.TexCoord1) ? new Vector2[vd.VertexCount] : null;
                // Cable geometry is rebuilt as ribbons by AddCable and skips the normal path
                // entirely.
                if (string.Equals(c.Res.Materials[matIdx].Shader, "cable", StringComparison.OrdinalIgnoreCase) && Has(VertexSemantics.Normal) && Has(VertexSemantics.TexCoord0))
                {
                    AddCable(mesh, vd, idx, matIdx, xf);
                    continue;
                }
                bool hasTc2 = Has(VertexSemantics.TexCoord2);
                // trees_lod2 geometry becomes crossed cards sized by the shader's treeLod2Params.
                if (string.Equals(c.Res.Materials[matIdx].Shader,"trees_lod2",StringComparison.OrdinalIgnoreCase) && Has(VertexSemantics.TexCoord0))
                { AddTreeCards(mesh,vd,idx,matIdx,xf,ShaderVec(sid,"treeLod2Params"),hasTc2,Has(VertexSemantics.Colour0),Has(VertexSemantics.TexCoord1)); continue; }
                for (int i = 0; i < vd.VertexCount; i++)
                {
                    // Positions go through the bone transform; normals are not read here and come
                    // later from AutoSmooth.
                    mesh.AddVertex(CVector3.Transform(V(vd.GetVector3(i, (int)VertexSemantics.Position)), xf));
                    // Without TexCoord0, every vertex gets UV (0,0).
                    uv[i] = !Has(VertexSemantics.TexCoord0) ? Vector2.Zero : ReadUv(vd, i, (int)VertexSemantics.TexCoord0);
                    // Byte colours are scaled to 0..1, for example 128 becomes about 0.502;
                    // vertices without Colour0 get PolyMesh.DefaultColour.
                    if (Has(VertexSemantics.Colour0)) { var cl = vd.GetColour(i, (int)VertexSemantics.Colour0); col[i] = new Vector4(cl.R, cl.G, cl.B, cl.A) / 255f; }
                    else col[i] = PolyMesh.DefaultColour;
                    if (col1 != null) { var c1 = vd.GetColour(i, (int)VertexSemantics.Colour1); col1[i] = new Vector4(c1.R, c1.G, c1.B, c1.A) / 255f; }
                    if (uv1 != null) uv1[i] = ReadUv(vd, i, (int)VertexSemantics.TexCoord1);
                }
                // The index buffer is read as a triangle list; one or two indices left over at the
                // end are ignored.
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], cc = idx[i + 1], e = idx[i + 2];
                    // Triangles with an index past the vertex count, or with a repeated corner
                    // such as (5,5,7), are dropped.
                    if (a >= vd.VertexCount || cc >= vd.VertexCount || e >= vd.VertexCount) continue;
                    if (a == cc || cc == e || a == e) continue;
                    // UVs and colours are stored on the face, one per corner, not on the shared
                    // vertices.
                    var f = mesh.AddFace([start + a, start + cc, start + e], matIdx);
                    if (col1 != null) f.Col1 = [col1[a], col1[cc], col1[e]];
                    if (uv1 != null) f.UV1 = [uv1[a], uv1[cc], uv1[e]];
                    f.UV = [uv[a], uv[cc], uv[e]]; f.Col = [col[a], col[cc], col[e]];
                }
            }
        }
        // With welding on, the whole merged mesh, cards and ribbons included, is welded, cleaned
        // and auto-smoothed with 40 as the angle argument.
        if (c.Weld) { MeshOps.WeldByDistance(mesh); mesh.CleanFaces(); MeshOps.AutoSmooth(mesh, null, 40f); }
        // The mesh is added even if empty; Finish removes it later.
        c.Res.Meshes.Add(new() { Name = name, Mesh = mesh, GtaType = GtaObjectType.Drawable });
    }

    /// <summary>
    /// Finds a named Vector4 shader parameter, hashing the lowercased name with JenkHash.GenHash
    /// ("treeLod2Params" is hashed as "treelod2params"); returns a zero vector if absent or not a
    /// Vector4.
    /// </summary>
    private static Vector4 ShaderVec(ShaderFX? s, string name)
    {
        var p = s?.ParametersList;
        uint h = JenkHash.GenHash(name.ToLowerInvariant());
        if (p?.Parameters == null || p.Hashes == null) return default;
        for (int i = 0; i < p.Parameters.Length && i < p.Hashes.Length; i++)
            if ((uint)p.Hashes[i] == h && p.Parameters[i].Data is SharpDX.Vector4 v) return new(v.X,v.Y,v.Z,v.W);
        return default;
    }
    /// <summary>
    /// Expands each card into two crossed planes, one along X and one along Y; every vertex is
    /// pushed off its stored position by an offset taken from its TexCoord0, and faces are textured
    /// with TexCoord1, or TexCoord0 when there is none.
    /// </summary>
    private static void AddTreeCards(PolyMesh mesh, VertexData vd, ushort[] idx, int mat, Matrix4x4 place, Vector4 prm, bool hasTc2, bool hasCol, bool hasTc1)
    {
        int n = vd.VertexCount;
        var pos = new CVector3[n]; var uv = new Vector2[n]; var uv2 = new Vector2[n]; var col = new Vector4[n]; var uv1 = new Vector2[n];
        // A zero size component falls back to 10.
        var size = new Vector2(prm.X == 0 ? 10 : prm.X, prm.Y == 0 ? 10 : prm.Y);
        for (int i=0;i<n;i++)
        {
            pos[i]=V(vd.GetVector3(i,(int)VertexSemantics.Position)); uv[i]=ReadUv(vd,i,(int)VertexSemantics.TexCoord0);
            // Without TexCoord2 the scale is one, and without TexCoord1 the face UVs reuse
            // TexCoord0.
            uv2[i]=hasTc2?ReadUv(vd,i,(int)VertexSemantics.TexCoord2):Vector2.One; uv1[i]=hasTc1?ReadUv(vd,i,(int)VertexSemantics.TexCoord1):uv[i];
            if(hasCol){var c=vd.GetColour(i,(int)VertexSemantics.Colour0);col[i]=new Vector4(c.R,c.G,c.B,c.A)/255f;} else col[i]=PolyMesh.DefaultColour;
        }
        foreach (var axis in new[]{CVector3.UnitX,CVector3.UnitY})
        {
            int start=mesh.Verts.Count;
            for(int i=0;i<n;i++)
            { var off=size*(new Vector2(0.5f)-uv[i])*uv2[i]; mesh.AddVertex(CVector3.Transform(pos[i]+axis*off.X+CVector3.UnitZ*off.Y,place)); }
            for(int i=0;i+2<idx.Length;i+=3)
            {
                int a=idx[i],b=idx[i+1],c=idx[i+2]; if(a>=n||b>=n||c>=n||a==b||b==c||a==c)continue;
                // Each triangle is added in both windings, so the card has faces on both sides.
                foreach(var tri in new[]{(a,b,c),(a,c,b)})
                { var f=mesh.AddFace([start+tri.Item1,start+tri.Item2,start+tri.Item3],mat); f.UV=[uv1[tri.Item1],uv1[tri.Item2],uv1[tri.Item3]]; f.Col=[col[tri.Item1],col[tri.Item2],col[tri.Item3]]; }
            }
        }
    }

    /// <summary>
    /// Rebuilds cable geometry as two perpendicular ribbons whose width comes from the U
    /// coordinate.
    /// </summary>
    private static void AddCable(PolyMesh mesh, VertexData vd, ushort[] idx, int mat, Matrix4x4 place)
    {
        int n = vd.VertexCount;
        var pos = new CVector3[n]; var tan = new CVector3[n]; var uv = new Vector2[n]; var col = new Vector4[n];
        for (int i = 0; i < n; i++)
        {
            pos[i] = CVector3.Transform(V(vd.GetVector3(i, (int)VertexSemantics.Position)), place);
            // TransformNormal drops the translation, so the placement only turns the direction.
            tan[i] = CVector3.TransformNormal(V(vd.GetVector3(i, (int)VertexSemantics.Normal)), place);
            uv[i] = ReadUv(vd, i, (int)VertexSemantics.TexCoord0);
            col[i] = PolyMesh.DefaultColour;
        }
        for (int plane = 0; plane < 2; plane++)
        {
            int start = mesh.Verts.Count;
            for (int i = 0; i < n; i++)
            {
                // The normal channel holds the cable's direction; U's sign and size give the
                // offset to either side.
                var t = tan[i].LengthSquared() > 1e-8f ? CVector3.Normalize(tan[i]) : CVector3.UnitX;
                // The first side is perpendicular to both the cable and +Z; for a vertical cable
                // the cross product is near zero and +X is used instead.
                var a = CVector3.Cross(t, CVector3.UnitZ);
                a = a.LengthSquared() > 1e-6f ? CVector3.Normalize(a) : CVector3.UnitX;
                // The second ribbon's side is perpendicular to both the cable and the first side.
                var side = plane == 0 ? a : CVector3.Normalize(CVector3.Cross(a, t));
                // The offset has |U| as its size, at least 0.01, and U's sign, with zero counted
                // as positive: U = -0.03 gives -0.03, U = 0.002 gives 0.01, and U = 0 gives 0.01.
                float offset = MathF.Max(MathF.Abs(uv[i].X), 0.01f) * MathF.Sign(uv[i].X == 0f ? 1f : uv[i].X);
                mesh.AddVertex(pos[i] + side * offset);
            }
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                if (a >= n || b >= n || c >= n || a == b || b == c || a == c) continue;
                foreach (var tri in new[] { (a, b, c), (a, c, b) })
                {
                    var f = mesh.AddFace([start + tri.Item1, start + tri.Item2, start + tri.Item3], mat);
                    // U becomes 1 on the positive side and 0 otherwise, so the texture spans the
                    // ribbon's width; V is kept.
                    f.UV = [new Vector2(uv[tri.Item1].X > 0f ? 1f : 0f, uv[tri.Item1].Y),
                            new Vector2(uv[tri.Item2].X > 0f ? 1f : 0f, uv[tri.Item2].Y),
                            new Vector2(uv[tri.Item3].X > 0f ? 1f : 0f, uv[tri.Item3].Y)];
                    f.Col = [col[tri.Item1], col[tri.Item2], col[tri.Item3]];
                }
            }
        }
    }

    /// <summary>
    /// Reads the first two components of a UV stored as half or float, two or four wide; any other
    /// component type gives (0,0).
    /// </summary>
    private static Vector2 ReadUv(VertexData vd, int v, int comp) => vd.Info.GetComponentType(comp) switch
    {
        VertexComponentType.Half2 => vd.GetHalf2(v, comp) is Half2 h ? new((float)h.X, (float)h.Y) : Vector2.Zero,
        VertexComponentType.Float2 => vd.GetVector2(v, comp) is SharpDX.Vector2 f ? new(f.X, f.Y) : Vector2.Zero,
        VertexComponentType.Float4 => vd.GetVector4(v, comp) is SharpDX.Vector4 q ? new(q.X, q.Y) : Vector2.Zero,
        VertexComponentType.Half4 => vd.GetHalf4(v, comp) is Half4 h4 ? new((float)h4.X, (float)h4.Y) : Vector2.Zero,
        _ => Vector2.Zero,
    };

    #endregion

    #region Bounds → collision

    /// <summary>
    /// Collision mesh under construction, with one packed material key per face.
    /// </summary>
    private sealed class ColMesh
    {
        public PolyMesh Mesh = new();
        /// <summary>
        /// Counts source polygons per key, one per polygon even when it expands into many faces.
        /// </summary>
        public readonly Dictionary<int, int> MatCount = new();
        /// <summary>
        /// For example, material 3 in room 2 packs to 3 | (2 &lt;&lt; 8) = 515.
        /// </summary>
        public readonly List<int> FaceMat = new();    // materialId | (roomId << 8)
        /// <summary>
        /// Gives the key to every face added since the last call, so a sphere or capsule that adds
        /// many faces is tagged as one polygon.
        /// </summary>
        public void Tag(int mat) { while (FaceMat.Count < Mesh.Faces.Count) FaceMat.Add(mat); }
    }

    /// <summary>
    /// Flattens a bound tree and emits it as one or more collision meshes named from name.
    /// </summary>
    private static void AddBounds(Ctx c, Bounds b, string name, Matrix4x4 xf)
    {
        var col = new ColMesh();
        Collect(c, b, xf, col);
        // A bound that yields no faces adds nothing.
        if (col.Mesh.Faces.Count == 0) return;
        col.Tag(0);   // any face still untagged gets material 0

        // One object per material (and room), most used first, so each surface can be
        // selected on its own.
        var order = col.FaceMat.Distinct().OrderByDescending(m => col.FaceMat.Count(x => x == m)).ToList();
        // Keys are ordered by face count, most first, with ties kept in first-seen order; with a
        // single key the whole mesh is emitted under the base name, with its material as the low
        // byte and its room as the rest.
        if (order.Count <= 1)
        {
            MeshOps.WeldByDistance(col.Mesh); col.Mesh.CleanFaces();
            c.Res.Meshes.Add(new() { Name = name, Mesh = col.Mesh, GtaType = GtaObjectType.Collision,
                CollisionMaterial = order.Count > 0 ? order[0] & 0xFF : 0, CollisionRoom = order.Count > 0 ? order[0] >> 8 : 0 });
            return;
        }
        // Room numbers go into the names only when the keys span more than one room.
        bool multiRoom = order.Select(m => m >> 8).Distinct().Count() > 1;
        foreach (var mat in order)
        {
            var part = new PolyMesh();
            var remap = new Dictionary<int, int>();
            // Faces with this key are copied into a new mesh; remap gives each source vertex one
            // copy within the part.
            for (int fi = 0; fi < col.Mesh.Faces.Count; fi++)
            {
                if (col.FaceMat[fi] != mat) continue;
                var src = col.Mesh.Faces[fi].V;
                var idx = new int[src.Length];
                for (int k = 0; k < src.Length; k++)
                {
                    if (!remap.TryGetValue(src[k], out int nv)) { nv = part.AddVertex(col.Mesh.Verts[src[k]]); remap[src[k]] = nv; }
                    idx[k] = nv;
                }
                // The part's faces use material 0; the collision material is carried on the result
                // entry.
                part.AddFace(idx, 0);
            }
            MeshOps.WeldByDistance(part); part.CleanFaces();
            // A part left with no faces after cleanup is skipped.
            if (part.Faces.Count == 0) continue;
            // The name is "<name>_<material name>", with "_room<n>" added when rooms differ.
            var tname = CollisionMaterials.NameOf(mat & 0xFF).ToLowerInvariant();
            // With more than one room, the room goes into the name too.
            c.Res.Meshes.Add(new() { Name = multiRoom ? $"{name}_{tname}_room{mat >> 8}" : $"{name}_{tname}",
                Mesh = part, GtaType = GtaObjectType.Collision,
                CollisionMaterial = mat & 0xFF, CollisionRoom = mat >> 8 });
        }
    }

    /// <summary>
    /// Walks the bound tree, appending faces in the frame given by xf and tagging them in col.
    /// </summary>
    private static void Collect(Ctx c, Bounds? b, Matrix4x4 xf, ColMesh col)
    {
        if (b is BoundComposite comp)
        {
            var kids = comp.Children?.data_items; if (kids == null) return;
            for (int i = 0; i < kids.Length; i++)
            {
                if (kids[i] == null) continue;
                var cx = Matrix4x4.Identity;
                if (comp.ChildrenTransformation1 != null && i < comp.ChildrenTransformation1.Length)
                { var t = comp.ChildrenTransformation1[i]; cx = new(t.Column1.X, t.Column1.Y, t.Column1.Z, 0, t.Column2.X, t.Column2.Y, t.Column2.Z, 0, t.Column3.X, t.Column3.Y, t.Column3.Z, 0, t.Column4.X, t.Column4.Y, t.Column4.Z, 1); }
                // cx * xf applies the child's transform first, then the parent's, in
                // System.Numerics row-vector order.
                Collect(c, kids[i], cx * xf, col);
            }
            return;
        }
        if (b is BoundGeometry geom)
        {
            // A geometry bound without polygons adds nothing, not even its vertices.
            if (geom.Polygons == null) return;
            int start = col.Mesh.Verts.Count;
            int nv = geom.Vertices?.Length ?? 0;
            // All vertices are added once and transformed; triangles refer to them through start.
            for (int i = 0; i < nv; i++) col.Mesh.AddVertex(CVector3.Transform(V(geom.GetVertexPos(i)), xf));
            for (int pi = 0; pi < geom.Polygons.Length; pi++)
            {
                var poly = geom.Polygons[pi];
                int matN = 0;
                // Material in the low byte, room id above it.
                if (geom.PolygonMaterialIndices != null && pi < geom.PolygonMaterialIndices.Length && geom.Materials != null)
                { var mi = geom.PolygonMaterialIndices[pi]; if (mi < geom.Materials.Length) matN = ((int)geom.Materials[mi].Data1 & 0xFF) | ((geom.Materials[mi].RoomId & 31) << 8); }
                col.MatCount[matN] = col.MatCount.GetValueOrDefault(matN) + 1;
                switch (poly)
                {
                    case BoundPolygonTriangle t:
                        // A triangle with an out-of-range corner adds no face, and the loop moves
                        // on to the next polygon.
                        if (t.vertIndex1 >= nv || t.vertIndex2 >= nv || t.vertIndex3 >= nv) continue;
                        col.Mesh.AddFace([start + t.vertIndex1, start + t.vertIndex2, start + t.vertIndex3], 0);
                        break;
                    // Box polygons store four corners; AddPolyBox builds the other four.
                    case BoundPolygonBox bx: AddPolyBox(col.Mesh, xf, V(bx.Vertex1), V(bx.Vertex2), V(bx.Vertex3), V(bx.Vertex4)); break;
                    case BoundPolygonSphere s:
                        // A sphere polygon is centred on the vertex it references.
                        AddPrim(col.Mesh, Primitives.Sphere(s.sphereRadius, 12, true), Matrix4x4.CreateTranslation(V(geom.GetVertexPos(s.sphereIndex))) * xf);
                        break;
                    case BoundPolygonCapsule cap:
                        // Capsules get end spheres (caps = true); cylinders below do not.
                        AddCapsule(col.Mesh, V(geom.GetVertexPos(cap.capsuleIndex1)), V(geom.GetVertexPos(cap.capsuleIndex2)), cap.capsuleRadius, xf, true);
                        break;
                    case BoundPolygonCylinder cyl:
                        AddCapsule(col.Mesh, V(geom.GetVertexPos(cyl.cylinderIndex1)), V(geom.GetVertexPos(cyl.cylinderIndex2)), cyl.cylinderRadius, xf, false);
                        break;
                }
                // Every face this polygon produced gets its key.
                col.Tag(matN);
            }
            return;
        }
        {
            // A volume with no polygons: bounding box / sphere / capsule / cylinder.
            int bm = (b!.MaterialIndex) | ((b.RoomId & 31) << 8);
            // A bound with no polygons is one primitive volume, its key built from MaterialIndex
            // and RoomId and its size from BoxMin and BoxMax.
            col.MatCount[bm] = col.MatCount.GetValueOrDefault(bm) + 1;
            var mn = V(b.BoxMin); var mx = V(b.BoxMax); var sz = mx - mn; var ctr = (mn + mx) * 0.5f;
            switch (b.Type)
            {
                // Spheres use their own centre and radius rather than the box.
                case BoundsType.Sphere: AddPrim(col.Mesh, Primitives.Sphere(b.SphereRadius, 16, true), Matrix4x4.CreateTranslation(V(b.SphereCenter)) * xf); break;
                case BoundsType.Capsule:
                {
                    // Capsule along Y; the radius is half its smaller footprint.
                    float r = MathF.Min(sz.X, sz.Z) * 0.5f;
                    // For a box of size (2, 6, 2): r = 1, the segment ends are the centre ± (0, 2,
                    // 0), and end spheres of radius 1 reach ±3, the full height.
                    AddCapsule(col.Mesh, ctr - new CVector3(0, sz.Y * 0.5f - r, 0), ctr + new CVector3(0, sz.Y * 0.5f - r, 0), r, xf, true);
                    break;
                }
                case BoundsType.Disc: case BoundsType.Cylinder:
                {
                    float r = MathF.Min(sz.X, sz.Z) * 0.5f;
                    // Discs and cylinders span the full Y height, without end caps.
                    AddCapsule(col.Mesh, ctr - new CVector3(0, sz.Y * 0.5f, 0), ctr + new CVector3(0, sz.Y * 0.5f, 0), r, xf, false);
                    break;
                }
                default:
                    // Every other bound type, a plain box included, becomes a box of the bound's
                    // extent.
                    AddPrim(col.Mesh, Primitives.Box(sz.X, sz.Y, sz.Z), Matrix4x4.CreateTranslation(ctr - new CVector3(0, 0, sz.Z * 0.5f)) * xf);
                    break;
            }
            col.Tag(bm);
        }
    }

    /// <summary>Bake a transform into a primitive and append it.</summary>
    private static void AddPrim(PolyMesh dst, PolyMesh prim, Matrix4x4 m) { prim.Transform(m); dst.Append(prim); }

    /// <summary>A BoundPolygonBox stores four corners; the other four are their mirror
    /// images through the centre. The result is a closed six-faced solid.</summary>
    private static void AddPolyBox(PolyMesh dst, Matrix4x4 xf, CVector3 p1, CVector3 p2, CVector3 p3, CVector3 p4)
    {
        // Maps the signs of x, y and z to bits 4, 2 and 1, so (1,1,1) is slot 7 and (-1,-1,-1) is
        // slot 0.
        int Corner(int sx, int sy, int sz) => (sx > 0 ? 4 : 0) | (sy > 0 ? 2 : 0) | (sz > 0 ? 1 : 0);
        // The centre is the mean of the four stored corners, which the code places at alternate
        // corners of the box.
        var c = (p1 + p2 + p3 + p4) * 0.25f;
        CVector3 e1 = 2f * c - p1, e2 = 2f * c - p2, e3 = 2f * c - p3, e4 = 2f * c - p4;
        var v = new CVector3[8];
        // Each mirror is placed opposite its source corner: p1 sits in slot 7 and e1 in slot 0, p2
        // in 4 and e2 in 3, p3 in 2 and e3 in 5, p4 in 1 and e4 in 6.
        v[Corner(1, 1, 1)] = p1; v[Corner(1, -1, -1)] = p2; v[Corner(-1, 1, -1)] = p3; v[Corner(-1, -1, 1)] = p4;
        v[Corner(-1, -1, -1)] = e1; v[Corner(-1, 1, 1)] = e2; v[Corner(1, -1, 1)] = e3; v[Corner(1, 1, -1)] = e4;
        int b = dst.Verts.Count;
        foreach (var p in v) dst.AddVertex(CVector3.Transform(p, xf));
        // One quad per box side, each picked by fixing the sign of one axis.
        int[][] quads = [
            [Corner(1,-1,-1), Corner(1,1,-1), Corner(1,1,1), Corner(1,-1,1)],
            [Corner(-1,-1,-1), Corner(-1,-1,1), Corner(-1,1,1), Corner(-1,1,-1)],
            [Corner(-1,1,-1), Corner(-1,1,1), Corner(1,1,1), Corner(1,1,-1)],
            [Corner(-1,-1,-1), Corner(1,-1,-1), Corner(1,-1,1), Corner(-1,-1,1)],
            [Corner(-1,-1,1), Corner(1,-1,1), Corner(1,1,1), Corner(-1,1,1)],
            [Corner(-1,-1,-1), Corner(-1,1,-1), Corner(1,1,-1), Corner(1,-1,-1)],
        ];
        // A face whose normal points towards the centre is wound the wrong way.
        var outwardFrom = CVector3.Transform(c, xf);
        foreach (var q in quads)
        {
            var f = dst.AddFace(q.Select(i => b + i).ToArray(), 0);
            // The centre goes through the same transform as the corners, so the flip test still
            // holds after rotation, scale or translation.
            if (CVector3.Dot(dst.FaceNormal(f), dst.FaceCenter(f) - outwardFrom) < 0) f.Flip();
        }
    }

    /// <summary>Cylinder along A→B — the z-axis is rotated onto the segment.</summary>
    private static void AddCapsule(PolyMesh dst, CVector3 a, CVector3 b, float r, Matrix4x4 xf, bool caps)
    {
        // A segment shorter than 1e-6 uses +Z as its axis, and the cylinder length is at least
        // 0.0001.
        var d = b - a; float len = d.Length();
        var axis = len > 1e-6f ? d / len : CVector3.UnitZ;
        var prim = Primitives.Cylinder(r, MathF.Max(len, 0.0001f), 12, 1, true);
        var rot = RotateZTo(axis);
        // The code treats the cylinder primitive as running along +Z from its origin: it is
        // rotated onto the axis and then moved to a.
        AddPrim(dst, prim, rot * Matrix4x4.CreateTranslation(a) * xf);
        // Caps are full spheres centred on both ends.
        if (caps) { AddPrim(dst, Primitives.Sphere(r, 12, true), Matrix4x4.CreateTranslation(a) * xf); AddPrim(dst, Primitives.Sphere(r, 12, true), Matrix4x4.CreateTranslation(b) * xf); }
    }

    /// <summary>
    /// Returns a rotation that turns +Z onto the unit vector d.
    /// </summary>
    private static Matrix4x4 RotateZTo(CVector3 d)
    {
        var from = CVector3.UnitZ;
        float dot = CVector3.Dot(from, d);
        // Nearly parallel needs no rotation, and nearly opposite gets 180 degrees about X, where
        // the cross product would be too small to normalize.
        if (dot > 0.9999f) return Matrix4x4.Identity;
        if (dot < -0.9999f) return Matrix4x4.CreateRotationX((float)Math.PI);
        // For d = +X, the dot is 0, the axis is Z × X = +Y and the angle is π/2, which turns
        // (0,0,1) into (1,0,0).
        return Matrix4x4.CreateFromAxisAngle(CVector3.Normalize(CVector3.Cross(from, d)), MathF.Acos(Math.Clamp(dot, -1, 1)));
    }
    #endregion
}
