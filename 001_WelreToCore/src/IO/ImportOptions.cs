namespace WelreTo.Core.IO;

/// <summary>What the importers should do about the things they cannot keep
/// exactly — textures, orientation, split meshes.</summary>
public sealed class ImportOptions
{
    /// <summary>
    /// When true, the separate meshes are combined into a single model instead of one per node.
    /// </summary>
    public bool MergeIntoOne;
    /// <summary>
    /// Null puts textures in a "&lt;model&gt;_textures" folder beside the source file.
    /// </summary>
    public string? TextureFolder;
    public Dictionary<string, string>? KnownTextures;
    public bool SkipExistingTextures;
    public bool OnlyUsedTextures;
    public IList<object>? ExtraDictionaries;
    /// <summary>GTA is Z-up, most interchange formats are Y-up. True is right
    /// for essentially every .obj/.fbx; turn it off only if the file was already
    /// authored in CodeWalker's space.</summary>
    public bool YUpToZUp = true;
    /// <summary>Multiply positions by this. GTA drawables are in metres.</summary>
    public float Scale = 1f;
    /// <summary>Weld vertices that share a position + normal + UV into one
    /// (GTA draws per-vertex; everything else shares). Off only matters for
    /// bit-exact diagnostics.</summary>
    public bool WeldVertices = true;
    /// <summary>Auto-generate smooth normals for faces that come in
    /// without them, grouping by angle (degrees). 0 disables — facet normals
    /// then make round things shade like cut logs.</summary>
    public float AutoSmoothAngle = 40f;
}
