/*
 * Builds a wearable ped resource from selected scene objects by borrowing a game ped's skeleton,
 * skinned body and metadata. LoadDonor reads the donor's .yft for its skeleton and raw bytes. It
 * parses the donor's .ydd through XML to collect points, triangles and four bone indices and
 * weights per point into a Body. Export turns the selection into a model and skins it against that
 * Body, first rotating the donor's arms toward the selection's arms when they differ. It then
 * writes the .ydd, .ytd, .ymt, the donor's .yft unchanged, a renamed peds entry and two script
 * files into one folder. Fit and GhostMesh read the same Body, and Export returns its failures in
 * the report instead of throwing.
 */
using System.Numerics;
using System.Text;
using System.Xml;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using MetaXml = CodeWalker.GameFiles.MetaXml;

namespace WelreTo.Core.Gta.Forge;

/// <summary>
/// Make a ped: the whole chain in one action - the body mesh, the .ydd with the
/// donor's own weights and skeleton, the .ytd, the .ymt, the patched peds.meta,
/// and the matching .yft (the donor's skeleton and ragdoll).
///
/// An animal or an oddly proportioned ped cannot be worn as it is: the body
/// stretches along with the mesh and the skinning turns it inside out. The
/// mesh is therefore fitted onto the donor skeleton, bone by bone, with the
/// same numbers the donor's own mesh has.
/// </summary>
public static class PedForge
{
    /// <summary>
    /// A choosable donor: a display label, the game model name that LoadDonor looks up, and a flag
    /// marking animals.
    /// </summary>
    public sealed record Donor(string Label, string Model, bool Animal);

    /// <summary>
    /// Export settings; Export dereferences Donor.Model only when no preloaded Body is passed to
    /// it.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Must be set before Export unless a Body is passed in.
        /// </summary>
        public Donor Donor = null!;
        /// <summary>
        /// Sanitised by ForgeCommon.SafeName in Export; an empty result falls back to this same
        /// default.
        /// </summary>
        public string Name = "solrotix_ped";
    }

    /// <summary>The donors to choose from: game peds whose skeleton and body are borrowed.</summary>
    public static readonly Donor[] Donors =
    [
        new("Man (hipster)", "a_m_y_hipster_01", false),
        new("Woman (hipster)", "a_f_y_hipster_01", false),
        new("Man (business)", "a_m_y_business_01", false),
        new("Deer", "a_c_deer", true),
        new("Boar", "a_c_boar", true),
        new("Cow", "a_c_cow", true),
        new("Pig", "a_c_pig", true),
        new("Coyote", "a_c_coyote", true),
        new("Mountain lion", "a_c_mtlion_02", true),
        new("Dog (rottweiler)", "a_c_rottweiler_02", true),
        new("Dog (Chop)", "a_c_chop_02", true),
        new("Dog (pug)", "a_c_pug", true),
        new("Dog (poodle)", "a_c_poodle", true),
        new("Dog (westie)", "a_c_westy", true),
        new("Cat", "a_c_cat_01", true),
        new("Rabbit", "a_c_rabbit_01", true),
        new("Rat", "a_c_rat", true),
        new("Hen", "a_c_hen", true),
        new("Chimp", "a_c_chimp", true),
        new("Monkey (rhesus)", "a_c_rhesus", true),
    ];

    /// <summary>
    /// Component prefixes; LoadDonor builds "&lt;prefix&gt;_000_u" and "_r" names from them, and
    /// their positions give the component ids used in Ymt (head 0, uppr 3, lowr 4).
    /// </summary>
    private static readonly string[] Comps =
    [
        "head", "berd", "hair", "uppr", "lowr", "hand", "feet",
        "teef", "accs", "task", "decl", "jbib",
    ];

    /// <summary>The stripped body of the donor ped: skeleton and skinned mesh.</summary>
    public sealed class Body
    {
        /// <summary>
        /// Sanitised model name; Export's peds filter compares lower-cased entry names against it.
        /// </summary>
        public string Model = null!;
        /// <summary>
        /// Filled by ForgeCommon.Bones; Idx values and the pose arrays index into this list.
        /// </summary>
        public List<ForgeBone> Bones = new();
        /// <summary>
        /// Set once to Bones.Count in LoadDonor; MatchArms, DonorSkin and StubModel size their
        /// arrays by it.
        /// </summary>
        public int BoneCount;

        // Skinned body of the donor, on SKELETON space coordinates.
        public List<Vector3> Points = new();
        /// <summary>
        /// Three indices per triangle, already offset to point into the combined Points list.
        /// </summary>
        public List<int> Triangles = new();
        /// <summary>
        /// A slot whose weight is zero holds -1 instead of a bone.
        /// </summary>
        public List<int> Idx = new();   // 4 per point, on game bone indices
        /// <summary>
        /// Stored even for unused slots, so Idx and W stay aligned at four entries per point.
        /// </summary>
        public List<float> W = new();   // 4 per point, 0..1
        /// <summary>
        /// Starts inverted so the first point sets both bounds; a body with no points keeps them
        /// inverted.
        /// </summary>
        public Vector3 Min = new(float.MaxValue);
        /// <summary>
        /// Upper bound of Points; Fit, StubModel and the stub textures use Min and Max for
        /// placement and scale.
        /// </summary>
        public Vector3 Max = new(float.MinValue);

        /// <summary>
        /// The donor .yft exactly as read: copied to the output and parsed again by SkeletonXml.
        /// </summary>
        public byte[] Yft = null!;
    }

    /// <summary>
    /// Takes the first model asset with a .ydd extension and the given name, both compared
    /// case-insensitively; returns null, with a null asset, when there is none.
    /// </summary>
    private static YddFile? FindYdd(GameFiles game, string model, out GameAsset? asset)
    {
        // The asset is returned through the out parameter so a caller can reach the archive entry,
        // not just the parsed file.
        asset = game.Models.FirstOrDefault(m =>
            m.Ext.Equals(".ydd", StringComparison.OrdinalIgnoreCase) &&
            m.Name.Equals(model, StringComparison.OrdinalIgnoreCase));
        // A missing .ydd is not an error here; LoadDonor is the caller that turns null into an
        // exception.
        if (asset == null) return null;
        // The parsed dictionary is returned as loaded, with no check that it holds any drawables.
        var ydd = new YddFile();
        // Loads the raw bytes of that asset into the YddFile.
        ydd.Load(game.ModelBytes(asset));
        return ydd;
    }

    /// <summary>
    /// Take the donor ped apart: its skeleton (the file it ships) and its real
    /// skinned body (the male components of its own drawable, whose weights
    /// move it).
    /// </summary>
    public static Body LoadDonor(GameFiles game, string model)
    {
        // Sanitising first keeps the lookup name and Body.Model identical.
        model = ForgeCommon.SafeName(model);
        var asset = game.Models.FirstOrDefault(m =>
            m.Ext.Equals(".yft", StringComparison.OrdinalIgnoreCase) &&
            m.Name.Equals(model, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"{model}.yft is not in the game files (not a ped?).");
        // Kept as raw bytes because they are shipped unchanged as the output .yft.
        var yftBytes = game.ModelBytes(asset);
        // The .yft is parsed only to reach its skeleton.
        var yft = new YftFile();
        // Parses the same bytes that are stored in the Body.
        yft.Load(yftBytes);
        // The skeleton is read only to build the bone list; a .yft without a fragment drawable or
        // skeleton stops here.
        var skeleton = yft.Fragment?.Drawable?.Skeleton
            ?? throw new InvalidDataException($"{model}.yft has no skeleton.");

        // Without the .ydd there is no skinned body to take weights from, so the export cannot
        // continue.
        var ydd = FindYdd(game, model, out _)
            ?? throw new FileNotFoundException($"{model}.ydd is not in the game files.");

        // The bone list built from the skeleton becomes the index space for every later weight and
        // pose array.
        var body = new Body { Model = model, Yft = yftBytes, Bones = ForgeCommon.Bones(skeleton) };
        // Cached so later code does not recount the list.
        body.BoneCount = body.Bones.Count;

        // Drawable names can come out of the XML either as text or as "hash_" plus eight hex
        // digits, so both forms of each base name are accepted, e.g. "uppr_000_u" and its hashed
        // spelling.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Comps)
            foreach (var v in new[] { "u", "r" })
            {
                // Base component name, e.g. "head_000_r".
                var nm = c + "_000_" + v;
                // The readable form of the name.
                wanted.Add(nm);
                // JenkHash of the same name, upper-case hex padded to eight digits to match the
                // "hash_XXXXXXXX" spelling.
                wanted.Add("hash_" + JenkHash.GenHash(nm).ToString("X8"));
            }

        // YddXml reads the TXT files of the skeleton's animations from the
        // folder it is given: a scratch folder keeps that silent.
        var meta = Path.Combine(Path.GetTempPath(), "landenor_peddonor");
        // Created before the XML conversion, which reads from it.
        Directory.CreateDirectory(meta);
        // The dictionary is converted to XML and read back through XPath.
        var doc = new XmlDocument();
        // Converts the parsed .ydd to XML text and loads it.
        doc.LoadXml(YddXml.GetXml(ydd, meta));
        // Every drawable item in the dictionary, whatever its name.
        var ddsList = doc.SelectNodes("/DrawableDictionary/Item")!.Cast<XmlElement>().ToList();
        // Names are trimmed and matched case-insensitively against the wanted set; an item without
        // a Name never matches.
        var dds = ddsList.Where(i => wanted.Contains(i["Name"]?.InnerText?.Trim() ?? "")).ToList();
        // When no base component name matches, every drawable in the dictionary is read instead.
        if (dds.Count == 0) dds = ddsList;
        // Each drawable appends its geometry to the same Body, so read order decides point
        // offsets.
        foreach (var d in dds) ReadDrawable(d, body);

        // Reached when no geometry had Position, BlendWeights and BlendIndices in its layout.
        if (body.Points.Count == 0)
            throw new InvalidDataException($"{model}.ydd: no skinned body found.");
        // The Body returned holds skeleton, points, triangles, weights and bounds.
        return body;
    }

    /// <summary>Read back the high model of one drawable of the donor: skinned mesh.</summary>
    private static void ReadDrawable(XmlElement d, Body body)
    {
        // Drawables without a high model contribute nothing.
        if (d.SelectSingleNode("DrawableModelsHigh") is not XmlElement models) return;
        // The male model (Item 0 of DrawableModelsHigh): its own weights and
        // its own bone mapping (BoneIDs), exactly like the game does.
        foreach (XmlElement m in models.SelectNodes("Item/Geometries/Item")!)
        {
            // BoneIDs maps a geometry's local blend index to a skeleton bone; an empty list means
            // blend indices already are bone indices.
            var boneIds = (m["BoneIDs"]?.InnerText ?? "")
                .Split([',', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

            // The child element names of the layout give the column order of each vertex line.
            var layoutNode = m.SelectSingleNode("VertexBuffer/Layout");
            // Only the element names are kept, in order.
            var layout = layoutNode?.ChildNodes.OfType<XmlElement>().Select(e => e.Name).ToList();
            // Vertex data is text, one vertex per line.
            var data = m.SelectSingleNode("VertexBuffer/Data")?.InnerText;
            // Geometry without a layout or data is skipped.
            if (layout == null || data == null) continue;
            // Column positions within each vertex line.
            int po = layout.IndexOf("Position"), bw = layout.IndexOf("BlendWeights"), bi = layout.IndexOf("BlendIndices");
            // Geometry lacking a position or skin column cannot be skinned and is skipped.
            if (po < 0 || bw < 0 || bi < 0) continue;

            // Triangle indices are local to this geometry, so they are shifted by the number of
            // points already collected.
            int baseVert = body.Points.Count;
            // Each non-empty line of the vertex data is one vertex.
            foreach (var raw in data.Split('\n'))
            {
                // Surrounding whitespace is removed before splitting.
                var line = raw.Trim();
                // Blank lines are ignored.
                if (line.Length == 0) continue;
                // Columns are separated by three spaces; the values inside one column by single
                // spaces.
                var parts = line.Split("   ");
                // Parses one column's values with the invariant culture.
                float[] F(int i) => parts[i].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Lines with fewer columns than the layout are skipped.
                if (parts.Length < layout.Count) continue;
                // Position, blend weights and blend indices for this vertex.
                var p = F(po); var w = F(bw); var bi4 = F(bi);
                // Only the first three position values are used.
                var v = new Vector3(p[0], p[1], p[2]);
                body.Points.Add(v);
                // Donor bounds grow with every accepted point.
                body.Min = Vector3.Min(body.Min, v); body.Max = Vector3.Max(body.Max, v);
                // Every point gets exactly four Idx and four W entries.
                for (int i = 0; i < 4; i++)
                {
                    // Example: local index 2 with BoneIDs [0, 11, 24] gives bone 24; a local index
                    // past the list falls back to bone 0.
                    int gi = (int)bi4[i];
                    // Without a BoneIDs list the local index is used directly.
                    int bone = boneIds.Length > 0 ? (gi < boneIds.Length ? boneIds[gi] : 0) : gi;
                    // Unused slots are marked -1 so later code can skip them.
                    body.Idx.Add(w[i] > 0 ? bone : -1);
                    // Blend weights come as 0..255, so 255 becomes 1.0 and 128 about 0.5.
                    body.W.Add(w[i] / 255f);
                }
            }
            // Index buffer values as a flat list; whitespace of any kind separates them.
            int[] tris = (m.SelectSingleNode("IndexBuffer/Data")?.InnerText ?? "")
                .Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // Example: with 500 points read before this geometry, local index 3 becomes 503.
            foreach (int t in tris) body.Triangles.Add(baseVert + t);
        }
    }

    /// <summary>
    /// The donor's skinned body as a plain mesh: its points and its
    /// triangles, degenerate ones left out.
    /// </summary>
    public static PolyMesh GhostMesh(Body body)
    {
        // Builds a plain mesh from the donor body, used for previewing.
        var m = new PolyMesh();
        // Every point becomes a vertex, so vertex numbers equal Body indices.
        foreach (var p in body.Points) m.AddVertex(p);
        // Walks the index list in threes; a trailing one or two indices are ignored.
        for (int i = 0; i + 2 < body.Triangles.Count; i += 3)
        {
            // First corner of the triangle.
            var a = body.Triangles[i];
            // Second corner of the triangle.
            var b = body.Triangles[i + 1];
            // Third corner of the triangle.
            var c = body.Triangles[i + 2];
            // Triangles with a repeated corner, or whose third index is past the point list, are
            // left out.
            if (a == b || b == c || a == c || c >= body.Points.Count) continue;
            // Each kept triangle becomes one three-corner face.
            m.AddFace([a, b, c], 0, 0u);
        }
        // Returns the mesh built from the donor's points and kept triangles.
        return m;
    }

    /// <summary>
    /// Fit the selection's shape onto the donor body's: align bottoms, centre
    /// it on the donor, and scale it evenly to the donor's height.
    /// </summary>
    public static Matrix4x4 Fit(IReadOnlyList<Vector3> pts, Body body)
    {
        // Bounds of the selection, found in one pass.
        var min = new Vector3(float.MaxValue);
        // Starts inverted so the first point sets it.
        var max = new Vector3(float.MinValue);
        // Grows both bounds over every point.
        foreach (var p in pts) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        // Only heights are compared, so width and depth are not matched, only scaled evenly.
        float mySpan = max.Z - min.Z;
        // The donor's height, from Body.Min and Body.Max.
        float dstSpan = body.Max.Z - body.Min.Z;
        // Example: selection Z from 0 to 2 and donor Z from -1 to 0.8 give s = 1.8 / 2 = 0.9; a
        // flat selection (span 0.0001 or less) keeps scale 1.
        float s = mySpan > 0.0001f ? dstSpan / mySpan : 1f;
        // Bottom centre of the selection: its X and Y midpoints at its lowest Z.
        var origin = new Vector3((min.X + max.X) / 2, (min.Y + max.Y) / 2, min.Z);
        // Bottom centre of the donor body.
        var target = new Vector3((body.Min.X + body.Max.X) / 2, (body.Min.Y + body.Max.Y) / 2, body.Min.Z);
        // With row vectors this moves the selection's bottom centre to the origin, scales about
        // it, then moves it onto the donor's bottom centre.
        return Matrix4x4.CreateTranslation(-origin)
             * Matrix4x4.CreateScale(s)
             * Matrix4x4.CreateTranslation(target);
    }

    /// <summary>
    /// Writes the whole resource under outputFolder/name; any exception becomes an error entry and
    /// the partial report is still returned.
    /// </summary>
    public static ForgeReport Export(GameFiles game, Scene scene, IReadOnlyList<SceneObject> objects,
        Options o, string outputFolder, Func<string, RgbaImage?> imageLoader,
        IEnumerable<string>? textureFolders, Body? body = null)
    {
        // Collects files, info, warnings and errors for the caller.
        var r = new ForgeReport();
        try
        {
            // The ped name is sanitised before it is used in paths and file names.
            var name = ForgeCommon.SafeName(o.Name);
            // An empty sanitised name falls back to the default.
            if (string.IsNullOrEmpty(name)) name = "solrotix_ped";

            // Resource root folder.
            var root = Path.Combine(outputFolder, name);
            // The report records the folder even when the export later fails.
            r.Folder = root;
            // Game files go in the stream subfolder.
            var stream = Path.Combine(root, "stream");
            // Creates the stream folder and its parents.
            System.IO.Directory.CreateDirectory(stream);

            // ---- the donor: skinned mesh and skeleton --------------------
            body ??= LoadDonor(game, o.Donor.Model);

            // ---- the selection, as the high LOD of the head drawable -----
            var model = GtaModel.Build("head_000_r", scene,
                objects.Select(x => (x, x.World)));
            // An empty model returns early with only the folders created.
            if (model.IsEmpty)
            {
                // Explains why nothing else was written.
                r.Errors.Add("The selected objects have no geometry.");
                // Returns before the texture and file steps.
                return r;
            }
            // The first material with a diffuse texture wins; otherwise the first part's material
            // is used.
            GtaMaterial material = model.Parts.Select(p => p.Material).FirstOrDefault(m => !string.IsNullOrEmpty(m.DiffuseTexture))
                                   ?? model.Parts[0].Material;
            // Counts distinct diffuse names case-insensitively, ignoring parts with none.
            var texCount = model.Parts.Select(p => p.Material.DiffuseTexture)
                .Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Only one diffuse texture is carried over, so more than one only warns.
            if (texCount > 1)
                r.Warnings.Add("Several textures: a ped body has one texture. The first one is used (bake them into one atlas for the right look).");

            // One material only: the atlas shader of the donor, its textures.
            var mat = new GtaMaterial
            {
                Id = 2147483636, Name = "ped", Shader = "ped",
                DiffuseTexture = material.DiffuseTexture,
                BumpTexture = material.BumpTexture,
                SpecTexture = material.SpecTexture,
                ViewportColour = material.ViewportColour,
            };
            // Every part shares one material, matching the single shader PedDrawable writes.
            foreach (var p in model.Parts) p.Material = mat;

            // ---- the mesh, on the donor body -----------------------------
            model.Skin = DonorSkin(body);
            // Your arm held along your body instead of sticking out is brought
            // to the donor's rest pose while it is worn, and put back as it was
            // after: what comes out of here is not what you see on the monitor.
            var pose = MatchArms(body, model.Parts.SelectMany(p => p.Verts.Select(v => v.Position)).ToList(), r);
            // MatchArms returns null when no arm differs enough, and the donor points are then
            // used as they are.
            if (pose != null)
            {
                // The posed donor points must be in place before Assign reads them.
                model.Skin.Points = PosePoints(body, pose);
                // Weights are assigned against the posed donor points.
                model.Skin.Assign(model);
                // Unpose reads the part.Blend weights, so it runs after Assign; it moves the mesh
                // back by the inverse pose into the donor's rest pose.
                Unpose(model, pose);
            }
            else model.Skin.Assign(model);

            // ---- textures: without the file, a flat placeholder ----------
            var bank = new TextureBank { ImageLoader = imageLoader };
            // Extra folders searched for texture files.
            if (textureFolders != null) bank.SearchFolders.AddRange(textureFolders);
            // Textures collected for the .ytd.
            var tex = new List<ExportTexture>();
            // Copies a texture under a new name; the first texture stored under a name wins and
            // later ones are dropped.
            void AddTex(ExportTexture? t, string as_)
            {
                // A null texture or an already used name adds nothing.
                if (t == null || tex.Any(x => x.Name == as_)) return;
                // Only the name changes; the image data and its properties are kept.
                tex.Add(new ExportTexture { Name = as_, Dds = t.Dds, Kind = t.Kind,
                    Width = t.Width, Height = t.Height, Mips = t.Mips, Format = t.Format });
            }
            // These names are the ones PedShaderGroup("head") points its samplers at.
            AddTex(bank.FromFile(material.DiffuseTexture, TexKind.Diffuse)
                ?? bank.Placeholder(TexKind.Diffuse, material.ViewportColour), "head_diff_000_a_uni");
            // A missing normal map becomes a placeholder of the same name.
            AddTex(bank.FromFile(material.BumpTexture, TexKind.Normal) ?? bank.Placeholder(TexKind.Normal, default), "head_normal_000");
            // A missing specular map becomes a placeholder of the same name.
            AddTex(bank.FromFile(material.SpecTexture, TexKind.Specular) ?? bank.Placeholder(TexKind.Specular, default), "head_spec_000");
            // The bank's warnings are passed on to the report.
            foreach (var w in bank.Warnings) r.Warnings.Add(w);

            // ---- the .ydd: the three components, the head high, the body stubs
            var dictXml = new XmlDocument();
            // A new dictionary document to hold the three drawables.
            dictXml.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><DrawableDictionary/>");
            // The drawables are appended to this root.
            var dict = dictXml.DocumentElement!;
            // Only the head drawable carries the donor skeleton.
            dict.AppendChild(PedDrawable(dictXml, model, "head", "head_000_r", SkeletonXml(body)));
            // uppr and lowr are what cover a body the very moment the game
            // wears a ped. They are near-empty drawables: the donor body stays
            // visible while your own item takes the head.
            foreach (var comp in new[] { "uppr", "lowr" })
            {
                // Each stub gets the same material and the donor's bone count.
                var stub = StubModel(comp + "_000_u", body, mat);
                // Stubs get no skeleton.
                dict.AppendChild(PedDrawable(dictXml, stub, comp, comp + "_000_u", null));
                // Their textures too.
                AddTex(bank.Placeholder(TexKind.Diffuse, new Vector3(0.5f)), comp + "_diff_000_a_uni");
                // Normal placeholder for the stub, named for its component.
                AddTex(bank.Placeholder(TexKind.Normal, default), comp + "_normal_000");
                // Specular placeholder for the stub, named for its component.
                AddTex(bank.Placeholder(TexKind.Specular, default), comp + "_spec_000");
            }

            // A unique scratch folder per export, removed in the finally block; failures while
            // removing it are ignored.
            var scratch = Path.Combine(Path.GetTempPath(), "landenor_pedforge_" + Guid.NewGuid().ToString("N"));
            // The folder exists before the converters write into or read from it.
            Directory.CreateDirectory(scratch);
            try
            {
                // Converts the dictionary XML into a .ydd file.
                var ydd = XmlYdd.GetYdd(dictXml, scratch);
                // Serialises the .ydd to bytes.
                var yddBytes = ydd.Save();
                // The bytes are loaded again as a check.
                var loadedBack = new YddFile();
                // A load failure throws and lands in the report's errors.
                loadedBack.Load(yddBytes);
                // Head, uppr and lowr: exactly three drawables must load back, or nothing is
                // written for the .ydd.
                if (loadedBack.DrawableDict?.Drawables?.data_items == null
                    || loadedBack.DrawableDict.Drawables.data_items.Length != 3)
                    throw new InvalidDataException("the .ydd did not load back");
                // Written only after the check passes.
                File.WriteAllBytes(Path.Combine(stream, name + ".ydd"), yddBytes);
                // Paths in the report are relative to the resource root.
                r.Files.Add("stream/" + name + ".ydd");
                // The vertex count and bone count come from the model and donor.
                r.Info.Add($"{name}.ydd: {model.VertexCount:N0} vertices, skinned on the {body.BoneCount} bones of {body.Model} (weights taken from its body)");

                // The textures are written as files into the scratch folder, where XmlYtd reads
                // them by name.
                foreach (var t in tex)
                    File.WriteAllBytes(Path.Combine(scratch, t.FileName), t.Dds);
                // The texture dictionary goes through XML like the .ydd.
                var ytdDoc = new XmlDocument();
                // CwXml lists every collected texture in the dictionary.
                ytdDoc.LoadXml(CwXml.TextureDictionary(tex));
                // Builds the .ytd from the XML and the scratch files.
                var ytd = XmlYtd.GetYtd(ytdDoc, scratch).Save();
                // Loading the result back makes a broken .ytd throw before it is written.
                new YtdFile().Load(ytd);
                // Written after the reload check.
                File.WriteAllBytes(Path.Combine(stream, name + ".ytd"), ytd);
                // Recorded in the report.
                r.Files.Add("stream/" + name + ".ytd");

                // The .ymt is built from the fixed XML returned by Ymt.
                var ymtDoc = new XmlDocument();
                // Loads the component declarations.
                ymtDoc.LoadXml(Ymt());
                // A null result from the builder becomes an error instead of an empty file.
                var ymt = XmlMeta.GetData(ymtDoc, MetaFormat.RSC, scratch)
                    ?? throw new InvalidDataException("CodeWalker could not build the .ymt");
                // Written under the ped's own name.
                File.WriteAllBytes(Path.Combine(stream, name + ".ymt"), ymt);
                // Recorded in the report.
                r.Files.Add("stream/" + name + ".ymt");
            }
            finally { try { Directory.Delete(scratch, true); } catch { } }

            // ---- the .yft: the donor skeleton and ragdoll ----------------
            File.WriteAllBytes(Path.Combine(stream, name + ".yft"), body.Yft);
            // The donor .yft is shipped unchanged under the new name.
            r.Files.Add("stream/" + name + ".yft");
            // Names the donor it came from.
            r.Info.Add($"{name}.yft: skeleton and ragdoll of {body.Model}");

            // ---- peds.meta: the entry of the donor, renamed --------------
            var filter = $"//InitDatas/Item[translate(Name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{body.Model}']";
            // The binary peds.ymt is tried first, then peds.meta; source names where the entry
            // came from.
            var entry = ForgeCommon.FindItem(game, "peds.ymt", body.Model, filter, out var source)
                     ?? ForgeCommon.FindItem(game, "peds.meta", body.Model, filter, out source);
            var peds = new XmlDocument();
            // A fresh list document that will hold the single entry.
            peds.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CPedModelInfo__InitDataList><residentTxd>comp_peds_generic</residentTxd><residentAnims /><InitDatas /><txdRelationships /><multiTxdRelationships /></CPedModelInfo__InitDataList>");
            // Either the cloned entry or an empty Item.
            XmlElement node;
            // A found entry is copied with all its children.
            if (entry != null)
                node = (XmlElement)peds.ImportNode(entry, true);
            else
            {
                // Without a donor entry only an Item with a Name is written.
                r.Warnings.Add($"{body.Model} not found in the game's peds.meta: a basic entry is written.");
                // A bare Item with no other fields.
                node = peds.CreateElement("Item");
            }
            // The clone takes the new name so it is a separate model from the donor.
            ForgeCommon.SetChild(node, "Name", name);
            // Appended into the list document's InitDatas.
            peds.SelectSingleNode("//InitDatas")!.AppendChild(node);

            // Names stored as hashes (hash_XXXXXXXX) are turned back into text
            // where the hash is known; the rest are counted.
            var unknownHashes = 0;
            // Only leaf elements are checked: no children, or a single text node.
            foreach (var e in peds.SelectNodes("//*")!.Cast<XmlElement>().Where(e =>
                !e.HasChildNodes || (e.ChildNodes.Count == 1 && e.FirstChild is XmlText)))
            {
                // The element's trimmed text.
                var t = e.InnerText.Trim();
                // "hash_" plus eight hex digits is exactly 13 characters.
                if (t.StartsWith("hash_") && t.Length == 13 &&
                    uint.TryParse(t[5..], System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var h))
                {
                    // Looks the hash up in the known names.
                    var s = JenkIndex.TryGetString(h);
                    // A known hash is replaced by its text; an unknown one is counted.
                    if (!string.IsNullOrEmpty(s)) e.InnerText = s; else unknownHashes++;
                }
            }
            // If some names are only known by hash, ship the binary format
            // and keep a readable copy of the XML next to it.
            var metaFile = "peds.meta";
            // Any name left in hash form switches output to the binary format, with a readable XML
            // copy next to it.
            if (unknownHashes > 0)
            {
                // A separate unique temp folder for this build.
                var metaTmp = Path.Combine(Path.GetTempPath(), "landenor_pedmeta_" + Guid.NewGuid().ToString("N"));
                // Created before the build reads from it.
                Directory.CreateDirectory(metaTmp);
                // The temp folder is removed whatever happens.
                try
                {
                    // PSO binary; a null result becomes an error.
                    var pedsBytes = XmlMeta.GetData(peds, MetaFormat.PSO, metaTmp) ?? throw new InvalidDataException("CodeWalker could not build peds.ymt");
                    // The file name changes with the format, and the manifest uses this same name.
                    metaFile = "peds.ymt";
                    // The binary goes in the resource root, not in stream.
                    File.WriteAllBytes(Path.Combine(root, metaFile), pedsBytes);
                }
                finally { try { Directory.Delete(metaTmp, true); } catch { } }
                // Readable copy, kept beside the binary.
                File.WriteAllText(Path.Combine(root, "peds_readable.xml"), ForgeCommon.Pretty(peds));
            }
            else File.WriteAllText(Path.Combine(root, metaFile), ForgeCommon.Pretty(peds));
            // Whichever file name was chosen is recorded.
            r.Files.Add(metaFile);
            // The clone note is added only when the entry came from the game.
            if (entry != null)
                r.Info.Add($"{metaFile}: {body.Model} cloned as {name} (from {source})" +
                    (unknownHashes > 0 ? $", binary because {unknownHashes} name(s) are only known by hash (readable copy: peds_readable.xml)" : ""));

            // ---- resource files ------------------------------------------
            File.WriteAllText(Path.Combine(root, "fxmanifest.lua"),
                "fx_version 'cerulean'\ngame 'gta5'\nlua54 'yes'\n\nauthor 'Solrotix Modding'\ndescription '" + name +
                " - ped made with Landenor'\n\nfiles { '" + metaFile + "' }\ndata_file 'PED_METADATA_FILE' '" + metaFile + "'\n\nclient_script 'client.lua'\n");
            // The test script registers a command named after the ped that loads the model and
            // switches the player to it.
            File.WriteAllText(Path.Combine(root, "client.lua"),
                "-- /" + name + " : become the ped (test)\nRegisterCommand('" + name + "', function()\n" +
                "  local m = `" + name + "`\n  if not IsModelInCdimage(m) then print('" + name + ": model not found (is the resource started?)') return end\n" +
                "  RequestModel(m)\n  while not HasModelLoaded(m) do Wait(10) end\n" +
                "  SetPlayerModel(PlayerId(), m)\n  SetPedDefaultComponentVariation(PlayerPedId())\n  SetModelAsNoLongerNeeded(m)\nend)\n");
            // Both script files are recorded.
            r.Files.Add("fxmanifest.lua"); r.Files.Add("client.lua");
            // Tells the user how to use the ped in game.
            r.Info.Add($"In game: ensure {name}, then /{name} (or spawn the ped '{name}').");
        }
        catch (Exception ex) { r.Errors.Add(ex.Message); }
        // The report is returned whether the export succeeded or not.
        return r;
    }

    // ---- the donor's own pose ----------------------------------------

    /// <summary>
    /// Which rest pose the donor wears. When the wearer's arms are at a
    /// different angle than on the donor's rest pose, each upper arm is
    /// brought to it, and every bone below it is carried along with it.
    /// </summary>
    private static Matrix4x4[]? MatchArms(Body body, List<Vector3> pts, ForgeReport rep)
    {
        // Identity for every bone; only bones under a rotated upper arm change.
        var pose = Enumerable.Repeat(Matrix4x4.Identity, body.BoneCount).ToArray();
        // Becomes true once either side is rotated.
        var any = false;
        foreach (var side in new[] { "L", "R" })
        {
            // Bones are found by exact name; a donor without these names, or missing one, skips
            // that side.
            var up = body.Bones.FirstOrDefault(b => b.Name == "SKEL_" + side + "_UpperArm");
            // The hand marks the end of the donor's arm.
            var hand = body.Bones.FirstOrDefault(b => b.Name == "SKEL_" + side + "_Hand");
            if (up == null || hand == null) continue;
            // The shoulder pivot, the upper arm's position.
            var a = up.Position;
            // The donor's arm direction, shoulder to hand.
            var dir = hand.Position - a;
            // Arm length, used for the search window.
            float len = dir.Length();
            // A zero-length arm has no direction.
            if (len < 0.001f) continue;
            // Normalised for the angle test.
            dir /= len;

            // The farthest point of the mesh on this side of the body.
            float sign = MathF.Sign(a.X);
            if (sign == 0) continue;
            // Farthest candidate found so far.
            Vector3 far = default; float best = 0;
            foreach (var p in pts)
            {
                // Only points more than 0.05 beyond the shoulder on its own side count.
                if ((p.X - a.X) * sign <= 0.05f) continue;
                // Distance of the point from the shoulder.
                float d = Vector3.Distance(p, a);
                // Example: arm length 0.5 only accepts points closer than 1.1; the farthest of
                // them is taken as the selection's hand.
                if (d > best && d < len * 2.2f) { best = d; far = p; }
            }
            // With length 0.5 the farthest point must reach at least 0.3, or that side is left as
            // it is.
            if (best < len * 0.6f) continue;
            // The selection's arm direction from the shoulder.
            var mine = Vector3.Normalize(far - a);
            // The clamp keeps rounding from pushing the dot product outside Acos's range.
            float ang = MathF.Acos(Math.Clamp(Vector3.Dot(dir, mine), -1f, 1f));
            // Differences under 8 degrees are ignored.
            if (ang < 8f * MathF.PI / 180f) continue;
            // The rotation axis turns the donor direction toward the selection's.
            var axis = Vector3.Cross(dir, mine);
            // Parallel or opposite directions give no usable axis.
            if (axis.LengthSquared() < 1e-8f) continue;

            // With row vectors this rotates about the shoulder: move it to the origin, rotate,
            // move back.
            var m = Matrix4x4.CreateTranslation(-a)
                  * Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(axis), ang)
                  * Matrix4x4.CreateTranslation(a);
            // Each bone climbs its parent chain; one that reaches the upper arm takes the
            // rotation.
            for (int i = 0; i < body.BoneCount; i++)
            {
                // guard caps the climb at 256 steps; a negative parent ends it.
                int b = i, guard = 0;
                while (b >= 0 && guard++ < 256)
                {
                    // Bones on the upper arm's chain take the rotation.
                    if (b == up.Index) { pose[i] = m; break; }
                    // Moves one step up the chain.
                    b = body.Bones[b].Parent;
                }
            }
            // Records that this side was rotated.
            any = true;
            // The angle is reported in degrees.
            rep.Info.Add($"{side} arm: yours is {ang * 180 / MathF.PI:0} deg away from the donor's, brought to its pose automatically");
        }
        // Null means no side needed rotating.
        return any ? pose : null;
    }

    /// <summary>
    /// Moves each donor point by the weighted blend of its bones' pose matrices, normalised by the
    /// weight sum.
    /// </summary>
    private static Vector3[] PosePoints(Body body, Matrix4x4[] pose)
    {
        // One output point per donor point.
        var pts = new Vector3[body.Points.Count];
        for (int v = 0; v < pts.Length; v++)
        {
            // Weighted sum of transformed positions and the total weight.
            var acc = Vector3.Zero; float wsum = 0;
            // Four weight slots per point.
            for (int j = 0; j < 4; j++)
            {
                // Bone index of this slot.
                int b = body.Idx[v * 4 + j];
                // Weight of this slot.
                float w = body.W[v * 4 + j];
                // Unused slots and bones past the pose array are skipped.
                if (b < 0 || w <= 0 || b >= pose.Length) continue;
                // Example: weight 0.75 on a rotated bone and 0.25 on an identity bone puts the
                // point three quarters of the way along the rotation.
                acc += Vector3.Transform(body.Points[v], pose[b]) * w;
                wsum += w;
            }
            // A point with no usable weight stays where it was.
            pts[v] = wsum > 0 ? acc / wsum : body.Points[v];
        }
        // The posed points.
        return pts;
    }

    /// <summary>
    /// Applies the inverse of each vertex's blended bone poses, bringing the mesh into the donor's
    /// rest pose, and recomputes the model bounds.
    /// </summary>
    private static void Unpose(GtaModel model, Matrix4x4[] pose)
    {
        // A pose that cannot be inverted is treated as identity.
        var inv = pose.Select(m => Matrix4x4.Invert(m, out var r) ? r : Matrix4x4.Identity).ToArray();
        // Bounds are rebuilt from scratch.
        model.Min = new Vector3(float.MaxValue);
        // Starts inverted so the first vertex sets it.
        model.Max = new Vector3(float.MinValue);
        // Every vertex of every part is processed.
        foreach (var part in model.Parts)
            for (int v = 0; v < part.Verts.Count; v++)
            {
                // RenderVertex is copied, changed, then stored back.
                var vert = part.Verts[v];
                // Weighted sums of position, normal and tangent.
                var pos = Vector3.Zero; var nrm = Vector3.Zero; var tan = Vector3.Zero; float wsum = 0;
                // Four weight slots per vertex.
                for (int j = 0; j < 4; j++)
                {
                    // Blend holds eight bytes per vertex: four weights (0..255), then four bone
                    // indices.
                    float w = part.Blend[v * 8 + j] / 255f;
                    // The matching bone index.
                    int b = part.Blend[v * 8 + 4 + j];
                    // Zero weights and bone indices past the pose array are skipped.
                    if (w <= 0 || b >= inv.Length) continue;
                    // Position moved by the inverse pose.
                    pos += Vector3.Transform(vert.Position, inv[b]) * w;
                    // Normals and tangents use TransformNormal, so the translation is ignored.
                    nrm += Vector3.TransformNormal(vert.Normal, inv[b]) * w;
                    // The tangent's W is kept apart and restored below.
                    var tg = new Vector3(vert.Tangent.X, vert.Tangent.Y, vert.Tangent.Z);
                    tan += Vector3.TransformNormal(tg, inv[b]) * w;
                    // Total weight used for normalising.
                    wsum += w;
                }
                // Vertices without weight stay in place but still count toward the bounds.
                if (wsum > 0)
                {
                    // Normalised by the weight sum.
                    vert.Position = pos / wsum;
                    // Near-zero sums keep the old normal.
                    if (nrm.LengthSquared() > 1e-12f) vert.Normal = Vector3.Normalize(nrm);
                    // The tangent's W is kept.
                    if (tan.LengthSquared() > 1e-12f) vert.Tangent = new Vector4(Vector3.Normalize(tan), vert.Tangent.W);
                    // Writes the changed copy back into the part.
                    part.Verts[v] = vert;
                }
                // Bounds cover every vertex, moved or not.
                model.Min = Vector3.Min(model.Min, vert.Position);
                // Upper bound of the rebuilt model.
                model.Max = Vector3.Max(model.Max, vert.Position);
            }
    }

    /// <summary>
    /// The body the mesh is fitted on: the donor's skeleton, on the donor's
    /// own weight table.
    /// </summary>
    private static ModelSkin DonorSkin(Body body)
    {
        // Copies the donor bones, points and weights into a skin; the arrays are fresh copies, so
        // changes to the skin do not touch the Body.
        var skin = new ModelSkin();
        for (int i = 0; i < body.BoneCount; i++)
            skin.Bones.Add(new SkinBone { Name = body.Bones[i].Name, Tag = body.Bones[i].Tag, Parent = body.Bones[i].Parent });
        // Replaced by the posed points in Export when arms are rotated.
        skin.Points = body.Points.ToArray();
        // Bone index table, four entries per point.
        skin.Idx = body.Idx.ToArray();
        // Weight table, four entries per point.
        skin.W = body.W.ToArray();
        // The skin Export assigns to the model.
        return skin;
    }

    /// <summary>
    /// A body drawable with next to no geometry: three points at the centre
    /// of the donor's bounds, so the drawable exists on its own.
    /// </summary>
    private static GtaModel StubModel(string name, Body body, GtaMaterial mat)
    {
        // The model takes the stub's drawable name.
        var o = new GtaModel { Name = name };
        // Centre of the donor's bounds.
        var c = (body.Min + body.Max) * 0.5f;
        // The stub uses the shared ped material.
        var part = new ModelPart { Material = mat };
        // Three points 1 mm apart make one tiny triangle.
        foreach (var d in new[] { Vector3.Zero, new Vector3(0.001f, 0, 0), new Vector3(0, 0.001f, 0) })
            part.Verts.Add(new RenderVertex { Position = c + d, Normal = Vector3.UnitZ,
                Colour = Vector4.One, Tangent = new Vector4(1, 0, 0, 1) });
        // One triangle over the three points.
        part.Indices.AddRange(new[] { 0, 1, 2 });
        // The stub's only part.
        o.Parts.Add(part);
        // Bounds of one millimetre from the centre.
        o.Min = c; o.Max = c + new Vector3(0.001f);
        // Placeholder bones, as many as the donor has, each parented to bone 0 except the root.
        o.Skin = new ModelSkin { Bones = Enumerable.Range(0, body.BoneCount)
            .Select(i => new SkinBone { Name = "b" + i, Parent = i == 0 ? -1 : 0 }).ToList() };
        // Eight blend bytes per vertex: four weights, then four indices.
        part.Blend = new byte[3 * 8];
        // First weight 255 on each vertex; the index bytes stay 0, so all weight goes to bone 0.
        for (int i = 0; i < 3; i++) part.Blend[i * 8] = 255;
        // The finished stub.
        return o;
    }

    // ---- .ydd: one drawable per component ---------------------------

    private static XmlElement PedDrawable(XmlDocument dict, GtaModel model, string comp,
        string drawableName, XmlElement? skeleton)
    {
        // An empty bank is passed in; textures are handled by Export.
        var bank = new TextureBank();
        // Converts the model to drawable XML.
        var xml = CwXml.Drawable(model, bank, false, out _);
        // The drawable XML is edited as its own document.
        var doc = new XmlDocument();
        // Loads the converted text.
        doc.LoadXml(xml);
        // Drawable root element.
        var d = doc.DocumentElement!;

        // The drawable's own skeleton and joints go: only the donor's
        // skeleton, when given, is put in.
        var sk = d["Skeleton"];
        // The skeleton written by the converter is dropped.
        if (sk != null) d.RemoveChild(sk);
        var ji = d["Joints"];
        // Joints are dropped along with the skeleton.
        if (ji != null) d.RemoveChild(ji);
        var n = d["Name"];
        // The drawable takes the component's name.
        if (n != null) n.InnerText = drawableName;

        // One ped shader of its own, its textures named for its component.
        var sg = d["ShaderGroup"];
        // The converter's shader group is replaced.
        if (sg != null) d.RemoveChild(sg);
        // Holds the ped shader group text.
        var shaders = new XmlDocument();
        // Builds that text for this component.
        shaders.LoadXml(PedShaderGroup(comp));
        // Imported so it can be inserted into this document.
        var newGroup = doc.ImportNode(shaders.DocumentElement!, true);
        // The new group goes right after FlagsVlow when present, otherwise first.
        var before = d["FlagsVlow"];
        // Places the new group at that position.
        if (before != null) d.InsertAfter(newGroup, before); else d.PrependChild(newGroup);
        // Every geometry is pointed at shader 0, the only ped shader.
        foreach (var si in d.SelectNodes("//ShaderIndex")!) ((XmlElement)si).SetAttribute("value", "0");
        // The donor skeleton, when given, sits directly after the shader group.
        if (skeleton != null) d.InsertAfter(doc.ImportNode(skeleton, true), d["ShaderGroup"]);

        // The children are imported into the dictionary document, since nodes cannot move across
        // documents.
        var item = dict.CreateElement("Item");
        // Every child element is carried over.
        foreach (XmlNode child in d.ChildNodes)
            item.AppendChild(dict.ImportNode(child, true));
        // The finished dictionary Item.
        return item;
    }

    /// <summary>
    /// Sampler names derive from comp, e.g. "uppr" gives "uppr_diff_000_a_uni", matching the names
    /// AddTex stored in Export.
    /// </summary>
    private static string PedShaderGroup(string comp) =>
        "<ShaderGroup>\n <Shaders>\n  <Item>\n   <Name>ped</Name>\n" +
        "   <FileName>ped.sps</FileName>\n   <RenderBucket value=\"0\" />\n   <Parameters>\n" +
        "    <Item name=\"DiffuseSampler\" type=\"Texture\"><Name>" + comp + "_diff_000_a_uni</Name></Item>\n" +
        "    <Item name=\"TextureSamplerDiffPal\" type=\"Texture\" />\n" +
        "    <Item name=\"VolumeSampler\" type=\"Texture\"><Name>givemechecker</Name></Item>\n" +
        "    <Item name=\"BumpSampler\" type=\"Texture\"><Name>" + comp + "_normal_000</Name></Item>\n" +
        "    <Item name=\"SpecSampler\" type=\"Texture\"><Name>" + comp + "_spec_000</Name></Item>\n" +
        "    <Item name=\"umGlobalParams\" type=\"Vector\" x=\"0\" y=\"0\" z=\"7\" w=\"7\" />\n" +
        "    <Item name=\"envEffFatThickness\" type=\"Vector\" x=\"25\" y=\"25\" z=\"0\" w=\"0\" />\n" +
        "    <Item name=\"specularIntensityMult\" type=\"Vector\" x=\"1\" y=\"0\" z=\"0\" w=\"0\" />\n" +
        "    <Item name=\"specularFalloffMult\" type=\"Vector\" x=\"250\" y=\"0\" z=\"0\" w=\"0\" />\n" +
        "    <Item name=\"specularFresnel\" type=\"Vector\" x=\"0.96\" y=\"0\" z=\"0\" w=\"0\" />\n" +
        "    <Item name=\"bumpiness\" type=\"Vector\" x=\"1\" y=\"0\" z=\"0\" w=\"0\" />\n" +
        "    <Item name=\"detailSettings\" type=\"Vector\" x=\"0.4\" y=\"0.4\" z=\"41\" w=\"0\" />\n" +
        "    <Item name=\"StubbleControl\" type=\"Vector\" x=\"2\" y=\"0.6\" z=\"0\" w=\"0\" />\n" +
        "   </Parameters>\n  </Item>\n </Shaders>\n</ShaderGroup>";

    /// <summary>How many drawables the exported .ydd reads back with, and how many are skinned.</summary>
    public static (int drawables, int skinned) YddInfo(byte[] data)
    {
        // Parses the given .ydd bytes.
        var f = new YddFile();
        // Loads the raw bytes.
        f.Load(data);
        // A missing dictionary counts as empty, giving (0, 0).
        var list = f.DrawableDict?.Drawables?.data_items ?? Array.Empty<Drawable>();
        // A drawable counts as skinned when any high-LOD model has HasSkin above zero.
        return (list.Length, list.Count(x => x.DrawableModels?.High?.Any(m => m.HasSkin > 0) == true));
    }

    /// <summary>The donor .yft, serialised: the skeleton that ships with it.</summary>
    private static XmlElement SkeletonXml(Body body)
    {
        // Parses the stored donor bytes again to get the skeleton as XML.
        var yft = new YftFile();
        // The same bytes that are shipped as the .yft.
        yft.Load(body.Yft);
        // A fixed temp folder, reused and not removed.
        var dir = Path.Combine(Path.GetTempPath(), "landenor_pedskel");
        // Created before the conversion uses it.
        Directory.CreateDirectory(dir);
        // The fragment XML is searched by path.
        var doc = new XmlDocument();
        // Converts the fragment to XML text.
        doc.LoadXml(YftXml.GetXml(yft, dir));
        // The skeleton element under the fragment's drawable, or an error naming the donor.
        return doc.SelectSingleNode("/Fragment/Drawable/Skeleton") as XmlElement
            ?? throw new InvalidDataException(body.Model + ".yft: no skeleton");
    }

    public static string YmtXml(byte[] data)
    {
        // Loads .ymt bytes and converts them to XML text.
        var f = new YmtFile();
        // Reads the bytes as a resource file into the YmtFile.
        RpfFile.LoadResourceFile(f, data, 2);
        // A null conversion result becomes an empty string.
        return MetaXml.GetXml(f, out _) ?? "";
    }

    /// <summary>
    /// A .ymt that declares the three components, with the blank base variation.
    /// </summary>
    private static string Ymt()
    {
        // Fixed XML for the three components the .ydd holds.
        var X = new StringBuilder();
        // XML declaration.
        X.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        // Root element and the texture-variation flag.
        X.Append("<CPedVariationInfo>\n <bHasTexVariations value=\"false\" />\n");
        // Drawable-variation and low-LOD flags.
        X.Append(" <bHasDrawblVariations value=\"false\" />\n <bHasLowLODs value=\"false\" />\n");
        // Super-LOD flag.
        X.Append(" <bIsSuperLOD value=\"false\" />\n");
        // Twelve slots; slots 0, 3 and 4 hold 0, 1 and 2, the same component ids as the compInfos
        // below.
        X.Append(" <availComp>0 255 255 1 2 255 255 255 255 255 255 255</availComp>\n");
        // Opens the list of component entries.
        X.Append(" <aComponentData3 itemType=\"CPVComponentData\">\n");

        // Three identical entries, one drawable each with one texture, in the order head, uppr,
        // lowr.
        for (int i = 0; i < 3; i++)
            X.Append("  <Item>\n   <numAvailTex value=\"1\" />\n" +
                "   <aDrawblData3 itemType=\"CPVDrawblData\">\n    <Item>\n" +
                "     <propMask value=\"1\" />\n     <numAlternatives value=\"0\" />\n" +
                "     <aTexData itemType=\"CPVTextureData\">\n      <Item>\n" +
                "       <texId value=\"0\" />\n       <distribution value=\"255\" />\n" +
                "      </Item>\n     </aTexData>\n     <clothData>\n" +
                "      <ownsCloth value=\"false\" />\n     </clothData>\n    </Item>\n" +
                "   </aDrawblData3>\n  </Item>\n");
        // Closes the components; no selection sets.
        X.Append(" </aComponentData3>\n <aSelectionSets itemType=\"CPedSelectionSet\" />\n");

        // Opens the component info list.
        X.Append(" <compInfos itemType=\"CComponentInfo\">\n");
        // 0, 3 and 4 are the positions of head, uppr and lowr in Comps.
        foreach (var sid in new[] { 0, 3, 4 })
            X.Append(
                "  <Item>\n   <pedXml_audioID>none</pedXml_audioID>\n" +
                "   <pedXml_audioID2>none</pedXml_audioID2>\n" +
                "   <pedXml_expressionMods>0 0 0 0 0</pedXml_expressionMods>\n" +
                "   <flags value=\"0\" />\n   <inclusions>0</inclusions>\n   <exclusions>0</exclusions>\n" +
                "   <pedXml_vfxComps>PV_COMP_HEAD</pedXml_vfxComps>\n" +
                "   <pedXml_flags value=\"0\" />\n" +
                "   <pedXml_compIdx value=\"" + sid + "\" />\n" +
                "   <pedXml_drawblIdx value=\"0\" />\n  </Item>\n");
        // No props.
        X.Append(" </compInfos>\n <propInfo>\n  <numAvailProps value=\"0\" />\n");
        // Empty prop and anchor lists.
        X.Append("  <aPropMetaData itemType=\"CPedPropMetaData\" />\n  <aAnchors itemType=\"CAnchorProps\" />\n");
        // Closes the document.
        X.Append(" </propInfo>\n <dlcName />\n</CPedVariationInfo>\n");
        // The finished XML.
        return X.ToString();
    }
}
