/*
 * Draws the editor hub's home page and its export page with ImGui on each frame, and runs the
 * resource export as a background task. The home page keeps a cached list of checker issues and
 * refreshes it when the scene version changes or when it gets stale. It then shows a status card,
 * three action buttons, up to four suggestions and a filterable grid of task tiles. The export
 * page edits the scene's GTA project settings and starts the export. On a later frame it collects
 * the finished task into lastReport. The fields exportTask, exportProgress, hubIssues and hubPage
 * are shared by both pages and by StartExport.
 */
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SharpDX.Direct3D11;

namespace WelreTo.Editor;

/// <summary>Landenor (package WelreTo): the editor for GTA V and FiveM maps.</summary>
public sealed partial class EditorApp : IDisposable, Core.Addons.IAddonHost
{
 /// <summary>
 /// Builds the home page from the cached checker issues and from per-type object counts. Here
 /// "empty" means there are no meshes with faces and no drawables, which disables export and
 /// switches the card and suggestions to a starter set.
 /// </summary>
 private void HubHome()
 {
  int version = SceneVersionSum();
  // && binds tighter than ||, so the checker re-runs when the version changed and at least 0.5 s
  // passed since the last run, or unconditionally after 10 s. For example, with hubIssuesTime at
  // 3.0 an edit at 3.2 waits until the frame after 3.5.
  if (version != hubIssuesVersion && ImGui.GetTime() - hubIssuesTime > 0.5 || ImGui.GetTime() - hubIssuesTime > 10.0)
  {
   // A throwing checker leaves an empty issue list, so the card reads as ready rather than the
   // page failing.
   try { hubIssues = GtaChecker.Run(Scene); }
   catch { hubIssues = new List<CheckIssue>(); }
   hubIssuesTime = ImGui.GetTime();
   hubIssuesVersion = version;
  }
  int errors = hubIssues.Count(i => i.Level == CheckLevel.Error);
  int warnings = hubIssues.Count(i => i.Level == CheckLevel.Warning);
  var objects = Scene.Objects;
  int meshes = objects.Count(o => o.GtaType == GtaObjectType.Mesh && o.Mesh.Faces.Count > 0);
  int rooms = objects.Count(o => o.GtaType == GtaObjectType.Room);
  int portals = objects.Count(o => o.GtaType == GtaObjectType.Portal);
  int collisions = objects.Count(o => o.GtaType == GtaObjectType.Collision);
  int lights = objects.Count(o => o.GtaType == GtaObjectType.Light);
  int drawables = objects.Count(o => o.GtaType == GtaObjectType.Drawable);
  bool empty = meshes + drawables == 0;

  var dl = ImGui.GetWindowDrawList();
  float width = ImGui.GetContentRegionAvail().X;
  Vector2 cardPos = ImGui.GetCursorScreenPos();
  float cardH = 70f;
  dl.AddRectFilled(cardPos, cardPos + new Vector2(width, cardH), ImGui.ColorConvertFloat4ToU32(Theme.Rollout), 6f);
  // The accent stripe and status line share this colour: red when there are errors, the hub accent
  // when there are only warnings, teal otherwise.
  Vector4 stateCol = errors > 0 ? new Vector4(1f, 0.38f, 0.32f, 1f) : warnings > 0 ? HubAccent : new Vector4(0.12f, 0.71f, 0.64f, 1f);
  dl.AddRectFilled(cardPos, cardPos + new Vector2(5f, cardH), ImGui.ColorConvertFloat4ToU32(stateCol), 6f);
  ImGui.SetCursorScreenPos(cardPos + new Vector2(14f, 8f));
  Ui.Label(Scene.Gta.ResourceName, Theme.Text);
  ImGui.SetCursorScreenPos(cardPos + new Vector2(14f, 28f));
  Ui.TextDisabled(empty ? "Empty scene" : $"{meshes} mesh(es) · {drawables} drawable(s) · {rooms} room(s) · {portals} portal(s) · {collisions} collision(s) · {lights} light(s)");
  ImGui.SetCursorScreenPos(cardPos + new Vector2(14f, 46f));
  Ui.TextColored(stateCol, empty ? "Nothing to export yet" : errors > 0 ? $"{errors} error(s) to fix before FiveM" : warnings > 0 ? $"Exportable · {warnings} warning(s)" : "Ready for FiveM");
  ImGui.SetCursorScreenPos(cardPos + new Vector2(0f, cardH + 6f));

  // Three buttons share the row with two 4 px gaps, so a width of 308 gives buttons 100 px wide.
  float buttonW = (width - 8f) / 3f;
  ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.95f, 0.42f, 0.11f, 1f));
  ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(1f, 0.52f, 0.2f, 1f));
  ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 1f, 1f, 1f));
  // A task that exists but has not completed means an export is running. The button is disabled
  // and relabelled until HubExport collects the result.
  bool exporting = exportTask != null && !exportTask.IsCompleted;
  ImGui.BeginDisabled(empty || exporting);
  if (ImGui.Button(exporting ? "Exporting..." : "Export now", new Vector2(buttonW, 30f)))
  {
   hubPage = HubPage.Export;
   StartExport();
  }
  TutRect("g:exportnow");
  ImGui.EndDisabled();
  // Pops the three colours pushed above, before the other two buttons, so only Export now is
  // orange.
  ImGui.PopStyleColor(3);
  Theme.Tip("Writes the FiveM resource to " + Path.Combine(Scene.Gta.OutputFolder ?? "", Scene.Gta.ResourceName));
  ImGui.SameLine(0f, 4f);
  ImGui.BeginDisabled(hubIssues.Count == 0);
  if (ImGui.Button($"Fix all ({hubIssues.Count})", new Vector2(buttonW, 30f)))
  {
   Do("Fix all", () => GtaChecker.FixAll(Scene));
   // ImGui time is never negative, so a time of -10 makes the elapsed-time test exceed 10 s on the
   // next frame and re-runs the checker after the fixes.
   hubIssuesTime = -10.0;
  }
  TutRect("g:fixall");
  ImGui.EndDisabled();
  Theme.Tip("Vertex colours, names, normals: what the checker can fix by itself.");
  ImGui.SameLine(0f, 4f);
  if (ImGui.Button("Send to server", new Vector2(buttonW, 30f))) SendToServer();
  Theme.Tip("Copies the resource into your FiveM server and restarts it.");

  var suggestions = new List<(string Text, Action Go)>();
  var cur = Current;
  if (empty)
  {
   suggestions.Add(("Bring a GTA model in (with its textures): Game Files", OpenGameBrowser));
   suggestions.Add(("Start an MLO: add rooms in the MLO builder", () => hubPage = HubPage.Mlo));
   suggestions.Add(("Generate a prop from text or a picture: Tripo", () => hubPage = HubPage.Tripo));
  }
  if (cur is not null)
  {
   if (cur.GtaType == GtaObjectType.Collision || cur.GtaType == GtaObjectType.CollisionGroup)
    suggestions.Add(("'" + cur.Name + "' is a collision: material, RoomID, flags", () => hubPage = HubPage.Collision));
   else if (cur.GtaType == GtaObjectType.Light)
    suggestions.Add(("'" + cur.Name + "' is a light: colour, power, cone, GTA flags", () => { propTab = PropTab.Gta; ShowPanel = true; }));
   else if (cur.GtaType == GtaObjectType.Mesh || cur.GtaType == GtaObjectType.Drawable)
    suggestions.Add(("'" + cur.Name + "': role (shell / prop / door), model name, LOD", () => hubPage = HubPage.Object));
   // A drawable whose descendants contain no Collision object gets an extra prompt. This is in
   // addition to the role suggestion added just above.
   if (cur.GtaType == GtaObjectType.Drawable && !Scene.Descendants(cur).Any(d => d.GtaType == GtaObjectType.Collision))
    suggestions.Add(("'" + cur.Name + "' has no collision of its own: make one", () => hubPage = HubPage.Collision));
  }
  if (errors > 0)
   suggestions.Insert(0, ($"{errors} error(s): see the checks", () => { hubPage = HubPage.Checks; RunGtaChecks(); }));
  if (rooms > 0 && portals == 0)
   suggestions.Add(("Rooms but no portal yet: cut doorways, the MLO builder finds the portals", () => hubPage = HubPage.Mlo));
  if (rooms > 0 && collisions == 0 && !Scene.Gta.AutoCollision)
   suggestions.Add(("No collision in the MLO and auto collision is off", () => hubPage = HubPage.Collision));
  if (meshes > 0 && string.IsNullOrWhiteSpace(Scene.Gta.OutputFolder))
   suggestions.Add(("Choose where the resource goes (output folder)", () => hubPage = HubPage.Export));
  if (suggestions.Count > 0)
  {
   ImGui.Spacing();
   Ui.Label("SUGGESTED", Theme.TextDim);
   foreach (var (text, go) in suggestions.Take(4))
   {
    // The suggestion text is pushed as the ID scope, so two entries with the same label would
    // share an ID.
    ImGui.PushID(text);
    if (ImGui.Selectable("›  " + text, false)) go();
    ImGui.PopID();
   }
  }

  ImGui.Spacing();
  ImGui.SetNextItemWidth(-1f);
  ImGui.InputTextWithHint("##hubfilter", "Find a task...", ref hubFilter, 40u);
  // Two tiles per row with a 6 px gap between them.
  float tileW = (width - 6f) / 2f;
  var tiles = new (string Title, string Info, string Group, Action Go)[]
  {
   ("Export resource", "ydr, ybn, ytyp, ymap and fxmanifest, ready for FiveM.", "GTA V / FIVEM", () => hubPage = HubPage.Export),
   ("MLO builder", "Rooms, automatic portals, limbo, timecycles.", "GTA V / FIVEM", () => hubPage = HubPage.Mlo),
   ("Object properties", "Shell, prop, door or exterior; model name, LOD, flags.", "GTA V / FIVEM", () => hubPage = HubPage.Object),
   ("Collision", "Col groups, materials, RoomID, flags (stairs, water...).", "GTA V / FIVEM", () => hubPage = HubPage.Collision),
   ("Checks", "Vertex colours, normals, names, rooms.", "GTA V / FIVEM", () => { hubPage = HubPage.Checks; RunGtaChecks(); }),
   ("Game Files", "Search every GTA model by family, preview it, import it with its textures.", "GTA V / FIVEM", OpenGameBrowser),
   ("Tripo", "Text or image to 3D model, P2, Smart UV, texture.", "CREATE", () => hubPage = HubPage.Tripo),
   ("Solrotix Tools", "Doors, DDS, gradient, sign glow, AO, edge dirt, wear.", "CREATE", () => hubPage = HubPage.Tools),
   ("Solrotix Paint", "Paint textures on the model, layers and smart materials.", "CREATE", () => { propTab = PropTab.Paint; ShowPanel = true; }),
   ("UV", "Unwrap UVW modifier: seams, peel, relax, stitch, pack, density.", "CREATE", OpenUnwrapModifier),
   ("Sculpt", "Smooth, relax, flatten... to clean generated meshes.", "CREATE", ToggleSculptMode),
   ("Animation", "UV and object animations to YCD (30 fps).", "CREATE", () => hubPage = HubPage.Anim),
   ("Python & MCP", "Scripts and Claude driving Landenor.", "CREATE", () => { prefsOpen = true; prefsSection = 8; }),
  };
  string? group = null;
  int column = 0;
  foreach (var tile in tiles)
  {
   // The filter matches title plus info, ignoring case. Filtered tiles are skipped before the
   // grouping logic, so a group heading appears only when at least one of its tiles survives.
   if (hubFilter.Length > 0 && !(tile.Title + " " + tile.Info).Contains(hubFilter, StringComparison.OrdinalIgnoreCase)) continue;
   if (tile.Group != group)
   {
    // column == 1 means the previous group ended with a lone left-column tile, so the row is
    // closed before the next heading is drawn.
    if (column == 1) ImGui.NewLine();
    group = tile.Group;
    column = 0;
    ImGui.Spacing();
    Ui.Label(group, Theme.TextDim);
   }
   if (column == 1) ImGui.SameLine(0f, 6f);
   if (Tile(tile.Title, tile.Info, tileW, true)) tile.Go();
   // Alternates 0 and 1, so every second tile is drawn on the same line as the one before it.
   column = 1 - column;
  }
 }

 /// <summary>
 /// Shown for pages that are not yet available; hubComing holds the feature name.
 /// </summary>
 private void HubComing()
 {
  Ui.TextWrapped(hubComing + " is being built and arrives in a next Landenor update.");
 }

 /// <summary>
 /// Either delegates to HubExportSelected or edits Scene.Gta directly through ref bindings. It also
 /// polls exportTask every frame to turn a finished export into lastReport.
 /// </summary>
 private void HubExport()
 {
  float half = (ImGui.GetContentRegionAvail().X - 4f) / 2f;
  if (Theme.Toggle("Selected models", exportSelectedOnly, new Vector2(half, 26f))) exportSelectedOnly = true;
  ImGui.SameLine(0f, 4f);
  if (Theme.Toggle("Whole resource", !exportSelectedOnly, new Vector2(half, 26f))) exportSelectedOnly = false;
  ImGui.Spacing();
  if (exportSelectedOnly)
  {
   HubExportSelected();
   return;
  }

  GtaProjectSettings gta = Scene.Gta;
  float labelW = 120f;
  // Draws a label aligned with the widget frames and moves the cursor to a fixed 120 px column.
  // The next widget is then stretched to fill the rest of the row.
  void Label(string text)
  {
   ImGui.AlignTextToFramePadding();
   Ui.Text(text);
   ImGui.SameLine(labelW);
   ImGui.SetNextItemWidth(-1f);
  }

  // Every settings section is disabled while an export runs, so the settings cannot change during
  // the export.
  ImGui.BeginDisabled(exportTask != null && !exportTask.IsCompleted);
  if (Ui.Header("Resource", ImGuiTreeNodeFlags.DefaultOpen))
  {
   Label("Name");
   string name = gta.ResourceName;
   if (ImGui.InputText("##resname", ref name, 64u)) gta.ResourceName = name;
   // The raw text is stored while typing and passed through TextureBank.SafeName only once editing
   // ends, so the cursor is not disturbed mid-edit.
   if (ImGui.IsItemDeactivatedAfterEdit()) gta.ResourceName = TextureBank.SafeName(gta.ResourceName);
   Label("Output folder");
   // An empty output folder is replaced by the default the first time this section is drawn.
   if (string.IsNullOrEmpty(gta.OutputFolder)) gta.OutputFolder = DefaultExportFolder();
   string outDir = gta.OutputFolder;
   // Leaves 70 px on the right for the Browse button on the same line.
   ImGui.SetNextItemWidth(-70f);
   if (ImGui.InputText("##outdir", ref outDir, 260u)) gta.OutputFolder = outDir;
   ImGui.SameLine();
   if (ImGui.Button("Browse", new Vector2(-1f, 0f)))
   {
    using var dlg = new System.Windows.Forms.FolderBrowserDialog
    {
     SelectedPath = gta.OutputFolder,
     Description = "Folder that will receive the resource folder"
    };
    if (dlg.ShowDialog(form) == System.Windows.Forms.DialogResult.OK) gta.OutputFolder = dlg.SelectedPath;
   }
   Ui.TextDisabled("Writes " + Path.Combine(gta.OutputFolder ?? "", gta.ResourceName) + "\\  (stream\\mlo, stream\\exterior)");
  }
  if (Ui.Header("Placement on the map", ImGuiTreeNodeFlags.DefaultOpen))
  {
   Label("Position");
   Vector3 origin = Scene.GtaOrigin;
   // GtaOrigin is copied into a local because DragFloat3 needs a ref, and it is written back only
   // when the value changed.
   if (ImGui.DragFloat3("##gtaorigin", ref origin, 0.05f, 0f, 0f, "%.3f")) Scene.GtaOrigin = origin;
   Label("Heading");
   ImGui.DragFloat("##heading", ref gta.Heading, 0.5f, -360f, 360f, "%.1f°");
   if (ImGui.Button("Paste coords (vector3 / x, y, z)", new Vector2(-1f, 0f)))
   {
    string clip = System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "";
    // If the clipboard contains parentheses, only the text inside the first pair is searched. For
    // example, "vector4(10.0, 20.5, 30.0, 90.0)" yields "10.0, 20.5, 30.0, 90.0".
    Match inner = Regex.Match(clip, @"\(([^)]*)\)");
    // The lookbehind rejects digits glued to letters, underscores, digits or dots, so the 3 in
    // "vector3" is not read as a number. Parsing uses the invariant culture, so "." is always the
    // decimal separator.
    List<float> nums = Regex.Matches(inner.Success ? inner.Groups[1].Value : clip, @"(?<![A-Za-z_\d.])-?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?")
     .Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
    if (nums.Count >= 3)
    {
     Scene.GtaOrigin = new Vector3(nums[0], nums[1], nums[2]);
     // A fourth number is taken as the heading, so the example above gives origin (10, 20.5, 30)
     // and heading 90.
     if (nums.Count >= 4) gta.Heading = nums[3];
     SetStatus("Map position pasted.");
    }
    else SetStatus("The clipboard has no x, y, z coordinates.");
   }
   Theme.Tip("Copy a position from FiveM (vector3 or vector4 with heading), CodeWalker or a script.");
   Ui.TextDisabled("The scene origin (0,0,0) lands on this point. The MLO is placed here.");
  }
  if (Ui.Header("Options", ImGuiTreeNodeFlags.None))
  {
   ImGui.Checkbox("Automatic collision when there is none", ref gta.AutoCollision);
   ImGui.Checkbox("Shell in the limbo room (avoids the crash)", ref gta.ShellInLimbo);
   ImGui.Checkbox("One shared pivot for every model (they import aligned)", ref gta.SharedPivot);
   Theme.Tip("Every .ydr keeps the scene origin as pivot, so all your files import lined up. Doors, fragments and models placed several times keep their own pivot.");
   ImGui.Checkbox("LODs on the joined exterior too", ref gta.ExteriorLods);
   ImGui.SetNextItemWidth(-1f);
   ImGui.InputTextWithHint("##defsets", "entity sets on by default (comma separated)", ref gta.DefaultEntitySets, 200u);
   ImGui.Checkbox("Separate .ytd per model (linked in the ytyp)", ref gta.SeparateYtd);
   Theme.Tip("Off: textures embedded in the .ydr (easier while developing).");
   ImGui.Checkbox("Also write CodeWalker XML (for Sollumz / CodeWalker)", ref gta.WriteXml);
   ImGui.SetNextItemWidth(120f);
   int[] sizes = { 256, 512, 1024, 2048 };
   int sizeIdx = Array.IndexOf(sizes, gta.MaxTextureSize);
   // A MaxTextureSize outside the list displays as 1024. The setting itself is written only when
   // the user picks an entry.
   if (sizeIdx < 0) sizeIdx = 2;
   if (ImGui.Combo("Max texture size", ref sizeIdx, new[] { "256", "512", "1024", "2048" }, 4)) gta.MaxTextureSize = sizes[sizeIdx];
   ImGui.SetNextItemWidth(120f);
   // The value drags by 500 per pixel and is clamped between 1,000 and 2,000,000 vertices.
   ImGui.DragInt("Join models up to (vertices)", ref gta.MaxVertsPerModel, 500f, 1000, 2000000);
   Theme.Tip("Small pieces are joined into models up to this size. There is no hard limit: every model is cut into 65k-vertex pieces at export.");
   ImGui.SetNextItemWidth(120f);
   ImGui.DragFloat("Portal max gap (m)", ref gta.PortalMaxGap, 0.01f, 0.05f, 3f, "%.2f");
  }
  ImGui.EndDisabled();
  ImGui.Spacing();

  if (exportTask != null && !exportTask.IsCompleted)
  {
   // While running, a toggle drawn in its on state shows the latest progress text, which is set by
   // the export's callback.
   Theme.Toggle("Exporting... " + exportProgress, true, new Vector2(-1f, 38f));
  }
  else
  {
   ImGui.PushStyleColor(ImGuiCol.Button, HubAccent * new Vector4(0.8f, 0.8f, 0.8f, 1f));
   ImGui.PushStyleColor(ImGuiCol.ButtonHovered, HubAccent);
   ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(0.08f, 0.07f, 0.05f, 1f));
   if (ImGui.Button("EXPORT", new Vector2(-1f, 38f))) StartExport();
   TutRect("g:EXPORT");
   ImGui.PopStyleColor(3);
   bool sending = sendTask != null && !sendTask.IsCompleted;
   if (sending) ImGui.BeginDisabled();
   if (ImGui.Button(sending ? "Sending..." : "SEND TO MY FIVEM SERVER", new Vector2(-1f, 28f))) SendToServer();
   if (sending) ImGui.EndDisabled();
   Theme.Tip("Exports into your local server's resources folder and restarts the resource (bridge needed for the restart, see Preferences > GTA & FiveM).");
  }

  if (exportTask != null && exportTask.IsCompleted)
  {
   // Result rethrows a failure of the task wrapped in an exception, so the inner message is
   // preferred for the report.
   try { lastReport = exportTask.Result; }
   catch (Exception ex)
   {
    lastReport = new ExportReport();
    lastReport.Errors.Add(ex.InnerException?.Message ?? ex.Message);
   }
   // Clearing the task means the result is collected once. lastReport keeps the report visible on
   // later frames.
   exportTask = null;
   SetStatus(lastReport.Ok ? $"Exported {lastReport.Files.Count} files to {lastReport.ResourceFolder}" : "Export failed, see the GTA panel.");
  }
  if (lastReport is not null) ReportView(lastReport);
 }

 /// <summary>
 /// Prefers a resources\[map] folder inside a fixed server folder on the desktop when it exists,
 /// and falls back to the desktop itself.
 /// </summary>
 private string DefaultExportFolder()
 {
  string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
  string server = Path.Combine(desktop, "base_para_testes", "resources", "[map]");
  return Directory.Exists(server) ? server : desktop;
 }

 /// <summary>
 /// Paint is baked first so the exporter sees the painted textures. A checker error only opens the
 /// checks here; it does not stop the export from starting.
 /// </summary>
 private void StartExport()
 {
  BakeAllPaint();
  if (GtaChecker.Run(Scene).Any(i => i.Level == CheckLevel.Error)) RunGtaChecks();
  // The background task is given this snapshot and copies of the search folders and output path,
  // not the live Scene or settings that the UI keeps editing.
  Scene snapshot = Undo.SnapshotForSave(Scene);
  List<string> folders = renderer.Textures.SearchFolders.ToList();
  string outDir = Scene.Gta.OutputFolder;
  exportProgress = "";
  // The progress callback runs on the worker and only assigns a string, which the UI thread reads
  // on each frame.
  exportTask = Task.Run(() => GtaExporter.Export(snapshot, outDir, LoadImageRgba, folders, s => exportProgress = s));
 }

 /// <summary>
 /// Returns a tightly packed RGBA byte image, 4 bytes per pixel in row order, for the exporter to
 /// use.
 /// </summary>
 private static RgbaImage LoadImageRgba(string path)
 {
  using var bmp = new Bitmap(path);
  var img = new RgbaImage(bmp.Width, bmp.Height);
  // Format32bppArgb is stored in memory as B, G, R, A bytes per pixel, whatever the source file's
  // own format.
  var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
  try
  {
   byte[] row = new byte[bmp.Width * 4];
   for (int y = 0; y < bmp.Height; y++)
   {
    // Rows are copied one at a time because Stride can be larger than width × 4. Each row starts
    // at Scan0 + y × Stride.
    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
    for (int x = 0; x < bmp.Width; x++)
    {
     int src = x * 4;
     int dst = (y * bmp.Width + x) * 4;
     // Swaps B and R. Pixel x = 2 reads bytes 8 to 11 (B, G, R, A) and writes R, G, B, A at dst.
     img.Pixels[dst] = row[src + 2];
     img.Pixels[dst + 1] = row[src + 1];
     img.Pixels[dst + 2] = row[src];
     img.Pixels[dst + 3] = row[src + 3];
    }
   }
  }
  finally
  {
   // Unlocking in finally releases the pixel lock even if a copy throws. The bitmap itself is
   // disposed by the using statement.
   bmp.UnlockBits(data);
  }
  return img;
 }
}
