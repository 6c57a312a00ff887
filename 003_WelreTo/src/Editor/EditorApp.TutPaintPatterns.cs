/*
 * Plays a scripted editor tutorial on paint patterns as a coroutine. It builds a flat wall from a
 * box, unwraps its UVs, starts painting on it and records a film. It then walks through smart
 * materials, fill patterns, warp, masks, blend modes, filters and more smart materials. Each yield
 * hands control back to whoever enumerates it. The steps share the paint set `ts`, the `bottom`
 * layer reference and the `tutSub` caption, so the order of the sections matters.
 */
using System.Net.Sockets;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Python.Runtime;
using Vc = System.Numerics.Vector3;
using Vt = System.Numerics.Vector2;
using Vf = System.Numerics.Vector4;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// As an iterator, none of this body runs until the caller enumerates it. Each `yield return`
    /// pauses the tutorial until the caller asks for the next item.
    /// </summary>
    System.Collections.Generic.IEnumerable<object> TutPaintPatterns()
    {
        Fresh();
        // Map mode is switched off only when it is on, before the viewport and scene are set up.
        if (MapMode) SetMapMode(false);
        Maximized = true; ShowPanel = true;
        var cam = Viewports[ActiveViewport].Camera;
        Viewports[ActiveViewport].Shading = ShadingMode.Realistic;
        Viewports[ActiveViewport].Camera.Ortho = false;
        var wall = Prim(CreateKind.Box, Vc.Zero); wall.Name = "wall";
        // The box primitive is 2 m a side: halved scales give the 4 x 0.3 x 2.2 m wall the camera frames.
        Do("wall", () => { wall.Mesh.Transform(System.Numerics.Matrix4x4.CreateScale(2f, 0.15f, 1.1f)); wall.Touch(); });
        SelectOnly(wall);
        // The wall is reshaped to its final size before unwrapping, so the UVs follow the scaled
        // faces rather than the original cube.
        Do("uv", () => { UvUnwrap.SmartProject(wall.Mesh, 66f); wall.Touch(); });
        // The property tab, paint sub-tab and resolution are all set before `StartPaint` is called
        // on the selected wall.
        propTab = PropTab.Paint; paintTab = 1; paintRes = 1024;
        StartPaint(wall);
        // The target height of 1.1 matches the wall's vertical half-scale set above.
        cam.Target = new(0, 0, 1.1f); cam.Distance = 3.6f; cam.Pitch = 0.12f; cam.Yaw = -1.75f;
        yield return Frames(10);

        // `Paint?.Cur` is null if painting did not start. The failure is then reported through
        // `Expect`, and `yield break` ends the tutorial before any film is started.
        var ts = wall.Paint?.Cur; if (ts == null) { Expect(false, "paint did not start"); yield break; }
        // Every item from the helper is passed through to the caller. `Say` and `OrbitShot` are
        // forwarded the same way below.
        foreach (var _ in StartFilm("21_paint_patterns", 7))
            yield return _;
        foreach (var _ in Say("Solrotix Paint: new from ArmorPaint", "Procedural patterns, 14 blend modes, new filters, new smart materials", 80))
            yield return _;

        // 1-2: smart materials - bricks + mortar + relief in one material
        foreach (var _ in Say("1. Smart material: Red brick wall", "Bricks, mortar, a tint per brick, relief - all procedural", 20))
            yield return _;
        // Clearing first leaves the smart material's layers as the only ones in the stack.
        ts.Layers.Clear();
        foreach (var l in SmartMaterials.Make("Red brick wall", 3))
            AddLayer(ts, l);
        // A direct reference to the first layer is kept because layers are added later. The index
        // is looked up again with `IndexOf` instead of being assumed.
        var bottom = ts.Layers[0];
        ts.SelectedLayer = ts.Layers.IndexOf(bottom); ts.Refresh();
        foreach (var _ in OrbitShot(70, 0.35f)) yield return _;
        foreach (var _ in Say("2. Pattern of a fill layer", "Layers tab > the layer > Pattern", 20))
            yield return _;
        // patterns on the bottom layer
        var patterns = new (WelreTo.Core.Paint.FillPattern p, string n, Vc c, float s)[]
        {
            (WelreTo.Core.Paint.FillPattern.Voronoi, "Cells (voronoi)", new(0.75f, 0.55f, 0.35f), 5f),
            (WelreTo.Core.Paint.FillPattern.Cracks, "Cracks", new(0.08f, 0.06f, 0.05f), 4f),
            (WelreTo.Core.Paint.FillPattern.Checker, "Checker", new(0.9f, 0.9f, 0.85f), 4f),
            (WelreTo.Core.Paint.FillPattern.Wave, "Waves", new(0.15f, 0.3f, 0.55f), 3f),
            (WelreTo.Core.Paint.FillPattern.RingsXY, "Rings (wood grain)", new(0.3f, 0.17f, 0.07f), 5f),
            (WelreTo.Core.Paint.FillPattern.FnMagic, "Magic", new(0.2f, 0.55f, 0.75f), 4f),
            (WelreTo.Core.Paint.FillPattern.Perlin, "Noise (Perlin)", new(0.2f, 0.2f, 0.22f), 3f),
            (WelreTo.Core.Paint.FillPattern.Bricks, "Bricks", new(0.62f, 0.55f, 0.55f), 13f)
        };
        // Each pattern overwrites the previous one's settings on the same layer. The loop ends
        // with Bricks at scale 13 still applied.
        foreach (var (p, n, c, s) in patterns)
        {
            bottom.Pattern = p; bottom.PatternColor = c; bottom.PatternScale = s;
            ts.SelectedLayer = ts.Layers.IndexOf(bottom); ts.Refresh();
            tutSub = "Pattern: " + n;
            foreach (var _ in OrbitShot(38, 0.25f)) yield return _;
        }

        // 3-4: warp + mask combos
        foreach (var _ in Say("3. Warp: the pattern bends with noise", "Straight lines become hand-made", 10))
            yield return _;
        // `Warp` ramps in 13 steps from 0 to 0.144 (12 × 0.012), with `WarpScale` fixed at 2.5.
        // Each step calls `MaskChanged` and `Refresh`, then waits 4 frames.
        for (int k = 0; k <= 12; k++) { bottom.Warp = 0.012f * k; bottom.WarpScale = 2.5f; bottom.MaskChanged(); ts.Refresh(); yield return Frames(4); }
        foreach (var _ in OrbitShot(40, 0.25f)) yield return _;
        // After the demo orbit, warp is set back to a milder 0.04 for the rest of the tutorial.
        bottom.Warp = 0.04f;
        ts.Refresh();
        foreach (var _ in Say("4. The same patterns as masks", "Where: Cracks, Cells, Brick mortar, Clouds (Perlin)...", 20))
            yield return _;
        // A Perlin-masked fill with threshold 0.45 and contrast 5, added above the smart-material
        // layers.
        var mossL = new WelreTo.Core.Paint.PaintLayer { Name = "Moss", Kind = WelreTo.Core.Paint.LayerKind.Fill, Color = new(0.16f, 0.30f, 0.08f), Rough = 0.95f, Mask = WelreTo.Core.Paint.MaskGen.Perlin, MaskNoiseScale = 3.5f, MaskThreshold = 0.45f, MaskContrast = 5f };
        AddLayer(ts, mossL);
        ts.SelectedLayer = ts.Layers.IndexOf(mossL); ts.Refresh();
        foreach (var _ in OrbitShot(45, 0.25f)) yield return _;
        mossL.Mask = WelreTo.Core.Paint.MaskGen.Clouds;
        mossL.MaskNoiseScale = 2.2f; mossL.MaskThreshold = 0.55f;
        // `MaskChanged` comes before `Refresh` here because the mask kind, scale and threshold
        // were edited on a layer already in the stack.
        mossL.MaskChanged(); ts.Refresh();
        tutSub = "Where: Clouds (Perlin)";
        foreach (var _ in OrbitShot(45, 0.25f)) yield return _;

        // 5: blends
        foreach (var _ in Say("5. 14 more blend modes", "Darken, Lighten, Colour burn / dodge, Soft / Hard / Linear light, Difference, Hue, Colour...", 20))
            yield return _;
        // The opacity of 0.8 lets the lower layers show through each blend. `UseRough` is false.
        var tintL = new WelreTo.Core.Paint.PaintLayer { Name = "Tint", Kind = WelreTo.Core.Paint.LayerKind.Fill, Color = new(0.95f, 0.55f, 0.15f), Opacity = 0.8f, UseRough = false };
        AddLayer(ts, tintL);
        ts.SelectedLayer = ts.Layers.IndexOf(tintL);
        // Six modes are cycled on the tint layer, each with its own caption and orbit.
        var blends = new (WelreTo.Core.Paint.PaintBlend b, string n)[] { (WelreTo.Core.Paint.PaintBlend.Multiply, "Multiply"), (WelreTo.Core.Paint.PaintBlend.SoftLight, "Soft light"), (WelreTo.Core.Paint.PaintBlend.HardLight, "Hard light"), (WelreTo.Core.Paint.PaintBlend.Difference, "Difference"), (WelreTo.Core.Paint.PaintBlend.Hue, "Hue"), (WelreTo.Core.Paint.PaintBlend.Color, "Colour") };
        foreach (var (b, n) in blends)
        {
            tintL.Blend = b; ts.Refresh();
            tutSub = "Blend: " + n;
            foreach (var _ in OrbitShot(32, 0.2f)) yield return _;
        }
        // The tint is removed once its blends have been shown, so it does not colour the filter
        // section.
        ts.Layers.Remove(tintL); ts.Refresh();

        // 6: new filters on the paint itself
        foreach (var _ in Say("6. New filters", "Posterize, Colour ramp, Gamma, Brightness / contrast", 15))
            yield return _;
        // The filters below are added to the bottom layer's own filter list.
        ts.SelectedLayer = ts.Layers.IndexOf(bottom);
        // `OnMask` is false and `Steps` is 4.
        var posL = new WelreTo.Core.Paint.PaintFilter { Kind = WelreTo.Core.Paint.FilterKind.Posterize, OnMask = false, Steps = 4 };
        bottom.Filters.Add(posL); ts.Refresh();
        tutSub = "Posterize (colour)";
        foreach (var _ in OrbitShot(35, 0.2f)) yield return _;
        // Each filter is removed before the next is added, so only one is applied at a time.
        bottom.Filters.Remove(posL);
        var ramp = new WelreTo.Core.Paint.PaintFilter { Kind = WelreTo.Core.Paint.FilterKind.ColorRamp, OnMask = false, RampA = new(0.08f, 0.1f, 0.2f), RampB = new(0.95f, 0.85f, 0.5f) };
        bottom.Filters.Add(ramp); ts.Refresh();
        tutSub = "Colour ramp (colour)";
        foreach (var _ in OrbitShot(35, 0.2f)) yield return _;
        bottom.Filters.Remove(ramp);
        // The final `Refresh` shows the bottom layer without either filter.
        ts.Refresh();

        // 7: more smart materials
        foreach (var _ in Say("7. New smart materials", "Cracked mud, Wood grain, Stone paving", 15))
            yield return _;
        var others = new[] { "Cracked mud", "Wood grain", "Stone paving" };
        // Each name replaces the whole layer stack. Nothing from the brick wall or the earlier
        // material carries over.
        foreach (var n in others)
        {
            ts.Layers.Clear();
            foreach (var l in SmartMaterials.Make(n, 5))
                AddLayer(ts, l);
            // The first layer of the new stack is selected before refreshing.
            ts.SelectedLayer = 0; ts.Refresh();
            tutSub = n;
            foreach (var _ in OrbitShot(55, 0.3f)) yield return _;
        }

        foreach (var _ in Say("Export straight to GTA (DDS)",
            "Export tab: diffuse, normal, specular - ready for the .ydr", 60))
            yield return _;
        // The film is ended after the closing caption, and the panel is hidden last.
        foreach (var _ in EndFilm()) yield return _;
        ShowPanel = false;
    }
}
