using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    readonly OutlineRenderer outline;
    public SubObject Level = SubObject.Objects;
    GameFiles? game;
    /// <summary>3D cursor position, shared by every 3D view.</summary>
    public Vector3 Cursor3D = Vector3.Zero;
    int planarTo = 0;   // 0 average, 1 min, 2 max
    bool planarLocal = false;
    long faceSelKey;   // last face selection whose material was synced

    /// <summary>Folder new buildings / interiors are saved under, in the project.</summary>
    public const string MapBuildFolder = "Landenor build";

    // Game mode: the index of the open game map.
    MapWorldIndex? world;

    static readonly string[] ShapeRenderNames = { "none", "extrude", "profile", "door frame", "beam", "lathe", "sweep" };
    static readonly string[] ShapeKindNames = { "Line", "Rectangle", "Circle", "Arc" };
    static readonly string[] LineFrameStyles = { "shell (3 sides)", "board (solid)" };

    // The map's object list: fixed row height.
    const float NodeRow = 20f;

    /// <summary>Material the next primitives use (picked from the Map tab).</summary>
    int selectedMaterial = 0;


    static readonly PolyMesh GpuOnlyStub = new();

    SceneObject? PickShape(Viewport vp, Vector2 local)
    {
        // Pick tolerance is 8 screen pixels; only a line whose projected segment comes closer than
        // any earlier candidate replaces the best one.
        SceneObject? best = null; float bestD = 8f;
        foreach (var o in Scene.Objects)
        {
            // Lines that already have faces are left to the face tool, so only bare lines are
            // picked here.
            if (o.Hidden || o.Frozen || o.Shape is null || o.Mesh.Faces.Count > 0) continue;   // faces = the face tool works on it
            var w = ShapeWorldPoints(o);
            // A closed line with more than 2 points gets a wrap-around segment back to its first
            // point: 4 points give 4 segments closed and 3 open.
            int n = w.Count, count = o.Shape.Closed && n > 2 ? n : n - 1;
            var pr = new System.Numerics.Vector2[n]; var ok = new bool[n];
            for (int i = 0; i < n; i++) ok[i] = vp.Camera.Project(w[i], vp.W, vp.H, out pr[i], out _);
            for (int i = 0; i < count; i++)
            {
                // A segment is tested only when both of its ends projected onto the screen.
                int j = (i + 1) % n; if (!ok[i] || !ok[j]) continue;
                var ab = pr[j] - pr[i]; float l2 = ab.LengthSquared();
                // The projection parameter is clamped to 0..1 so the distance is measured to the
                // segment, not the infinite line; a zero-length segment falls back to its start
                // point.
                float t = l2 < 1e-6f ? 0 : System.Math.Clamp(Vector2.Dot(local - pr[i], ab) / l2, 0, 1);
                float d = Vector2.Distance(pr[i] + ab * t, local);
                if (d < bestD) { bestD = d; best = o; }
            }
        }
        return best;
    }

    public SceneObject CreateShapeKind(int kind)
    {
        var sd = new ShapeData { Kind = kind, Render = ShapeRender.None, Facing = Vector3.UnitZ };
        ShapeBuilder.Generate(sd);
        var obj = AddObject(ShapeKindNames[kind], ShapeBuilder.Build(sd), Cursor3D);
        if (obj is not null) { obj.Shape = sd; obj.Touch(); }
        SetStatus($"{ShapeKindNames[kind]} added. Its sizes, render (extrude, lathe, pipe...) and curve are in its panel.");
        return obj!;
    }

    /// <summary>The parametric line's panel: shape, close, smooth, render and its sizes, all undoable, and convert to a Editable Poly when done.</summary>
    void ShapePanel(SceneObject o)
    {
        if (!Ui.Header("Line", ImGuiTreeNodeFlags.DefaultOpen)) return;
        // The panel edits a copy so the live shape stays untouched until the change is committed
        // through the undoable Do below.
        var d = o.Shape!.Copy(); bool ch = false;
        int editIdx = (int)d.Render;
        ImGui.SetNextItemWidth(-1);
        if (ImGui.Combo("##shape_render", ref editIdx, ShapeRenderNames, ShapeRenderNames.Length)) { d.Render = (ShapeRender)editIdx; ch = true; }
        TutRect("shape_render");
        bool closed = d.Closed;
        if (ImGui.Checkbox("Closed##shape_closed", ref closed)) { d.Closed = closed; ch = true; }
        ImGui.SameLine();
        bool flip = d.Flip;
        if (ImGui.Checkbox("Flip side##shape_flip", ref flip)) { d.Flip = flip; ch = true; }
        Theme.Tip("Puts the section on the other side of the line (door frame: inside / outside of the opening; extrude: the other way)");
        if (d.Kind != 0)
        {
            // The clamp keeps the name lookup inside the four kinds even if Kind is out of range.
            Ui.TextDisabled(ShapeKindNames[System.Math.Clamp(d.Kind, 0, 3)]);
            if (d.Kind == 1)
            {
                ch |= bhd("Width##shape_rw", ref d.RectWidth, 0.01f, 0.001f); ch |= bhd("Length##shape_rl", ref d.RectLength, 0.01f, 0.001f);
            }
            else
            {
                ch |= bhd("Radius##shape_rad", ref d.Radius, 0.005f, 0.001f);
                int ns = d.Sides; ImGui.SetNextItemWidth(-1); if (ImGui.SliderInt("##shape_csides", ref ns, 2, 32, "smoothness %d")) { d.Sides = ns; ch = true; }
                if (d.Kind == 3)
                {
                    ImGui.SetNextItemWidth(-1); ch |= ImGui.DragFloat("##shape_af", ref d.ArcFrom, 0.5f, -360f, 360f, "from %.0f°");
                    ImGui.SetNextItemWidth(-1); ch |= ImGui.DragFloat("##shape_at", ref d.ArcTo, 0.5f, -360f, 360f, "to %.0f°");
                }
            }
            if (ImGui.Button("Make it a line (edit its points)##shape_toline", new System.Numerics.Vector2(-1, 0)))
            {
                // Generate runs before Kind is set to 0, so the points of the current rectangle,
                // circle or arc are baked into the line before its sizes stop applying.
                ShapeBuilder.Generate(d); d.Kind = 0; ch = true;
            }
            Theme.Tip("Turns it into a plain line: the sizes go, its points can be moved one by one in vertex mode.");
        }
        bool smooth = d.Smooth;
        if (ImGui.Checkbox("Smooth curve##shape_smooth", ref smooth)) { d.Smooth = smooth; ch = true; }
        Theme.Tip("The line passes through its points as a smooth curve.");
        if (d.Smooth)
        {
            ImGui.SameLine(); int steps = d.Steps; ImGui.SetNextItemWidth(-1);
            if (ImGui.SliderInt("##shape_steps", ref steps, 1, 24, "steps %d")) { d.Steps = steps; ch = true; }
        }
        switch (d.Render)
        {
            case ShapeRender.Rectangular:
                Ui.TextDisabled("Width (in the plane of the line) / depth (out of it)");
                ch |= bhd("##shape_w", ref d.Width, 0.002f, 0.001f); ch |= bhd("##shape_d", ref d.Depth, 0.002f, 0.001f); break;
            case ShapeRender.Round:
                Ui.TextDisabled("Thickness / sides");
                ch |= bhd("##shape_t", ref d.Thickness, 0.002f, 0.001f);
                int sd2 = d.Sides; ImGui.SetNextItemWidth(-1); if (ImGui.SliderInt("##shape_sides", ref sd2, 3, 32)) { d.Sides = sd2; ch = true; }
                break;
            case ShapeRender.DoorFrame:
                int lfs = d.FrameStyle; ImGui.SetNextItemWidth(-1);
                if (ImGui.Combo("##shape_fstyle", ref lfs, LineFrameStyles, LineFrameStyles.Length)) { d.FrameStyle = lfs; ch = true; }
                Ui.TextDisabled("Width (away from the opening) / depth (off the wall)");
                ch |= bhd("##shape_fw", ref d.FrameWidth, 0.002f, 0.001f); ch |= bhd("##shape_fd", ref d.FrameDepth, 0.002f, 0.001f);
                Ui.TextDisabled("Draw the line along the opening: up, across, down (open), snapped on its corners.");
                break;
            case ShapeRender.Extrude:
                Ui.TextDisabled("Amount (along the plane of the line)"); ch |= bhd("##shape_amt", ref d.Amount, 0.005f, 0.001f);
                break;
            case ShapeRender.Lathe:
                Ui.TextDisabled("Axis (through the line's pivot) / segments / degrees");
                float lw = (ImGui.GetContentRegionAvail().X - 4) / 3;
                for (int k = 0; k < 3; k++)
                {
                    if (k > 0) ImGui.SameLine(0, 2);
                    string an = "XYZ"[k] + "##lathe_ax";
                    if (Theme.Toggle(an, d.LatheAxis == k, new System.Numerics.Vector2(lw, 0))) { d.LatheAxis = k; ch = true; }
                }
                int ls = d.LatheSegs; ImGui.SetNextItemWidth(-1); if (ImGui.SliderInt("##lathe_segs", ref ls, 3, 64, "%d segments")) { d.LatheSegs = ls; ch = true; }
                ImGui.SetNextItemWidth(-1); ch |= ImGui.DragFloat("##lathe_deg", ref d.LatheDegrees, 1f, 1f, 360f, "%.0f°");
                Ui.TextDisabled("Draw half the outline of a vase, a column, a lamp: it turns around the axis.");
                break;
            case ShapeRender.Sweep:
                Ui.TextDisabled("Profile: another line, drawn as the section (its first point rides on this line)");
                var profs = Scene.Objects.Where(q => q.Shape is not null && q != o && q.Shape.Points.Count >= 3).ToList();
                ImGui.SetNextItemWidth(-1);
                if (ImGui.BeginCombo("##shape_prof", d.Profile is { Count: >= 3 } ? d.ProfileName ?? "picked" : "none (a 10 cm square)"))
                {
                    if (profs.Count == 0) Ui.TextDisabled("Draw the profile first: another Line, closed or open");
                    foreach (var q in profs)
                        if (ImGui.Selectable(q.Name + "##shape_prof_" + q.Id))
                        {
                            ShapeWorldPoints(q);
                            var w = q.World;
                            d.Profile = ShapeBuilder.ProfileFrom(ShapeBuilder.Path(q.Shape!).Select(v => Vector3.Transform(v, w)).ToList());
                            d.ProfileName = q.Name; ch = true;
                        }
                    ImGui.EndCombo();
                }
                TutRect("shape_profile");
                Ui.TextDisabled("Profile scale");
                ImGui.SetNextItemWidth(-1); ch |= ImGui.DragFloat("##shape_pscale", ref d.ProfileScale, 0.01f, 0.01f, 100, "x %.2f"); break;
        }
        if (d.Points.Count >= 3)
        {
            Ui.TextDisabled("Round the corners (radius / segments, 1 = chamfer)");
            float fw = (ImGui.GetContentRegionAvail().X - 4f) / 2f;
            ImGui.SetNextItemWidth(fw);
            ch |= ImGui.DragFloat("##shape_fillet", ref d.Fillet, 0.002f, 0f, 20f, d.Fillet <= 0 ? "sharp" : "%.3f m");
            TutRect("shape_fillet");
            ImGui.SameLine();
            int fs = d.FilletSegs;
            ImGui.SetNextItemWidth(fw);
            if (ImGui.SliderInt("##shape_fsegs", ref fs, 1, 16)) { d.FilletSegs = fs; ch = true; }
        }
        float total = 0;
        // Length sums the open segments; the closing segment is added only for a closed line with
        // more than 2 points, matching the pick rule.
        for (int i = 1; i < d.Points.Count; i++) total += Vector3.Distance(d.Points[i - 1], d.Points[i]);
        if (d.Closed && d.Points.Count > 2) total += Vector3.Distance(d.Points[^1], d.Points[0]);
        Ui.TextDisabled($"{d.Points.Count} points, length {total:0.000} m");
        if (ch)
        {
            // The closure keeps this edited copy, so the undo entry reapplies exactly this shape
            // and mesh.
            var data = d;
            Do("Line", () => { o.Shape = data; o.Mesh = ShapeBuilder.Build(data); o.Touch(); });
        }
        if (ImGui.Button("Convert to Editable Poly##shape_conv", new System.Numerics.Vector2(-1, 0)))
        {
            // A line with no render has no faces, so converting it would leave an empty mesh.
            if (o.Shape!.Render == ShapeRender.None) SetStatus("Pick a render (door frame, beam, extrude...) first: a bare line has no faces.");
            else Do("Convert to Editable Poly", () => { o.Shape = null; o.Touch(); });
        }
        Theme.Tip("Keeps the mesh and forgets the line: edit it like any other mesh");
    }

    /// <summary>Flatten the current p-Edit selection onto its best-fit plane against a world axis (0=X,1=Y,2=Z), or onto the selection's fitted normal directionless (axis -1).</summary>
    public void MakePlanar(int axis)
    {
        DoMesh(axis < 0 ? "Make Planar" : "Make Planar " + "XYZ"[axis], (o, m, s) =>
        {
            var vs = s.VerticesOf(m, Level);
            if (vs.Count < 2) { SetStatus("Select at least 2 vertices (or edges / polygons) first."); return; }
            // Fitting to the selection's own plane (axis -1) always works in the object's local
            // space; the axis buttons use world space unless Local axes is ticked.
            var world = o.World; bool local = planarLocal || axis < 0;
            System.Numerics.Matrix4x4.Invert(world, out var inv);
            // Out-of-range vertex indices are dropped, and the dictionary keeps each vertex once
            // even if edges or polygons list it several times.
            var pts = vs.Where(i => i < m.Verts.Count).ToDictionary(i => i, i => local ? m.Verts[i] : Vector3.Transform(m.Verts[i], world));
            if (axis >= 0)
            {
                var vals = pts.Values.Select(p => p[axis]).ToList();
                // planarTo 1 takes the lowest value, 2 the highest, anything else the average:
                // values 1, 2 and 6 give 1, 6 or 3.
                float target = planarTo switch { 1 => vals.Min(), 2 => vals.Max(), _ => vals.Average() };
                foreach (var (i, p) in pts)
                {
                    var np = p; np[axis] = target;
                    // World-space results are turned back into object space with the inverse world
                    // matrix before being stored.
                    m.Verts[i] = local ? np : Vector3.Transform(np, inv);
                }
                SetStatus($"{pts.Count} vertices put at {"XYZ"[axis]} = {target:0.###} m");
            }
            else
            {
                // Fit a normal through the points (smallest covariance axis), then drop each vertex onto that plane through the centroid.
                var centroid = Vector3.Zero;
                foreach (var p in pts.Values) centroid += p;
                // At least 2 points reach here, so the division is never by zero.
                centroid /= pts.Count;
                var n = BestFitNormal(pts.Values.Select(p => p - centroid).ToList(), s, m);
                foreach (var (i, p) in pts)
                    m.Verts[i] = p - Vector3.Dot(p - centroid, n) * n;
                SetStatus($"{pts.Count} vertices flattened onto their plane");
            }
        });
    }

    /// <summary>Smallest-variance direction of a set of offset points: the normal of the plane that fits them best.</summary>
    static Vector3 BestFitNormal(List<Vector3> d, PolySelection s, PolyMesh m)
    {
        // Smallest-variance direction of the covariance matrix.
        // Compute the upper triangle, expanded to the symmetric 3x3.
        float xx=0,xy=0,xz=0,yy=0,yz=0,zz=0;
        foreach (var p in d) { xx+=p.X*p.X; xy+=p.X*p.Y; xz+=p.X*p.Z; yy+=p.Y*p.Y; yz+=p.Y*p.Z; zz+=p.Z*p.Z; }
        // Minimal eigenvector from a row of the cofactor matrix: pick the biggest cofactor for stability.
        float c0x = yy*zz - yz*yz, c0y = xx*zz - xz*xz, c0z = xx*yy - xy*xy;
        // The largest of the three diagonal cofactors gives the best-conditioned row for the
        // smallest eigenvector.
        float m0 = MathF.Max(c0x, MathF.Max(c0y, c0z));
        // When every cofactor is near zero the points are collinear or coincident, so no plane is
        // defined and Z up is returned: two vertices always end here.
        if (m0 <= 1e-12f) return Vector3.UnitZ;
        Vector3 n = m0 == c0x ? new Vector3(c0x, xz*yz - xy*zz, xy*yz - xz*yy)
                 : m0 == c0y ? new Vector3(xz*yz - xy*zz, c0y, xy*xz - yz*xx)
                 :            new Vector3(xy*yz - xz*yy, xy*xz - yz*xx, c0z);
        // A row that is still close to zero length falls back to Z up as well, so Normalize never
        // sees a zero vector.
        if (n.LengthSquared() < 1e-20f) return Vector3.UnitZ;
        n = Vector3.Normalize(n);
        // The sign is chosen so Z is never negative; the flattening gives the same result either
        // way, but the same plane always yields the same normal.
        return n.Z < 0 ? -n : n;
    }

    void MakePlanarUi()
    {
        bool pres = Settings.PreserveUVs;
        if (ImGui.Checkbox("Preserve UVs", ref pres)) { Settings.PreserveUVs = pres; Settings.Save(); }
        Theme.Tip("Moving vertices, edges or polygons keeps the texture in place on the surface (the UVs follow).");
        // Four buttons share the row with three 4-pixel gaps, hence (width - 12) / 4.
        float aw = ImGui.GetContentRegionAvail().X, pw = (aw - 12) / 4;
        if (ImGui.Button("Make Planar", new System.Numerics.Vector2(pw, 0))) MakePlanar(-1);
        Theme.Tip("Flatten the selection onto its best-fit plane.");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("X##mp", new System.Numerics.Vector2(pw, 0))) MakePlanar(0);
        Theme.Tip("Put every selected vertex at the same X.");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Y##mp", new System.Numerics.Vector2(pw, 0))) MakePlanar(1);
        Theme.Tip("Put every selected vertex at the same Y.");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Z##mp", new System.Numerics.Vector2(pw, 0))) MakePlanar(2);
        Theme.Tip("Put every selected vertex at the same height (Z): level them.");
        ImGui.SetNextItemWidth((aw - 4) / 2);
        // The item order must match the planarTo switch in MakePlanar: average, lowest, highest.
        ImGui.Combo("##mpto", ref planarTo, "to the average\0to the lowest\0to the highest\0");
        ImGui.SameLine(0, 4);
        ImGui.Checkbox("Local axes##mp", ref planarLocal);
        Theme.Tip("X / Y / Z use the world axes, or the object's own axes when ticked.");
    }

    /// <summary>In polygon mode, picks the material the most-selected faces use and copies it into the Map tab's material, so the next primitive uses it.</summary>
    int? SyncMaterialToFaces(SceneObject? o)
    {
        // Leaving polygon or element mode, or emptying the selection, clears the signature so the
        // same faces picked again later sync once more.
        if (o?.Mesh is null || (Level is not SubObject.Polygon and not SubObject.Element)) { faceSelKey = 0; return null; }
        var faces = SubSel(o).Faces;
        if (faces.Count == 0) { faceSelKey = 0; return null; }
        // Cheap signature of the current selection so this only runs when the selection changes / otherwise it would overrun the Map tab's own material pick every frame.
        long key = o.Id * 1000003L + faces.Count;
        foreach (int f in faces) key = key * 31 + f;
        if (key == faceSelKey) return null;
        faceSelKey = key;
        var tally = new Dictionary<int, int>();
        // Face indices past the mesh's face count are ignored.
        foreach (int f in faces) if (f < o.Mesh.Faces.Count) { int id = o.Mesh.Faces[f].MatId; tally[id] = tally.GetValueOrDefault(id) + 1; }
        if (tally.Count == 0) return null;
        // On a tie the material seen first in the selection wins, since the ordering keeps equal
        // counts in insertion order.
        int top = tally.OrderByDescending(kv => kv.Value).First().Key;
        selectedMaterial = top;
        return top;
    }

    /// <summary>True when the object is a map primitive that can be moved / edited in the map: not a game archetype, placement, interior entity or the placement preview.</summary>
    public bool MapEditable(SceneObject? o) => o is not null && o.Id >= 0 && o.Gta.MapArchetype is null
                                               && !entOf.ContainsKey(o.Id) && !intEntOf.ContainsKey(o.Id) && o.Id != placeGhost;

    /// <summary>True in map mode for a placement linked to its map whose geometry is loaded and can be edited.</summary>
    public bool MapGameModel(SceneObject? o) => MapMode && o is not null && entOf.ContainsKey(o.Id)
        && o.Mesh is not null && o.Mesh.Faces.Count > 0 && o.Mesh != GpuOnlyStub;

    /// <summary>Editing a model that a map places is one tap away from changing every
    /// placement of it. This shows the question instead.</summary>
    bool MapOwnCopyGate(SceneObject o, string what)
    {
        // Only linked, loaded, editable game models need the question; everything else passes
        // through.
        if (!MapGameModel(o)) return false;
        Ui.TextWrapped(o.Name + " is placed by a map file and shared by all its placements. " +
                       "To " + what + ", make your own copy: it is saved as a new model with the map.");
        if (Theme.Toggle("EDIT THIS MODEL (MY OWN COPY)", true, new System.Numerics.Vector2(-1, 36)))
            EditInPlace(o);
        TutRect("map_own_copy");
        // Checked again because the button may have just turned the object into the user's own
        // copy.
        return MapGameModel(o);   // visible again once that became the copy
    }


    /// <summary>The map's own objects that get built into it: map-editable, not race objects, and either with faces or of a type that needs none.</summary>
    List<SceneObject> MapBuildObjects() => Scene.Objects.Where(o => MapEditable(o) && o.Gta.Role != GtaRole.Ignore
        && (o.Mesh.Faces.Count > 0 || o.GtaType is GtaObjectType.Light or GtaObjectType.Marker)).ToList();

    /// <summary>In map mode, lets the undo stack treat only the map's own objects as having mutable meshes.</summary>
    void MapUndoSetup()
    {
        if (MapMode && Undo is not null)
            Undo.MutableMesh = o => o.Id >= 0 && o.Gta.MapArchetype is null;
    }

    /// <summary>World point under the screen centre of the active rendering view, for placing a primitive in the map; falling back to the scene focus point.</summary>
    Vector3 MapGround()
    {
        var v = Viewports[ActiveViewport];
        // The pick is taken at the centre of the active view; when nothing is hit the scene focus
        // point is used.
        if (!MapPick(v, new Vector2(v.X + v.W * 0.5f, v.Y + v.H * 0.5f), -1, out var p, out _)) return MapFocus();
        return p;
    }

    /// <summary>True when the selected object can be edited here: a map-compatible primitive, or a placed game object (linked to its map). Other game objects (or none selected) fire a status and stop the edit.</summary>
    bool MapCanEdit()
    {
        var o = Current;
        if (MapEditable(o)) return true;
        // A linked placement is converted into the user's own copy before it can be edited.
        if (o is not null && entOf.ContainsKey(o.Id)) return EditInPlace(o);
        SetStatus(o is null ? "Select an object to edit it."
                            : "This object belongs to a game interior: open it as a model to edit its mesh.");
        return false;
    }

    /// <summary>Takes a linked game object off its map and makes it the user's own copy: a new model in the build folder, saved with the map.</summary>
    public bool EditInPlace(SceneObject? o)
    {
        if (o is null || !entOf.TryGetValue(o.Id, out var link)) return false;
        // A model with a slot whose state is anything but 2 is refused; a model with no slot at
        // all goes ahead.
        if (archSlots.TryGetValue(link.Ent.ArchetypeHash, out var slot) && slot.State != 2)
        {
            SetStatus("This model is still loading: try again in a moment.");
            return false;
        }
        // Without an archetype name the hash is used as 8 hex digits, e.g. 0x1A2B gives
        // 00001a2b_edit.
        var name = MapSafeName((link.Ent.Archetype ?? link.Ent.ArchetypeHash.ToString("x8")) + "_edit");
        Do("Edit game model in place", () =>
        {
            // The placement is taken off its map and both lookup tables inside the undoable step,
            // so undo restores the link together with the mesh.
            link.Doc.Remove(link.Ent);
            objOf.Remove(link.Ent);
            entOf.Remove(o.Id);
            link.Doc.Modified = true;
            // The mesh is cloned before any edit so the other placements of the same archetype
            // keep theirs.
            o.Mesh = o.Mesh.Clone();     // unshare from the loaded archetype
            o.InstanceKey = null;
            o.Touch();
            o.Gta.MapArchetype = null;
            o.Gta.Role = GtaRole.None;
            o.Gta.PropCollision = GtaPropCollision.Mesh;
            o.Name = Scene.UniqueName(name);
            o.Folder = MapBuildFolder;
            // The build folder is added to the scene only once.
            if (!Scene.Folders.Contains(MapBuildFolder)) Scene.Folders.Add(MapBuildFolder);
        });
        SetStatus(o.Name + ": your own copy of this game model, edit it freely. Saved as a new model with the map (the game's collision of the original stays in its .ybn).");
        return true;
    }
}
