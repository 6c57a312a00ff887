using System.Collections.Generic;

namespace WelreTo.Core.Gta.Library;

/// <summary>
/// One material of the library, plus the measurements that tell an import which materials belong
/// on which surface of a building.
/// </summary>
public sealed class LibMaterial
{
    public string Id, Shader, Diffuse, Bump, Spec, Height, Detail;
    public Dictionary<string, float[]> Params = new();
    /// <summary>
    /// The values are in model units squared.
    /// </summary>
    public float Floor, Wall, Ceiling, Other; // surface area this material covers, by face orientation
    public float Texel;                        // texture repeats per model unit (UV density)
    public int Uses;                           // how many distinct model definitions carry it
    public string[] Mlos = System.Array.Empty<string>(); // the interiors it is found in
    public string Category;
    public string Name => Diffuse ?? Id;
    /// <summary>
    /// Throws if Shader is null.
    /// </summary>
    public bool IsDecal => Shader.Contains("decal") || Shader.Contains("cutout");

    /// <summary>Metres one tile should span in a model's own units. Capped so a near-zero texel
    /// density never turns into one giant square.</summary>
    public float TileMetres => Texel > 0.01f ? System.Math.Clamp(1f / Texel, 0.25f, 8f) : 2f;

    /// <summary>
    /// Only lower-case keys match, since the name is lowered before lookup; multi-value parameters
    /// return their first element.
    /// </summary>
    public float Param(string name, float fallback) =>
        Params.TryGetValue(name.ToLowerInvariant(), out var v) && v.Length > 0 ? v[0] : fallback;
}
