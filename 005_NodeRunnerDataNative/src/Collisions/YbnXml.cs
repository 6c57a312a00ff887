/*
 * Converts collision bounds between an XML descriptor and the binary .ybn resource, in both
 * directions. Convert parses the text and recurses through ReadBound and ReadGeometry to build an
 * XmlBound tree, which YbnBuilder.Build serialises. Export goes the other way: WriteBound reads
 * the fixed header of the bound at a byte offset, then WriteGeometry or WriteChildren follows
 * pointers into tables and recurses into composite children. Both directions share the flag-name
 * tables and the same bit packing for material words, room and density fields and colours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Collisions;

/// <summary>Conversion entre descripteur XML et <c>.ybn</c>. Les flags de collision sont acceptés sous
/// leur nom (<c>MAP_WEAPON, MAP_DYNAMIC, ...</c>) ou leur valeur numérique.</summary>
public static class YbnXml
{
    /// <summary>
    /// The position of a name is its bit number, so MAP_WEAPON is bit 1 (value 2). The 32 names
    /// cover every bit of a uint, so Flags and FlagNames resolve any composite bit by name.
    /// </summary>
    static readonly string[] CompositeFlagNames = ["UNKNOWN", "MAP_WEAPON", "MAP_DYNAMIC", "MAP_ANIMAL", "MAP_COVER",
        "MAP_VEHICLE", "VEHICLE_NOT_BVH", "VEHICLE_BVH", "VEHICLE_BOX", "PED", "RAGDOLL", "ANIMAL", "ANIMAL_RAGDOLL",
        "OBJECT", "OBJECT_ENV_CLOTH", "PLANT", "PROJECTILE", "EXPLOSION", "PICKUP", "FOLIAGE", "FORKLIFT_FORKS",
        "TEST_WEAPON", "TEST_CAMERA", "TEST_AI", "TEST_SCRIPT", "TEST_VEHICLE_WHEEL", "GLASS", "MAP_RIVER", "SMOKE",
        "UNSMASHED", "MAP_STAIRS", "MAP_DEEP_SURFACE"];

    /// <summary>
    /// The 16 names cover bits 0 to 15. A material stores the low 8 of these bits in its first word
    /// and the next 8 in its second word, so any bit at or above 16 is dropped when packed.
    /// </summary>
    static readonly string[] MaterialFlagNames = ["FLAG_STAIRS", "FLAG_NOT_CLIMBABLE", "FLAG_SEE_THROUGH",
        "FLAG_SHOOT_THROUGH", "FLAG_NOT_COVER", "FLAG_WALKABLE_PATH", "FLAG_NO_CAM_COLLISION",
        "FLAG_SHOOT_THROUGH_FX", "FLAG_NO_DECAL", "FLAG_NO_NAVMESH", "FLAG_NO_RAGDOLL", "FLAG_VEHICLE_WHEEL",
        "FLAG_NO_PTFX", "FLAG_TOO_STEEP_FOR_PLAYER", "FLAG_NO_NETWORK_SPAWN",
        "FLAG_NO_CAM_COLLISION_ALLOW_CLIPPING"];

    /// <summary>
    /// Byte sizes of the plain bound header, the composite block and the geometry block.
    /// BoundsLength and CompositeLength are also reused as field offsets (112 and 176) when reading
    /// composites and geometry.
    /// </summary>
    const int BoundsLength = 112, CompositeLength = 176, GeometryLength = 304;

    public static byte[] Convert(string xml)
    {
        XDocument document;
        // Malformed XML is rethrown as InvalidDataException, so callers only need to handle one
        // exception type for bad input.
        try { document = XDocument.Parse(xml); }
        catch (System.Xml.XmlException error) { throw new InvalidDataException("XML invalide : " + error.Message); }

        var root = document.Root ?? throw new InvalidDataException("XML vide.");
        // The descriptor may have Bounds as its root or as a direct child of the root, which
        // covers the BoundsFile wrapper that Export writes.
        var element = root.Name.LocalName == "Bounds" ? root
            : root.Element("Bounds") ?? throw new InvalidDataException("Balise <Bounds> introuvable : ce n'est pas un fichier de collision.");
        // A root of type None has nothing to build, so it is rejected here rather than passed on
        // as null.
        return YbnBuilder.Build(ReadBound(element, false) ?? throw new InvalidDataException("La collision est vide (type None)."));
    }

    /// <summary>
    /// Returns null only for type None. isChild is true only for items under a composite, which are
    /// the only bounds that read a transform and composite flags.
    /// </summary>
    internal static XmlBound? ReadBound(XElement e, bool isChild)
    {
        // A missing type attribute becomes an empty name, which falls to the default arm and
        // throws, so every bound must declare its type.
        var name = (string?)e.Attribute("type") ?? "";
        var type = name switch
        {
            "None" => -1, "Sphere" => 0, "Capsule" => 1, "Box" => 3, "Geometry" => 4, "GeometryBVH" => 8, "Composite" => 10,
            "Disc" => 12, "Cylinder" => 13, "Cloth" => 15,
            _ => throw new InvalidDataException($"Type de collision inconnu : « {name} »."),
        };
        if (type == -1) return null;

        // Each missing element falls back to zero, except Margin (0.005) and UnkType (1). Integer
        // values are cast to byte after parsing.
        var b = new XmlBound
        {
            Type = (byte)type,
            BoxMin = Vec(e, "BoxMin"), BoxMax = Vec(e, "BoxMax"), BoxCenter = Vec(e, "BoxCenter"),
            SphereCenter = Vec(e, "SphereCenter"), SphereRadius = Float(e, "SphereRadius"), Margin = Float(e, "Margin", 0.005f),
            Volume = Float(e, "Volume"), Inertia = Vec(e, "Inertia"),
            MaterialIndex = (byte)Int(e, "MaterialIndex"), MaterialColourIndex = (byte)Int(e, "MaterialColourIndex"),
            ProceduralId = (byte)Int(e, "ProceduralID"), RoomId = (byte)Int(e, "RoomID"), PedDensity = (byte)Int(e, "PedDensity"),
            UnkFlags = (byte)Int(e, "UnkFlags"), PolyFlags = (byte)Int(e, "PolyFlags"), UnkType = (uint)Int(e, "UnkType", 1),
        };

        if (isChild)
        {
            // The 16 numbers fill M11 to M44 row by row, matching the four rows WriteBound prints.
            // Without this element the transform is left as XmlBound sets it.
            if (e.Element("CompositeTransform") is { } transform)
            {
                var values = Floats(transform.Value);
                if (values.Count != 16) throw new InvalidDataException($"CompositeTransform doit contenir 16 nombres ({values.Count} trouvés).");
                b.Transform = new Matrix4x4(values[0], values[1], values[2], values[3], values[4], values[5], values[6],
                    values[7], values[8], values[9], values[10], values[11], values[12], values[13], values[14], values[15]);
            }
            // A missing flags element passes null, which Flags turns into 0.
            b.Flags1 = Flags(e.Element("CompositeFlags1")?.Value, CompositeFlagNames, "CompositeFlags1");
            b.Flags2 = Flags(e.Element("CompositeFlags2")?.Value, CompositeFlagNames, "CompositeFlags2");
        }

        // Only Geometry and GeometryBVH read vertices and polygons. A Children element on any type
        // other than Composite is ignored.
        if (type is 4 or 8) ReadGeometry(e, b);
        // A child of type None adds a null entry, so the number and order of children stay as
        // written in the XML.
        if (type == 10)
            foreach (var child in e.Element("Children")?.Elements("Item") ?? [])
                b.Children.Add(ReadBound(child, true));
        return b;
    }

    static void ReadGeometry(XElement e, XmlBound b)
    {
        b.GeometryCenter = Vec(e, "GeometryCenter");
        // These defaults apply only when the element or its value attribute is missing.
        b.UnkFloat1 = Float(e, "UnkFloat1", 7.6296274E-08f);
        b.UnkFloat2 = Float(e, "UnkFloat2", 0.0025f);

        foreach (var m in e.Element("Materials")?.Elements("Item") ?? [])
        {
            var flags = Flags(m.Element("Flags")?.Value, MaterialFlagNames, "Flags");
            // Packs one material into two words. Example: Type 3, RoomID 2, PedDensity 1 and
            // FLAG_SEE_THROUGH (bit 2 = 4) give a first word of 3 | 0x20000 | 0x200000 |
            // 0x04000000 = 0x04220003. FLAG_NO_RAGDOLL (bit 10) gives 4 in the low byte of the
            // second word. Each field is masked to its width before shifting, so out-of-range
            // values cannot spill into neighbouring fields.
            b.Materials.Add((
                (uint)(Int(m, "Type") & 0xFF) | (uint)(Int(m, "ProceduralID") & 0xFF) << 8 | (uint)(Int(m, "RoomID") & 0x1F) << 16
                    | (uint)(Int(m, "PedDensity") & 0x7) << 21 | (flags & 0xFF) << 24,
                (flags >> 8 & 0xFF) | (uint)(Int(m, "MaterialColourIndex") & 0xFF) << 8 | (uint)(Int(m, "Unk") & 0xFFFF) << 16));
        }

        // Both are null when the element is missing, blank or has no usable row.
        b.MaterialColours = Colours(e.Element("MaterialColours"));
        b.VertexColours = Colours(e.Element("VertexColours"));

        if (e.Element("Vertices") is { } vertices)
        {
            var values = Floats(vertices.Value);
            // Coordinates are one flat list, three numbers per vertex. Ten numbers would leave a
            // partial vertex, so the whole list is rejected.
            if (values.Count % 3 != 0) throw new InvalidDataException("Liste de sommets incomplète (3 nombres par sommet).");
            for (var i = 0; i < values.Count; i += 3) b.Vertices.Add(new Vector3(values[i], values[i + 1], values[i + 2]));
        }

        // Polygons are identified by element name. Any other name hits the continue in the default
        // case and is skipped without being added, so polygon indices only count recognised
        // shapes.
        foreach (var polygon in e.Element("Polygons")?.Elements() ?? [])
        {
            var polygonData = new XmlPolygon { Material = Attr(polygon, "m") };
            switch (polygon.Name.LocalName)
            {
                case "Triangle":
                    polygonData.Kind = 0;
                    polygonData.V1 = Attr(polygon, "v1");
                    polygonData.V2 = Attr(polygon, "v2");
                    polygonData.V3 = Attr(polygon, "v3");
                    // Packs the three per-vertex flags into bits 0, 1 and 2. Any non-zero value
                    // counts as set, so f1="1" f3="5" gives 1 | 4 = 5.
                    polygonData.VertexFlags = (Attr(polygon, "f1") != 0 ? 1 : 0) | (Attr(polygon, "f2") != 0 ? 2 : 0)
                        | (Attr(polygon, "f3") != 0 ? 4 : 0);
                    break;
                case "Sphere":
                    polygonData.Kind = 1;
                    polygonData.V1 = Attr(polygon, "v");
                    polygonData.Radius = AttrFloat(polygon, "radius");
                    break;
                case "Capsule" or "Cylinder":
                    // Capsule and Cylinder share the same layout and differ only in kind (2 or 4).
                    polygonData.Kind = (byte)(polygon.Name.LocalName == "Capsule" ? 2 : 4);
                    polygonData.V1 = Attr(polygon, "v1");
                    // When v2 is missing it defaults to 1, and Box defaults v2 to v4 to 1, 2 and
                    // 3, so shapes written with only v1 still get distinct indices.
                    polygonData.V2 = Attr(polygon, "v2", 1);
                    polygonData.Radius = AttrFloat(polygon, "radius");
                    break;
                case "Box":
                    polygonData.Kind = 3;
                    polygonData.V1 = Attr(polygon, "v1");
                    polygonData.V2 = Attr(polygon, "v2", 1);
                    polygonData.V3 = Attr(polygon, "v3", 2);
                    polygonData.V4 = Attr(polygon, "v4", 3);
                    break;
                default:
                    continue;
            }
            b.Polygons.Add(polygonData);
        }
    }

    /// <summary>
    /// Parses a list of flags separated by commas, whitespace or '|'. Each token is NONE (ignored),
    /// a name whose array index gives the bit, or a plain unsigned number that is ORed in as is.
    /// Example: "MAP_WEAPON | 8" gives 2 | 8 = 10. Null or empty text gives 0, and any other token
    /// throws, naming the field in the message.
    /// </summary>
    static uint Flags(string? text, string[] names, string what)
    {
        uint flags = 0;
        foreach (var token in (text ?? "").Split([',', ' ', '\t', '\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (token == "NONE") continue;
            var index = System.Array.IndexOf(names, token);
            if (index >= 0) flags |= 1u << index;
            else if (uint.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) flags |= value;
            else throw new InvalidDataException($"{what} : drapeau inconnu « {token} ».");
        }
        return flags;
    }

    /// <summary>
    /// Each line is "r, g, b, a" with byte values. The first value goes in the lowest byte, so
    /// "255, 128, 0, 64" becomes 0x400080FF, the same layout Colour writes. Lines with fewer than
    /// two values are skipped, missing values stay 0, and values that are not a byte become 0
    /// instead of throwing.
    /// </summary>
    static List<uint>? Colours(XElement? e)
    {
        if (e == null || string.IsNullOrWhiteSpace(e.Value)) return null;
        var rows = new List<uint>();
        foreach (var row in e.Value.Split('\n'))
        {
            var parts = row.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 2) continue;
            uint colour = 0;
            for (var i = 0; i < System.Math.Min(4, parts.Length); i++)
                colour |= (uint)(byte.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : 0) << (8 * i);
            rows.Add(colour);
        }
        // An empty list becomes null, so "no colours" has a single representation.
        return rows.Count > 0 ? rows : null;
    }

    /// <summary>
    /// Numbers may be separated by commas or any whitespace. Parsing uses the invariant culture, so
    /// the decimal separator is always '.', and one bad token fails the whole list.
    /// </summary>
    static List<float> Floats(string text)
    {
        var values = new List<float>();
        foreach (var token in text.Split([',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)) values.Add(ParseFloat(token));
        return values;
    }

    static float ParseFloat(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value
            : throw new InvalidDataException($"Nombre invalide : « {text} ».");

    /// <summary>
    /// A missing element gives Vector3.Zero, and a missing x, y or z attribute gives 0 for that
    /// axis.
    /// </summary>
    static Vector3 Vec(XElement e, string name) =>
        e.Element(name) is { } v ? new Vector3(AttrFloat(v, "x"), AttrFloat(v, "y"), AttrFloat(v, "z")) : Vector3.Zero;

    /// <summary>
    /// Values are read from a value attribute on the named child element. An element without that
    /// attribute is treated as missing.
    /// </summary>
    static float Float(XElement e, string name, float fallback = 0f) =>
        e.Element(name)?.Attribute("value") is { } a ? ParseFloat(a.Value) : fallback;

    static long Int(XElement e, string name, long fallback = 0) =>
        e.Element(name)?.Attribute("value") is { } a ? ParseInt(a.Value) : fallback;

    /// <summary>
    /// The parsed long is cast to int, so vertex and material indices are expected to fit in an
    /// int.
    /// </summary>
    static int Attr(XElement e, string name, int fallback = 0) => e.Attribute(name) is { } a ? (int)ParseInt(a.Value) : fallback;
    static float AttrFloat(XElement e, string name) => e.Attribute(name) is { } a ? ParseFloat(a.Value) : 0f;

    /// <summary>
    /// Accepts whole numbers first and then falls back to a float truncated toward zero, so "3.7"
    /// gives 3 and "-2.9" gives -2. Only text that is neither form throws.
    /// </summary>
    static long ParseInt(string text)
    {
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            value = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
                ? (long)f : throw new InvalidDataException($"Nombre entier invalide : « {text} ».");
        return value;
    }

    // -----------------------------------------------------------------
    // YBN → descripteur
    // -----------------------------------------------------------------

    public static XmlConversion Export(string fileName, ReadOnlySpan<byte> data, ResourceHeader header)
    {
        // The page size is derived from the header's SystemFlags before any pointer is resolved,
        // and the root bound always starts at offset 0.
        var res = new ResourceData(data, ResourcePages.Size(header.SystemFlags));
        var xml = new XmlText();
        xml.Open("BoundsFile");
        WriteBound(xml, res, 0, "Bounds", null);
        xml.Close("BoundsFile");
        // The output name appends .xml to the input name, and no extra files are produced.
        return new XmlConversion(fileName + ".xml", xml.ToString(), []);
    }

    /// <summary>
    /// A negative offset is how callers signal a null child pointer, which is written as an empty
    /// element of type None. fragment suppresses the composite flags for children and is passed
    /// down through nested composites.
    /// </summary>
    internal static void WriteBound(XmlText xml, ResourceData res, int offset, string name, ChildInfo? child, bool fragment = false)
    {
        if (offset < 0)
        {
            xml.Empty(name, "type=\"None\"");
            return;
        }

        // The type byte at offset 16 selects the element name. An unknown value throws instead of
        // emitting a bound that Convert could not read back.
        var type = res.Byte(offset + 16);
        var typeName = type switch
        {
            0 => "Sphere", 1 => "Capsule", 3 => "Box", 4 => "Geometry", 8 => "GeometryBVH", 10 => "Composite",
            12 => "Disc", 13 => "Cylinder", 15 => "Cloth",
            _ => throw new InvalidDataException($"Type de collision {type} inconnu."),
        };

        xml.Open(name, "type=\"" + typeName + "\"");
        xml.Vector("BoxMin", Vec3(res, offset + 48));
        // BoxMax is stored before BoxMin (offsets 32 and 48), so the write order here differs from
        // the layout.
        xml.Vector("BoxMax", Vec3(res, offset + 32));
        xml.Vector("BoxCenter", Vec3(res, offset + 64));
        xml.Vector("SphereCenter", Vec3(res, offset + 80));
        xml.Value("SphereRadius", Float(res, offset + 20));
        xml.Value("Margin", Float(res, offset + 44));
        xml.Value("Volume", Float(res, offset + 108));
        xml.Vector("Inertia", Vec3(res, offset + 96));
        xml.Value("MaterialIndex", res.Byte(offset + 76));
        xml.Value("MaterialColourIndex", res.Byte(offset + 93));
        xml.Value("ProceduralID", res.Byte(offset + 77));
        // One byte holds both fields: RoomID in the low 5 bits and PedDensity in the top 3.
        // Example: 0x45 gives RoomID 5 and PedDensity 2.
        var bitField = res.Byte(offset + 78);
        xml.Value("RoomID", bitField & 0x1F);
        xml.Value("PedDensity", bitField >> 5);
        xml.Value("UnkFlags", res.Byte(offset + 79));
        xml.Value("PolyFlags", res.Byte(offset + 92));
        xml.Value("UnkType", res.UInt32(offset + 60));

        if (child.HasValue)
        {
            var transform = child.Value.Transform;
            // Prints the matrix as four rows of four numbers, M11 to M44, the order ReadBound
            // expects.
            xml.Lines("CompositeTransform", null, [
                Row(transform.M11, transform.M12, transform.M13, transform.M14),
                Row(transform.M21, transform.M22, transform.M23, transform.M24),
                Row(transform.M31, transform.M32, transform.M33, transform.M34),
                Row(transform.M41, transform.M42, transform.M43, transform.M44)]);
            if (!fragment)
            {
                xml.Text("CompositeFlags1", FlagNames(child.Value.Flags1, CompositeFlagNames));
                xml.Text("CompositeFlags2", FlagNames(child.Value.Flags2, CompositeFlagNames));
            }
        }

        // Only geometry and composite types have data beyond the shared header.
        if (type is 4 or 8) WriteGeometry(xml, res, offset);
        else if (type == 10) WriteChildren(xml, res, offset, fragment);

        xml.Close(name);
    }

    /// <summary>
    /// o is the offset of the composite block. The child count is at o+160 and the array of child
    /// pointers is at o+112.
    /// </summary>
    static void WriteChildren(XmlText xml, ResourceData res, int o, bool fragment)
    {
        var count = res.UInt16(o + 160);
        // With no children or no pointer array, an empty Children element is still written, so the
        // composite shape stays visible.
        if (count == 0 || res.UInt64(o + BoundsLength) == 0)
        {
            xml.Empty("Children");
            return;
        }

        var children = res.ResolveArray(res.UInt64(o + BoundsLength), count, 8, "morceaux du composite");
        var transformsPointer = res.UInt64(o + 120);
        // Transforms are read from the pointer at o+120, or from o+128 when the first is zero.
        // With neither, every child gets the identity matrix.
        var transforms = transformsPointer != 0 ? transformsPointer : res.UInt64(o + 128);
        var transformOffset = transforms == 0 ? -1 : res.ResolveArray(transforms, count, 64, "positions des morceaux");

        // Each child has an 8-byte flag entry: Flags1 in the first uint and Flags2 in the second.
        // With no table both are 0.
        var flagOffset = res.UInt64(o + 144) == 0 ? -1 : res.ResolveArray(res.UInt64(o + 144), count, 8, "types des morceaux");
        xml.Open("Children");
        for (var i = 0; i < count; i++)
        {
            var pointer = res.UInt64(children + i * 8);
            // The child is first resolved with the plain header length only to read its type byte.
            // The call on the later line resolves it again with the full block length for that
            // type, so a block too short for its geometry or composite data fails before any of it
            // is read.
            var blockOffset = pointer == 0 ? -1 : res.ResolveArray(pointer, 1, BoundsLength, "morceau du composite");

            var transform = System.Numerics.Matrix4x4.Identity;
            if (transformOffset >= 0)
            {
                var t = transformOffset + i * 64;
                // Each transform takes 64 bytes. Only the first three floats of each 16-byte row
                // are used, and the last column is forced to 0, 0, 0, 1, so whatever the stored
                // fourth column holds never reaches the XML.
                transform = new Matrix4x4(Float(res, t), Float(res, t + 4), Float(res, t + 8), 0,
                    Float(res, t + 16), Float(res, t + 20), Float(res, t + 24), 0,
                    Float(res, t + 32), Float(res, t + 36), Float(res, t + 40), 0,
                    Float(res, t + 48), Float(res, t + 52), Float(res, t + 56), 1);
            }

            var info = new ChildInfo(transform,
                flagOffset >= 0 ? res.UInt32(flagOffset + i * 8) : 0,
                flagOffset >= 0 ? res.UInt32(flagOffset + i * 8 + 4) : 0);
            if (blockOffset >= 0) res.ResolveArray(pointer, 1, BlockLength(res.Byte(blockOffset + 16)), "morceau du composite");
            WriteBound(xml, res, blockOffset, "Item", info, fragment);
        }
        xml.Close("Children");
    }

    /// <summary>
    /// Geometry types use the 304-byte layout and Composite the 176-byte one. Every other type has
    /// only the 112-byte header.
    /// </summary>
    static int BlockLength(byte type) => type switch { 4 or 8 => GeometryLength, 10 => CompositeLength, _ => BoundsLength };

    /// <summary>
    /// o is the offset of a geometry block already checked against GeometryLength.
    /// </summary>
    static void WriteGeometry(XmlText xml, ResourceData res, int o)
    {
        xml.Vector("GeometryCenter", Vec3(res, o + 160));
        xml.Value("UnkFloat1", Float(res, o + 156));
        xml.Value("UnkFloat2", Float(res, o + 172));

        // The material and material colour counts are single bytes at o+288 and o+289, so each
        // table holds at most 255 entries.
        var materialCount = res.Byte(o + 288);
        if (materialCount > 0 && res.UInt64(o + 240) != 0)
        {
            var table = res.ResolveArray(res.UInt64(o + 240), materialCount, 8, "matériaux");
            xml.Open("Materials");
            for (var i = 0; i < materialCount; i++)
            {
                var flagsWord = res.UInt32(table + i * 8);
                var coloursWord = res.UInt32(table + i * 8 + 4);
                xml.Open("Item");
                xml.Value("Type", (int)(flagsWord & 0xFF));
                xml.Value("ProceduralID", (int)(flagsWord >> 8 & 0xFF));
                xml.Value("RoomID", (int)(flagsWord >> 16 & 0x1F));
                xml.Value("PedDensity", (int)(flagsWord >> 21 & 0x07));
                // Rebuilds the 16-bit material flag value from both words, reversing the packing
                // in ReadGeometry: the top byte of the first word gives bits 0 to 7, and the low
                // byte of the second word gives bits 8 to 15.
                xml.Text("Flags", FlagNames((flagsWord >> 24) | ((coloursWord & 0xFF) << 8), MaterialFlagNames));
                xml.Value("MaterialColourIndex", (int)(coloursWord >> 8 & 0xFF));
                xml.Value("Unk", (int)(coloursWord >> 16));
                xml.Close("Item");
            }
            xml.Close("Materials");
        }

        var colourCount = res.Byte(o + 289);
        if (colourCount > 0 && res.UInt64(o + 248) != 0)
        {
            var table = res.ResolveArray(res.UInt64(o + 248), colourCount, 4, "couleurs des matériaux");
            var rows = new List<string>();
            for (var i = 0; i < colourCount; i++) rows.Add(Colour(res.UInt32(table + i * 4)));
            WriteRows(xml, "MaterialColours", rows);
        }

        // Vertices are stored as three signed 16-bit integers (6 bytes each) and multiplied by the
        // scale vector at o+144. Example: raw (100, -50, 0) with scale (0.01, 0.01, 0.01) gives
        // (1, -0.5, 0).
        var vertexCount = (int)res.UInt32(o + 208);
        var scale = Vec3(res, o + 144);
        if (vertexCount > 0 && res.UInt64(o + CompositeLength) != 0)
        {
            var table = res.ResolveArray(res.UInt64(o + CompositeLength), vertexCount, 6, "sommets");
            var rows = new List<string>();
            for (var i = 0; i < vertexCount; i++)
            {
                var v = table + i * 6;
                var p = new Vector3(res.Int16(v), res.Int16(v + 2), res.Int16(v + 4)) * scale;
                rows.Add($"{XmlText.Number(p.X)}, {XmlText.Number(p.Y)}, {XmlText.Number(p.Z)}");
            }
            WriteRows(xml, "Vertices", rows);

            // Vertex colours use the vertex count, so they are only written when the vertex table
            // itself was present.
            if (res.UInt64(o + 184) != 0)
            {
                var colours = res.ResolveArray(res.UInt64(o + 184), vertexCount, 4, "couleurs des sommets");
                var colourRows = new List<string>();
                for (var i = 0; i < vertexCount; i++) colourRows.Add(Colour(res.UInt32(colours + i * 4)));
                WriteRows(xml, "VertexColours", colourRows);
            }
        }

        // Each polygon takes 16 bytes. The low 3 bits of its first byte give the kind. Without the
        // per-polygon material byte array at o+280, every polygon reports material 0.
        var polygonCount = (int)res.UInt32(o + 212);
        if (polygonCount > 0 && res.UInt64(o + 136) != 0)
        {
            var polygons = res.ResolveArray(res.UInt64(o + 136), polygonCount, 16, "polygones");
            var materials = res.UInt64(o + 280) == 0 ? -1 : res.ResolveArray(res.UInt64(o + 280), polygonCount, 1, "matériaux des polygones");
            xml.Open("Polygons");
            for (var i = 0; i < polygonCount; i++)
            {
                var p = polygons + i * 16;
                var material = materials < 0 ? 0 : res.Byte(materials + i);
                // Kinds 5 to 7 match no case and produce no element, so polygons after them shift
                // position in the XML.
                switch (res.Byte(p) & 0x7)
                {
                    case 0:
                        // Each 16-bit word holds a vertex index in its low 15 bits and a flag in
                        // its top bit. Example: 0x8005 gives index 5 and flag 1.
                        var w0 = res.UInt16(p + 4); var w1 = res.UInt16(p + 6); var w2 = res.UInt16(p + 8);
                        xml.Empty("Triangle", $"m=\"{material}\" v1=\"{w0 & 0x7FFF}\" v2=\"{w1 & 0x7FFF}\" v3=\"{w2 & 0x7FFF}\" " +
                                 $"f1=\"{w0 >> 15}\" f2=\"{w1 >> 15}\" f3=\"{w2 >> 15}\"");
                        break;
                    case 1:
                        // Sphere stores its vertex index at +2 and its radius as a float at +4.
                        xml.Empty("Sphere", $"m=\"{material}\" v=\"{res.UInt16(p + 2)}\" radius=\"{XmlText.Number(Float(res, p + 4))}\"");
                        break;
                    case 2 or 4:
                        // Capsule and Cylinder share one layout: v1 at +2, radius at +4 and v2 at
                        // +8.
                        xml.Empty((res.Byte(p) & 0x7) == 2 ? "Capsule" : "Cylinder",
                            $"m=\"{material}\" v1=\"{res.UInt16(p + 2)}\" v2=\"{res.UInt16(p + 8)}\" radius=\"{XmlText.Number(Float(res, p + 4))}\"");
                        break;
                    case 3:
                        // Box indices are read as signed 16-bit values, unlike the unsigned reads
                        // used for the other shapes.
                        xml.Empty("Box", $"m=\"{material}\" v1=\"{res.Int16(p + 4)}\" v2=\"{res.Int16(p + 6)}\" v3=\"{res.Int16(p + 8)}\" v4=\"{res.Int16(p + 10)}\"");
                        break;
                }
            }
            xml.Close("Polygons");
        }
    }

    /// <summary>
    /// A single row is written as plain text and several rows as separate lines. Both forms split
    /// back into the same values on input.
    /// </summary>
    static void WriteRows(XmlText xml, string name, List<string> rows)
    {
        if (rows.Count == 1) xml.Text(name, rows[0]);
        else xml.Lines(name, null, rows);
    }

    static string Colour(uint c) => $"{c & 0xFF}, {c >> 8 & 0xFF}, {c >> 16 & 0xFF}, {c >> 24}";
    static string Row(float a, float b, float c, float d) =>
        $"{XmlText.Number(a)} {XmlText.Number(b)} {XmlText.Number(c)} {XmlText.Number(d)}";

    /// <summary>
    /// Writes set bits from low to high, using a name where the table has one and the decimal value
    /// of the bit otherwise (bit 16 gives 65536). Zero writes NONE. The result is comma-separated,
    /// which Flags parses back to the same value.
    /// </summary>
    static string FlagNames(uint flags, string[] names)
    {
        if (flags == 0) return "NONE";
        var tokens = new List<string>();
        for (var i = 0; i < 32; i++)
            if ((flags & (1u << i)) != 0) tokens.Add(i < names.Length ? names[i] : (1u << i).ToString(CultureInfo.InvariantCulture));
        return string.Join(", ", tokens);
    }

    /// <summary>
    /// Reads the raw 32-bit word and reinterprets its bits as a float without converting the value.
    /// </summary>
    static float Float(ResourceData res, int offset) => System.BitConverter.UInt32BitsToSingle(res.UInt32(offset));
    static Vector3 Vec3(ResourceData res, int offset) => new(Float(res, offset), Float(res, offset + 4), Float(res, offset + 8));

    /// <summary>
    /// The per-child data that only a composite parent holds, passed down to WriteBound for each
    /// item.
    /// </summary>
    internal readonly record struct ChildInfo(Matrix4x4 Transform, uint Flags1, uint Flags2);
}
