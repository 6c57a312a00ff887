/*
 * Turns a drawable resource held in a ResourceData buffer into XML through XmlText. It reads each
 * field at a fixed byte offset and follows 64-bit pointers with ResolveArray, which yields the
 * offset of the target record. WriteDrawable is the entry point: it writes the drawable's bounds,
 * LOD distances and flags, then descends into the shader group, skeleton, joint limits and the
 * model list of each LOD. These in turn descend into shaders, bones, geometries, vertex buffers
 * and index buffers. WriteBoundsAndLights is a separate entry for collision bounds and lights, and
 * the Output object passed down supplies shader names and collects embedded texture files.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;

namespace NodeRunner.Data.Native.Models;

internal static class DrawableXml
{
    /// <summary>
    /// Element names for the 16 vertex semantics, indexed by bit position in a vertex layout's flag
    /// word and by the 4-bit slot in its type word.
    /// </summary>
    internal static readonly string[] Semantics =
    [
        "Position", "BlendWeights", "BlendIndices", "Normal", "Colour0", "Colour1",
        "TexCoord0", "TexCoord1", "TexCoord2", "TexCoord3", "TexCoord4", "TexCoord5",
        "TexCoord6", "TexCoord7", "Tangent", "Binormal",
    ];

    /// <summary>
    /// Element names for the four LOD model lists, in the same order as the four model pointers at
    /// drawable offset 80.
    /// </summary>
    private static readonly string[] LodNames =
        ["DrawableModelsHigh", "DrawableModelsMedium", "DrawableModelsLow", "DrawableModelsVeryLow"];

    /// <summary>
    /// Suffixes for the LodDist and Flags elements, one per LOD in the same order.
    /// </summary>
    private static readonly string[] LodSuffixes = ["High", "Med", "Low", "Vlow"];

    /// <summary>
    /// Names for bits 0 to 15 of a bone's flag word; Flags prints any higher set bit by its numeric
    /// value.
    /// </summary>
    private static readonly string[] BoneFlagNames =
        ["RotX", "RotY", "RotZ", "LimitRotation", "TransX", "TransY", "TransZ", "LimitTranslation", "ScaleX", "ScaleY", "ScaleZ", "LimitScale", "Unk0", "Unk1", "Unk2", "Unk3"];

    /// <summary>
    /// Byte sizes of fixed records, passed to ResolveArray as element sizes when a pointer is
    /// followed.
    /// </summary>
    private const int ShaderGroupLength = 0x40;
    private const int ShaderLength = 0x30;
    private const int ModelLength = 0x30;
    private const int GeometryLength = 0x98;
    private const int VertexBufferLength = 0x80;
    private const int IndexBufferLength = 0x60;
    private const int SkeletonLength = 0x70;
    private const int BoneLength = 0x50;
    internal const int LightRecordLength = 0xA8;
    private const int LightLength = LightRecordLength;
    /// <summary>
    /// Byte offset 40; used for the texture name pointer in a texture record and also as a plain
    /// field offset in model and light records.
    /// </summary>
    private const int TextureNamePointer = 40;

    /// <summary>
    /// Carries the shader name catalog and the output folder down the write calls, and collects the
    /// name and bytes of each file produced for embedded textures.
    /// </summary>
    internal sealed class Output
    {
        public Output(ShaderNameCatalog names, string folder)
        {
            Names = names;
            Folder = folder;
            Files = [];
        }

        public ShaderNameCatalog Names { get; }
        public string Folder { get; }
        public List<(string Name, byte[] Data)> Files { get; }
    }

    /// <summary>
    /// Writes the drawable record at offset d; withName controls the Name element and withSkeleton
    /// lets a caller leave the skeleton out. Elements come in a fixed order: name, bounds, LOD
    /// distances and flags, then shader group, skeleton, joints and model lists, and each pointer
    /// section is left out entirely when its pointer is zero.
    /// </summary>
    internal static void WriteDrawable(XmlText xml, ResourceData res, int d, Output output, bool withName,
        bool withSkeleton = true)
    {
        if (withName)
        {
            // A zero name pointer writes Name with null text instead of reading a string.
            ulong name = res.UInt64(d + 168);
            xml.Text("Name", name == 0 ? null : res.Text(name, "nom du modèle"));
        }

        xml.Vector("BoundingSphereCenter", Vec3(res, d + 32));
        xml.Value("BoundingSphereRadius", Float(res, d + 44));
        xml.Vector("BoundingBoxMin", Vec3(res, d + 48));
        xml.Vector("BoundingBoxMax", Vec3(res, d + 64));
        // The four LOD distances are floats 4 bytes apart from d+112; for example i = 2 reads
        // d+120 into LodDistLow.
        for (int i = 0; i < 4; i++)
        {
            xml.Value("LodDist" + LodSuffixes[i], Float(res, d + 112 + i * 4));
        }

        // Each LOD flag takes a 4-byte slot from d+128, but only the first byte of each slot is
        // read.
        for (int i = 0; i < 4; i++)
        {
            xml.Value("Flags" + LodSuffixes[i], res.Byte(d + 128 + i * 4));
        }

        ulong shaderGroup = res.UInt64(d + 0x10);
        if (shaderGroup != 0)
        {
            WriteShaderGroup(xml, res, res.ResolveArray(shaderGroup, 1, ShaderGroupLength, "groupe de shaders"),
                output);
        }

        if (withSkeleton)
        {
            ulong skeleton = res.UInt64(d + 24);
            if (skeleton != 0)
            {
                WriteSkeleton(xml, res, res.ResolveArray(skeleton, 1, SkeletonLength, "squelette"));
            }
        }

        ulong joints = res.UInt64(d + 144);
        if (joints != 0)
        {
            WriteJoints(xml, res, res.ResolveArray(joints, 1, ShaderGroupLength, "limites des articulations"));
        }

        // LOD model-list pointers sit 8 bytes apart from d+80, each leading to a 16-byte list
        // header; a missing LOD produces no element at all, not an empty one.
        for (int lod = 0; lod < 4; lod++)
        {
            ulong models = res.UInt64(d + 80 + lod * 8);
            if (models != 0)
            {
                WriteModels(xml, res, res.ResolveArray(models, 1, 0x10, "liste des modèles"), LodNames[lod], output);
            }
        }
    }

    /// <summary>
    /// Writes collision bounds from the pointer at d+200 and the light array whose 16-bit count is
    /// at d+184 and pointer at d+176.
    /// </summary>
    internal static void WriteBoundsAndLights(XmlText xml, ResourceData res, int d)
    {
        ulong bounds = res.UInt64(d + 200);
        if (bounds != 0)
        {
            YbnXml.WriteBound(xml, res, res.ResolveArray(bounds, 1, SkeletonLength, "collision"), "Bounds", null, false);
        }

        int lightCount = res.UInt16(d + 184);
        if (lightCount > 0)
        {
            ulong lightsPointer = res.UInt64(d + 176);
            if (lightsPointer != 0)
            {
                WriteLights(xml, res, res.ResolveArray(lightsPointer, lightCount, LightLength, "lumières"), lightCount);
                // Returning here skips the empty Lights element below, which is written only when
                // the count or the pointer is zero.
                return;
            }
        }

        xml.Empty("Lights");
    }

    /// <summary>
    /// Writes the shader group at g: an optional embedded texture dictionary from the pointer at
    /// g+8, then the shaders listed by the pointer at g+16 with a 16-bit count at g+24.
    /// </summary>
    private static void WriteShaderGroup(XmlText xml, ResourceData res, int g, Output output)
    {
        xml.Open("ShaderGroup");
        ulong embedded = res.UInt64(g + 8);
        if (embedded != 0)
        {
            // Embedded textures are written through YtdXml, which receives the output folder and
            // Files list; with no embedded pointer the TextureDictionary element is omitted.
            List<XmlTexture> textures = YtdReader.ReadWithSettings(res,
                res.ResolveArray(embedded, 1, ShaderGroupLength, "textures intégrées"));
            if (textures.Count == 0)
            {
                xml.Empty("TextureDictionary");
            }
            else
            {
                xml.Open("TextureDictionary");
                YtdXml.WriteTextures(xml, textures, output.Folder, output.Files);
                xml.Close("TextureDictionary");
            }
        }

        int shaderCount = res.UInt16(g + 24);
        if (shaderCount == 0 || res.UInt64(g + 16) == 0)
        {
            xml.Empty("Shaders");
        }
        else
        {
            int list = res.ResolveArray(res.UInt64(g + 16), shaderCount, 8, "liste des shaders");
            xml.Open("Shaders");
            for (int i = 0; i < shaderCount; i++)
            {
                // A null shader pointer still gets an empty Item, so each Item keeps its position
                // in the list.
                if (res.UInt64(list + i * 8) == 0)
                {
                    xml.Empty("Item");
                }
                else
                {
                    xml.Open("Item");
                    WriteShader(xml, res,
                        res.ResolveArray(res.UInt64(list + i * 8), 1, ShaderLength, "shader"), output.Names);
                    xml.Close("Item");
                }
            }

            xml.Close("Shaders");
        }

        xml.Close("ShaderGroup");
    }

    /// <summary>
    /// Writes one shader: the name and file name hashes resolved through the catalog, the render
    /// bucket, and, only if the parameter pointer at s is non-zero, a Parameters element.
    /// </summary>
    private static void WriteShader(XmlText xml, ResourceData res, int s, ShaderNameCatalog names)
    {
        xml.Text("Name", HashText(res.UInt32(s + 8), names));
        xml.Text("FileName", HashText(res.UInt32(s + 24), names));
        xml.Value("RenderBucket", res.Byte(s + 17));
        if (res.UInt64(s) == 0)
        {
            return;
        }

        // Parameter records are 16 bytes each, and their 32-bit name hashes follow at typeOffset
        // bytes from the block start, so the block is resolved as typeOffset + 4 × count bytes;
        // for example, 3 parameters with typeOffset 48 resolve 60 bytes and read hashes at 48, 52
        // and 56.
        int parameterCount = res.Byte(s + 16);
        int typeOffset = res.UInt16(s + 20);
        int parameters = res.ResolveArray(res.UInt64(s), Math.Max(1, typeOffset + parameterCount * 4), 1,
            "paramètres du shader");
        xml.Open("Parameters");
        for (int j = 0; j < parameterCount; j++)
        {
            int p = parameters + j * 16;
            int type = res.Byte(p);
            uint hash = res.UInt32(parameters + typeOffset + j * 4);
            // An unknown parameter name falls back to the decimal hash, unlike the hex form that
            // HashText uses.
            string name = names[hash] ?? hash.ToString(CultureInfo.InvariantCulture);
            ulong valuePointer = res.UInt64(p + 8);
            // The header is built as raw attribute text, so the name is escaped here; type 0 is a
            // texture, 1 a single vector, and any other value is the number of vectors in an
            // array.
            string header = $"name=\"{XmlText.Escape(name)}\" type=\"{(type == 0 ? "Texture" : type == 1 ? "Vector" : "Array")}\"";
            if (type == 0)
            {
                ulong tex = valuePointer;
                // A texture parameter's value points at a texture record whose name pointer is at
                // offset 40; a null pointer writes an empty Item.
                int textureRecord = tex == 0 ? -1 : res.ResolveArray(tex, 1, ShaderLength, "texture du shader");
                string texture = textureRecord < 0
                    ? null
                    : res.Text(res.UInt64(textureRecord + TextureNamePointer), "nom de texture");
                if (texture is null)
                {
                    xml.Empty("Item", header);
                }
                else
                {
                    xml.Open("Item", header);
                    xml.Text("Name", texture);
                    xml.Close("Item");
                }
            }
            else if (valuePointer == 0)
            {
                xml.Empty("Item", header);
            }
            else
            {
                // Non-texture values are arrays of 16-byte float vectors whose length equals the
                // type byte; for type 3, three Value children are written.
                int values = res.ResolveArray(valuePointer, type, 16, "valeurs du shader");
                if (type == 1)
                {
                    xml.Empty("Item", $"{header} {Vector4Attributes(Vec4(res, values))}");
                }
                else
                {
                    xml.Open("Item", header);
                    for (int i = 0; i < type; i++)
                    {
                        xml.Empty("Value", Vector4Attributes(Vec4(res, values + i * 16)));
                    }

                    xml.Close("Item");
                }
            }
        }

        xml.Close("Parameters");
    }

    /// <summary>
    /// Zero maps to an empty string; an unknown hash becomes hash_ plus 8 uppercase hex digits, so
    /// 0x1A2B becomes hash_00001A2B.
    /// </summary>
    private static string HashText(uint hash, ShaderNameCatalog names)
        => hash == 0 ? "" : names[hash] ?? $"hash_{hash:X8}";

    /// <summary>
    /// Writes the skeleton at k: four raw 32-bit fields, then the bone table, but only if the
    /// 16-bit count at k+94 and the pointer at k+32 are both non-zero.
    /// </summary>
    private static void WriteSkeleton(XmlText xml, ResourceData res, int k)
    {
        xml.Open("Skeleton");
        xml.Value("Unknown1C", res.UInt32(k + 28));
        xml.Value("Unknown50", res.UInt32(k + 80));
        xml.Value("Unknown54", res.UInt32(k + 84));
        xml.Value("Unknown58", res.UInt32(k + 88));
        int boneCount = res.UInt16(k + 94);
        if (boneCount > 0)
        {
            ulong bones = res.UInt64(k + 32);
            if (bones != 0)
            {
                int table = res.ResolveArray(bones, boneCount, 0x50, "os");
                // The table at k+48 is optional and holds one 64-byte block of 16 floats per bone;
                // without it TransformUnk is zero for every bone.
                bool globals = res.UInt64(k + 48) != 0;
                int transforms = globals
                    ? res.ResolveArray(res.UInt64(k + 48), boneCount, 0x40, "positions des os")
                    : -1;
                xml.Open("Bones");
                for (int i = 0; i < boneCount; i++)
                {
                    int bone = table + i * 0x50;
                    xml.Open("Item");
                    // Bone record layout: rotation at 0, translation at 16, scale at 32, sibling
                    // and parent indices at 48 and 50, name pointer at 56, flags at 64, index at
                    // 66 and tag at 68.
                    ulong name = res.UInt64(bone + 56);
                    xml.Text("Name", name == 0 ? null : res.Text(name, "nom d'os"));
                    xml.Value("Tag", res.UInt16(bone + 68));
                    xml.Value("Index", res.Int16(bone + 66));
                    xml.Value("ParentIndex", res.Int16(bone + 50));
                    xml.Value("SiblingIndex", res.Int16(bone + 48));
                    xml.Text("Flags", Flags(res.UInt16(bone + 64), BoneFlagNames, "None"));
                    xml.Vector("Translation", Vec3(res, bone + 16));
                    xml.Vector("Rotation", Vec4(res, bone));
                    xml.Vector("Scale", Vec3(res, bone + 32));
                    // TransformUnk takes the last float of each 16-byte row of the bone's block;
                    // for bone 2 the first read is at transforms + 128 + 12.
                    Vector4 transform = globals
                        ? new Vector4(Float(res, transforms + i * 0x40 + 12), Float(res, transforms + i * 0x40 + 28),
                            Float(res, transforms + i * 0x40 + 44), Float(res, transforms + i * 0x40 + 60))
                        : Vector4.Zero;
                    xml.Vector("TransformUnk", transform);
                    xml.Close("Item");
                }

                xml.Close("Bones");
            }
        }

        xml.Close("Skeleton");
    }

    /// <summary>
    /// Writes rotation limits (count at j+48, pointer at j+16, 0xC0-byte records) and translation
    /// limits (count at j+50, pointer at j+24, 0x40-byte records).
    /// </summary>
    private static void WriteJoints(XmlText xml, ResourceData res, int j)
    {
        xml.Open("Joints");
        int rotationCount = res.UInt16(j + 48);
        ulong rotations = res.UInt64(j + 16);
        if (rotations != 0)
        {
            // A non-zero pointer with a zero count is not resolved; -1 is passed, and WriteLimits
            // writes an empty element without using it. A zero pointer omits the element.
            int table = rotationCount == 0 ? -1 : res.ResolveArray(rotations, rotationCount, 0xC0, "limites de rotation");
            WriteLimits(xml, res, "RotationLimits", table, rotationCount, 0xC0, true);
        }

        int translationCount = res.UInt16(j + 50);
        ulong translations = res.UInt64(j + 24);
        if (translations != 0)
        {
            int table = translationCount == 0
                ? -1
                : res.ResolveArray(translations, translationCount, 0x40, "limites de déplacement");
            WriteLimits(xml, res, "TranslationLimits", table, translationCount, 0x40, false);
        }

        xml.Close("Joints");
    }

    /// <summary>
    /// Writes count records of size bytes starting at offset at; rotation and translation records
    /// keep the bone ID and the min and max vectors at different offsets.
    /// </summary>
    private static void WriteLimits(XmlText xml, ResourceData res, string name, int at, int count, int size, bool rotation)
    {
        if (count == 0)
        {
            xml.Empty(name);
            return;
        }

        xml.Open(name);
        for (int i = 0; i < count; i++)
        {
            int record = at + i * size;
            xml.Open("Item");
            if (rotation)
            {
                xml.Value("BoneId", res.UInt16(record + 8));
                xml.Value("UnknownA", res.UInt16(record + 10));
                xml.Vector("Min", Vec3(res, record + 0x5C));
                xml.Vector("Max", Vec3(res, record + 0x68));
            }
            else
            {
                // Translation records read the bone ID as 32 bits, whereas rotation records read
                // it as 16 bits.
                xml.Value("BoneId", res.UInt32(record + 8));
                xml.Vector("Min", Vec3(res, record + 32));
                xml.Vector("Max", Vec3(res, record + 48));
            }

            xml.Close("Item");
        }

        xml.Close(name);
    }

    /// <summary>
    /// The list header holds the model pointer array at offset 0 and a 16-bit count at offset 8; a
    /// zero count or pointer writes an empty element named for the LOD.
    /// </summary>
    private static void WriteModels(XmlText xml, ResourceData res, int header, string name, Output output)
    {
        int modelCount = res.UInt16(header + 8);
        if (modelCount == 0 || res.UInt64(header) == 0)
        {
            xml.Empty(name);
            return;
        }

        int list = res.ResolveArray(res.UInt64(header), modelCount, 8, "modèles");
        xml.Open(name);
        for (int i = 0; i < modelCount; i++)
        {
            // Null model pointers become empty Items so that list positions are kept.
            if (res.UInt64(list + i * 8) == 0)
            {
                xml.Empty("Item");
            }
            else
            {
                xml.Open("Item");
                WriteModel(xml, res, res.ResolveArray(res.UInt64(list + i * 8), 1, ModelLength, "modèle"));
                xml.Close("Item");
            }
        }

        xml.Close(name);
    }

    /// <summary>
    /// Writes one model: fields unpacked from the 32-bit word at m+40 and the 16-bit word at m+44,
    /// then its geometries.
    /// </summary>
    private static void WriteModel(XmlText xml, ResourceData res, int m)
    {
        // meta is split by bytes: bits 0–7 give Unknown1, bits 8–15 HasSkin and bits 24–31
        // BoneIndex, so 0x05000100 yields 0, 1 and 5, while bits 16–23 are not written. flags
        // splits into a low-byte RenderMask and a high-byte Flags.
        uint meta = res.UInt32(m + TextureNamePointer);
        ushort flags = res.UInt16(m + 44);
        xml.Value("RenderMask", flags & 0xFF);
        xml.Value("Flags", flags >> 8);
        xml.Value("HasSkin", meta >> 8 & 0xFF);
        xml.Value("BoneIndex", meta >> 24);
        xml.Value("Unknown1", meta & 0xFF);
        int count = res.UInt16(m + 16);
        if (count == 0 || res.UInt64(m + 8) == 0)
        {
            xml.Empty("Geometries");
            return;
        }

        // Geometry pointers at m+8 and their 16-bit shader indices at m+32 are parallel arrays of
        // count entries.
        int items = res.ResolveArray(res.UInt64(m + 8), count, 8, "géométries");
        int shaders = res.ResolveArray(res.UInt64(m + 32), count, 2, "shaders des géométries");
        ulong boundsPointer = res.UInt64(m + 24);
        // Bounding boxes are 32 bytes each, min then max as Vec4. With more than one geometry the
        // array holds one extra leading box, which is skipped: for 3 geometries, 4 boxes are
        // resolved and geometry 0 reads the second. Without a box pointer, zero vectors are
        // written.
        int bounds = boundsPointer == 0 ? -1 : res.ResolveArray(boundsPointer, count + (count > 1 ? 1 : 0), 32, "boîtes")
            + (count > 1 ? 32 : 0);
        xml.Open("Geometries");
        for (int i = 0; i < count; i++)
        {
            xml.Open("Item");
            xml.Value("ShaderIndex", res.UInt16(shaders + 2 * i));
            xml.Vector("BoundingBoxMin", bounds < 0 ? Vector4.Zero : Vec4(res, bounds + 32 * i));
            xml.Vector("BoundingBoxMax", bounds < 0 ? Vector4.Zero : Vec4(res, bounds + 32 * i + 16));
            WriteGeometry(xml, res, res.ResolveArray(res.UInt64(items + i * 8), 1, GeometryLength, "géométrie"));
            xml.Close("Item");
        }

        xml.Close("Geometries");
    }

    /// <summary>
    /// Writes a geometry's bone ID list, vertex buffer and index buffer, each only when its pointer
    /// is non-zero.
    /// </summary>
    private static void WriteGeometry(XmlText xml, ResourceData res, int g)
    {
        int boneCount = res.UInt16(g + 114);
        if (boneCount > 0)
        {
            ulong bonePointer = res.UInt64(g + 104);
            if (bonePointer != 0)
            {
                int at = res.ResolveArray(bonePointer, boneCount, 2, "os de la géométrie");
                // Bone IDs are 16-bit values joined with a comma and a space, as in "3, 7, 12".
                var row = new System.Text.StringBuilder();
                for (int i = 0; i < boneCount; i++)
                {
                    row.Append(i > 0 ? ", " : "").Append(res.UInt16(at + 2 * i));
                }

                xml.Text("BoneIDs", row.ToString());
            }
        }

        ulong vertexPointer = res.UInt64(g + 24);
        if (vertexPointer != 0)
        {
            int vb = res.ResolveArray(vertexPointer, 1, VertexBufferLength, "sommets");
            // The layout record holds a 32-bit flag word at 0, with one bit per entry of
            // Semantics, and a 64-bit type word at 8 carrying a 4-bit component type per semantic
            // slot.
            int layout = res.ResolveArray(res.UInt64(vb + 48), 1, 0x10, "format des sommets");
            uint flags = res.UInt32(layout);
            ulong types = res.UInt64(layout + 8);
            // stride is the byte distance between vertices; WriteVertices steps by it from one
            // vertex to the next but walks the components inside a vertex by their own sizes.
            int stride = res.UInt16(vb + 8);
            int vertexCount = (int)res.UInt32(vb + 24);
            xml.Open("VertexBuffer");
            xml.Value("Flags", res.UInt16(vb + 10));
            // The layout type is written by name for known type words and otherwise as a decimal
            // number.
            xml.Open("Layout", "type=\"" + LayoutName(types) + "\"");
            for (int i = 0; i < 16; i++)
            {
                if ((flags >> i & 1) != 0)
                {
                    xml.Empty(Semantics[i]);
                }
            }

            xml.Close("Layout");
            ulong data1 = res.UInt64(vb + 16);
            ulong data2 = res.UInt64(vb + 32);
            if (data1 != 0)
            {
                WriteVertices(xml, "Data", res, res.ResolveArray(data1, vertexCount, stride, "sommets"),
                    vertexCount, stride, flags, types);
            }

            // Data2 is written only when its pointer is non-zero and differs from the first
            // stream, so a shared buffer is emitted once.
            if (data2 != 0 && data2 != data1)
            {
                WriteVertices(xml, "Data2", res, res.ResolveArray(data2, vertexCount, stride, "sommets"),
                    vertexCount, stride, flags, types);
            }

            xml.Close("VertexBuffer");
        }

        ulong indexPointer = res.UInt64(g + 56);
        if (indexPointer != 0)
        {
            // Index buffers hold a 32-bit index count at ib+8 and a pointer at ib+16 to 16-bit
            // indices.
            int ib = res.ResolveArray(indexPointer, 1, IndexBufferLength, "triangles");
            int count = (int)res.UInt32(ib + 8);
            int indices = res.ResolveArray(res.UInt64(ib + 16), count, 2, "triangles");
            xml.Open("IndexBuffer");
            var row = new string[count];
            for (int i = 0; i < count; i++)
            {
                row[i] = res.UInt16(indices + 2 * i).ToString(CultureInfo.InvariantCulture);
            }

            // Up to 24 indices go on one text line; more are split into lines of 24, so 50 indices
            // give lines of 24, 24 and 2.
            if (count == 0)
            {
                xml.Empty("Data");
            }
            else if (count <= 24)
            {
                xml.Text("Data", string.Join(" ", row));
            }
            else
            {
                xml.Lines("Data", null, row.Chunk(24).Select(row => string.Join(" ", row)));
            }

            xml.Close("IndexBuffer");
        }
    }

    /// <summary>
    /// Maps four known layout type words to names; any other word is written as its decimal value.
    /// </summary>
    internal static string LayoutName(ulong types) => types switch
    {
        0x7755555555996996 => "GTAV1",
        0x030000000199A006 => "GTAV2",
        0x0300000001996006 => "GTAV3",
        0x7655555555996996 => "GTAV4",
        _ => types.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Writes one text row per vertex. For each set bit c of flags, the nibble at bit 4c of types
    /// selects the component type, whose bytes at p are formatted by AppendComponent. Components
    /// are separated by three spaces, and p advances by VertexLayout.Size so the next component
    /// starts right after.
    /// </summary>
    private static void WriteVertices(XmlText xml, string name, ResourceData res, int at, int count, int stride,
        uint flags, ulong types)
    {
        var rows = new string[count];
        var row = new System.Text.StringBuilder();
        for (int i = 0; i < count; i++)
        {
            row.Clear();
            int p = at + i * stride;
            for (int c = 0; c < 16; c++)
            {
                // Unset bits contribute neither text nor bytes, so components appear in bit order.
                if ((flags >> c & 1) == 0)
                {
                    continue;
                }

                int type = (int)(types >> c * 4 & 0xF);
                if (row.Length > 0)
                {
                    row.Append("   ");
                }

                AppendComponent(row, res.Bytes(p, VertexLayout.Size(type)), type);
                p += VertexLayout.Size(type);
            }

            rows[i] = row.ToString();
        }

        xml.Lines(name, null, rows);
    }

    /// <summary>
    /// Formats one component's bytes by type: 1 and 3 are 2 or 4 half floats; 2 and 5–7 are
    /// VertexLayout.Values floats; 8 and 9 are four unsigned bytes; 10 is four signed bytes scaled
    /// to about -1..1.
    /// </summary>
    private static void AppendComponent(System.Text.StringBuilder row, ReadOnlySpan<byte> b, int type)
    {
        switch (type)
        {
            case 1:
            case 3:
                for (int i = 0; i < (type == 1 ? 2 : 4); i++)
                {
                    row.Append(i > 0 ? " " : "").Append(XmlText.Number((float)BinaryPrimitives.ReadHalfLittleEndian(b[(i * 2)..])));
                }

                break;
            case 2:
            case 5:
            case 6:
            case 7:
                for (int i = 0; i < VertexLayout.Values(type); i++)
                {
                    row.Append(i > 0 ? " " : "").Append(XmlText.Number(BinaryPrimitives.ReadSingleLittleEndian(b[(i * 4)..])));
                }

                break;
            case 8:
            case 9:
                for (int i = 0; i < 4; i++)
                {
                    row.Append(i > 0 ? " " : "").Append(b[i]);
                }

                break;
            // Type 4, and any type not listed, appends nothing, although the separator before it
            // has already been written.
            case 4:
                break;
            // Type 10 divides each signed byte by 127, so 0x81 (-127) gives -1 and 0x7F gives 1.
            case 10:
                for (int i = 0; i < 4; i++)
                {
                    row.Append(i > 0 ? " " : "").Append(XmlText.Number((sbyte)b[i] / 127f));
                }

                break;
        }
    }

    /// <summary>
    /// Writes count light records of 0xA8 bytes from offset at; elements follow a fixed order that
    /// does not match byte order, so ShadowBlur at offset 68 is written after the fade distances.
    /// </summary>
    internal static void WriteLights(XmlText xml, ResourceData res, int at, int count)
    {
        xml.Open("Lights");
        for (int i = 0; i < count; i++)
        {
            int light = at + i * LightLength;
            xml.Open("Item");
            xml.Vector("Position", Vec3(res, light + 8));
            // Colours are three bytes written as r, g and b attributes.
            xml.Empty("Colour", $"r=\"{res.Byte(light + 24)}\" g=\"{res.Byte(light + 25)}\" b=\"{res.Byte(light + 26)}\"");
            xml.Value("Flashiness", res.Byte(light + 27));
            xml.Value("Intensity", Float(res, light + 28));
            xml.Value("Flags", res.UInt32(light + 32));
            xml.Value("BoneId", res.UInt16(light + 36));
            byte type = res.Byte(light + 38);
            // Types 1, 2 and 4 are written by name; any other value is written as its number.
            xml.Text("Type", type switch
            {
                1 => "Point",
                2 => "Spot",
                4 => "Capsule",
                _ => type.ToString(CultureInfo.InvariantCulture),
            });
            xml.Value("GroupId", res.Byte(light + 39));
            xml.Value("TimeFlags", res.UInt32(light + TextureNamePointer));
            xml.Value("Falloff", Float(res, light + 44));
            xml.Value("FalloffExponent", Float(res, light + 48));
            xml.Vector("CullingPlaneNormal", Vec3(res, light + 52));
            xml.Value("CullingPlaneOffset", Float(res, light + 0x40));
            xml.Value("Unknown45", res.Byte(light + 69));
            xml.Value("Unknown46", res.UInt16(light + 70));
            xml.Value("VolumeIntensity", Float(res, light + 76));
            xml.Value("VolumeSizeScale", Float(res, light + 0x50));
            xml.Empty("VolumeOuterColour", $"r=\"{res.Byte(light + 84)}\" g=\"{res.Byte(light + 85)}\" b=\"{res.Byte(light + 86)}\"");
            xml.Value("LightHash", res.Byte(light + 87));
            xml.Value("VolumeOuterIntensity", Float(res, light + 88));
            xml.Value("CoronaSize", Float(res, light + 92));
            xml.Value("VolumeOuterExponent", Float(res, light + 0x60));
            xml.Value("LightFadeDistance", res.Byte(light + 100));
            xml.Value("ShadowBlur", res.Byte(light + 68));
            xml.Value("ShadowFadeDistance", res.Byte(light + 101));
            xml.Value("SpecularFadeDistance", res.Byte(light + 102));
            xml.Value("VolumetricFadeDistance", res.Byte(light + 103));
            xml.Value("ShadowNearClip", Float(res, light + 104));
            xml.Value("CoronaIntensity", Float(res, light + 108));
            xml.Value("CoronaZBias", Float(res, light + 112));
            xml.Vector("Direction", Vec3(res, light + 116));
            xml.Vector("Tangent", Vec3(res, light + 128));
            xml.Value("ConeInnerAngle", Float(res, light + 140));
            xml.Value("ConeOuterAngle", Float(res, light + 144));
            xml.Vector("Extent", Vec3(res, light + 148));
            uint projectedTexture = res.UInt32(light + 160);
            // A zero projected texture hash writes an empty string; any other value writes hash_
            // plus 8 hex digits.
            xml.Text("ProjectedTextureHash", projectedTexture == 0 ? "" : $"hash_{projectedTexture:X8}");
            xml.Close("Item");
        }

        xml.Close("Lights");
    }

    /// <summary>
    /// Lists the names of set bits, lowest first, joined by a comma and a space; bits past the
    /// names array appear as their numeric value, and zero returns none. For example, 0x10005 with
    /// BoneFlagNames gives "RotX, RotZ, 65536".
    /// </summary>
    private static string Flags(uint flags, string[] names, string none)
    {
        if (flags == 0)
        {
            return none;
        }

        var row = new List<string>();
        for (int i = 0; i < 32; i++)
        {
            if ((flags & 1 << i) != 0)
            {
                row.Add(i < names.Length ? names[i] : (1u << i).ToString(CultureInfo.InvariantCulture));
            }
        }

        return string.Join(", ", row);
    }

    /// <summary>
    /// Formats a vector as x, y, z and w attributes using XmlText.Number.
    /// </summary>
    internal static string Vector4Attributes(Vector4 v)
        => $"x=\"{XmlText.Number(v.X)}\" y=\"{XmlText.Number(v.Y)}\" z=\"{XmlText.Number(v.Z)}\" w=\"{XmlText.Number(v.W)}\"";

    /// <summary>
    /// Reinterprets the 32-bit word at offset as an IEEE single, without numeric conversion.
    /// </summary>
    internal static float Float(ResourceData res, int offset) => BitConverter.UInt32BitsToSingle(res.UInt32(offset));

    /// <summary>
    /// Reads three consecutive floats at o, o+4 and o+8.
    /// </summary>
    internal static Vector3 Vec3(ResourceData res, int o)
        => new(Float(res, o), Float(res, o + 4), Float(res, o + 8));

    internal static Vector4 Vec4(ResourceData res, int o)
        => new(Float(res, o), Float(res, o + 4), Float(res, o + 8), Float(res, o + 12));
}
