// Stand-in for CodeWalker's model XML readers (CodeWalker.GameFiles): a drawable, drawable
// dictionary, fragment or bounds written as the game's XML text is read into the classes of
// this stand-in, for callers that read models. This is plain XML text work and is done for
// real; the binary resource is built from that XML by NodeRunner.Data.Native (see Native).
using System.Globalization;
using System.Xml;
using SharpDX;

namespace CodeWalker.GameFiles;

static class ModelXml
{
    static readonly CultureInfo ci = CultureInfo.InvariantCulture;
    static float Fl(string s) => float.Parse(s, NumberStyles.Float, ci);
    static IEnumerable<XmlElement> Kids(XmlNode? n) => n?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>();
    static IEnumerable<string> Lines(XmlNode? n) => (n?.InnerText ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
    static int I(XmlElement e, string attr) => int.TryParse(e.GetAttribute(attr), NumberStyles.Integer, ci, out var v) ? v : 0;
    static float FA(XmlElement e, string attr) => float.TryParse(e.GetAttribute(attr), NumberStyles.Float, ci, out var v) ? v : 0f;
    /// <summary>A name's hash; "hash_XXXXXXXX" is a hash written raw, and so is a number (a parameter whose name is not known).</summary>
    internal static uint Name(string? s) => s?.StartsWith("hash_") == true && uint.TryParse(s[5..], NumberStyles.HexNumber, ci, out var h) ? h
        : s is { Length: > 0 } && char.IsAsciiDigit(s[0]) && uint.TryParse(s, NumberStyles.None, ci, out h) ? h : JenkHash.GenHash(s ?? "");

    /// <summary>A drawable; with <paramref name="dds"/>, its embedded textures too, each .dds by the file name its XML lists.</summary>
    public static void ReadDrawable(XmlElement d, DrawableBase target, Func<string, byte[]?>? dds = null)
    {
        if (target is Drawable dr) { dr.Name = d["Name"]?.InnerText ?? ""; dr.Bound = d["Bounds"] is { } b ? ReadBounds(b) : null; }
        if (target is FragDrawable fd) { fd.Name = d["Name"]?.InnerText ?? ""; fd.Bound = d["Bounds"] is { } b ? ReadBounds(b) : null; }
        target.BoundingBoxMin = MetaText.V3(d["BoundingBoxMin"]);
        target.BoundingBoxMax = MetaText.V3(d["BoundingBoxMax"]);
        target.BoundingCenter = MetaText.V3(d["BoundingSphereCenter"]);
        target.BoundingSphereRadius = MetaText.F(d["BoundingSphereRadius"]);
        target.ShaderGroup = ReadShaders(d["ShaderGroup"]);
        target.Skeleton = ReadSkeleton(d["Skeleton"]);
        target.DrawableModels = new DrawableModelsBlock
        {
            High = ReadModels(d["DrawableModelsHigh"]), Med = ReadModels(d["DrawableModelsMedium"]),
            Low = ReadModels(d["DrawableModelsLow"]), VLow = ReadModels(d["DrawableModelsVeryLow"]),
        };
        var shaders = target.ShaderGroup?.Shaders?.data_items ?? [];
        foreach (var g in (target.AllModels ?? []).SelectMany(m => m.Geometries ?? []))
            g.Shader = g.ShaderID < shaders.Length ? shaders[g.ShaderID] : null;
        if (dds != null && target.ShaderGroup != null) target.ShaderGroup.TextureDictionary = Native.Textures(d["ShaderGroup"]?["TextureDictionary"], dds);
    }

    static ShaderGroup? ReadShaders(XmlElement? g)
    {
        if (g == null) return null;
        var shaders = MetaText.Items(g["Shaders"]).Select(s =>
        {
            var pars = MetaText.Items(s["Parameters"]).Cast<XmlElement>().ToList();
            return new ShaderFX
            {
                Name = Name(s["Name"]?.InnerText),
                FileName = Name(s["FileName"]?.InnerText),
                ParametersList = new ShaderParametersBlock
                {
                    Hashes = pars.Select(p => new MetaHash(Name(p.GetAttribute("name")))).ToArray(),
                    Parameters = pars.Select(p => p.GetAttribute("type") switch
                    {
                        "Texture" => new ShaderParameter { DataType = 0, Data = p["Name"] is { } n ? new TextureBase { Name = n.InnerText, NameHash = Name(n.InnerText) } : null },
                        "Array" => new ShaderParameter { DataType = (byte)Kids(p).Count(), Data = Kids(p).Select(v => MetaText.V4(v)).ToArray() },
                        _ => new ShaderParameter { DataType = 1, Data = new Vector4(FA(p, "x"), FA(p, "y"), FA(p, "z"), FA(p, "w")) },
                    }).ToArray(),
                },
            };
        }).ToArray();
        return new ShaderGroup { Shaders = new ResourcePointerArray64<ShaderFX> { data_items = shaders } };
    }

    static Skeleton? ReadSkeleton(XmlElement? s)
    {
        if (s == null) return null;
        var bones = MetaText.Items(s["Bones"]).Select(b =>
        {
            var r = MetaText.V4(b["Rotation"]);
            var sc = b["Scale"] is { } se ? MetaText.V3(se) : Vector3.One;
            return new Bone
            {
                Name = b["Name"]?.InnerText, Tag = (ushort)MetaText.L(b["Tag"]), Index = (short)MetaText.L(b["Index"]),
                ParentIndex = (short)MetaText.L(b["ParentIndex"]), Translation = MetaText.V3(b["Translation"]),
                Rotation = new Quaternion(r.X, r.Y, r.Z, r.W), Scale = sc,
            };
        }).ToArray();
        // A bone's absolute transform is its own after its parent's.
        for (int i = 0; i < bones.Length; i++)
        {
            var b = bones[i];
            var local = Matrix.Scaling(b.Scale) * Matrix.RotationQuaternion(b.Rotation) * Matrix.Translation(b.Translation);
            b.AbsTransform = b.ParentIndex >= 0 && b.ParentIndex < i ? local * bones[b.ParentIndex].AbsTransform : local;
        }
        return new Skeleton { Bones = new BonesBlock { Items = bones } };
    }

    static DrawableModel[]? ReadModels(XmlElement? level)
    {
        if (level == null) return null;
        return MetaText.Items(level).Select(m => new DrawableModel
        {
            HasSkin = (byte)MetaText.L(m["HasSkin"]),
            BoneIndex = (int)MetaText.L(m["BoneIndex"]),
            Geometries = MetaText.Items(m["Geometries"]).Select(ReadGeometry).ToArray(),
        }).ToArray();
    }

    static VertexComponentType TypeOf(string semantic) => semantic switch
    {
        "Position" or "Normal" or "Binormal" => VertexComponentType.Float3,
        "Colour0" or "Colour1" or "BlendWeights" or "BlendIndices" => VertexComponentType.Colour,
        "Tangent" => VertexComponentType.Float4,
        _ => VertexComponentType.Float2,
    };

    static DrawableGeometry ReadGeometry(XmlNode g)
    {
        var vb = g["VertexBuffer"];
        var layout = Kids(vb?["Layout"]).Select(e => e.Name).ToList();
        var lines = Lines(vb?["Data"]).ToList();
        var vd = new VertexData { VertexCount = lines.Count, VertexType = vb?["Layout"]?.GetAttribute("type"), Info = new VertexDeclaration() };
        var sems = layout.Select(n => Enum.TryParse(n, out VertexSemantics v) ? (int)v : -1).ToList();
        for (int c = 0; c < layout.Count; c++)
            if (sems[c] >= 0)
            {
                vd.Info.Flags |= 1u << sems[c];
                vd.Info.Types[sems[c]] = TypeOf(layout[c]);
                vd.Components[sems[c]] = new Vector4[lines.Count];
            }
        for (int v = 0; v < lines.Count; v++)
        {
            var parts = lines[v].Split("   ", StringSplitOptions.RemoveEmptyEntries);
            for (int c = 0; c < layout.Count && c < parts.Length; c++)
            {
                if (sems[c] < 0) continue;
                var f = parts[c].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Fl).Concat(new float[4]).ToArray();
                vd.Components[sems[c]]![v] = new Vector4(f[0], f[1], f[2], f[3]);
            }
        }
        var idx = MetaText.Numbers(g["IndexBuffer"]?["Data"]).Select(s => ushort.Parse(s, ci)).ToArray();
        return new DrawableGeometry
        {
            ShaderID = (ushort)MetaText.L(g["ShaderIndex"]),
            VertexData = vd,
            IndexBuffer = new IndexBuffer { Indices = idx, IndicesCount = (uint)idx.Length },
            VerticesCount = (uint)lines.Count,
            IndicesCount = (uint)idx.Length,
            TrianglesCount = (uint)idx.Length / 3,
        };
    }

    static Matrix Rows(XmlElement? m)
    {
        var r = Lines(m).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Fl).Concat(new float[4]).ToArray()).ToList();
        if (r.Count < 4) return Matrix.Identity;
        return new Matrix(r[0][0], r[0][1], r[0][2], r[0][3], r[1][0], r[1][1], r[1][2], r[1][3],
                          r[2][0], r[2][1], r[2][2], r[2][3], r[3][0], r[3][1], r[3][2], r[3][3]);
    }

    public static Bounds ReadBounds(XmlElement b)
    {
        var type = b.GetAttribute("type");
        Bounds res;
        if (type == "Composite")
        {
            var kids = MetaText.Items(b["Children"]).Cast<XmlElement>().ToList();
            res = new BoundComposite
            {
                Type = BoundsType.Composite,
                Children = new ResourcePointerArray64<Bounds> { data_items = kids.Select(ReadBounds).ToArray() },
                ChildrenTransformation1 = kids.Select(k => Rows(k["CompositeTransform"])).ToArray(),
            };
        }
        else if (type is "Geometry" or "GeometryBVH")
        {
            var g = type == "GeometryBVH" ? new BoundBVH { Type = BoundsType.GeometryBVH } : new BoundGeometry { Type = BoundsType.Geometry };
            g.Xml = b;
            var centre = MetaText.V3(b["GeometryCenter"]);
            g.Vertices = Lines(b["Vertices"]).Select(l =>
            {
                var f = l.Split(',').Select(s => Fl(s.Trim())).ToArray();
                return new Vector3(f[0], f[1], f[2]) + centre;
            }).ToArray();
            g.Materials = MetaText.Items(b["Materials"]).Select(m => new BoundMaterial_s { Data1 = (uint)MetaText.L(m["Type"]), RoomId = (byte)MetaText.L(m["RoomID"]) }).ToArray();
            var polys = new List<BoundPolygon>();
            var mats = new List<byte>();
            foreach (var p in Kids(b["Polygons"]))
            {
                BoundPolygon? poly = p.Name switch
                {
                    "Triangle" => new BoundPolygonTriangle { vertIndex1 = I(p, "v1"), vertIndex2 = I(p, "v2"), vertIndex3 = I(p, "v3") },
                    "Box" => new BoundPolygonBox { boxIndex1 = I(p, "v1"), boxIndex2 = I(p, "v2"), boxIndex3 = I(p, "v3"), boxIndex4 = I(p, "v4") },
                    "Sphere" => new BoundPolygonSphere { sphereIndex = I(p, "v"), sphereRadius = FA(p, "radius") },
                    "Capsule" => new BoundPolygonCapsule { capsuleIndex1 = I(p, "v1"), capsuleIndex2 = I(p, "v2"), capsuleRadius = FA(p, "radius") },
                    "Cylinder" => new BoundPolygonCylinder { cylinderIndex1 = I(p, "v1"), cylinderIndex2 = I(p, "v2"), cylinderRadius = FA(p, "radius") },
                    _ => null,
                };
                if (poly == null) continue;
                poly.Owner = g; poly.Index = polys.Count; poly.Xml = p;
                polys.Add(poly);
                mats.Add((byte)I(p, "m"));
            }
            g.Polygons = polys.ToArray();
            g.PolygonMaterialIndices = mats.ToArray();
            res = g;
        }
        else
        {
            // Sphere, capsule, disc, cylinder and box bounds come out here as a plain Bounds with
            // only Type set, and any other type counts as a box. CodeWalker gives each of these
            // shapes its own subclass of Bounds.
            res = new Bounds
            {
                Type = type switch { "Sphere" => BoundsType.Sphere, "Capsule" => BoundsType.Capsule, "Disc" => BoundsType.Disc, "Cylinder" => BoundsType.Cylinder, _ => BoundsType.Box },
            };
        }
        res.BoxMin = MetaText.V3(b["BoxMin"]);
        res.BoxMax = MetaText.V3(b["BoxMax"]);
        res.BoxCenter = MetaText.V3(b["BoxCenter"]);
        res.SphereCenter = MetaText.V3(b["SphereCenter"]);
        res.SphereRadius = MetaText.F(b["SphereRadius"]);
        res.MaterialIndex = (byte)MetaText.L(b["MaterialIndex"]);
        res.RoomId = (byte)MetaText.L(b["RoomID"]);
        return res;
    }

    public static XmlElement Root(XmlDocument doc, string name)
        => doc?.DocumentElement is { } r && r.Name == name ? r : throw new InvalidDataException($"Not {name} XML.");
}

public static class XmlYdr
{
    public static YdrFile GetYdr(XmlDocument doc, string inputFolder = "")
    {
        var d = new Drawable();
        // No texture reader is passed, so the drawable's shader group gets no TextureDictionary.
        // CodeWalker reads those textures from the input folder. Root also throws unless the
        // document element is named Drawable, where CodeWalker reads any document element.
        ModelXml.ReadDrawable(ModelXml.Root(doc, "Drawable"), d);
        return new YdrFile { Drawable = d, Name = d.Name, Loaded = true, Source = Native.Source(doc, d.Name + ".ydr", inputFolder) };
    }
}

public static class XmlYdd
{
    public static YddFile GetYdd(XmlDocument doc, string inputFolder = "") => Read(doc, Native.Dds(doc, inputFolder));

    internal static YddFile Read(XmlDocument doc, Func<string, byte[]?> dds)
    {
        var list = MetaText.Items(ModelXml.Root(doc, "DrawableDictionary")).Cast<XmlElement>().Select(e =>
        {
            var d = new Drawable();
            ModelXml.ReadDrawable(e, d, dds);
            return d;
        }).ToArray();
        var dict = new Dictionary<uint, Drawable>();
        foreach (var d in list) dict.TryAdd(ModelXml.Name(d.Name), d);
        return new YddFile { Drawables = list, Dict = dict, DrawableDict = new DrawableDictionary { Drawables = new ResourcePointerArray64<Drawable> { data_items = list } }, Loaded = true };
    }
}

public static class XmlYft
{
    public static YftFile GetYft(XmlDocument doc, string inputFolder = "") => Read(doc, Native.Dds(doc, inputFolder));

    internal static YftFile Read(XmlDocument doc, Func<string, byte[]?> dds)
    {
        var f = ModelXml.Root(doc, "Fragment");
        // Glass windows, and later the LOD1 children, stay as their raw XML elements. CodeWalker
        // reads them into its own fragment types.
        var frag = new FragType { GlassWindows = new() { data_items = MetaText.Items(f["GlassWindows"]).Cast<object>().ToArray() } };
        if (f["Drawable"] is { } d) { frag.Drawable = new FragDrawable(); ModelXml.ReadDrawable(d, frag.Drawable, dds); }
        if (f["Physics"]?["LOD1"] is { } lod)
            frag.PhysicsLODGroup = new FragPhysicsLODGroup
            {
                PhysicsLOD1 = new FragPhysicsLOD
                {
                    Bound = lod["Archetype"]?["Bounds"] is { } b ? ModelXml.ReadBounds(b) : null,
                    Children = new ResourcePointerArray64<object> { data_items = MetaText.Items(lod["Children"]).Cast<object>().ToArray() },
                },
            };
        return new YftFile { Fragment = frag, Name = f["Name"]?.InnerText ?? "", Loaded = true };
    }
}

public static class XmlYbn
{
    public static YbnFile GetYbn(XmlDocument doc)
    {
        var root = ModelXml.Root(doc, "BoundsFile");
        return new YbnFile { Bounds = root["Bounds"] is { } b ? ModelXml.ReadBounds(b) : null, Loaded = true, Source = Native.Source(doc, ".ybn", null) };
    }
}
