using System.Numerics;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>The level-of-detail world index, built once in the background by
    /// PumpWorldEntities; null until that build finishes.</summary>
    WorldEntities? worldEnts;

    /// <summary>Turns, flips or scales the corners the UV tools work on around the centre of
    /// their box, as one undo step.</summary>
    private void UvTransform(string name, Matrix3x2 t)
    {
        var m = Current?.Mesh; if (m == null) return;
        var pool = CornerPool().ToList();
        var (lo, hi) = CornerBounds(m, pool);
        Hist(name, () => CornerTransform(m, pool, UvTools.Around((lo + hi) * 0.5f, t)));
    }

    /// <summary>Fits the box of the corners the UV tools work on into 0..1, keeping its
    /// aspect ratio (the margin of UvTools.Fit01).</summary>
    private void UvFit()
    {
        var m = Current?.Mesh; if (m == null) return;
        var pool = CornerPool().ToList();
        var (lo, hi) = CornerBounds(m, pool); var sz = hi - lo;
        const float margin = 0.01f;
        float s = (1 - 2 * margin) / MathF.Max(MathF.Max(sz.X, sz.Y), 1e-6f);
        CornerTransform(m, pool, Matrix3x2.CreateTranslation(-lo) * Matrix3x2.CreateScale(s) * Matrix3x2.CreateTranslation(margin, margin));
    }

    /// <summary>A point of the editor (Z up) in the axes of a scan file: the PLY reader turns
    /// its clouds -90° about X (SplatCloud.SuggestedRotation), so this is the +90° turn.</summary>
    private static Vector3 ToScanSpace(Vector3 p) => new(p.X, -p.Z, p.Y);

    /// <summary>Starts a UV move (0), rotate (1) or scale (2) of the picked corners, free or on
    /// one axis (0 = U, 1 = V), as a modal (G / R / S) or as a handle drag. It records the one
    /// history entry that a cancel takes back, and the UVs it starts from.</summary>
    private void startXform(int mode, int axis, bool modal)
    {
        var o = Current; if (o == null) return;
        var m = o.Mesh;
        var corners = SelCorners(m, SubSel(o).Faces);
        if (corners.Count == 0) return;
        Undo.Record(mode == 0 ? "UV move" : mode == 1 ? "UV rotate" : "UV scale", Scene, false);
        var (lo, hi) = CornerBounds(m, corners);
        uvXfMode = mode; uvXfAxis = axis; uvXfModal = modal;
        uvXfCorners = corners; uvXfPivot = (lo + hi) * 0.5f; uvXfMouse0 = ImGuiNET.ImGui.GetIO().MousePos;
        uvXfStart = corners.Select(k => (int)(k >> 8)).Distinct().Where(f => f < m.Faces.Count)
            .Select(f => (f, (Vector2[])m.Faces[f].UV.Clone())).ToList();
    }

    /// <summary>A world point in window pixels of the viewport; false when it is behind the camera.</summary>
    private static bool Proj(Vector3 world, out Vector2 screen, Viewport vp)
    {
        bool ok = vp.Project(world, out var local);
        screen = vp.ToScreen(local);
        return ok;
    }
}
