namespace WelreTo.Rendering;

/// <summary>How a viewport shades its meshes; Realistic is the GTA shader look, the one the scene's
/// lights and shadows show in, which the lighting asks for under its other name, Material.</summary>
public enum ShadingMode
{
    Realistic,
    Shaded,
    VertexColour,
    Normals,
    UVChecker,
    FlatColour,
    Material = Realistic,
}
