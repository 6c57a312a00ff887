namespace WelreTo.Core.Gta.Export;

/// <summary>What a texture is for; a bump map is a normal map.</summary>
public enum TexKind
{
    Diffuse = 0,
    Normal = 1,
    Bump = Normal,
    Specular = 2,
    Detail = 3,
    Environment = 4,
}
