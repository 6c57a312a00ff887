/*
 * Each test builds a small scene in memory, runs GtaExporter.Export into its own folder, and reads
 * the output back through XPath, the binary resource readers, the importer or a game folder opened
 * by GtaMapTests.OpenGame. The export writes XML copies under "<resource>_xml/stream/exterior" and
 * binaries under "<resource>/stream/exterior", and the tests read both paths. The entrance-cut and
 * weapon-forge tests chain two steps: first they export a model and pack it into a game archive,
 * then they run a second export or the forge against that archive. Other tests check DDS block
 * encoding and the collision preset material names.
 */
using System.Numerics;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Models;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Forge;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Import;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Tests;

public class GtaExportTests
{
    /// <summary>
    /// Each call makes a new folder named by a GUID in "N" form (32 hex digits, no dashes), so
    /// tests never read each other's output.
    /// </summary>
    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// XmlDocument.Load throws when the file is missing, so a file the export did not write fails
    /// the test here, before any XPath query runs.
    /// </summary>
    static XmlDocument Xml(string path) { var d = new XmlDocument(); d.Load(path); return d; }

    /// <summary>
    /// One 1 m box placed at x = 2 with a coloured material; the third Export argument returns null
    /// for every request.
    /// </summary>
    [Fact]
    public void SceneExportsToTheGameXmlAndAMap()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "dock_test";
        var mat = scene.AddMaterial("crate", new Vector3(0.6f, 0.4f, 0.2f));
        scene.Add("crate", Primitives.Box(1, 1, 1, mat: mat.Id), new Vector3(2, 0, 0));
        var dir = TempDir();

        var rep = GtaExporter.Export(scene, dir, _ => null);

        // The XML copy goes into a folder with "_xml" added to the resource name, beside the
        // binary resource folder.
        var xml = Path.Combine(dir, "dock_test_xml", "stream", "exterior");
        var ydr = Xml(Path.Combine(xml, "dock_test_ext.ydr.xml"));
        Assert.Equal("dock_test_ext", ydr.SelectSingleNode("/Drawable/Name")!.InnerText);
        var sps = ydr.SelectSingleNode("/Drawable/ShaderGroup/Shaders/Item/FileName")!.InnerText;
        // The shader file name written into the drawable must be one that ShaderDb can map back to
        // a preset.
        Assert.NotNull(ShaderDb.FromPreset(sps));
        // The box's 6 quads become 12 triangles in the geometry's index buffer.
        var idx = ydr.SelectSingleNode("//Geometries/Item/IndexBuffer/Data")!.InnerText
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // 12 triangles times 3 indices each gives 36 index entries.
        Assert.Equal(36, idx.Length);
        Assert.True(File.Exists(Path.Combine(xml, "dock_test_ext_col.ybn.xml")));

        var ytyp = Xml(Path.Combine(xml, "dock_test.ytyp.xml"));
        var bbMin = (XmlElement)ytyp.SelectSingleNode("//archetypes/Item/bbMin")!;
        // The box is 1 m wide and centred on x = 2, so its minimum x is 2 - 0.5 = 1.5, compared
        // here as the written attribute text.
        Assert.Equal("1.5", bbMin.GetAttribute("x"));
        Assert.Equal("dock_test_ext", ytyp.SelectSingleNode("//archetypes/Item/name")!.InnerText);

        // The map placing the model is written and opens as a map document.
        Assert.Contains(Path.Combine("stream", "exterior", "dock_test_exterior.ymap"), rep.Files);
        // rep.Files holds paths relative to the resource folder, built with the platform
        // separator, plus the manifest at the resource root.
        Assert.Contains("fxmanifest.lua", rep.Files);
        var map = MapDocument.LoadFile(Path.Combine(dir, "dock_test", "stream", "exterior", "dock_test_exterior.ymap"));
        Assert.Equal("dock_test_ext", Assert.Single(map.Entities).Archetype);
        // Entities counts the placements written into the map, here the single crate.
        Assert.Equal(1, rep.Entities);
    }

    [Fact]
    public void ModelWithoutFacesExportsItsDrawablesAsOneProp()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "yard_test";
        var chair = scene.Add("chair", new PolyMesh(), new Vector3(2, 0, 0), GtaObjectType.Model);
        scene.SetParent(scene.Add("seat", Primitives.Box(1, 1, 1), new Vector3(2, 0, 0)), chair);
        scene.SetParent(scene.Add("back", Primitives.Box(1, 1, 1), new Vector3(2, 1, 1)), chair);
        var dir = TempDir();

        GtaExporter.Export(scene, dir, _ => null);

        var ytyp = Xml(Path.Combine(dir, "yard_test_xml", "stream", "exterior", "yard_test.ytyp.xml"));
        Assert.Equal(["yard_test_" + chair.Name], ytyp.SelectNodes("//archetypes/Item/name")!.Cast<XmlNode>().Select(n => n.InnerText));
    }

    [Fact]
    public void TimelineUvKeysOnTheDefaultShaderGoToTheClipDictionary()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "uv_test";
        var mat = scene.AddMaterial("screen", new Vector3(0.5f));
        mat.Shader = "default";
        var box = scene.Add("screen", Primitives.Box(1, 1, 1, mat: mat.Id), Vector3.Zero);
        // A "uv.v" curve keyed linearly from 0 at frame 0 to 1 at frame 30, and the scene end is
        // set to the last key.
        var uv = scene.Anim.Track(box.Id, true).Curve("uv.v", true);
        uv.SetKey(0, 0, WelreTo.Core.Anim.KeyInterp.Linear);
        uv.SetKey(30, 1, WelreTo.Core.Anim.KeyInterp.Linear);
        scene.Anim.End = 30;

        var rep = GtaExporter.Export(scene, TempDir(), _ => null);

        // The shader is set to "default" so that no "cannot animate UVs" warning is raised.
        Assert.DoesNotContain(rep.Warnings, w => w.Contains("cannot animate UVs"));
        // Building the .ycd itself needs the CodeWalker library, whose stand-in says so in Errors.
        Assert.Contains(rep.Info, i => i.Contains("1 UV animation(s)"));
    }

    [Fact]
    public void ExportWritesTheGameFilesThatTheGameReadersRead()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "dock_bin";
        // SeparateYtd makes the textures go into their own .ytd, which is read at the end of this
        // test.
        scene.Gta.SeparateYtd = true;
        var dir = TempDir();
        var png = Path.Combine(dir, "crate_wood.png");
        // The PNG is empty; the image callback below returns a 64 x 32 solid image instead, and
        // that size is what the .ytd must report.
        File.WriteAllBytes(png, []);
        var mat = scene.AddMaterial("crate", Vector3.One);
        mat.DiffuseTexture = png;
        scene.Add("crate", Primitives.Box(1, 1, 1, mat: mat.Id), new Vector3(2, 0, 0));

        var rep = GtaExporter.Export(scene, dir, _ => RgbaImage.Solid(64, 32, 200, 120, 40));
        // On failure the message joins all export errors, so the cause shows in the test output.
        Assert.True(rep.Ok, string.Join(" | ", rep.Errors));
        // ResourceFile.Read gives a header and a content pair, and each reader below takes what it
        // needs of the two.
        var read = (string name) => ResourceFile.Read(File.ReadAllBytes(Path.Combine(dir, "dock_bin", "stream", "exterior", name)));

        var (h, c) = read("dock_bin_ext.ydr");
        var model = Assert.Single(DrawableReader.Read(c, h, "dock_bin_ext", ".ydr").Values);
        Assert.Equal(24, model.Meshes.Sum(m => m.Positions.Length));     // four corners per face
        // The box sits on its origin in z: x runs 2 ± 0.5, y runs 0 ± 0.5, and z runs from 0 to 1.
        Assert.Equal((new Vector3(1.5f, -0.5f, 0), new Vector3(2.5f, 0.5f, 1)), (model.BoundsMin, model.BoundsMax));
        (_, c) = read("dock_bin_ext_col.ybn");
        var col = YbnReader.Read(c)!;
        // 36 collision indices divided by 3 give the box's 12 triangles, with the same minimum
        // corner as the drawable.
        Assert.Equal((12, new Vector3(1.5f, -0.5f, 0)), (col.Indices.Count / 3, col.BoundsMin));
        (h, c) = read("dock_bin_ext.ytd");
        // The texture is named after the PNG's file name without its extension.
        var tex = YtdReader.Read(c, h).Values.Single(t => t.Name == "crate_wood");
        Assert.Equal((64, 32), (tex.Width, tex.Height));
        (_, c) = read("dock_bin_exterior.ymap");
        var entity = Assert.Single(new YmapReader().Read(c).Entities);
        // The map entity refers to its archetype by the Joaat hash of the model name.
        Assert.Equal(Joaat.Hash("dock_bin_ext"), entity.ArchetypeHash);
    }

    [Fact]
    public void ExportedXmlImportsBackAsMeshAndCollision()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "dock_test";
        scene.Add("crate", Primitives.Box(1, 1, 1), new Vector3(2, 0, 0));
        var dir = TempDir();
        GtaExporter.Export(scene, dir, _ => null);
        var xml = Path.Combine(dir, "dock_test_xml", "stream", "exterior");

        var model = GtaImporter.Import(Path.Combine(xml, "dock_test_ext.ydr.xml"));
        var m = Assert.Single(model.Meshes);
        Assert.Equal(GtaObjectType.Drawable, m.GtaType);
        Assert.Equal(8, m.Mesh.Verts.Count);              // the per-corner copies weld back into the box
        Assert.Equal(12, m.Mesh.Faces.Count);
        // The bounds read back from the XML match those of the binary drawable in the previous
        // test.
        Assert.Equal((new Vector3(1.5f, -0.5f, 0), new Vector3(2.5f, 0.5f, 1)), m.Mesh.Bounds());
        Assert.NotNull(ShaderDb.FromPreset(Assert.Single(model.Materials).Shader));

        // The collision XML imports as its own Collision-type mesh with the same 12 triangles.
        var col = GtaImporter.Import(Path.Combine(xml, "dock_test_ext_col.ybn.xml"));
        Assert.Equal(GtaObjectType.Collision, Assert.Single(col.Meshes).GtaType);
        Assert.Equal(12, col.Meshes[0].Mesh.Faces.Count);
    }

    /// <summary>
    /// IndexOf followed by NameOf must give back the same name for each preset that names a
    /// material; presets with a null material are skipped.
    /// </summary>
    [Fact]
    public void CollisionPresetsGiveTheirOwnMaterial()
    {
        // A preset whose name is not one of the game's materials would give the box DEFAULT.
        foreach (var (_, material, _, _) in CollisionFlags.Presets.Where(p => p.Material != null))
            Assert.Equal(material, CollisionMaterials.NameOf(CollisionMaterials.IndexOf(material!)));
    }

    [Fact]
    public void ExportRefusesWithoutFolderOrGeometry()
    {
        var scene = new Scene();
        // An empty output folder is refused before anything is written.
        Assert.Contains("Choose an output folder.", GtaExporter.Export(scene, "", _ => null).Errors);

        var o = scene.Add("crate", Primitives.Box(1, 1, 1), Vector3.Zero);
        // The scene's only object is hidden, so no geometry is left to export and the report is
        // not Ok.
        o.Hidden = true;
        var rep = GtaExporter.Export(scene, TempDir(), _ => null);
        Assert.False(rep.Ok);
        Assert.Contains(rep.Errors, e => e.StartsWith("Nothing to export"));
    }

    [Fact]
    public void DdsBlocksKeepTheColoursAndAlphaOfTheImage()
    {
        // 4x4, left half red and opaque, right half blue and half transparent (RGBA pixels).
        var img = new RgbaImage(4, 4);
        for (int i = 0; i < 16; i++)
        {
            // i % 4 is the column, so columns 0 and 1 form the left half; green stays 0 on both
            // halves.
            bool left = i % 4 < 2;
            img.Pixels[i * 4] = (byte)(left ? 255 : 0);
            img.Pixels[i * 4 + 2] = (byte)(left ? 0 : 255);
            img.Pixels[i * 4 + 3] = (byte)(left ? 255 : 128);
        }
        // With mips off, a 4 x 4 DXT5 image is the 128-byte header plus one 16-byte block.
        var dds = DdsEncoder.Encode(img, DdsFormat.Dxt5, 1024, mips: false);
        Assert.Equal(128 + 16, dds.Length);
        var b = dds.AsSpan(128);
        Assert.Equal(255, b[0]);                      // alpha endpoints: highest, lowest
        Assert.Equal(128, b[1]);
        // The six bytes after the two alpha endpoints hold 48 bits of 3-bit alpha indices, one per
        // texel in row order.
        ulong abits = 0;
        for (int k = 0; k < 6; k++) abits |= (ulong)b[2 + k] << (8 * k);
        // The colour endpoints are 565 values read little-endian; c0 > c1 selects four-colour
        // mode, and red (0xF800) is larger than blue (0x001F).
        ushort c0 = (ushort)(b[8] | b[9] << 8), c1 = (ushort)(b[10] | b[11] << 8);
        // The 2-bit colour indices fill the block's last four bytes, from offset 12.
        uint cbits = BitConverter.ToUInt32(dds, 128 + 12);
        Assert.True(c0 > c1);
        for (int i = 0; i < 16; i++)
        {
            bool left = i % 4 < 2;
            // Index 0 selects alpha 255 and index 1 selects alpha 128, so left texels must hold 0
            // and right texels 1.
            Assert.Equal(left ? 0ul : 1ul, (abits >> (i * 3)) & 7);
            // Index 0 gives c0 and every other index is checked against c1, so red texels must use
            // index 0.
            ushort c = ((cbits >> (i * 2)) & 3) == 0 ? c0 : c1;
            Assert.Equal(left ? 0xF800 : 0x001F, c);
        }
    }

    [Fact]
    public void NormalMapsWrittenAsBc5ReadBackTheirTwoChannels()
    {
        var path = Path.Combine(TempDir(), "wall_n.dds");
        // A 16 x 16 solid image with red 200, green 60 and blue 255, encoded as BC5 with mips.
        File.WriteAllBytes(path, DdsEncoder.Encode(RgbaImage.Solid(16, 16, 200, 60, 255), DdsFormat.Bc5, 1024));
        Assert.True(TextureBank.DdsInfo(File.ReadAllBytes(path), out var w, out _, out var mips, out _));
        Assert.Equal((16, 3), (w, mips));                 // 16, 8 and 4: block formats stop at 4x4
        var img = TextureReader.Load(path)!;
        // Only red and green are checked, the two channels BC5 stores.
        Assert.Equal((byte)200, img.Pixels[0]);
        Assert.Equal((byte)60, img.Pixels[1]);
    }

    [Fact]
    public void EntranceCutOnAGameBuildingWritesItsModelAndCollisionWithoutTheDoorway()
    {
        // A building of 1 m squares on its front wall (y = -3), exported and put in a game folder.
        var scene = new Scene();
        scene.Gta.ResourceName = "dock_shed";
        // The box is 8 m wide and 4 m high, so its front wall at y = -3 holds 8 x 4 = 32 one-metre
        // squares.
        scene.Add("shed", Primitives.Box(8, 6, 4, 8, 3, 4), Vector3.Zero);
        var dir = TempDir();
        GtaExporter.Export(scene, dir, _ => null);
        // Its collision's vertices coloured, one colour each, as a game's may be.
        var ybn = Path.Combine(dir, "dock_shed", "stream", "exterior", "dock_shed_ext_col.ybn");
        var (yh, yc) = ResourceFile.Read(File.ReadAllBytes(ybn));
        var x = XDocument.Parse(YbnXml.Export("dock_shed_ext_col.ybn", yc, yh).Text);
        static XElement[] Rows(XDocument x, string name) => x.Descendants(name).ToArray();
        foreach (var v in Rows(x, "Vertices"))
            v.AddAfterSelf(new XElement("VertexColours", string.Join("\n", v.Value.Split('\n').Where(l => l.Contains(',')).Select(_ => "10, 20, 30, 255"))));
        // The edited XML is converted back to the binary .ybn before it is packed.
        File.WriteAllBytes(ybn, YbnXml.Convert(x.ToString()));
        // Every exterior file is packed under levels\gta5 in dock_shed.rpf inside a game folder,
        // and the result is the file set the cut reads.
        var files = GtaMapTests.OpenGame(Path.Combine(dir, "game"), "dock_shed.rpf", rpf =>
        {
            foreach (var f in Directory.GetFiles(Path.Combine(dir, "dock_shed", "stream", "exterior")))
                rpf.AddFile(@"levels\gta5\" + Path.GetFileName(f), f);
        });

        // A door 2 m wide and 2.1 m high in the middle of that wall, cut by the next export.
        var cut = new Scene();
        cut.Gta.ResourceName = "dock_gate";
        cut.Add("sign", Primitives.Box(1, 1, 1), new Vector3(0, -6, 0));
        // The door is centred at (0, -3, 0) facing along +Y, 2 m wide and 2.1 m high.
        cut.Gta.EntranceCut = new DoorBox(new Vector3(0, -3, 0), Vector2.UnitY, 2, 2.1f).ToArray();
        cut.Gta.EntranceModel = "dock_shed_ext";
        // The 16 values form an identity matrix, so the shed model stays where it was exported.
        cut.Gta.EntranceModelWorld = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        // GameMapPatches is static, so it is set only for this one export and cleared in finally,
        // where other tests cannot see it.
        GtaExporter.GameMapPatches = st => EntranceCut.Patches(files, st).ToList();
        try { GtaExporter.Export(cut, dir, _ => null); }
        finally { GtaExporter.GameMapPatches = null; }

        // The wall's area left: the model loses the four squares inside the door, the collision
        // exactly the doorway.
        static float Wall(IEnumerable<Vector3[]> tris) => tris.Where(t => t.All(p => MathF.Abs(p.Y + 3) < 1e-3f))
            .Sum(t => Vector3.Cross(t[1] - t[0], t[2] - t[0]).Length() / 2);
        // The patched shed model is written under the new resource's folder but keeps the shed's
        // file names.
        var read = (string name) => ResourceFile.Read(File.ReadAllBytes(Path.Combine(dir, "dock_gate", "stream", "exterior", name)));
        var (h, c) = read("dock_shed_ext.ydr");
        var mesh = Assert.Single(Assert.Single(DrawableReader.Read(c, h, "dock_shed_ext", ".ydr").Values).Meshes);
        // The door covers x from -1 to 1 and z from 0 to 2.1, which holds four whole squares: 32 -
        // 4 = 28 m² stay.
        Assert.Equal(28f, Wall(mesh.Indices.Chunk(3).Select(t => t.Select(i => mesh.Positions[i]).ToArray())), 3);
        (h, c) = read("dock_shed_ext_col.ybn");
        var col = YbnReader.Read(c)!;
        // The collision loses exactly the door's area: 32 - 2 x 2.1 = 27.8 m².
        Assert.Equal(32f - 4.2f, Wall(col.Indices.Chunk(3).Select(t => t.Select(i => col.Vertices[i]).ToArray())), 3);
        // The vertices the cut adds take the colours of those read, so none is dropped.
        x = XDocument.Parse(YbnXml.Export("dock_shed_ext_col.ybn", c, h).Text);
        // Zip pairs each Vertices element with its VertexColours element in order, and the
        // vertex-line count must equal the count of coloured lines.
        Assert.All(Rows(x, "Vertices").Zip(Rows(x, "VertexColours")), p => Assert.Equal(p.First.Value.Split('\n').Count(l => l.Contains(',')), p.Second.Value.Split('\n').Count(l => l.Contains("10, 20, 30, 255"))));
        // Without this check, an empty Zip would let the previous assertion pass with nothing
        // compared.
        Assert.NotEmpty(Rows(x, "VertexColours"));
    }

    [Fact]
    public void WeaponForgeMakesAnAddOnWeaponOnTheDonorsSkeleton()
    {
        // The donor pistol: an exported box with a root, a grip and a muzzle bone at the barrel's end.
        var donor = new Scene();
        donor.Gta.ResourceName = "w_pi_pistol";
        donor.Add("pistol", Primitives.Box(0.25f, 0.04f, 0.12f), Vector3.Zero);
        var dir = TempDir();
        GtaExporter.Export(donor, dir, _ => null);
        var (h, c) = ResourceFile.Read(File.ReadAllBytes(Path.Combine(dir, "w_pi_pistol", "stream", "exterior", "w_pi_pistol_ext.ydr")));
        // The drawable becomes XML text plus side files, which the conversion at the archive step
        // looks up again by file name.
        var read = YdrXml.Export("w_pi_pistol.ydr", c, h, new());
        var x = XDocument.Parse(read.Text);
        // Every bone sits 6 cm up in z with no rotation, and x sets its place along the barrel.
        static XElement Bone(string name, int tag, int index, int parent, float x) => new("Item", new XElement("Name", name),
            new XElement("Tag", new XAttribute("value", tag)), new XElement("Index", new XAttribute("value", index)),
            new XElement("ParentIndex", new XAttribute("value", parent)), new XElement("Translation", new XAttribute("x", x), new XAttribute("y", 0), new XAttribute("z", 0.06f)),
            new XElement("Rotation", new XAttribute("x", 0), new XAttribute("y", 0), new XAttribute("z", 0), new XAttribute("w", 1)));
        // The skeleton is inserted right after the ShaderGroup element of the donor's drawable.
        x.Root!.Element("ShaderGroup")!.AddAfterSelf(new XElement("Skeleton", new XElement("Bones",
            Bone("root", 0, 0, -1, 0), Bone("Gun_GripR", 41922, 1, 0, -0.08f), Bone("gun_muzzle", 9211, 2, 0, 0.125f))));
        var files = GtaMapTests.OpenGame(Path.Combine(dir, "game"), "weapons.rpf", rpf =>
        {
            rpf.Add(@"models\w_pi_pistol.ydr", YdrXml.Convert(new XmlExport(read.FileName, x.ToString(), f => read.Files.Single(d => d.FileName == f).Data)));
            // The donor's weapon entry carries a damage of 26, which the new weapon must copy.
            rpf.Add(@"data\weapons.meta", System.Text.Encoding.UTF8.GetBytes("<CWeaponInfoBlob><Infos><Item><Infos><Item type=\"CWeaponInfo\"><Name>WEAPON_PISTOL</Name><Model>w_pi_pistol</Model><Damage value=\"26\"/></Item></Infos></Item></Infos></CWeaponInfoBlob>"));
        });

        var scene = new Scene();
        var gun = scene.Add("gun", Primitives.Box(0.3f, 0.05f, 0.1f), Vector3.Zero);
        var muzzle = new Vector3(0.2f, 0, 0.05f);
        // The assertions below expect the first donor to take the pistol's model and weapons.meta
        // entry.
        var o = new WeaponForge.Options { Donor = WeaponForge.Donors[0], Name = "my_gun", Muzzle = muzzle };
        var rep = WeaponForge.Export(files, scene, [gun], o, Path.Combine(dir, "out"), _ => null, []);

        Assert.True(rep.Ok, string.Join(" | ", rep.Errors));
        (h, c) = ResourceFile.Read(File.ReadAllBytes(Path.Combine(dir, "out", "my_gun", "stream", "w_my_gun.ydr")));
        var made = XDocument.Parse(YdrXml.Export("w_my_gun.ydr", c, h, new()).Text);
        var bones = made.Descendants("Bones").Single().Elements("Item").ToArray();
        // The donor's bone names and their order carry over unchanged.
        Assert.Equal(["root", "Gun_GripR", "gun_muzzle"], bones.Select(b => b.Element("Name")!.Value));
        var t = bones[2].Element("Translation")!;
        // The muzzle bone is placed from its parent, the root, 6 cm up.
        Assert.Equal(muzzle - new Vector3(0, 0, 0.06f), new Vector3((float)t.Attribute("x")!, (float)t.Attribute("y")!, (float)t.Attribute("z")!));
        var info = XDocument.Load(Path.Combine(dir, "out", "my_gun", "meta", "weapons.meta")).Descendants("Item").Single(i => i.Attribute("type")?.Value == "CWeaponInfo");
        // The weapon name is "WEAPON_" plus the name in upper case, the model takes the "w_"
        // prefix, and the damage is copied.
        Assert.Equal(("WEAPON_MY_GUN", "w_my_gun", "26"), (info.Element("Name")!.Value, info.Element("Model")!.Value, info.Element("Damage")!.Attribute("value")!.Value));
    }
}
