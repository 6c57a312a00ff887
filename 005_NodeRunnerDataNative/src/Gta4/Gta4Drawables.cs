/*
 * Parses GTA IV compiled resource bytes into ModelData meshes, bounds and embedded textures. A
 * Resource wraps the buffer and resolves tagged 32-bit pointers into offsets, returning -1, 0 or
 * null for anything out of range so that reads can be chained without checks. ReadDrawable follows
 * a drawable's shader group and model list: ReadShaders turns each shader into texture names,
 * ReadModel pairs each geometry with a shader by material slot, and ReadGeometry decodes vertices
 * through a VertexLayout built from the stream declaration. ReadFragment reads the root drawable,
 * places each child drawable at its bone's world pose from BonePoses, and copies wheel meshes onto
 * wheel bones that have none. It then recomputes bounds from the final positions. Embedded
 * textures from all parts are merged, and the first texture seen for a hash is the one kept.
 */
using System.Buffers.Binary;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Gta4;

/// <summary> Reader for GTA IV's compiled drawables, drawable dictionaries and fragments: their geometry, shaders and embedded textures. </summary>
public static class Gta4Drawables
{
    private const int MaxVertices = 0x10000;
    /// <summary>
    /// Field offsets inside the shader group, drawable, dictionary, fragment, child, skeleton and
    /// bone structures. Dictionary and fragment offsets are read from the start of the buffer, and
    /// the others are added to a structure's resolved offset.
    /// </summary>
    private const int ShaderGroupTextures = 0x04;
    private const int DrawableShaderGroup = 0x08;
    private const int DrawableBoundsMin = 0x20, DrawableBoundsMax = 0x30;
    private const int DrawableModels = 0x40;
    private const int DictionaryHashes = 0x10, DictionaryItems = 0x18;
    /// <summary>
    /// The two child-count fields are single bytes, and ReadFragment uses the larger of the two.
    /// </summary>
    private const int FragmentDrawable = 0xB4, FragmentChildren = 0xD4, FragmentChildCountA = 0x1F3, FragmentChildCountB = 0x1F6;
    private const int ChildBone = 0x0E, ChildDrawable = 0x90;
    private const int SkeletonBones = 0x00, SkeletonMatrices = 0x10, SkeletonBoneCount = 0x14;
    private const int BoneSize = 0xE0, BoneParent = 0x10;
    /// <summary>
    /// Diffuse texture names starting with this prefix, compared case-insensitively, mark a
    /// render-target surface in ReadGeometry.
    /// </summary>
    private const string RenderTarget = "script_rt";
    /// <summary>
    /// Grey level written into every vertex colour of a render-target surface.
    /// </summary>
    private const float ScreenOff = 0.02f;
    /// <summary>
    /// A shader name made of this prefix followed by a digit from 1 to 3 names a paint slot in
    /// PaintSlotOf.
    /// </summary>
    private const string PaintShader = "gta_vehicle_paint";
    /// <summary>
    /// Compared against the Joaat name hashes in a shader's parameter table.
    /// </summary>
    private static readonly uint DiffuseSampler = Joaat.Hash("texturesampler");
    /// <summary>
    /// The position of each hash in this array is its layer number, so Array.IndexOf on a
    /// parameter's name hash gives the layer directly, or -1.
    /// </summary>
    private static readonly uint[] LayerSamplers = Enumerable.Range(0, 4).Select(i => Joaat.Hash($"texturesampler_layer{i}")).ToArray();

    /// <summary>
    /// Holds the resource bytes and SystemSize, the offset that tag-6 pointers are counted from.
    /// Every reader returns a neutral value (-1, 0 or null) for out-of-range input.
    /// </summary>
    public sealed class Resource(byte[] data, int systemSize)
    {
        public byte[] Data { get; } = data;
        public int SystemSize { get; } = systemSize;

        /// <summary>
        /// The top nibble is a tag. For tag 5 the low 28 bits are the offset itself, and for tag 6
        /// SystemSize is added to them. Example: with SystemSize 0x2000, 0x50000100 gives 0x100 and
        /// 0x60000100 gives 0x2100. Any other tag, including a zero pointer, or a result past
        /// Data.Length gives -1. The long cast keeps the sum from overflowing int.
        /// </summary>
        public int Offset(uint pointer) =>
            (pointer >> 28) switch { 5 => (long) (pointer & 0xFFFFFFF), 6 => (long) SystemSize + (pointer & 0xFFFFFFF), _ => -1 } is var offset
            && offset >= 0 && offset < Data.Length ? (int) offset : -1;

        /// <summary>
        /// Reads the pointer stored at `at` and resolves it, so an unreadable slot and an invalid
        /// pointer both give -1.
        /// </summary>
        public int Pointer(int at) => at < 0 || at + 4 > Data.Length ? -1 : Offset(UInt(at));

        /// <summary>
        /// Little-endian reads that give 0 instead of throwing when the bytes would run past the
        /// buffer.
        /// </summary>
        public uint UInt(int at) => at < 0 || at + 4 > Data.Length ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(at));

        public ushort UShort(int at) => at < 0 || at + 2 > Data.Length ? (ushort) 0 : BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(at));

        public float Float(int at) => at < 0 || at + 4 > Data.Length ? 0 : BinaryPrimitives.ReadSingleLittleEndian(Data.AsSpan(at));

        public Vector3 Vector(int at) => new(Float(at), Float(at + 4), Float(at + 8));

        /// <summary>
        /// Reads ASCII up to a NUL terminator, searching at most 256 bytes. It gives null when no
        /// terminator falls inside that window.
        /// </summary>
        public string? String(int at)
        {
            if (at < 0)
            {
                return null;
            }

            // The search length is capped at the bytes left in the buffer, so the search never
            // runs past the end.
            var end = Array.IndexOf(Data, (byte) 0, at, Math.Min(256, Data.Length - at));
            return end < 0 ? null : System.Text.Encoding.ASCII.GetString(Data, at, end - at);
        }

        /// <summary>
        /// Reads a pointer-array header: the array pointer at `at` and a ushort count at at+4. Each
        /// entry is resolved, and invalid entries are yielded as -1 rather than skipped, so each
        /// caller's slot numbering stays aligned. If the array pointer itself is invalid, nothing
        /// is yielded.
        /// </summary>
        public IEnumerable<int> Pointers(int at)
        {
            var items = Pointer(at);
            var count = UShort(at + 4);
            for (var i = 0; i < count && items >= 0; i++)
            {
                yield return Pointer(items + i * 4);
            }
        }
    }

    /// <summary>
    /// Passes an empty shared-shader list, so geometry in a drawable without its own shader group
    /// gets no shader.
    /// </summary>
    public static ModelData? ReadDrawable(Resource res, int drawable, uint nameHash) => ReadDrawable(res, drawable, nameHash, []);

    /// <summary>
    /// A drawable's own shader group takes priority over sharedShaders, which fragment children use
    /// to inherit the parent's shaders. It returns null when no geometry decodes, so callers drop
    /// empty drawables. Embedded textures come only from the drawable's own group.
    /// </summary>
    private static ModelData? ReadDrawable(Resource res, int drawable, uint nameHash, List<Shader> sharedShaders)
    {
        if (drawable < 0)
        {
            return null;
        }

        var group = res.Pointer(drawable + DrawableShaderGroup);
        var shaders = group >= 0 ? ReadShaders(res, group) : sharedShaders;
        var meshes = new List<ModelMesh>();
        var models = res.Pointer(drawable + DrawableModels);
        if (models >= 0)
        {
            foreach (var model in res.Pointers(models))
            {
                ReadModel(res, model, shaders, meshes);
            }
        }

        // A drawable with models but no decodable geometry is treated the same as a missing one.
        if (meshes.Count == 0)
        {
            return null;
        }

        return new ModelData
        {
            NameHash = nameHash,
            BoundsMin = res.Vector(drawable + DrawableBoundsMin),
            BoundsMax = res.Vector(drawable + DrawableBoundsMax),
            Meshes = meshes,
            EmbeddedTextures = group >= 0 ? Gta4Textures.ReadDictionary(res, res.Pointer(group + ShaderGroupTextures)) : new Dictionary<uint, TextureData>()
        };
    }

    /// <summary> A drawable dictionary, pairing each drawable with the hash stored in the table. </summary>
    public static Dictionary<uint, ModelData> ReadDictionary(Resource res)
    {
        // The hash table and the item pointer array are parallel, so the hash at index i belongs
        // to item i.
        var models = new Dictionary<uint, ModelData>();
        var hashes = res.Pointer(DictionaryHashes);
        var index = 0;
        foreach (var drawable in res.Pointers(DictionaryItems))
        {
            // The index advances for every item, including ones that fail to read, so later hashes
            // stay matched to their items.
            var nameHash = res.UInt(hashes + index++ * 4);
            if (ReadDrawable(res, drawable, nameHash) is { } model)
            {
                // When two items share a hash, the later one replaces the earlier.
                models[nameHash] = model;
            }
        }

        return models;
    }

    /// <summary>
    /// Builds one model from a fragment: the root drawable, its children placed by bone pose, and
    /// copied wheels. Bounds are computed from the resulting positions.
    /// </summary>
    public static ModelData? ReadFragment(Resource res, uint nameHash)
    {
        var drawable = res.Pointer(FragmentDrawable);
        var meshes = new List<ModelMesh>();
        var embedded = new Dictionary<uint, TextureData>();
        // The parent's shader group is read once here so that children without their own group can
        // use it.
        var parentGroup = drawable >= 0 ? res.Pointer(drawable + DrawableShaderGroup) : -1;
        var shaders = parentGroup >= 0 ? ReadShaders(res, parentGroup) : [];
        if (parentGroup >= 0)
        {
            // The root's ReadDrawable reads this same dictionary again, but Merge keeps the first
            // copy of each hash, so the repeat adds nothing.
            Merge(embedded, Gta4Textures.ReadDictionary(res, res.Pointer(parentGroup + ShaderGroupTextures)));
        }

        if (ReadDrawable(res, drawable, nameHash) is { } root)
        {
            meshes.AddRange(root.Meshes);
            Merge(embedded, root.EmbeddedTextures);
        }

        // The skeleton pointer sits 12 bytes into the drawable. A missing skeleton gives an empty
        // pose array.
        var skeleton = drawable >= 0 ? res.Pointer(drawable + 12) : -1;
        var poses = BonePoses(res, skeleton);
        var children = res.Pointer(FragmentChildren);
        // Both count bytes must lie inside the buffer. Otherwise the fragment is treated as having
        // no children.
        var count = res.Data.Length > FragmentChildCountB
            ? Math.Max(res.Data[FragmentChildCountA], res.Data[FragmentChildCountB])
            : 0;
        for (var i = 0; i < count && children >= 0; i++)
        {
            var child = res.Pointer(children + i * 4);
            // Children that fail to resolve or decode are skipped without stopping the loop.
            if (child < 0 || ReadDrawable(res, res.Pointer(child + ChildDrawable), nameHash, shaders) is not { } part)
            {
                continue;
            }

            Merge(embedded, part.EmbeddedTextures);
            var bone = res.UShort(child + ChildBone);
            // Bone 0 and out-of-range bone indices leave the child untransformed. Checking for
            // identity then avoids copying its meshes.
            var transform = bone > 0 && bone < poses.Length ? poses[bone] : Matrix4x4.Identity;
            meshes.AddRange(transform.IsIdentity
                ? part.Meshes
                : part.Meshes.Select(m => Transformed(m, transform)));
        }

        if (meshes.Count == 0)
        {
            return null;
        }

        // Runs after all children are placed, because it looks for existing meshes around each
        // wheel bone's pose.
        AddMissingWheels(BoneNames(res, skeleton, poses.Length), poses, meshes);

        // Bounds are recomputed rather than taken from the drawable header, because child
        // transforms and wheel copies move geometry. ReadGeometry never returns an empty mesh, so
        // these start values are always replaced.
        var boundsMin = new Vector3(float.MaxValue);
        var boundsMax = new Vector3(float.MinValue);
        foreach (var mesh in meshes)
        {
            foreach (var p in mesh.Positions)
            {
                boundsMin = Vector3.Min(boundsMin, p);
                boundsMax = Vector3.Max(boundsMax, p);
            }
        }

        return new ModelData
        {
            NameHash = nameHash,
            BoundsMin = boundsMin,
            BoundsMax = boundsMax,
            Meshes = meshes,
            EmbeddedTextures = embedded
        };
    }

    /// <summary>
    /// First wins: a hash already present is never overwritten.
    /// </summary>
    private static void Merge(Dictionary<uint, TextureData> into, IReadOnlyDictionary<uint, TextureData> textures)
    {
        foreach (var (hash, texture) in textures)
        {
            into.TryAdd(hash, texture);
        }
    }

    /// <summary>
    /// Each bone record begins with a pointer to its name. Without a bone array, every entry stays
    /// null.
    /// </summary>
    private static string?[] BoneNames(Resource res, int skeleton, int count)
    {
        var bones = skeleton >= 0 ? res.Pointer(skeleton + SkeletonBones) : -1;
        var names = new string?[count];
        for (var i = 0; i < count && bones >= 0; i++)
        {
            names[i] = res.String(res.Pointer(bones + i * BoneSize));
        }

        return names;
    }

    /// <summary>
    /// Where a wheel bone has no geometry around it, the meshes around the matching wheel on the other
    /// side (or else the nearest covered wheel) are carried over from that bone's pose into this one's.
    /// </summary>
    private static void AddMissingWheels(string?[] names, Matrix4x4[] poses, List<ModelMesh> meshes)
    {
        // Wheel bones are those whose names start with "wheel_", ignoring case. At least two are
        // needed so that a covered one exists to copy from.
        var wheels = Enumerable.Range(0, names.Length).Where(b => names[b]?.StartsWith("wheel_", StringComparison.OrdinalIgnoreCase) == true).ToList();
        if (wheels.Count < 2)
        {
            return;
        }

        // Maps each wheel bone to the meshes around its pose translation. This is computed before
        // any copies are added, so new copies never serve as sources. The same mesh can be around
        // several bones.
        var covered = wheels
            .Select(b => (Bone: b, Meshes: meshes.Where(m => IsAround(m, poses[b].Translation)).ToList()))
            .Where(w => w.Meshes.Count > 0)
            .ToDictionary(w => w.Bone, w => w.Meshes);
        if (covered.Count == 0)
        {
            return;
        }

        foreach (var bone in wheels)
        {
            if (covered.ContainsKey(bone))
            {
                continue;
            }

            // Example: "wheel_lf" gives "wheel_rf". Names where the seventh character is neither l
            // nor r come back unchanged, so no mirror is found for them.
            var mirror = SwapSide(names[bone]!);
            // -1 is the fallback when no covered bone has the mirrored name.
            var source = covered.Keys.FirstOrDefault(s => string.Equals(names[s], mirror, StringComparison.OrdinalIgnoreCase), -1);
            if (source < 0)
            {
                // Falls back to the covered bone with the smallest squared distance between pose
                // translations.
                source = covered.Keys.MinBy(s => Vector3.DistanceSquared(poses[s].Translation, poses[bone].Translation));
            }

            // Bones on opposite sides, each more than 5cm off the centre line, also get a half turn about Z.
            var sx = poses[source].Translation.X;
            // Example: a source at X 0.8 and a target at X -0.8 straddle. A source at X 0.03 never
            // does, because it is within 5cm of the centre line.
            var wx = poses[bone].Translation.X;
            var straddles = Math.Abs(sx) > 0.05f && Math.Abs(wx) > 0.05f && Math.Sign(sx) != Math.Sign(wx);
            // A source pose that cannot be inverted leaves this wheel without a copy.
            if (!Matrix4x4.Invert(poses[source], out var inverted))
            {
                continue;
            }

            // System.Numerics uses row vectors, so the inverse first takes vertices out of the
            // source pose into bone-local space. Next comes the optional half turn, and then the
            // target pose places them.
            var transform = inverted * (straddles ? Matrix4x4.CreateRotationZ(MathF.PI) : Matrix4x4.Identity) * poses[bone];
            meshes.AddRange(covered[source].Select(m => Transformed(m, transform)));
        }
    }

    /// <summary>
    /// A mesh counts as around a point when three things hold. Its box centre is within 0.15 of the
    /// point in Y and Z, its X range widened by 0.1 contains the point, and no side of the box
    /// reaches 2.5. Example: a box with X -1.0..-0.8, Y 1.2..1.5 and Z 0..0.6 around (-0.9, 1.35,
    /// 0.3) passes all three tests.
    /// </summary>
    private static bool IsAround(ModelMesh mesh, Vector3 point)
    {
        if (mesh.Positions.Length == 0)
        {
            return false;
        }

        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in mesh.Positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        var size = max - min;
        var center = (min + max) * 0.5f;
        return MathF.Abs(center.Y - point.Y) < 0.15f && MathF.Abs(center.Z - point.Z) < 0.15f
            && point.X > min.X - 0.1f && point.X < max.X + 0.1f
            && MathF.Max(size.X, MathF.Max(size.Y, size.Z)) < 2.5f; // A mesh spanning the body isn't a wheel.
    }

    /// <summary>
    /// Swaps only the character after the six-character "wheel_" prefix and writes it in lower
    /// case. Later name comparisons ignore case, so the change of case does not matter.
    /// </summary>
    private static string SwapSide(string name) => name.Length <= 6 ? name : char.ToLowerInvariant(name[6]) switch
    {
        'l' => name[..6] + "r" + name[7..],
        'r' => name[..6] + "l" + name[7..],
        _ => name
    };

    /// <summary> World matrices for every bone, composed from each one's local pose up the hierarchy. </summary>
    private static Matrix4x4[] BonePoses(Resource res, int skeleton)
    {
        // Without a matrix array the count is 0, so every child in ReadFragment falls back to
        // identity.
        var matrices = skeleton >= 0 ? res.Pointer(skeleton + SkeletonMatrices) : -1;
        var bones = skeleton >= 0 ? res.Pointer(skeleton + SkeletonBones) : -1;
        var count = matrices >= 0 ? res.UShort(skeleton + SkeletonBoneCount) : 0;
        var poses = new Matrix4x4[count];
        var done = new bool[count];

        // Memoised recursion, so each bone's world pose is composed once even when many children
        // share a parent.
        Matrix4x4 Pose(int b, int depth)
        {
            if (done[b])
            {
                return poses[b];
            }

            var local = Matrix(res, matrices + b * 64);
            var parent = bones >= 0 ? res.Pointer(bones + b * BoneSize + BoneParent) : -1;
            // The parent index comes from the parent pointer's distance from the bone array start,
            // which must be a whole number of records. Example: bones at 0x1000 and parent at
            // 0x11C0 gives 0x1C0 / 0xE0 = 2.
            var parentIndex = parent >= bones && bones >= 0 && (parent - bones) % BoneSize == 0 ? (parent - bones) / BoneSize : -1;
            // With row vectors, local * parent applies the bone's own pose first. A self-parent or
            // an out-of-range parent makes the bone a root. In a parent cycle, the recursion stops
            // at depth 64, where that bone takes its local matrix alone.
            poses[b] = parentIndex >= 0 && parentIndex < count && parentIndex != b && depth < 64
                ? local * Pose(parentIndex, depth + 1)
                : local;
            done[b] = true;
            return poses[b];
        }

        for (var b = 0; b < count; b++)
        {
            Pose(b, 0);
        }

        return poses;
    }

    /// <summary>
    /// Each matrix takes 64 bytes, one 16-byte row per axis, and only the first three floats of
    /// each row are used. The last column is forced to 0,0,0,1, giving an affine transform with the
    /// translation in the fourth row.
    /// </summary>
    private static Matrix4x4 Matrix(Resource res, int at) => new(
        res.Float(at), res.Float(at + 4), res.Float(at + 8), 0,
        res.Float(at + 16), res.Float(at + 20), res.Float(at + 24), 0,
        res.Float(at + 32), res.Float(at + 36), res.Float(at + 40), 0,
        res.Float(at + 48), res.Float(at + 52), res.Float(at + 56), 1);

    /// <summary>
    /// Positions get the full transform. Normals go through TransformNormal without translation and
    /// are renormalised, and a normal that collapses to near zero keeps its original value. The
    /// remaining fields are assigned from the source mesh, so arrays such as Indices and TexCoords
    /// are the same instances.
    /// </summary>
    private static ModelMesh Transformed(ModelMesh mesh, Matrix4x4 transform) => new()
    {
        Positions = mesh.Positions.Select(p => Vector3.Transform(p, transform)).ToArray(),
        Normals = mesh.Normals.Select(n =>
        {
            var transformed = Vector3.TransformNormal(n, transform);
            return transformed.LengthSquared() > 1e-12f ? Vector3.Normalize(transformed) : n;
        }).ToArray(),
        TexCoords = mesh.TexCoords,
        Colors = mesh.Colors,
        VertexColored = mesh.VertexColored,
        BakedLighting = mesh.BakedLighting,
        DarkeningDecal = mesh.DarkeningDecal,
        Terrain = mesh.Terrain,
        Indices = mesh.Indices,
        DiffuseTextureName = mesh.DiffuseTextureName,
        ShaderHash = mesh.ShaderHash,
        BlendMode = mesh.BlendMode,
        Emission = mesh.Emission,
        DiffuseColor = mesh.DiffuseColor
    };

    /// <summary>
    /// Diffuse holds the diffuse sampler's texture, or else the layer-0 texture. Layers holds one
    /// entry for each of the four layer samplers.
    /// </summary>
    private sealed record Shader(string? Name, string? Preset, string? Diffuse, string?[] Layers);

    /// <summary>
    /// The shader pointer array sits at group+8. A null entry still adds a placeholder, so list
    /// positions keep matching the material indices that ReadModel looks up.
    /// </summary>
    private static List<Shader> ReadShaders(Resource res, int group)
    {
        var shaders = new List<Shader>();
        if (group < 0)
        {
            return shaders;
        }

        foreach (var shader in res.Pointers(group + 8))
        {
            if (shader < 0)
            {
                shaders.Add(new Shader(null, null, null, new string?[4]));
                continue;
            }

            // The parameter table (+20), its count (+28, capped at 256), the type bytes (+36) and
            // the name hashes (+52) are parallel arrays indexed by i.
            var parameters = res.Pointer(shader + 20);
            var count = (int) Math.Min(res.UInt(shader + 28), 256);
            var types = res.Pointer(shader + 36);
            var names = res.Pointer(shader + 52);
            string? diffuse = null;
            var layers = new string?[LayerSamplers.Length];
            for (var i = 0; i < count && parameters >= 0 && types >= 0 && names >= 0; i++)
            {
                if (types + i >= res.Data.Length || res.Data[types + i] != 0x00)
                {
                    continue; // Only texture slots matter.
                }

                var sampler = res.UInt(names + i * 4);
                // A parameter whose name hash is neither the diffuse sampler nor a layer sampler
                // is ignored.
                var layer = Array.IndexOf(LayerSamplers, sampler);
                if (sampler != DiffuseSampler && layer < 0)
                {
                    continue;
                }

                var texture = res.Pointer(parameters + i * 4);
                // The texture's name string is reached through the pointer at +20, and
                // Gta4Textures.BareName is applied to it.
                var texturePath = texture >= 0 ? res.String(res.Pointer(texture + 20)) : null;
                var name = texturePath != null ? Gta4Textures.BareName(texturePath) : null;
                if (layer >= 0)
                {
                    layers[layer] = name;
                }
                else
                {
                    diffuse = name;
                }
            }

            // The preset name comes through the pointer at +72 with any ".sps" suffix removed. The
            // shader name below comes through the pointer at +68.
            var preset = res.String(res.Pointer(shader + 72));
            if (preset?.EndsWith(".sps", StringComparison.OrdinalIgnoreCase) == true)
            {
                preset = preset[..^4];
            }

            shaders.Add(new Shader(res.String(res.Pointer(shader + 68)), preset, diffuse ?? layers[0], layers));
        }

        return shaders;
    }

    /// <summary>
    /// Geometry pointers sit at model+4, and a parallel ushort material-index array sits at
    /// model+16. Without that array every geometry uses shader 0.
    /// </summary>
    private static void ReadModel(Resource res, int model, List<Shader> shaders, List<ModelMesh> meshes)
    {
        if (model < 0)
        {
            return;
        }

        var materials = res.Pointer(model + 16);
        var slot = 0;
        foreach (var geometry in res.Pointers(model + 4))
        {
            var shader = materials >= 0 ? res.UShort(materials + slot * 2) : 0;
            // The slot advances for every geometry, including ones that fail to decode, so later
            // geometries keep their own material index.
            slot++;
            // An index past the end of the shader list gives a null shader rather than failing.
            var mesh = ReadGeometry(res, geometry, shader < shaders.Count ? shaders[shader] : null);
            if (mesh == null)
            {
                continue;
            }

            meshes.Add(mesh);
        }
    }

    /// <summary>
    /// Decodes one vertex buffer (pointer at +12) and index buffer (pointer at +28) into a mesh. It
    /// gives null whenever a header value is out of range or an index points past the vertices.
    /// </summary>
    private static ModelMesh? ReadGeometry(Resource res, int geometry, Shader? shader)
    {
        if (geometry < 0)
        {
            return null;
        }

        var buffer = res.Pointer(geometry + 12);
        var indices = res.Pointer(geometry + 28);
        if (buffer < 0 || indices < 0)
        {
            return null;
        }

        var count = res.UShort(buffer + 4);
        var stride = (int) res.UInt(buffer + 12);
        var declaration = res.Pointer(buffer + 16);
        var vertexData = res.Pointer(buffer + 24);
        var indexCount = (int) res.UInt(indices + 4);
        var indexData = res.Pointer(indices + 8);
        // The long arithmetic keeps the end-of-data checks from overflowing int for large counts
        // or strides.
        if (count == 0 || count > MaxVertices || stride <= 0 || declaration < 0 || vertexData < 0 || indexData < 0 || indexCount < 3
            || vertexData + (long) count * stride > res.Data.Length || indexData + indexCount * 2L > res.Data.Length)
        {
            return null;
        }

        var layout = VertexLayout.Read(res, declaration, stride);
        if (layout == null)
        {
            return null;
        }

        var positions = new Vector3[count];
        var normals = new Vector3[count];
        var texCoords = new Vector2[count];
        var colors = new Vector4[count];
        // One more than the highest non-null layer index. Example: layers [a, b, null, null] give
        // 2, so blend weights are read from texture-coordinate sets 2 and 3. Full layers give 4,
        // so the weights come from sets 4 and 5.
        var layers = shader?.Layers is { } names ? Array.FindLastIndex(names, l => l != null) + 1 : 0;
        var weights = layers > 1 ? new Vector4[count] : null;
        // The span covers exactly count * stride bytes, which the earlier bounds check already
        // confirmed are inside the buffer.
        var buffer2 = res.Data.AsSpan(vertexData, count * stride);
        for (var v = 0; v < count; v++)
        {
            var vertex = buffer2.Slice(v * stride, stride);
            positions[v] = layout.Position(vertex);
            normals[v] = layout.Normal(vertex);
            texCoords[v] = layout.TexCoord(vertex);
            colors[v] = layout.Color(vertex);
            if (weights != null)
            {
                var layer0 = layout.TexCoord(vertex, layers);
                var layer1 = layout.TexCoord(vertex, layers + 1);
                // Weights for layers 1 to 3 are taken from the Y of the first set and the X and Y
                // of the second, each clamped to the range 0..1.
                weights[v] = Vector4.Clamp(new Vector4(layer0.Y, layer1.X, layer1.Y, 0), Vector4.Zero, Vector4.One);
            }
        }

        // Drops a trailing partial triangle. Example: 10 indices become 9.
        indexCount -= indexCount % 3;
        var triangleIndices = new ushort[indexCount];
        for (var i = 0; i < indexCount; i++)
        {
            var index = res.UShort(indexData + i * 2);
            // A single out-of-range index discards the whole geometry, so no triangle can point
            // outside the vertex arrays.
            if (index >= count)
            {
                return null;
            }

            triangleIndices[i] = index;
        }

        // Meshes without normals get them from their faces.
        if (!layout.HasNormal)
        {
            // VertexLayout.Normal returns zero when no normal element exists, so the accumulation
            // here starts from zero vectors.
            FlatNormals(positions, triangleIndices, normals);
        }

        var name = shader?.Name?.ToLowerInvariant();
        // Lowercasing both names makes the later Contains and equality tests case-insensitive. The
        // preset falls back to the shader name.
        var preset = (shader?.Preset ?? shader?.Name)?.ToLowerInvariant();
        var diffuse = shader?.Diffuse;
        var render = diffuse != null && diffuse.StartsWith(RenderTarget, StringComparison.OrdinalIgnoreCase);

        // A render-target surface has no texture of its own, so it is drawn dark instead.
        if (render)
        {
            Array.Fill(colors, new Vector4(ScreenOff, ScreenOff, ScreenOff, 1));
            // Clearing the preset makes BlendModeOf choose Opaque and sets Emission to None.
            preset = null;
        }

        // BlendMode is chosen in order: terrain-weighted meshes are Opaque, shader names
        // containing "glass" are Translucent, and everything else goes by preset. Emission is
        // Night when the preset contains both "emissive" and "night", Always when it contains only
        // "emissive".
        var mesh = new ModelMesh
        {
            Positions = positions,
            Normals = normals,
            TexCoords = texCoords,
            Colors = colors,
            BakedLighting = !render,
            VertexColored = render,
            DarkeningDecal = name == "gta_decal_dirt",
            Indices = triangleIndices,
            DiffuseTextureName = render ? null : shader?.Diffuse,
            ShaderHash = name == null ? 0 : Joaat.Hash(name),
            DiffuseColor = PaintSlotOf(name) is var paint && paint > 0 ? new Vector4(2, paint, paint, 1) : null,
            BlendMode = weights != null ? MeshBlendMode.Opaque : name != null && name.Contains("glass") ? MeshBlendMode.Translucent : BlendModeOf(preset),
            Emission = preset?.Contains("emissive") == true ? preset.Contains("night") ? MeshEmission.Night : MeshEmission.Always : MeshEmission.None,
            Terrain = weights == null ? null : new TerrainBlend
            {
                LayerNames = [shader!.Layers[1], shader.Layers[2], shader.Layers[3]],
                Mode = TerrainBlendMode.VertexOnly,
                Weights = weights,
                MaskTexCoords = new Vector2[count]
            }
        };

        return mesh;
    }

    /// <summary> The paint slot a vehicle shader is recoloured by, or 0 where it isn't one. </summary>
    private static int PaintSlotOf(string? shader) =>
        shader != null && shader.Length > PaintShader.Length && shader.StartsWith(PaintShader, StringComparison.Ordinal) && shader[PaintShader.Length] is >= '1' and <= '3'
            ? shader[PaintShader.Length] - '0'
            : 0;

    /// <summary> The blend mode a GTA material preset encodes in its name. </summary>
    private static MeshBlendMode BlendModeOf(string? preset) => preset switch
    {
        null => MeshBlendMode.Opaque,
        _ when preset.Contains("cutout") || preset.Contains("trees") => MeshBlendMode.Cutout,
        _ when preset.Contains("glass") || preset.Contains("decal") || preset.Contains("alpha") => MeshBlendMode.Translucent,
        _ => MeshBlendMode.Opaque
    };

    /// <summary>
    /// Adds each face's unnormalised cross product to its three vertices, so vertices shared
    /// between faces get an area-weighted average. Vertices used by no triangle get UnitZ.
    /// </summary>
    private static void FlatNormals(Vector3[] positions, ushort[] triangles, Vector3[] normals)
    {
        for (var i = 0; i + 2 < triangles.Length; i += 3)
        {
            var face = Vector3.Cross(positions[triangles[i + 1]] - positions[triangles[i]], positions[triangles[i + 2]] - positions[triangles[i]]);
            normals[triangles[i]] += face;
            normals[triangles[i + 1]] += face;
            normals[triangles[i + 2]] += face;
        }

        for (var i = 0; i < normals.Length; i++)
        {
            normals[i] = normals[i].LengthSquared() > 1e-12f ? Vector3.Normalize(normals[i]) : Vector3.UnitZ;
        }
    }

    /// <summary> The stream declaration: which elements the buffer carries, and where each one sits. </summary>
    private sealed class VertexLayout
    {
        /// <summary>
        /// Element indices follow the bit order of the declaration mask.
        /// </summary>
        private const int PositionElement = 0;
        private const int NormalElement = 3;
        private const int ColorElement = 4;
        private const int TexCoordElement = 6;
        private const int ElementCount = 16;
        /// <summary>
        /// Byte offset of each element within a vertex, or -1 where the element is absent.
        /// </summary>
        private readonly int[] _offsets = new int[ElementCount];
        private readonly int[] _types = new int[ElementCount];
        public bool HasNormal => _offsets[NormalElement] >= 0;

        /// <summary> Reads the declaration, which packs the element mask plus one type nibble per element. </summary>
        public static VertexLayout? Read(Resource res, int declaration, int stride)
        {
            // Mask bit n set means element n is present. The 64 type bits come from two uints at
            // +8 and +12, one nibble per element. Offsets pile up in element order. Example: mask
            // 0x49 with types 6, 6 and 1 for elements 0, 3 and 6 puts position at 0, normal at 12
            // and texture coordinate at 24, for 28 bytes in all.
            var mask = res.UInt(declaration);
            var types = (ulong) res.UInt(declaration + 8) | (ulong) res.UInt(declaration + 12) << 32;
            var layout = new VertexLayout();
            var offset = 0;
            for (var element = 0; element < ElementCount; element++)
            {
                layout._offsets[element] = -1;
                if ((mask & (1u << element)) == 0)
                {
                    continue;
                }

                var type = (int) (types >> element * 4) & 0xF;
                var size = Size(type);
                if (size == 0)
                {
                    return null;
                }

                layout._offsets[element] = offset;
                layout._types[element] = type;
                offset += size;
            }

            // A layout with no position element, or whose elements need more bytes than the
            // stride, is rejected.
            return layout._offsets[PositionElement] < 0 || offset > stride ? null : layout;
        }

        /// <summary>
        /// Byte size of each element type. Unknown types give 0, which rejects the whole
        /// declaration.
        /// </summary>
        private static int Size(int type) => type switch
        {
            0x00 => 2, 0x01 => 4, 0x02 => 6, 0x03 => 8, // Float16 x1,x2,x3,x4
            0x04 => 4, 0x05 => 8, 0x06 => 12, 0x07 => 16, // Float32 x1,x2,x3,x4
            0x08 or 0x09 or 0x0A => 4, // Packed 32-bit formats
            _ => 0
        };

        public Vector3 Position(ReadOnlySpan<byte> v) => Read3(v, PositionElement);

        /// <summary> The vertex normal; zero where the mesh carries none. </summary>
        public Vector3 Normal(ReadOnlySpan<byte> v) => _offsets[NormalElement] < 0 ? Vector3.Zero
            : Read3(v, NormalElement) is var n && n.LengthSquared() > 1e-8f ? Vector3.Normalize(n) : Vector3.UnitZ;

        /// <summary>
        /// Sets 0 to 7 map to elements 6 to 13, and any other set reads as zero. Only the first two
        /// components are read, from two- or four-wide Float16 or from Float32 types with two to
        /// four components. Other types give zero.
        /// </summary>
        public Vector2 TexCoord(ReadOnlySpan<byte> v, int set = 0)
        {
            var element = TexCoordElement + set;
            var offset = set is >= 0 and < 8 ? _offsets[element] : -1;
            if (offset < 0)
            {
                return Vector2.Zero;
            }

            return _types[element] switch
            {
                0x01 or 0x03 => new Vector2(Half(v, offset), Half(v, offset + 2)), // Some props are Float16 rather than Float32.
                0x05 or 0x06 or 0x07 => new Vector2(Single(v, offset), Single(v, offset + 4)),
                _ => Vector2.Zero
            };
        }

        /// <summary>
        /// Only the packed 32-bit types 0x08 and 0x09 are read. Any other colour, or a missing one,
        /// gives opaque white.
        /// </summary>
        public Vector4 Color(ReadOnlySpan<byte> v)
        {
            var offset = _offsets[ColorElement];
            return offset < 0 || _types[ColorElement] is not 0x08 and not 0x09 ? Vector4.One
                : new Vector4(v[offset + 2], v[offset + 1], v[offset], v[offset + 3]) / 255; // GTA stores BGRA.
        }

        /// <summary>
        /// Types with fewer than three components give zero.
        /// </summary>
        private Vector3 Read3(ReadOnlySpan<byte> v, int element)
        {
            var offset = _offsets[element];
            return _types[element] switch
            {
                0x02 or 0x03 => new Vector3(Half(v, offset), Half(v, offset + 2), Half(v, offset + 4)),
                0x06 or 0x07 => new Vector3(Single(v, offset), Single(v, offset + 4), Single(v, offset + 8)),
                // Three signed 10-bit components.
                0x0A => Packed(BinaryPrimitives.ReadUInt32LittleEndian(v[offset..])),
                _ => Vector3.Zero
            };
        }

        private static Vector3 Packed(uint value)
        {
            // Shifting the low 10 bits to the top and arithmetic-shifting back sign-extends them.
            // Example: 0x1FF gives 511/511 = 1, 0x3FF gives -1/511, and 0x200 gives -512/511, just
            // past -1.
            static float Part(uint bits) => ((int) ((bits & 0x3FF) << 22) >> 22) / 511f;
            return new Vector3(Part(value), Part(value >> 10), Part(value >> 20));
        }

        /// <summary>
        /// Offsets are relative to the start of the vertex slice.
        /// </summary>
        private static float Half(ReadOnlySpan<byte> v, int at) => (float) BinaryPrimitives.ReadHalfLittleEndian(v[at..]);
        private static float Single(ReadOnlySpan<byte> v, int at) => BinaryPrimitives.ReadSingleLittleEndian(v[at..]);
    }
}
