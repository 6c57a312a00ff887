using System.Numerics;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// Members the EditorApp files call and no file held (gap list 01).
public sealed partial class EditorApp
{
    /// <summary>What an object's modifier stack makes of it, in one line: points, faces and the
    /// size of the result, so a step that changes the shape shows as a different line.</summary>
    private static string ModSummary(SceneObject o)
    {
        var m = o.Evaluated();
        if (m.Verts.Count == 0) return $"0 points, {m.Faces.Count} faces";
        Vector3 mn = m.Verts[0], mx = m.Verts[0];
        foreach (var v in m.Verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
        var s = mx - mn;
        return $"{m.Verts.Count} points, {m.Faces.Count} faces, {s.X:0.000} x {s.Y:0.000} x {s.Z:0.000} m";
    }

    /// <summary>An empty scene with one box of the Create menu's size at the origin, selected.</summary>
    private SceneObject NewCube()
    {
        Dirty = false;
        NewScene();
        return Prim(CreateKind.Box, Vector3.Zero);
    }
}
