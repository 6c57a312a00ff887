using System.Collections.Generic;
using System.Numerics;
using System.Text.RegularExpressions;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

// More small helpers the EditorApp files call: memory and loading counts, names, the tables of
// mesh operations and asset files, and the photo renderer's progress lines.
public sealed partial class EditorApp
{
    /// <summary>The mesh operations that must leave a closed solid closed; one that opens it is
    /// taken back.</summary>
    static readonly HashSet<string> KeepsSolidsClosed = new(StringComparer.OrdinalIgnoreCase)
    {
        "Extrude", "Inset", "Bevel", "Chamfer", "Bridge", "Weld", "Connect", "Collapse", "Tessellate", "Slice", "Flip", "Cap",
    };

    /// <summary>The files the asset browser lists.</summary>
    static readonly HashSet<string> AssetExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mmx", ".obj", ".glb", ".gltf", ".fbx", ".dae", ".ply", ".splat", ".ydr", ".yft", ".ydd", ".dff", ".png", ".jpg", ".dds", ".tga",
    };

    // The photo renderer's progress lines: "Sample 12/128" (or "Rendered 12/128 ..."), and "Remaining:00:05.67".
    static readonly Regex SampleRx = new(@"Sample (\d+)/(\d+)|Rendered (\d+)/(\d+)", RegexOptions.Compiled);
    static readonly Regex RemainRx = new(@"Remaining:\s*([\d:.]+)", RegexOptions.Compiled);

    /// <summary>Upward speed of a jump in play mode, m/s.</summary>
    const float PlayJump = 4.2f;

    /// <summary>Map models built so far, of <see cref="mapTotal"/>.</summary>
    int mapBuilt;

    /// <summary>What the editor's own textures and the map engine hold on the graphics card, MB.</summary>
    private long GpuUsedMb() => (renderer.Textures.GpuBytes + MapEngineGpuBytes) / 1048576L;

    /// <summary>Game models near the camera still waiting for their geometry.</summary>
    private int NearModelsWaiting() => archSlots.Values.Count(s => s.State is ArchState.Queued or ArchState.Loading);

    /// <summary>Orders scene lights for the view, the strongest for the eye first: brighter and
    /// wider lights score higher, distance beyond the range divides the score (as the light
    /// list's own ordering does), and the score is negated so an ascending sort puts it first.</summary>
    private static float LightAffinity(ViewLight l, Vector3 eye) =>
        -(l.Colour.Length() + 0.05f) * l.Range / MathF.Max(Vector3.Distance(l.Position, eye) - l.Range, 1f);

    /// <summary>Evaluates an object's modifier stack once (for the timings).</summary>
    private static void EvaluateModifiers(SceneObject o) => _ = o.Evaluated(false, false);

    /// <summary>A name for an imported object that no other object has: the import's title, numbered when taken.</summary>
    private string UniqueImportName(string title, SceneObject o)
    {
        string b = string.IsNullOrWhiteSpace(title) ? o.Name : title;
        return Scene.Objects.Any(x => !ReferenceEquals(x, o) && x.Name == b) ? Scene.UniqueName(b) : b;
    }

    /// <summary>The folder of an installed copy of the program (under Program Files or the user's
    /// Programs folder), null for a copy run from anywhere else.</summary>
    private static string? InstalledDir()
    {
        string dir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        })
            if (!string.IsNullOrEmpty(root) && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return dir;
        return null;
    }

    /// <summary>True for a flat, finely split ground object that can take terrain paint.</summary>
    private static bool IsTerrainGround(SceneObject o) =>
        o.Mesh != null && o.Mesh.Faces.Count >= 64 && o.WorldBounds() is var (mn, mx) && mx.Z - mn.Z < 0.05f * MathF.Max(mx.X - mn.X, mx.Y - mn.Y);

    /// <summary>A mesh object's face count (for ordering).</summary>
    private static int FaceCount(SceneObject o) => o.Mesh?.Faces.Count ?? 0;
}
