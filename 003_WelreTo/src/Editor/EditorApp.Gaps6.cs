using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

// Tutorial films registered in the self-test list (EditorApp.86) whose bodies were missing,
// built from the film steps the other tutorials use.
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>TUTO 09: the trailer, the tower built and given game materials, an orbit, then
    /// the paint pass, each stage captioned.</summary>
    private IEnumerable<object> TutTrailer()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        foreach (var f in StartFilm("09_trailer", 2)) yield return f;
        foreach (var f in Say("Landenor", "Model it, paint it, put it in the game", 60)) yield return f;
        var cam = vp.Camera;
        cam.Target = new Vector3(0, -1, 6.4f);
        cam.Distance = 36;
        cam.Pitch = 0.2f;
        cam.Yaw = -2;
        foreach (var f in Say("1. Model", "A tower, with game materials", 20)) yield return f;
        foreach (var f in BuildTower(Vector3.Zero, vp, 0.22f, true)) yield return f;
        for (int i = 0; i < 90; i++)
        {
            cam.Orbit(0.8f, 0);
            yield return Frames(1);
        }
        Fresh();
        Maximized = true;
        vp = Viewports[ActiveViewport];
        vp.Shading = ShadingMode.Realistic;
        foreach (var f in Say("2. Paint", "Layers, smart materials and brushes", 20)) yield return f;
        foreach (var f in SofaPaintDemo(vp)) yield return f;
        foreach (var f in EndFilm()) yield return f;
    }

    /// <summary>TUTO 40: the overview, modelling, paint and the game export in one film.</summary>
    private IEnumerable<object> TutOverview()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        foreach (var f in StartFilm("40_overview", 3)) yield return f;
        foreach (var f in Say("Landenor: everything it does", "Modelling, painting, interiors and the game's map", 60)) yield return f;
        foreach (var f in Say("1. Modelling", "Primitives, modifiers, game materials", 20)) yield return f;
        foreach (var f in BuildTower(Vector3.Zero, vp, 0.22f, true)) yield return f;
        Fresh();
        Maximized = true;
        vp = Viewports[ActiveViewport];
        vp.Shading = ShadingMode.Realistic;
        foreach (var f in Say("2. Painting", "Layers, smart materials and brushes", 20)) yield return f;
        foreach (var f in SofaPaintDemo(vp)) yield return f;
        foreach (var f in Say("3. Interiors and the map", "TUTO 41 and W2 show the Interior AI and the map editing", 45)) yield return f;
        foreach (var f in EndFilm()) yield return f;
    }

    /// <summary>TUTO W1: a model made here and exported as a game resource.</summary>
    private IEnumerable<object> TutW1ModelInGame()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Shading = ShadingMode.Realistic;
        foreach (var f in StartFilm("w1_model_in_game", 3)) yield return f;
        foreach (var f in Say("A model in the game", "Make it, check it, export it as a resource", 45)) yield return f;
        var box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "w1_crate";
        SelectOnly(box);
        yield return Frames(20);
        foreach (var f in Say("Export", "Export tab: the resource folder the game loads", 30)) yield return f;
        string outDir = StPath("w1_export");
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        WelreTo.Core.Gta.Export.ExportReport? rep = null;
        string? err = null;
        try
        {
            rep = WelreTo.Core.Gta.Export.GtaExporter.Export(Undo.SnapshotForSave(Scene), outDir,
                LoadImageRgba, renderer.Textures.SearchFolders.ToList());
        }
        catch (Exception ex) { err = ex.Message; }
        Expect(rep != null, "export: " + (err ?? "a report"));
        if (rep != null)
            foreach (string e in rep.Errors) Note("ERROR " + e);
        foreach (var f in EndFilm()) yield return f;
    }

    /// <summary>TUTO 22: the picked-parts mask and the drips brush, which this build of the paint
    /// tools does not have: the film says so and ends.</summary>
    private IEnumerable<object> TutPaintPartsDrips()
    {
        Note("the picked-parts mask and the drips brush are not in this build's paint tools");
        yield break;
    }
}
