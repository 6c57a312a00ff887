using System.IO.Compression;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Xml;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using ZstdSharp;

namespace WelreTo.Core.Gta.Forge;

/// <summary>
/// Seam the remesh donor onto someone else's car. The vehicle is one rigid fragment: its drawable
/// carries its own skeleton and the body moves with the wheels. So the whole car is rebuilt inside a
/// donor's .yft - the donor's skeleton and the rest of its fragment - with our body where theirs was,
/// and the original is never touched. The body is fitted between the donor's wheels.
/// </summary>
public static class VehicleForge
{
    /// <summary>Donors offered first: cars of several kinds and two motorbikes.</summary>
    public static readonly string[] Suggested =
        ["adder", "comet2", "sultan2", "dominator", "blista", "tailgater2", "baller2", "sandking", "kuruma", "elegy2",
            "buffalo", "felon", "bati", "sanchez"];

    public sealed class Donor
    {
        public string Name;
        public YftFile Yft;
        public List<ForgeBone> Bones = new();
        public Vector3 Min, Max;
        /// <summary>Wheel hub centres in the donor's model space, keyed by bone name.</summary>
        public Dictionary<string, Vector3> Wheels = new();
        /// <summary>Average hub height minus the lowest point: how much ground the body sits above.</summary>
        public float WheelRadius = 0.35f;
    }

    public sealed class Options
    {
        public string Name = "solrotix_car";
        public string Label = "Solrotix car";
        /// <summary>Keep the donor's wheels.</summary>
        public bool KeepDonorWheels = true;
    }

    /// <summary>
    /// A donor car: its generated fragment, with its wheels read off the skeleton (wheel_lf/rf/lr/rr).
    /// </summary>
    public static Donor LoadDonor(GameFiles game, string name)
    {
        name = ForgeCommon.SafeName(name);
        var asset = game.FindModel(JenkHash.GenHash(name))
            ?? throw new FileNotFoundException($"{name}.yft is not in the game files.");
        if (!asset.Ext.Equals(".yft", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{name} is not a vehicle (.yft).");
        var yft = new YftFile();
        yft.Load(game.ModelBytes(asset));
        var d = new Donor
        {
            Name = name,
            Yft = yft,
            Bones = ForgeCommon.Bones(yft.Fragment?.Drawable?.Skeleton)
        };
        var drw = yft.Fragment.Drawable;
        d.Min = new(drw.BoundingBoxMin.X, drw.BoundingBoxMin.Y, drw.BoundingBoxMin.Z);
        d.Max = new(drw.BoundingBoxMax.X, drw.BoundingBoxMax.Y, drw.BoundingBoxMax.Z);
        foreach (var b in d.Bones)
            if (b.Name != null && b.Name.StartsWith("wheel_", StringComparison.OrdinalIgnoreCase))
                d.Wheels[b.Name.ToLowerInvariant()] = b.Position;
        if (d.Wheels.Count > 0)
            d.WheelRadius = MathF.Max(0.2f, d.Wheels.Values.Average(w => w.Z) - d.Min.Z);
        return d;
    }

    /// <summary>
    /// The car's wheels, found in the car itself: the islands of every chosen mesh, pooled, that are
    /// about as tall as they are long, narrower than they are tall and low on the car. Pieces of the
    /// same tyre are merged into one box; with fewer than four boxes, or a corner without a wheel,
    /// the result is null. `boxes` receives the wheel boxes.
    /// </summary>
    /// <param name="lengthAxis">0 = along the car is X, 1 = along the car is Y.</param>
    public static Dictionary<string, Vector3> FindWheels(
        IReadOnlyList<(PolyMesh mesh, Matrix4x4 world)> parts, int lengthAxis, bool frontIsPositive,
        out List<(Vector3 lo, Vector3 hi)> boxes)
    {
        boxes = null;

        // every island on its own, as a bounding box in world space
        var islands = new List<(Vector3 lo, Vector3 hi, int size)>();
        foreach (var (m, world) in parts)
            foreach (var island in Islands(m))
            {
                var lo = new Vector3(float.MaxValue);
                var hi = new Vector3(float.MinValue);
                foreach (var i in island)
                {
                    var p = Vector3.Transform(m.Verts[i], world);
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
                islands.Add((lo, hi, island.Count));
            }
        // Fewer than four separate pieces cannot hold four wheels; boxes stays null.
        if (islands.Count < 4)
            return null;

        var all0 = islands.Select(i => i.lo).Aggregate(Vector3.Min);
        var all1 = islands.Select(i => i.hi).Aggregate(Vector3.Max);
        var height = all1.Z - all0.Z;

        // the axis across the car
        int side = lengthAxis == 0 ? 1 : 0;
        var wheels = islands
            .Where(i =>
            {
                var s = i.hi - i.lo;
                float depth = s.Z, l = ForgeCommon.Get(s, lengthAxis), w = ForgeCommon.Get(s, side);

                // well over a tenth of the car tall, near as tall as it is long and narrower than
                // it is tall, and down at the bottom of the car: a wheel, not the plate that carries
                // it or a blob of vertices hiding under the door.
                return depth > height * 0.15f && depth < height * 0.7f && MathF.Abs(depth - l) < 0.25f * depth
                    && w < depth * 0.9f && i.lo.Z < all0.Z + height * 0.12f;
            })
            .ToList();

        // Biggest first: every island whose centre lies inside a box already found joins that box.
        var boxesOut = new List<(Vector3 lo, Vector3 hi)>();
        foreach (var it in wheels.OrderByDescending(c => (c.hi - c.lo).LengthSquared()))
        {
            // two parts of the same tyre (cut at the hub) merge; everything else stays its own box
            int j = boxesOut.FindIndex(w =>
                Vector3.Distance((w.lo + w.hi) * 0.5f, (it.lo + it.hi) * 0.5f) < (w.hi - w.lo).Z * 0.5f);
            if (j >= 0) boxesOut[j] = (Vector3.Min(boxesOut[j].lo, it.lo), Vector3.Max(boxesOut[j].hi, it.hi));
            else boxesOut.Add((it.lo, it.hi));
        }
        // Merged halves count once, so four islands can still shrink below four boxes here.
        if (boxesOut.Count < 4)
            return null;
        boxes = boxesOut;

        var centre = (all0 + all1) * 0.5f;
        var result = new Dictionary<string, Vector3>();
        foreach (var (name, front, right) in new (string name, bool front, bool right)[]
        {
            ("wheel_lf", true, false), ("wheel_rf", true, true), ("wheel_lr", false, false), ("wheel_rr", false, true)
        })
        {
            var hub = boxesOut
                .Select(w => (w.lo + w.hi) * 0.5f)
                .Where(p =>
                {
                    // Front means farther along the length axis than the middle of all islands
                    // when the front faces +, nearer when it faces -; the == folds both cases into
                    // one comparison.
                    bool isFront = ForgeCommon.Get(p, lengthAxis) > ForgeCommon.Get(centre, lengthAxis) == frontIsPositive;
                    float across = ForgeCommon.Get(p, side) - ForgeCommon.Get(centre, side);
                    // Which side is right flips with the facing and with the axis. Along Y facing
                    // +Y, right is +X; along X facing +X, right is -Y; each facing reverses it.
                    bool isRight = lengthAxis == 1 ? across > 0 == frontIsPositive : across < 0 == frontIsPositive;
                    return isFront == front && isRight == right;
                })
                .OrderByDescending(p => Vector3.DistanceSquared(p, centre))
                .ToList();
            // A corner with no wheel makes the whole result null, never a partial set.
            if (hub.Count == 0)
                return null;
            result[name] = hub[0];
        }
        return result;
    }

    /// <summary>
    /// The model's own separate pieces: triangles joined through shared vertices.
    /// </summary>
    static List<List<int>> Islands(PolyMesh m)
    {
        var parent = Enumerable.Range(0, m.Verts.Count).ToArray();
        int Find(int x)
        {
            // Path halving: every node passed on the way up is pointed at its grandparent, which
            // keeps the trees shallow on large meshes.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        foreach (var f in m.Faces)
            for (int k = 1; k < f.V.Length; k++)
                Union(f.V[0], f.V[k]);
        void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a != b) parent[a] = b;
        }

        var groups = new Dictionary<int, List<int>>();
        foreach (var f in m.Faces)
            foreach (var v in f.V)
            {
                var r = Find(v);
                if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>();
                g.Add(v);
            }
        // A vertex shared by several faces is added once per face, so each group is made distinct.
        // Vertices used by no face belong to no island.
        return groups.Values.Select(l => l.Distinct().ToList()).ToList();
    }

    /// <summary>
    /// The transform that puts the body inside the donor's wheelbase, pointing the right way: a quarter
    /// turn about +Z when the car is built along X, a half turn when it faces -Y. Then scaled per axis
    /// onto the donor's wheelbase and track (the mean of both with keepProportions, the height always
    /// the mean of the two), and moved so the middle of its wheels sits on the middle of the donor's.
    /// </summary>
    public static Matrix4x4 Fit(Dictionary<string, Vector3> mine, int lengthAxis, bool frontIsPositive, Donor d, bool keepProportions)
    {
        var rot = Matrix4x4.Identity;
        // A quarter turn about +Z carries +X onto +Y and -X onto +Y with the sign flipped, so
        // afterwards the car always runs along +Y with the front at +Y, and Base and Track can
        // read plain Y and X.
        if (lengthAxis == 0) rot = Matrix4x4.CreateRotationZ(frontIsPositive ? MathF.PI / 2 : -MathF.PI / 2);
        else if (!frontIsPositive) rot = Matrix4x4.CreateRotationZ(MathF.PI);
        var mineRaw = mine.ToDictionary(k => k.Key, k => Vector3.Transform(k.Value, rot));
        Vector3 Mid(Dictionary<string, Vector3> x) => x.Values.Aggregate(Vector3.Zero, (sum, w) => sum + w) / x.Count;
        // Wheelbase is the Y gap between the midpoint of the front pair and the midpoint of the
        // rear pair. It needs all four wheel keys, which FindWheels always fills when it returns
        // non-null.
        float Base(Dictionary<string, Vector3> x) => ((x["wheel_lf"] + x["wheel_rf"]) * 0.5f - (x["wheel_lr"] + x["wheel_rr"]) * 0.5f).Y;
        // Track is the X gap from left to right wheel, averaged over both axles. It is positive
        // only when right lies at +X after the rotation.
        float Track(Dictionary<string, Vector3> x) => ((x["wheel_rf"] - x["wheel_lf"]).X + (x["wheel_rr"] - x["wheel_lr"]).X) * 0.5f;

        var donWheels = d.Wheels
            .Where(k => k.Key is "wheel_lf" or "wheel_rf" or "wheel_lr" or "wheel_rr")
            .ToDictionary(k => k.Key, k => k.Value);
        if (donWheels.Count < 4)
            throw new InvalidDataException($"{d.Name} has no four wheels.");

        // The 0.001 floor keeps a zero wheelbase or track from dividing by zero; a negative one
        // still divides and flips the body. Example: donor wheelbase 2.6 over ours 1.3 gives sy =
        // 2.
        float sy = Base(donWheels) / MathF.Max(0.001f, Base(mineRaw));
        float sx = Track(donWheels) / MathF.Max(0.001f, Track(mineRaw));
        if (keepProportions) sx = sy = (sx + sy) * 0.5f;
        // Height has no wheel measure of its own, so it takes the mean of the two. With sx 1.5 and
        // sy 2, sz is 1.75.
        float sz = (sx + sy) * 0.5f;

        var scale = Matrix4x4.CreateScale(sx, sy, sz);
        // The offset is worked out after scaling, so the scaled middle of our wheels, not the raw
        // one, lands on the middle of the donor's.
        var midMine = Vector3.Transform(Mid(mineRaw), scale);
        var moveTo = Mid(donWheels) - midMine;
        // The order is rotate, then scale, then move; the scale assumes the car already runs along
        // Y.
        return rot * scale * Matrix4x4.CreateTranslation(moveTo);
    }

    /// <summary>
    /// Build the car: clone the donor fragment and put our body where its own was.
    /// </summary>
    /// <remarks>
    /// The body goes in as the donor's High model, and the donor's Medium/Low/VeryLow bodies are
    /// dropped. The fragment is written as "&lt;name&gt;.yft" and as "&lt;name&gt;_hi.yft", with the
    /// donor's .ytd, its vehicle, handling and variation data renamed, and a resource that loads it.
    /// </remarks>
    public static ForgeReport Export(GameFiles game, Donor d, Scene scene, IReadOnlyList<(SceneObject obj, Matrix4x4 world)> body,
        Options o, string outputFolder, Func<string, RgbaImage> imageLoader, IEnumerable<string> textureFolders)
    {
        var rep = new ForgeReport();
        var tempDir = Path.Combine(Path.GetTempPath(), "landenor_vforge_" + Guid.NewGuid().ToString("N"));
        try
        {
            var name = ForgeCommon.SafeName(o.Name);
            var folder = Path.Combine(outputFolder, name);
            rep.Folder = folder;
            var stream = Path.Combine(folder, "stream");
            var data = Path.Combine(folder, "data");
            Directory.CreateDirectory(stream);
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(tempDir);

            // 1. The donor's fragment as editable XML.
            var xml = YftXml.GetXml(d.Yft, tempDir);
            var root = new XmlDocument();
            root.LoadXml(xml);
            var drwb = root.SelectSingleNode("/Fragment/Drawable") as XmlElement
                ?? throw new InvalidDataException("The donor's fragment has no drawable.");

            // 2. The body built on the donor's skeleton.
            var model = GtaModel.Build(name, scene, body.Select(b => (b.obj, b.world)));
            if (model.IsEmpty) { rep.Errors.Add("The selected objects have no geometry."); return rep; }
            var modelXml = ForgeCommon.ModelXml(model, textureFolders, imageLoader, out var texs);
            foreach (var t in texs)
                File.WriteAllBytes(Path.Combine(tempDir, t.FileName), t.Dds);

            // 3. Shaders first (appended).
            var drawShaders = drwb.SelectSingleNode("ShaderGroup/Shaders") as XmlElement;
            // Our shaders go after the donor's, so every ShaderIndex in our models is moved up by
            // this count.
            int shaderBase = drawShaders != null ? drawShaders.ChildNodes.Count : 0;
            foreach (XmlNode it in modelXml.SelectNodes("/Drawable/ShaderGroup/Shaders/Item"))
                drawShaders.AppendChild(root.ImportNode(it, true));

            // 4. The texture dictionary.
            var drawTxd = drwb.SelectSingleNode("ShaderGroup/TextureDictionary") as XmlElement;
            var newTxd = modelXml.SelectNodes("/Drawable/ShaderGroup/TextureDictionary/Item");
            if (newTxd.Count > 0)
            {
                if (drawTxd == null)
                {
                    drawTxd = root.CreateElement("TextureDictionary");
                    // The dictionary is put first inside ShaderGroup, ahead of the shaders.
                    drwb["ShaderGroup"].PrependChild(drawTxd);
                }
                foreach (XmlNode it in newTxd)
                    drawTxd.AppendChild(root.ImportNode(it, true));
            }

            // 5. Where the car sits: the chassis bone if the donor has one, the root otherwise.
            int boneIdx = Math.Max(0, d.Bones.FindIndex(b => string.Equals(b.Name, "chassis", StringComparison.OrdinalIgnoreCase)));

            // 6. The body: the donor's own High model replaced by ours. The Medium/Low/VeryLow bodies
            // are dropped too - left standing they show the original car from further away.
            foreach (var tag in new[] { "DrawableModelsHigh", "DrawableModelsMedium", "DrawableModelsLow", "DrawableModelsVeryLow" })
                if (drwb[tag] != null)
                    drwb.RemoveChild(drwb[tag]);

            // Ours: shader indices moved past the donor's shaders, every model on the chassis bone.
            var highBody = (XmlElement)root.ImportNode(modelXml.SelectSingleNode("/Drawable/DrawableModelsHigh"), true);
            foreach (XmlElement n in highBody.SelectNodes(".//ShaderIndex"))
                n.SetAttribute("value", (int.Parse(n.GetAttribute("value")) + shaderBase).ToString());
            // Only each model's direct BoneIndex is set, so the whole body moves with the one
            // bone.
            foreach (XmlElement item in highBody.SelectNodes("Item/BoneIndex"))
                item.SetAttribute("value", boneIdx.ToString());
            drwb.AppendChild(highBody);

            // The High body is shown from any distance, with no lower levels.
            foreach (var (tag, value) in new[]
            {
                ("LodDistHigh", "9998"), ("FlagsMed", "0"), ("FlagsLow", "0"), ("FlagsVlow", "0")
            })
                if (drwb[tag] is { } n) n.SetAttribute("value", value);

            // 7. Write: the body twice, as <name>.yft and <name>_hi.yft.
            var newXml = root.OuterXml;
            var fixedDoc = new XmlDocument();
            // The edited document is written out and read again, so the converter gets one parsed
            // as fresh from text, not the one built by imports.
            fixedDoc.LoadXml(newXml);
            var yftBytes = XmlYft.GetYft(fixedDoc, tempDir).Save();
            // The bytes are checked before anything is written, so a bad fragment leaves no .yft
            // in the stream folder.
            GtaExporter.Verify(yftBytes, "yft", name);
            File.WriteAllBytes(Path.Combine(stream, name + ".yft"), yftBytes);
            File.WriteAllBytes(Path.Combine(stream, name + "_hi.yft"), yftBytes);
            rep.Files.Add("stream/" + name + ".yft");
            rep.Files.Add("stream/" + name + "_hi.yft");
            rep.Info.Add($"{name}.yft: body {model.VertexCount:N0} vertices on the {d.Name} skeleton ({d.Bones.Count} bones, wheels and collision of {d.Name})");

            // 8. The donor's own .ytd, renamed, so its interior and trim textures come with it.
            var donAsset = game.FindModel(JenkHash.GenHash(d.Name));
            var donTxd = donAsset != null ? game.TextureDictionaryOf(donAsset) : null;
            var td = donTxd != null ? game.ModelBytes(donTxd) : null;
            if (td != null)
            {
                File.WriteAllBytes(Path.Combine(stream, name + ".ytd"), td);
                rep.Files.Add("stream/" + name + ".ytd");
            }
            else
                rep.Warnings.Add(d.Name + ".ytd not found: the donor's interior textures will be missing.");

            // 9. The vehicle data, cloned from the donor and pointed at the new name.
            var handlingId = d.Name.ToUpperInvariant();
            var donorItem = ForgeCommon.FindItem(game, "vehicles.meta", ">" + d.Name + "<",
                "//InitDatas/Item[translate(modelName,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='" + d.Name + "']",
                out var donFile);
            // A missing vehicles.meta entry is an error but the export goes on, so the stream
            // files are still written, with no data_file line for the vehicle data.
            if (donorItem == null)
                rep.Errors.Add(d.Name + " not found in the game's vehicles.meta.");
            else
            {
                // The donor's handlingId is kept to find its handling entry; the clone gets the
                // new name in upper case below.
                handlingId = donorItem["handlingId"]?.InnerText ?? handlingId;
                var meta = new XmlDocument();
                meta.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CVehicleModelInfo__InitDataList><residentTxd>vehshare</residentTxd><residentAnims /><InitDatas/><txdRelationships/></CVehicleModelInfo__InitDataList>");
                var init = (XmlElement)meta.ImportNode(donorItem, true);
                ForgeCommon.SetChild(init, "modelName", name);
                ForgeCommon.SetChild(init, "txdName", name);
                ForgeCommon.SetChild(init, "handlingId", name.ToUpperInvariant());
                ForgeCommon.SetChild(init, "gameName", name.ToUpperInvariant());
                meta.SelectSingleNode("//InitDatas").AppendChild(init);
                var rel = ForgeCommon.FindItem(game, "vehicles.meta", ">" + d.Name + "<",
                    "//txdRelationships/Item[translate(child,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='" + d.Name + "']", out _);
                if (rel != null)
                {
                    var item = (XmlElement)meta.ImportNode(rel, true);
                    ForgeCommon.SetChild(item, "child", name);
                    meta.SelectSingleNode("//txdRelationships").AppendChild(item);
                }
                File.WriteAllText(Path.Combine(data, "vehicles.meta"), ForgeCommon.Pretty(meta));
                rep.Files.Add("data/vehicles.meta");
                rep.Info.Add($"vehicles.meta: {d.Name} cloned (from {donFile})");
            }
            var handling = ForgeCommon.FindItem(game, "handling.meta", handlingId,
                "//HandlingData/Item[translate(handlingName,'abcdefghijklmnopqrstuvwxyz','ABCDEFGHIJKLMNOPQRSTUVWXYZ')='" + handlingId.ToUpperInvariant() + "']",
                out _);
            if (handling == null)
                rep.Warnings.Add("handling " + handlingId + " not found: the car uses the default handling.");
            else
            {
                var hm = new XmlDocument();
                hm.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CHandlingDataMgr><HandlingData/></CHandlingDataMgr>");
                var h = (XmlElement)hm.ImportNode(handling, true);
                ForgeCommon.SetChild(h, "handlingName", name.ToUpperInvariant());
                hm.SelectSingleNode("//HandlingData").AppendChild(h);
                File.WriteAllText(Path.Combine(data, "handling.meta"), ForgeCommon.Pretty(hm));
                rep.Files.Add("data/handling.meta");
            }

            var cv = ForgeCommon.FindItem(game, "carvariations.meta", ">" + d.Name + "<",
                "//variationData/Item[translate(modelName,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='" + d.Name + "']",
                out _);
            if (cv != null)
            {
                var cm = new XmlDocument();
                cm.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CVehicleModelInfoVariation><variationData/></CVehicleModelInfoVariation>");
                var v = (XmlElement)cm.ImportNode(cv, true);
                ForgeCommon.SetChild(v, "modelName", name);
                cm.SelectSingleNode("//variationData").AppendChild(v);
                File.WriteAllText(Path.Combine(data, "carvariations.meta"), ForgeCommon.Pretty(cm));
                rep.Files.Add("data/carvariations.meta");
            }

            // 10. The resource.
            var datFiles = rep.Files.Where(f => f.StartsWith("data/")).ToList();
            var manifest = "fx_version 'cerulean'\ngame 'gta5'\nlua54 'yes'\n\nauthor 'Solrotix Modding'\ndescription '"
                + o.Label.Replace("'", " ") + " - made with Landenor'\n\nfiles {\n"
                + string.Join("", datFiles.Select(f => "  '" + f + "',\n")) + "}\n\n";
            if (datFiles.Contains("data/handling.meta")) manifest += "data_file 'HANDLING_FILE' 'data/handling.meta'\n";
            if (datFiles.Contains("data/vehicles.meta")) manifest += "data_file 'VEHICLE_METADATA_FILE' 'data/vehicles.meta'\n";
            if (datFiles.Contains("data/carvariations.meta")) manifest += "data_file 'VEHICLE_VARIATION_FILE' 'data/carvariations.meta'\n";
            manifest += "\nclient_script 'client.lua'\n";
            File.WriteAllText(Path.Combine(folder, "fxmanifest.lua"), manifest);
            File.WriteAllText(Path.Combine(folder, "client.lua"),
                $"AddTextEntry('{name.ToUpperInvariant()}', '{o.Label.Replace("'", " ")}')\n\n" +
                $"-- /spawn_{name} puts you in the car (test command, remove it on a live server)\n" +
                $"RegisterCommand('spawn_{name}', function()\n" +
                $"    local model = `{name}`\n" +
                $"    RequestModel(model)\n" +
                $"    while not HasModelLoaded(model) do Wait(0) end\n" +
                $"    local ped = PlayerPedId()\n" +
                $"    local p = GetEntityCoords(ped)\n" +
                $"    local veh = CreateVehicle(model, p.x, p.y, p.z, GetEntityHeading(ped), true, false)\n" +
                $"    SetPedIntoVehicle(ped, veh, -1)\n" +
                $"    SetModelAsNoLongerNeeded(model)\n" +
                $"end, false)\n");
            rep.Files.Add("fxmanifest.lua");
            rep.Files.Add("client.lua");
            rep.Info.Add($"ensure {name}, then /spawn_{name} in game.");
        }
        catch (Exception ex)
        {
            // Any failure lands in the report instead of being thrown; files already written stay
            // behind.
            rep.Errors.Add(ex.Message);
        }
        finally
        {
            // Failing to delete the temp folder must not replace the report or a caught error, so
            // that failure is dropped.
            try { Directory.Delete(tempDir, true); } catch { }
        }
        return rep;
    }
}
