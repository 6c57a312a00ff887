/*
 * Reads game model resources (.ydr drawables, .ydd drawable dictionaries and .yft fragments) from
 * their bytes into ModelData meshes, and reports where each geometry, vertex buffer and embedded
 * texture sits in the decompressed resource so they can be rewritten in place. ReadModels fetches
 * bytes and header through IGameFileSystem, can read a skeleton from a second file, and passes
 * everything to the static Read. Read opens a ResourceData flagged Enhanced by header version,
 * finds the drawable offsets for the extension, and calls Convert. Convert takes the first level
 * of detail that has models, decodes shaders in the original or enhanced layout, turns each
 * geometry into a mesh through Buffers and VertexDeclaration, applies bone transforms and skin
 * weights, then gives cloth vertices the bones of their nearest weighted neighbour. Fragments also
 * get wheel meshes placed from physics data. Offsets are ints into the resource, and -1 means
 * absent throughout.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Models;

/// <summary>
/// Lit les modèles d'une ressource de jeu (.ydr, .ydd, .yft), enhanced ou originaux.
/// </summary>
public sealed class DrawableReader : IModelReader
{
    /// <summary>
    /// Header versions of the enhanced layout. Open sets ResourceData.Enhanced when the version
    /// equals either one, which switches the buffer, shader and vertex-layout offsets used below.
    /// </summary>
    public const int EnhancedDrawableVersion = 159;
    public const int EnhancedFragmentVersion = 171;
    /// <summary>
    /// Length handed to Block when following a drawable pointer, so ResolveArray is asked for one
    /// whole drawable of this many bytes.
    /// </summary>
    const int DrawableLength = 168;

    // Drawable
    const int ShaderGroupPointer = 16;
    /// <summary>
    /// Offset of the bounding-sphere centre inside a drawable; StoredGeometries reports it as
    /// SphereAt.
    /// </summary>
    const int BoundsCenterOffset = 32;
    /// <summary>
    /// Offset of the drawable's minimum bound; Convert reads it as BoundsMin and StoredGeometries
    /// lists it first in every Boxes array.
    /// </summary>
    const int BoundsMinOffset = 48;
    const int ModelBoundsPointer = 24;
    const int BoxLength = 32;
    const int BoundsMaxOffset = 64;
    /// <summary>
    /// Start of four consecutive 8-byte level-of-detail pointers; level n is read at ModelsHigh + n
    /// * 8.
    /// </summary>
    const int ModelsHigh = 80;
    /// <summary>
    /// Checked together with ModelsHigh: when both are zero the drawable is treated as having no
    /// models at all.
    /// </summary>
    const int ModelsPointer = 160;
    /// <summary>
    /// Sampler key used to fill StoredGeometry.Texture from a shader's texture table.
    /// </summary>
    static readonly uint DiffuseSamplerHash = Joaat.Hash("diffusesampler");
    const int EmbeddedTexturesPointer = 8;
    /// <summary>
    /// Maps hashed enhanced parameter names onto hashed original sampler and parameter names, so
    /// ReadEnhancedShader stores textures and vectors under the keys ConvertGeometry looks up for
    /// original shaders; names not listed keep their own hash.
    /// </summary>
    static readonly Dictionary<uint, uint> EnhancedParameterNames = new[]
    {
        ("DiffuseTex", "DiffuseSampler"), ("DiffuseTex2", "DiffuseSampler2"),
        ("DiffuseHfTex", "DiffuseHfSampler"), ("BumpTex", "BumpSampler"),
        ("SpecularTex", "SpecSampler"), ("DetailTex", "DetailSampler"),
        ("DirtTex", "DirtSampler"), ("damagetexture", "DamageSampler"),
        ("TintPaletteTex", "TintPaletteSampler"), ("PlateBgTex", "PlateBgSampler"),
        // Terrain
        ("heightTexture", "heightSampler"), ("lookupTexture", "lookupSampler"),
        ("DiffuseTexture_layer0", "TextureSampler_layer0"), ("DiffuseTexture_layer1", "TextureSampler_layer1"),
        ("DiffuseTexture_layer2", "TextureSampler_layer2"), ("DiffuseTexture_layer3", "TextureSampler_layer3"),
        ("BumpTexture_layer0", "BumpSampler_layer0"), ("BumpTexture_layer1", "BumpSampler_layer1"),
        ("BumpTexture_layer2", "BumpSampler_layer2"), ("BumpTexture_layer3", "BumpSampler_layer3"),
        // Vectors
        ("DiffuseColor", "matDiffuseColor"), ("DiffuseColor2", "matDiffuseColor2"),
        ("SpecularColor", "specularIntensityMult"), ("Specular", "specularFalloffMult"),
        ("Bumpiness", "bumpiness"), ("EmissiveMultiplier", "emissiveMultiplier")
    }.ToDictionary(p => Joaat.Hash(p.Item1), p => Joaat.Hash(p.Item2));
    /// <summary>
    /// Gives each tree shader name hash the hash of its ".sps" preset name; ReadEnhancedShader uses
    /// it as the shader FileName, and other shaders get 0.
    /// </summary>
    static readonly Dictionary<uint, uint> EnhancedPresets = TreePresetNames.ToDictionary(
        Joaat.Hash, n => Joaat.Hash(n + ".sps"));

    /// <summary>
    /// A property, so each access builds a new array; EnhancedPresets and TreePresets read it once
    /// at static initialisation.
    /// </summary>
    static string[] TreePresetNames => new[]
    {
        "trees", "trees_camera_aligned", "trees_camera_facing", "trees_lod", "trees_lod2", "trees_lod2d",
        "trees_lod_tnt", "trees_normal", "trees_normal_diffspec", "trees_normal_diffspec_tnt", "trees_normal_spec",
        "trees_normal_spec_camera_aligned", "trees_normal_spec_camera_aligned_tnt", "trees_normal_spec_camera_facing",
        "trees_normal_spec_camera_facing_tnt", "trees_normal_spec_tnt", "trees_normal_spec_wind",
        "trees_shadow_proxy", "trees_tnt"
    };

#pragma warning disable format
    // Groupe de shaders
    const int ShadersPointer = 16;
    /// <summary>
    /// Shaders reads the shader count at this offset of the shader group and the pointer array at
    /// offset 16.
    /// </summary>
    const int ShadersCount = 24;

    // Modèle
    const int GeometriesPointer = 8;
    const int GeometriesCount = 16;
    const int ShaderMappingPointer = 32;
    /// <summary>
    /// 32-bit value in a model: bits 8 to 15 non-zero mean skinned, the top byte is the bone the
    /// model is attached to. The same offset is read as the entry count of a drawable dictionary.
    /// </summary>
    const int SkeletonBinding = 40;
    /// <summary>
    /// Convert skips a model whose 16-bit value here has bit 0 clear.
    /// </summary>
    const int RenderMaskFlags = 44;
    
    /// <summary>
    /// Bone-index sentinel written by WithBones for a vertex whose third blend index rounds to 255;
    /// FollowNeighbours replaces every such entry before the mesh is returned.
    /// </summary>
    const ulong ClothVertex = 0xFFFFFFFFFFFFFFFF;
    
    // Géométries
    const int GeometryLength = 152;
    /// <summary>
    /// Pointer to a table of 16-bit bone ids that translates a geometry's blend indices into
    /// skeleton bones; its count is the 16-bit value at GeometryBoneIdsCount.
    /// </summary>
    const int GeometryBoneIdsPointer = 104;
    const int GeometryBoneIdsCount = 114;

    // Composantes de sommet
    const int PositionComponent = 0;
    const int BlendWeightsComponent = 1;
    const int BlendIndicesComponent = 2;
    const int NormalComponent = 3;
    const int ColorComponent = 4;
    const int SecondColorComponent = 5;
    const int TexCoordComponent = 6;
    const int SecondTexCoordComponent = 7;
    const int TangentComponent = 14;
    const int BinormalComponent = 15;

    // Vehicle
    const int FragDrawablePointer = 48;
    /// <summary>
    /// Fragment field pointing to the bone transform block read by FragmentPose.
    /// </summary>
    const int FragBoneTransformsPointer = 168;
    /// <summary>
    /// Fragment field pointing to the physics block from which AddWheels finds child drawables and
    /// their placements.
    /// </summary>
    const int FragPhysicsPointer = 240;
    /// <summary>
    /// Preset whose hair layers are dropped in ConvertGeometry when their orderNumber vector has X
    /// above zero.
    /// </summary>
    static readonly uint SpikedHairPreset = Joaat.Hash("ped_hair_spiked.sps");
    static readonly uint OrderNumberParameter = Joaat.Hash("orderNumber");
#pragma warning restore format

    /// <summary>
    /// The only instance state; everything after ReadModels works on bytes through static methods.
    /// </summary>
    readonly IGameFileSystem _files;

    /// <summary>Crée un lecteur de modèles au-dessus du système de fichiers.</summary>
    public DrawableReader(IGameFileSystem files)
    {
        _files = files;
    }

    /// <summary>
    /// Lit les géométries d'un modèle, indépendamment du squelette.
    /// </summary>
    public IReadOnlyDictionary<uint, ModelData> ReadModels(string path)
    {
        // Without a skeleton path no bone data is attached: Read receives a null skeleton, so
        // neither .ydr nor .ydd meshes get BoneIndices.
        return ReadModels(path, null);
    }

    /// <summary>
    /// Lit les modèles d'une ressource de jeu (.ydr, .ydd, .yft), enhanced ou originaux.
    /// </summary>
    public IReadOnlyDictionary<uint, ModelData> ReadModels(string path, string? skeletonPath)
    {
        // A missing file yields an empty dictionary, but a file that exists without a resource
        // header throws.
        var data = _files.ReadFile(path);

        if (data is null)
            return new Dictionary<uint, ModelData>();

        var header = _files.GetResourceHeader(path)
            ?? throw new InvalidDataException($"{path} n'est pas une ressource.");

        // Any failure other than InvalidDataException, including one raised while reading the
        // skeleton file, is rethrown as InvalidDataException with the same message, so callers
        // catch a single exception type.
        try
        {
            // The tuple holds the bind pose and the skeleton of the skeleton file, or two nulls
            // when that file is absent or not a resource.
            var skeleton = skeletonPath is null ? (null, null) : ReadSkeleton(skeletonPath);
            // The file name without extension is hashed by Read and becomes the dictionary key for
            // .ydr and .yft results.
            return Read(data, header, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path),
                skeleton.Item1, skeleton.Item2);
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            throw new InvalidDataException(e.Message, e);
        }
    }

    (Matrix4x4[]? Pose, SkeletonData? Skeleton) ReadSkeleton(string path)
    {
        var data = _files.ReadFile(path);
        // The header is only asked for when bytes exist, so a missing skeleton file returns nulls
        // instead of throwing.
        var header = data is null ? null : _files.GetResourceHeader(path);

        if (header is null)
            return (null, null);

        var res = Open(data!, header.Value);

        // Files other than .yft are read as a drawable starting at offset 0.
        if (!path.EndsWith(".yft", StringComparison.OrdinalIgnoreCase))
            return (SkeletonPose(res, 0), Skeleton(res, 0));

        // For a fragment the drawable's own skeleton pose is preferred and FragmentPose is the
        // fallback, the reverse of the order Read uses for a .yft body.
        var drawable = Block(res, res.UInt64(FragDrawablePointer), DrawableLength);
        return (SkeletonPose(res, drawable) ?? FragmentPose(res), Skeleton(res, drawable));
    }

    /// <summary>
    /// Every entry point starts here: page sizes come from the header's SystemFlags, and the
    /// version decides which layout the later reads assume.
    /// </summary>
    static ResourceData Open(ReadOnlySpan<byte> data, ResourceHeader header) => new(data, ResourcePages.Size(header.SystemFlags))
    {
        Enhanced = header.Version is EnhancedDrawableVersion or EnhancedFragmentVersion
    };

    /// <summary>Lit les modèles d'une ressource déjà chargée, rangés par hachage de nom.</summary>
    public static Dictionary<uint, ModelData> Read(ReadOnlySpan<byte> data, ResourceHeader header, string name,
        string extension, Matrix4x4[]? pose = null, SkeletonData? skeleton = null)
    {
        var res = Open(data, header);
        // Key for the single model of a .ydr or .yft; .ydd entries use the hashes stored in the
        // dictionary instead.
        var hash = Joaat.Hash(name);
        var result = new Dictionary<uint, ModelData>();

        switch (extension.ToLowerInvariant())
        {
            case ".ydr":
            {
                // The external skeleton only acts as a switch here: when one was given, the
                // drawable's own skeleton at offset 0 is used as bone data, with no bone map and
                // no fallback shader group.
                var model = Convert(res, hash, 0, SkeletonPose(res, 0), -1,
                    skeleton is null ? null : Skeleton(res, 0));

                if (model is not null)
                    result[hash] = model;

                break;
            }

            case ".yft":
            {
                var drawable = Block(res, res.UInt64(FragDrawablePointer), DrawableLength);
                // The body pose prefers the fragment's bone transforms and falls back to the
                // drawable skeleton; no bone data is attached to fragment meshes.
                var body = Convert(res, hash, drawable, FragmentPose(res) ?? SkeletonPose(res, drawable));

                // Wheels are added only when the body produced a model.
                if (body is not null)
                    result[hash] = AddWheels(res, body, drawable);

                break;
            }

            case ".ydd":
            {
                // The name count sits at offset 40 and the drawable count at 56; the loop below
                // runs to the smaller one, so surplus entries in either array are ignored.
                var count = res.UInt16(SkeletonBinding);
                var hashCount = res.UInt16(56);
                // Name hashes are 4 bytes each, drawable pointers 8 bytes each.
                var hashes = res.ResolveArray(res.UInt64(32), count, 4, "noms des modèles");
                var models = res.ResolveArray(res.UInt64(48), hashCount, 8, "modèles");
                var drawables = new Dictionary<uint, int>();

                // A repeated name hash overwrites the earlier entry, so only the last drawable
                // with that name is converted.
                for (var i = 0; i < count && i < hashCount; i++)
                    drawables[res.UInt32(hashes + i * 4)] = Block(res, res.UInt64(models + i * 8), DrawableLength);

                foreach (var (nameHash, d) in drawables)
                {
                    // Each drawable uses its own skeleton pose when it has one, otherwise the pose
                    // passed in.
                    var ownPose = SkeletonPose(res, d);
                    // Its own skeleton is built only when it has a pose and an external skeleton
                    // was given; BoneMap then translates its bone indices into the external
                    // skeleton by tag.
                    var ownSkeleton = ownPose is not null && skeleton is not null ? Skeleton(res, d) : null;
                    var map = ownSkeleton is null ? null : BoneMap(ownSkeleton, skeleton!);
                    // Bone data is the external skeleton when the drawable has no skeleton of its
                    // own or a map exists. For example, a drawable with its own skeleton and an
                    // external one gets a map and the external bones; without an external skeleton
                    // bones stay null.
                    var bones = ownPose is null || map is not null ? skeleton : null;
                    var model = Convert(res, nameHash, d, ownPose ?? pose, -1, bones, map);

                    if (model is not null)
                        result[nameHash] = model;
                }

                break;
            }

            default:
                // Unknown extensions throw; ReadModels lets this exception through unchanged
                // because it is already an InvalidDataException.
                throw new InvalidDataException($"Type de modèle non géré : {name}{extension}");
        }

        return result;
    }

    /// <summary>Extrait les géométries d'une ressource avec leurs emplacements, pour les réécrire.</summary>
    public static List<StoredGeometry> StoredGeometries(ReadOnlySpan<byte> data, ResourceHeader header, string extension, uint nameHash)
    {
        var res = Open(data, header);
        var stored = new List<StoredGeometry>();
        // A negative result (unknown extension, missing fragment drawable, or a name hash absent
        // from a dictionary) gives an empty list.
        var drawable = FindDrawable(res, extension, nameHash);

        // && binds tighter than ||: the list is empty when no drawable was found, or when both
        // model pointers are zero.
        if (drawable < 0 || res.UInt64(drawable + ModelsPointer) == 0 && res.UInt64(drawable + ModelsHigh) == 0)
            return stored;

        // Same pose choice as Read, so stored positions match the imported meshes.
        var pose = extension.Equals(".yft", StringComparison.OrdinalIgnoreCase)
            ? (FragmentPose(res) ?? SkeletonPose(res, drawable)) : SkeletonPose(res, drawable);

        var shaders = Shaders(res, drawable);

        // Unlike Convert, every level of detail is walked, and each geometry records its level.
        for (var level = 0; level < 4; level++)
        {
            var models = ModelList(res, res.UInt64(drawable + ModelsHigh + level * 8));

            if (models is null)
                continue;

            foreach (var model in models)
            {
                if (model < 0)
                    continue;

                // Same binding decode as Convert. For example 0x05000000 is not skinned and uses
                // pose[5]; 0x05000100 is skinned and stays at identity because skinning is done
                // per vertex.
                var binding = res.UInt32(model + SkeletonBinding);
                var skinned = ((binding >> 8) & 0xFF) != 0;
                var bone = (int)(binding >>> 24);
                var transform = !skinned && pose is not null && bone < pose.Length ? pose[bone] : Matrix4x4.Identity;
                var geometryCount = res.UInt16(model + 16);
                var geometries = res.ResolveArray(res.UInt64(model + 8), geometryCount, 8, "géométries");
                // A single geometry has one box; otherwise the model box comes first, followed by
                // one box per geometry. With 3 geometries there are 4 boxes and geometry g's box
                // is at boxesAt + (g + 1) * 32.
                var boxCount = geometryCount > 1 ? geometryCount + 1 : 1;
                var boxes = res.UInt64(model + 24);
                var boxesAt = boxes == 0 ? -1 : res.ResolveArray(boxes, boxCount, BoxLength, "boîtes");
                var indices = res.UInt64(model + 32);
                var shaderIndices = indices == 0
                    ? -1 : res.ResolveArray(indices, geometryCount, 2, "shaders des géométries");

                for (var g = 0; g < geometryCount; g++)
                {
                    var geometry = Block(res, res.UInt64(geometries + g * 8), GeometryLength);

                    if (geometry < 0)
                        continue;

                    var buffers = Buffers(res, geometry);

                    if (buffers is null)
                        continue;

                    var shaderIndex = shaderIndices < 0 ? -1 : res.UInt16(shaderIndices + g * 2);
                    var shader = shaderIndex >= 0 && shaderIndex < shaders.Count ? shaders[shaderIndex] : null;
                    var (declaration, vertexAt, vertexLength, count, indicesAt, indexCount) = buffers.Value;
                    // Every geometry's box list starts with the drawable bounds, then the model
                    // box and, when there are several geometries, the geometry's own box.
                    var boxesAndSphere = new List<int> { drawable + BoundsMinOffset };

                    if (boxesAt >= 0)
                    {
                        boxesAndSphere.Add(boxesAt);
                        if (geometryCount > 1)
                            boxesAndSphere.Add(boxesAt + (g + 1) * BoxLength);
                    }

                    // Vertices are read from the first vertex buffer only.
                    var bytes = res.Bytes(vertexAt, vertexLength);
                    var positions = new Vector3[count];

                    for (var v = 0; v < count; v++)
                        positions[v] = Vector3.Transform(Xyz(declaration.Read(bytes, v * declaration.Stride, 0)), transform);

                    // Trailing indices that do not complete a triangle are dropped; 14 indices
                    // give 12. These indices are not checked against the vertex count.
                    var triangles = new ushort[indexCount - indexCount % 3];

                    for (var i = 0; i < triangles.Length; i++)
                        triangles[i] = res.UInt16(indicesAt + i * 2);

                    // Vertices is set only when the position component has a type Write can encode
                    // (3, 6, 7 or 11); otherwise the geometry cannot be edited in place.
                    stored.Add(new(level, indicesAt, positions, triangles)
                    {
                        Vertices = declaration.CanWrite(PositionComponent)
                            ? new(declaration, vertexAt, buffers.Value.SecondVertexAt, count, transform) : null,
                        Boxes = boxesAndSphere.ToArray(),
                        SphereAt = drawable + BoundsCenterOffset,
                        GeometryAt = geometry,
                        VertexBufferAt = Block(res, res.UInt64(geometry + 24), BoundsMaxOffset),
                        IndexBufferAt = Block(res, res.UInt64(geometry + 56), BoundsMaxOffset),
                        VertexAt = vertexAt,
                        Stride = declaration.Stride,
                        ShaderIndex = shaderIndex,
                        Texture = shader?.Textures.GetValueOrDefault(DiffuseSamplerHash)
                    });
                }
            }
        }

        return stored;
    }

    /// <summary>Liste les textures embarquées du modèle, dans leur ordre de stockage.</summary>
    public static List<StoredTexture> StoredTextures(ReadOnlySpan<byte> data, ResourceHeader header, string extension, uint nameHash)
    {
        // The chain drawable, shader group, embedded texture dictionary stops at the first null
        // pointer and returns an empty list.
        var res = Open(data, header);
        var drawable = FindDrawable(res, extension, nameHash);
        var shaderGroup = drawable < 0 ? -1 : Block(res, res.UInt64(drawable + ShaderGroupPointer), BoundsMaxOffset);
        var ytd = shaderGroup < 0 ? -1 : Block(res, res.UInt64(shaderGroup + EmbeddedTexturesPointer), BoundsMaxOffset);

        return ytd < 0 ? [] : YtdReader.LocateDictionary(res, ytd);
    }

    /// <summary>
    /// Resolves the drawable offset for an extension: 0 for .ydr, the fragment's drawable for .yft,
    /// the named entry for .ydd, and -1 for anything else.
    /// </summary>
    static int FindDrawable(ResourceData res, string extension, uint nameHash) => extension.ToLowerInvariant() switch
    {
        ".ydr" => 0,
        ".yft" => Block(res, res.UInt64(FragDrawablePointer), DrawableLength),
        ".ydd" => FindInDictionary(res, nameHash),
        _ => -1
    };

    static int FindInDictionary(ResourceData res, uint nameHash)
    {
        // Reads the same dictionary arrays as the .ydd branch of Read.
        var count = res.UInt16(SkeletonBinding);
        var hashCount = res.UInt16(56);
        var hashes = res.ResolveArray(res.UInt64(32), count, 4, "noms des modèles");
        var models = res.ResolveArray(res.UInt64(48), hashCount, 8, "modèles");
        var result = -1;

        // The loop does not stop at a match, so with duplicate name hashes the last matching entry
        // wins; no match leaves -1.
        for (var i = 0; i < count && i < hashCount; i++)
        {
            if (res.UInt32(hashes + i * 4) == nameHash)
                result = Block(res, res.UInt64(models + i * 8), DrawableLength);
        }

        return result;
    }

    /// <summary>
    /// A zero pointer means absent and gives -1; otherwise the offset ResolveArray returns for one
    /// element of the given length.
    /// </summary>
    static int Block(ResourceData res, ulong pointer, int length) =>
        pointer == 0 ? -1 : res.ResolveArray(pointer, 1, length, "bloc");

    /// <summary>
    /// Builds one ModelData from the drawable at d. shaderSource names another drawable whose
    /// shaders are borrowed when d's own group is empty; bones and boneMap, when given, add skin
    /// data to each mesh.
    /// </summary>
    static ModelData? Convert(ResourceData res, uint hash, int d, Matrix4x4[]? pose = null,
        int shaderSource = -1, SkeletonData? bones = null, int[]? boneMap = null)
    {
        // Null when there is no drawable or none of its detail levels has models.
        if (d < 0 || Models(res, d) is not { } models)
            return null;

        var shaders = Shaders(res, d);

        // Le groupe propre peut être vide ; on reprend alors celui du modèle source.
        if (shaders.Count == 0 && shaderSource >= 0)
            shaders = Shaders(res, shaderSource);

        var meshes = new List<ModelMesh>();

        foreach (var model in models)
        {
            // Null model slots and models with render-mask bit 0 clear produce no meshes.
            if (model < 0 || (res.UInt16(model + RenderMaskFlags) & 1) == 0)
                continue;

            var binding = res.UInt32(model + SkeletonBinding);
            var skinned = ((binding >> 8) & 0xFF) != 0;
            var bone = (int)(binding >>> 24);
            // Rigid models take the pose matrix of their bone; skinned models, a missing pose or a
            // bone past the pose leave them at identity.
            var transform = !skinned && pose is not null && bone < pose.Length ? pose[bone] : Matrix4x4.Identity;
            var geometryCount = res.UInt16(model + 16);
            var geometries = res.ResolveArray(res.UInt64(model + 8), geometryCount, 8, "géométries");
            var indices = res.UInt64(model + 32);
            var shaderIndices = indices == 0
                ? -1 : res.ResolveArray(indices, geometryCount, 2, "shaders des géométries");

            for (var g = 0; g < geometryCount; g++)
            {
                var geometry = Block(res, res.UInt64(geometries + g * 8), GeometryLength);

                if (geometry < 0)
                    continue;

                // Without a shader index table every geometry uses shader 0; an index past the
                // list gives a null shader, which converts with default material values.
                var shaderIndex = shaderIndices < 0 ? 0 : res.UInt16(shaderIndices + g * 2);
                var mesh = ConvertGeometry(res, geometry,
                    shaderIndex < shaders.Count ? shaders[shaderIndex] : null, shaders);

                if (mesh is not null)
                {
                    // Transform builds a new mesh, so it is skipped for the identity matrix.
                    if (!transform.IsIdentity)
                        mesh = Transform(mesh, transform);

                    // Transform runs before WithBones because Transform does not carry bone arrays
                    // over.
                    if (bones is not null)
                    {
                        // Bad bone data only drops skinning: the mesh is kept without bone
                        // indices.
                        try { mesh = WithBones(res, geometry, mesh, bones, boneMap, skinned, bone); }
                        catch (InvalidDataException) { }
                    }

                    meshes.Add(mesh);
                }
            }
        }

        // Runs after all geometries are converted so a cloth vertex can take the bones of a
        // weighted vertex in any mesh of the model.
        FollowNeighbours(meshes);

        // bounds holds the shader group block; its EmbeddedTexturesPointer field leads to the
        // texture dictionary read below.
        var bounds = Block(res, res.UInt64(d + ShaderGroupPointer), BoundsMaxOffset);
        var textures = bounds < 0 ? -1 : Block(res, res.UInt64(bounds + EmbeddedTexturesPointer), BoundsMaxOffset);

        // Skeleton is reported only when at least one mesh ended up with bone indices.
        return new()
        {
            NameHash = hash,
            BoundsMin = Vec3(res, d + BoundsMinOffset),
            BoundsMax = Vec3(res, d + BoundsMaxOffset),
            Meshes = meshes,
            EmbeddedTextures = textures >= 0 ? YtdReader.ReadDictionary(res, textures) : [],
            Skeleton = meshes.Any(m => m.BoneIndices is not null) ? bones : null
        };
    }

    /// <summary>
    /// Returns a copy of mesh with per-vertex bone indices (four 16-bit slots packed into a ulong)
    /// and weights, or mesh unchanged when the data needed is missing.
    /// </summary>
    static ModelMesh WithBones(ResourceData res, int g, ModelMesh mesh, SkeletonData bones, int[]? map,
        bool skinned, int bone)
    {
        var count = mesh.Positions.Length;
        // Number of valid bone indices: the map length when own bones are mapped onto another
        // skeleton, otherwise the target skeleton's bone count.
        var mapped = map?.Length ?? bones.Count;
        var indices = new ulong[count];
        var weights = new Vector4[count];

        if (!skinned)
        {
            // A rigid model whose bone is out of range keeps no bone data.
            if (bone >= mapped)
                return mesh;

            // Every vertex of a rigid model hangs fully on its binding bone in slot 0. For example
            // bone 3 with map[3] = 12 gives index 12 and weight (1, 0, 0, 0) on each vertex.
            Array.Fill(indices, (ulong)(map?[bone] ?? bone));
            Array.Fill(weights, Vector4.UnitX);
            return WithBones(mesh, indices, weights);
        }

        // Skinning needs a vertex buffer whose count matches the mesh and that holds both blend
        // weights and blend indices; otherwise the mesh stays without bones.
        if (Buffers(res, g) is not { } buffers || buffers.VertexCount != count
            || !buffers.Declaration.Has(BlendWeightsComponent) || !buffers.Declaration.Has(BlendIndicesComponent))
        {
            return mesh;
        }

        var boneIdsCount = res.UInt16(g + GeometryBoneIdsCount);
        var boneIdsPointer = res.UInt64(g + GeometryBoneIdsPointer);
        // The geometry's bone id table is used only when it is non-empty, its size differs from
        // mapped and its pointer is set; otherwise blend indices are read as skeleton bone numbers
        // directly.
        var boneIds = boneIdsCount > 0 && boneIdsCount != mapped && boneIdsPointer != 0
            ? res.ResolveArray(boneIdsPointer, boneIdsCount, 2, "os de la géométrie") : -1;
        var declaration = buffers.Declaration;
        var bytes = res.Bytes(buffers.VertexAt, buffers.VertexLength);

        for (var v = 0; v < count; v++)
        {
            var vertex = v * declaration.Stride;
            var w = declaration.Read(bytes, vertex, BlendWeightsComponent);
            var i = declaration.Read(bytes, vertex, BlendIndicesComponent);

            // A third blend index of 255 marks the vertex for FollowNeighbours instead of giving
            // it bones.
            if (MathF.Round(i.Z * 255) >= 255)
            {
                indices[v] = ClothVertex;
                continue;
            }

            ulong packed = 0;
            float total;

            for (var c = 0; c < 4; c++)
            {
                // Blend indices are decoded as normalised bytes, so multiplying by 255 and
                // rounding restores the integer index.
                var index = (int)MathF.Round(i[c] * 255);

                if (boneIds >= 0)
                    index = index < boneIdsCount ? res.UInt16(boneIds + index * 2) : 0;

                // An index still out of range is sent to bone 0 with zero weight, so it cannot
                // point outside the skeleton.
                if (index >= mapped)
                {
                    index = 0;
                    w[c] = 0;
                }

                // Slot c occupies bits 16c to 16c + 15. Indices 2, 5, 0, 0 without a map pack to
                // 0x0000000000050002.
                packed |= (ulong)(map?[index] ?? index) << (c * 16);
            }

            total = w.X + w.Y + w.Z + w.W;
            indices[v] = packed;
            // Weights are rescaled to sum to 1, for example (0.5, 0.3, 0, 0) becomes (0.625,
            // 0.375, 0, 0); a near-zero sum puts the full weight on slot 0.
            weights[v] = total > 0.0001f ? w / total : Vector4.UnitX;
        }

        return WithBones(mesh, indices, weights);
    }

    /// <summary>
    /// Rewrites the BoneIndices and BoneWeights arrays of the given meshes in place; the search
    /// compares every cloth vertex with every weighted vertex, by squared distance.
    /// </summary>
    static void FollowNeighbours(List<ModelMesh> meshes)
    {
        // Nothing to do when no mesh contains a cloth vertex.
        if (!meshes.Any(m => m.BoneIndices?.Contains(ClothVertex) == true))
            return;

        // Un sommet de vêtement prend les os du sommet pondéré le plus proche.
        var weighted = new List<(Vector3 Position, ulong Bone, Vector4 Weight)>();

        foreach (var mesh in meshes)
        {
            for (var v = 0; mesh.BoneIndices is { } bones && v < bones.Length; v++)
            {
                if (bones[v] != ClothVertex)
                    weighted.Add((mesh.Positions[v], bones[v], mesh.BoneWeights![v]));
            }
        }

        foreach (var mesh in meshes)
        {
            for (var v = 0; mesh.BoneIndices is { } bones && v < bones.Length; v++)
            {
                if (bones[v] != ClothVertex)
                    continue;

                // If no weighted vertex exists anywhere, cloth vertices end on bone 0 with full
                // weight.
                var bone = 0UL;
                var weight = Vector4.UnitX;
                var best = float.MaxValue;

                foreach (var (position, b, w) in weighted)
                {
                    var distance = Vector3.DistanceSquared(position, mesh.Positions[v]);

                    if (distance < best)
                        (bone, weight, best) = (b, w, distance);
                }

                bones[v] = bone;
                mesh.BoneWeights![v] = weight;
            }
        }
    }

    /// <summary>
    /// Copy of a mesh with new bone arrays; every other array is the same instance as in the source
    /// mesh.
    /// </summary>
    static ModelMesh WithBones(ModelMesh mesh, ulong[] indices, Vector4[] weights) => new()
    {
        Positions = mesh.Positions,
        Normals = mesh.Normals,
        TexCoords = mesh.TexCoords,
        Colors = mesh.Colors,
        Indices = mesh.Indices,
        BoneIndices = indices,
        BoneWeights = weights,
        DiffuseTextureName = mesh.DiffuseTextureName,
        BlendMode = mesh.BlendMode,
        Emission = mesh.Emission,
        Terrain = mesh.Terrain,
        VertexColored = mesh.VertexColored,
        TintTextureName = mesh.TintTextureName,
        TintTexCoords = mesh.TintTexCoords,
        PaletteTextureName = mesh.PaletteTextureName,
        ShaderHash = mesh.ShaderHash,
        ShaderTextures = mesh.ShaderTextures,
        DiffuseColor = mesh.DiffuseColor,
        SpecularIntensity = mesh.SpecularIntensity,
        SpecularFalloff = mesh.SpecularFalloff
    };

    // Le premier niveau de détail qui porte des modèles, du plus détaillé au moins détaillé
    static List<int>? Models(ResourceData res, int d)
    {
        // Both model pointers zero means no models.
        if (res.UInt64(d + ModelsPointer) == 0 && res.UInt64(d + ModelsHigh) == 0)
            return null;

        // Levels are tried from ModelsHigh onwards and the first one with a non-empty list is
        // returned.
        for (var level = 0; level < 4; level++)
        {
            if (ModelList(res, res.UInt64(d + ModelsHigh + level * 8)) is { } models)
                return models;
        }

        return null;
    }

    /// <summary>
    /// Reads one level-of-detail header of 16 bytes: the model pointer array at 0 and its 16-bit
    /// count at 10.
    /// </summary>
    static List<int>? ModelList(ResourceData res, ulong headerPointer)
    {
        if (headerPointer == 0)
            return null;

        var header = res.ResolveArray(headerPointer, 1, 16, "niveau de détail");
        var modelsPointer = res.UInt64(header);
        var count = res.UInt16(header + 10);

        if (modelsPointer == 0 || count == 0)
            return null;

        var modelsAt = res.ResolveArray(modelsPointer, count, 8, "modèles du niveau de détail");
        var models = new List<int>(count);

        for (var i = 0; i < count; i++)
            models.Add(Block(res, res.UInt64(modelsAt + i * 8), 48));

        return models;
    }

    /// <summary>
    /// Counts the models on all four levels, plus the list at ModelsPointer when that pointer
    /// differs from the first level's, so the same list is not counted twice; AddWheels uses it to
    /// skip child drawables without models.
    /// </summary>
    static int AllModelsCount(ResourceData res, int d)
    {
        if (res.UInt64(d + ModelsPointer) == 0 && res.UInt64(d + ModelsHigh) == 0)
            return 0;

        var count = 0;

        for (var level = 0; level < 4; level++)
            count += ModelList(res, res.UInt64(d + ModelsHigh + level * 8))?.Count ?? 0;

        var pointer = res.UInt64(d + ModelsPointer);

        if (pointer != 0 && pointer != res.UInt64(d + ModelsHigh))
            count += ModelList(res, pointer)?.Count ?? 0;

        return count;
    }

    /// <summary>
    /// Returns the drawable's shaders in stored order so a geometry's shader index selects its
    /// entry; null pointers stay as null entries.
    /// </summary>
    static List<Shader?> Shaders(ResourceData res, int d)
    {
        var shaders = new List<Shader?>();
        var bounds = Block(res, res.UInt64(d + ShaderGroupPointer), BoundsMaxOffset);

        if (bounds < 0)
            return shaders;

        // Shader count at offset 24 of the group, pointer array at offset 16; either missing gives
        // an empty list.
        var count = res.UInt16(bounds + 24);

        if (count == 0 || res.UInt64(bounds + 16) == 0)
            return shaders;

        var pointers = res.ResolveArray(res.UInt64(bounds + 16), count, 8, "shaders");

        for (var i = 0; i < count; i++)
        {
            var at = Block(res, res.UInt64(pointers + i * 8), 48);
            // The resource version decides which of the two shader layouts is decoded.
            shaders.Add(at < 0 ? null : res.Enhanced ? ReadEnhancedShader(res, at) : ReadShader(res, at));
        }

        return shaders;
    }

#pragma warning disable format
    static Shader ReadShader(ResourceData res, int s)
    #pragma warning restore format
    {
        // Original layout: 16-byte parameter entries at the pointer held in the shader's first 8
        // bytes, their count in the byte at 16. An entry's first byte is its vector count (0 means
        // texture) and its data pointer sits at 8.
        var textures = new Dictionary<uint, string>();
        var vectors = new Dictionary<uint, Vector4>();
        var count = res.Byte(s + 16);
        var parameters = res.UInt64(s);

        if (count > 0 && parameters != 0)
        {
            var at = res.ResolveArray(parameters, count, 16, "paramètres de shader");
            // The name hashes follow the entries and the inline vector data. With 3 parameters of
            // 0, 1 and 4 components the data takes 80 bytes, so names start at parameters + 48 +
            // 80.
            var stride = 0;

            for (var i = 0; i < count; i++)
            {
                var components = res.Byte(at + i * 16);
                stride += components == 0 ? 0 : 16 * components;
            }

            var namesAt = res.ResolveArray((ulong)((long)parameters + count * 16 + stride), count, 4, "noms des paramètres");

            for (var i = 0; i < count; i++)
            {
                var p = at + i * 16;
                var data = res.UInt64(p + 8);

                if (data == 0)
                    continue;

                if (res.Byte(p) != 0)
                {
                    var v = res.ResolveArray(data, 1, 16, "valeur de shader");
                    // TryAdd keeps the first value when a parameter name repeats.
                    vectors.TryAdd(res.UInt32(namesAt + i * 4),
                        new(F32(res, v), F32(res, v + 4), F32(res, v + 8), F32(res, v + 12)));
                }
                else
                {
                    // A texture block is 48 bytes with its name pointer at 40; names are stored in
                    // lower case.
                    var name = res.Text(res.UInt64(res.ResolveArray(data, 1, 48, "texture") + 40), "nom de texture");

                    if (name is not null)
                        textures.TryAdd(res.UInt32(namesAt + i * 4), name.ToLowerInvariant());
                }
            }
        }

        // Name hash at 8, preset file hash at 24 and render bucket byte at 17 of the shader block.
        return new(res.UInt32(s + 8), res.UInt32(s + 24), res.Byte(s + 17), textures, vectors);
    }

    // Les paramètres enhanced sont en tables parallèles (nom, type, décalage) contenant des textures ou des vecteurs.
#pragma warning disable format
    static Shader ReadEnhancedShader(ResourceData res, int s)
    #pragma warning restore format
    {
        // The enhanced layout stores no preset file name; a tree preset is derived from the shader
        // name at the end.
        var textures = new Dictionary<uint, string>();
        var vectors = new Dictionary<uint, Vector4>();
        var name = res.UInt32(s);
        var parameters = res.UInt64(s + 32);

        if (parameters != 0)
        {
            // An 8-byte header gives the vector block count (byte 0), the sampler count (byte 1)
            // and the parameter count (byte 4); 8-byte name entries follow it.
            var header = res.ResolveArray(parameters, 1, 8, "paramètres de shader");
            var vector = res.Byte(header);
            var texture = res.Byte(header + 1);
            var count = res.Byte(header + 4);
            var namesAt = res.ResolveArray(parameters + 8, count, 8, "paramètres de shader");
            var valueList = res.UInt64(s + 8);
            var textureList = res.UInt64(s + 16);
            var values = vector > 0 && valueList != 0 ? res.ResolveArray(valueList, vector, 8, "valeurs de shader") : -1;
            var samplers = texture > 0 && textureList != 0 ? res.ResolveArray(textureList, texture, 8, "textures de shader") : -1;

            for (var i = 0; i < count; i++)
            {
                // Each entry is a name hash, translated through EnhancedParameterNames, followed
                // by a packed descriptor whose low two bits give the kind; kinds 1 and 2 are not
                // read.
                var hash = res.UInt32(namesAt + i * 8);
                hash = EnhancedParameterNames.GetValueOrDefault(hash, hash);
                var packed = res.UInt32(namesAt + i * 8 + 4);
                var kind = packed & 3;

                switch (kind)
                {
                    case 0:
                    {
                        // Texture kind: bits 2 to 9 select the sampler pointer.
                        var index = (int)(packed >> 2) & 0xFF;

                        if (samplers < 0 || index >= texture)
                            break;

                        var sampler = res.UInt64(samplers + index * 8);

                        if (sampler <= 0)
                            break;

                        var textureName = res.Text(res.UInt64(res.ResolveArray(sampler, 1, 48, "texture") + 40),
                            "nom de texture");

                        if (textureName is not null)
                            textures.TryAdd(hash, textureName.ToLowerInvariant());

                        break;
                    }

                    case 3:
                    {
                        // Vector kind: bits 2 to 7 select the value block, bits 8 to 19 give the
                        // byte offset, bits 20 up the size in bytes, capped at 4 floats. For
                        // packed = (16 << 20) | (32 << 8) | (1 << 2) | 3 this gives block 1,
                        // offset 32, 4 components.
                        var index = (int)(packed >> 2) & 0x3F;
                        var offset = (int)(packed >> 8) & 0xFFF;
                        var components = Math.Min(4, (int)(packed >> 20) / 4);

                        if (values < 0 || index >= vector || components == 0)
                            break;

                        var block = res.UInt64(values + index * 8);

                        if (block <= 0)
                            break;

                        var v = res.ResolveArray(block + (ulong)offset, components, 4, "valeur de shader");
                        // Components beyond the stored count read as zero.
                        Vector4 xyzw = new(F32(res, v), components > 1 ? F32(res, v + 4) : 0,
                            components > 2 ? F32(res, v + 8) : 0, components > 3 ? F32(res, v + 12) : 0);
                        vectors.TryAdd(hash, xyzw);

                        break;
                    }
                }
            }
        }

        // FileName is the tree preset hash for tree shaders and 0 for every other shader; the
        // render bucket is the byte at 57.
        return new(name, EnhancedPresets.GetValueOrDefault(name), res.Byte(s + 57), textures, vectors);
    }

    /// <summary>
    /// ConvertGeometry drops cpv_only geometry when any shader of the same drawable uses one of
    /// these presets.
    /// </summary>
    static readonly HashSet<uint> TreePresets = TreePresetNames.Select(n => Joaat.Hash(n + ".sps")).ToHashSet();
    /// <summary>
    /// Shaders whose meshes get MeshEmission.Always; the night list below is checked first.
    /// </summary>
    static readonly HashSet<uint> AlwaysEmissiveShaders = new[] { "emissive", "emissive_alpha", "emissive_tnt", "emissive_alpha_tnt",
        "emissive_clip", "emissive_speclum", "emissive_additive_alpha", "emissive_additive_uv_alpha",
        "emissivestrong", "emissivestrong_alpha" }.Select(Joaat.Hash).ToHashSet();
    static readonly HashSet<uint> NightEmissiveShaders = new[] { "emissivenight", "emissivenight_alpha",
        "emissivenight_geomnightonly" }.Select(Joaat.Hash).ToHashSet();
    /// <summary>
    /// Bone ids read from fragment child drawables; a match with either front or rear set makes the
    /// child a wheel.
    /// </summary>
    static readonly HashSet<ushort> FrontWheelBones = [27922, 26418];
    static readonly HashSet<ushort> RearWheelBones = [29921, 29922, 29923, 27902, 5857, 5858, 5859, 26398];
    /// <summary>
    /// Wheels whose bone is in this set are turned to face the other way; it overlaps both the
    /// front and the rear set.
    /// </summary>
    static readonly HashSet<ushort> RightWheelBones = [26418, 5857, 5858, 5859, 26398];

    /// <summary>
    /// Decoded shader: name hash, preset file hash, render bucket that drives blend mode, texture
    /// names by sampler hash and vectors by parameter hash.
    /// </summary>
    sealed record Shader(uint Name, uint FileName, byte RenderBucket, Dictionary<uint, string> Textures,
        Dictionary<uint, Vector4> Vectors);

    // Emplacements des sommets et des indices d'une géométrie
    readonly record struct GeometryBuffers(VertexDeclaration Declaration, int VertexAt, int VertexLength,
        int VertexCount, int IndicesAt, int IndexCount)
    {
        /// <summary>Second tampon de sommets, ou -1.</summary>
        public int SecondVertexAt { get; init; } = -1;
    }

    /// <summary>
    /// Locates a geometry's vertex and index data in either layout. Null when a buffer or pointer
    /// is missing or the declared layout would not fit the vertex bytes; a missing layout throws.
    /// </summary>
    static GeometryBuffers? Buffers(ResourceData res, int g)
    {
        var enhanced = res.Enhanced;
        var vertexBuffer = Block(res, res.UInt64(g + 24), BoundsMaxOffset);

        if (vertexBuffer < 0)
            return null;

        // Original layout: vertex data pointer at 16, falling back to the one at 32 when that is
        // zero.
        var vertices = res.UInt64(vertexBuffer + (enhanced ? 24 : 16));

        if (vertices == 0 && !enhanced)
            vertices = res.UInt64(vertexBuffer + 32);

        if (vertices == 0)
            return null;

        // Vertex count and stride come from the buffer header at layout-specific offsets.
        var count = (int)res.UInt32(vertexBuffer + (enhanced ? 8 : 24));
        var stride = res.UInt16(vertexBuffer + (enhanced ? 12 : 8));
        // The layout block is 320 bytes in the enhanced layout and 16 in the original one.
        var layout = Block(res, res.UInt64(vertexBuffer + (enhanced ? 56 : 48)),
            enhanced ? VertexDeclaration.EnhancedLength : 16);

        if (layout < 0)
            throw new InvalidDataException("Format des sommets absent.");

        var declaration = enhanced
            ? VertexDeclaration.Enhanced(res, layout, stride)
            : VertexDeclaration.Original(res.UInt32(layout), res.UInt16(layout + 4), res.UInt64(layout + 8));
        // Byte length from the header stride, for example 100 vertices × 36 bytes = 3600.
        var length = count * stride;
        // An empty buffer gets offset 0 without resolving; the count check further down then
        // returns null.
        var vertexAt = length == 0 ? 0 : res.ResolveArray(vertices, length, 1, "sommets");
        var indexBuffer = Block(res, res.UInt64(g + 56), enhanced ? BoundsMaxOffset : 96);

        if (indexBuffer < 0)
            return null;

        var indexCount = (int)res.UInt32(indexBuffer + 8);
        var indices = res.UInt64(indexBuffer + (enhanced ? 24 : 16));

        if (indexCount == 0 || indices == 0)
            return null;

        // Each index is 2 bytes.
        var indicesAt = res.ResolveArray(indices, indexCount, 2, "indices");
        var declaredStride = declaration.Stride;

        // The original layout carries its own stride, which may differ from the header's; with
        // header stride 36, layout stride 40 and 100 vertices, 4000 bytes exceed 3600 and the
        // geometry is skipped.
        if (count == 0 || declaredStride == 0 || (long)count * declaredStride > length)
            return null;

        var secondVertexAt = -1;
        // Only the original layout has a second vertex pointer; it is kept when it differs from
        // the first and is resolved with the same length.
        var second = enhanced ? 0 : res.UInt64(vertexBuffer + 32);

        if (second != 0 && second != vertices)
            secondVertexAt = res.ResolveArray(second, length, 1, "sommets");

        return new GeometryBuffers(declaration, vertexAt, length, count, indicesAt, indexCount)
        {
            SecondVertexAt = secondVertexAt
        };
    }

    /// <summary>
    /// Describes one vertex layout as an offset (-1 when absent) and a type number for each of the
    /// 16 component slots; Read and Write convert between those bytes and Vector4 values.
    /// </summary>
    internal sealed class VertexDeclaration
    {
        const int Components = 16;
        public const int EnhancedLength = 320;

        readonly int[] _offsets = new int[Components];
        readonly int[] _types = new int[Components];

        public int Stride { get; private init; }

        // Flags booléens et types empaquetés sur 4 bits, dans les composantes de sommet 0 à 15.
        public static VertexDeclaration Original(uint flags, int stride, ulong types)
        {
            var result = new VertexDeclaration { Stride = stride };
            var offset = 0;

            // Original layout: present components are packed one after another in slot order. For
            // example flags 0b1001 with float3 (type 6) position and normal put the position at 0
            // and the normal at 12.
            for (var c = 0; c < Components; c++)
            {
                result._offsets[c] = -1;

                if (((flags >> c) & 1) == 0)
                    continue;

                // Slot c's type is the 4-bit field at bits 4c to 4c + 3 of types.
                var type = (int)((types >> (c * 4)) & 0xF);
                result._offsets[c] = offset;
                result._types[c] = type;
                offset += Size(type);
            }

            return result;
        }

        // Décalages sur 4 octets des 52 sémantiques, puis leurs types à partir de l'octet 260.
        public static VertexDeclaration Enhanced(ResourceData res, int at, int stride)
        {
            var result = new VertexDeclaration { Stride = stride };
            // Slots without a matching semantic stay absent.
            Array.Fill(result._offsets, -1);

            // Semantic i has its byte offset at at + 4i and its type code at at + 260 + i; only
            // the semantics ComponentOf knows are kept.
            for (var i = 0; i < 52; i++)
            {
                var type = res.Byte(at + 260 + i);
                var component = ComponentOf(i);

                if (type == 0 || component < 0)
                    continue;

                result._offsets[component] = (int)res.UInt32(at + i * 4);
                // Enhanced type codes are turned into the original type numbers so Read and Write
                // need one switch; unknown codes become 0, which Read returns as zero.
                result._types[component] = type switch
                {
                    0x02 => 7, 0x06 => 6, 0x0A => 3, 0x10 => 5, 0x22 => 1, 0x1C => 9, 0x18 => 11, _ => 0
                };
            }

            return result;
        }

        /// <summary>
        /// Semantics 28 to 33 map onto slots 6 to 11, for example 29 to SecondTexCoordComponent;
        /// other semantics not listed are dropped.
        /// </summary>
        static int ComponentOf(int semantic) => semantic switch
        {
            0 => PositionComponent,
            4 => NormalComponent,
            8 => TangentComponent,
            16 => BlendWeightsComponent,
            20 => BlendIndicesComponent,
            24 => ColorComponent,
            25 => SecondColorComponent,
            >= 28 and <= 33 => semantic - 22,
            _ => -1
        };

        public bool Has(int component) => _offsets[component] >= 0;

        // Type numérique : octets occupés dans le sommet.
        static int Size(int type) => type switch
        {
            1 => 4, 2 => 4, 3 => 8, 5 => 8, 6 => 12, 7 => 16, 8 => 4, 9 => 4, 10 => 4, _ => 0
        };

        // Conversion d'un type numérique vers des valeurs flottantes : décimal, normales ou octet.
        public Vector4 Read(ReadOnlySpan<byte> bytes, int vertexStart, int component)
        {
            // Absent components read as zero.
            if (!Has(component))
                return Vector4.Zero;

            var at = vertexStart + _offsets[component];

            // Types 2, 5, 6 and 7 are 1 to 4 floats, 1 and 3 are 2 or 4 halves, 9 is four bytes
            // scaled to [0, 1] and 11 is a 10-10-10-2 packed value.
            return _types[component] switch
            {
                2 => new(F(bytes, at), 0, 0, 0),
                5 => new(F(bytes, at), F(bytes, at + 4), 0, 0),
                6 => new(F(bytes, at), F(bytes, at + 4), F(bytes, at + 8), 0),
                7 => new(F(bytes, at), F(bytes, at + 4), F(bytes, at + 8), F(bytes, at + 12)),
                1 => new(H(bytes, at), H(bytes, at + 2), 0, 0),
                3 => new(H(bytes, at), H(bytes, at + 2), H(bytes, at + 4), H(bytes, at + 6)),
                9 => new(B(bytes, at), B(bytes, at + 1), B(bytes, at + 2), B(bytes, at + 3)),
                11 => Packed(bytes, at),
                _ => Vector4.Zero
            };
        }

        // Écrit une valeur, y compris dans les types que Write ne gère pas.
        public void WriteValue(Span<byte> bytes, int vertexStart, int component, Vector4 value)
        {
            // Scales [0, 1] to a byte with clamping; 0.5 gives 128 because 127.5 rounds to even.
            static byte Byte(float x) => (byte)Math.Clamp(MathF.Round(x * 255), 0, 255);

            if (!Has(component))
                return;

            var at = vertexStart + _offsets[component];

            // Adds half2 (1), float2 (5) and byte4 (9) to the types Write handles; other types go
            // to Write, which ignores those it cannot encode.
            switch (_types[component])
            {
                case 1:
                    BinaryPrimitives.WriteHalfLittleEndian(bytes.Slice(at), (Half)value.X);
                    BinaryPrimitives.WriteHalfLittleEndian(bytes.Slice(at + 2), (Half)value.Y);
                    break;

                case 5:
                    BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(at), value.X);
                    BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(at + 4), value.Y);
                    break;

                case 9:
                    bytes[at] = Byte(value.X);
                    bytes[at + 1] = Byte(value.Y);
                    bytes[at + 2] = Byte(value.Z);
                    bytes[at + 3] = Byte(value.W);
                    break;

                default:
                    Write(bytes, vertexStart, component, value);
                    break;
            }
        }

        // Types que Write sait écrire.
        public bool CanWrite(int component) => Has(component)
            && _types[component] is 3 or 6 or 7 or 11;

        // Inverse de Read, aux précisions près des formats compressés.
        public void Write(Span<byte> bytes, int vertexStart, int component, Vector4 value)
        {
            // Maps [-1, 1] onto [0, 1023]; 0 becomes 512 since 511.5 rounds to even.
            static uint Unsigned(float x) => (uint)Math.Clamp(MathF.Round((x + 1) * 0.5f * 1023), 0, 1023);

            // Components that are absent or of another type are left untouched.
            if (!CanWrite(component))
                return;

            var at = vertexStart + _offsets[component];

            switch (_types[component])
            {
                case 3:
                    BinaryPrimitives.WriteHalfLittleEndian(bytes.Slice(at), (Half)value.X);
                    BinaryPrimitives.WriteHalfLittleEndian(bytes.Slice(at + 2), (Half)value.Y);
                    BinaryPrimitives.WriteHalfLittleEndian(bytes.Slice(at + 4), (Half)value.Z);
                    BinaryPrimitives.WriteHalfLittleEndian(bytes.Slice(at + 6), (Half)value.W);
                    break;

                case 6:
                case 7:
                    BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(at), value.X);
                    BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(at + 4), value.Y);
                    BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(at + 8), value.Z);
                    if (_types[component] == 7)
                        BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(at + 12), value.W);
                    break;

                case 11:
                    var packed = Unsigned(value.X) | Unsigned(value.Y) << 10 | Unsigned(value.Z) << 20
                        | (uint)Math.Clamp(MathF.Round(value.W * 3), 0, 3) << 30;
                    BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(at), packed);
                    break;
            }
        }

        /// <summary>
        /// Reads that would run past the span give 0 instead of throwing.
        /// </summary>
        static float F(ReadOnlySpan<byte> b, int at) => at + 4 > b.Length ? 0 : BinaryPrimitives.ReadSingleLittleEndian(b[at..]);
        static float H(ReadOnlySpan<byte> b, int at) => at + 2 > b.Length ? 0 : (float)BinaryPrimitives.ReadHalfLittleEndian(b[at..]);
        static float B(ReadOnlySpan<byte> b, int at) => at >= b.Length ? 0 : b[at] / 255f;

        // Paquet 10-10-10-2 : trois composantes ramenées de [0, 1023] à [-1, 1], la quatrième sur 2 bits.
        static Vector4 Packed(ReadOnlySpan<byte> b, int at)
        {
            // 0 maps to -1, 1023 to 1 and 512 to about 0.001.
            static float Signed(uint x) => x / 1023f * 2 - 1;

            if (at + 4 > b.Length)
                return Vector4.Zero;

            var packed = BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
            return new(Signed(packed & 1023), Signed((packed >> 10) & 1023), Signed((packed >> 20) & 1023),
                (packed >> 30) / 3f);
        }
    }

    /// <summary>Emplacements d'une géométrie dans la ressource décompressée.</summary>
    public sealed record StoredGeometry(int Level, int IndicesAt, Vector3[] Positions, ushort[] Indices)
    {
        /// <summary>
        /// Null when the position component cannot be written; see StoredGeometries.
        /// </summary>
        public StoredVertices? Vertices { get; init; }

        /// <summary>Boîte du modèle entier, puis boîte du modèle et boîte de la géométrie quand il y en a.</summary>
        public int[] Boxes { get; init; } = Array.Empty<int>();

        /// <summary>
        /// Offsets into the decompressed resource, -1 when not set.
        /// </summary>
        public int SphereAt { get; init; } = -1;
        public int GeometryAt { get; init; } = -1;
        public int VertexBufferAt { get; init; } = -1;
        public int IndexBufferAt { get; init; } = -1;

        /// <summary>Début des sommets dans la ressource décompressée.</summary>
        public int VertexAt { get; init; } = -1;
        /// <summary>
        /// Bytes per vertex, taken from the layout.
        /// </summary>
        public int Stride { get; init; }

        /// <summary>Nombre de sommets.</summary>
        public int VertexCount => Positions.Length;
        /// <summary>
        /// -1 when the model has no shader index table.
        /// </summary>
        public int ShaderIndex { get; init; } = -1;

        /// <summary>Texture diffuse de la géométrie.</summary>
        public string? Texture { get; init; }
    }

    /// <summary>Vertex buffer décomposé selon le layout original ou enhanced.</summary>
    public sealed class StoredVertices
    {
        // Normale, tangente et binormale.
        static readonly int[] DirectionComponents = { NormalComponent, TangentComponent, BinormalComponent };

        /// <summary>
        /// Shared with the StoredGeometries call that built this instance; all reads and writes go
        /// through it.
        /// </summary>
        readonly VertexDeclaration _declaration;

        /// <summary>
        /// bone is the matrix applied to positions on import; Read applies it again and Make
        /// inverts it, so edited values round-trip to stored ones.
        /// </summary>
        internal StoredVertices(VertexDeclaration declaration, int at, int secondAt, int count, Matrix4x4 bone)
        {
            _declaration = declaration;
            At = at;
            SecondAt = secondAt;
            Count = count;
            Bone = bone;
        }

        /// <summary>Début des positions dans la ressource décompressée.</summary>
        public int At { get; }

        /// <summary>Second tampon de sommets, ou -1.</summary>
        public int SecondAt { get; }
        public int Count { get; }

        /// <summary>Octets entre deux sommets.</summary>
        public int Stride => _declaration.Stride;

        /// <summary>Transformation des sommets.</summary>
        public Matrix4x4 Bone { get; }

        /// <summary>Déplace un sommet, positions et directions suivent le même déplacement rigide.</summary>
        public void Transform(Span<byte> vertexBuffer, int vertex, Matrix4x4 move)
        {
            // vertex × Stride, so the span must begin at this geometry's first vertex.
            var at = vertex * Stride;
            var position = _declaration.Read(vertexBuffer, at, PositionComponent);
            _declaration.Write(vertexBuffer, at, PositionComponent,
                new(Vector3.Transform(Xyz(position), move), position.W));

            foreach (var component in DirectionComponents)
            {
                // Directions stored in a type Write cannot encode keep their old bytes.
                if (!_declaration.Has(component) || !_declaration.CanWrite(component))
                    continue;

                var direction = _declaration.Read(vertexBuffer, at, component);
                var rotated = Vector3.TransformNormal(Xyz(direction), move);

                // The rotated direction keeps the stored length, which matters for packed values
                // that are not exactly unit length; a degenerate result is written as it came.
                if (rotated.LengthSquared() > 1e-12f)
                    rotated = Vector3.Normalize(rotated) * Xyz(direction).Length();

                _declaration.Write(vertexBuffer, at, component, new(rotated, direction.W));
            }
        }

        /// <summary>Valeurs d'un sommet, transformées comme à l'import.</summary>
        public VertexValues Read(ReadOnlySpan<byte> vertexBuffer, int v)
        {
            var at = v * Stride;
            var tangent = _declaration.Read(vertexBuffer, at, TangentComponent);
            var texCoord = _declaration.Read(vertexBuffer, at, TexCoordComponent);

            // Matches the import: positions and directions go through Bone, directions are not
            // renormalised, and a missing colour reads as white.
            return new(Vector3.Transform(Xyz(_declaration.Read(vertexBuffer, at, PositionComponent)), Bone),
                Vector3.TransformNormal(Xyz(_declaration.Read(vertexBuffer, at, NormalComponent)), Bone),
                new(texCoord.X, texCoord.Y),
                _declaration.Has(ColorComponent) ? _declaration.Read(vertexBuffer, at, ColorComponent) : Vector4.One,
                new(Vector3.TransformNormal(Xyz(tangent), Bone), tangent.W));
        }

        /// <summary>Mélange trois sommets selon des poids barycentriques.</summary>
        public byte[] Blend(ReadOnlySpan<byte> vertexBuffer, int a, int b, int c, Vector3 weights)
        {
            // The vertex with the largest weight, ties going to a and then b; weights (0.2, 0.5,
            // 0.3) pick b.
            var dominant = weights.X >= weights.Y && weights.X >= weights.Z ? a : weights.Y >= weights.Z ? b : c;
            // The copy keeps the dominant vertex's bytes for every slot not rewritten below.
            var blended = vertexBuffer.Slice(dominant * Stride, Stride).ToArray();

            for (var i = 0; i < 16; i++)
            {
                // Blend weights and indices cannot be interpolated, so they keep the dominant
                // vertex's values.
                if (!_declaration.Has(i) || i is >= BlendWeightsComponent and <= BlendIndicesComponent)
                    continue;

                var value = _declaration.Read(vertexBuffer, a * Stride, i) * weights.X
                    + _declaration.Read(vertexBuffer, b * Stride, i) * weights.Y
                    + _declaration.Read(vertexBuffer, c * Stride, i) * weights.Z;

                // Blended directions are renormalised to the dominant vertex's length and take its
                // W, which for a tangent carries the binormal sign.
                if (Array.IndexOf(DirectionComponents, i) >= 0)
                {
                    var template = _declaration.Read(vertexBuffer, dominant * Stride, i);
                    var direction = Xyz(value);

                    direction = direction.LengthSquared() > 1e-12f
                        ? Vector3.Normalize(direction) * Xyz(template).Length() : Xyz(template);

                    value = new(direction, template.W);
                }

                // WriteValue is used so texture coordinates and byte colours are blended too.
                _declaration.WriteValue(blended, 0, i, value);
            }

            return blended;
        }

        /// <summary>Construit un vertex buffer depuis des valeurs, en partant d'un modèle décompressé contenant un
        /// sommet au moins. Les composantes absentes de l'export reprennent leurs valeurs du modèle.</summary>
        public byte[]? Make(ReadOnlySpan<byte> template, IReadOnlyList<VertexValues> vertices)
        {
            // Needs at least one whole template vertex and an invertible Bone; otherwise null.
            if (template.Length < Stride || !Matrix4x4.Invert(Bone, out var inverted))
                return null;

            var buffer = new byte[vertices.Count * Stride];
            var output = buffer.AsSpan();

            for (var v = 0; v < vertices.Count; v++)
            {
                var value = vertices[v];
                var at = v * Stride;
                // Each vertex starts as a copy of the template's first vertex, so slots the export
                // does not provide keep its values.
                template[..Stride].CopyTo(output[at..]);

                _declaration.Write(output, at, PositionComponent,
                    new(Vector3.Transform(value.Position, inverted), 1));

                var normal = Vector3.TransformNormal(value.Normal, inverted);
                // Degenerate normals fall back to +Z and degenerate tangents to +X.
                normal = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal) : Vector3.UnitZ;
                var tangent = Vector3.TransformNormal(
                    new(value.Tangent.X, value.Tangent.Y, value.Tangent.Z), inverted);
                tangent = tangent.LengthSquared() > 1e-12f ? Vector3.Normalize(tangent) : Vector3.UnitX;
                // Un signe négatif dans la tangente indique une binormale inversée
                var sign = value.Tangent.W < 0 ? -1 : 1;

                _declaration.Write(output, at, NormalComponent, new(normal, 0));
                _declaration.Write(output, at, TangentComponent, new(tangent, sign));
                // Binormal rebuilt as normal × tangent, flipped by the tangent sign.
                _declaration.Write(output, at, BinormalComponent, new(Vector3.Cross(normal, tangent) * sign, 0));
                // WriteValue covers the half2, float2 and byte4 formats commonly used for these
                // two slots.
                _declaration.WriteValue(output, at, TexCoordComponent, new(value.TexCoord, 0, 0));
                _declaration.WriteValue(output, at, ColorComponent, value.Color);
            }

            return buffer;
        }
    }

    /// <summary>Attributs d'un sommet, déjà transformés comme à l'import.</summary>
    public readonly record struct VertexValues(Vector3 Position, Vector3 Normal, Vector2 TexCoord,
        Vector4 Color, Vector4 Tangent);

    static Vector3 Xyz(Vector4 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Reinterprets the stored 32 bits as a float without numeric conversion.
    /// </summary>
    static float F32(ResourceData res, int o) => BitConverter.Int32BitsToSingle((int)res.UInt32(o));
    static Vector3 Vec3(ResourceData res, int o) => new(F32(res, o), F32(res, o + 4), F32(res, o + 8));

    /// <summary>
    /// Sixteen floats taken in order as M11 to M44.
    /// </summary>
    static Matrix4x4 Matrix(ResourceData res, int o) => new(F32(res, o), F32(res, o + 4), F32(res, o + 8), F32(res, o + 12),
        F32(res, o + 16), F32(res, o + 20), F32(res, o + 24), F32(res, o + 28),
        F32(res, o + 32), F32(res, o + 36), F32(res, o + 40), F32(res, o + 44),
        F32(res, o + 48), F32(res, o + 52), F32(res, o + 56), F32(res, o + 60));

    /// <summary>
    /// The first of these samplers that the shader has becomes the mesh's diffuse texture.
    /// </summary>
    static readonly uint[] ColorSamplers = [Joaat.Hash("DiffuseSampler"), Joaat.Hash("TextureSampler_layer0")];
    /// <summary>
    /// Shaders with any of these three samplers produce terrain blend data; layer 0 serves as the
    /// diffuse texture.
    /// </summary>
    static readonly uint[] TerrainLayers =
        [Joaat.Hash("TextureSampler_layer1"), Joaat.Hash("TextureSampler_layer2"), Joaat.Hash("TextureSampler_layer3")];
    static readonly uint TerrainMask = Joaat.Hash("lookupSampler");
    static readonly uint DiffuseColorParameter = Joaat.Hash("matDiffuseColor");
    static readonly uint SpecularIntensityParameter = Joaat.Hash("specularIntensityMult");
    static readonly uint SpecularFalloffParameter = Joaat.Hash("specularFalloffMult");
    /// <summary>
    /// Terrain shader that always blends by vertex weights, whether or not it has a mask.
    /// </summary>
    static readonly uint TerrainVertexOnlyShader = Joaat.Hash("terrain_cb_w_4lyr_lod");
    /// <summary>
    /// Terrain shaders that blend by the mask texture alone.
    /// </summary>
    static readonly HashSet<uint> TerrainMaskOnlyShaders = new[] { "terrain_cb_w_4lyr_cm", "terrain_cb_w_4lyr_cm_tnt",
        "terrain_cb_w_4lyr_cm_pxm", "terrain_cb_w_4lyr_cm_pxm_tnt" }.Select(Joaat.Hash).ToHashSet();
    /// <summary>
    /// Geometry using one of these shaders is dropped.
    /// </summary>
    static readonly HashSet<uint> HiddenShaders = new[] { "mirror_default", "mirror_decal", "mirror_crack",
        "trees_shadow_proxy", "decal_normal_only", "grass_fur", "grass_fur_mask" }.Select(Joaat.Hash).ToHashSet();
    static readonly uint VertexColorShader = Joaat.Hash("cpv_only");
    static readonly uint TintSampler = Joaat.Hash("DiffuseHfSampler");
    static readonly uint PaletteSampler = Joaat.Hash("TintPaletteSampler");

    /// <summary>
    /// Decodes one geometry into a mesh with material data from its shader, or null when its
    /// buffers are missing or the shader is one that is skipped; shaders is the whole drawable's
    /// list, needed for the tree check.
    /// </summary>
    static ModelMesh? ConvertGeometry(ResourceData res, int g, Shader? shader, List<Shader?> shaders)
    {
        var buffers = Buffers(res, g);
        if (buffers is null)
            return null;

        var (declaration, vertexAt, vertexLength, count, indicesAt, indexCount) = buffers.Value;
        var bytes = res.Bytes(vertexAt, vertexLength);
        // Index data as little-endian 16-bit values.
        var indexBytes = res.Bytes(indicesAt, indexCount * 2);

        // Shaders qui ne se rendent pas comme une surface ordinaire.
        if (shader is not null && HiddenShaders.Contains(shader.Name))
            return null;

        // Les couches de cheveux d'ordre positif sont ignorées.
        if (shader is not null && shader.FileName == SpikedHairPreset
            && shader.Vectors.TryGetValue(OrderNumberParameter, out var order) && order.X > 0)
        {
            return null;
        }

        // Une géométrie en couleurs de sommets est ignorée à côté de shaders d'arbres.
        if (shader?.Name == VertexColorShader && shaders.Any(s => s is not null && TreePresets.Contains(s.FileName)))
        {
            return null;
        }

        var positions = new Vector3[count];
        var normals = new Vector3[count];
        var texCoords = new Vector2[count];
        var colors = new Vector4[count];
        var stride = declaration.Stride;
        // Without a colour component every vertex colour is white.
        var colored = declaration.Has(ColorComponent);

        for (var v = 0; v < count; v++)
        {
            var vertex = v * stride;
            positions[v] = Xyz(declaration.Read(bytes, vertex, PositionComponent));
            normals[v] = Xyz(declaration.Read(bytes, vertex, NormalComponent));
            var uv = declaration.Read(bytes, vertex, TexCoordComponent);
            texCoords[v] = new(uv.X, uv.Y);
            colors[v] = colored ? declaration.Read(bytes, vertex, ColorComponent) : Vector4.One;
        }

        // Only shaders with a tint sampler get tint coordinates.
        var tint = shader?.Textures.GetValueOrDefault(TintSampler);
        Vector2[]? tintCoords = null;

        if (tint is not null)
        {
            tintCoords = texCoords;

            // La teinte prend la seconde coordonnée de texture quand elle existe.
            if (declaration.Has(SecondTexCoordComponent))
            {
                tintCoords = new Vector2[count];

                for (var v = 0; v < count; v++)
                {
                    // Component 7 is SecondTexCoordComponent.
                    var uv = declaration.Read(bytes, v * stride, 7);
                    tintCoords[v] = new(uv.X, uv.Y);
                }
            }
        }

        // Trailing indices that do not complete a triangle are dropped.
        var triangleCount = indexCount - indexCount % 3;
        var triangles = new ushort[triangleCount];

        for (var i = 0; i < triangleCount; i++)
        {
            var index = BinaryPrimitives.ReadUInt16LittleEndian(indexBytes.Slice(i * 2));
            // Out-of-range indices point to vertex 0, so a mesh never indexes past its arrays.
            triangles[i] = index < count ? index : (ushort)0;
        }

        // Render buckets 1, 2 and 7 give cutout, 3 and 6 translucent, anything else or a null
        // shader opaque; specular intensity defaults to 1 and falloff to 100 when the shader lacks
        // them.
        return new()
        {
            Positions = positions,
            Normals = normals,
            TexCoords = texCoords,
            Colors = colors,
            Indices = triangles,
            DiffuseTextureName = shader is null
                ? null
                : ColorSamplers.Select(s => shader.Textures.GetValueOrDefault(s))
                    .FirstOrDefault(n => n is not null),
            BlendMode = shader?.RenderBucket switch
            {
                1 or 2 or 7 => MeshBlendMode.Cutout,
                3 => MeshBlendMode.Translucent,
                6 => MeshBlendMode.Translucent,
                _ => MeshBlendMode.Opaque
            },
            Emission = shader is null ? MeshEmission.None
                : NightEmissiveShaders.Contains(shader.Name) ? MeshEmission.Night
                : AlwaysEmissiveShaders.Contains(shader.Name) ? MeshEmission.Always
                : MeshEmission.None,
            Terrain = Terrain(shader, declaration, bytes, count),
            VertexColored = colored && shader?.Name == VertexColorShader,
            TintTextureName = tint,
            TintTexCoords = tintCoords,
            PaletteTextureName = shader?.Textures.GetValueOrDefault(PaletteSampler),
            ShaderHash = shader?.Name ?? 0u,
            ShaderTextures = shader?.Textures ?? [],
            DiffuseColor = shader?.Vectors.TryGetValue(DiffuseColorParameter, out var diffuse) == true ? diffuse : null,
            SpecularIntensity = shader?.Vectors.TryGetValue(SpecularIntensityParameter, out var specular) == true ? specular.X : 1,
            SpecularFalloff = shader?.Vectors.TryGetValue(SpecularFalloffParameter, out var falloff) == true ? falloff.X : 100,
        };
    }

    /// <summary>
    /// Null unless the shader has at least one of layers 1 to 3.
    /// </summary>
    static TerrainBlend? Terrain(Shader? shader, VertexDeclaration declaration, ReadOnlySpan<byte> bytes, int count)
    {
        if (shader is null)
            return null;

        var layers = TerrainLayers.Select(h => shader.Textures.GetValueOrDefault(h)).ToArray();

        if (layers.All(l => l is null))
            return null;

        var mask = shader.Textures.GetValueOrDefault(TerrainMask);
        // Vertex-only for the LOD terrain shader or when there is no mask, mask-only for the
        // listed shaders, mixed otherwise.
        var mode = shader.Name == TerrainVertexOnlyShader || mask is null ? TerrainBlendMode.VertexOnly
            : TerrainMaskOnlyShaders.Contains(shader.Name) ? TerrainBlendMode.MaskOnly : TerrainBlendMode.Mixed;
        // ColorComponent + 1 is the second colour slot, read as per-vertex layer weights; without
        // it every vertex gets (0.5, 0.5, 0.5, 1).
        var hasBlend = declaration.Has(ColorComponent + 1);
        var hasMaskCoords = declaration.Has(SecondTexCoordComponent);
        var weights = new Vector4[count];
        var maskCoords = new Vector2[count];

        for (var v = 0; v < count; v++)
        {
            var vertex = v * declaration.Stride;
            weights[v] = hasBlend ? declaration.Read(bytes, vertex, ColorComponent + 1) : new(.5f, .5f, .5f, 1);

            if (hasMaskCoords)
            {
                var uv = declaration.Read(bytes, vertex, SecondTexCoordComponent);
                maskCoords[v] = new(uv.X, uv.Y);
            }
            else
            {
                // Without a second texture coordinate the mask is sampled at its centre.
                maskCoords[v] = new(.5f, .5f);
            }
        }

        return new() { LayerNames = layers, MaskName = mask, Mode = mode, Weights = weights, MaskTexCoords = maskCoords };
    }

    /// <summary>
    /// Computes each bone's world matrix of the drawable's skeleton, or null when it has none.
    /// </summary>
    static Matrix4x4[]? SkeletonPose(ResourceData res, int d)
    {
        if (d < 0)
            return null;

        // Skeleton block of 112 bytes at drawable offset 24: bone count at 94, 64-byte matrices at
        // 48, signed 16-bit parent indices at 56.
        var skeleton = Block(res, res.UInt64(d + 24), 112);
        if (skeleton < 0)
            return null;

        var boneCount = res.UInt16(skeleton + 94);
        var bonesPointer = res.UInt64(skeleton + 48);
        var parentsPointer = res.UInt64(skeleton + 56);
        if (boneCount == 0 || bonesPointer == 0)
            return null;

        var bonesAt = res.ResolveArray(bonesPointer, boneCount, 64, "os du squelette");
        var parentsAt = parentsPointer == 0 ? -1 : res.ResolveArray(parentsPointer, boneCount, 2, "parents des os");
        var local = new Matrix4x4[boneCount];

        for (var b = 0; b < boneCount; b++)
        {
            local[b] = Matrix(res, bonesAt + b * 64);
            // The fourth column is forced to (0, 0, 0, 1) so each matrix is affine.
            local[b].M14 = local[b].M24 = local[b].M34 = 0;
            local[b].M44 = 1;
        }

        var world = new Matrix4x4[boneCount];

        for (var b = 0; b < boneCount; b++)
        {
            var m = local[b];
            // Multiplies local matrices up the parent chain: bone 2 under 1 under 0 gives L2 × L1
            // × L0. Indices outside the bone range end the walk, and the hop limit ends a parent
            // table that loops.
            for (int parent = parentsAt >= 0 ? (short)res.UInt16(parentsAt + b * 2) : -1, hop = 0;
                 parent >= 0 && parent < boneCount && hop < boneCount;
                 parent = (short)res.UInt16(parentsAt + parent * 2), hop++)
            {
                m *= local[parent];
            }
            world[b] = m;
        }

        return world;
    }

    /// <summary>
    /// Builds SkeletonData for the same skeleton that SkeletonPose reads, using it as the bind
    /// pose.
    /// </summary>
    static SkeletonData? Skeleton(ResourceData res, int d)
    {
        if (d < 0 || SkeletonPose(res, d) is not { } bind)
            return null;

        var skeleton = Block(res, res.UInt64(d + 24), 112);
        var count = res.UInt16(skeleton + 94);
        var bonesPointer = res.UInt64(skeleton + 32);
        var parentsPointer = res.UInt64(skeleton + 56);

        if (bonesPointer == 0 || parentsPointer == 0)
            return null;

        // Bone records are 80 bytes: rotation quaternion at 0, translation at 16, scale at 32, tag
        // at 68.
        var bones = res.ResolveArray(bonesPointer, count, 80, "os du squelette");
        var parents = res.ResolveArray(parentsPointer, count, 2, "parents des os");
        var tags = new ushort[count];
        var builtParents = new int[count];
        var rotations = new Quaternion[count];
        var translations = new Vector3[count];
        var scales = new Vector3[count];

        for (var b = 0; b < count; b++)
        {
            var o = bones + b * 80;
            rotations[b] = Quaternion.Normalize(new(F32(res, o), F32(res, o + 4), F32(res, o + 8), F32(res, o + 12)));
            translations[b] = Vec3(res, o + 16);
            scales[b] = Vec3(res, o + 32);
            tags[b] = res.UInt16(o + 68);

            var parent = (short)res.UInt16(parents + b * 2);
            // Self-parents and out-of-range parents become roots (-1).
            builtParents[b] = parent >= 0 && parent < count && parent != b ? parent : -1;
        }

        return new()
        {
            Tags = tags,
            Parents = builtParents,
            Rotations = rotations,
            Translations = translations,
            Scales = scales,
            BindPose = bind
        };
    }

    /// <summary>
    /// For each bone of from, the index in to of the nearest bone, itself first and then its
    /// ancestors, with the same tag; none found gives 0. For example bone 7 without a match whose
    /// parent 3 matches index 20 maps to 20.
    /// </summary>
    static int[] BoneMap(SkeletonData from, SkeletonData to)
    {
        var map = new int[from.Count];

        for (var b = 0; b < from.Count; b++)
        {
            var index = -1;

            for (int o = b, hop = 0; o >= 0 && index < 0 && hop <= from.Count; o = from.Parents[o], hop++)
                index = to.IndexOf(from.Tags[o]);

            map[b] = Math.Max(index, 0);
        }

        return map;
    }

    // Pose du fragment : matrices 3x4 rangées par colonnes, après un en-tête de 32 octets.
    static Matrix4x4[]? FragmentPose(ResourceData res)
    {
        var transforms = Block(res, res.UInt64(FragBoneTransformsPointer), 32);

        if (transforms < 0)
            return null;

        // The bone count is the byte at 16 of the transform block.
        var count = res.Byte(transforms + 16);

        if (count == 0)
            return null;

        // Matrices start 32 bytes after the block pointer, 48 bytes each.
        var at = res.ResolveArray(res.UInt64(FragBoneTransformsPointer) + 32, count, 48, "pose du fragment");
        var pose = new Matrix4x4[count];

        for (var b = 0; b < count; b++)
        {
            var o = at + b * 48;
            // Each column of three floats becomes a row, and the fourth float of each column gives
            // the translation.
            pose[b] = new(
                F32(res, o), F32(res, o + 16), F32(res, o + 32), 0,
                F32(res, o + 4), F32(res, o + 20), F32(res, o + 36), 0,
                F32(res, o + 8), F32(res, o + 24), F32(res, o + 40), 0,
                F32(res, o + 12), F32(res, o + 28), F32(res, o + 44), 1);
        }

        return pose;
    }

    /// <summary>
    /// Appends wheel meshes from the fragment's child drawables to the body and grows its bounds;
    /// returns the body unchanged when the physics data, its children or its placements are
    /// missing.
    /// </summary>
    static ModelData AddWheels(ResourceData res, ModelData body, int main)
    {
        bool IsWheel(ushort bone) => FrontWheelBones.Contains(bone) || RearWheelBones.Contains(bone);

        var physics = Block(res, res.UInt64(FragPhysicsPointer), 48);
        // Physics type block of 304 bytes: child count byte at 285, child pointer array at 208,
        // placement block at 256.
        var types = physics < 0 ? -1 : Block(res, res.UInt64(physics + 16), 304);

        if (types < 0)
            return body;

        var count = res.Byte(types + 285);
        var fragments = res.UInt64(types + 208);
        var placements = Block(res, res.UInt64(types + 256), 32);

        if (fragments == 0 || count == 0 || placements < 0)
            return body;

        var at = res.ResolveArray(fragments, count, 8, "morceaux du véhicule");
        // Placement count at 16 of its block; 64-byte matrices follow a 32-byte header.
        var placementCount = (int)res.UInt32(placements + 16);
        var placementAt = res.ResolveArray(res.UInt64(types + 256) + 32, placementCount, 64, "placements des morceaux");
        var drawables = new int[count];
        var bones = new ushort[count];
        var models = new int[count];

        for (var i = 0; i < count; i++)
        {
            drawables[i] = Block(res, res.UInt64(at + i * 8), DrawableLength);

            if (drawables[i] >= 0)
            {
                // Each child's 16-bit bone id sits at 18; its mesh drawable is reached through the
                // child's ModelsPointer field.
                bones[i] = res.UInt16(drawables[i] + 18);
                models[i] = Block(res, res.UInt64(drawables[i] + ModelsPointer), DrawableLength);
            }
        }

        var converted = new ModelData[count];
        ModelData? frontModel = null;
        ModelData? rearModel = null;

        for (var i = 0; i < count; i++)
        {
            if (drawables[i] < 0 || !IsWheel(bones[i]) || models[i] < 0 || AllModelsCount(res, models[i]) == 0)
                continue;

            // Wheel drawables borrow the body's shaders when their own group is empty; they are
            // converted with hash 0 and no pose.
            converted[i] = Convert(res, 0, models[i], null, main)!;

            // The first converted front and rear wheels serve as fallbacks for wheels without
            // models of their own.
            if (FrontWheelBones.Contains(bones[i]))
                frontModel ??= converted[i];
            else
                rearModel ??= converted[i];
        }

        if (frontModel is null && rearModel is null)
            return body;

        var meshes = body.Meshes.ToList();
        var textures = new Dictionary<uint, TextureData>(body.EmbeddedTextures);
        var low = body.BoundsMin;
        var high = body.BoundsMax;
        // Vector added to every placement translation.
        var offset = Vec3(res, types + 48);

        for (var i = 0; i < count && i < placementCount; i++)
        {
            if (drawables[i] < 0 || !IsWheel(bones[i]))
                continue;

            // A wheel without its own model reuses the first wheel of its axle, or of the other
            // axle when that axle has none.
            var source = converted[i] ?? (FrontWheelBones.Contains(bones[i])
                ? frontModel ?? rearModel : rearModel ?? frontModel);

            if (source is null)
                continue;

            var placement = Matrix(res, placementAt + i * 64);
            placement.Translation += offset;

            // Les roues droites sont tournées d'un demi-tour autour de l'axe vertical.
            if (RightWheelBones.Contains(bones[i]))
            {
                // Overwrites the whole 3×3 part with a half turn about Y, so any rotation or scale
                // from the placement is replaced while its translation stays.
                placement.M11 = -1; placement.M12 = 0; placement.M13 = 0;
                placement.M21 = 0; placement.M22 = 1; placement.M23 = 0;
                placement.M31 = 0; placement.M32 = 0; placement.M33 = -1;
            }

            foreach (var mesh in source.Meshes)
            {
                var moved = Transform(mesh, placement);
                meshes.Add(moved);

                foreach (var position in moved.Positions)
                {
                    // Bounds grow to enclose every placed wheel vertex.
                    low = Vector3.Min(low, position);
                    high = Vector3.Max(high, position);
                }
            }

            // When texture keys collide, the body's textures and those added first are kept.
            foreach (var texture in source.EmbeddedTextures)
                textures.TryAdd(texture.Key, texture.Value);
        }

        return new()
        {
            NameHash = body.NameHash,
            BoundsMin = low,
            BoundsMax = high,
            Meshes = meshes,
            EmbeddedTextures = textures
        };
    }

    /// <summary>
    /// Moves positions and renormalised normals by a matrix; bone indices and weights are not
    /// copied, so it has to run before bone data is attached.
    /// </summary>
    static ModelMesh Transform(ModelMesh mesh, Matrix4x4 transform) => new()
    {
        Positions = mesh.Positions.Select(p => Vector3.Transform(p, transform)).ToArray(),
        Normals = mesh.Normals.Select(n => Vector3.Normalize(Vector3.TransformNormal(n, transform))).ToArray(),
        TexCoords = mesh.TexCoords,
        Colors = mesh.Colors,
        Indices = mesh.Indices,
        DiffuseTextureName = mesh.DiffuseTextureName,
        BlendMode = mesh.BlendMode,
        Emission = mesh.Emission,
        Terrain = mesh.Terrain,
        VertexColored = mesh.VertexColored,
        TintTextureName = mesh.TintTextureName,
        TintTexCoords = mesh.TintTexCoords,
        PaletteTextureName = mesh.PaletteTextureName,
        ShaderHash = mesh.ShaderHash,
        ShaderTextures = mesh.ShaderTextures,
        DiffuseColor = mesh.DiffuseColor,
        SpecularIntensity = mesh.SpecularIntensity,
        SpecularFalloff = mesh.SpecularFalloff
    };
}
