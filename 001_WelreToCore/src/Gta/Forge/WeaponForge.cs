/*
 * Builds a game weapon resource from selected scene objects and reports the result in a
 * ForgeReport instead of throwing. Export loads the donor model through LoadDonor and can move its
 * muzzle bones. It then builds the model XML, puts the donor's skeleton node into it, and compiles
 * the .ydr under stream. In add-on mode it also copies the donor's weapon info, archetype and
 * animation entries into meta files under the new names, and writes a client script with a give
 * command. The manifest is written last. Fit and RotationBetween are separate from Export: they
 * compute a transform that places a point set into a donor's rest pose.
 */
using System.Numerics;
using System.Xml;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Scenes;
using SysPath = System.IO.Path;

namespace WelreTo.Core.Gta.Forge;

/// <summary>
/// Turns scene objects into a GTA V weapon: the model is fitted into a donor weapon's skeleton
/// and written as a .ydr, either replacing the donor or as an add-on weapon with its own
/// weapons, archetype and animation metas and a test command, in a resource for a FiveM server.
/// </summary>
public static class WeaponForge
{
    /// <summary>
    /// Label is display text and goes into the manifest description. Weapon is the name that meta
    /// entries are matched on. Model is hashed with JenkHash to find the donor .ydr.
    /// </summary>
    public sealed record Donor(string Label, string Weapon, string Model);

    /// <summary>The weapons a model can be turned into: the ones people change.</summary>
    public static readonly Donor[] Donors =
    [
        new("Pistol", "WEAPON_PISTOL", "w_pi_pistol"),
        new("Combat pistol", "WEAPON_COMBATPISTOL", "w_pi_combatpistol"),
        new("Heavy pistol", "WEAPON_HEAVYPISTOL", "w_pi_heavypistol"),
        new("Revolver", "WEAPON_REVOLVER", "w_pi_revolver"),
        new("SMG", "WEAPON_SMG", "w_sb_smg"),
        new("Micro SMG", "WEAPON_MICROSMG", "w_sb_microsmg"),
        new("Assault rifle", "WEAPON_ASSAULTRIFLE", "w_ar_assaultrifle"),
        new("Carbine rifle", "WEAPON_CARBINERIFLE", "w_ar_carbinerifle"),
        new("Special carbine", "WEAPON_SPECIALCARBINE", "w_ar_specialcarbine"),
        new("Pump shotgun", "WEAPON_PUMPSHOTGUN", "w_sg_pumpshotgun"),
        new("Sniper rifle", "WEAPON_SNIPERRIFLE", "w_sr_sniperrifle"),
        new("Combat MG", "WEAPON_COMBATMG", "w_mg_combatmg"),
        new("Knife", "WEAPON_KNIFE", "w_me_knife_01"),
        new("Bat", "WEAPON_BAT", "w_me_bat"),
        new("Crowbar", "WEAPON_CROWBAR", "w_me_crowbar"),
        new("Machete", "WEAPON_MACHETE", "w_me_machette_lr"),
    ];

    /// <summary>
    /// Donor defaults to null and must be set before Export is called.
    /// </summary>
    public sealed class Options
    {
        public Donor Donor = null!;
        /// <summary>Replace the donor instead of adding a new weapon with its own hash.</summary>
        public bool Replace;
        /// <summary>
        /// Used only in add-on mode. A name such as "w_gun" keeps its prefix as the model name, and
        /// upper-casing plus removing "W_" gives WEAPON_GUN, provided SafeName leaves it unchanged.
        /// </summary>
        public string Name = "solrotix_weapon";
        /// <summary>Scene muzzle position; if set, the donor muzzle bone follows it.</summary>
        public Vector3? Muzzle;
    }

    /// <summary>
    /// Decided only by the model prefix, so Knife (w_me_knife_01) counts as melee and Pistol
    /// (w_pi_pistol) does not.
    /// </summary>
    public static bool IsMelee(Donor d) => d.Model.StartsWith("w_me_");

    /// <summary>The donor's skeleton, for the render's hand and muzzle points.</summary>
    public static List<ForgeBone> DonorBones(GameFiles game, Donor d) => LoadDonor(game, d).Bones;

    /// <summary>
    /// A model name missing from the game files throws FileNotFoundException; inside Export this
    /// becomes a report error. Each call parses the whole .ydr, DonorBones included.
    /// </summary>
    public static (YdrFile Ydr, List<ForgeBone> Bones) LoadDonor(GameFiles game, Donor d)
    {
        var asset = game.FindModel(JenkHash.GenHash(d.Model))
            ?? throw new FileNotFoundException($"{d.Model}.ydr is not in the game files.");
        var ydr = new YdrFile();
        ydr.Load(game.ModelBytes(asset));
        return (ydr, ForgeCommon.Bones(ydr.Drawable?.Skeleton));
    }

    /// <summary>
    /// Holds the shape's bounds, long-axis index, length along that axis and points, so the local
    /// ends function can read them.
    /// </summary>
    private struct Ol { public Vector3 mn, mx; public int ax; public float len; public IReadOnlyList<Vector3> pts; }

    /// <summary>Places the shape into the donor's rest pose: its long axis along the donor's, its
    /// narrower end turned towards the donor's muzzle and placed at the muzzle's position along
    /// that axis. matchSize scales it to the donor's length. The returned muzzle is the shape's
    /// farthest point in the muzzle direction.</summary>
    public static (Matrix4x4 World, Vector3 Muzzle) Fit(IReadOnlyList<Vector3> pts, Vector3 donorMin,
        Vector3 donorMax, Vector3 donorMuzzle, bool matchSize)
    {
        // Maps 0 to X and 1 to Y; any other index gives Z.
        static Vector3 Axis(int a) => a switch { 0 => Vector3.UnitX, 1 => Vector3.UnitY, _ => Vector3.UnitZ };

        // Bounds start at the opposite extremes, so the first point sets both of them.
        var o = new Ol { pts = pts, mn = new(float.MaxValue), mx = new(float.MinValue) };
        foreach (var p in o.pts) { o.mn = Vector3.Min(o.mn, p); o.mx = Vector3.Max(o.mx, p); }
        // The shape's long axis and the donor's are found separately and may differ, for example X
        // for the shape and Y for the donor; the rotation maps one onto the other.
        o.ax = ForgeCommon.LongAxis(o.mx - o.mn);
        var donorAx = ForgeCommon.LongAxis(donorMax - donorMin);
        o.len = ForgeCommon.Get(o.mx - o.mn, o.ax);

        (float width, Vector3 center) ends(bool high)
        {
            // Keeps the points in the last 15% of the length at one end. With length 1.0 and a
            // high bound of 0.5, the cut is 0.35 and points with an axis value of 0.35 or more are
            // kept.
            var cut = high ? ForgeCommon.Get(o.mx, o.ax) - o.len * 0.15f
                           : ForgeCommon.Get(o.mn, o.ax) + o.len * 0.15f;
            var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue); int n = 0;
            foreach (var p in o.pts)
            {
                var v = ForgeCommon.Get(p, o.ax);
                if (high ? v < cut : v > cut) continue;
                mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); n++;
            }
            // An empty slice returns the largest width, so that end never wins the narrower-end
            // test.
            if (n == 0) return (float.MaxValue, Vector3.Zero);
            var e = mx - mn;
            // The box volume divided by its extent along the axis gives the slice's cross-section
            // area: extents (0.15, 0.04, 0.02) on axis X give 0.0008. The 1e-4 floor keeps a flat
            // slice from dividing by zero.
            return (e.X * e.Y * e.Z / MathF.Max(1e-4f, ForgeCommon.Get(e, o.ax)), (mn + mx) * 0.5f);
        }
        var hiEnd = ends(true);
        var loEnd = ends(false);
        // The narrower end is turned towards the side the donor's muzzle is on.
        var grip = hiEnd.width <= loEnd.width;
        // The sign shows which side of the donor box centre the muzzle lies on along the donor
        // axis. A muzzle exactly at the centre gives 0, which the next line forces to +1.
        var donorSign = MathF.Sign(ForgeCommon.Get(donorMuzzle - (donorMin + donorMax) * 0.5f, donorAx));
        if (donorSign == 0) donorSign = 1;
        // Points along the shape axis towards its narrower end; on a tie the high end is used.
        var from = Axis(o.ax) * (grip ? 1 : -1);
        var to = Axis(donorAx) * donorSign;
        var rot = RotationBetween(from, to);
        var donorLen = ForgeCommon.Get(donorMax - donorMin, donorAx);
        // Scales the shape's length to the donor's: a 2.0-long shape fitted to a 0.6-long donor
        // gets 0.3. A near-zero shape length keeps a scale of 1.
        var scale = matchSize && o.len > 1e-4f ? donorLen / o.len : 1f;
        // System.Numerics multiplies row vectors, so this centres the shape at the origin first,
        // then rotates it, then scales it.
        var m = Matrix4x4.CreateTranslation(-((o.mn + o.mx) * 0.5f))
              * Matrix4x4.CreateFromQuaternion(rot) * Matrix4x4.CreateScale(scale);
        // That end is moved onto the donor's centre line, at the donor muzzle's position along the axis.
        var wc = Vector3.Transform(grip ? hiEnd.center : loEnd.center, m);
        var along = Axis(donorAx);
        var dc = (donorMin + donorMax) * 0.5f;
        // Takes the donor box centre and removes its component along the axis, giving the centre
        // line's point at axis coordinate 0.
        var donorC = dc - Axis(donorAx) * ForgeCommon.Get(dc, donorAx);
        var wAlong = ForgeCommon.Get(wc, donorAx);
        // With donor axis Y, a box centre of (0.01, 0.1, 0.02), a muzzle Y of 0.3 and an
        // end-centre Y of -0.2, the target is (0.01, 0.5, 0.02). After the move the end centre's Y
        // equals 0.3, and the shape's box centre lies on the donor's centre line.
        var target = donorC + along * (ForgeCommon.Get(donorMuzzle, donorAx) - wAlong);
        m *= Matrix4x4.CreateTranslation(target);
        var placed = Vector3.Transform(grip ? hiEnd.center : loEnd.center, m);
        // the muzzle: that end's centre, pushed along the axis to the farthest point of the shape
        float tip = float.MinValue;
        // Finds the shape's farthest extent in the muzzle direction, measured as a signed axis
        // coordinate.
        foreach (var p in o.pts)
        {
            var w = Vector3.Transform(p, m);
            tip = MathF.Max(tip, ForgeCommon.Get(w, donorAx) * donorSign);
        }
        // Only the axis coordinate is replaced. If donorSign is -1 and the points span -0.4 to
        // 0.1, tip is 0.4 and the muzzle ends at -0.4, keeping the end centre's other two
        // coordinates.
        placed = placed - along * ForgeCommon.Get(placed, donorAx) + along * tip * donorSign;
        return (m, placed);
    }

    /// <summary>
    /// Expects unit vectors, as Axis supplies. For a=+X and b=-X the opposite-direction branch
    /// picks Y, because |a.X| is not below 0.9; the cross product gives Z, and the result is a half
    /// turn about Z.
    /// </summary>
    private static Quaternion RotationBetween(Vector3 a, Vector3 b)
    {
        var c = Vector3.Dot(a, b);
        if (c > 0.9999f) return Quaternion.Identity;
        if (c < -0.9999f)
        {
            var axis = MathF.Abs(a.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(a, axis)), MathF.PI);
        }
        return Quaternion.Normalize(Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(a, b)), MathF.Acos(c)));
    }

    /// <summary>
    /// Any exception becomes a report error. The empty-geometry case returns early, after the
    /// output folder has already been created.
    /// </summary>
    public static ForgeReport Export(GameFiles game, Scene scene,
        IReadOnlyList<SceneObject> objects, Options o, string outputFolder,
        Func<string, RgbaImage?> imageLoader, IEnumerable<string> textureFolders)
    {
        var rep = new ForgeReport();
        try
        {
            var model = o.Replace ? o.Donor.Model : ForgeCommon.SafeName(o.Name.StartsWith("w_") ? o.Name : "w_" + o.Name);
            var weapon = o.Replace ? o.Donor.Weapon : "WEAPON_" + ForgeCommon.SafeName(o.Name).ToUpperInvariant().Replace("W_", "");
            // In replace mode the resource folder is named after the donor model, so each replaced
            // donor gets its own folder.
            var resName = ForgeCommon.SafeName(o.Replace ? "solrotix_" + o.Donor.Model : o.Name);
            var folder = SysPath.Combine(outputFolder, resName);
            rep.Folder = folder;
            Directory.CreateDirectory(SysPath.Combine(folder, "stream"));
            var (donorYdr, donorBones) = LoadDonor(game, o.Donor);
            var skel = donorYdr.Drawable!.Skeleton;
            // Each bone whose name contains "muzzle" gets a translation equal to the scene muzzle
            // minus its parent's absolute rest position. A bone with no parent is measured from
            // the origin.
            if (o.Muzzle is { } mz && skel?.Bones?.Items != null)
                // the muzzle bones follow the scene's muzzle point
                foreach (var b in skel.Bones.Items.Where(b => b.Name != null
                    && b.Name.Contains("muzzle", StringComparison.OrdinalIgnoreCase)))
                {
                    var parentAbs = b.ParentIndex >= 0 ? donorBones[b.ParentIndex].Position : Vector3.Zero;
                    var local = mz - parentAbs;
                    b.Translation = new(local.X, local.Y, local.Z);
                }

            // Runs after the muzzle edits, so the exported skeleton XML carries the moved bones.
            var raw = YdrXml.GetXml(donorYdr, SysPath.GetTempPath());
            var doc = new XmlDocument(); doc.LoadXml(raw);
            var skelNode = doc.SelectSingleNode("//Skeleton");
            // Each object is placed with its own World matrix; Fit is not applied here.
            var m = GtaModel.Build(model, scene, objects.Select(x => (x, x.World)));
            if (m.IsEmpty) { rep.Errors.Add("The selected objects have no geometry."); return rep; }
            m.LodDist = 60f;
            var built = ForgeCommon.ModelXml(m, textureFolders, imageLoader, out var textures);
            var root = built.DocumentElement!;
            // The donor skeleton is placed right after ShaderGroup. XmlNode.InsertAfter puts it
            // first if ShaderGroup is missing.
            if (skelNode != null)
                root.InsertAfter(built.ImportNode(skelNode, true), root["ShaderGroup"]);
            else rep.Warnings.Add("The donor has no skeleton: the weapon will have no grip / muzzle points.");
            var ydrBytes = ForgeCommon.Compile(built.OuterXml, "ydr", textures, model);
            File.WriteAllBytes(SysPath.Combine(folder, "stream", model + ".ydr"), ydrBytes);
            rep.Files.Add("stream/" + model + ".ydr");
            rep.Info.Add($"{model}.ydr: {m.VertexCount:N0} vertices, {textures.Count} texture(s), skeleton of {o.Donor.Model} ({donorBones.Count} bones)");

            // The description names the donor label when replacing, or else the new weapon name.
            var fx = $"fx_version 'cerulean'\ngame 'gta5'\nlua54 'yes'\n\nauthor 'Solrotix Modding'\ndescription '{(o.Replace ? o.Donor.Label + " replaced" : weapon)} - made with Landenor'\n";
            // Replace mode writes only the .ydr and the manifest, so the game keeps using the
            // donor's own meta entries.
            if (!o.Replace)
            {
                Directory.CreateDirectory(SysPath.Combine(folder, "meta"));
                // A missing weapon info is recorded as an error, but the archetype and animation
                // metas are still written.
                var donorWI = ForgeCommon.FindItem(game, "weapons.meta", o.Donor.Weapon,
                    $"//Item[@type='CWeaponInfo'][Name='{o.Donor.Weapon}']", out var wiSrc);
                if (donorWI == null) rep.Errors.Add($"{o.Donor.Weapon} not found in the game's weapons.meta.");
                else
                {
                    var doc2 = new XmlDocument();
                    // The wrapper adds slot-order entries named SLOT_ plus the new weapon name.
                    // The cloned donor info is renamed and pointed at the new model before it is
                    // appended under Infos/Item/Infos.
                    doc2.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CWeaponInfoBlob>"
                        + $"<SlotNavigateOrder><Item><WeaponSlots><Item><OrderNumber value=\"180\"/><Entry>SLOT_{weapon}</Entry></Item></WeaponSlots></Item></SlotNavigateOrder>"
                        + $"<SlotBestOrder><WeaponSlots><Item><OrderNumber value=\"60\"/><Entry>SLOT_{weapon}</Entry></Item></WeaponSlots></SlotBestOrder>"
                        + "<TintSpecValues/><FiringPatternAliases/><UpperBodyFixupExpressionData/><AimingInfos/><Infos><Item><Infos/></Item></Infos>"
                        + $"<VehicleWeaponInfos/><Name>{weapon}</Name></CWeaponInfoBlob>");
                    var clone = (XmlElement)doc2.ImportNode(donorWI, true);
                    ForgeCommon.SetChild(clone, "Name", weapon);
                    ForgeCommon.SetChild(clone, "Model", model);
                    doc2.SelectSingleNode("/CWeaponInfoBlob/Infos/Item/Infos")!.AppendChild(clone);
                    File.WriteAllText(SysPath.Combine(folder, "meta", "weapons.meta"), ForgeCommon.Pretty(doc2));
                    rep.Files.Add("meta/weapons.meta");
                    rep.Info.Add($"weapons.meta: {o.Donor.Weapon} cloned as {weapon} (from {wiSrc})");
                }
                var donorArch = ForgeCommon.FindItem(game, "weaponarchetypes.meta", o.Donor.Model,
                    $"//Item[modelName='{o.Donor.Model}']", out var archSrc);
                var archDoc = new XmlDocument();
                archDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CWeaponModelInfo__InitDataList><InitDatas/></CWeaponModelInfo__InitDataList>");
                XmlElement arch;
                // Without a donor archetype, a bare item with lodDist 500 is created instead.
                if (donorArch != null) arch = (XmlElement)archDoc.ImportNode(donorArch, true);
                else { arch = archDoc.CreateElement("Item"); arch.SetAttribute("type", "CWeaponModelInfo__InitData"); ForgeCommon.SetChild(arch, "lodDist", "500"); }
                ForgeCommon.SetChild(arch, "modelName", model);
                ForgeCommon.SetChild(arch, "txdName", model);
                // Keeps the donor's particle asset name, or writes "NULL" if it has none.
                ForgeCommon.SetChild(arch, "ptfxAssetName", arch["ptfxAssetName"]?.InnerText ?? "NULL");
                archDoc.SelectSingleNode("//InitDatas")!.AppendChild(arch);
                File.WriteAllText(SysPath.Combine(folder, "meta", "weaponarchetypes.meta"), ForgeCommon.Pretty(archDoc));
                rep.Files.Add("meta/weaponarchetypes.meta");

                var animDoc = new XmlDocument(); animDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CWeaponAnimationsSets><WeaponAnimationsSets/></CWeaponAnimationsSets>");
                var outSets = animDoc.SelectSingleNode("//WeaponAnimationsSets")!;
                var added = 0;
                // Files that fail to parse are skipped. Every donor entry is copied into the set
                // with the same key, and the set is created with a copy of its Fallback when it
                // does not exist yet.
                foreach (var (_, animXml) in game.ReadTextFiles("weaponanimations.meta", o.Donor.Weapon))
                {
                    var src = new XmlDocument();
                    try { src.LoadXml(animXml); } catch { continue; }
                    foreach (XmlElement itemElem in src.SelectNodes($"//WeaponAnimationsSets/Item/WeaponAnimations/Item[@key='{o.Donor.Weapon}']")!)
                    {
                        var set = (XmlElement)itemElem.ParentNode!.ParentNode!;
                        var setKey = set.GetAttribute("key");
                        var dest = outSets.SelectSingleNode($"Item[@key='{setKey}']") as XmlElement;
                        if (dest == null)
                        {
                            dest = animDoc.CreateElement("Item"); dest.SetAttribute("key", setKey);
                            if (set["Fallback"] != null) dest.AppendChild(animDoc.ImportNode(set["Fallback"]!, true));
                            dest.AppendChild(animDoc.CreateElement("WeaponAnimations"));
                            outSets.AppendChild(dest);
                        }
                        var ae = (XmlElement)animDoc.ImportNode(itemElem, true);
                        ae.SetAttribute("key", weapon);
                        var slot = dest["WeaponAnimations"]!;
                        // Only the first entry per set is kept, so the same set found in several
                        // files is counted once in added.
                        if (slot.SelectSingleNode($"Item[@key='{weapon}']") == null) { slot.AppendChild(ae); added++; }
                    }
                }
                File.WriteAllText(SysPath.Combine(folder, "meta", "weaponanimations.meta"), ForgeCommon.Pretty(animDoc));
                rep.Files.Add("meta/weaponanimations.meta");
                rep.Info.Add($"weaponanimations.meta: {added} animation set(s) cloned");

                // Registers the three metas as their data file types and loads the test command
                // script.
                fx += """

files {
  'meta/weapons.meta',
  'meta/weaponarchetypes.meta',
  'meta/weaponanimations.meta',
}

data_file 'WEAPONINFO_FILE' 'meta/weapons.meta'
data_file 'WEAPON_METADATA_FILE' 'meta/weaponarchetypes.meta'
data_file 'WEAPON_ANIMATIONS_FILE' 'meta/weaponanimations.meta'

client_script 'client.lua'

""";
                // The command name removes each "w_" from the model name, so w_gun gives
                // /give_gun. It gives the weapon with 250 ammo.
                File.WriteAllText(SysPath.Combine(folder, "client.lua"),
                    $"-- /give_{model.Replace("w_", "")} gives you the weapon (test command, remove it on a live server)\n"
                    + $"RegisterCommand('give_{model.Replace("w_", "")}', function()\n"
                    + $"    GiveWeaponToPed(PlayerPedId(), `{weapon}`, 250, false, true)\nend, false)\n");
                rep.Files.Add("client.lua");
            }
            File.WriteAllText(SysPath.Combine(folder, "fxmanifest.lua"), fx);
            rep.Files.Add("fxmanifest.lua");
            rep.Info.Add(o.Replace
                ? $"Streams {model}.ydr: every {o.Donor.Label} in game shows your model."
                : $"Add-on weapon {weapon}: ensure the resource, then /give_{model.Replace("w_", "")} in game.");
        }
        catch (Exception ex) { rep.Errors.Add(ex.Message); }
        // The caller reads Errors to tell success from failure; Files lists paths relative to the
        // resource folder.
        return rep;
    }
}
