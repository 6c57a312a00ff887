/*
 * Two lazy iterators script tutorial films by driving the editor itself. Each yields the objects
 * from Frames and from helper sequences such as Say, Stroke, ClickAt and MouseTo to whoever
 * enumerates it. The barrel film sets up a painted barrel, strokes with radial repeat and then
 * uses the eyedropper. The wall film swaps relief layers in and out and then ramps one relief's
 * strength. Expect checks the results, and both films change shared editor state (brush,
 * paintMode, paintTab, ShowPanel, Hour), some of which is put back at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor
{
    /// <summary>The paint tutorial films, taken through the editor exactly as
    /// the materials ones are: what you see on screen is what was done.</summary>
    public sealed partial class EditorApp
    {
        /// <summary>26. Radial symmetry and the eyedropper on a barrel.</summary>
        public IEnumerable<object> FilmPaintRadialPick()
        {
            Fresh();
            if (MapMode) SetMapMode(false);
            Maximized = true;
            ShowPanel = true;
            var vp = Viewports[ActiveViewport];
            var cam = vp.Camera;
            vp.Shading = ShadingMode.Realistic;
            cam.Ortho = false;
            var pole = Prim(CreateKind.Box, Vector3.Zero);
            pole.Name = "barrel";
            Do("barrel", () => ShapeBarrel(pole));
            SelectOnly(new[] { pole });
            propTab = PropTab.Paint;
            paintTab = 0;
            paintRes = 1024;
            DoMesh("Smart UV Project", SmartUvProject);
            // The barrel is looked up again by Id after the UV projection, so that painting starts
            // on the object the scene now holds for that Id.
            pole = Scene.Find(pole.Id);
            StartPaint(pole);

            // Cur is null when painting did not start. The film then records a failed Expect and
            // stops before any filming.
            var ts = pole.Paint?.Cur;
            if (ts == null)
            {
                Expect(false, "paint did not start");
                yield break;
            }
            // The existing layers are replaced by those from the smart material, then refreshed
            // and uploaded so the barrel shows them before the camera is framed.
            ts.Layers.Clear();
            foreach (var layer in SmartMaterials.Make("Painted metal, worn", 6))
                AddLayer(ts, layer);
            ts.Refresh(true);
            UploadPaint(pole, ts, true);

            // The mesh height range places the camera target at mid-height, so vertices spanning 0
            // to 2 put it at z = 1. Min and Max throw on a mesh with no vertices. r is the radius
            // handed to BarrelScreenPoint for every on-screen point.
            float zMin = pole.Mesh.Verts.Min(v => v.Z);
            float zMax = pole.Mesh.Verts.Max(v => v.Z);
            float r = 0.55f;
            cam.Target = new Vector3(0f, 0f, (zMin + zMax) / 2f);
            cam.Distance = 3.2f;
            cam.Pitch = 0.3f;
            cam.Yaw = -MathF.PI / 2f;
            yield return Frames(10);

            foreach (var o in StartFilm("26_paint_radial_pick", 3)) yield return o;
            paintMode = true;
            SetPaintTool(PaintTool.Brush);
            PickTip("Round");
            brush.Stamp = null;
            brush.Erase = false;
            brush.MaskMode = false;
            brush.Scatter = 0f;
            // Axis symmetry is turned off so that only the Radial setting repeats the stroke.
            brush.SymX = brush.SymY = brush.SymZ = false;
            yield return Frames(10);

            foreach (var o in Say("Solrotix Paint 1.6: radial symmetry", "Stroke > Radial: the stroke is repeated around the object", 60)) yield return o;
            brush.Radial = 8;
            brush.ColorValue = new Vector3(0.85f, 0.65f, 0.08f);
            brush.Radius = 0.07f;
            brush.Strength = 1f;
            brush.Hardness = 0.8f;
            foreach (var o in Say("1. Radial: 8 copies", "One stroke on the front, 8 stripes all around", 10)) yield return o;
            // A vertical stroke at angle 0 runs from 0.15 above the bottom to 0.15 below the top.
            foreach (var o in Stroke(BarrelScreenPoint(vp, r, zMin + 0.15f, 0f), BarrelScreenPoint(vp, r, zMax - 0.15f, 0f), 50, 1)) yield return o;
            for (int i = 0; i < 90; i++)
            {
                cam.Orbit(0.8f, 0f);
                yield return Frames(1);
            }
            // The yaw is restored after the orbit because the eyedropper point below is computed
            // through this viewport's camera.
            cam.Yaw = -MathF.PI / 2f;

            // The brush is set to blue before picking so the check can tell a pick apart. The
            // yellow (0.85, 0.65, 0.08) passes X > 0.6 and Z < 0.4, while the blue (0.1, 0.3, 0.7)
            // fails both.
            brush.Radial = 1;
            brush.ColorValue = new Vector3(0.1f, 0.3f, 0.7f);
            foreach (var o in Say("2. Eyedropper", "Press I, click the model: the brush takes its colour", 20)) yield return o;
            foreach (var o in Tap(Keys.I, 6)) yield return o;
            var middle = BarrelScreenPoint(vp, r, (zMin + zMax) / 2f, 0f);
            foreach (var o in ClickAt(middle, false, 22)) yield return o;
            Expect(brush.ColorValue.X > 0.6f && brush.ColorValue.Z < 0.4f,
                $"the eyedropper took the yellow ({brush.ColorValue})");
            yield return Frames(20);

            brush.Radial = 16;
            brush.Radius = 0.06f;
            foreach (var o in Say("Same colour, a ring with Radial 16", "Paint, roughness, metal and relief are picked together", 10)) yield return o;
            // A short horizontal stroke 0.3 below the top, from angle -0.25 to 0.25, is repeated
            // 16 times to form a ring.
            foreach (var o in Stroke(BarrelScreenPoint(vp, r, zMax - 0.3f, -0.25f), BarrelScreenPoint(vp, r, zMax - 0.3f, 0.25f), 30, 1)) yield return o;
            for (int i = 0; i < 90; i++)
            {
                cam.Orbit(0.8f, 0f);
                yield return Frames(1);
            }

            // Radial is set back to 1 so the brush does not keep repeating strokes after the film.
            brush.Radial = 1;
            foreach (var o in Say("Solrotix Paint 1.6", "Update with the green Update button", 50)) yield return o;
            foreach (var o in EndFilm()) yield return o;
            ShowPanel = false;
        }

        /// <summary>25. The Relief tab: tileable reliefs on a concrete wall.</summary>
        public IEnumerable<object> FilmPaintRelief()
        {
            // FilmWall returns no value when painting did not start, and the film then stops with
            // a failed Expect.
            var set = FilmWall("Dirty concrete", 3.2f, 2.4f);
            if (!set.HasValue)
            {
                Expect(false, "paint did not start");
                yield break;
            }
            var (wall, ts, vp) = set.Value;
            var cam = vp.Camera;
            yield return Frames(10);

            foreach (var o in StartFilm("25_paint_relief", 4)) yield return o;
            paintMode = true;
            shelfTab = 4;
            reliefSearch = "";
            // The late hour and the interior light being off set up the lighting for the relief
            // shots. Hour is put back to 13 at the end.
            Hour = 17f;
            InteriorLight = false;
            yield return Frames(15);

            ts.NormalStrength = 8f;
            cam.Pitch = 0.18f;
            foreach (var o in Say("Solrotix Paint 1.6: the Relief tab", "80 tileable reliefs: one click = a relief layer", 70)) yield return o;

            PaintLayer layer = null;
            var picks = new[]
            {
                ("Brick", "Bricks"),
                ("DiamondPlate", "Diamond plate"),
                ("CorrugatedMetal", "Corrugated metal"),
                ("Cobblestone", "Cobblestone"),
            };
            foreach (var (key, label) in picks)
            {
                // The previous relief layer is removed before the next one is added, so only one
                // pick is shown at a time. Layer 0 is reselected because the removed layer may
                // have been the selected one.
                if (layer != null)
                {
                    ts.Layers.Remove(layer);
                    ts.SelectedLayer = 0;
                    RefreshWall(wall, ts);
                }
                tutSub = label;
                foreach (var o in MouseTo(TutCentre("relief:" + key), 22, 0)) yield return o;
                tutClick = 0.35f;
                yield return Frames(4);

                // First throws if no entry in reliefs has this key.
                var relief = reliefs.First(rl => rl.Item1 == key);
                AddReliefLayer(relief.Item1, relief.Item2, relief.Item3);
                // The layer taken as Current right after AddReliefLayer is the one that gets
                // tuned. TexturesChanged and RefreshWall must follow each change for it to show on
                // the wall.
                layer = ts.Current;
                layer.TexHeightAmount = 0.75f;
                layer.TileMetres = 0.8f;
                layer.TexturesChanged();
                RefreshWall(wall, ts);
                foreach (var o in WallStroke(wall, cam, 55, 0.3f)) yield return o;
            }

            foreach (var o in Say("Tile size and strength", "Layers tab: the relief layer's Tile size and Relief strength", 10)) yield return o;
            paintTab = 1;
            // After the loop, layer holds the last pick, Cobblestone. Its strength rises over 31
            // steps: 0.15 at i = 0, 0.575 at i = 15 and 1.0 at i = 30.
            if (layer != null)
            {
                for (int i = 0; i <= 30; i++)
                {
                    layer.TexHeightAmount = 0.15f + 0.85f * i / 30f;
                    layer.TexturesChanged();
                    RefreshWall(wall, ts);
                    yield return Frames(2);
                }
            }
            foreach (var o in WallStroke(wall, cam, 50, 0.3f)) yield return o;

            foreach (var o in Say("Give it a mask to keep it where you want", "Then straight to the GTA normal map", 50)) yield return o;
            // The check passes only if the combined height map spans more than 0.2 from lowest to
            // highest.
            Expect(ts.CHeight.Max() - ts.CHeight.Min() > 0.2f, "the relief shows in the height");
            foreach (var o in EndFilm()) yield return o;
            // The panel and tab are put back after the film. Hour returns to 13, while
            // InteriorLight stays off.
            paintTab = 0;
            ShowPanel = false;
            Hour = 13f;
        }
    }
}
