/*
 * Scripts a recorded demonstration of terrain painting as an iterator. The caller advances it step
 * by step, with each yielded wait object (Until, Frames, Settle) or nested sequence item acting as
 * a pause. The script makes sure the game data is loaded, imports one parking-lot asset, and picks
 * its largest terrain-ground object. It then paints three layers, checks that the paint landed,
 * shows the vertex-colour view, undoes a stroke and orbits the camera. Across these steps it
 * drives shared editor state (paintMode, terrainPaintLayer, brush and the active viewport), and it
 * clears the paint state at the end.
 */
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using System.Windows.Forms;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    const int PlayHandbrake = 2,
        PlayReset = 3;

    // Films terrain painting on a real parking lot: the four layers, brush strokes on each, the vertex
    // colour view, an undo and a closing orbit.
    IEnumerable<object> TerrainPaintFilm()
    {
        // Turns off paint, sculpt and isolate modes so leftover state does not leak into the
        // recording; viewport 3 is the one every later camera step uses.
        Fresh();
        paintMode = false;
        SculptMode = false;
        EndIsolate();
        Maximized = true;
        ActiveViewport = 3;
        string folder = Settings.GtaFolder ?? "C:\\Program Files\\Rockstar Games\\Grand Theft Auto V Legacy";
        // Loads the game only when none is loaded, and waits for the load with a limit of 600.
        if (game == null)
        {
            StartGameLoad(folder);
            yield return Until(GameLoadFinished, 600);
        }
        // Checked again because the load may have failed or timed out; the note reports gameError
        // and the film ends.
        if (game == null)
        {
            Note("no game: " + gameError);
            yield break;
        }

        GameAsset asset = game.Search("bh1_rd2_carpark2", true, false, false, false).FirstOrDefault();
        // Expect records the outcome, and the null check after it stops the script without a mesh
        // to paint.
        Expect(asset != null, "bh1_rd2_carpark2 found in the game files");
        if (asset == null) yield break;
        GameImport(asset, null);
        yield return Until(ImportFinished, 120);
        gameOpen = false;

        // Among the terrain-ground objects, the one with the most faces wins: with candidates of
        // 200 and 1,500 faces, the 1,500-face object is chosen.
        SceneObject ground = Scene.Objects.Where(IsTerrainGround).OrderByDescending(FaceCount).FirstOrDefault();
        Expect(ground != null, "the parking has a 4-layer terrain mesh (" + ground?.Name + ")");
        if (ground == null) yield break;
        var tm = TerrainMaterialOf(ground);
        Note("terrain " + tm.Name + ": " + string.Join(", ", Enumerable.Range(0, 4).Select(i => LayerName(tm, i))));

        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        InteriorLight = false;
        Hour = 13f;
        // These bounds frame the camera here and later place every brush stroke through
        // GroundPath.
        var (mn, mx) = ground.WorldBounds();
        vp.Camera.Frame(mn, mx);
        vp.Camera.Yaw = -2f;
        vp.Camera.Pitch = 0.95f;
        // Pulls the framed camera in to 42% of its distance, so 100 becomes 42.
        vp.Camera.Distance *= 0.42f;
        SelectOnly(new[] { ground });
        Tool = Tool.Select;
        yield return Settle(() => IsSelected(ground), 20);
        yield return Frames(20);

        PolyMesh mesh = ground.Mesh;
        foreach (var o in StartFilm("20_terrain_paint", 6)) yield return o;
        foreach (var o in Say("Terrain painting: 4 textures", "A real GTA V parking lot (bh1_rd2_carpark2), shader terrain_cb_w_4lyr", 80)) yield return o;
        foreach (var o in Say("Select the ground, open Paint", "Landenor sees its terrain material by itself", 45)) yield return o;
        propTab = PropTab.Paint;
        ShowPanel = true;
        yield return Frames(25);
        // If the tutorial click left paint mode off or no layer chosen, paint is started directly
        // so the strokes still apply.
        foreach (var o in ClickAt(TutCentre("terrain_start"), false, 22)) yield return o;
        if (!paintMode || terrainPaintLayer < 0)
            StartTerrainPaint(ground);
        brush.Radius = 4.5f;
        brush.Strength = 1f;
        brush.Hardness = PlayStepDown;
        yield return Frames(30);

        foreach (var o in Say("Pick a texture, paint where it shows", "Texture 2: worn tarmac", 45)) yield return o;
        foreach (var o in ClickAt(TutCentre("tl1"), false, 22)) yield return o;
        // Layer indexes are zero-based against the captions, so index 1 is "Texture 2"; index 0 is
        // never painted here.
        terrainPaintLayer = 1;
        foreach (var o in BrushStroke(vp, GroundPath(mn, mx, new (float, float)[] { (0.2f, 0.3f), (0.4f, 0.35f), (PlayStepDown, 0.3f), (0.8f, 0.35f) }))) yield return o;

        foreach (var o in Say("Texture 3", "Strokes blend smoothly with the brush hardness", 45)) yield return o;
        foreach (var o in ClickAt(TutCentre("tl2"), false, 22)) yield return o;
        terrainPaintLayer = 2;
        foreach (var o in BrushStroke(vp, GroundPath(mn, mx, new (float, float)[] { (0.25f, 0.55f), (PlayStepUp, 0.65f), (0.65f, 0.55f) }))) yield return o;

        foreach (var o in Say("Texture 4", "Concrete patches, oil stains, wear: like the game", 45)) yield return o;
        foreach (var o in ClickAt(TutCentre("tl3"), false, 22)) yield return o;
        terrainPaintLayer = 3;
        foreach (var o in BrushStroke(vp, GroundPath(mn, mx, new (float, float)[] { (0.5f, 0.75f), (0.55f, 0.8f), (PlayStepDown, 0.75f) }))) yield return o;
        foreach (var o in BrushStroke(vp, GroundPath(mn, mx, new (float, float)[] { (0.75f, PlayStepDown), (0.8f, 0.65f) }))) yield return o;

        // Counts painted corners over all faces; fewer than 31 records a failed expectation, but
        // the film goes on.
        int painted = mesh.Faces.Sum(PaintedCorners);
        Expect(painted > 30, $"the strokes changed the layers ({painted} corners on textures 2-4)");

        foreach (var o in Say("See where each texture goes", "Vertex colour view: black 1, blue 2, green 3, cyan 4", 20)) yield return o;
        ShadingMode shading = vp.Shading;
        // Paint mode is off while vertex colours show, then the saved shading and paint mode are
        // restored.
        shadingBeforeVertex = null;
        vp.Shading = ShadingMode.VertexColour;
        paintMode = false;
        yield return Frames(75);
        vp.Shading = shading;
        paintMode = true;
        yield return Frames(30);

        foreach (var o in Say("Ctrl+Z undoes the last stroke", "[ and ] change the brush size", 45)) yield return o;
        // Ctrl is held across the Z tap so the keys arrive as one chord, and is released
        // afterwards.
        KeyDownT(Keys.ControlKey);
        yield return Frames(4);
        foreach (var o in Tap(Keys.Z, 6)) yield return o;
        KeyUpT(Keys.ControlKey);
        yield return Frames(30);

        foreach (var o in Say("Export as usual: vertex colour 1 goes to the game", "The terrain shader stays, nothing to set up", 80)) yield return o;
        var view = Viewports[ActiveViewport];
        // Takes 90 steps of 1.2 each, one per frame, for a total orbit of 108 in Orbit's units.
        for (int i = 0; i < 90; i++)
        {
            view.Camera.Orbit(1.2f, 0f);
            yield return Frames(1);
        }
        foreach (var o in EndFilm()) yield return o;
        paintMode = false;
        // Minus one means no layer, which is the same value the check before StartTerrainPaint
        // treats as unset.
        terrainPaintLayer = -1;
    }
}
