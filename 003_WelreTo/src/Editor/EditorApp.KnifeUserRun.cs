/*
 * Drives the knife tool through three cuts on a fresh box, playing synthetic clicks through the
 * viewport as an iterator that yields frames between steps. After each cut it checks the resulting
 * mesh counts or vertex positions. It undoes the cut before the next case, then fetches the box
 * again by id. The three knife setting fields are shared with the knife modal, so each case sets
 * them before its BeginModal call.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
  /// <summary>
  /// Knife cuts driven as a user would: a free cut across the front face of a box,
  /// a cut with the 90-degree snap that must stay straight, and a world-axis cut in
  /// perspective whose new points must lie on one axis plane. The knife settings
  /// and synthetic input are restored afterwards.
  /// </summary>
  [Test("knife-altdrag")]
  public IEnumerable<object?> KnifeAltDragUserRun()
  {
    // Synthetic input is switched on before the try, and the finally switches it off however the
    // run ends.
    ImGuiBackend.SyntheticInput = true;
    // Disposing the iterator early still runs the finally, so these saved settings are restored
    // even if the run is abandoned.
    int oldKnifeSnap = knifeSnap; bool oldKnifeWorld = knifeWorld; bool oldKnifeVisibleOnly = knifeVisibleOnly;
    try
    {
      Fresh();
      SceneObject slab = Prim(CreateKind.Box, Vector3.Zero); slab.Name = "knife_box";
      SelectOnly(slab); SetLevel(SubObject.Face);
      Viewport viewport = Viewports[ActiveViewport];
      viewport.Camera.SetView(ViewKind.Front);
      (Vector3 mn, Vector3 mx) = slab.Mesh.Bounds();
      viewport.Camera.Frame(Vector3.Transform(mn, slab.World), Vector3.Transform(mx, slab.World));
      yield return Frames(3);

      Matrix4x4 world = slab.World;
      // These local X and Z extents scale Grid's fractions.
      float sx = mx.X - mn.X, sz = mx.Z - mn.Z;
      knifeSnap = 0; knifeWorld = false; knifeVisibleOnly = false;
      int faces = slab.Mesh.Faces.Count;
      BeginModal(ModalKind.Knife);
      yield return Frames(2);
      // Grid(0.5, 0.5) is the centre of the face, and Grid(1.4, 0.5) lies 40% of the width past
      // max X, so the cut starts inside the face and ends outside it.
      foreach (object? frame in UClick(ScreenOf(viewport, Grid(0.5f, 0.5f)), 0)) yield return frame;
      foreach (object? frame in UClick(ScreenOf(viewport, Grid(1.4f, 0.5f)), 0)) yield return frame;
      Expect(slab.Mesh.Faces.Count > faces, $"cut starting inside the front face cuts it ({faces} -> {slab.Mesh.Faces.Count} faces)");
      CancelModal();
      yield return Frames(2);
      // Undo restores the uncut box, so each case starts from the same mesh.
      DoUndo();
      yield return Frames(2);

      slab = Scene.Find(slab.Id); SelectOnly(slab); SetLevel(SubObject.Face);
      knifeSnap = 90;
      // New points are read as everything past this count via Skip(verts).
      int verts = slab.Mesh.Verts.Count;
      BeginModal(ModalKind.Knife);
      yield return Frames(2);
      Vector2 drawn = ScreenOf(viewport, Grid(0.35f, 1.3f));
      // The 25 px sideways offset makes the unsnapped line slant, so only the 90-degree snap can
      // make it vertical.
      Vector2 end = ScreenOf(viewport, Grid(0.35f, -0.3f)) + new Vector2(25f, 0f);
      foreach (object? frame in UClick(drawn, 0)) yield return frame;
      PostMouse(512, end, 0);
      yield return Frames(2);
      Vector2 knifeEnd = KnifeEnd();
      // Before the second click, the previewed end must sit within 1 px of the start's X.
      Expect(MathF.Abs(knifeEnd.X - drawn.X) < 1f, $"the drawn line snaps to vertical before the click (x {drawn.X:0} / {knifeEnd.X:0})");
      foreach (object? frame in UClick(end, 0)) yield return frame;
      List<float> xs = slab.Mesh.Verts.Skip(verts).Select(p => Vector3.Transform(p, world).X).ToList();
      // With no new points the spread is 0, so the Expect also requires at least one point.
      float xSpread = xs.Count > 0 ? xs.Max() - xs.Min() : 0f;
      Expect(xs.Count > 0 && xSpread < 0.002f, $"90° step: the cut is straight ({xs.Count} new points, x spread {xSpread:0.0000} m)");
      yield return Shot("user_knife_90");
      CancelModal();
      yield return Frames(2);
      DoUndo();
      yield return Frames(2);

      slab = Scene.Find(slab.Id); SelectOnly(slab); SetLevel(SubObject.Face);
      knifeSnap = 0; knifeWorld = true;
      viewport.Camera.SetView(ViewKind.Perspective);
      viewport.Camera.Frame(Vector3.Transform(mn, slab.World), Vector3.Transform(mx, slab.World));
      yield return Frames(3);
      verts = slab.Mesh.Verts.Count;
      Vector3 centre = Vector3.Transform((mn + mx) / 2f, slab.World);
      Vector2 first = ScreenOf(viewport, centre + new Vector3(0f, 0f, sz / 2f)) - new Vector2(0f, 40f);
      // Both points get vertical offsets and the second a sideways one, so the screen line follows
      // no axis; world mode must still keep the cut on an axis plane.
      Vector2 second = ScreenOf(viewport, centre - new Vector3(0f, 0f, sz / 2f)) + new Vector2(30f, 40f);
      BeginModal(ModalKind.Knife);
      yield return Frames(2);
      foreach (object? frame in UClick(first, 0)) yield return frame;
      Note($"first click at {first:0}: line started {knifeA.HasValue}, modal {modal.Kind}");
      foreach (object? frame in UClick(second, 0)) yield return frame;
      Note($"second click at {second:0}: line open {knifeA.HasValue}, faces {slab.Mesh.Faces.Count}, status '{status}'");
      List<Vector3> pts = slab.Mesh.Verts.Skip(verts).Select(p => Vector3.Transform(p, world)).ToList();
      // This takes the smallest spread over the three axes. For example, spreads of 0.8, 0.0005
      // and 1.0 give 0.0005, which passes.
      float spread = MathF.Min(Spread(p => p.X), MathF.Min(Spread(p => p.Y), Spread(p => p.Z)));
      Expect(pts.Count > 0 && spread < 0.002f, $"straight on axes: all new points on one axis plane ({pts.Count} points, spread {spread:0.0000} m)");
      yield return Shot("user_knife_axes");
      CancelModal();
      yield return Frames(2);
      SetLevel(SubObject.Object);

      // u runs along X and v along Z on the face at minimum local Y; for example, u = 1.4 gives
      // mn.X + 1.4·sx.
      Vector3 Grid(float u, float v) => Vector3.Transform(new Vector3(mn.X + sx * u, mn.Y, mn.Z + sz * v), world);

      // This captures pts, which is assigned only in the third case.
      float Spread(Func<Vector3, float> axis) => pts.Count > 0 ? pts.Max(axis) - pts.Min(axis) : 0f;
    }
    finally
    {
      knifeSnap = oldKnifeSnap; knifeWorld = oldKnifeWorld; knifeVisibleOnly = oldKnifeVisibleOnly;
      ImGuiBackend.SyntheticInput = false;
    }
  }
}
