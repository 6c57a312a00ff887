/*
 * Runs a scripted showcase as a coroutine: each yielded object hands control back to the caller
 * between steps. It first builds a mirrored sofa mesh and a separate legs mesh, unwraps the sofa's
 * UVs and starts a paint session on it. It then stacks layers on the shared texture set `ts`: a
 * fabric or velvet base fill, masked edge and crease fills, and brush-stamped stitching and seat
 * wear. The camera moves between stages. Each brush pass must call PrepareStroke before StampAll
 * and UploadPaint afterwards, or the stamps will not be shown.
 */
using System.Linq;
using System.Numerics;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Showcase: builds a sofa, dresses it with library
    /// materials and paints stitching, seat wear and dust on it while
    /// the camera moves around.</summary>
    IEnumerable<object> SofaPaintDemo(Viewport vp)
    {
        var cam = vp.Camera;
        ShowPanel = true;

        // The sofa body is a seat base and a backrest, then for each side sign an arm, a seat
        // cushion and a back cushion, mirrored in x.
        var body = new PolyMesh();
        body.Append(SoftBox(2.1f, 0.92f, 0.3f, new Vector3(0f, 0f, 0.12f), 0.02f));
        body.Append(SoftBox(2.1f, 0.2f, 0.82f, new Vector3(0f, 0.36f, 0.12f), 0.03f));
        foreach (float side in new[] { -1f, 1f })
        {
            body.Append(SoftBox(0.2f, 0.92f, 0.66f, new Vector3(side * 0.95f, 0f, 0.12f), 0.035f));
            body.Append(SoftBox(0.84f, 0.7f, 0.16f, new Vector3(side * 0.43f, -0.07f, 0.42f), 0.03f));
            body.Append(SoftBox(0.84f, 0.2f, 0.42f, new Vector3(side * 0.43f, 0.17f, 0.58f), 0.035f));
        }
        var sofa = Scene.Add("sofa", body, Vector3.Zero, default(GtaObjectType));
        sofa.Name = "sofa";

        var legs = new PolyMesh();
        // The four leg corners at x ±0.95 line up with the arm centres used above.
        foreach (var (x, y) in new[] { (-0.95f, -0.38f), (0.95f, -0.38f), (-0.95f, 0.38f), (0.95f, 0.38f) })
        {
            var leg = Primitives.Cone(0.022f, 0.032f, 0.12f, 12, true, 0);
            // Each cone is shifted to its corner before it is appended, so all four legs share one
            // mesh and one scene object.
            for (int i = 0; i < leg.Verts.Count; i++)
                leg.Verts[i] += new Vector3(x, y, 0f);
            legs.Append(leg);
        }
        var legObj = Scene.Add("sofa_legs", legs, Vector3.Zero, default(GtaObjectType));
        legObj.Name = "sofa_legs";
        // The wood goes on every leg face only when the pick returns a non-null material;
        // otherwise the legs keep no library material.
        var wood = LibPick(new[] { ("All", "yacht_wood_2"), ("Wood", "") });
        if (wood.Item1 != null)
            LibOnFaces(legObj, Enumerable.Range(0, legs.Faces.Count), wood.Item1, 0.4f, false);

        // Only the sofa is selected before the UV project and StartPaint, so the legs stay out of
        // the paint session.
        SelectOnly(new[] { sofa });
        propTab = PropTab.Paint;
        paintTab = 1;
        paintRes = 2048;
        DoMesh("Smart UV Project", SmartUvProject);
        StartPaint(sofa);
        cam.Target = new Vector3(0.05f, 0f, 0.52f);
        cam.Distance = 3.6f;
        cam.Pitch = 0.3f;
        cam.Yaw = -1.75f;
        yield return Frames(12);

        // If StartPaint left no current texture set, the demo stops here, and ShowPanel stays
        // true.
        var ts = sofa.Paint?.Cur;
        if (ts == null) yield break;
        var home = cam.Target;

        // With a library fabric, the fill is shown and applied, and then its colour, tile size and
        // roughness are overridden. Without one, a plain velvet fill layer stands in.
        var fabric = LibPick(new[] { ("All", "fabric_cln_01_dm"), ("Fabric & carpet", "") });
        if (fabric.Item1 != null)
        {
            LibShow(fabric, LibraryAction.Fill, vp);
            foreach (var f in Linger(true, 28, 0.3f)) yield return f;
            LibraryFill(fabric.Item1);
            if (ts.Current != null)
            {
                ts.Current.Color = new Vector3(0.2f, 0.4f, 0.34f);
                ts.Current.TileMetres = PlayStepDown;
                ts.Current.Rough = 0.85f;
            }
            ts.Refresh(true);
            foreach (var f in Linger(true, 30, 0.3f)) yield return f;
            // Closing the library window and clearing its position before the last linger lets the
            // view settle without the window.
            libraryOpen = false;
            libWinAt = null;
            foreach (var f in Linger(false, 16, 0.3f)) yield return f;
        }
        else
        {
            AddLayer(ts, new PaintLayer
            {
                Name = "Velvet",
                Kind = LayerKind.Fill,
                Color = new Vector3(0.16f, 0.34f, 0.29f),
                Rough = 0.85f,
            });
            ts.Refresh(true);
        }

        var edges = new PaintLayer
        {
            Name = "Faded edges",
            Kind = LayerKind.Fill,
            Color = new Vector3(0.36f, 0.54f, 0.47f),
            Rough = 0.9f,
        };
        AddLayer(ts, edges);
        // First throws if no smart mask matches IsEdgeMask. Threshold and opacity are set after
        // Apply, so these values override whatever Apply assigned.
        SmartMasks.All.First(IsEdgeMask).Apply(edges);
        edges.MaskThreshold = 0.62f;
        edges.Opacity = 0.55f;
        ts.Refresh(true);
        foreach (var f in Linger(false, 30, 0.35f)) yield return f;

        // Stitching along the cushion seams.
        SetPaintTool(PaintTool.Brush);
        // A small, hard, full-strength brush on its own paint layer gives thin thread lines.
        AddLayer(ts, new PaintLayer { Name = "Stitching", Kind = LayerKind.Paint });
        brush.Stamp = null;
        brush.Tip = null;
        brush.Erase = false;
        brush.ColorValue = new Vector3(0.9f, 0.84f, 0.66f);
        brush.Radius = 0.0065f;
        brush.Strength = 1f;
        brush.Hardness = 0.9f;
        PrepareStroke(sofa, ts);
        var seams = new List<(Vector3, Vector3, Vector3)>();
        foreach (float side in new[] { -1f, 1f })
        {
            float cx = side * 0.43f;
            // Each seam is a start point, an end point and a front-facing normal (-Y). There are
            // three per side: seat cushion front, back cushion and arm front.
            seams.Add((new Vector3(cx - 0.38f, -0.4205f, 0.545f), new Vector3(cx + 0.38f, -0.4205f, 0.545f), -Vector3.UnitY));
            seams.Add((new Vector3(cx - 0.38f, 0.0695f, 0.962f), new Vector3(cx + 0.38f, 0.0695f, 0.962f), -Vector3.UnitY));
            seams.Add((new Vector3(side * 0.95f - 0.065f, -0.4605f, 0.74f), new Vector3(side * 0.95f + 0.065f, -0.4605f, 0.74f), -Vector3.UnitY));
        }
        float startDist = cam.Distance;
        var startTarget = cam.Target;
        for (int f = 0; f < 24; f++)
        {
            // f/23 runs from 0 to 1 inclusive over 24 frames, so the last frame lands exactly on
            // distance 1.25.
            float e = Ease(f / 23f);
            cam.Distance = startDist + (1.25f - startDist) * e;
            cam.Target = Vector3.Lerp(startTarget, new Vector3(-0.35f, -0.35f, PlayStepDown), e);
            yield return Frames(1);
        }
        foreach (var (from, to, normal) in seams)
        {
            // Stamps are spaced about 0.014 apart: a 0.76 cushion seam gives 54 steps, and a 0.13
            // arm seam gives 9.
            int steps = (int)(Vector3.Distance(from, to) / 0.014f);
            for (int s = 0; s <= steps; s++)
            {
                var p = Vector3.Lerp(from, to, (float)s / steps);
                // A second stamp half a step ahead, clamped to the seam end, fills the gaps. Both
                // use p as the previous point.
                var q = Vector3.Lerp(from, to, Math.Min(1f, (s + 0.5f) / steps));
                StampAll(sofa, ts, p, normal, brush.Radius, p);
                StampAll(sofa, ts, q, normal, brush.Radius, p);
                // Every sixth step uploads a partial result and orbits, so the stitching appears
                // progressively.
                if (s % 6 == 0)
                {
                    UploadPaint(sofa, ts, false);
                    cam.Orbit(0.2f, 0f);
                    yield return Frames(1);
                }
            }
        }
        // The final upload passes true once all seams are stamped.
        UploadPaint(sofa, ts, true);
        for (int f = 0; f < 20; f++)
        {
            cam.Orbit(0.3f, 0f);
            yield return Frames(1);
        }
        for (int f = 0; f < 24; f++)
        {
            float e = Ease(f / 23f);
            cam.Distance = 1.25f + (2.4f - 1.25f) * e;
            cam.Target = Vector3.Lerp(new Vector3(-0.35f, -0.35f, PlayStepDown), new Vector3(0f, -0.05f, 0.55f), e);
            yield return Frames(1);
        }

        // Worn patches where people sit.
        AddLayer(ts, new PaintLayer { Name = "Seat wear", Kind = LayerKind.Paint });
        // A large, soft, weak brush produces faint, lighter wear.
        brush.ColorValue = new Vector3(0.42f, 0.58f, 0.51f);
        brush.Radius = 0.15f;
        brush.Strength = 0.22f;
        brush.Hardness = 0.05f;
        PrepareStroke(sofa, ts);
        // Each spot holds a centre, an upward normal and a spiral radius: 0.13 on the seat
        // cushions and 0.05 on the arm tops.
        var spots = new List<(Vector3, Vector3, float)>
        {
            (new Vector3(-0.43f, -0.1f, 0.581f), Vector3.UnitZ, 0.13f),
            (new Vector3(0.43f, -0.1f, 0.581f), Vector3.UnitZ, 0.13f),
            (new Vector3(-0.95f, -0.25f, 0.781f), Vector3.UnitZ, 0.05f),
            (new Vector3(0.95f, -0.25f, 0.781f), Vector3.UnitZ, 0.05f),
        };
        foreach (var (center, normal, radius) in spots)
        {
            var prev = center;
            for (int s = 0; s <= 36; s++)
            {
                // The angle makes CarSpotHeight turns over 37 stamps. The radius grows from 0.3 to
                // 1 times the spot radius, and y is squashed by 0.7, so a seat spiral ends 0.13
                // wide in x and 0.091 in y.
                float ang = s / 36f * MathF.Tau * CarSpotHeight;
                float r = radius * (0.3f + 0.7f * s / 36f);
                var p = center + new Vector3(MathF.Cos(ang) * r, MathF.Sin(ang) * r * 0.7f, 0f);
                // Passing the previous point lets each stamp join the last one along the spiral.
                StampAll(sofa, ts, p, normal, brush.Radius, prev);
                prev = p;
                if (s % 4 == 0)
                {
                    UploadPaint(sofa, ts, false);
                    cam.Orbit(0.25f, 0f);
                    yield return Frames(1);
                }
            }
        }
        UploadPaint(sofa, ts, true);

        var dust = new PaintLayer
        {
            Name = "Dust in creases",
            Kind = LayerKind.Fill,
            Color = new Vector3(0.12f, 0.15f, 0.12f),
            Rough = 0.95f,
        };
        AddLayer(ts, dust);
        // As with the edge layer, First throws if no crease mask exists, and the threshold and
        // opacity set afterwards override Apply.
        SmartMasks.All.First(IsCreaseMask).Apply(dust);
        dust.MaskThreshold = 0.7f;
        dust.Opacity = PlayStepUp;
        ts.Refresh(true);
        for (int f = 0; f < 24; f++)
        {
            float e = Ease(f / 23f);
            // The camera eases out from 2.4 to 3.4 over 24 frames.
            cam.Distance = 2.4f + 1f * e;
            yield return Frames(1);
        }
        // The closing orbit turns the camera 1.3 per frame for 110 frames before the panel is
        // hidden.
        for (int f = 0; f < 110; f++)
        {
            cam.Orbit(1.3f, 0f);
            yield return Frames(1);
        }
        ShowPanel = false;
    }
}
