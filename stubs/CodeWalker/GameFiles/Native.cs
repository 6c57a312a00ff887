// Stand-in for CodeWalker's resource building and reading (CodeWalker.GameFiles): the game's
// binary files are built from their XML, and read back into this stand-in's classes, by the
// project's own NodeRunner.Data.Native. Meta (.ymap, .ytyp) and PSO (.ymf) files need the
// descriptions of the structures they hold, which the game's own files carry and which are not
// here: the stand-in describes those that the exported and saved maps, types and manifest use, the
// maps and types at the offsets NodeRunner.Data.Native's map, occluder and type readers read them.
using System.Buffers.Binary;
using System.Xml;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Resources;
using Meta = NodeRunner.Data.Native.Resources.MetaXml;

namespace CodeWalker.GameFiles;

static class Native
{
    /// <summary>An XML document to build, its textures (.dds) read from a folder.</summary>
    public static XmlExport Source(XmlDocument doc, string name, string? folder) => new(name + ".xml", doc.OuterXml, f =>
        folder != null && File.Exists(Path.Combine(folder, f)) ? File.ReadAllBytes(Path.Combine(folder, f)) : null!);

    /// <summary>The XML a file was read as, with the files its export wrote beside it.</summary>
    public static XmlExport Source(XmlConversion xml) => new(xml.FileName, xml.Text, f => xml.Files.FirstOrDefault(x => x.FileName == f).Data!);

    /// <summary>A drawable's XML with each geometry's triangles as the drawable holds them now.</summary>
    public static string Triangles(string text, DrawableBase? d)
    {
        var doc = new XmlDocument();
        doc.LoadXml(text);
        var xml = new[] { "High", "Medium", "Low", "VeryLow" }.SelectMany(l => doc.DocumentElement!.SelectNodes($"DrawableModels{l}/Item/Geometries/Item")!.Cast<XmlElement>());
        foreach (var (e, g) in xml.Zip(d?.AllModels?.SelectMany(m => m.Geometries ?? []) ?? []))
            if (e["IndexBuffer"]?["Data"] is { } data && g.IndexBuffer?.Indices is { } i) data.InnerText = string.Join(" ", i);
        return doc.OuterXml;
    }

    /// <summary>The XML bounds were read from, with each geometry's vertices and polygons as it holds them now; a polygon read keeps its element.</summary>
    public static string Polygons(string text, Bounds? b)
    {
        foreach (var g in Geometries(b))
        {
            if (g.Xml is not { } e) continue;
            var c = MetaText.V3(e["GeometryCenter"]);
            // A vertex added in memory takes the colour of the nearest vertex read, so the colours stay one per vertex.
            if (e["VertexColours"] is { } vc && vc.InnerText.Split('\n').Where(l => l.Contains(',')).Select(l => l.Trim()).ToList() is { Count: > 0 } rows)
            {
                int read = rows.Count;
                for (int i = read; i < (g.Vertices?.Length ?? 0); i++)
                    rows.Add(rows[Enumerable.Range(0, read).MinBy(j => SharpDX.Vector3.DistanceSquared(g.Vertices![j], g.Vertices[i]))]);
                vc.InnerText = string.Join("\n", rows);
            }
            e["Vertices"]!.InnerText = string.Join("\n", (g.Vertices ?? []).Select(v => $"{MetaText.S(v.X - c.X)}, {MetaText.S(v.Y - c.Y)}, {MetaText.S(v.Z - c.Z)}"));
            var list = e["Polygons"]!;
            list.RemoveAll();
            foreach (var p in g.Polygons ?? [])
            {
                if (p.Xml is { } read) { list.AppendChild(read); continue; }
                // The polygons added in memory are triangles.
                var (t, n) = ((BoundPolygonTriangle)p, (XmlElement)list.AppendChild(list.OwnerDocument.CreateElement("Triangle"))!);
                n.SetAttribute("m", (g.PolygonMaterialIndices?[p.Index] ?? 0).ToString());
                n.SetAttribute("v1", t.vertIndex1.ToString());
                n.SetAttribute("v2", t.vertIndex2.ToString());
                n.SetAttribute("v3", t.vertIndex3.ToString());
            }
            text = e.OwnerDocument.OuterXml;
        }
        return text;
    }

    static IEnumerable<BoundGeometry> Geometries(Bounds? b) => b is BoundComposite c ? (c.Children?.data_items ?? []).SelectMany(Geometries) : b is BoundGeometry g ? [g] : [];

    /// <summary>The bytes built from the XML a file was made from; a file read from bytes or made in memory has none.</summary>
    public static byte[] Build(GameFile file, Func<XmlExport, byte[]> build)
        => file.Source is { } s ? build(s) : throw new NotSupportedException(StandIn.NoResources + " (" + file.GetType().Name + " not made from XML)");

    /// <summary>A resource file's bytes as the XML one of NodeRunner.Data.Native's exporters writes for it.</summary>
    public static XmlElement Read(byte[] data, string name, Func<string, byte[], ResourceHeader, XmlConversion> export)
        => Read(data, name, export, out _);

    public static XmlElement Read(byte[] data, string name, Func<string, byte[], ResourceHeader, XmlConversion> export, out XmlConversion xml)
    {
        var (header, content) = ResourceFile.Read(data);
        xml = export(name, content, header);
        var doc = new XmlDocument();
        doc.LoadXml(xml.Text);
        return doc.DocumentElement!;
    }

    /// <summary>The textures an export wrote beside its XML, one .dds each.</summary>
    public static TextureDictionary Textures(XmlConversion xml) => new()
    {
        Textures = new() { data_items = xml.Files.Select(f => Texture(Path.GetFileNameWithoutExtension(f.FileName), f.Data)).ToArray() },
    };

    /// <summary>The textures a model's XML lists in one of its TextureDictionary elements, those whose .dds is found.</summary>
    public static TextureDictionary? Textures(XmlElement? dictionary, Func<string, byte[]?> dds) => dictionary == null ? null : new()
    {
        Textures = new()
        {
            data_items = MetaText.Items(dictionary).Select(i => (Name: i["Name"]?.InnerText ?? "", Data: dds(i["FileName"]?.InnerText ?? "")))
                .Where(t => t.Data != null).Select(t => Texture(t.Name, t.Data!)).ToArray(),
        },
    };

    static Texture Texture(string name, byte[] dds)
    {
        var t = Utils.DDSIO.GetTexture(dds);
        t.Name = name;
        t.NameHash = JenkHash.GenHash(name);
        return t;
    }

    /// <summary>A .dds an export wrote, by its file name.</summary>
    public static Func<string, byte[]?> Dds(XmlConversion xml) => f => xml.Files.FirstOrDefault(x => Path.GetFileName(x.FileName) == f).Data;

    /// <summary>A .dds beside an XML document read from a folder, or in the subfolder named after the document's file.</summary>
    public static Func<string, byte[]?> Dds(XmlDocument doc, string? folder)
    {
        var sub = XmlExport.FromText(doc.BaseURI is { Length: > 0 } u ? new Uri(u).LocalPath : "", "").BaseName;
        return f => string.IsNullOrEmpty(folder) || f.Length == 0 ? null
            : new[] { Path.Combine(folder, sub, f), Path.Combine(folder, f) }.FirstOrDefault(File.Exists) is { } p ? File.ReadAllBytes(p) : null;
    }

    /// <summary>Names whose hashes the stand-in has seen, for the XML of a file read back.</summary>
    public static string? Name(uint hash) => JenkIndex.TryGetString(hash) is { Length: > 0 } s ? s : null;

    // ---- the structures of maps and types ----

    const byte Struct = 0x05, Pointer = 0x07, SByte = 0x10, SShort = 0x12, UShort = 0x13, SInt = 0x14, UInt = 0x15, Float = 0x21,
        Vec3 = 0x33, Vec4 = 0x34, Text = 0x44, Hash = 0x4A, Array = 0x52, Bytes = 0x59, Enum = 0x62;

    /// <summary>A field; an array names the type of its items (and their structure in Ref), an enum its enum in Ref.</summary>
    readonly record struct F(string Name, int Offset, byte Type, string? Ref = null, byte Items = 0);

    static readonly F[] EntityFields =
    [
        new("archetypeName", 8, Hash), new("flags", 12, UInt), new("guid", 16, UInt), new("position", 32, Vec3),
        new("rotation", 48, Vec4), new("scaleXY", 64, Float), new("scaleZ", 68, Float), new("parentIndex", 72, SInt),
        new("lodDist", 76, Float), new("childLodDist", 80, Float), new("lodLevel", 84, Enum, nameof(rage__eLodType)),
        new("numChildren", 88, UInt), new("priorityLevel", 92, Enum, nameof(rage__ePriorityLevel)),
        new("ambientOcclusionMultiplier", 112, UInt), new("artificialAmbientOcclusion", 116, SInt), new("tintValue", 120, UInt),
    ];

    static readonly F[] ArchetypeFields =
    [
        new("lodDist", 0x08, Float), new("flags", 0x0C, UInt), new("specialAttribute", 0x10, UInt), new("bbMin", 0x20, Vec3),
        new("bbMax", 0x30, Vec3), new("bsCentre", 0x40, Vec3), new("bsRadius", 0x50, Float), new("hdTextureDist", 0x54, Float),
        new("name", 0x58, Hash), new("textureDictionary", 0x5C, Hash), new("clipDictionary", 0x60, Hash),
        new("drawableDictionary", 0x64, Hash), new("physicsDictionary", 0x68, Hash),
        new("assetType", 0x6C, Enum, nameof(rage__fwArchetypeDef__eAssetType)), new("assetName", 0x70, Hash),
    ];

    static MetaDocument.StructureInfo Structure(string name, int size, params F[] fields)
    {
        var info = new byte[32];
        BinaryPrimitives.WriteUInt32LittleEndian(info, Meta.LiteralHash(name));
        BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(24), size);
        var entries = new List<byte>();
        void Entry(uint field, int offset, byte type, int refIndex, string? reference)
        {
            var e = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(e, field);
            BinaryPrimitives.WriteInt32LittleEndian(e.AsSpan(4), offset);
            e[8] = type;
            BinaryPrimitives.WriteInt16LittleEndian(e.AsSpan(10), (short)refIndex);
            BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(12), reference == null ? 0 : Meta.LiteralHash(reference));
            entries.AddRange(e);
        }
        foreach (var f in fields)
        {
            // An array's items are described by the entry in front of it, which it points at.
            if (f.Type == Array) Entry(0x100, 0, f.Items, -1, f.Ref);
            Entry(Meta.LiteralHash(f.Name), f.Offset, f.Type, f.Type == Array ? entries.Count / 16 - 1 : -1, f.Type == Array ? null : f.Ref);
        }
        return new(info, entries.ToArray());
    }

    static MetaDocument.EnumInfo EnumInfo<T>() where T : struct, System.Enum
    {
        var info = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(info, Meta.LiteralHash(typeof(T).Name));
        var entries = System.Enum.GetValues<T>().SelectMany(v =>
            BitConverter.GetBytes(Meta.LiteralHash(v.ToString())).Concat(BitConverter.GetBytes(Convert.ToInt32(v)))).ToArray();
        return new(info, entries);
    }

    /// <summary>The structures and enums of the maps and types the stand-in builds.</summary>
    public static readonly Lazy<MetaSchema> Maps = new(() => Schema(null));

    /// <summary>The stand-in's structures and enums behind a read file's own, which win where both describe one.</summary>
    public static MetaSchema Schema(MetaDocument? own)
    {
        var d = new MetaDocument();
        d.Structures.AddRange(
        [
            Structure("CMapData", 512, new("name", 8, Hash), new("parent", 12, Hash), new("flags", 16, UInt), new("contentFlags", 20, UInt),
                new("streamingExtentsMin", 32, Vec3), new("streamingExtentsMax", 48, Vec3), new("entitiesExtentsMin", 64, Vec3),
                new("entitiesExtentsMax", 80, Vec3), new("entities", 96, Array, Items: Pointer),
                new("boxOccluders", 128, Array, "BoxOccluder", Struct), new("occludeModels", 144, Array, "OccludeModel", Struct),
                new("carGenerators", 240, Array, "CCarGen", Struct)),
            Structure("CEntityDef", 128, EntityFields),
            Structure("BoxOccluder", 16, new("iCenterX", 0, SShort), new("iCenterY", 2, SShort), new("iCenterZ", 4, SShort),
                new("iCosZ", 6, SShort), new("iLength", 8, SShort), new("iWidth", 10, SShort), new("iHeight", 12, SShort), new("iSinZ", 14, SShort)),
            // An occluder mesh's vertices and corner indices are one block of bytes (verts).
            Structure("OccludeModel", 64, new("bmin", 0, Vec3), new("bmax", 16, Vec3), new("dataSize", 32, UInt), new("verts", 40, Bytes),
                new("numVertsInBytes", 48, UShort), new("numTris", 50, UShort), new("flags", 52, UInt)),
            Structure("CCarGen", 80, new("position", 16, Vec3), new("orientX", 32, Float), new("orientY", 36, Float),
                new("perpendicularLength", 40, Float), new("carModel", 44, Hash), new("flags", 48, UInt), new("bodyColorRemap1", 52, SInt),
                new("bodyColorRemap2", 56, SInt), new("bodyColorRemap3", 60, SInt), new("bodyColorRemap4", 64, SInt),
                new("popGroup", 68, Hash), new("livery", 72, SByte)),
            Structure("CMloInstanceDef", 160, [.. EntityFields, new("groupId", 128, UInt), new("floorId", 132, UInt),
                new("defaultEntitySets", 136, Array, Items: Hash), new("numExitPortals", 152, UInt), new("MLOInstflags", 156, UInt)]),
            Structure("CMapTypes", 80, new("archetypes", 0x18, Array, Items: Pointer), new("name", 0x28, Hash)),
            Structure("CBaseArchetypeDef", 144, ArchetypeFields),
            Structure("CMloArchetypeDef", 240, [.. ArchetypeFields, new("mloFlags", 0x90, UInt), new("entities", 0x98, Array, Items: Pointer),
                new("rooms", 0xA8, Array, "CMloRoomDef", Struct), new("portals", 0xB8, Array, "CMloPortalDef", Struct),
                new("entitySets", 0xC8, Array, "CMloEntitySet", Struct)]),
            Structure("CMloRoomDef", 0x70, new("name", 0x08, Text), new("bbMin", 0x20, Vec3), new("bbMax", 0x30, Vec3), new("blend", 0x40, Float),
                new("timecycleName", 0x44, Hash), new("secondaryTimecycleName", 0x48, Hash), new("flags", 0x4C, UInt),
                new("portalCount", 0x50, UInt), new("floorId", 0x54, UInt), new("exteriorVisibiltyDepth", 0x58, SInt),
                new("attachedObjects", 0x60, Array, Items: UInt)),
            Structure("CMloPortalDef", 0x40, new("roomFrom", 0x08, UInt), new("roomTo", 0x0C, UInt), new("flags", 0x10, UInt),
                new("mirrorPriority", 0x14, UInt), new("opacity", 0x18, UInt), new("audioOcclusion", 0x1C, UInt),
                new("corners", 0x20, Array, Items: Vec3), new("attachedObjects", 0x30, Array, Items: UInt)),
            Structure("CMloEntitySet", 0x30, new("name", 0x08, Hash), new("locations", 0x10, Array, Items: UInt),
                new("entities", 0x20, Array, Items: Pointer)),
        ]);
        d.Enums.AddRange([EnumInfo<rage__eLodType>(), EnumInfo<rage__ePriorityLevel>(), EnumInfo<rage__fwArchetypeDef__eAssetType>()]);
        var schema = new MetaSchema();
        if (own != null) schema.Add(own);
        schema.Add(d);
        return schema;
    }

    /// <summary>
    /// The structures of a pack manifest (.ymf, PSO) as a schema section. No reader here places
    /// them: the fields that the exported manifest fills are laid out in the order its XML names
    /// them, each at its natural size (names and hashes 4 bytes, arrays 16); the one flag the XML
    /// names, INTERIOR_DATA, is bit 0.
    /// </summary>
    public static readonly Lazy<PsoSchema> Manifest = new(() =>
    {
        const byte Str = 11, Struct = 12, Arr = 13, Enm = 14, Flags = 15, Hashed = 7;
        const uint Items = 0x100;
        var flags = Meta.LiteralHash("eManifestFlags");
        (uint, byte, byte, int, uint)[] Dependencies(string name) =>
            [(Meta.LiteralHash(name), Str, Hashed, 0, 0), (Items, Enm, 0, 0, flags), (Meta.LiteralHash("manifestFlags"), Flags, 0, 4, 1),
             (Items, Str, Hashed, 0, 0), (Meta.LiteralHash("itypDepArray"), Arr, 0, 8, 3)];
        var structures = new (string Name, int Size, (uint Name, byte Type, byte Sub, int Offset, uint Ref)[] Fields)[]
        {
            ("CPackFileMetaData", 96, [(Items, Struct, 0, 0, Meta.LiteralHash("CImapDependencies")), (Meta.LiteralHash("imapDependencies_2"), Arr, 0, 48, 0),
                (Items, Struct, 0, 0, Meta.LiteralHash("CItypDependencies")), (Meta.LiteralHash("itypDependencies_2"), Arr, 0, 64, 2),
                (Items, Struct, 0, 0, Meta.LiteralHash("CInteriorBoundsFiles")), (Meta.LiteralHash("Interiors"), Arr, 0, 80, 4)]),
            ("CImapDependencies", 24, Dependencies("imapName")),
            ("CItypDependencies", 24, Dependencies("itypName")),
            ("CInteriorBoundsFiles", 24, [(Meta.LiteralHash("Name"), Str, Hashed, 0, 0), (Items, Str, Hashed, 0, 0), (Meta.LiteralHash("Bounds"), Arr, 0, 8, 1)]),
        };
        // The section: its tag, length and count, a name and place for each definition, then the
        // definitions, big-endian: a structure's field count and size and its 12-byte fields, an
        // enum's count (top byte set) and its name and value pairs.
        var definitions = structures.Select(s =>
        {
            var d = new byte[12 + s.Fields.Length * 12];
            BinaryPrimitives.WriteInt32BigEndian(d, s.Fields.Length);
            BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(4), s.Size);
            for (int i = 0; i < s.Fields.Length; i++)
            {
                var f = d.AsSpan(12 + i * 12);
                BinaryPrimitives.WriteUInt32BigEndian(f, s.Fields[i].Name);
                (f[4], f[5]) = (s.Fields[i].Type, s.Fields[i].Sub);
                BinaryPrimitives.WriteUInt16BigEndian(f[6..], (ushort)s.Fields[i].Offset);
                BinaryPrimitives.WriteUInt32BigEndian(f[8..], s.Fields[i].Ref);
            }
            return (Meta.LiteralHash(s.Name), d);
        }).Append((flags, [1, 0, 0, 1, .. BitConverter.GetBytes(Meta.LiteralHash("INTERIOR_DATA")).Reverse(), 0, 0, 0, 0])).ToList();
        var section = new byte[12 + definitions.Count * 8 + definitions.Sum(d => d.Item2.Length)];
        BinaryPrimitives.WriteUInt32BigEndian(section, 0x50534348); // "PSCH"
        BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(4), section.Length);
        BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(8), definitions.Count);
        int at = 12 + definitions.Count * 8;
        for (int i = 0; i < definitions.Count; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(section.AsSpan(12 + i * 8), definitions[i].Item1);
            BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(16 + i * 8), at);
            definitions[i].Item2.CopyTo(section, at);
            at += definitions[i].Item2.Length;
        }
        var schema = new PsoSchema();
        schema.Add(section);
        return schema;
    });
}
