/*
 * Serializes an XmlDrawable into a paged resource image through ResourceBuilder. Build adds the
 * fixed-size drawable header first, then the texture dictionary, the shader group with its
 * parameters, the skeleton, the LOD model lists, the lights and the embedded bound, patching each
 * one's pointer into the header at a fixed offset. Blocks come from builder.Add, String and
 * AddRelocated, and links between them go through Pointer calls that name a target block and,
 * optionally, an offset inside it. Model lists are laid out in two passes that share ModelParts,
 * so sizing and writing always agree.
 */
using System.Buffers.Binary;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;

namespace NodeRunner.Data.Native.Models;

/// <summary>
/// Assembles a page-based YDR resource, the counterpart of <see cref="YdrReader"/>. The section layout is
/// fixed: drawable → shader group → shaders → parameters → textures, skeleton, then models, geometries,
/// vertex buffers, vertex data and indices.
/// </summary>
internal static class YdrBuilder
{
    const int Version = 165;

    const uint DrawableVft = 0x40573178;
    const uint ShaderGroupVft = 0x40613940;
    const uint SkeletonVft = 0x40613CA0;
    const uint TextureReferenceVft = 0x4061A8F8;
    const uint ModelVft = 0x40610AB8;
    const uint GeometryVft = 0x40618898;
    const uint VertexBufferVft = 0x4061D418;
    const uint IndexBufferVft = 0x40613238;

    const int DrawableLength = 208;
    const int ShaderLength = 48;
    const int TextureReferenceLength = 80;
    const int GeometryLength = 152;

    const uint NoValue = 0x7F800001;

    public static byte[] Build(XmlDrawable x)
    {
        var builder = new ResourceBuilder();

        // The header is added before everything else and filled in piece by piece as the other
        // blocks are created.
        var drawable = builder.Add(DrawableLength);
        drawable.U32(0, DrawableVft);
        drawable.U32(4, 1);

        // Maps a texture name hash to its block in the drawable's own dictionary. It stays empty
        // when there are no textures, so every texture parameter falls back to a standalone
        // reference.
        var dictionary = new Dictionary<uint, ResourceBuilder.Block>();
        ResourceBuilder.Block? textureDictionary = null;
        if (x.Textures.Count > 0)
        {
            (textureDictionary, dictionary) = YtdBuilder.WriteDictionary(builder, x.Textures);
        }

        var shaderGroup = WriteShaderGroup(builder, x.Shaders, textureDictionary, dictionary);
        builder.Pointer(drawable, 16, shaderGroup);

        if (x.Skeleton is { } skeleton)
        {
            builder.Pointer(drawable, 24, WriteSkeleton(builder, skeleton));
        }

        drawable.Vec3(32, x.SphereCenter);
        drawable.F32(32 + 12, x.SphereRadius);
        drawable.Vec3(48, x.BoxMin);
        drawable.U32(60, NoValue);
        drawable.Vec3(64, x.BoxMax);
        drawable.U32(64 + 12, NoValue);

        // lodOffset is the total byte length of the model-list block, not the offset of one LOD.
        var (models, bases, lodOffset) = WriteModels(builder, x);

        // Per LOD, the list pointer goes at 80 + 8·lod, the distance at 112 + 4·lod and the flags
        // at 128 + 4·lod. A LOD with no models gets no pointer but still gets its distance and
        // flags.
        for (var lod = 0; lod < 4; lod++)
        {
            if (bases[lod] >= 0)
            {
                builder.Pointer(drawable, TextureReferenceLength + lod * 8, models, bases[lod]);
            }

            drawable.F32(TextureReferenceLength + 32 + lod * 4, x.LodDistances[lod]);
            // ORs the render masks of all models in this LOD into bits 8–15 of its flag word. For
            // example, masks 0x01 and 0x04 with flags 0x02 give 0x0502.
            var mask = 0;
            foreach (var model in x.Models[lod])
            {
                mask |= model.RenderMask;
            }
            drawable.U32(TextureReferenceLength + 48 + lod * 4, x.LodFlags[lod] | ((uint)mask << 8));
        }

        // Length in 16-byte units, rounded up. For example, 280 bytes gives (280 + 15) / 16 = 18.
        drawable.U16(154, (lodOffset + 15) / 16);
        builder.Pointer(drawable, 160, models);

        // Appends the ".#dr" suffix unless the name already ends with it, ignoring case.
        var name = x.Name.EndsWith(".#dr", StringComparison.OrdinalIgnoreCase) ? x.Name : x.Name + ".#dr";
        builder.Pointer(drawable, 168, builder.String(name));

        if (x.Lights.Count > 0)
        {
            // Flattens every light's bytes into one contiguous block. The light count is written
            // twice, at 184 and 186.
            var lights = builder.Add([.. x.Lights.SelectMany(l => l)]);
            builder.Pointer(drawable, 176, lights);
            drawable.U16(184, x.Lights.Count);
            drawable.U16(186, x.Lights.Count);
        }

        if (x.Bound is { } bound)
        {
            // This first BuildEmbedded call only measures the block. AddRelocated later calls the
            // lambda with an address, so BuildEmbedded's output length must not depend on the
            // address it is given.
            var length = YbnBuilder.BuildEmbedded(bound, 0x50000000UL).Length;
            builder.Pointer(drawable, 200, builder.AddRelocated(length,
                address => YbnBuilder.BuildEmbedded(bound, address)));
        }

        return builder.Build(Version);
    }

    /// <summary>Shader group: the container, the per-shader pointers, and the shaders it owns.</summary>
    static ResourceBuilder.Block WriteShaderGroup(ResourceBuilder builder, List<XmlShader> shaders,
        ResourceBuilder.Block? textureDictionary, Dictionary<uint, ResourceBuilder.Block> dictionary)
    {
        var shaderCount = shaders.Count;
        // Since & binds looser than +, this rounds 8·n up to a multiple of 16 after a 64-byte
        // header. For example, 3 shaders give 64 + 32 = 96, and the group length is 96 + 3·48 =
        // 240, stored as 15 at offset 48.
        var pointerArea = 64 + (8 * shaderCount + 15 & ~15);
        var groupLength = pointerArea + ShaderLength * shaderCount;

        var group = builder.Add(groupLength);
        group.U32(0, ShaderGroupVft);
        group.U32(4, 1);
        builder.Pointer(group, 8, textureDictionary);
        if (shaderCount > 0)
        {
            // The pointer array starts at offset 64 of the group itself. The shaders follow at
            // pointerArea, and each one is linked from its array slot below.
            builder.Pointer(group, 16, group, 64);
        }
        group.U16(24, shaderCount);
        group.U16(26, shaderCount);
        group.U32(48, (uint)(groupLength / 16));

        for (var index = 0; index < shaderCount; index++)
        {
            var shaderOffset = pointerArea + ShaderLength * index;
            builder.Pointer(group, 64 + 8 * index, group, shaderOffset);

            var shader = shaders[index];
            var parameters = shader.Parameters;
            // dataSize counts vectors across all parameters. parameterSize covers the 16-byte
            // headers plus 16 bytes per vector.
            var dataSize = parameters.Sum(p => p.Values.Length);
            var parameterSize = 16 * parameters.Count + 16 * dataSize;
            // For example, one texture parameter and one single-vector parameter give
            // parameterSize 2·16 + 16 = 48. The area is (32 + 48 + 8 + 15) & ~15 = 96.
            var parameterAreaSize = 32 + parameterSize + 4 * parameters.Count + 15 & ~15;

            group.U32(shaderOffset + 8, shader.Name);
            group.U8(shaderOffset + 16, parameters.Count);
            group.U8(shaderOffset + 17, shader.RenderBucket);
            group.U16(shaderOffset + 18, 1 << 15);
            group.U16(shaderOffset + 20, parameterSize);
            group.U16(shaderOffset + 22, parameterAreaSize);
            group.U32(shaderOffset + 24, shader.FileName);
            // Sets one bit per render bucket and ORs in 0xFF00. For example, bucket 2 yields
            // 0xFF04.
            group.U32(shaderOffset + 32, (1u << shader.RenderBucket) | 0xFF00);
            // Counts the parameters that have no values, which are the texture parameters.
            group.U8(shaderOffset + 39, parameters.Count(static p => p.Values.Length == 0));
            if (parameters.Count > 0)
            {
                builder.Pointer(group, shaderOffset,
                    WriteParameters(builder, parameters, parameterSize, parameterAreaSize, dictionary));
            }
        }

        return group;
    }

    /// <summary>
    /// A shader's parameter list. Texture parameters point at the referenced texture when the drawable's
    /// dictionary contains it, otherwise at a standalone reference carrying the name.
    /// </summary>
    static ResourceBuilder.Block WriteParameters(ResourceBuilder builder, List<XmlShaderParameter> parameters,
        int parameterSize, int dataSize, Dictionary<uint, ResourceBuilder.Block> dictionary)
    {
        var count = parameters.Count;
        // The block holds the headers and vector data (parameterSize), then one 4-byte name hash
        // per parameter, then the remaining area.
        var block = builder.Add(parameterSize + 4 * count + 32 + 4 * dataSize);

        var indices = new int[count];
        var pointerBase = 160;
        // Walks backwards so that value parameters get increasing slot numbers starting at 160
        // from the last one, each advancing by its vector count; texture parameters get i + 2. For
        // example, [texture, 2 vectors, 1 vector] gives 2, 161, 160.
        for (var i = count - 1; i >= 0; i--)
        {
            if (parameters[i].Values.Length > 0)
            {
                indices[i] = pointerBase;
                pointerBase += parameters[i].Values.Length;
            }
            else
            {
                indices[i] = i + 2;
            }
        }

        // Vector data starts right after the count·16 header bytes and is written in forward
        // order, each parameter's header pointing at its first vector.
        var value = 16 * count;
        for (var i = 0; i < count; i++)
        {
            var p = parameters[i];
            var offset = 16 * i;
            block.U8(offset, p.Values.Length);
            block.U8(offset + 1, indices[i]);
            block.U32(parameterSize + 4 * i, p.Name);

            if (p.Values.Length > 0)
            {
                builder.Pointer(block, offset + 8, block, value);
                foreach (var v in p.Values)
                {
                    block.Vec4(value, v);
                    value += 16;
                }
            }
            else if (p.Texture is { } name)
            {
                // A texture missing from the dictionary gets a new reference block each time, even
                // if another parameter already referenced the same name.
                builder.Pointer(block, offset + 8,
                    dictionary.TryGetValue(Joaat.Hash(name), out var texture) ? texture : TextureReference(builder, name));
            }
        }

        return block;
    }

    static ResourceBuilder.Block TextureReference(ResourceBuilder builder, string name)
    {
        var block = builder.Add(TextureReferenceLength);
        block.U32(0, TextureReferenceVft);
        block.U32(4, 1);
        builder.Pointer(block, 40, builder.String(name));
        // ShaderLength is used here only as byte offset 48. The values 1 and 2 go at offsets 48
        // and 50.
        block.U16(ShaderLength, 1);
        block.U16(ShaderLength + 2, 2);
        return block;
    }

    /// <summary>The skeleton with its tag buckets, bone table, and transform matrices.</summary>
    static ResourceBuilder.Block WriteSkeleton(ResourceBuilder builder, XmlSkeleton skeleton)
    {
        var bones = skeleton.Bones;
        var count = bones.Count;

        var block = builder.Add(0x70);
        block.U32(0, SkeletonVft);
        block.U32(4, 1);

        // Tag buckets are built only for two or more bones. Each bucket holds a singly linked
        // chain of 16-byte tag/index nodes.
        if (count >= 2)
        {
            var buckets = BucketCount(count);
            var tagBuckets = builder.Add(8 * buckets);
            for (var bucket = 0; bucket < buckets; bucket++)
            {
                ResourceBuilder.Block? first = null;
                for (var i = 0; i < count; i++)
                {
                    // Nodes are prepended, so within a bucket the chain lists bones in reverse
                    // list order. A bucket that no tag hashes to keeps first as null.
                    if (bones[i].Tag % buckets == bucket)
                    {
                        var tag = builder.Add(16);
                        tag.U32(0, bones[i].Tag);
                        tag.U32(4, (uint)i);
                        builder.Pointer(tag, 8, first);
                        first = tag;
                    }
                }
                builder.Pointer(tagBuckets, 8 * bucket, first);
            }
            builder.Pointer(block, 16, tagBuckets);
            block.U16(24, buckets);
            // Because BucketCount picks a size above the bone count, this is the bone count unless
            // there are 65,167 or more bones.
            block.U16(26, Math.Min(count, buckets));
        }

        block.U32(28, skeleton.Unknown1C);

        // A 16-byte count header precedes 80-byte bone records. The skeleton points at data + 16,
        // past that header.
        var data = builder.Add(16 + TextureReferenceLength * count);
        data.U32(0, (uint)count);
        var transforms = builder.Add(64 * count);
        var unknown = builder.Add(64 * count);
        var parents = builder.Add(2 * count);

        for (var i = 0; i < count; i++)
        {
            var bone = bones[i];
            var o = 16 + TextureReferenceLength * i;
            data.Vec4(o, new Vector4(bone.Rotation.X, bone.Rotation.Y, bone.Rotation.Z, bone.Rotation.W));
            data.Vec3(o + 16, bone.Translation);
            data.Vec3(o + 32, bone.Scale);
            data.F32(o + 44, 1);
            data.U16(o + ShaderLength, bone.Sibling);
            data.U16(o + 50, bone.Parent);
            builder.Pointer(data, o + 56, builder.String(bone.Name));
            data.U16(o + 64, bone.Flags);
            data.U16(o + 66, bone.Index);
            data.U16(o + 68, bone.Tag);
            // The bone index is written twice, at offsets 66 and 70.
            data.U16(o + 70, bone.Index);
            parents.U16(2 * i, bone.Parent);

            var transform = Matrix4x4.CreateFromQuaternion(bone.Rotation);
            transform.Translation = bone.Translation;
            // The transform is stored with non-uniform scale folded into the linear part.
            transform.M11 *= bone.Scale.X;
            transform.M22 *= bone.Scale.Y;
            transform.M33 *= bone.Scale.Z;
            // The fourth column is replaced by the bone's TransformUnknown, not kept from the
            // quaternion.
            transform.M14 = bone.TransformUnknown.X;
            transform.M24 = bone.TransformUnknown.Y;
            transform.M34 = bone.TransformUnknown.Z;
            transform.M44 = bone.TransformUnknown.W;
            WriteMatrix(transforms, 64 * i, transform);

            // The unknown table is the parent chain's translations and rotations, accumulated together,
            // then inverted.
            var chainTranslation = bone.Translation;
            var chainRotation = bone.Rotation;
            // Walks up through the parents, applying each parent's rotation and translation on
            // top. depth stops after count steps, so a parent cycle cannot loop forever.
            for (int parent = bone.Parent, depth = 0; parent >= 0 && depth < count; depth++)
            {
                var p = bones[parent];
                chainTranslation = Vector3.Transform(chainTranslation, p.Rotation) + p.Translation;
                chainRotation = p.Rotation * chainRotation;
                parent = p.Parent;
            }

            var chain = Matrix4x4.CreateFromQuaternion(chainRotation);
            chain.Translation = chainTranslation;
            Matrix4x4.Invert(chain, out var inverse);
            // The fourth column of the inverse is cleared, including M44.
            inverse.M14 = 0;
            inverse.M24 = 0;
            inverse.M34 = 0;
            inverse.M44 = 0;
            WriteMatrix(unknown, 64 * i, inverse);
        }

        var children = ChildPairs(bones);
        // The pointers to the unknown table, the transforms and the parents are always written,
        // even for a skeleton with no bones.
        builder.Pointer(block, 32, data, 16);
        builder.Pointer(block, 40, unknown);
        builder.Pointer(block, 48, transforms);
        builder.Pointer(block, 56, parents);

        if (children.Count > 0)
        {
            var childData = builder.Add(2 * children.Count);
            for (var i = 0; i < children.Count; i++)
            {
                childData.U16(2 * i, children[i]);
            }
            builder.Pointer(block, 64, childData);
        }

        block.U32(80, skeleton.Unknown50);
        block.U32(84, skeleton.Unknown54);
        block.U32(88, skeleton.Unknown58);
        block.U16(92, 1);
        block.U16(94, count);
        // children.Count is the number of shorts, which is two per pair.
        block.U16(96, children.Count);

        return block;
    }

    /// <summary>
    /// The parent/child bone pairs: groups of up to four bones, each group padded to a multiple of
    /// four pairs.
    /// </summary>
    static List<short> ChildPairs(List<XmlBone> bones)
    {
        var result = new List<short>();

        // Matches children by the bone's Index field rather than by list position.
        List<XmlBone> Children(IEnumerable<XmlBone> parents) =>
            [.. parents.SelectMany(p => bones.Where(b => b.Parent == p.Index))];

        // Starts from the children of the root bones, so the roots themselves never appear as
        // pairs.
        var level = Children(bones.Where(b => b.Parent < 0));
        for (var guard = 0; level.Count > 0 && guard < 65536; guard++)
        {
            // Takes up to four bones from the front and puts their children in front of the rest.
            // Descendants are therefore emitted before the later siblings of their parents. The
            // guard caps the loop at 65,536 groups.
            var bucket = level.GetRange(0, Math.Min(level.Count, 4));
            level.RemoveRange(0, bucket.Count);
            level.InsertRange(0, Children(bucket));

            foreach (var bone in bucket)
            {
                result.Add(bone.Index);
                result.Add(bone.Parent);
            }

            // Each group is padded out with its last pair.
            var last = bucket[^1];
            // For example, a final group with one bone writes its pair, then repeats it three more
            // times to reach a multiple of eight shorts.
            while (result.Count % 8 != 0)
            {
                result.Add(last.Index);
                result.Add(last.Parent);
            }
        }

        return result;
    }

    static readonly int[] BucketSizes =
        [11, 29, 59, 107, 191, 331, 563, 953, 1609, 2729, 4621, 7841, 13297, 22571, 38351, 65167];

    /// <summary>
    /// Returns the first size strictly greater than the tag count, so 5 tags give 11 and 11 tags
    /// give 29. Counts of 65,167 or more stay at the largest size.
    /// </summary>
    static int BucketCount(int tags)
    {
        foreach (var size in BucketSizes)
        {
            if (tags < size)
            {
                return size;
            }
        }
        return BucketSizes[^1];
    }

    /// <summary>
    /// Writes the matrix row by row as four Vector4s, 64 bytes in all. ShaderLength only supplies
    /// offset 48 for the last row.
    /// </summary>
    static void WriteMatrix(in ResourceBuilder.Block block, int offset, in Matrix4x4 m)
    {
        block.Vec4(offset, new Vector4(m.M11, m.M12, m.M13, m.M14));
        block.Vec4(offset + 16, new Vector4(m.M21, m.M22, m.M23, m.M24));
        block.Vec4(offset + 32, new Vector4(m.M31, m.M32, m.M33, m.M34));
        block.Vec4(offset + ShaderLength, new Vector4(m.M41, m.M42, m.M43, m.M44));
    }

    /// <summary>
    /// Lays out the four LOD model lists, returning the list block, the byte offset of each LOD's list
    /// (-1 when empty), and the total byte length.
    /// </summary>
    static (ResourceBuilder.Block Block, int[] bases, int lodOffset) WriteModels(ResourceBuilder builder, XmlDrawable x)
    {
        static int Align(int o) => (o + 15) & ~15;

        // First pass: computes offsets only, because the single block must be sized before it is
        // added.
        var offset = 0;
        var bases = new int[4];
        var layout = new List<int>[4];
        for (var lod = 0; lod < 4; lod++)
        {
            layout[lod] = [];
            var models = x.Models[lod];
            if (models.Count == 0)
            {
                bases[lod] = -1;
                continue;
            }

            offset = Align(offset);
            bases[lod] = offset;
            // A list header is 16 bytes (array pointer and count written twice), followed by one
            // 8-byte pointer per model.
            offset += 16 + 8 * models.Count;

            foreach (var model in models)
            {
                offset = Align(offset);
                layout[lod].Add(offset);
                // For example, one model with one geometry after a 24-byte list starts at 32 and
                // ends at 280. The block is then 280 bytes long.
                offset += ModelLength(model, offset);
            }
        }

        var block = builder.Add(offset);
        for (var lod = 0; lod < 4; lod++)
        {
            if (bases[lod] < 0)
            {
                continue;
            }

            var models = x.Models[lod];
            var at = bases[lod];
            // Second pass: the same bases and layout offsets are reused, so the pointers land
            // where the first pass reserved space.
            builder.Pointer(block, at, block, at + 16);
            block.U16(at + 8, models.Count);
            block.U16(at + 10, models.Count);
            for (var i = 0; i < models.Count; i++)
            {
                builder.Pointer(block, at + 16 + 8 * i, block, layout[lod][i]);
                WriteModel(builder, block, layout[lod][i], models[i]);
            }
        }

        return (block, bases, offset);
    }

    /// <summary>The sub-positions within a model entry: shaders, geometry blocks, bounds, geometries.</summary>
    static (int Shaders, int Blocks, int Bounds, int[] Geometries, int End) ModelParts(XmlModel model, int at)
    {
        static int Pad(int o) => (o + 15) & ~15;

        var geometryCount = model.Geometries.Count;

        var shaders = at + 48;
        var next = shaders + 2 * geometryCount;
        // With exactly one geometry, the 2-byte shader index gets 6 bytes of padding. From the
        // 16-aligned model start that is at + 56, which is 8-aligned, so no 16-byte padding is
        // needed.
        next = geometryCount == 1 ? next + 6 : Pad(next);
        var blocks = next;
        next = Pad(next + 8 * geometryCount);
        var bounds = next;
        // Reserves 32 bytes of min/max bounds per geometry, plus one extra 32-byte combined entry
        // when there are several geometries.
        next += 32 * (geometryCount + (geometryCount > 1 ? 1 : 0));

        var geometries = new int[geometryCount];
        for (var i = 0; i < geometryCount; i++)
        {
            next = Pad(next);
            geometries[i] = next;
            // 152 bytes per geometry, the same as GeometryLength, is the span WriteGeometry writes
            // into. For example, 3 geometries at 0 end at 680.
            next += 152;
        }

        return (shaders, blocks, bounds, geometries, next);
    }

    static int ModelLength(XmlModel model, int at) => ModelParts(model, at).End - at;

    static void WriteModel(ResourceBuilder builder, ResourceBuilder.Block block, int at, XmlModel model)
    {
        var (shaders, blocks, bounds, geometries, _) = ModelParts(model, at);
        var geometryCount = model.Geometries.Count;

        block.U32(at, ModelVft);
        block.U32(at + 4, 1);
        builder.Pointer(block, at + 8, block, blocks);
        block.U16(at + 16, geometryCount);
        block.U16(at + 18, geometryCount);
        builder.Pointer(block, at + 24, block, bounds);
        builder.Pointer(block, at + 32, block, shaders);
        // The bone index goes in the top byte; Flags go in the high byte of the 16-bit field at 46
        // beside RenderMask.
        block.U32(at + 40, model.Unknown1 | ((uint)model.BoneIndex << 24));
        block.U16(at + 44, model.RenderMask | (model.Flags << 8));
        block.U16(at + 46, geometryCount);

        var boundsAt = bounds;
        // The combined box spans all geometries' boxes. It is stored first, and the per-geometry
        // bounds follow it.
        if (geometryCount > 1)
        {
            var min = model.Geometries.Aggregate(new Vector4(float.MaxValue),
                (m, g) => Vector4.Min(m, g.BoxMin));
            var max = model.Geometries.Aggregate(new Vector4(float.MinValue),
                (m, g) => Vector4.Max(m, g.BoxMax));
            block.Vec4(boundsAt, min);
            block.Vec4(boundsAt + 16, max);
            boundsAt += 32;
        }

        for (var i = 0; i < geometryCount; i++)
        {
            var geometry = model.Geometries[i];
            block.U16(shaders + 2 * i, geometry.Shader);
            builder.Pointer(block, blocks + 8 * i, block, geometries[i]);
            block.Vec4(boundsAt + 32 * i, geometry.BoxMin);
            block.Vec4(boundsAt + 32 * i + 16, geometry.BoxMax);
            WriteGeometry(builder, block, geometries[i], geometry);
        }
    }

    static void WriteGeometry(ResourceBuilder builder, ResourceBuilder.Block block, int at, XmlGeometry g)
    {
        var stride = g.Declaration.Stride;

        // Vertex bytes are stored as given. The vertex buffer and the geometry both point at the
        // same block, the buffer at two offsets.
        var vertexData = builder.Add(g.Vertices);

        var layout = builder.Add(16);
        layout.U32(0, g.Declaration.Flags);
        layout.U16(4, stride);
        layout.U8(7, g.Declaration.Count);
        layout.U64(8, g.Declaration.Types);

        var vertexBuffer = builder.Add(128);
        vertexBuffer.U32(0, VertexBufferVft);
        vertexBuffer.U32(4, 1);
        vertexBuffer.U16(8, stride);
        vertexBuffer.U16(10, g.VertexFlags);
        builder.Pointer(vertexBuffer, 16, vertexData);
        vertexBuffer.U32(24, (uint)g.VertexCount);
        builder.Pointer(vertexBuffer, 32, vertexData);
        builder.Pointer(vertexBuffer, ShaderLength, layout);

        // Each index becomes two little-endian bytes.
        var indexData = new byte[g.Indices.Length * 2];
        for (var i = 0; i < g.Indices.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(indexData.AsSpan(i * 2), g.Indices[i]);
        }
        var indexBuffer = builder.Add(96);
        indexBuffer.U32(0, IndexBufferVft);
        indexBuffer.U32(4, 1);
        indexBuffer.U32(8, (uint)g.Indices.Length);
        builder.Pointer(indexBuffer, 16, builder.Add(indexData));

        block.U32(at, GeometryVft);
        block.U32(at + 4, 1);
        builder.Pointer(block, at + 24, vertexBuffer);
        builder.Pointer(block, at + 56, indexBuffer);
        block.U32(at + 88, (uint)g.Indices.Length);
        // The triangle count uses integer division, so 10 indices give 3.
        block.U32(at + 92, (uint)(g.Indices.Length / 3));
        block.U16(at + 96, g.VertexCount);
        block.U16(at + 98, 3);
        block.U16(at + 112, stride);
        builder.Pointer(block, at + 120, vertexData);
    }
}
