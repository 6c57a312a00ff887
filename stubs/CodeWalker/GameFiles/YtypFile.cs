// Stand-in for CodeWalker's .ytyp file (CodeWalker.GameFiles). Load reads the game's binary
// resource through NodeRunner.Data.Native, or types kept as the game's CMapTypes XML text; Save
// writes that XML text, with the parts of the types read that it does not model kept from the XML
// they were read from, and builds the resource from it (a read resource's own structure
// descriptions first).
using System.Globalization;
using System.Text;
using System.Xml;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;
using SharpDX;

namespace CodeWalker.GameFiles;

public class YtypFile : GameFile
{
    /// <summary>
    /// Only the archetypes and the name hash are held. CodeWalker's YtypFile also holds composite
    /// entity types and extensions, which this stub has no fields for.
    /// </summary>
    public Archetype[]? AllArchetypes;
    public MetaHash NameHash;

    static readonly CultureInfo ci = CultureInfo.InvariantCulture;
    /// <summary>The XML the file, each archetype, room and portal was read from: Save keeps what the stand-in does not model.</summary>
    readonly Dictionary<object, XmlNode> read = [];
    MetaDocument? own;

    public override void Load(byte[] data)
    {
        var root = MetaText.Root(data, ".ytyp", (n, c, h) =>
        {
            own = MetaDocument.Read(c, NodeRunner.Data.Native.Archives.ResourcePages.Size(h.SystemFlags), true);
            return YtypXml.Export(n, c, h, Native.Name!);
        });
        if (root.Name != "CMapTypes") throw new InvalidDataException("Not type XML: " + root.Name);
        NameHash = MetaText.H(root["name"]);
        read[this] = root;
        var list = new List<Archetype>();
        foreach (var it in MetaText.Items(root["archetypes"]))
        {
            var type = it.Attributes?["type"]?.Value ?? "CBaseArchetypeDef";
            Enum.TryParse(it["assetType"]?.InnerText, out rage__fwArchetypeDef__eAssetType assetType);
            var def = new CBaseArchetypeDef
            {
                lodDist = MetaText.F(it["lodDist"]), flags = (uint)MetaText.L(it["flags"]),
                bbMin = MetaText.V3(it["bbMin"]), bbMax = MetaText.V3(it["bbMax"]),
                name = MetaText.H(it["name"]), textureDictionary = MetaText.H(it["textureDictionary"]),
                clipDictionary = MetaText.H(it["clipDictionary"]), drawableDictionary = MetaText.H(it["drawableDictionary"]),
                physicsDictionary = MetaText.H(it["physicsDictionary"]), assetName = MetaText.H(it["assetName"]),
                assetType = assetType,
            };
            Archetype a = type switch
            {
                "CMloArchetypeDef" => ReadMlo(it),
                "CTimeArchetypeDef" => new TimeArchetype { TimeFlags = (uint)MetaText.L(it["timeFlags"]) },
                _ => new Archetype(),
            };
            a._BaseArchetypeDef = def;
            a.Hash = def.name;
            a.Name = it["name"]?.InnerText;
            a.AssetName = it["assetName"]?.InnerText;
            read[a] = it;
            list.Add(a);
        }
        AllArchetypes = list.ToArray();
        Loaded = true;
    }

    MloArchetype ReadMlo(XmlNode it)
    {
        var m = new MloArchetype();
        MCEntityDef Def(XmlNode e) { var d = MetaText.Entity(e); return new MCEntityDef(ref d, m) { Extensions = [.. MetaText.Items(e["extensions"])] }; }
        m.entities = MetaText.Items(it["entities"]).Select(Def).ToArray();
        m.rooms = MetaText.Items(it["rooms"]).Select(r => new MCMloRoomDef
        {
            RoomName = r["name"]?.InnerText,
            BBMin = MetaText.V3(r["bbMin"]), BBMax = MetaText.V3(r["bbMax"]),
            Data = new CMloRoomDef { flags = (uint)MetaText.L(r["flags"]), timecycleName = MetaText.H(r["timecycleName"]) },
            AttachedObjects = MetaText.Numbers(r["attachedObjects"]).Select(s => uint.Parse(s, ci)).ToArray(),
        }).ToArray();
        m.portals = MetaText.Items(it["portals"]).Select(p => new MCMloPortalDef
        {
            Data = new CMloPortalDef { roomFrom = (uint)MetaText.L(p["roomFrom"]), roomTo = (uint)MetaText.L(p["roomTo"]), flags = (uint)MetaText.L(p["flags"]) },
            Corners = MetaText.Items(p["corners"]).Select(c =>
            {
                var v = MetaText.Numbers(c).Select(s => float.Parse(s, ci)).Concat(new float[4]).ToArray();
                return new Vector4(v[0], v[1], v[2], v[3]);
            }).ToArray(),
            AttachedObjects = MetaText.Numbers(p["attachedObjects"]).Select(s => uint.Parse(s, ci)).ToArray(),
        }).ToArray();
        m.entitySets = MetaText.Items(it["entitySets"]).Select(s => new MCMloEntitySet
        {
            Name = s["name"]?.InnerText,
            Data = new CMloEntitySet { name = MetaText.H(s["name"]) },
            Locations = MetaText.Numbers(s["locations"]).Select(x => uint.Parse(x, ci)).ToArray(),
            Entities = MetaText.Items(s["entities"]).Select(Def).ToArray(),
        }).ToArray();
        foreach (var (o, n) in m.rooms.Cast<object>().Concat(m.portals).Zip(MetaText.Items(it["rooms"]).Concat(MetaText.Items(it["portals"])))) read[o] = n;
        return m;
    }

    /// <summary>Builds the .ytyp resource from the types' CMapTypes XML text.</summary>
    public override byte[] Save()
    {
        var doc = new XmlDocument();
        doc.LoadXml(Encoding.UTF8.GetString(Write()));
        if (read.Count == 0) return XmlMeta.GetData(doc, MetaFormat.RSC, null)!;
        void Keep(XmlNode? list, IEnumerable<object>? of) { foreach (var (n, o) in MetaText.Items(list).Zip(of ?? [])) MetaText.Keep(n, read.GetValueOrDefault(o)); }
        MetaText.Keep(doc.DocumentElement!, read.GetValueOrDefault(this));
        foreach (var (n, a) in MetaText.Items(doc.DocumentElement!["archetypes"]).Zip(AllArchetypes ?? []))
        {
            MetaText.Keep(n, read.GetValueOrDefault(a));
            if (a is MloArchetype m) { Keep(n["rooms"], m.rooms); Keep(n["portals"], m.portals); }
        }
        return YtypXml.Convert(Native.Source(doc, ".ytyp", null), Native.Schema(own));
    }

    byte[] Write() => MetaText.Write(w =>
    {
        string U(uint[]? v) => string.Join(" ", (v ?? []).Select(i => i.ToString(ci)));
        w.WriteStartElement("CMapTypes");
        w.WriteStartElement("archetypes");
        foreach (var a in AllArchetypes ?? [])
        {
            var d = a._BaseArchetypeDef;
            w.WriteStartElement("Item");
            w.WriteAttributeString("type", a is MloArchetype ? "CMloArchetypeDef" : a is TimeArchetype ? "CTimeArchetypeDef" : "CBaseArchetypeDef");
            MetaText.Val(w, "lodDist", MetaText.S(d.lodDist)); MetaText.Val(w, "flags", d.flags.ToString(ci));
            MetaText.Vec(w, "bbMin", d.bbMin); MetaText.Vec(w, "bbMax", d.bbMax);
            w.WriteElementString("name", MetaText.N(d.name));
            w.WriteElementString("textureDictionary", MetaText.N(d.textureDictionary));
            w.WriteElementString("clipDictionary", MetaText.N(d.clipDictionary));
            w.WriteElementString("drawableDictionary", MetaText.N(d.drawableDictionary));
            w.WriteElementString("physicsDictionary", MetaText.N(d.physicsDictionary));
            w.WriteElementString("assetType", d.assetType.ToString());
            w.WriteElementString("assetName", MetaText.N(d.assetName));
            if (a is TimeArchetype t) MetaText.Val(w, "timeFlags", t.TimeFlags.ToString(ci));
            if (a is MloArchetype m)
            {
                w.WriteStartElement("entities");
                foreach (var e in m.entities ?? []) MetaText.Entity(w, e._Data, "CEntityDef", e.Extensions);
                w.WriteEndElement();
                w.WriteStartElement("rooms");
                foreach (var r in m.rooms ?? [])
                {
                    w.WriteStartElement("Item");
                    w.WriteElementString("name", r.RoomName ?? "");
                    MetaText.Vec(w, "bbMin", r.BBMin); MetaText.Vec(w, "bbMax", r.BBMax);
                    w.WriteElementString("timecycleName", MetaText.N(r.Data.timecycleName));
                    MetaText.Val(w, "flags", r.Data.flags.ToString(ci));
                    w.WriteElementString("attachedObjects", U(r.AttachedObjects));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("portals");
                foreach (var p in m.portals ?? [])
                {
                    w.WriteStartElement("Item");
                    MetaText.Val(w, "roomFrom", p.Data.roomFrom.ToString(ci)); MetaText.Val(w, "roomTo", p.Data.roomTo.ToString(ci));
                    MetaText.Val(w, "flags", p.Data.flags.ToString(ci));
                    w.WriteStartElement("corners");
                    foreach (var c in p.Corners ?? [])
                        w.WriteElementString("Item", string.Join(", ", new[] { c.X, c.Y, c.Z, c.W }.Select(MetaText.S)));
                    w.WriteEndElement();
                    w.WriteElementString("attachedObjects", U(p.AttachedObjects));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("entitySets");
                foreach (var s in m.entitySets ?? [])
                {
                    w.WriteStartElement("Item");
                    w.WriteElementString("name", s.Name ?? MetaText.N(s.Data.name));
                    w.WriteElementString("locations", U(s.Locations));
                    w.WriteStartElement("entities");
                    foreach (var e in s.Entities ?? []) MetaText.Entity(w, e._Data, "CEntityDef", e.Extensions);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteElementString("name", MetaText.N(NameHash));
        w.WriteEndElement();
    });
}
