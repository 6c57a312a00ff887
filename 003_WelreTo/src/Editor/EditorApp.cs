/*
 * Handles the UV-animation hub for game props, importing and exporting .ycd clip dictionaries, a
 * queue of scripted camera shots, and helpers that read arguments out of JSON requests for the
 * scripting API. The hub edits a GtaAnim on a chosen prop through SetAnim and lists every animated
 * object in the scene. ImportYcd fills ycdClips, and the clip window then lists those clips so any
 * one can be put on the selection at the current frame. Export turns keyed tracks into clips with
 * AnimGta.ToClips and writes them with YcdIO. PumpShotQueue counts its own calls as frames, moving
 * the camera and later handing each shot's path on through apiShotPath.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Anim;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using System.Numerics;
using System.Windows.Forms;
using Im = ImGuiNET.ImGui;
using V = System.Numerics.Vector4;
using XY = System.Numerics.Vector2;
using Mod = WelreTo.Core.Modifiers.Modifier;
using Scene = WelreTo.Core.Scenes.Scene;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost {
  #region UV animations --- game .ycd clips on objects

  /// <summary>Clips read from the .ycd the user last imported, for the import window.</summary>
  List<YcdClip> ycdClips;
  /// <summary>
  /// File name only, without folder; it goes in the clip window title and in status messages.
  /// </summary>
  string ycdFile;
  /// <summary>
  /// Set by ImportYcd and passed by ref to Im.Begin, so the window's close button clears it.
  /// </summary>
  bool ycdWindow;

  /// <summary>Folded hub: make an object's material UVs move like a game animation.</summary>
  void HubAnim() {
    Ui.TextWrapped("UV animations play on the GPU through the drawable's shader (globalAnimUV0/1): neons, screens, water, scrolling signs. Landenor writes one clip per animated shader into <resource>_anims.ycd at 30 fps and sets flag 1024 + clipDictionary on the archetype.");
    Im.Spacing();
    var objs = SelObjects().Where(o => o.GtaType == GtaObjectType.Object).ToList();
    if (objs.Count == 0) Ui.TextDisabled("Select a prop to animate.");
    else {
      // The current object wins when it is one of the selected props; otherwise the first selected
      // prop is shown and its values fill the controls.
      var target = Current != null && objs.Contains(Current) ? Current : objs[0];
      // Creates the GtaAnim on first view so every control below has a value to bind to; the scene
      // list further down filters on Kind as well as on null.
      var g = target.Gta; g.Anim ??= new GtaAnim(); var an = target.Gta.Anim;
      Ui.Text(objs.Count == 1 ? target.Name : $"{objs.Count} props (showing {target.Name})");
      const float lw = 130f;
      // Puts the label at the left, moves to column lw (130 px) and fixes the next widget at 170
      // px wide.
      void Row(string l) { Im.AlignTextToFramePadding(); Im.Text(l); Im.SameLine(lw); Im.SetNextItemWidth(170); }

      Row("Animation");
      // The combo index is cast straight to UvAnimKind, so the label order must follow the enum
      // order.
      int k = (int)an.Kind;
      if (Im.Combo("##animkind", ref k, ["None", "UV scroll", "Spritesheet"], 3))
        SetAnim(x => x.Kind = (UvAnimKind)k);

      if (an.Kind == UvAnimKind.Scroll) {
        Row("Scroll U / loop");
        var su = an.ScrollU;
        // Edits go through SetAnim with a lambda rather than writing to an directly.
        if (Im.DragFloat("##su", ref su, 0.05f, -16f, 16f, "%.2f")) SetAnim(x => x.ScrollU = su);
        Row("Scroll V / loop");
        var sv = an.ScrollV;
        if (Im.DragFloat("##sv", ref sv, 0.05f, -16f, 16f, "%.2f")) SetAnim(x => x.ScrollV = sv);
        Row("Loop length"); var d = an.Duration;
        if (Im.DragFloat("##dur", ref d, 0.05f, 0.1f, 120f, "%.2f s")) SetAnim(x => x.Duration = d);
        Theme.Tip("Use whole numbers of repeats per loop (1, 2, -1...) so the end matches the start without a jump.");
      } else if (an.Kind == UvAnimKind.Sheet) {
        // Typed values are clamped, so 0 becomes 1 and 100 becomes 64; the same holds for rows.
        Row("Columns"); var c = an.Cols; if (Im.InputInt("##cols", ref c)) SetAnim(x => x.Cols = Math.Clamp(c, 1, 64));
        Row("Rows"); var r = an.Rows; if (Im.InputInt("##rows", ref r)) SetAnim(x => x.Rows = Math.Clamp(r, 1, 64));
        // Hold is counted in 30 fps frames, so the cap of 300 means at most 10 s per cell.
        Row("Frames per cell"); var h = an.HoldFrames; if (Im.InputInt("##hold", ref h)) SetAnim(x => x.HoldFrames = Math.Clamp(h, 1, 300));
        Theme.Tip("Cells play left to right, top to bottom. 30 frames per cell = one cell per second.");
      }

      if (an.Kind != UvAnimKind.None) {
        var mats = UsedMaterials(target).Select(Scene.Material).DistinctBy(m => m.Id).ToList();
        Row("Material");
        var labels = new[] { "All materials that can animate" }.Concat(mats.Select(m => m.Name + "  (" + m.Shader + ")")).ToArray();
        // Entry 0 means all materials (MaterialId below 0). An id not found among the used
        // materials gives FindIndex -1, plus 1 is 0, so it also shows entry 0 until the user picks
        // another.
        int cur = an.MaterialId < 0 ? 0 : Math.Max(0, mats.FindIndex(m => m.Id == an.MaterialId) + 1);
        if (Im.Combo("##animmat", ref cur, labels, labels.Length))
          SetAnim(x => x.MaterialId = cur == 0 ? -1 : mats[cur - 1].Id);
        var (frames, dur2) = AnimXml.Timing(an);
        Ui.TextDisabled($"{frames} frames at {30} fps  =  {dur2:0.00} s loop");
        // Shader check on the materials this animation would actually drive.
        foreach (var m in mats.Where(m => an.MaterialId < 0 || m.Id == an.MaterialId)) {
          // Only warns: a material whose shader is unknown or lacks globalAnimUV0 stays
          // selectable.
          var d = ShaderDb.FromPreset(m.Shader)?.Item1;
          if (d == null || !d.Params.Any(p => p.Name == "globalAnimUV0"))
            Ui.TextColored(new V(1f, .6f, .2f, 1), $"'{m.Name}' uses {m.Shader}: no UV animation in that shader (use default, spec, normal, emissive or a decal).");
        }
        if (target.Gta.Role is GtaRole.JoinedPart or GtaRole.JoinedRoot)
          Ui.TextColored(new V(1f, .6f, .2f, 1), "Joined shell / exterior models are merged: set Role to Prop to animate this object on its own.");
        else if (target.Gta.Role == GtaRole.Auto) Ui.TextDisabled("Tip: set Role to Prop so the object keeps its own model and clip.");
      }
    }

    Im.Spacing(); Im.Separator();
    // Covers the whole scene, not only the selection.
    var animated = Scene.Objects.Where(x => x.Gta.Anim != null && x.Gta.Anim.Kind != UvAnimKind.None).ToList();
    Ui.Text($"Animated in this scene: {animated.Count}");
    foreach (var o in animated) {
      var (_, dur) = AnimXml.Timing(o.Gta.Anim);
      string kind = o.Gta.Anim.Kind == UvAnimKind.Scroll ? "scroll" : $"sheet {o.Gta.Anim.Cols}x{o.Gta.Anim.Rows}";
      // The "##an" suffix with the hash keeps ImGui ids apart when names repeat; a click replaces
      // the selection with this one object.
      if (Im.Selectable($"{o.Name}   {kind}, {dur:0.00} s##an{o.GetHashCode()}", Selected.Contains(o.Id))) { Selected.Clear(); Selected.Add(o.Id); ActiveId = o.Id; SelectionChanged(); }
    }
    Im.Spacing(); Ui.TextDisabled("Coming next: object rotation / bobbing clips and auto rig.");
  }

  public void ImportYcdDialog() {
    using var d = new OpenFileDialog { Filter = "GTA clip dictionary (*.ycd)|*.ycd", Title = "Import a GTA animation (.ycd)" };
    // Keys are released whether or not the user confirmed the dialog.
    bool ok = ShowFileDialog(d) == DialogResult.OK; Input.ReleaseAllKeys();
    if (ok) ImportYcd(d.FileName);
  }

  /// <summary>Read a .ycd and put its clips on the scene objects they name (prop_x_skate -> prop_x_skate_uv0),
  /// at the animation start. Returns how many clips were applied.</summary>
  public int ImportYcd(string path) {
    // On a read failure ycdClips keeps its previous value, and nothing is recorded for undo.
    try { ycdClips = YcdIO.Read(File.ReadAllBytes(path), Path.GetFileName(path)); }
    catch (Exception e) { SetStatus($"Could not read {Path.GetFileName(path)}: {e.Message}"); return 0; }
    // The window and timeline open before any matching, so clips that land on no object are still
    // listed.
    ycdFile = Path.GetFileName(path); TimelineOpen = true; ycdWindow = true;
    // A single undo entry covers every clip applied below.
    Undo.Record("Import .ycd", Scene, false);
    int applied = 0;
    // UV clips go to the object their "<model>_uv<n>" name matches: exact name first, then the export's hash rule.
    foreach (var c in ycdClips.Where(c => c.IsUv)) {
      // First object in scene order wins, and several clips may land on the same object.
      var o = Scene.Objects.FirstOrDefault(o => o.Id >= 0 && o.Mesh != null && MatchesUvClip(o, c));
      if (o != null) { AnimGta.ApplyClip(Anim, o, c, Anim.Start, 30f); applied++; }
    }
    // Transform clips: a lone clip goes on the selected object; otherwise each goes to the object its name starts with.
    var xfClips = ycdClips.Where(c => !c.IsUv).ToList();
    // With exactly one transform clip and a current object with Id 0 or more, the clip ignores
    // names. Otherwise the first object whose model name prefixes the clip name takes it, for
    // example prop_x_skate for a clip named prop_x_skate_spin.
    if (xfClips.Count == 1 && Current is { Id: >= 0 } cur) { AnimGta.ApplyClip(Anim, cur, xfClips[0], Anim.Start, 30f); applied++; }
    else foreach (var c in xfClips) {
      var o = Scene.Objects.FirstOrDefault(o => o.Id >= 0 && c.Name.StartsWith(AnimGta.ModelName(o), StringComparison.OrdinalIgnoreCase));
      if (o != null) { AnimGta.ApplyClip(Anim, o, c, Anim.Start, 30f); applied++; }
    }
    // NaN never equals a frame number, so the next comparison with the shown frame fails.
    animShownFrame = float.NaN;
    Dirty = true;
    // Any track on a nonzero bone marks the clip as skeletal; this only affects the status text.
    int rigClips = ycdClips.Count(c => c.Tracks.Any(t => t.Bone != 0));
    SetStatus($"{ycdFile}: {ycdClips.Count} clip(s), {applied} put on objects"
      + (rigClips > 0 ? $", {rigClips} with a skeleton (ped / rig)" : "") + ". The list shows them all.");
    return applied;
  }

  bool MatchesUvClip(SceneObject o, YcdClip c) {
    string model = AnimGta.ModelName(o).ToLowerInvariant();
    // For model prop_x_skate this accepts prop_x_skate_uv0, prop_x_skate_uv1 and so on, in any
    // case.
    if (c.Name.StartsWith(model + "_uv", StringComparison.OrdinalIgnoreCase)) return true;
    // Unnamed clip: try the export's material-by-material hash rule.
    int n = Math.Max(1, UsedMaterials(o).Count);
    for (int i = 0; i < n; i++) if (AnimXml.ClipHash(model, i) == c.Hash) return true;
    return false;
  }

  /// <summary>List what we read out of the last .ycd, and put any one of them on the selected object.</summary>
  void DrawYcdWindow() {
    if (!ycdWindow || ycdClips == null) return;
    Im.SetNextWindowSize(new XY(460, 320), ImGuiCond.FirstUseEver);
    Im.SetNextWindowPos(new XY(gpu.Width / 2f - 230, gpu.Height / 2f - 200), ImGuiCond.FirstUseEver);
    // The "###ycdwin" id keeps one window while the title changes with the file; End is still
    // called when Begin returns false.
    if (!Im.Begin("Animations in " + ycdFile + "###ycdwin", ref ycdWindow, ImGuiWindowFlags.NoSavedSettings)) { Im.End(); return; }
    Ui.TextDisabled(Current != null ? "Selected: " + Current.Name : "Select an object to put a clip on it.");
    Im.Separator();
    for (int i = 0; i < ycdClips.Count; i++) {
      var c = ycdClips[i];
      // Each row pushes its index so the identical "Put on selected" buttons get distinct ids.
      Im.PushID(i);
      Im.TextUnformatted(AnimGta.Describe(c));
      // The two cursor terms cancel, so the button starts 110 px before the right edge of the free
      // space.
      Im.SameLine(Im.GetContentRegionAvail().X - 110 + Im.GetCursorPosX() - Im.GetCursorPosX());
      bool can = Current != null && Current.Id >= 0;
      if (!can) Im.BeginDisabled();
      if (Im.SmallButton("Put on selected")) {
        Undo.Record("Apply clip", Scene, false);
        // Unlike import, this starts at the timeline's current frame; the status line reports the
        // returned key count.
        int n = AnimGta.ApplyClip(Anim, Current, c, (int)CurrentFrame, 30f);
        animShownFrame = float.NaN; Dirty = true;
        SetStatus($"{c.Name} on {Current.Name}: {n} keys from frame {CurrentFrame}");
      }
      if (!can) Im.EndDisabled();
      Im.PopID();
    }
    Im.End();
  }

  /// <summary>Save the keyed animations of the selection (or of the whole scene) as a clip dictionary.</summary>
  public void ExportYcdDialog() {
    // If any selected id has a track, only those ids are exported; otherwise null asks for every
    // keyed object. Selecting two objects with one keyed exports just that one.
    var ids = Selected.Any(id => Anim.Track(id, false) != null) ? Selected.Where(id => Anim.Track(id, false) != null) : null;
    var all = AnimGta.ToClips(Scene, ids);
    // Checked before the save dialog opens, so an empty export never asks for a path.
    if (all.Count == 0) { SetStatus("Nothing animated to export: key an object (I) or its UVs first."); return; }
    string def = (Scene.Gta?.ResourceName ?? "scene") + "_anims.ycd";
    using var d = new SaveFileDialog { Filter = "GTA clip dictionary (*.ycd)|*.ycd", Title = "Export the animation (.ycd)", FileName = def };
    bool ok = ShowFileDialog(d) == DialogResult.OK; Input.ReleaseAllKeys();
    if (ok) ExportYcd(d.FileName, all);
  }

  /// <summary>Save the clips (by default every keyed animation) as a clip dictionary for the game to play.</summary>
  public bool ExportYcd(string path, List<YcdClip> clips = null) {
    // A null list means every keyed animation in the scene.
    clips ??= AnimGta.ToClips(Scene, null);
    try {
      File.WriteAllBytes(path, YcdIO.Write(clips));
      // Only the first four clip names are shown, and the fps comes from Anim.Fps rather than the
      // 30 used on import.
      SetStatus($"{Path.GetFileName(path)}: {clips.Count} clip(s) at {Anim.Fps:0} fps"
        + $" ({string.Join(", ", clips.Select(c => c.Name).Take(4))})");
      return true;
    } catch (Exception e) { SetStatus("Export failed: " + e.Message); return false; }
  }
  #endregion

  /// <summary>
  /// The info file handed to Api.Start, in the app's data folder.
  /// </summary>
  public static string ApiInfoFile => Path.Combine(AppSettings.DataDir, "api.json");

  /// <summary>Queue camera shots; PumpShotQueue moves the camera to each one and hands its path on.</summary>
  public void QueueShots(IEnumerable<(Vector3 target, float dist, float yaw, float pitch, string path)> shots) {
    // Only enqueues; the camera does not move until PumpShotQueue runs.
    foreach (var s in shots) shotQueue.Enqueue(s);
  }
  public int ShotsLeft => shotQueue.Count + (shotWait > 0 ? 1 : 0);

  /// <summary>Step the queued shots along. Each one waits 3 frames after the camera moves, then is taken.</summary>
  void PumpShotQueue() {
    // Stalls while a path is still waiting in apiShotPath, so shots are handed on one at a time.
    if (apiShotPath != null || shotQueue.Count == 0) return;
    if (shotWait == 0) {
      var s = shotQueue.Peek();
      var cam = Viewports[ActiveViewport].Camera;
      cam.Target = s.target; cam.Distance = s.dist; cam.Yaw = s.yaw; cam.Pitch = s.pitch;
      // Call 1 moves the camera and sets 3; calls 2 and 3 count down to 1; call 4 reaches 0 and
      // dequeues. The shot stays in the queue while it waits.
      shotWait = 3;
    } else if (--shotWait == 0) apiShotPath = shotQueue.Dequeue().path;
  }

  void StartApi() {
    // Handlers are registered even when the API is disabled in settings.
    RegisterApi();
    if (!Settings.ApiEnabled) return;
    // Tries the configured port first, then port 0; the status line is set only if both attempts
    // fail.
    if (!Api.Start(Settings.ApiPort, ApiInfoFile) && !Api.Start(0, ApiInfoFile))
      SetStatus("Scripting API could not start: " + Api.Error);
  }

  #region API helpers

  static JsonNode Arg(JsonObject p, string k) => p.TryGetPropertyValue(k, out var v) ? v : null;
  /// <summary>
  /// A value that is present but not a string, such as a number, also yields def.
  /// </summary>
  static string Str(JsonObject p, string k, string def = null) => Arg(p, k) is JsonValue v && v.TryGetValue<string>(out var s) ? s : def;
  static float Num(JsonObject p, string k, float def = 0f) {
    if (!(Arg(p, k) is JsonValue v)) return def;
    // A JSON number or a numeric string is accepted; strings parse with the invariant culture, so
    // "1.5" gives 1.5 and "1,5" gives def.
    if (v.TryGetValue<double>(out var d)) return (float)d;
    return v.TryGetValue<string>(out var s) && float.TryParse(s, System.Globalization.NumberStyles.Float,
      System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : def;
  }
  /// <summary>
  /// Fractions are cut toward zero, so 2.9 gives 2; numeric strings give def.
  /// </summary>
  static int Int(JsonObject p, string k, int def = 0) => Arg(p, k) is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d : def;
  static bool Bool(JsonObject p, string k, bool def = false) => Arg(p, k) is JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
  /// <summary>
  /// Needs at least three elements and ignores the rest; GetValue&lt;double&gt; throws on an
  /// element that is not a number.
  /// </summary>
  static Vector3? Vec(JsonObject p, string k) => Arg(p, k) is JsonArray a && a.Count >= 3
    ? new Vector3((float)a[0].GetValue<double>(), (float)a[1].GetValue<double>(), (float)a[2].GetValue<double>()) : null;
  /// <summary>
  /// Rounded to 5 decimals for JSON output.
  /// </summary>
  static float[] V3(Vector3 v) => [MathF.Round(v.X, 5), MathF.Round(v.Y, 5), MathF.Round(v.Z, 5)];

  /// <summary>Resolve {id|name} to an object; with neither, fall back to the selection (required) or null (not required).</summary>
  SceneObject Obj(JsonObject p, bool required = true) {
    SceneObject o = null;
    // id takes precedence over name, and an id that matches nothing throws when required. A name
    // is tried exactly first, then ignoring case.
    if (Arg(p, "id") is JsonValue v && v.TryGetValue<double>(out var d)) o = Scene.Find((int)d);
    else if (Str(p, "name") is { } name) o = Scene.Objects.FirstOrDefault(x => x.Name == name)
      ?? Scene.Objects.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    else if (!required) return null;
    else o = Current;
    if (o == null && required) throw new InvalidOperationException("Object not found (give 'id' or 'name').");
    return o;
  }

  /// <summary>Euler degrees (X pitch, Y yaw, Z roll - the order Apply uses) out of a rotation quaternion.</summary>
  static Vector3 EulerDeg(Quaternion q) {
    var m = Matrix4x4.CreateFromQuaternion(q);
    // The asin argument is clamped against float error. Past 0.9999 (yaw near plus or minus 90
    // degrees) the else branch sets roll to 0 and gives pitch the whole remaining rotation.
    float yaw = MathF.Asin(float.Clamp(-m.M13, -1f, 1f));
    float pitch, roll;
    if (MathF.Abs(m.M13) < .9999f) { pitch = MathF.Atan2(m.M23, m.M33); roll = MathF.Atan2(m.M12, m.M11); }
    else { pitch = MathF.Atan2(-m.M32, m.M22); roll = 0; }
    return new Vector3(pitch, yaw, roll) * (180f / MathF.PI);
  }
  static Quaternion FromEulerDeg(Vector3 d) {
    var r = d * (MathF.PI / 180f);
    // Multiplies X, then Y, then Z, the order EulerDeg takes apart.
    return Quaternion.CreateFromAxisAngle(Vector3.UnitX, r.X) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, r.Y) * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, r.Z);
  }

  /// <summary>Read-only snapshot of an object: transform, topology, modifiers and, with detail, bounds, exporter settings and materials.</summary>
  object ObjInfo(SceneObject o, bool detail = false) {
    // parent becomes null when ParentId is below 0.
    var d = new Dictionary<string, object> {
      ["id"] = o.Id, ["name"] = o.Name, ["type"] = o.GtaType.ToString(),
      ["parent"] = o.ParentId >= 0 ? o.ParentId : null, ["folder"] = o.Folder,
      ["position"] = V3(o.Position), ["rotation"] = V3(EulerDeg(o.Rotation)), ["scale"] = V3(o.Scale),
      ["verts"] = o.Mesh.Verts.Count, ["faces"] = o.Mesh.Faces.Count, ["hidden"] = o.Hidden,
      ["instances"] = Scene.InstanceCount(o),
      ["modifiers"] = o.FullStack.Select(m => m.TypeName).ToArray(),
    };
    if (detail) {
      var (lo, hi) = o.WorldBounds();
      d["bounds"] = new[] { V3(lo), V3(hi) };
      // IncludeFields makes public fields of the exporter settings serialize along with
      // properties.
      d["gta"] = JsonSerializer.SerializeToNode(o.Gta, new JsonSerializerOptions { IncludeFields = true });
      // Names of the distinct material ids in the order faces first use them.
      d["materials"] = o.Mesh.Faces.Select(f => f.MatId).Distinct().Select(id => Scene.Material(id).Name).ToArray();
    }
    return d;
  }
  #endregion
}
