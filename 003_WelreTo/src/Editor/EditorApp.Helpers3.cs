using System.Collections.Generic;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// Helpers of the scripted runs and tutorials: points on a wall, timing rows, the evaluated mesh
// in a line, and small edits the panels make as one undo step.
public sealed partial class EditorApp
{
    /// <summary>Times 60 frames and adds a row "label: median ms" to <paramref name="rows"/>.</summary>
    private IEnumerable<object> TimeMatrix(string label, List<string> rows)
    {
        yield return Frames(20);
        int s = stDts.Count;
        yield return Frames(60);
        rows.Add($"{label}: {MedianFrameMs(s):0.0} ms");
        Note(rows[^1]);
    }

    /// <summary>The screen point of the front face of <paramref name="wall"/>, <paramref name="x"/>
    /// metres along it from its middle and <paramref name="z"/> up from its foot.</summary>
    private Vector2 WallPoint(Viewport vp, SceneObject wall, float x, float z)
    {
        var (mn, mx) = Scene.Find(wall.Id)?.WorldBounds() ?? wall.WorldBounds();
        return ScreenOf(vp, new Vector3((mn.X + mx.X) * 0.5f + x, mn.Y, mn.Z + z));
    }

    /// <summary>The screen point of a wall lying face up at (<paramref name="x"/>, <paramref name="y"/>)
    /// on its front, the plane at the frame's depth.</summary>
    private Vector2 WallPoint(float x, float y, ref WallFrame wall) => ScreenOf(wall.vp, new Vector3(x, y, wall.front));

    /// <summary>The openings of a wall, for the test messages.</summary>
    private string WallReport(SceneObject wall)
    {
        var w = Scene.Find(wall.Id) ?? wall;
        var mod = w.Modifiers?.OfType<WallOpeningModifier>().FirstOrDefault();
        string openings = mod == null || mod.Openings.Count == 0 ? "no openings"
            : string.Join("; ", mod.Openings.Select(o => $"{o.Shape} {o.Width:0.00} x {o.Height:0.00} at {o.Left:0.00},{o.Bottom:0.00}"));
        return $"{ModSummary(w)}, {openings}";
    }

    /// <summary>The mean frame time, milliseconds, of the frames recorded from <paramref name="from"/> on.</summary>
    private double AverageFrameMsSince(int from)
    {
        var t = stDts.Skip(from).Where(x => x > 0).ToList();
        return t.Count > 0 ? t.Average() * 1000.0 : 0;
    }

    /// <summary>How far a mesh's points lie from their mean distance to its centre (noise makes it large, smoothing small).</summary>
    private static float MeshSpread(PolyMesh m)
    {
        if (m.Verts.Count == 0) return 0;
        var c = m.Verts.Aggregate(Vector3.Zero, (a, b) => a + b) / m.Verts.Count;
        var d = m.Verts.Select(v => Vector3.Distance(v, c)).ToList();
        float mean = d.Average();
        return MathF.Sqrt(d.Sum(x => (x - mean) * (x - mean)) / d.Count);
    }

    /// <summary>What is wrong with a mesh, or null: a face with fewer than three corners, a corner
    /// index out of range, a point that is not a number.</summary>
    private static string? MeshProblem(PolyMesh m)
    {
        for (int i = 0; i < m.Verts.Count; i++)
            if (!float.IsFinite(m.Verts[i].X) || !float.IsFinite(m.Verts[i].Y) || !float.IsFinite(m.Verts[i].Z)) return $"point {i} is not a number";
        for (int f = 0; f < m.Faces.Count; f++)
        {
            var v = m.Faces[f].V;
            if (v == null || v.Length < 3) return $"face {f} has {v?.Length ?? 0} corners";
            foreach (int i in v) if (i < 0 || i >= m.Verts.Count) return $"face {f} uses point {i} of {m.Verts.Count}";
        }
        return null;
    }

    /// <summary>Changes the UV animation of the selected props as one undo step.</summary>
    private void SetAnim(Action<WelreTo.Core.Scenes.GtaAnim> edit)
    {
        var objs = SelObjects().ToList();
        if (objs.Count == 0) return;
        Do("UV animation", () =>
        {
            foreach (var o in objs) { o.Gta.Anim ??= new WelreTo.Core.Scenes.GtaAnim(); edit(o.Gta.Anim); o.Touch(); }
        });
        Dirty = true;
    }

    /// <summary>One UV edit as one undo step.</summary>
    private void Hist(string name, Action edit)
    {
        Do(name, () => { edit(); Current?.Touch(); });
        Dirty = true;
    }

    /// <summary>A point of the UV editor back in UV space.</summary>
    private Vector2 Screen2Uv(Vector2 s) => (s - uvC0 - uvPan) / uvZoom;
}
