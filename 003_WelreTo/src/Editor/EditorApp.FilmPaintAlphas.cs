/*
 * Scripts a recorded demo of painting with alpha stamps as an iterator: each yielded object,
 * including those forwarded from nested helpers, is one step for whatever drives the enumeration.
 * It builds a wall through FilmWall, starts the film, resets the brush, then plays three segments
 * that pick an alpha from the shelf and click or stroke on the wall. It checks that paint landed,
 * ends the film and restores the tip and panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost {
	/// <summary>
	/// The teardown after EndFilm only runs if the caller enumerates this sequence to the end.
	/// </summary>
	public IEnumerable<object> FilmPaintAlphas() {
		var wall = new WallFrame { App = this };
		var started = FilmWall("GTA wall paint", 3.2f, 2.4f);
		// If the wall cannot be set up, record a failed expectation and stop before any filming.
		if (!started.HasValue) {
			Expect(false, "paint did not start");
			yield break;
		}
		var (item, set, vp) = started.GetValueOrDefault();
		wall.vp = vp;
		// The lowest vertex Z of the wall mesh goes into wall, which WallPoint reads by ref.
		wall.front = item.Mesh.Verts.Min((Vector3 v) => v.Z);
		yield return Frames(10);

		foreach (var f in StartFilm("24_paint_alphas", 4)) yield return f;

		// Reset stamp, erase, mask, scatter, radial and symmetry so earlier brush state cannot
		// change the film.
		paintMode = true;
		shelfTab = 3;
		alphaSearch = "";
		SetPaintTool(PaintTool.Brush);
		brush.Stamp = null;
		brush.Erase = false;
		brush.MaskMode = false;
		brush.Scatter = 0f;
		brush.Radial = 1;
		brush.SymX = brush.SymY = brush.SymZ = false;
		yield return Frames(10);

		foreach (var f in Say("Solrotix Paint 1.6: 80 new alphas", "Shelf > Alphas: scratches, cracks, impacts, grime, leaves...", 70)) yield return f;

		foreach (var f in Say("1. Bullet impacts", "Pick the alpha, then click the wall", 20)) yield return f;
		foreach (var f in ClickAt(TutCentre("alpha:pack:BulletImpactCluster"), false, 22)) yield return f;
		brush.ColorValue = new Vector3(0.12f, 0.11f, 0.1f);
		brush.Radius = PlayRadius;
		brush.Strength = 1f;
		brush.Height = true;
		brush.HeightValue = 0.15f;
		// Three clicks at wall (x, y) positions, with a 14-frame pause after each.
		foreach (var (x, y) in new (float, float)[] { (-1f, PlaySwim), (0.2f, 1.1f), (1.1f, PlayWalk) }) {
			foreach (var f in ClickAt(WallPoint(x, y, ref wall), false, 18)) yield return f;
			yield return Frames(14);
		}
		// Turn height off so the later segments only change colour.
		brush.Height = false;

		foreach (var f in Say("2. Grime streaks", "Drag along the top of the wall", 15)) yield return f;
		foreach (var f in ClickAt(TutCentre("alpha:pack:GrimeStreakDown"), false, 22)) yield return f;
		brush.ColorValue = new Vector3(0.22f, 0.18f, 0.13f);
		brush.Radius = PlayStepUp;
		brush.Strength = 0.7f;
		brush.Spacing = 0.5f;
		foreach (var f in Stroke(WallPoint(-1.4f, 1.95f, ref wall), WallPoint(1.4f, 1.95f, ref wall), 70, 1)) yield return f;
		yield return Frames(15);

		foreach (var f in Say("3. Scatter", "Stroke > Scatter: each print lands somewhere inside the brush", 15)) yield return f;
		foreach (var f in ClickAt(TutCentre("alpha:pack:DustDirtPatch"), false, 22)) yield return f;
		brush.ColorValue = new Vector3(0.3f, 0.26f, 0.2f);
		brush.Radius = 0.3f;
		brush.Strength = PlayStepDown;
		brush.Scatter = 0.9f;
		brush.SizeJitter = 0.5f;
		brush.AngleJitter = 180f;
		brush.Spacing = PlayStepDown;
		foreach (var f in Stroke(WallPoint(-1.4f, 0.3f, ref wall), WallPoint(1.4f, PlayStepUp, ref wall), 80, 1)) yield return f;
		// Undo the scatter settings so they do not carry past this segment.
		brush.Scatter = 0f;
		brush.SizeJitter = 0f;
		brush.AngleJitter = 0f;
		brush.Spacing = 0.15f;
		yield return Frames(20);

		foreach (var f in Say("Your own alphas too", "Import alphas... (PNG / JPG, white = paint)", 50)) yield return f;
		// Passes if any layer's Cover has a positive entry; a null Cover counts as unpainted.
		Expect(set.Layers.Any((PaintLayer l) => l.Cover?.Any(c => c > 0) == true), "the strokes painted the wall");
		foreach (var f in EndFilm()) yield return f;

		PickTip("Round");
		ShowPanel = false;
	}
}
