using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreTo.Core;

namespace WelreTo.Core.Gta.Export;

/// <summary>One parameter of a shader definition.</summary>
/// <param name="Uv">UV channel a texture parameter uses.</param>
public sealed record ShaderParamDef(string Name, string Type, Vector4 Default, int Uv)
{
    public bool IsTexture => Type == "Texture";

    /// <summary>
    /// Number of values held by the parameter; it is 1 when not set.
    /// </summary>
    public int Count { get; init; } = 1;
}

public sealed class ShaderDef
{
    public string Name = null!;
    /// <summary>
    /// Each file is stored together with an integer type tag.
    /// </summary>
    public List<(string File, int Type)> Files = new();
    public List<string> Layout = new();
    public List<ShaderParamDef> Params = new();
}
