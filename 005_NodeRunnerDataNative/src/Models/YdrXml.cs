/*
 * Converts a drawable model between its XML text form and the binary resource. Convert parses the
 * XML, Read builds an XmlDrawable in memory, and YdrBuilder.Build serialises it; Export goes the
 * other way through DrawableXml. Read follows a fixed order: shaders come before models so each
 * geometry's shader index can be checked, and the skeleton comes before models so each bone index
 * can be checked. Vertex values are copied component by component as the declared layout says,
 * without recomputing anything. Rejected input is reported through InvalidDataException with a
 * message.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;
using XmlText = NodeRunner.Data.Native.Resources.XmlText;

namespace NodeRunner.Data.Native.Models;

/// <summary>XML (.ydr.xml) → binaire. Les sommets sont lus d'après le format déclaré : les valeurs indiquées sont carrément stockées telles quelles.</summary>
public static class YdrXml
{
    /// <summary>
    /// The position of a name here is its bit in the vertex component mask and also the order in
    /// which its values are read from each vertex line, so Position is bit 0 and Binormal is bit
    /// 15.
    /// </summary>
    private static readonly string[] Semantics = ["Position", "BlendWeights", "BlendIndices", "Normal", "Colour0", "Colour1", "TexCoord0", "TexCoord1",
        "TexCoord2", "TexCoord3", "TexCoord4", "TexCoord5", "TexCoord6", "TexCoord7", "Tangent", "Binormal"];

    /// <summary>Les formats de sommets connus de CodeWalker.</summary>
    private static readonly Dictionary<string, ulong> Layouts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GTAV1"] = 8598872888530528662UL,
        ["GTAV2"] = 216172782140628998UL,
        ["GTAV3"] = 216172782140612614UL,
        ["GTAV4"] = 8526815294492600726UL,
    };

    /// <summary>
    /// The index is the LOD level from 0 to 3, matching model.Models[level] and the tag order High,
    /// Med, Low, Vlow used for distances and flags.
    /// </summary>
    private static readonly string[] LodNames = ["DrawableModelsHigh", "DrawableModelsMedium", "DrawableModelsLow", "DrawableModelsVeryLow"];

    /// <summary>
    /// The index of a name is the type byte stored at offset 38 of a light, so Point is 1, Spot is
    /// 2 and Capsule is 4; the empty entries cannot be chosen by name, and other types must be
    /// given as numbers.
    /// </summary>
    private static readonly string[] LightTypes = ["", "Point", "Spot", "", "Capsule"];

    /// <summary>Les drapeaux d'os reconnus par CodeWalker ; le reste s'écrit sous forme de nombre.</summary>
    private static readonly string[] BoneFlagNames = ["RotX", "RotY", "RotZ", "LimitRotation", "TransX", "TransY", "TransZ", "LimitTranslation",
        "ScaleX", "ScaleY", "ScaleZ", "LimitScale", "Unk0", "Unk1", "Unk2", "Unk3"];

    public static byte[] Convert(XmlExport export)
    {
        XDocument document;

        // XmlException is rewrapped so that callers only handle InvalidDataException for bad text.
        try
        {
            document = XDocument.Parse(export.Text);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("XML invalide : " + exception.Message);
        }

        var root = document.Root ?? throw new InvalidDataException("XML vide.");

        // Only the local name is compared, so a <Drawable> root in a namespace is accepted too.
        if (root.Name.LocalName != "Drawable")
        {
            throw new InvalidDataException($"Balise <Drawable> introuvable : ce n'est pas un modèle .ydr.");
        }

        return YdrBuilder.Build(Read(root, export));
    }

    public static XmlConversion Export(string fileName, ReadOnlySpan<byte> data, ResourceHeader header, ShaderNameCatalog names)
    {
        // Unsupported header versions are refused before any byte of the resource is read.
        RequireOriginal(header);

        // The resource is rebuilt with page sizes derived from the system flags, and the drawable
        // is read starting at offset 0.
        var resource = new ResourceData(data, ResourcePages.Size(header.SystemFlags));
        // extra carries the shader name catalog and the base file name, and it collects the extra
        // files produced while writing, which are returned with the XML.
        var extra = new DrawableXml.Output(names, YtdXml.XmlBaseName(fileName));
        var xml = new XmlText();

        // Bounds and lights are written after the drawable, inside the same <Drawable> element.
        xml.Open("Drawable", null);
        DrawableXml.WriteDrawable(xml, resource, 0, extra, true, true);
        DrawableXml.WriteBoundsAndLights(xml, resource, 0);
        xml.Close("Drawable");

        return new XmlConversion(fileName + ".xml", xml.ToString(), extra.Files);
    }

    internal static void RequireOriginal(ResourceHeader header)
    {
        // Versions 0x9F and 0xAB are refused; any other version passes with no further check.
        if (header.Version is 0x9F or 0xAB)
        {
            throw new InvalidDataException("Les modèles de GTA V Enhanced ne peuvent pas encore être exportés en XML.");
        }
    }

    internal static XmlDrawable Read(XElement e, XmlExport export)
    {
        // A Joints element is refused only when one of its children holds at least one Item, so
        // empty joint lists pass.
        if (e.Element("Joints")?.Elements().Any(j => j.Elements("Item").Any()) == true)
        {
            throw new InvalidDataException("Modèle avec limites d'articulation (Joints) : pas encore pris en charge.");
        }

        // An empty or whitespace Name falls back to the export's base name, and bounding values
        // default to zero when their elements are missing.
        var model = new XmlDrawable
        {
            Name = e.Element("Name")?.Value.Trim() is { Length: > 0 } text ? text : export.BaseName,
            SphereCenter = Vec3(e, "BoundingSphereCenter"),
            SphereRadius = Float(e, "BoundingSphereRadius"),
            BoxMin = Vec3(e, "BoundingBoxMin"),
            BoxMax = Vec3(e, "BoundingBoxMax"),
        };

        string[] tags = ["High", "Med", "Low", "Vlow"];

        // Missing LOD distances default to 9998 and missing flags to 0; each flag value is cast to
        // a byte.
        for (int i = 0; i < 4; i++)
        {
            model.LodDistances[i] = Float(e, "LodDist" + tags[i], 9998);
            model.LodFlags[i] = (byte)Int(e, "Flags" + tags[i]);
        }

        // Textures and shaders are read only when a ShaderGroup exists. Without one the model has
        // no shaders, so any geometry read later fails its shader index check.
        if (e.Element("ShaderGroup") is { } group)
        {
            if (group.Element("TextureDictionary") is { } dictionary)
            {
                model.Textures = YtdXml.ReadTextures(dictionary, export);
            }

            foreach (var shader in group.Element("Shaders")?.Elements("Item") ?? [])
            {
                model.Shaders.Add(ReadShader(shader));
            }
        }

        // Geometries store their shader index as a ushort, so the shader count is kept within that
        // range.
        if (model.Shaders.Count > 65535)
        {
            throw new InvalidDataException("Trop de shaders.");
        }

        // A skeleton is built only when it has at least one bone Item; ReadSkeleton relies on this
        // and dereferences Bones without a null check.
        if (e.Element("Skeleton") is { } skeletonElement && skeletonElement.Element("Bones")?.Elements("Item").Any() == true)
        {
            model.Skeleton = ReadSkeleton(skeletonElement);
        }

        for (int level = 0; level < 4; level++)
        {
            foreach (var item in e.Element(LodNames[level])?.Elements("Item") ?? [])
            {
                var drawable = ReadModel(item, model.Shaders.Count);

                // Bone index 0 is accepted even with no skeleton. Any other index must be below
                // the bone count, so with 3 bones, index 3 is rejected.
                if (drawable.BoneIndex != 0 && drawable.BoneIndex >= (model.Skeleton?.Bones.Count ?? 0))
                {
                    throw new InvalidDataException($"Modèle rattaché à l'os {drawable.BoneIndex}, absent du squelette.");
                }

                model.Models[level].Add(drawable);
            }
        }

        // The check spans all four levels, so a model whose geometry sits only in a lower level
        // still passes.
        if (model.Models.All(level => level.All(m => m.Geometries.Count == 0)))
        {
            throw new InvalidDataException("Le modèle ne contient aucune géométrie (DrawableModelsHigh vide).");
        }

        // Each light becomes a raw 168-byte block, kept in document order.
        foreach (var item in e.Element("Lights")?.Elements("Item") ?? [])
        {
            model.Lights.Add(ReadLight(item));
        }

        if (e.Element("Bounds") is { } bounds)
        {
            // isChild: false reads the collision bound as the top-level bound.
            model.Bound = YbnXml.ReadBound(bounds, isChild: false);
        }

        return model;
    }

    private static XmlShader ReadShader(XElement e)
    {
        // Name and FileName go through Hash, so they may be given as plain numbers, as hash_
        // hexadecimal or as text.
        var shader = new XmlShader
        {
            Name = Hash(e.Element("Name")?.Value),
            FileName = Hash(e.Element("FileName")?.Value),
            RenderBucket = (byte)Int(e, "RenderBucket"),
        };

        // Buckets above 15 are refused.
        if (shader.RenderBucket > 15)
        {
            throw new InvalidDataException($"Shader : RenderBucket {shader.RenderBucket} invalide.");
        }

        foreach (var parameter in e.Element("Parameters")?.Elements("Item") ?? [])
        {
            // Parameter names are lower-cased before hashing, so DiffuseSampler and diffusesampler
            // give the same hash; shader names are not lower-cased.
            var value = new XmlShaderParameter
            {
                Name = Hash(((string?)parameter.Attribute("name"))?.ToLowerInvariant()),
            };

            switch ((string?)parameter.Attribute("type"))
            {
                case "Texture":
                    // A blank texture name is stored as null rather than as an empty string.
                    value.Texture = parameter.Element("Name")?.Value.Trim() is { Length: > 0 } texture ? texture : null;
                    break;

                case "Vector":
                    value.Values = [Vec4(parameter)];
                    break;

                case "Array":
                    // An Array holds one Vector4 per Value element, from 1 to 255 of them; a
                    // missing x, y, z or w attribute reads as 0.
                    value.Values = [.. parameter.Elements("Value").Select(Vec4)];

                    if (value.Values.Length is > 255 or 0)
                    {
                        throw new InvalidDataException("Paramètre de shader : tableau vide ou trop grand.");
                    }

                    break;

                // A missing type attribute also lands here and shows as an empty type in the
                // message.
                default:
                    throw new InvalidDataException("Paramètre de shader : type « " + (string?)parameter.Attribute("type") + " » inconnu.");
            }

            shader.Parameters.Add(value);
        }

        if (shader.Parameters.Count > 255)
        {
            throw new InvalidDataException("Shader avec plus de 255 paramètres.");
        }

        return shader;
    }

    private static XmlModel ReadModel(XElement e, int shaderCount)
    {
        // RenderMask defaults to 0xFF when absent; the other fields default to 0.
        var model = new XmlModel
        {
            RenderMask = (byte)Int(e, "RenderMask", 0xFF),
            Flags = (byte)Int(e, "Flags"),
            BoneIndex = (byte)Int(e, "BoneIndex"),
            Unknown1 = (byte)Int(e, "Unknown1"),
        };

        // Skinned models are refused before their geometries are read.
        if (Int(e, "HasSkin") != 0)
        {
            throw new InvalidDataException("Modèle déformé par un squelette (HasSkin) : pas encore pris en charge.");
        }

        foreach (var item in e.Element("Geometries")?.Elements("Item") ?? [])
        {
            var geometry = ReadGeometry(item);

            // shaderCount comes from the shader list already read, so with 2 shaders, ShaderIndex
            // 2 is rejected.
            if (geometry.Shader >= shaderCount)
            {
                throw new InvalidDataException($"Géométrie avec un shader inexistant (ShaderIndex {geometry.Shader}).");
            }

            model.Geometries.Add(geometry);
        }

        if (model.Geometries.Count > 32767)
        {
            throw new InvalidDataException("Trop de géométries dans un modèle.");
        }

        return model;
    }

    private static XmlGeometry ReadGeometry(XElement e)
    {
        var buffer = e.Element("VertexBuffer") ?? throw new InvalidDataException("Géométrie sans <VertexBuffer>.");
        var layout = buffer.Element("Layout") ?? throw new InvalidDataException("Géométrie sans <Layout>.");
        // A Layout without a type attribute is treated as GTAV1.
        string kind = (string?)layout.Attribute("type") ?? "GTAV1";

        if (!Layouts.TryGetValue(kind, out ulong declaration))
        {
            throw new InvalidDataException("Format de sommets « " + kind + " » inconnu.");
        }

        uint mask = 0;

        // Only element names count; their values and order are ignored, so the values in each
        // vertex line follow the order of Semantics, whatever order the Layout lists them in.
        foreach (var component in layout.Elements())
        {
            int index = Array.IndexOf(Semantics, component.Name.LocalName);

            if (index < 0)
            {
                throw new InvalidDataException("Composante de sommet « " + component.Name.LocalName + " » inconnue.");
            }

            // A repeated component name sets the same bit again, so it counts once.
            mask |= 1u << index;
        }

        // Bit 0 is Position, which every layout must include.
        if ((mask & 1) == 0)
        {
            throw new InvalidDataException("Sommets sans position.");
        }

        // Geometry bounds are read as Vector4, and missing elements give zero vectors.
        var geometry = new XmlGeometry
        {
            Shader = (ushort)Int(e, "ShaderIndex"),
            BoxMin = Vec4(e.Element("BoundingBoxMin")),
            BoxMax = Vec4(e.Element("BoundingBoxMax")),
            VertexFlags = (ushort)Int(buffer, "Flags"),
            Declaration = new VertexLayout(mask, declaration),
        };

        (geometry.Vertices, geometry.VertexCount) = ReadVertices(buffer.Element("Data")?.Value ?? buffer.Element("Data2")?.Value ?? "", geometry.Declaration);

        // Vertices come from Data, or from Data2 when Data is absent; empty text yields zero
        // vertices and is refused here.
        if (geometry.VertexCount == 0)
        {
            throw new InvalidDataException("Géométrie sans sommet.");
        }

        // Capping the vertex count at 65535 keeps every valid index within a ushort.
        if (geometry.VertexCount > 65535)
        {
            throw new InvalidDataException($"Géométrie de {geometry.VertexCount} sommets : 65 535 au plus (la découper dans Blender).");
        }

        var indices = new List<ushort>();

        foreach (string token in Tokens(e.Element("IndexBuffer")?.Element("Data")?.Value ?? string.Empty))
        {
            // An index must parse as a ushort and be below the vertex count, so with 4 vertices,
            // both 4 and -1 are refused.
            if (!ushort.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort index) || index >= geometry.VertexCount)
            {
                throw new InvalidDataException("Indice de sommet invalide : « " + token + " ».");
            }

            indices.Add(index);
        }

        // The list must describe whole triangles: 6 indices pass, while 7 fail, and so does an
        // empty buffer.
        if (indices.Count == 0 || indices.Count % 3 != 0)
        {
            throw new InvalidDataException("Liste de triangles vide ou incomplète.");
        }

        geometry.Indices = indices.ToArray();
        return geometry;
    }

    /// <summary>Un sommet par ligne, les composantes séparées par des espaces. Les valeurs sont stockées telles quelles.</summary>
    private static (byte[] Data, int Count) ReadVertices(string text, VertexLayout layout)
    {
        // Lines are split on newline and trimmed, which also drops carriage returns. Blank lines
        // are skipped, so the vertex numbers in messages count non-empty lines only.
        var lines = text.Split('\n').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
        int stride = layout.Stride;
        // Each vertex fills exactly one stride, so the buffer size is known before any value is
        // parsed.
        var data = new byte[lines.Count * stride];
        var values = new List<string>();

        for (int v = 0; v < lines.Count; v++)
        {
            values.Clear();
            values.AddRange(Tokens(lines[v]));

            // at indexes the tokens of the line and offset the bytes written; for each present
            // semantic they advance by Values(type) and Size(type).
            int at = 0;
            var destination = data.AsSpan(v * stride, stride);
            int offset = 0;

            // Semantics are walked in bit order, so if Position takes 3 values, the next present
            // component starts at token 3.
            for (int semantic = 0; semantic < 16; semantic++)
            {
                if (!layout.Has(semantic))
                {
                    continue;
                }

                int type = layout.Type(semantic);
                int count = VertexLayout.Values(type);

                if (at + count > values.Count)
                {
                    throw new InvalidDataException($"Sommet {v + 1} : il manque des valeurs.");
                }

                WriteComponent(destination[offset..], type, values, at);
                at += count;
                offset += VertexLayout.Size(type);
            }

            // Extra tokens are refused as well, so each line must hold exactly the values the
            // layout asks for.
            if (at != values.Count)
            {
                throw new InvalidDataException($"Sommet {v + 1} : trop de valeurs pour le format des sommets.");
            }
        }

        return (data, lines.Count);
    }

    /// <summary>Écrit une valeur dans le format de CodeWalker, qui la relit à l'identique.</summary>
    private static void WriteComponent(Span<byte> o, int type, List<string> values, int at)
    {
        // F parses an invariant-culture float and B a byte from 0 to 255, both at position at + i,
        // so a colour written as 1.0 is refused.
        float F(int i) => ParseFloat(values[at + i]);
        byte B(int i) => byte.TryParse(values[at + i], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte v)
            ? v : throw new InvalidDataException("Valeur de 0 à 255 attendue : « " + values[at + i] + " ».");

        switch (type)
        {
            case (int)VertexFormat.Half2:
            case (int)VertexFormat.Half4:
                for (int i = 0; i < (type == (int)VertexFormat.Half2 ? 2 : 4); i++)
                {
                    // Each value is converted to a half and written little endian in two bytes, so
                    // Half4 takes 8 bytes.
                    BinaryPrimitives.WriteHalfLittleEndian(o[(i * 2)..], (Half)F(i));
                }

                break;

            case (int)VertexFormat.Float:  //4, 8, 12 et 16 octets
            case (int)VertexFormat.Float2:
            case (int)VertexFormat.Float3:
            case (int)VertexFormat.Float4:
                // Values(type) gives the float count, and each float takes 4 little-endian bytes.
                for (int i = 0; i < VertexLayout.Values(type); i++)
                {
                    BinaryPrimitives.WriteSingleLittleEndian(o[(i * 4)..], F(i));
                }

                break;

            // Both formats store four raw bytes with no scaling.
            case (int)VertexFormat.Unorm4 or (int)VertexFormat.UByte4: //0 à 255
                for (int i = 0; i < 4; i++)
                {
                    o[i] = B(i);
                }

                break;

            case (int)VertexFormat.Dec4: //publié avec un facteur 127, dans [-1, 1]
                for (int i = 0; i < 4; i++)
                {
                    // Values are clamped, scaled and rounded to even, so 0.5 gives 63.5 and then
                    // 64, while -1 gives -127, stored as 0x81.
                    o[i] = (byte)(sbyte)Math.Round(Math.Clamp(F(i), -1, 1) * 127);
                }

                break;
        }
    }

    private static XmlSkeleton ReadSkeleton(XElement e)
    {
        // The four Unknown fields are copied as integers without interpretation.
        var skeleton = new XmlSkeleton
        {
            Unknown1C = (uint)Int(e, "Unknown1C"),
            Unknown50 = (uint)Int(e, "Unknown50"),
            Unknown54 = (uint)Int(e, "Unknown54"),
            Unknown58 = (uint)Int(e, "Unknown58"),
        };

        foreach (var item in e.Element("Bones")!.Elements("Item"))
        {
            ushort flags = 0;

            // Flags may mix names and numbers separated by commas, spaces or pipes; "RotX, TransY"
            // sets bits 0 and 5, giving 33, and None adds nothing.
            foreach (string flag in (item.Element("Flags")?.Value ?? "").Split([',', ' ', '|'], StringSplitOptions.RemoveEmptyEntries))
            {
                int index = Array.IndexOf(BoneFlagNames, flag);

                if (index >= 0)
                {
                    flags |= (ushort)(1 << index);
                }
                else if (flag != "None")
                {
                    // Any other token must be a number, which is OR-ed in, so an unknown name
                    // fails in ParseInt.
                    flags |= (ushort)ParseInt(flag);
                }
            }

            var rotation = Vec4(item.Element("Rotation"));

            // Index defaults to the bone's position in the list, parent and sibling default to -1
            // and scale to one, and the quaternion takes x, y, z and w from Rotation.
            skeleton.Bones.Add(new XmlBone
            {
                Name = item.Element("Name")?.Value.Trim() ?? "",
                Tag = (ushort)Int(item, "Tag"),
                Index = (short)Int(item, "Index", skeleton.Bones.Count),
                Parent = (short)Int(item, "ParentIndex", -1),
                Sibling = (short)Int(item, "SiblingIndex", -1),
                Flags = flags,
                Translation = Vec3(item, "Translation"),
                Rotation = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W),
                Scale = item.Element("Scale") is null ? Vector3.One : Vec3(item, "Scale"),
                TransformUnknown = Vec4(item.Element("TransformUnk")),
            });
        }

        int count = skeleton.Bones.Count;

        if (count > 32767)
        {
            throw new InvalidDataException("Squelette trop grand.");
        }

        foreach (var bone in skeleton.Bones)
        {
            // A parent must be -1 or an existing bone index; sibling and Index values are not
            // checked here.
            if (bone.Parent >= count || bone.Parent < -1)
            {
                throw new InvalidDataException($"Os {bone.Name} : parent {bone.Parent} inexistant.");
            }
        }

        return skeleton;
    }

    /// <summary>Les lumières sont conservées comme CodeWalker les écrit (le sens de chaque valeur ne sert pas au modèle).</summary>
    private static byte[] ReadLight(XElement e)
    {
        // Offsets not written below stay zero.
        var o = new byte[168];

        void F(int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(o.AsSpan(at), v);
        void V(int at, Vector3 v) { F(at, v.X); F(at + 4, v.Y); F(at + 8, v.Z); }
        void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(o.AsSpan(at), v);
        void Rgb(int at, string name)
        {
            var c = e.Element(name);
            o[at] = (byte)AttrInt(c, "r");
            o[at + 1] = (byte)AttrInt(c, "g");
            o[at + 2] = (byte)AttrInt(c, "b");
        }

        // A missing Type means Point. A name found at index 1 or above gives that index; otherwise
        // the text must be a number, so "3" gives 3 and an empty Type is refused.
        string type = e.Element("Type")?.Value.Trim() ?? "Point";
        int kind = Array.IndexOf(LightTypes, type);

        if (kind <= 0 && !int.TryParse(type, out kind))
        {
            throw new InvalidDataException("Type de lumière « " + type + " » inconnu.");
        }

        // Vectors take 12 bytes and colours 3, so Colour fills bytes 24 to 26 and Flashiness takes
        // byte 27.
        V(8, Vec3(e, "Position"));
        Rgb(24, "Colour");
        o[27] = (byte)Int(e, "Flashiness");
        F(28, Float(e, "Intensity"));
        U32(32, (uint)Int(e, "Flags"));
        BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(36), (ushort)Int(e, "BoneId"));
        o[38] = (byte)kind;
        o[39] = (byte)Int(e, "GroupId");
        U32(40, (uint)Int(e, "TimeFlags"));
        F(44, Float(e, "Falloff"));
        F(48, Float(e, "FalloffExponent"));
        V(52, Vec3(e, "CullingPlaneNormal"));
        F(64, Float(e, "CullingPlaneOffset"));
        o[68] = (byte)Int(e, "ShadowBlur");
        o[69] = (byte)Int(e, "Unknown45");
        BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(70), (ushort)Int(e, "Unknown46"));
        F(76, Float(e, "VolumeIntensity"));
        F(80, Float(e, "VolumeSizeScale"));
        Rgb(84, "VolumeOuterColour");
        o[87] = (byte)Int(e, "LightHash");
        F(88, Float(e, "VolumeOuterIntensity"));
        F(92, Float(e, "CoronaSize"));
        F(96, Float(e, "VolumeOuterExponent"));
        o[100] = (byte)Int(e, "LightFadeDistance");
        o[101] = (byte)Int(e, "ShadowFadeDistance");
        o[102] = (byte)Int(e, "SpecularFadeDistance");
        o[103] = (byte)Int(e, "VolumetricFadeDistance");
        F(104, Float(e, "ShadowNearClip"));
        F(108, Float(e, "CoronaIntensity"));
        F(112, Float(e, "CoronaZBias"));
        V(116, Vec3(e, "Direction"));
        V(128, Vec3(e, "Tangent"));
        F(140, Float(e, "ConeInnerAngle"));
        F(144, Float(e, "ConeOuterAngle"));
        V(148, Vec3(e, "Extent"));
        // The projected texture goes through Hash like shader names, and a missing element gives
        // 0.
        U32(160, Hash(e.Element("ProjectedTextureHash")?.Value));
        return o;
    }

    /// <summary>CodeWalker accepte le nombre brut après « hash_ », le JOAAT pour un texte quelconque ou le nombre lui-même.</summary>
    internal static uint Hash(string? text)
    {
        // The order of the tests matters. Text starting with a digit that fits a uint is taken as
        // is, so 123 gives 123. hash_1A gives 0x1A, that is 26. Anything else, such as 12abc, goes
        // to Joaat.Hash, and empty text gives 0.
        text = text?.Trim();

        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        if (char.IsAsciiDigit(text[0]) && uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint direct))
        {
            return direct;
        }

        if (text.StartsWith("hash_", StringComparison.OrdinalIgnoreCase) &&
            uint.TryParse(text.AsSpan(5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hex))
        {
            return hex;
        }

        return Joaat.Hash(text);
    }

    /// <summary>
    /// Splits on spaces, tabs and line breaks and drops empty entries, so runs of whitespace act as
    /// one separator.
    /// </summary>
    private static IEnumerable<string> Tokens(string text) =>
        text.Split((char[])[' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Invariant culture is always used, so 1.5 parses and 1,5 is refused.
    /// </summary>
    private static float ParseFloat(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value
            : throw new InvalidDataException("Nombre invalide : « " + text + " ».");

    /// <summary>
    /// Reads the value attribute of a child element. The fallback applies only when the element or
    /// attribute is missing; a value that is present but bad throws.
    /// </summary>
    private static float Float(XElement e, string name, float fallback = 0)
    {
        var attribute = e.Element(name)?.Attribute("value");
        return attribute is null ? fallback : ParseFloat(attribute.Value);
    }

    private static long Int(XElement e, string name, long fallback = 0)
    {
        var attribute = e.Element(name)?.Attribute("value");
        return attribute is null ? fallback : ParseInt(attribute.Value);
    }

    /// <summary>Accepte un nombre entier ou un décimal, alors tronqué.</summary>
    private static long ParseInt(string text)
    {
        // The text is tried as a long first; "3.7" then parses as a float and gives 3, and "-2.5"
        // gives -2.
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction))
            {
                throw new InvalidDataException("Nombre entier invalide : « " + text + " ».");
            }

            return (long)fraction;
        }

        return value;
    }

    /// <summary>
    /// Both attribute readers return 0 when the element or attribute is absent, which is why
    /// missing colours and vectors come out as zero.
    /// </summary>
    private static float AttrFloat(XElement? e, string name)
    {
        var attribute = e?.Attribute(name);
        return attribute is null ? 0 : ParseFloat(attribute.Value);
    }

    private static long AttrInt(XElement? e, string name)
    {
        var attribute = e?.Attribute(name);
        return attribute is null ? 0 : ParseInt(attribute.Value);
    }

    /// <summary>
    /// A missing element gives the zero vector.
    /// </summary>
    private static Vector3 Vec3(XElement e, string name)
    {
        var v = e.Element(name);
        return new Vector3(AttrFloat(v, "x"), AttrFloat(v, "y"), AttrFloat(v, "z"));
    }

    private static Vector4 Vec4(XElement? e) =>
        new(AttrFloat(e, "x"), AttrFloat(e, "y"), AttrFloat(e, "z"), AttrFloat(e, "w"));
}
