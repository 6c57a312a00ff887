/*
 * Builds a material catalogue from the game's interiors. Every archetype hash that an interior
 * room places is collected, small archetypes are dropped, and each remaining hash is resolved to
 * one model file. The models are sorted by their first texture pack, so the texture set is loaded
 * once and reused until the group key changes. Each model is imported from a temporary file, and
 * its drawable faces add area by orientation and UV density into accumulators keyed by shader and
 * texture names. Textures the importer did not write are exported as DDS from the group, and the
 * filtered accumulators are then written to materials.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Import;
using WelreTo.Core.IO;

namespace WelreTo.Core.Gta.Library;

/// <summary>
/// Builds the standing material library straight from the installed GTA V: every model placed in an
/// interior is imported, each model credited with the MLO rooms that reference it, its textures written
/// as DDS files, and the result aggregated per texture combination - the same name in three shaders is
/// three entries.
/// </summary>
public static class LibraryBuilder
{
    /// <summary>
    /// Textures is replaced at the end by the size of the written set, which also counts DDS files
    /// that were already in the folder before this build.
    /// </summary>
    public sealed class Result
    {
        public int Interiors, Models, Materials, Textures, Failed;
        public TimeSpan Time;
        public override string ToString() =>
            $"{Materials:N0} materials from {Interiors:N0} interiors ({Models:N0} models, {Textures:N0} textures) in {Time.TotalMinutes:0.0} min" +
            (Failed > 0 ? $", {Failed} model(s) skipped" : "");
    }

    /// <summary>
    /// Only a material's diffuse name is checked against this list, case-insensitively, so an entry
    /// with a bump map but no diffuse is never treated as a placeholder.
    /// </summary>
    static readonly HashSet<string> Junk = new(StringComparer.OrdinalIgnoreCase)
    { "blank", "white", "black", "grey", "gray", "xj_gray", "default", "dummy", "null", "flat_normal", "normal_flat", "nonormal", "no_normal" };

    /// <summary>
    /// Running totals for one shader, diffuse, bump and spec combination; Detail and Params come
    /// from the first face that created the entry and are never updated after that.
    /// </summary>
    sealed class Acc
    {
        public string Shader;
        public string Diffuse, Bump, Spec, Detail;
        public double Floor, Wall, Ceil, Other;
        /// <summary>
        /// Dividing TexelSum by TexelW gives the area-weighted mean density: a face of area 4 at
        /// density 0.5 and a face of area 1 at density 1 give (2 + 1) / 5 = 0.6.
        /// </summary>
        public double TexelSum, TexelW; // UV density, area-weighted
        public Dictionary<string, float[]> Params = new();
        /// <summary>
        /// Distinct archetype hashes, written out as "uses".
        /// </summary>
        public readonly HashSet<uint> Models = new();
        /// <summary>
        /// Incremented once per face, not once per model, so rooms where the material covers many
        /// faces rank higher in the mlos list.
        /// </summary>
        public readonly Dictionary<string, int> Mlos = new();
    }

    /// <summary>
    /// Only a known size under this value excludes an archetype; a negative size from ArchetypeSize
    /// lets it through.
    /// </summary>
    public const float MinModelSize = 3f; // smaller archetypes are left out

    public static Result Build(GameFiles g, string folder, Action<string, float> progress, CancellationToken cancel = default)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var res = new Result();
        // Write errors are swallowed so that logging never stops a build.
        void Log(string line) { try { File.AppendAllText(Path.Combine(folder, "data", "build_log.txt"), line + "\r\n"); } catch { } }
        // The GUID gives each call its own scratch folder, and the outer finally deletes it on
        // success, failure or cancellation.
        string outTex = Path.Combine(folder, "textures"), work = Path.Combine(Path.GetTempPath(), "landenor_library_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outTex); Directory.CreateDirectory(Path.Combine(folder, "data")); Directory.CreateDirectory(work);
        try
        {
            // 1. Every model any MLO room actually places - the interiors are where the buildings are.
            progress?.Invoke("Reading the interiors of the game...", 0);
            // Reading interiors fills 0 to 5 percent of the progress bar, the model loop 5 to 95,
            // writing 97, and completion 1.
            var interiors = g.Interiors((s, p) => progress?.Invoke(s, p * 0.05f));
            res.Interiors = interiors.Count;
            // Maps each archetype hash to the set of interiors that place it, using the label when
            // the name is null; a room that places a hash twice is recorded once.
            var users = new Dictionary<uint, HashSet<string>>();
            foreach (var (name, label, hashes) in interiors) foreach (uint h in hashes)
            { if (!users.TryGetValue(h, out var s)) users[h] = s = new HashSet<string>(); s.Add(name ?? label); }
            var order = new List<(GameAsset asset, uint archetype, uint firstDiffuse)>();
            var seenFile = new HashSet<string>();
            int tiny = 0;
            foreach (uint h in users.Keys)
            {
                float size = g.ArchetypeSize(h);
                if (size >= 0f && size < MinModelSize) { tiny++; continue; }
                // seenFile imports each file only once, so when several archetypes resolve to the
                // same file only the first hash is kept, and only that hash's interiors are
                // credited.
                var asset = g.FindModel(h) ?? g.FindDictionaryOf(h); if (asset == null || !seenFile.Add(asset.Path)) continue;
                var chain = g.TextureChainOf(asset, h);
                // A model with an empty texture chain gets key 0, so all such models sort together
                // into one group.
                order.Add((asset, h, chain.Count > 0 ? chain[0].Hash : 0));
            }
            // Models that share texture sets are imported back to back, and each set's textures are
            // gathered once per set rather than once per model.
            order.Sort(static (a, b) => a.firstDiffuse != b.firstDiffuse ? a.firstDiffuse.CompareTo(b.firstDiffuse) : string.CompareOrdinal(a.asset.Path, b.asset.Path));

            var acc = new Dictionary<string, Acc>();
            int missing = 0;
            // The sentinel makes the first model load its texture group.
            uint groupKey = uint.MaxValue;
            var groupTextures = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
            // Passed to the importer as KnownTextures, so a material's texture name resolves to
            // its output DDS path.
            var groupNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // game name -> file name
            try { File.Delete(Path.Combine(folder, "data", "build_log.txt")); } catch { }
            Log($"{interiors.Count} interiors, {order.Count} models ({tiny} small props left out)");
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dds in Directory.GetFiles(outTex, "*.dds")) written.Add(Path.GetFileNameWithoutExtension(dds)); // a resumable build keeps its work

            for (int m = 0; m < order.Count; m++)
            {
                cancel.ThrowIfCancellationRequested();
                var (asset, archetype, firstHash) = order[m];
                if (firstHash != groupKey)
                {
                    groupKey = firstHash;
                    groupTextures.Clear();
                    groupNames.Clear();
                    // When a name appears in several packs, the first pack in the chain wins
                    // through the ContainsKey check, and TryAdd keeps the first texture when two
                    // names sanitise to the same file name.
                    foreach (var pack in g.TextureChainOf(asset, archetype))
                    {
                        try
                        {
                            // A pack that fails to load is skipped by the empty catch, and the
                            // group is built from the rest.
                            var ytd = g.LoadYtd(pack);
                            if (ytd?.TextureDict?.Textures?.data_items == null) continue;
                            foreach (var t in ytd.TextureDict.Textures.data_items)
                                if (t?.Name != null && !groupNames.ContainsKey(t.Name))
                                { string outName = SafeName(t.Name); groupTextures.TryAdd(outName, t); groupNames[t.Name] = Path.Combine(outTex, outName + ".dds"); }
                        }
                        catch { }
                    }
                }
                // A log line every 200 models and a progress update every 20 keep the overhead low
                // on long runs.
                if (m % 200 == 0) Log($"{DateTime.Now:HH:mm:ss} {m}/{order.Count} models, {acc.Count} materials, {res.Textures} textures, group {groupTextures.Count} textures, {missing} refs not found, {res.Failed} failed");
                if (m % 20 == 0) progress?.Invoke($"{asset.Name}{asset.Ext}  ({m + 1:N0} / {order.Count:N0} models, {acc.Count:N0} materials)", 0.05f + 0.9f * m / Math.Max(1, order.Count));

                // Models with the same extension reuse one temporary path, which the finally below
                // deletes after each import.
                string tmp = Path.Combine(work, "m" + asset.Ext);
                ImportResult result;
                try
                {
                    File.WriteAllBytes(tmp, g.ModelBytes(asset));
                    result = ImportModel(tmp, groupNames, outTex);
                    // Only names not already in written raise the count, so a texture shared
                    // across groups is counted once.
                    foreach (string dds in result.TexturesWritten) if (written.Add(Path.GetFileNameWithoutExtension(dds))) res.Textures++;
                }
                catch { res.Failed++; continue; }
                finally { try { File.Delete(tmp); } catch { } }
                res.Models++;
                var mlos = users.TryGetValue(archetype, out var u) ? u : new HashSet<string>();

                foreach (var mesh in result.Meshes)
                {
                    // Only drawable meshes are measured.
                    if (mesh.GtaType != Scenes.GtaObjectType.Drawable) continue;
                    var pm = mesh.Mesh;
                    foreach (var f in pm.Faces)
                    {
                        // A face whose material index falls outside the imported list is ignored.
                        if (f.MatId < 0 || f.MatId >= result.Materials.Count) continue;
                        var mat = result.Materials[f.MatId];
                        string dif = Tex(mat.DiffuseTexture), bmp = Tex(mat.BumpTexture), spc = Tex(mat.SpecTexture);
                        if (dif == null && bmp == null) continue; // nothing to tile
                        // The detail texture is not part of the key, so materials that differ only
                        // in detail merge and keep the first one's detail.
                        string key = $"{mat.Shader}|{dif}|{bmp}|{spc}";
                        if (!acc.TryGetValue(key, out var e))
                        {
                            e = acc[key] = new Acc
                            {
                                Shader = mat.Shader, Diffuse = dif, Bump = bmp, Spec = spc, Detail = Tex(mat.DetailTexture),
                                Params =
                                {
                                    ["bumpiness"] = new[] { mat.Bumpiness },
                                    ["specularintensitymult"] = new[] { mat.SpecularIntensity },
                                    ["specularfalloffmult"] = new[] { mat.SpecularFalloff },
                                    ["specularfresnel"] = new[] { mat.SpecularFresnel },
                                    ["emissivemultiplier"] = new[] { mat.EmissiveMultiplier },
                                    ["specmapintmask"] = new[] { mat.SpecMapIntMask.X, mat.SpecMapIntMask.Y, mat.SpecMapIntMask.Z },
                                },
                            };
                        }
                        e.Models.Add(archetype);
                        // This runs before the degenerate-face check below, so a zero-area face
                        // still credits the model and its rooms.
                        foreach (string mlo in mlos) e.Mlos[mlo] = e.Mlos.GetValueOrDefault(mlo) + 1;
                        var (area, nrm, uvArea) = Measure(pm, f);
                        if (area <= 1e-6 || !double.IsFinite(area)) continue;
                        // A face is a floor when its normal's Z is above 0.7 and a ceiling when it
                        // is below -0.7. It is a wall when |Z| is under 0.3, and anything between
                        // falls into Other: (0, 0.6, 0.8) is a floor, while (0.8, 0, 0.5) is
                        // Other.
                        if (nrm.Z > 0.7f) e.Floor += area; else if (nrm.Z < -0.7f) e.Ceil += area; else if (MathF.Abs(nrm.Z) < 0.3f) e.Wall += area; else e.Other += area;
                        // sqrt(uvArea / area) is the number of UV units per model unit along one
                        // side: a 2 by 2 face (area 4) mapped onto the unit square (UV area 1)
                        // gives 0.5, so one tile spans 2 units.
                        if (uvArea > 1e-9 && double.IsFinite(uvArea)) { e.TexelSum += Math.Sqrt(uvArea / area) * area; e.TexelW += area; }
                    }
                }

                // Each model's own textures that the group did not cover.
                foreach (var mat in result.Materials)
                {
                    // A texture name goes into missing only when it was neither written yet nor
                    // present in the current group.
                    foreach (string t in new[] { mat.DiffuseTexture, mat.BumpTexture, mat.SpecTexture, mat.DetailTexture })
                    {
                        string tt = Tex(t); if (tt == null || written.Contains(tt)) continue;
                        if (!groupTextures.TryGetValue(tt, out var tex)) { missing++; continue; }
                        try { File.WriteAllBytes(Path.Combine(outTex, tt + ".dds"), CodeWalker.Utils.DDSIO.GetDDSFile(tex)); written.Add(tt); res.Textures++; }
                        catch { }
                    }
                }
            }

            // 3. Write. Materials that cover almost no surface, or whose diffuse is a placeholder, are left out.
            progress?.Invoke("Writing the catalogue...", 0.97f);
            // The surface area totals must exceed 0.25 in total. Sorting by model count first
            // gives the most used entries the plain id.
            var mats = acc.Values.Where(e => e.Floor + e.Wall + e.Ceil + e.Other > 0.25 && (e.Diffuse == null || !Junk.Contains(e.Diffuse))).OrderByDescending(e => e.Models.Count).ToList();
            var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var stream = File.Create(Path.Combine(folder, "data", "materials.json")))
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            {
                w.WriteStartArray();
                foreach (var e in mats)
                {
                    string baseId = e.Diffuse ?? e.Bump, id = baseId;
                    if (!usedIds.Add(id)) { id = baseId + "__" + e.Shader; for (int n = 2; !usedIds.Add(id); n++) id = baseId + "__" + e.Shader + n; }
                    w.WriteStartObject();
                    w.WriteString("id", id); w.WriteString("shader", e.Shader);
                    w.WriteStartObject("tex");
                    T("DiffuseSampler", e.Diffuse); T("BumpSampler", e.Bump); T("SpecSampler", e.Spec); T("DetailSampler", e.Detail);
                    // "ok" records whether a DDS of that name exists in the output folder, as
                    // tracked by written.
                    void T(string sampler, string name) { if (name == null) return; w.WriteStartObject(sampler); w.WriteString("n", name); w.WriteBoolean("ok", written.Contains(name)); w.WriteEndObject(); }
                    w.WriteEndObject();
                    w.WriteStartObject("par");
                    // Parameters are rounded to five decimals, and any non-finite value becomes 0.
                    foreach (var (key, v) in e.Params) { w.WriteStartArray(key); foreach (float x in v) w.WriteNumberValue(Fin(MathF.Round(x, 5))); w.WriteEndArray(); }
                    w.WriteEndObject();
                    w.WriteStartObject("surf"); w.WriteNumber("floor", Fin(Math.Round(e.Floor, 2))); w.WriteNumber("wall", Fin(Math.Round(e.Wall, 2))); w.WriteNumber("ceil", Fin(Math.Round(e.Ceil, 2))); w.WriteNumber("other", Fin(Math.Round(e.Other, 2))); w.WriteEndObject();
                    // Without any face carrying UV area, texel is 0, and LibMaterial.TileMetres
                    // then falls back to 2.
                    w.WriteNumber("texel", e.TexelW > 0 ? Fin(Math.Round(e.TexelSum / e.TexelW, 4)) : 0);
                    w.WriteNumber("uses", e.Models.Count);
                    // The twelve interiors with the highest face counts, lower-cased.
                    w.WriteStartArray("mlos"); foreach (var k in e.Mlos.OrderByDescending(static kv => kv.Value).Take(12)) w.WriteStringValue(k.Key.ToLowerInvariant()); w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            File.WriteAllText(Path.Combine(folder, "data", "built_by_landenor.txt"),
                $"Built from the GTA V install {g.Folder} on {DateTime.Now:yyyy-MM-dd HH:mm}. For your own use: these textures belong to Rockstar Games.\r\n");
            res.Materials = mats.Count; res.Textures = written.Count; res.Time = watch.Elapsed;
            progress?.Invoke("Done: " + res, 1f);
            return res;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    // No welding and no smoothing here - the original faces with their original normals.
    static ImportResult ImportModel(string file, Dictionary<string, string> known, string texDir) =>
        GtaImporter.Import(file, new ImportOptions
        { KnownTextures = known, TextureFolder = texDir, WeldVertices = false, AutoSmoothAngle = 0, SkipExistingTextures = true });

    static double Fin(double v) => double.IsFinite(v) ? v : 0; // a zero-area face can leave a derived value NaN; JSON has no NaN
    static float Fin(float v) => float.IsFinite(v) ? v : 0;

    /// <summary>
    /// The path and extension are stripped so that names match the DDS file names held in written;
    /// an empty or null name gives null.
    /// </summary>
    static string Tex(string t) => string.IsNullOrEmpty(t) ? null : Path.GetFileNameWithoutExtension(t);
    static string SafeName(string n) => ModelImporter.SafeName(n, "texture"); // what the importer writes, so material references still resolve

    /// <summary>
    /// The polygon is fanned from vertex 0, and the summed cross products give twice the area for a
    /// planar face. For a unit square quad the two triangles sum to (0, 0, 2), so the area is 1 and
    /// the normal is +Z. A degenerate face gets UnitZ and near-zero area, and the caller skips it.
    /// UV area uses the same fan with each triangle's absolute determinant halved.
    /// </summary>
    static (double area, System.Numerics.Vector3 normal, double uvArea) Measure(WelreTo.Core.Mesh.PolyMesh m, WelreTo.Core.Mesh.Face f)
    {
        var nSum = System.Numerics.Vector3.Zero; double area = 0, uvArea = 0;
        var p0 = m.Verts[f.V[0]]; var t0 = f.UV[0];
        for (int i = 1; i + 1 < f.V.Length; i++)
        {
            nSum += System.Numerics.Vector3.Cross(m.Verts[f.V[i]] - p0, m.Verts[f.V[i + 1]] - p0);
            var du = f.UV[i] - t0; var dv = f.UV[i + 1] - t0;
            uvArea += Math.Abs(du.X * dv.Y - du.Y * dv.X) * 0.5;
        }
        float len = nSum.Length();
        return (len * 0.5, len > 1e-9f ? nSum / len : System.Numerics.Vector3.UnitZ, uvArea);
    }
}
