// Stand-in for CodeWalker's .ymap file (CodeWalker.GameFiles). Load reads the game's binary
// resource through NodeRunner.Data.Native, or a map kept as the game's CMapData XML text; Save
// writes that XML text, with the parts of a read map it does not model kept from the XML it was read
// from, and builds the resource from it (a read resource's own structure descriptions first).
using System.Globalization;
using System.Text;
using System.Xml;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;
using SharpDX;

namespace CodeWalker.GameFiles;

public class YmapFile : GameFile
{
    public CMapData _CMapData;
    public YmapEntityDef[]? AllEntities, RootEntities;
    public YmapCarGen[]? CarGenerators;
    public YmapBoxOccluder[]? BoxOccluders;
    public BoxOccluder[]? CBoxOccluders;
    public YmapOccludeModel[]? OccludeModels;
    public OccludeModel[]? COccludeModels;
    public YmapDistantLODLights? DistantLODLights;
    public YmapLODLights? LODLights;

    public void AddEntity(YmapEntityDef e)
    {
        e.Ymap = this;
        e.Index = AllEntities?.Length ?? 0;
        AllEntities = (AllEntities ?? []).Append(e).ToArray();
        if (e.MloParent == null) RootEntities = (RootEntities ?? []).Append(e).ToArray();
    }

    public bool RemoveEntity(YmapEntityDef e)
    {
        if (AllEntities == null || !AllEntities.Contains(e)) return false;
        AllEntities = AllEntities.Where(x => x != e).ToArray();
        RootEntities = RootEntities?.Where(x => x != e).ToArray();
        for (int i = 0; i < AllEntities.Length; i++) AllEntities[i].Index = i;
        return true;
    }

    public void AddCarGen(YmapCarGen g) { g.Ymap = this; CarGenerators = (CarGenerators ?? []).Append(g).ToArray(); }
    public bool RemoveCarGen(YmapCarGen g) { if (CarGenerators?.Contains(g) != true) return false; CarGenerators = CarGenerators.Where(x => x != g).ToArray(); return true; }

    public void AddBoxOccluder(YmapBoxOccluder b) { b.Ymap = this; BoxOccluders = (BoxOccluders ?? []).Append(b).ToArray(); }
    public bool RemoveBoxOccluder(YmapBoxOccluder b) { if (BoxOccluders?.Contains(b) != true) return false; BoxOccluders = BoxOccluders.Where(x => x != b).ToArray(); return true; }

    public void AddOccludeModel(YmapOccludeModel m) { m.Ymap = this; OccludeModels = (OccludeModels ?? []).Append(m).ToArray(); }
    public bool RemoveOccludeModel(YmapOccludeModel m) { if (OccludeModels?.Contains(m) != true) return false; OccludeModels = OccludeModels.Where(x => x != m).ToArray(); return true; }

    /// <summary>The XML the map was read from, each entity's item in it, and a resource's own structure descriptions: Save keeps what the stand-in does not model.</summary>
    XmlElement? read;
    Dictionary<YmapEntityDef, XmlNode> readItems = [];
    MetaDocument? own;

    /// <summary>Reads a map: a resource through NodeRunner.Data.Native, or one kept as CMapData XML text.</summary>
    public override void Load(byte[] data)
    {
        FromXml(read = MetaText.Root(data, ".ymap", (n, c, h) =>
        {
            own = MetaDocument.Read(c, NodeRunner.Data.Native.Archives.ResourcePages.Size(h.SystemFlags), true);
            return YmapXml.Export(n, c, h, Native.Name!);
        }));
        readItems = AllEntities!.Zip(MetaText.Items(read["entities"])).ToDictionary(p => p.First, p => p.Second);
        Loaded = true;
    }

    static readonly CultureInfo ci = CultureInfo.InvariantCulture;
    static float F(XmlNode? n, string attr = "value") => MetaText.F(n, attr);
    static long L(XmlNode? n) => MetaText.L(n);
    static Vector3 V3(XmlNode? n) => MetaText.V3(n);
    static Vector4 V4(XmlNode? n) => MetaText.V4(n);
    static MetaHash H(XmlNode? n) => MetaText.H(n);

    void FromXml(XmlElement root)
    {
        if (root.Name != "CMapData") throw new InvalidDataException("Not map XML: " + root.Name);
        var m = new CMapData
        {
            name = H(root["name"]), parent = H(root["parent"]),
            flags = (uint)L(root["flags"]), contentFlags = (uint)L(root["contentFlags"]),
            streamingExtentsMin = V3(root["streamingExtentsMin"]), streamingExtentsMax = V3(root["streamingExtentsMax"]),
            entitiesExtentsMin = V3(root["entitiesExtentsMin"]), entitiesExtentsMax = V3(root["entitiesExtentsMax"]),
        };
        _CMapData = m;
        var ents = new List<YmapEntityDef>();
        foreach (XmlNode it in MetaText.Items(root["entities"]))
        {
            var d = MetaText.Entity(it);
            var e = new YmapEntityDef(this, ents.Count, ref d) { IsMlo = it.Attributes?["type"]?.Value == "CMloInstanceDef" };
            if (e.IsMlo) e.Orientation = new Quaternion(d.rotation.X, d.rotation.Y, d.rotation.Z, d.rotation.W);
            ents.Add(e);
        }
        AllEntities = ents.ToArray();
        RootEntities = AllEntities;

        var gens = new List<YmapCarGen>();
        foreach (XmlNode it in MetaText.Items(root["carGenerators"]))
            gens.Add(new YmapCarGen(this, new CCarGen
            {
                position = V3(it["position"]), orientX = F(it["orientX"]), orientY = F(it["orientY"]),
                perpendicularLength = F(it["perpendicularLength"]), carModel = H(it["carModel"]), flags = (uint)L(it["flags"]),
                bodyColorRemap1 = (int)L(it["bodyColorRemap1"]), bodyColorRemap2 = (int)L(it["bodyColorRemap2"]),
                bodyColorRemap3 = (int)L(it["bodyColorRemap3"]), bodyColorRemap4 = (int)L(it["bodyColorRemap4"]),
                popGroup = H(it["popGroup"]), livery = (sbyte)L(it["livery"]),
            }));
        CarGenerators = gens.Count > 0 ? gens.ToArray() : null;

        var boxes = new List<YmapBoxOccluder>();
        foreach (XmlNode it in MetaText.Items(root["boxOccluders"]))
            boxes.Add(new YmapBoxOccluder(this, new BoxOccluder
            {
                iCenterX = (short)L(it["iCenterX"]), iCenterY = (short)L(it["iCenterY"]), iCenterZ = (short)L(it["iCenterZ"]),
                iCosZ = (short)L(it["iCosZ"]), iLength = (short)L(it["iLength"]), iWidth = (short)L(it["iWidth"]),
                iHeight = (short)L(it["iHeight"]), iSinZ = (short)L(it["iSinZ"]),
            }));
        BoxOccluders = boxes.Count > 0 ? boxes.ToArray() : null;
        CBoxOccluders = BoxOccluders?.Select(b => b._Box).ToArray();

        var models = new List<YmapOccludeModel>();
        foreach (XmlNode it in MetaText.Items(root["occludeModels"]))
        {
            var om = new YmapOccludeModel(this, new OccludeModel { flags = (uint)L(it["flags"]) });
            if (it["numVertsInBytes"] != null)
            {
                // The resource's form: the vertices' floats, then one byte per triangle corner, in hex.
                var b = MetaText.Numbers(it["verts"]).Select(s => byte.Parse(s, NumberStyles.HexNumber, ci)).ToArray();
                int n = Math.Min((int)L(it["numVertsInBytes"]), b.Length) / 12;
                om.Vertices = Enumerable.Range(0, n).Select(k => new Vector3(BitConverter.ToSingle(b, k * 12), BitConverter.ToSingle(b, k * 12 + 4), BitConverter.ToSingle(b, k * 12 + 8))).ToArray();
                om.Indices = b.Skip(n * 12).Take(((int)L(it["numTris"]) & 0x7FFF) * 3).ToArray();
                models.Add(om);
                continue;
            }
            var v = (it["verts"]?.InnerText ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => float.Parse(s, ci)).ToArray();
            om.Vertices = Enumerable.Range(0, v.Length / 3).Select(k => new Vector3(v[k * 3], v[k * 3 + 1], v[k * 3 + 2])).ToArray();
            om.Indices = (it["indices"]?.InnerText ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(s => byte.Parse(s, ci)).ToArray();
            models.Add(om);
        }
        OccludeModels = models.Count > 0 ? models.ToArray() : null;
        COccludeModels = OccludeModels?.Select(o => o._OccludeModel).ToArray();

        // The light sections: parallel arrays, the vectors as VECTOR3 items, the rest as lists of numbers.
        MetaVECTOR3[] Vecs(XmlNode? n) => MetaText.Items(n).Select(it => new MetaVECTOR3 { x = F(it["x"]), y = F(it["y"]), z = F(it["z"]) }).ToArray();
        T[] Nums<T>(XmlNode? n) where T : IParsable<T> => MetaText.Numbers(n).Select(s => T.Parse(s, ci)).ToArray();
        var dl = root["DistantLODLightsSOA"];
        if (MetaText.Items(dl?["position"]).Any())
            DistantLODLights = new YmapDistantLODLights { positions = Vecs(dl!["position"]), colours = Nums<uint>(dl["RGBI"]) };
        var ll = root["LODLightsSOA"];
        if (MetaText.Items(ll?["direction"]).Any())
            LODLights = new YmapLODLights
            {
                direction = Vecs(ll!["direction"]), falloff = Nums<float>(ll["falloff"]), falloffExponent = Nums<float>(ll["falloffExponent"]),
                timeAndStateFlags = Nums<uint>(ll["timeAndStateFlags"]), hash = Nums<uint>(ll["hash"]),
                coneInnerAngle = Nums<byte>(ll["coneInnerAngle"]), coneOuterAngleOrCapExt = Nums<byte>(ll["coneOuterAngleOrCapExt"]),
                coronaIntensity = Nums<byte>(ll["coronaIntensity"]),
            };
    }

    /// <summary>Writes the map as CMapData XML text and builds the .ymap resource from it.</summary>
    public override byte[] Save()
    {
        // Only the header, entities, box occluders, occlude models and car generators are written
        // from the fields. DistantLODLights and LODLights are not, so changes to them never reach
        // the saved map. CodeWalker's Save builds both light sections.
        var sb = new StringBuilder();
        var st = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true };
        using (var w = XmlWriter.Create(sb, st))
        {
            string N(MetaHash h) => h.Hash == 0 ? "" : h.ToString();
            void Val(string tag, string v) { w.WriteStartElement(tag); w.WriteAttributeString("value", v); w.WriteEndElement(); }
            void Vec(string tag, params (string, float)[] c) { w.WriteStartElement(tag); foreach (var (k, v) in c) w.WriteAttributeString(k, v.ToString("R", ci)); w.WriteEndElement(); }
            void V3w(string tag, Vector3 v) => Vec(tag, ("x", v.X), ("y", v.Y), ("z", v.Z));
            string S(float f) => f.ToString("R", ci);

            var m = _CMapData;
            w.WriteStartElement("CMapData");
            w.WriteElementString("name", N(m.name));
            w.WriteElementString("parent", N(m.parent));
            Val("flags", m.flags.ToString(ci)); Val("contentFlags", m.contentFlags.ToString(ci));
            V3w("streamingExtentsMin", m.streamingExtentsMin); V3w("streamingExtentsMax", m.streamingExtentsMax);
            V3w("entitiesExtentsMin", m.entitiesExtentsMin); V3w("entitiesExtentsMax", m.entitiesExtentsMax);

            w.WriteStartElement("entities");
            foreach (var e in AllEntities ?? [])
            {
                MetaText.Entity(w, e._CEntityDef, e.IsMlo ? "CMloInstanceDef" : "CEntityDef");
            }
            w.WriteEndElement();

            w.WriteStartElement("boxOccluders");
            foreach (var b in BoxOccluders ?? [])
            {
                var o = b._Box;
                w.WriteStartElement("Item");
                Val("iCenterX", o.iCenterX.ToString(ci)); Val("iCenterY", o.iCenterY.ToString(ci)); Val("iCenterZ", o.iCenterZ.ToString(ci));
                Val("iCosZ", o.iCosZ.ToString(ci)); Val("iLength", o.iLength.ToString(ci)); Val("iWidth", o.iWidth.ToString(ci));
                Val("iHeight", o.iHeight.ToString(ci)); Val("iSinZ", o.iSinZ.ToString(ci));
                w.WriteEndElement();
            }
            w.WriteEndElement();

            w.WriteStartElement("occludeModels");
            foreach (var om in OccludeModels ?? [])
            {
                var vs = om.Vertices ?? [];
                byte[] data = [.. vs.SelectMany(v => new[] { v.X, v.Y, v.Z }).SelectMany(BitConverter.GetBytes), .. om.Indices ?? []];
                w.WriteStartElement("Item");
                V3w("bmin", vs.Length == 0 ? Vector3.Zero : vs.Aggregate(Vector3.Min));
                V3w("bmax", vs.Length == 0 ? Vector3.Zero : vs.Aggregate(Vector3.Max));
                Val("dataSize", data.Length.ToString(ci));
                w.WriteElementString("verts", string.Join(" ", data.Select(b => b.ToString("X2", ci))));
                Val("numVertsInBytes", (vs.Length * 12).ToString(ci));
                Val("numTris", ((om.Indices?.Length ?? 0) / 3).ToString(ci));
                Val("flags", om._OccludeModel.flags.ToString(ci));
                w.WriteEndElement();
            }
            w.WriteEndElement();

            w.WriteStartElement("carGenerators");
            foreach (var g in CarGenerators ?? [])
            {
                var c = g._CCarGen;
                w.WriteStartElement("Item");
                V3w("position", c.position);
                Val("orientX", S(c.orientX)); Val("orientY", S(c.orientY)); Val("perpendicularLength", S(c.perpendicularLength));
                w.WriteElementString("carModel", N(c.carModel));
                Val("flags", c.flags.ToString(ci));
                Val("bodyColorRemap1", c.bodyColorRemap1.ToString(ci)); Val("bodyColorRemap2", c.bodyColorRemap2.ToString(ci));
                Val("bodyColorRemap3", c.bodyColorRemap3.ToString(ci)); Val("bodyColorRemap4", c.bodyColorRemap4.ToString(ci));
                w.WriteElementString("popGroup", N(c.popGroup));
                Val("livery", c.livery.ToString(ci));
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }
        var doc = new XmlDocument();
        doc.LoadXml(sb.ToString());
        if (read == null) return XmlMeta.GetData(doc, MetaFormat.RSC, null)!;
        MetaText.Keep(doc.DocumentElement!, read);
        foreach (var (it, e) in MetaText.Items(doc.DocumentElement!["entities"]).Zip(AllEntities ?? []))
            MetaText.Keep(it, readItems.GetValueOrDefault(e));
        return YmapXml.Convert(Native.Source(doc, ".ymap", null), Native.Schema(own));
    }
}
