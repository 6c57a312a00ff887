using System.Numerics;

namespace WelreTo.Core.Gta;

/// <summary>
/// A GTA material: a shader preset plus the parameter values and texture slots it
/// uses.
/// </summary>
public sealed class GtaMaterial
{
    /// <summary>
    /// Assigned by the caller; CreateDefault takes it as given and checks nothing.
    /// </summary>
    public int Id;

    public string Name = "Material";
    /// <summary>
    /// Resolved through GtaShaders.Get, so a name missing from the preset list still yields a
    /// usable preset ("default").
    /// </summary>
    public string Shader = "normal_spec";

    // Texture slots, by GTA's semantic name. Null or "" = not set.
    public string DiffuseTexture;
    public string BumpTexture;
    public string SpecTexture;
    public string DetailTexture;

    /// <summary>True for materials taken from the game.</summary>
    public bool FromGame;

    /// <summary>Per-layer albedo for the 4-layer terrain shader.</summary>
    public string[] Layers;
    /// <summary>Per-layer normal maps (optional).</summary>
    public string[] LayerBumps;

    /// <summary>Parallax height map.</summary>
    public string HeightTexture;
    /// <summary>Per-layer height maps for the terrain shader.</summary>
    public string[] LayerHeights;
    /// <summary>
    /// Single parallax height settings; the Vector4 pair below holds the same defaults once per
    /// terrain layer (x..w for layers 0..3).
    /// </summary>
    public float HeightScale = 0.03f;
    public float HeightBias  = 0.015f;
    public Vector4 LayerHeightScale = new Vector4(0.03f);
    public Vector4 LayerHeightBias  = new Vector4(0.015f);

    /// <summary>Terrain tint and blend lookup textures.</summary>
    public string TintTexture;
    public string LookupTexture;

    /// <summary>True for shadow proxy passes: never drawn in visual display.</summary>
    public bool ShadowOnly;

    /// <summary>The shader preset this material uses.</summary>
    public GtaShaderPreset Preset => GtaShaders.Get(Shader);

    /// <summary>
    /// Out-of-range or missing indices give null instead of throwing; a negative index still
    /// throws.
    /// </summary>
    public string LayerHeight(int i) => LayerHeights != null && i < LayerHeights.Length ? LayerHeights[i] : null;

    /// <summary>
    /// True when any one layer has a height map, even if HeightTexture is null.
    /// </summary>
    public bool HasParallax =>
        HeightTexture != null
        || (LayerHeights != null && LayerHeights.Any(h => h != null));

    // Shader parameters.
    public float Bumpiness            = 1.0f;
    public float SpecularIntensity    = 0.5f;
    public float SpecularFalloff      = 100f;
    public float SpecularFresnel      = 0.97f;
    /// <summary>
    /// Picks which specular map channel drives intensity; the default reads only the first channel.
    /// </summary>
    public Vector3 SpecMapIntMask     = new Vector3(1f, 0f, 0f);
    public float EmissiveMultiplier   = 1.0f;

    /// <summary>
    /// Four components: with the defaults the first two are 0 and the last two are 1.
    /// </summary>
    public Vector4 DetailSettings     = new Vector4(0f, 0f, 1f, 1f);

    /// <summary>Flat colour shown in wireframe / unlit views.</summary>
    public Vector3 ViewportColour     = new Vector3(0.75f, 0.75f, 0.75f);

    /// <summary>True for the water_ shader family.</summary>
    public bool IsWaterShader => Shader != null && Shader.StartsWith("water_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Emissive shaders that are only lit at night.</summary>
    public bool IsNightGlow =>
        Shader != null && Shader.Contains("emissive", StringComparison.OrdinalIgnoreCase)
        && Shader.Contains("_only", StringComparison.OrdinalIgnoreCase);

    /// <summary>Materials that are never drawn in the visual display: shadow-only
    /// passes, shadow proxies, mirrors, normal-only decals and grass fur.</summary>
    public bool NeverDrawn =>
        ShadowOnly
        || (Shader is { } s
            && (s.Equals("trees_shadow_proxy", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("mirror_", StringComparison.OrdinalIgnoreCase)
                || s.Equals("decal_normal_only", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("grass_fur", StringComparison.OrdinalIgnoreCase)));

    /// <summary>How a terrain material blends its layers: -1 not terrain,
    /// 0 for _lod variants or without a lookup texture, 1 for _cm variants,
    /// 2 otherwise.</summary>
    public int TerrainBlend
    {
        get
        {
            // The order matters: _lod is tested before the lookup texture, so a terrain _lod
            // variant gives 0 even when it has a lookup texture.
            if (!IsTerrain) return -1;
            if (Shader.Contains("_lod", StringComparison.OrdinalIgnoreCase)) return 0;
            if (LookupTexture == null) return 0;
            // Only reached with a lookup texture set, so a _cm variant without one still gives 0.
            if (Shader.Contains("_cm", StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }
    }
    public bool IsTerrain =>
        Shader != null && Shader.StartsWith("terrain_cb_w_4lyr", StringComparison.OrdinalIgnoreCase);

    /// <summary>The layer that goes at the given terrain layer index (0..3), or null.</summary>
    public string Layer(int i) => Layers != null && i < Layers.Length ? Layers[i] : null;
    public string LayerBump(int i) => LayerBumps != null && i < LayerBumps.Length ? LayerBumps[i] : null;

    /// <summary>Make sure the Layers array exists, so the inspector can set any slot.</summary>
    public void EnsureLayers()
    {
        // Only creates missing arrays; existing ones keep their length, which can be under 4, and
        // LayerHeights is left untouched.
        Layers ??= new string[4];
        LayerBumps ??= new string[4];
    }

    public GtaMaterial Clone()
    {
        // MemberwiseClone shares array references, so each array is copied again below; strings
        // and value fields are already independent.
        var copy = (GtaMaterial)MemberwiseClone();
        copy.Layers     = (string[])Layers?.Clone();
        copy.LayerBumps = (string[])LayerBumps?.Clone();
        copy.LayerHeights = (string[])LayerHeights?.Clone();
        return copy;
    }

    /// <summary>
    /// The shader is set here again even though the field's default is the same, so the result does
    /// not depend on that default.
    /// </summary>
    public static GtaMaterial CreateDefault(int id, string name, Vector3 colour)
        => new GtaMaterial { Id = id, Name = name, ViewportColour = colour, Shader = "normal_spec" };
}
