// Stand-in helpers for the metadata XML text of maps and types: reading values, vectors and name
// hashes the way the game's XML writes them.
using System.Globalization;
using System.Text;
using System.Xml;
using NodeRunner.Data.FileSystem;
using SharpDX;

namespace CodeWalker.GameFiles;

static class MetaText
{
    static readonly CultureInfo ci = CultureInfo.InvariantCulture;

    /// <summary>The root element of metadata kept as XML text, or of a resource as NodeRunner.Data.Native exports it.</summary>
    public static XmlElement Root(byte[] data, string kind, Func<string, byte[], ResourceHeader, XmlConversion> export)
    {
        int i = 0;
        while (i < data.Length && (data[i] <= 32 || data[i] >= 0xEF)) i++;
        if (i >= data.Length || data[i] != (byte)'<') return Native.Read(data, kind, export);
        var doc = new XmlDocument();
        doc.LoadXml(Encoding.UTF8.GetString(data, i, data.Length - i));
        return doc.DocumentElement ?? throw new InvalidDataException("empty " + kind + " XML");
    }

    public static float F(XmlNode? n, string attr = "value") => float.TryParse(n?.Attributes?[attr]?.Value, NumberStyles.Float, ci, out var f) ? f : 0f;
    public static long L(XmlNode? n) => long.TryParse(n?.Attributes?["value"]?.Value, NumberStyles.Integer, ci, out var v) ? v : 0;
    public static Vector3 V3(XmlNode? n) => new(F(n, "x"), F(n, "y"), F(n, "z"));
    public static Vector4 V4(XmlNode? n) => new(F(n, "x"), F(n, "y"), F(n, "z"), F(n, "w"));
    public static IEnumerable<XmlNode> Items(XmlNode? list) => list?.SelectNodes("Item")?.Cast<XmlNode>() ?? Enumerable.Empty<XmlNode>();

    /// <summary>A name field: "hash_XXXXXXXX" is a raw hash, any other text is hashed (and remembered).</summary>
    public static MetaHash H(XmlNode? n)
    {
        var s = n?.InnerText?.Trim() ?? "";
        if (s.Length == 0) return 0;
        if (s.StartsWith("hash_", StringComparison.OrdinalIgnoreCase) && uint.TryParse(s[5..], NumberStyles.HexNumber, ci, out var h)) return h;
        return JenkIndex.Ensure(s.ToLowerInvariant());
    }

    /// <summary>Whitespace- or comma-separated numbers of a list element.</summary>
    public static string[] Numbers(XmlNode? n) => (n?.InnerText ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);

    public static CEntityDef Entity(XmlNode it)
    {
        Enum.TryParse(it["lodLevel"]?.InnerText, out rage__eLodType lod);
        Enum.TryParse(it["priorityLevel"]?.InnerText, out rage__ePriorityLevel pri);
        return new CEntityDef
        {
            archetypeName = H(it["archetypeName"]), flags = (uint)L(it["flags"]), guid = (uint)L(it["guid"]),
            position = V3(it["position"]), rotation = V4(it["rotation"]),
            scaleXY = F(it["scaleXY"]), scaleZ = F(it["scaleZ"]), parentIndex = (int)L(it["parentIndex"]),
            lodDist = F(it["lodDist"]), childLodDist = F(it["childLodDist"]), lodLevel = lod,
            numChildren = (uint)L(it["numChildren"]), priorityLevel = pri,
            ambientOcclusionMultiplier = (byte)L(it["ambientOcclusionMultiplier"]),
            artificialAmbientOcclusion = (byte)L(it["artificialAmbientOcclusion"]), tintValue = (uint)L(it["tintValue"]),
        };
    }

    // ---- writing ----

    public static string N(MetaHash h) => h.Hash == 0 ? "" : h.ToString();
    public static string S(float f) => f.ToString("R", ci);
    public static void Val(XmlWriter w, string tag, string v) { w.WriteStartElement(tag); w.WriteAttributeString("value", v); w.WriteEndElement(); }
    public static void Vec(XmlWriter w, string tag, Vector3 v) { w.WriteStartElement(tag); w.WriteAttributeString("x", S(v.X)); w.WriteAttributeString("y", S(v.Y)); w.WriteAttributeString("z", S(v.Z)); w.WriteEndElement(); }
    public static void Vec(XmlWriter w, string tag, Vector4 v) { w.WriteStartElement(tag); w.WriteAttributeString("x", S(v.X)); w.WriteAttributeString("y", S(v.Y)); w.WriteAttributeString("z", S(v.Z)); w.WriteAttributeString("w", S(v.W)); w.WriteEndElement(); }

    public static void Entity(XmlWriter w, CEntityDef d, string type, object[]? extensions = null)
    {
        w.WriteStartElement("Item"); w.WriteAttributeString("type", type);
        w.WriteElementString("archetypeName", N(d.archetypeName));
        Val(w, "flags", d.flags.ToString(ci)); Val(w, "guid", d.guid.ToString(ci));
        Vec(w, "position", d.position); Vec(w, "rotation", d.rotation);
        Val(w, "scaleXY", S(d.scaleXY)); Val(w, "scaleZ", S(d.scaleZ)); Val(w, "parentIndex", d.parentIndex.ToString(ci));
        Val(w, "lodDist", S(d.lodDist)); Val(w, "childLodDist", S(d.childLodDist));
        w.WriteElementString("lodLevel", d.lodLevel.ToString());
        Val(w, "numChildren", d.numChildren.ToString(ci));
        w.WriteElementString("priorityLevel", d.priorityLevel.ToString());
        Val(w, "ambientOcclusionMultiplier", d.ambientOcclusionMultiplier.ToString(ci));
        Val(w, "artificialAmbientOcclusion", d.artificialAmbientOcclusion.ToString(ci));
        Val(w, "tintValue", d.tintValue.ToString(ci));
        if (extensions?.Length > 0) { w.WriteStartElement("extensions"); foreach (XmlNode x in extensions) x.WriteTo(w); w.WriteEndElement(); }
        w.WriteEndElement();
    }

    /// <summary>Gives a written element the children its source held that it lacks: the parts the stand-in does not model.</summary>
    public static void Keep(XmlNode written, XmlNode? source)
    {
        foreach (var c in source?.ChildNodes.Cast<XmlNode>() ?? [])
            if (c is XmlElement && written[c.Name] == null) written.AppendChild(written.OwnerDocument!.ImportNode(c, true));
    }

    public static byte[] Write(Action<XmlWriter> body)
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) body(w);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
