using System.Numerics;
using System.Text;
using System.Text.Json;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.IO;

/// <summary>
/// glTF 2.0 / glb importer. No axis conversion is applied, but the node
/// hierarchy is real, so transforms matter here. Geometry is pulled
/// per-primitive and baked through the accumulated node matrix; skins and
/// animations are not imported.
/// </summary>
public static class GltfImporter
{
    private const uint GlbMagic = 0x46546C67; // "glTF" little-endian
    private const uint ChunkJson = 0x4E4F534A; // "JSON"
    private const uint ChunkBin = 0x004E4942; // "BIN\0"

    public static ImportResult Import(string path, ImportOptions opt)
    {
        byte[] bytes = File.ReadAllBytes(path);
        string json;
        byte[]? embeddedBin = null;

        // A file shorter than 12 bytes, or without the magic at offset 0, is treated as plain
        // .gltf text, and a leading BOM is stripped.
        if (bytes.Length >= 12 && BitConverter.ToUInt32(bytes, 0) == GlbMagic)
            (json, embeddedBin) = ReadGlb(bytes);
        else
            json = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        return ImportJson(json, embeddedBin, dir, Path.GetFileNameWithoutExtension(path), opt);
    }

    private static (string json, byte[]? bin) ReadGlb(byte[] b)
    {
        uint version = BitConverter.ToUInt32(b, 4);
        if (version != 2)
            throw new InvalidDataException($"GLB version {version} is not supported (glTF 2.0 only).");
        // The header length is clamped to the real file size, so a header that overstates it
        // cannot push chunk reads past the array.
        int len = (int)Math.Min(BitConverter.ToUInt32(b, 8), (uint)b.Length);
        int p = 12;
        string? json = null;
        byte[]? bin = null;
        while (p + 8 <= len)
        {
            // A length above int.MaxValue wraps negative here; the check below rejects it rather
            // than letting the cursor move backwards.
            int clen = (int)BitConverter.ToUInt32(b, p);
            uint type = BitConverter.ToUInt32(b, p + 4);
            p += 8;
            if (clen < 0 || p + clen > len)
                throw new InvalidDataException("GLB chunk runs past the end of the file.");
            // Only the first JSON and first BIN chunk are kept; later chunks of either type, and
            // unknown types, are stepped over.
            if (type == ChunkJson && json is null)
                json = Encoding.UTF8.GetString(b, p, clen).TrimEnd('\0', ' ');
            else if (type == ChunkBin && bin is null)
            {
                bin = new byte[clen];
                Buffer.BlockCopy(b, p, bin, 0, clen);
            }
            // A chunk of length 5 advances the cursor by 8, so the next header is read from the
            // aligned offset.
            p += (clen + 3) & ~3; // chunks are 4-byte aligned
        }
        if (json is null) throw new InvalidDataException("GLB has no JSON chunk.");
        return (json, bin);
    }

    // ---- entry ------------------------------------------------------------

    public static ImportResult ImportJson(string json, byte[]? glbBin, string dir, string modelName, ImportOptions opt)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = doc.RootElement;

        var c = new Ctx { Root = root, Dir = dir, ModelName = ModelImporter.SafeName(modelName, "model"), Opt = opt, Res = new ImportResult() };

        // Compressed-geometry extensions fail the whole import at once, because every primitive
        // that uses them has no readable positions.
        foreach (string ext in Strings(root, "extensionsRequired"))
        {
            if (ext is "KHR_draco_mesh_compression" or "EXT_meshopt_compression")
                throw new NotSupportedException($"This file uses {ext} (compressed geometry). Re-export it without mesh compression, or open and re-save it in Blender.");
            c.Res.Warnings.Add("Extension " + ext + " is not supported; the file may look different.");
        }
        foreach (string ext in Strings(root, "extensionsUsed"))
            if (ext is "KHR_texture_basisu" or "EXT_texture_webp") // basis needs transcoding, webp isn't a GTA format at all
                c.Res.Warnings.Add(ext + ": those textures may not load (PNG/JPG work).");

        // Buffers. The .gltf alone usually carries one buffer with a .bin
        // sitting right next to it; a glb carries its own inside the BIN chunk.
        var bufs = Arr(root, "buffers");
        c.Buffers = new byte[bufs.Count][];
        for (int i = 0; i < bufs.Count; i++)
        {
            var buf = bufs[i];
            if (buf.TryGetProperty("uri", out var uriEl) && uriEl.ValueKind == JsonValueKind.String)
                c.Buffers[i] = LoadUri(c, uriEl.GetString()!);
            else
                c.Buffers[i] = glbBin ?? throw new InvalidDataException("Buffer without data (a .gltf that lost its .bin?).");
        }

        // Materials first, so meshes can index them directly.
        var mats = Arr(root, "materials");
        // Materials keep their glTF index, so a primitive's material number is also its position
        // in Res.Materials. Any default material is appended after these.
        for (int i = 0; i < mats.Count; i++)
            c.Res.Materials.Add(ReadMaterial(c, mats[i], i));

        // The scene graph. Scene → node tree → mesh, accumulating transforms.
        var nodes = Arr(root, "nodes");
        var roots = new List<int>();
        var scenes = Arr(root, "scenes");
        // A scene index that is present but out of range, like a missing scenes array, falls
        // through to the parentless-node rule below.
        int sceneIdx = root.TryGetProperty("scene", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
        if (scenes.Count > 0 && sceneIdx < scenes.Count)
            roots.AddRange(Ints(scenes[sceneIdx], "nodes"));
        else
        {
            // No scene, or an empty one: every node nobody claims as a child.
            var child = new HashSet<int>();
            foreach (var n in nodes)
                foreach (int k in Ints(n, "children")) child.Add(k);
            for (int i = 0; i < nodes.Count; i++)
                if (!child.Contains(i)) roots.Add(i);
        }

        // The visiting set holds only the current path. A node reached from two parents is drawn
        // twice, while a node that is its own ancestor is cut off.
        var visiting = new HashSet<int>();
        foreach (int r in roots) Walk(c, nodes, r, Matrix4x4.Identity, visiting);
        // A file with nodes only draws meshes that some node reaches; this pass runs only when
        // there are no nodes at all.
        if (nodes.Count == 0)
        {
            // A mesh-only file with no nodes at all — meshes is still a list.
            var meshesEl = Arr(root, "meshes");
            for (int i = 0; i < meshesEl.Count; i++)
                AddMesh(c, i, Matrix4x4.Identity, null);
        }
        return c.Res;
    }

    private static void Walk(Ctx c, List<JsonElement> nodes, int index, Matrix4x4 parent, HashSet<int> visiting)
    {
        if (index < 0 || index >= nodes.Count || !visiting.Add(index)) return; // bad ref or a cycle — never loop forever
        var n = nodes[index];

        // glTF composes local = T·R·S, and the row-vector world point is
        // local_transformed_by (S·R·T) · parent_world.
        var local = LocalMatrix(n);
        // The local matrix goes on the left because Matrix4x4 uses row vectors. Example: local
        // scale 2 under a parent translation of (5,0,0) sends (1,0,0) to (7,0,0).
        var world = local * parent;

        if (n.TryGetProperty("mesh", out var m) && m.ValueKind == JsonValueKind.Number)
        {
            // A skinned mesh is meant to be bound to a skeleton; without it the
            // vertices are taken as authored, ignoring the node's transform.
            Matrix4x4 w = world;
            // The skin warning is added once per import, however many skinned nodes there are.
            if (n.TryGetProperty("skin", out _))
            {
                w = Matrix4x4.Identity;
                if (!c.SkinWarned)
                {
                    c.Res.Warnings.Add("Skinned mesh imported in its bind pose (the rig is not imported).");
                    c.SkinWarned = true;
                }
            }
            AddMesh(c, m.GetInt32(), w, Str(n, "name"));
        }
        foreach (int k in Ints(n, "children"))
            Walk(c, nodes, k, world, visiting);
        visiting.Remove(index);
    }

    private static Matrix4x4 LocalMatrix(JsonElement n)
    {
        if (n.TryGetProperty("matrix", out var m) && m.ValueKind == JsonValueKind.Array && m.GetArrayLength() == 16)
        {
            // glTF matrices are column-major: element i is column i/4, row i%4,
            // which is exactly the v * M convention Matrix4x4 uses for a point
            // row vector — so the array maps straight across.
            var f = m.EnumerateArray().Select(x => x.GetSingle()).ToArray();
            return new Matrix4x4(f[0], f[1], f[2], f[3],
                                 f[4], f[5], f[6], f[7],
                                 f[8], f[9], f[10], f[11],
                                 f[12], f[13], f[14], f[15]);
        }
        var t = Vec(n, "translation", 3, 0f);
        var r = Vec(n, "rotation", 4, 0f);
        var sc = Vec(n, "scale", 3, 1f);
        // The rotation is normalised, so a slightly off-unit quaternion does not add scale. A node
        // without rotation uses identity, because the zero default from Vec would not be a valid
        // quaternion.
        var q = n.TryGetProperty("rotation", out _)
            ? Quaternion.Normalize(new Quaternion(r[0], r[1], r[2], r[3])) : Quaternion.Identity;
        // T·R·S with the row-vector convention → S, then R, then T.
        return Matrix4x4.CreateScale(sc[0], sc[1], sc[2])
             * Matrix4x4.CreateFromQuaternion(q)
             * Matrix4x4.CreateTranslation(t[0], t[1], t[2]);
    }

    // ---- geometry ---------------------------------------------------------

    private static void AddMesh(Ctx c, int meshIndex, Matrix4x4 world, string? nodeName)
    {
        var meshes = Arr(c.Root, "meshes");
        if (meshIndex < 0 || meshIndex >= meshes.Count) return;

        var prims = Arr(meshes[meshIndex], "primitives");

        var mesh = new PolyMesh();
        // A negative determinant, for example a scale of (-1,1,1), reverses handedness. Swapping
        // two corners keeps the faces pointing outward.
        bool flip = world.GetDeterminant() < 0; // a mirrored node would turn every face inside out

        foreach (var p in prims)
        {
            int mode = p.TryGetProperty("mode", out var md) ? md.GetInt32() : 4; // default = TRIANGLES
            // Modes 0 to 3 are points and lines. Modes above 6 pass this check but produce no
            // triangles below.
            if (mode < 4) { c.Res.Warnings.Add("Points and lines were skipped (only triangles are imported)."); continue; }
            if (!p.TryGetProperty("attributes", out var attrs)) continue;
            if (!attrs.TryGetProperty("POSITION", out var posEl)) continue;
            if (p.TryGetProperty("extensions", out var pext) && pext.TryGetProperty("KHR_draco_mesh_compression", out _))
                throw new NotSupportedException("This file uses Draco mesh compression. Re-export it without compression, or re-save it in Blender.");

            float[] pos = ReadAccessor(c, posEl.GetInt32(), out int pn, out int pc);
            // UVs and colours are optional — a prim may have none, or only one.
            float[]? uv = null, col = null;
            int uvC = 0, colC = 0;
            if (attrs.TryGetProperty("TEXCOORD_0", out var uvEl)) uv = ReadAccessor(c, uvEl.GetInt32(), out uvC, out _);
            if (attrs.TryGetProperty("COLOR_0", out var colEl) || attrs.TryGetProperty("_COLOR_0", out colEl)) col = ReadAccessor(c, colEl.GetInt32(), out colC, out _);

            int[] idx;
            if (p.TryGetProperty("indices", out var idxEl) && idxEl.ValueKind == JsonValueKind.Number)
            {
                var raw = ReadAccessor(c, idxEl.GetInt32(), out _, out _);
                idx = new int[raw.Length];
                for (int i = 0; i < raw.Length; i++) idx[i] = (int)raw[i];
            }
            else { idx = Enumerable.Range(0, pc).ToArray(); }

            // Triangle list: corner k → vertex idx[k]. GL_TRIANGLE_STRIP
            // alternates winding; GL_TRIANGLE_FAN winds about the first vertex.
            var tris = new List<(int a, int b, int d)>(idx.Length / 3);
            if (mode == 4)
                for (int k = 0; k + 2 < idx.Length; k += 3) tris.Add((idx[k], idx[k + 1], idx[k + 2]));
            else if (mode == 5)
                for (int k = 0; k + 2 < idx.Length; k++)
                    tris.Add(k % 2 == 0 ? (idx[k], idx[k + 1], idx[k + 2]) : (idx[k + 1], idx[k], idx[k + 2]));
            else if (mode == 6)
                for (int k = 1; k + 1 < idx.Length; k++) tris.Add((idx[0], idx[k], idx[k + 1]));

            int mat = p.TryGetProperty("material", out var me) && me.ValueKind == JsonValueKind.Number ? me.GetInt32() : -1;
            // An out-of-range material index also gets the shared default, which is created once
            // and reused for the whole import.
            if (mat < 0 || mat >= c.Res.Materials.Count)
            {
                // A primitive with no material still has to carry *a* shader — give it one.
                if (c.DefaultMaterial < 0)
                {
                    c.Res.Materials.Add(GtaMaterial.CreateDefault(0, c.ModelName + "_default", new Vector3(0.75f)));
                    c.DefaultMaterial = c.Res.Materials.Count - 1;
                }
                mat = c.DefaultMaterial;
            }

            // Primitives of one mesh share a PolyMesh, so face indices are offset by the vertices
            // already added.
            int baseV = mesh.Verts.Count;
            for (int v = 0; v < pc; v++)
                mesh.Verts.Add(Vector3.Transform(new Vector3(pos[v * pn], pos[v * pn + 1], pos[v * pn + 2]), world));

            foreach (var (a, b, d) in tris)
            {
                // Only the upper bound needs checking. Indices come from unsigned component types,
                // so they are never negative, except for a uint32 above int.MaxValue, which wraps.
                if (a >= pc || b >= pc || d >= pc) continue; // a bad index would crash; from a real file means a bad file
                if (a == b || b == d || a == d) continue;    // tristrip degenerates are normal
                int[] tri = flip ? new[] { a, d, b } : new[] { a, b, d };
                var face = new Face(new[] { tri[0] + baseV, tri[1] + baseV, tri[2] + baseV }, mat, 1u);
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[k];
                    // UV and colour reads are bounds-checked, because their accessors may have
                    // fewer entries than POSITION; missing corners keep the Face defaults.
                    if (uv is not null && v * uvC + 1 < uv.Length)
                        face.UV[k] = new Vector2(uv[v * uvC], uv[v * uvC + 1]);
                    if (col is not null && v * colC + 2 < col.Length)
                        face.Col[k] = new Vector4(col[v * colC], col[v * colC + 1], col[v * colC + 2], colC > 3 ? col[v * colC + 3] : 1f);
                }
                mesh.Faces.Add(face);
            }
        }

        // Meshes with no surviving triangles are dropped, and they do not use up an
        // unnamed-number.
        if (mesh.Faces.Count == 0) return;
        var name = ModelImporter.SafeName(nodeName ?? Str(meshes[meshIndex], "name"),
                                          $"{c.ModelName}_{(c.Unnamed += 1):00}");
        if (mesh.Verts.Count > 65535)
            c.Res.Warnings.Add($"{name}: {mesh.Verts.Count:N0} vertices before welding; GTA drawables top out at 65,535 per model.");
        c.Res.Meshes.Add(new ImportedMesh { Name = name, Mesh = mesh });
    }

    // ---- materials & textures --------------------------------------------

    private static GtaMaterial ReadMaterial(Ctx c, JsonElement m, int i)
    {
        var mat = GtaMaterial.CreateDefault(0, ModelImporter.SafeName(Str(m, "name"), $"{c.ModelName}_mat{i}"),
                                            new Vector3(0.8f));
        bool hasNormal = false;

        if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
        {
            var bc = Vec(pbr, "baseColorFactor", 4, 1f);
            mat.ViewportColour = new Vector3(bc[0], bc[1], bc[2]);
            if (pbr.TryGetProperty("baseColorTexture", out var bct))
                mat.DiffuseTexture = TextureFile(c, bct);
        }
        if (m.TryGetProperty("normalTexture", out var nt))
        {
            mat.BumpTexture = TextureFile(c, nt);
            hasNormal = mat.BumpTexture is not null;
        }
        // Metallic/roughness/occlusion maps are not used; the emissive one
        // stands in for the diffuse when there is no base colour texture.
        if (mat.DiffuseTexture is null && m.TryGetProperty("emissiveTexture", out var et))
            mat.DiffuseTexture = TextureFile(c, et);

        string alpha = Str(m, "alphaMode") ?? "OPAQUE";
        var emissive = Vec(m, "emissiveFactor", 3, 0f);
        // Glow is the sum of the channels, so (1,1,0) counts as glowing but (0.5,0.5,0.5) does
        // not.
        bool glow = emissive[0] + emissive[1] + emissive[2] > 1.5f;
        mat.Shader = alpha switch
        {
            // MASK punches a hole at the cutoff — that is what cutout is.
            "MASK" => "normal_cutout",
            // BLEND picks a decal shader, with or without a normal map.
            "BLEND" => hasNormal ? "normal_decal" : "decal",
            _ => glow ? "emissive" : hasNormal ? "normal" : "default",
        };
        // This runs after the texture lookup. A base colour of (1,1,1) with a texture becomes 0.8
        // grey, while a tinted factor is kept.
        if (mat.DiffuseTexture is not null && mat.ViewportColour.X > 0.99f && mat.ViewportColour.Y > 0.99f && mat.ViewportColour.Z > 0.99f)
            mat.ViewportColour = new Vector3(0.8f); // a white tint would just wash the texture out
        return mat;
    }

    /// <summary>Resolve a texture info block to a file on disk, extracting an
    /// embedded image into the textures folder when the file is a .glb.</summary>
    private static string? TextureFile(Ctx c, JsonElement texInfo)
    {
        if (!texInfo.TryGetProperty("index", out var idxEl) || idxEl.ValueKind != JsonValueKind.Number) return null;
        var textures = Arr(c.Root, "textures");
        int ti = idxEl.GetInt32();
        if (ti < 0 || ti >= textures.Count) return null;
        var tex = textures[ti];
        int img = tex.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : -1;
        // A source-less texture can carry its image in an extension — WebP
        // usually, which isn't a format GTA reads anyway. Take it where present.
        if (img < 0 && tex.TryGetProperty("extensions", out var tex2))
            foreach (var ext in tex2.EnumerateObject())
                if (ext.Value.TryGetProperty("source", out var es)) { img = es.GetInt32(); c.Res.Warnings.Add("Texture uses " + ext.Name + "; it may not display."); break; }
        if (img < 0) return null;

        // The cache also stores null for failed images, so a broken image warns only once however
        // many materials use it.
        if (c.ImageFiles.TryGetValue(img, out var done)) return done;
        string? path = null;
        try { path = WriteImage(c, img); }
        catch (Exception e) { c.Res.Warnings.Add($"Image {img} could not be extracted: {e.Message}"); }
        c.ImageFiles[img] = path;
        return path;
    }

    private static string? WriteImage(Ctx c, int index)
    {
        var images = Arr(c.Root, "images");
        if (index >= images.Count) return null;
        var im = images[index];
        string? mime = Str(im, "mimeType");
        byte[] data;

        if (im.TryGetProperty("uri", out var uriEl) && uriEl.ValueKind == JsonValueKind.String)
        {
            string uri = uriEl.GetString()!;
            if (!uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // An external image — use it where it already is.
                string? ext = ResolveInDir(c.Dir, uri);
                return ext is not null && File.Exists(ext) ? ext : null;
            }
            // mimeType wasn't set on an embedded image (some exporters skip it
            // and leave it in the data URI) — take it from there before
            // falling back to sniffing the header.
            if (mime is null)
            {
                int semi = uri.IndexOf(';');
                int comma = uri.IndexOf(',');
                // A semicolon at 5 or less is not a media-type end, for example "data:;base64,",
                // and it falls back to the comma. An empty media type leaves mime null so the data
                // is sniffed.
                int metaEnd = semi > 5 ? semi : comma;
                if (metaEnd > 5)
                    mime = uri.Substring(5, metaEnd - 5);
            }
            data = LoadUri(c, uri);
        }
        else if (im.TryGetProperty("bufferView", out var bvEl))
            data = BufferViewBytes(c, bvEl.GetInt32());
        else
            return null;

        string ext2 = mime switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            "image/ktx2" => ".ktx2",
            _ => Sniff(data),
        };
        string folder = c.Opt.TextureFolder ?? Path.Combine(c.Dir, c.ModelName + "_textures");
        try { Directory.CreateDirectory(folder); }
        catch { folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelreTo", "imported", c.ModelName); Directory.CreateDirectory(folder); }

        string baseName = ModelImporter.SafeName(Str(im, "name"), $"{c.ModelName}_tex{index}");
        string path = Path.Combine(folder, baseName + ext2);
        int n = 2;
        // An existing file with identical bytes is reused. A different file with the same name
        // gets _2, _3 … so earlier imports are not overwritten.
        while (File.Exists(path) && !SameBytes(path, data))
            path = Path.Combine(folder, $"{baseName}_{n++}{ext2}");
        if (!File.Exists(path)) File.WriteAllBytes(path, data);
        // Reused files are listed here too, not only the newly written ones.
        c.Res.TexturesWritten.Add(path);
        return path;
    }

    private static bool SameBytes(string path, byte[] data)
    {
        var fi = new FileInfo(path);
        return fi.Length == data.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(data);
    }

    private static string Sniff(byte[] d)
    {
        if (d.Length > 8 && d[0] == 0x89 && d[1] == 0x50) return ".png";
        if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) return ".jpg";
        if (d.Length > 12 && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50) return ".webp";
        return ".bin"; // unknown — keep it rather than guess
    }

    // ---- buffers & accessors ---------------------------------------------

    private static byte[] LoadUri(Ctx c, string uri)
    {
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int comma = uri.IndexOf(',');
            if (comma < 0) throw new InvalidDataException("Malformed data URI.");
            var meta = uri.Substring(0, comma);
            string body = uri.Substring(comma + 1);
            // A data URI without ;base64 is percent-decoded text, stored as UTF-8 bytes.
            return meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(body)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body));
        }
        string path = ResolveInDir(c.Dir, uri)
            ?? throw new InvalidDataException("Buffer file " + uri + " lies outside the folder of the .gltf.");
        if (!File.Exists(path)) throw new FileNotFoundException("Missing buffer file " + uri + " next to the .gltf.");
        return File.ReadAllBytes(path);
    }

    /// <summary>The full path of a relative URI under <paramref name="dir"/>,
    /// or null when it points outside that folder.</summary>
    private static string? ResolveInDir(string dir, string uri)
    {
        string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
        string full = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(uri)));
        // The trailing separator stops a sibling such as "models2" passing a prefix test for
        // "models". On the base folder itself, the path is rejected.
        string prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // Paths are compared case-insensitively on Windows and macOS, matching their default file
        // systems, and exactly elsewhere.
        var cmp = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return full.StartsWith(prefix, cmp) ? full : null;
    }

    private static byte[] BufferViewBytes(Ctx c, int view)
    {
        var bv = Arr(c.Root, "bufferViews")[view];
        var buf = c.Buffers[bv.GetProperty("buffer").GetInt32()];
        int off = Int(bv, "byteOffset", 0), len = bv.GetProperty("byteLength").GetInt32();
        if (off + len > buf.Length) throw new InvalidDataException("bufferView runs past its buffer.");
        var bytes = new byte[len];
        Buffer.BlockCopy(buf, off, bytes, 0, len);
        return bytes;
    }

    /// <summary>Read an accessor as floats, component by component, with
    /// handling of the normalised integer encodings. Sparse data is not
    /// applied.</summary>
    private static float[] ReadAccessor(Ctx c, int index, out int comps, out int count)
    {
        var acc = Arr(c.Root, "accessors")[index];
        count = acc.GetProperty("count").GetInt32();
        comps = Str(acc, "type") switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4,
            "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
            _ => 1,
        };
        int ctype = acc.GetProperty("componentType").GetInt32();
        bool norm = acc.TryGetProperty("normalized", out var nEl) && nEl.ValueKind == JsonValueKind.True;
        int csize = ctype switch
        {
            5120 or 5121 => 1,
            5122 or 5123 => 2,
            _ => 4, // 5125 uint32, 5126 float
        };
        var result = new float[count * comps];

        if (acc.TryGetProperty("sparse", out var sparse))
            c.Res.Warnings.Add("Sparse accessors are not supported; some vertices may be off.");
        if (!acc.TryGetProperty("bufferView", out var bvEl) || bvEl.ValueKind != JsonValueKind.Number)
            return result; // all zeros — gltf allows it for e.g. sparse-only

        var bv = Arr(c.Root, "bufferViews")[bvEl.GetInt32()];
        var buf = c.Buffers[bv.GetProperty("buffer").GetInt32()];
        int off = Int(bv, "byteOffset", 0) + Int(acc, "byteOffset", 0);
        int stride = Int(bv, "byteStride", 0);
        // When byteStride is absent, elements are packed tightly. A VEC3 float has a stride of 12
        // bytes.
        if (stride == 0) stride = csize * comps; // tightly packed

        for (int i = 0; i < count; i++)
        {
            int at = off + i * stride;
            for (int k = 0; k < comps; k++)
            {
                int p = at + k * csize;
                if (p + csize > buf.Length) throw new InvalidDataException("Accessor runs past its buffer.");
                result[i * comps + k] = ctype switch
                {
                    5126 => BitConverter.ToSingle(buf, p),
                    5125 => BitConverter.ToUInt32(buf, p),
                    5123 => norm ? BitConverter.ToUInt16(buf, p) / 65535f : BitConverter.ToUInt16(buf, p),
                    5122 => norm ? Math.Max(BitConverter.ToInt16(buf, p) / 32767f, -1f) : BitConverter.ToInt16(buf, p),
                    5121 => norm ? buf[p] / 255f : buf[p],
                    5120 => norm ? Math.Max((sbyte)buf[p] / 127f, -1f) : (sbyte)buf[p],
                    _ => 0f,
                };
            }
        }
        return result;
    }

    // ---- small JSON helpers -----------------------------------------------

    private static List<JsonElement> Arr(JsonElement e, string name)
        => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToList() : new();
    private static IEnumerable<int> Ints(JsonElement e, string name)
        => Arr(e, name).Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32());
    private static IEnumerable<string> Strings(JsonElement e, string name)
        => Arr(e, name).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!);
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int Int(JsonElement e, string name, int def)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : def;
    /// <summary>A fixed-length float array out of a JSON array, padded with
    /// the defaults glTF specifies when the array is absent or short.</summary>
    private static float[] Vec(JsonElement e, string name, int n, float def)
    {
        var arr = Enumerable.Repeat(def, n).ToArray();
        if (e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (var v in a.EnumerateArray())
            {
                // Extra JSON elements are ignored, and a short array keeps the default in its last
                // slots.
                if (i >= n) break;
                arr[i++] = v.GetSingle();
            }
        }
        return arr;
    }

    private sealed class Ctx
    {
        public JsonElement Root;
        public byte[][] Buffers = null!;
        public string Dir = null!;
        public string ModelName = null!;
        public ImportOptions Opt = null!;
        public ImportResult Res = null!;
        public int Unnamed;
        public bool SkinWarned;
        /// <summary>
        /// The key is the glTF image index, and the value is the written path or null when
        /// extraction failed.
        /// </summary>
        public readonly Dictionary<int, string?> ImageFiles = new();
        /// <summary>
        /// -1 until a primitive needs a fallback material; after that it is the index of that
        /// material in Res.Materials.
        /// </summary>
        public int DefaultMaterial = -1;
    }
}
