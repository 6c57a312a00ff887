namespace WelreTo.Rendering;

/// <summary>How a viewport shades its meshes; Realistic is the GTA shader look.</summary>
public enum ShadingMode
{
    Realistic,
    Shaded,
    VertexColour,
    Normals,
    UVChecker,
    Material,
}
