using WelreTo.Core.Gta;
using WelreTo.Core.Scenes;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.IO;

/// <summary>One mesh read from a model file.</summary>
public sealed class ImportedMesh
{
    public string Name = "";
    public PolyMesh Mesh = new();
    public GtaObjectType GtaType = GtaObjectType.Drawable;
    /// <summary>Hash of the drawable a game dictionary entry came from, 0 otherwise.</summary>
    public uint DrawableHash;
    /// <summary>0 is the high detail model.</summary>
    public int LodLevel;
    /// <summary>Collision meshes: the game's material index and room.</summary>
    public int CollisionMaterial, CollisionRoom;
}

/// <summary>What an importer read: meshes, their materials (indexed by each face's MatId), the
/// texture files it wrote, and warnings for what it could not keep.</summary>
public sealed class ImportResult
{
    public List<ImportedMesh> Meshes = new();
    public List<GtaMaterial> Materials = new();
    public List<string> TexturesWritten = new();
    public List<string> Warnings = new();
    /// <summary>The meshes keep the file's own origin (game models are placed by their map),
    /// rather than being set down where the user drops them.</summary>
    public bool KeepFileOrigin;
}
