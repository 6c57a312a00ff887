using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Models;

/// <summary>A model's triangle meshes, bounds and optional skeleton.</summary>
public sealed class ModelData
{
    public required uint NameHash { get; init; }
    public Vector3 BoundsMin { get; init; }
    public Vector3 BoundsMax { get; init; }
    public required IReadOnlyList<ModelMesh> Meshes { get; init; }
    /// <summary>Fragment skeleton, when the model has one.</summary>
    public SkeletonData? Skeleton { get; init; }

    /// <summary>
    /// Each three indices make one triangle; an index count of 7 gives 2 triangles, the remainder
    /// ignored.
    /// </summary>
    public int TriangleCount => Meshes.Sum(m => m.Indices.Length / 3);

    /// <summary>Textures embedded in the model file, looked up by texture-name hash.</summary>
    public IReadOnlyDictionary<uint, TextureData> EmbeddedTextures { get; init; } =
        new Dictionary<uint, TextureData>();
}

/// <summary>Indexed triangle mesh for the renderer's vertex/index buffers.</summary>
public sealed class ModelMesh
{
    public required Vector3[] Positions { get; init; }
    public required Vector3[] Normals { get; init; }
    public required Vector2[] TexCoords { get; init; }
    public required Vector4[] Colors { get; init; }
    public required ushort[] Indices { get; init; }
    /// <summary>Up to 4 bone indices and weights per vertex, when skinned.</summary>
    public ulong[]? BoneIndices { get; init; }
    public Vector4[]? BoneWeights { get; init; }

    private string? _diffuseTextureName;
    /// <summary>
    /// Backed by a field so WithDiffuseTexture can change it on a clone despite the init-only
    /// setter.
    /// </summary>
    public string? DiffuseTextureName
    {
        get => _diffuseTextureName;
        init => _diffuseTextureName = value;
    }

    /// <summary>Copy restricted to <paramref name="vertices"/> with its own index
    /// buffer (and optionally replaced positions), so one part of a shared drawable
    /// can be repainted while the rest of the model keeps its own textures.</summary>
    public ModelMesh Subset(int[] vertices, ushort[] indices, Vector3[]? positions = null) => new()
    {
        Positions = Keep(positions ?? Positions, vertices),
        Normals = Keep(Normals, vertices),
        TexCoords = Keep(TexCoords, vertices),
        Colors = Keep(Colors, vertices),
        Indices = indices,
        BoneIndices = KeepOptional(BoneIndices, vertices),
        BoneWeights = KeepOptional(BoneWeights, vertices),
        DiffuseTextureName = DiffuseTextureName,
        BlendMode = BlendMode,
        Emission = Emission,
        VertexColored = VertexColored,
        BakedLighting = BakedLighting,
        ClassicPrelit = ClassicPrelit,
        NightColors = KeepOptional(NightColors, vertices),
        DarkeningDecal = DarkeningDecal,
        Terrain = Terrain is null ? null : new TerrainBlend
        {
            LayerNames = Terrain.LayerNames,
            MaskName = Terrain.MaskName,
            Mode = Terrain.Mode,
            Weights = Keep(Terrain.Weights, vertices),
            MaskTexCoords = Keep(Terrain.MaskTexCoords, vertices),
        },
        ShaderHash = ShaderHash,
        ShaderTextures = ShaderTextures,
        DiffuseColor = DiffuseColor,
        TintTextureName = TintTextureName,
        TintTexCoords = KeepOptional(TintTexCoords, vertices),
        PaletteTextureName = PaletteTextureName,
        SpecularIntensity = SpecularIntensity,
        SpecularFalloff = SpecularFalloff,
    };

    public ModelMesh WithDiffuseTexture(string? name)
    {
        // A shallow clone: arrays and dictionaries stay shared with the source mesh.
        var copy = (ModelMesh)MemberwiseClone();
        copy._diffuseTextureName = name;
        return copy;
    }

    /// <summary>Name hash of the diffuse texture, 0 when there is none.</summary>
    public uint DiffuseTextureHash => DiffuseTextureName is null ? 0 : Joaat.Hash(DiffuseTextureName);

    public MeshBlendMode BlendMode { get; init; }
    public MeshEmission Emission { get; init; }
    /// <summary>Vertex colours actually vary across the surface — the material keeps them.</summary>
    public bool VertexColored { get; init; }
    /// <summary>The vertex colours carry baked lighting.</summary>
    public bool BakedLighting { get; init; }
    /// <summary>Classic prelit bake: per-vertex colour plus a night variant.</summary>
    public bool ClassicPrelit { get; init; }
    public Vector4[]? NightColors { get; init; }
    /// <summary>Multiplies the surface under it (grime, cracks) —
    /// its alpha is a darkening amount, not coverage.</summary>
    public bool DarkeningDecal { get; init; }
    /// <summary>Terrain splat: layer textures blended by per-vertex weights and a mask.</summary>
    public TerrainBlend? Terrain { get; init; }
    /// <summary>Name hash of the shader, 0 when unknown.</summary>
    public uint ShaderHash { get; init; }
    /// <summary>Every sampler of the shader's parameter block as <c>texture name
    /// hash → file name</c>.</summary>
    public IReadOnlyDictionary<uint, string> ShaderTextures { get; init; } = EmptyTextures;
    /// <summary>
    /// One shared empty map for every mesh without samplers.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, string> EmptyTextures = new Dictionary<uint, string>();
    /// <summary>True when the mesh uses a character (ped) shader.</summary>
    public bool IsCharacter => CharacterShaders.Contains(ShaderHash);
    /// <summary>
    /// Defaults apply when the shader gives no specular parameters.
    /// </summary>
    public float SpecularIntensity { get; init; } = 1;
    public float SpecularFalloff { get; init; } = 100;
    public Vector4? DiffuseColor { get; init; }
    /// <summary>Detail blend (tint) texture sampler.</summary>
    public string? TintTextureName { get; init; }
    public Vector2[]? TintTexCoords { get; init; }
    /// <summary>Colour palette sampler.</summary>
    public string? PaletteTextureName { get; init; }
    /// <summary>A palette applies: palette sampler present, no tint texture and
    /// not a character shader.</summary>
    public bool HasPalette => PaletteTextureName is not null && TintTextureName is null && !IsCharacter;
    /// <summary>Textures this mesh needs: diffuse plus the optional
    /// detail layers.</summary>
    public IReadOnlyList<string> TextureNames => Terrain is { } t
        ? HasPalette ? [ DiffuseTextureName!, ..t.TextureNames, PaletteTextureName! ]
                     : [ DiffuseTextureName!, ..t.TextureNames ]
        : TintTextureName is not null ? [ DiffuseTextureName!, TintTextureName ]
        : IsCharacter ? [ DiffuseTextureName!, NormalTextureName!, SpecularTextureName! ]
        : HasPalette ? [ DiffuseTextureName!, PaletteTextureName! ] : [ DiffuseTextureName! ];

    /// <summary>The texture names plus the shader's normal and specular maps when
    /// it has any; terrain, tinted and character meshes keep <see cref="TextureNames"/>.</summary>
    public IReadOnlyList<string> TextureNamesWithSurface => Terrain is not null || TintTextureName is not null
            || IsCharacter || (NormalTextureName is null && SpecularTextureName is null)
        ? TextureNames
        : HasPalette
            ? [DiffuseTextureName!, NormalTextureName!, SpecularTextureName!, PaletteTextureName!]
            : [DiffuseTextureName!, NormalTextureName!, SpecularTextureName!];

    /// <summary>This mesh's bump map (the shader's bump sampler), when present.</summary>
    public string? NormalTextureName => ShaderTextures.GetValueOrDefault(BumpSampler);
    /// <summary>…and its specular map (the shader's spec sampler), when present.</summary>
    public string? SpecularTextureName => ShaderTextures.GetValueOrDefault(SpecSampler);
    private static readonly uint BumpSampler = Joaat.Hash("BumpSampler");
    private static readonly uint SpecSampler = Joaat.Hash("SpecSampler");

    /// <summary>Ped shader names, whose meshes count as characters.</summary>
    private static readonly HashSet<uint> CharacterShaders = [.. new[]
    {
        "ped", "ped_alpha", "ped_cloth", "ped_cloth_enveff", "ped_decal", "ped_decal_decoration",
        "ped_decal_expensive", "ped_decal_medals", "ped_decal_nodiff", "ped_default", "ped_default_cloth",
        "ped_default_cutout", "ped_default_enveff", "ped_default_mp", "ped_default_palette", "ped_emissive",
        "ped_enveff", "ped_fur", "ped_hair_cutout_alpha", "ped_hair_spiked", "ped_nopeddamagedecals",
        "ped_palette", "ped_wrinkle", "ped_wrinkle_cloth", "ped_wrinkle_cloth_enveff", "ped_wrinkle_cs",
        "ped_wrinkle_enveff",
    }.Select(Joaat.Hash)];

    /// <summary>The elements of <paramref name="all"/> at the <paramref name="kept"/> indices.</summary>
    internal static T[] Keep<T>(T[] all, int[] kept) => Array.ConvertAll(kept, i => all[i]);

    /// <summary>Same, passing a missing array through as null.</summary>
    internal static T[]? KeepOptional<T>(T[]? all, int[] kept) => all is null ? null : Keep(all, kept);
}

/// <summary>A terrain splat: per-vertex weights decide which of the layer
/// textures (the <c>_b</c>, <c>_c</c>, <c>_d</c> samplers) shows; the mask
/// texture modulates them, carrying its own UVs.</summary>
public sealed class TerrainBlend
{
    /// <summary>Per vertex, parallel to the owning mesh's Positions.</summary>
    public required Vector4[] Weights { get; init; }
    /// <summary>
    /// Parallel to the owning mesh's Positions, like Weights.
    /// </summary>
    public required Vector2[] MaskTexCoords { get; init; }
    public required string[] LayerNames { get; init; }
    /// <summary>The mask texture's name.</summary>
    public string? MaskName { get; init; }
    /// <summary>The layer textures followed by the mask.</summary>
    public IReadOnlyList<string> TextureNames => [.. LayerNames, MaskName!];
    /// <summary>
    /// The mask comes after the layers, so two layers give three names.
    /// </summary>
    public TerrainBlendMode Mode { get; init; }
}

/// <summary>Format-specific drawable readers.</summary>
public interface IModelReader
{
    IReadOnlyDictionary<uint, ModelData> ReadModels(string path);

    /// <summary>Same, binding geometry to a skeleton stored outside the geometry
    /// file; by default the skeleton file is ignored.</summary>
    IReadOnlyDictionary<uint, ModelData> ReadModels(string path, string? skeletonPath)
        => ReadModels(path);
}
