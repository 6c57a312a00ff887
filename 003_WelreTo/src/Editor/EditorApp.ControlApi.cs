/*
 * Registers the editor's remote-control methods on Api. Each entry pairs a dotted name and help
 * text with parameter descriptors and a handler that reads its arguments from the JSON parameter
 * object ps through the shared helpers Str, Int, Bool, Num, Vec and Arg. Handlers work on the
 * shared editor state (Scene, Selected, ActiveId, Level, Params, Settings). Most scene changes run
 * inside Do under a label. Targets are found by Obj from an id or a name, and replies are
 * anonymous objects or ObjInfo / ModInfo summaries. Handlers that reshape a modifier stack first
 * call EndModifierEdit on the object.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Fills Api entry by entry; the splat methods are added by RegisterSplatApi partway through
    /// the list, between view.frame and view.screenshot.
    /// </summary>
    void RegisterApi()
    {
        // A snapshot taken at call time: the selection is copied into an array, and mode is the
        // enum name of the current Level.
        Api.Add("app.info", "Landenor version, open file, object count, selection.", _ =>
            new { name = "Landenor", version = "2.2.1", file = CurrentFile, dirty = Dirty, objects = Scene.Objects.Count, selected = Selected.ToArray(), active = ActiveId, mode = Level.ToString(), resource = Scene.Gta.ResourceName });

        Api.Add("app.quit", "Close Landenor. A scene that has a file is saved to it first (no dialog left waiting for a click); discard=true closes without saving (unsaved changes are lost). A new scene never saved still asks.",
            new ApiServer.Param("discard", "bool", "close without saving", false),
            ps => {
                // With discard, only Dirty is cleared, so the close goes ahead with changes
                // dropped. Otherwise a dirty scene that has a file gets its paint baked and is
                // saved before closing. A dirty scene with no file stays dirty, so the close still
                // asks.
                if (Bool(ps, "discard", false)) Dirty = false;
                else if (Dirty && CurrentFile != null) { BakeAllPaint(); SceneIO.Save(Scene, CurrentFile); Dirty = false; AddRecent(CurrentFile); }
                // The close is queued with BeginInvoke rather than run here, so the handler
                // returns true at once without waiting for the window to close.
                form.BeginInvoke(new System.Action(() => form.Close()));
                return true;
            });

        Api.Add("scene.list", "Objects of the scene (id, name, type, parent, transform, counts, modifiers). Optional name filter / type.",
            new ApiServer.Param("filter", "string", "part of the name", false),
            new ApiServer.Param("type", "string", "Drawable, Model, Collision, CollisionGroup, MloRoom, Portal, Light", false),
            ps => {
                // Both filters are optional and null means no filter. The name test is a
                // case-insensitive substring match. The type test compares the GtaType enum name
                // case-insensitively, so "collision" matches Collision but "Collisions" matches
                // nothing.
                string f = Str(ps, "filter", null), t = Str(ps, "type", null);
                return Scene.Objects.Where(o => (f == null || o.Name.Contains(f, StringComparison.OrdinalIgnoreCase)) && (t == null || string.Equals(o.GtaType.ToString(), t, StringComparison.OrdinalIgnoreCase))).Select(o => (object)ObjInfo(o, false)).ToList();
            });

        // Dirty is cleared before NewScene, as the help text says unsaved changes are lost.
        Api.Add("scene.new", "New empty scene (unsaved changes are lost).", _ => { Dirty = false; NewScene(); return true; });
        // The reply reads CurrentFile and the object count after OpenFile, so it shows what was
        // actually loaded.
        Api.Add("scene.open", "Open a .mmx scene.",
            new ApiServer.Param("path", "string", "file path", true),
            ps => { OpenFile(Str(ps, "path", null)); return new { file = CurrentFile, objects = Scene.Objects.Count }; });
        Api.Add("scene.save", "Save the scene (to path, or to the current file).",
            new ApiServer.Param("path", "string", "file path (.mmx)", false),
            ps => {
                // In map mode, the map work is saved instead of the scene. The target is the given
                // path, else MapWorkFile, else an error asking for a path.
                if (MapMode)
                {
                    string target = Str(ps, "path", null) ?? MapWorkFile ?? throw new InvalidOperationException("MAP mode: nothing saved yet, give 'path' (.mmx of what is modeled on the map).");
                    SaveMapWork(false, target, null);
                    return (object)new { file = target, map = true };
                }
                // A given path also becomes CurrentFile, so this acts as save-as. Without a path
                // the current file is used, and a never-saved scene is an error. Paint is baked
                // before writing so it ends up in the file.
                string p = Str(ps, "path", null) ?? CurrentFile ?? throw new InvalidOperationException("The scene has no file yet: give 'path'.");
                BakeAllPaint(); SceneIO.Save(Scene, p); CurrentFile = p; Dirty = false; AddRecent(p);
                return new { file = p };
            });

        // The code string goes straight to RunPython, whose result is the reply.
        Api.Add("script.run", "Run Python inside Landenor, like Blender's bpy: 'import poly' gives the scene and the editor. poly.context (scene, selected, active, cursor), poly.create(kind, (x,y,z), name), poly.add(name, PolyMesh, at), poly.delete(o), poly.find(name), poly.find_all(text), poly.objects(), poly.select(*objs), poly.level('edge'), poly.sub(o), poly.import_file(path), poly.open_file / save_as, poly.material(name), poly.new_material(name, diffuse, shader), poly.set_material(o, m, faces), poly.add_light(kind, at), poly.frame(), poly.call(apiMethod, **args), poly.invoke / get / set (any editor member), poly.members(text), poly.register_menu(label, func) for add-ons. Mesh tools: poly.Primitives, poly.MeshOps, poly.PolyMesh, poly.UvUnwrap, poly.Vector3. One run = one undo step; returns print() output and the value of a last bare expression.",
            new ApiServer.Param("code", "string", "Python code", true),
            ps => RunPython(Str(ps, "code", null)));
        // Same as script.run, but the statements go to RunCSharp.
        Api.Add("script.run_cs", "Run C# code inside Landenor (same helpers as Python, for heavy loops).",
            new ApiServer.Param("code", "string", "C# statements", true),
            ps => RunCSharp(Str(ps, "code", null)));
        // Reloads the add-ons through LoadPyAddons and replies with its report.
        Api.Add("addons.reload", "Reload the Python add-ons (bundled + %APPDATA%\\Landenor\\addons). Returns the report.", _ => LoadPyAddons());

        // After the undo, this replies with Undo.UndoName, the label of the step that is now next
        // to undo. scene.redo does the same with RedoName.
        Api.Add("scene.undo", "Undo the last step.", _ => { DoUndo(); return Undo.UndoName; });
        Api.Add("scene.redo", "Redo.", _ => { DoRedo(); return Undo.RedoName; });

        // ObjInfo is called with its detail flag set, unlike the list methods.
        Api.Add("object.get", "One object with details (bounds, GTA settings, materials).",
            new ApiServer.Param("id", "int", "object id", false), new ApiServer.Param("name", "string", "or its name", false),
            ps => ObjInfo(Obj(ps), true));

        Api.Add("object.create", "Add a primitive: box, plane, sphere, cylinder, cone, tube, room, stairs, door, portal, collision_box, tufted.",
            new ApiServer.Param("kind", "string", "primitive kind", true), new ApiServer.Param("name", "string", "object name", false),
            new ApiServer.Param("position", "vec3", "[x,y,z] metres", false), new ApiServer.Param("rotation", "vec3", "[x,y,z] degrees", false),
            new ApiServer.Param("params", "object", "size fields: Width, Length, Height, Radius, Radius2, WSegs, LSegs, HSegs, Sides, Segments, Steps, RoomWidth, RoomLength, RoomHeight, StairWidth, StairRise, StairRun...", false),
            ps => {
                // Underscores are stripped so "collision_box" parses as the CollisionBox kind;
                // parsing ignores case and the default is box. None and Wall are not accepted.
                string kind = (Str(ps, "kind", null) ?? "box").Replace("_", "");
                if (!Enum.TryParse(kind, true, out CreateKind ck) || ck == CreateKind.None || ck == CreateKind.Wall) throw new InvalidOperationException("Unknown kind " + kind);
                // Params is the shared toolbar creation settings. They are saved as JSON including
                // fields, overwritten with the request's params, and used to build the primitive.
                // They are then restored from the JSON so the toolbar looks unchanged afterwards.
                string before = JsonSerializer.Serialize(Params, new JsonSerializerOptions { IncludeFields = true });
                SetFields(Params, Arg(ps, "params") as JsonObject);
                var (mesh, defName, gta) = BuildPrimitive(ck);
                CreateParams applied = JsonSerializer.Deserialize<CreateParams>(before, new JsonSerializerOptions { IncludeFields = true })!;
                foreach (var f in typeof(CreateParams).GetFields()) f.SetValue(Params, f.GetValue(applied));   // restore the toolbar settings
                // The rotation is turned from degrees only when one is given; otherwise null is
                // passed.
                var obj = AddObject(Str(ps, "name", null) ?? defName, mesh,
                    Vec(ps, "position") ?? Vector3.Zero, gta,
                    Vec(ps, "rotation") is { } e ? FromEulerDeg(e) : null);
                // An explicit name is assigned again after AddObject, so the object ends up with
                // exactly the requested name.
                if (Str(ps, "name", null) is string n) obj.Name = n;
                // The new object becomes the only selected object and the active one.
                Selected.Clear(); Selected.Add(obj.Id); ActiveId = obj.Id; SelectionChanged();
                return ObjInfo(obj, false);
            });
        Api.Add("object.create_mesh", "Add an object from raw geometry: verts [[x,y,z],...] and faces [[i,j,k(,l...)],...] (counter-clockwise seen from outside).",
            new ApiServer.Param("verts", "array", "vertex positions", true), new ApiServer.Param("faces", "array", "polygons as vertex index lists", true),
            new ApiServer.Param("name", "string", "object name", false), new ApiServer.Param("position", "vec3", "pivot position", false),
            new ApiServer.Param("type", "string", "Drawable (default), Collision, MloRoom, Portal", false),
            ps => {
                var mesh = new PolyMesh();
                // Each vertex must be an array of at least three numbers, read as double and
                // narrowed to float.
                foreach (JsonArray v in (JsonArray)Arg(ps, "verts")!)
                    mesh.Verts.Add(new Vector3((float)v[0]!.GetValue<double>(), (float)v[1]!.GetValue<double>(), (float)v[2]!.GetValue<double>()));
                // Faces with fewer than three indices, or with any index outside the vertex list,
                // are dropped without an error. For example, with four vertices, [0,1,4] is
                // skipped.
                foreach (JsonArray fa in (JsonArray)Arg(ps, "faces")!)
                {
                    int[] idx = [.. fa.Select(x => (int)x!.GetValue<double>())];
                    if (idx.Length >= 3 && idx.All(i => i >= 0 && i < mesh.Verts.Count)) mesh.Faces.Add(new Face(idx));
                }
                mesh.Validate();
                // An unknown or missing type falls back to Drawable instead of failing. Unlike
                // object.create, the selection is left as it was.
                var type = Enum.TryParse(Str(ps, "type", null) ?? "Drawable", true, out GtaObjectType t) ? t : GtaObjectType.Drawable;
                var obj = AddObject(Str(ps, "name", null) ?? "Mesh", mesh, Vec(ps, "position") ?? Vector3.Zero, type);
                if (Str(ps, "name", null) is string n) obj.Name = n;
                return ObjInfo(obj, false);
            });
        Api.Add("object.set", "Change an object: name, position, rotation (deg), scale, hidden, frozen, folder, parent (id or -1), type, gta {Role, ModelName, LodDist, CollisionMaterial, RoomIdOverride, EntitySet, ...}.",
            new ApiServer.Param("id", "int", "object id", false), new ApiServer.Param("name", "string", "object name (to find it)", false),
            new ApiServer.Param("rename", "string", "new name", false),
            new ApiServer.Param("position", "vec3", "[x,y,z]", false), new ApiServer.Param("rotation", "vec3", "degrees", false), new ApiServer.Param("scale", "vec3", "[x,y,z]", false),
            new ApiServer.Param("hidden", "bool", "", false), new ApiServer.Param("frozen", "bool", "", false),
            new ApiServer.Param("folder", "string", "outliner folder", false), new ApiServer.Param("parent", "int", "parent id, -1 = none", false),
            new ApiServer.Param("type", "string", "GTA object type", false), new ApiServer.Param("gta", "object", "GTA fields", false),
            ps => {
                // The step label uses the name from before any rename. Each field changes only
                // when it is present in the request.
                var o = Obj(ps);
                Do("API: set " + o.Name, () => {
                    if (Str(ps, "rename", null) is string rn) o.Name = rn;
                    if (Vec(ps, "position") is { } p) o.Position = p;
                    if (Vec(ps, "rotation") is { } rot) o.Rotation = FromEulerDeg(rot);
                    if (Vec(ps, "scale") is { } s) o.Scale = s;
                    // Presence is tested with Arg rather than Bool, so an explicit false can turn
                    // hidden or frozen off.
                    if (Arg(ps, "hidden") != null) o.Hidden = Bool(ps, "hidden", false);
                    if (Arg(ps, "frozen") != null) o.Frozen = Bool(ps, "frozen", false);
                    if (Str(ps, "folder", null) is string f) o.Folder = f;
                    // Any negative parent detaches the object. An id that Scene.Find does not
                    // resolve is also passed on as null, the same as -1.
                    if (Arg(ps, "parent") != null) { int pid = Int(ps, "parent", -1); Scene.SetParent(o, pid >= 0 ? Scene.Find(pid) : null); }
                    // A type string that does not parse is ignored without an error.
                    if (Str(ps, "type", null) is string tp && Enum.TryParse(tp, true, out GtaObjectType need)) SetGtaType(o, need);
                    SetFields(o.Gta, Arg(ps, "gta") as JsonObject);
                });
                return ObjInfo(o, true);
            });
        Api.Add("object.delete", "Delete objects (ids list, or id / name).", new ApiServer.Param("ids", "array", "object ids", false), new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            ps => {
                // An ids array takes priority over id / name. The hash set merges duplicates, so
                // the reply counts distinct requested ids, whether or not each one existed.
                var ids = Arg(ps, "ids") is JsonArray ja ? ja.Select(x => (int)x!.GetValue<double>()).ToHashSet() : [Obj(ps).Id];
                // Deleted ids are also removed from the selection so it does not point at missing
                // objects.
                Do("API: delete", () => { Scene.RemoveObjects(o => ids.Contains(o.Id)); Selected.ExceptWith(ids); });
                return ids.Count;
            });
        Api.Add("object.duplicate", "Copy or instance an object (a Drawable brings its hierarchy). count copies, each moved by offset.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("instance", "bool", "share the mesh (GTA: same model placed again)", false),
            new ApiServer.Param("count", "int", "how many (default 1)", false), new ApiServer.Param("offset", "vec3", "move of each copy from the previous one", false),
            ps => {
                var o = Obj(ps); bool instance = Bool(ps, "instance", false);
                // count is clamped to 1..10000; a missing offset means copies stay in place.
                int n = Math.Clamp(Int(ps, "count", 1), 1, 10000); Vector3 step = Vec(ps, "offset") ?? Vector3.Zero;
                var copies = new List<object>(); SceneObject prev = o;
                for (int k = 0; k < n; k++)
                {
                    // CloneSelection works on the selection, so each pass selects only the
                    // previous copy. Offsets therefore add up: offset [2,0,0] with count 3 puts
                    // the copies at +2, +4 and +6 in x.
                    Selected.Clear(); Selected.Add(prev.Id); ActiveId = prev.Id;
                    // The level is forced to Object for the clone so whole objects are copied,
                    // then the user's level is put back.
                    var prevLevel = Level; Level = SubObject.Object; CloneSelection(instance); Level = prevLevel;
                    // Current is read as the copy just made, and it becomes the source of the next
                    // pass.
                    var copy = Current;
                    if (step != Vector3.Zero)
                    {
                        foreach (var d in Scene.Descendants(copy)) d.Position += step;     // keep them with the copy
                        copy.Position += step;
                    }
                    copies.Add(ObjInfo(copy, false)); prev = copy;
                }
                return copies;
            });
        Api.Add("object.make_unique", "Give an instance its own mesh.", new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            ps => { var o = Obj(ps); Do("API: make unique", () => Scene.MakeUnique(o)); return ObjInfo(o, false); });
        Api.Add("object.instances", "Objects sharing this object's mesh.", new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            ps => Scene.InstancesOf(Obj(ps)).Select(o => (object)ObjInfo(o, false)).ToList());

        // The active id is sorted first. OrderBy is stable, so the other ids keep the set's order.
        Api.Add("selection.get", "Selected object ids (first = active).", _ => Selected.OrderBy(i => i == ActiveId ? 0 : 1).ToArray());
        Api.Add("selection.set", "Select objects by id (empty = none).", new ApiServer.Param("ids", "array", "object ids", true),
            ps => {
                // Ids that Scene.Find cannot resolve are dropped, so the reply lists what was
                // really selected. The first id becomes active, or -1 when the list is empty.
                var ids = ((JsonArray)Arg(ps, "ids")!).Select(x => (int)x!.GetValue<double>()).Where(i => Scene.Find(i) != null).ToList();
                Selected.Clear(); foreach (var i in ids) Selected.Add(i);
                ActiveId = ids.FirstOrDefault(-1); SelectionChanged();
                return ids;
            });
        // Each viewport is framed separately.
        Api.Add("view.frame", "Frame the selection (or everything) in the views.", _ => { foreach (var v in Viewports) FrameSelection(v); return true; });
        RegisterSplatApi();
        // This only stores the path; the PNG is written later, at the end of the frame, so the
        // reply marks it as pending.
        Api.Add("view.screenshot", "Save a PNG of the window at the end of this frame.", new ApiServer.Param("path", "string", "PNG path", true),
            ps => { apiShotPath = Str(ps, "path", null); return new { pending = apiShotPath, note = "written after this frame" }; });

        Api.Add("render.photo", "Photo render of the active view (path traced in the background). quality: 0 quick, 1 good, 2 best. light: 0 like the view, 1 daylight, 2 evening, 3 night, 4 studio. size: 0 like the view, 1 HD, 2 4K, 3 square. Returns at once; poll render.status until done, then the PNG is at 'output'.",
            new ApiServer.Param("quality", "number", "0 quick, 1 good, 2 best", false),
            new ApiServer.Param("light", "number", "0 like the view, 1 daylight, 2 evening, 3 night, 4 studio", false),
            new ApiServer.Param("size", "number", "0 like the view, 1 HD, 2 4K, 3 square", false),
            new ApiServer.Param("brightness", "number", "exposure, -3..3", false),
            ps => {
                // Each setting changes only when given. It is clamped and kept in Settings, so it
                // stays in effect for later renders: quality 5 becomes 2, and brightness -10
                // becomes -3.
                if (Arg(ps, "quality") != null) Settings.PhotoQuality = Math.Clamp(Int(ps, "quality", 0), 0, 2);
                if (Arg(ps, "light") != null) Settings.PhotoLight = Math.Clamp(Int(ps, "light", 0), 0, 4);
                if (Arg(ps, "size") != null) Settings.PhotoSize = Math.Clamp(Int(ps, "size", 0), 0, 3);
                if (Arg(ps, "brightness") != null) Settings.PhotoExposure = Math.Clamp(Num(ps, "brightness", 0f), -3f, 3f);
                // Replies right away with StartPhotoRender's result and whatever output or error
                // is stored at that moment.
                return new { started = StartPhotoRender(), output = photoOutput, error = photoError };
            });
        // done holds only once the render has stopped and the output file exists on disk.
        Api.Add("render.status", "Progress of the photo render: running, sample / samples, done, output PNG, error.", _ =>
            new { running = PhotoRendering, sample = photoSample, samples = photoSamples, stage = photoStatus, device = photoDevice, output = photoOutput, done = !PhotoRendering && photoOutput is not null && File.Exists(photoOutput), error = photoError });

        Api.Add("mesh.get", "Mesh data of an object: verts (flat x,y,z), faces (index lists), materials per face. evaluated = after the modifier stack.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("evaluated", "bool", "after modifiers", false), new ApiServer.Param("uv", "bool", "include UVs per face corner", false),
            ps => {
                var o = Obj(ps);
                // evaluated chooses the mesh after the modifier stack; otherwise the base mesh is
                // returned.
                PolyMesh m = Bool(ps, "evaluated", false) ? o.Evaluated() : o.Mesh;
                // Meshes over 300000 vertices are refused before the arrays are built.
                if (m.Verts.Count > 300000) throw new InvalidOperationException("Mesh too big for the API (over 300k vertices).");
                // Vertex i sits at indices 3i..3i+2 of verts. Each uvs entry holds one face's
                // corners as flat x,y pairs, and uvs is null unless requested.
                return new
                {
                    verts = m.Verts.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(),
                    faces = m.Faces.Select(f => f.V).ToArray(),
                    mats = m.Faces.Select(f => f.MatId).ToArray(),
                    uvs = Bool(ps, "uv", false) ? m.Faces.Select(f => f.UV.SelectMany(u => new[] { u.X, u.Y }).ToArray()).ToArray() : null
                };
            });

        // A throwaway instance of each catalog entry is created so its public instance fields can
        // be read by reflection. BigFields, Name and Expanded are left out, and each field is
        // listed as "Name:TypeName", such as "Amount:Single".
        Api.Add("modifier.types", "Modifier types you can add.", _ =>
            WelreTo.Core.Modifiers.Modifier.Catalog.Select(c => new
            {
                type = c.Type,
                category = c.Category.ToString(),
                fields = c.Create().GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(f => !BigFields.Contains(f.Name) && f.Name != "Name" && f.Name != "Expanded")
                    .Select(f => f.Name + ":" + f.FieldType.Name).ToArray()
            }).ToList());
        // The index passed to ModInfo is the position in FullStack.
        Api.Add("modifier.list", "The modifier stack of an object, bottom (first) to top.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            ps => Obj(ps).FullStack.Select((m, i) => (object)ModInfo(m, i)).ToList());
        Api.Add("modifier.add", "Add a modifier (type = name from modifier.types, e.g. 'Mirror', 'Edit Poly', 'Unwrap UVW') with optional props, at index (default top).",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("type", "string", "modifier type", true), new ApiServer.Param("props", "object", "fields to set", false),
            new ApiServer.Param("index", "int", "position in the stack", false),
            ps => {
                var o = Obj(ps);
                string tn = Str(ps, "type", null) ?? "";
                // Matches the type name exactly (ignoring case), or after removing spaces from
                // both names and underscores from the request: "edit_poly" becomes "editpoly" and
                // matches "Edit Poly".
                var cat = WelreTo.Core.Modifiers.Modifier.Catalog.FirstOrDefault(x =>
                    string.Equals(x.Type, tn, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(x.Type.Replace(" ", ""), tn.Replace(" ", "").Replace("_", ""), StringComparison.OrdinalIgnoreCase));
                // When nothing matches, FirstOrDefault yields the default entry, whose Create is
                // null.
                if (cat.Create == null) throw new InvalidOperationException("Unknown modifier type " + tn);
                var mod = cat.Create();
                // The props are set on the new modifier before it is inserted.
                SetFields(mod, Arg(ps, "props") as JsonObject);
                // at is assigned inside the step, so the reply gives the clamped index actually
                // used.
                int at = 0;
                Do("API: add " + mod.TypeName, () => {
                    EndModifierEdit(o, false);
                    mod.Name = WelreTo.Core.Modifiers.ModifierStack.UniqueName(o.Modifiers, mod.Name);
                    // Defaults to the top of the stack (Count) and is clamped to 0..Count, so an
                    // index of 99 on a two-entry stack appends.
                    at = Math.Clamp(Int(ps, "index", o.Modifiers.Count), 0, o.Modifiers.Count);
                    o.Modifiers.Insert(at, mod); o.Touch();
                });
                return ModInfo(mod, at);
            });
        Api.Add("modifier.set", "Change fields of a modifier.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("index", "int", "stack index", true), new ApiServer.Param("props", "object", "fields", true),
            ps => {
                // index refers to FullStack, the same numbering modifier.list reports.
                var o = Obj(ps); int i = Int(ps, "index", 0); var m = o.FullStack[i];
                Do("API: set " + m.Name, () => { SetFields(m, Arg(ps, "props") as JsonObject); o.Touch(); });
                return ModInfo(m, i);
            });
        Api.Add("modifier.remove", "Remove a modifier.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false), new ApiServer.Param("index", "int", "stack index", true),
            ps => {
                // Removes by index in o.Modifiers and replies with the number of modifiers left.
                var o = Obj(ps); int i = Int(ps, "index", 0);
                EndModifierEdit(o, false);
                Do("API: remove modifier", () => { o.Modifiers.RemoveAt(i); o.Touch(); });
                return o.Modifiers.Count;
            });
        Api.Add("modifier.move", "Move a modifier in the stack.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("from", "int", "", true), new ApiServer.Param("to", "int", "", true),
            ps => {
                var o = Obj(ps); EndModifierEdit(o, false);
                // to is clamped to 0..Count-1, while from is used as given.
                int f = Int(ps, "from", 0), t = Math.Clamp(Int(ps, "to", 0), 0, o.Modifiers.Count - 1);
                // Removal comes before insertion at t. For example, [A,B,C] moved from 0 to 2
                // becomes [B,C] and then [B,C,A].
                Do("API: move modifier", () => { var m = o.Modifiers[f]; o.Modifiers.RemoveAt(f); o.Modifiers.Insert(t, m); o.Touch(); });
                return o.Modifiers.Select((m, i) => (object)ModInfo(m, i)).ToList();
            });
        Api.Add("modifier.apply", "Apply (bake) the modifiers up to and including index into the mesh.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("index", "int", "stack index", true),
            ps => {
                var o = Obj(ps); int i = Int(ps, "index", 0);
                EndModifierEdit(o, true);
                Do("API: apply modifier", () => {
                    // The first i+1 modifiers are evaluated on the base mesh and cloned to become
                    // the new base mesh; the rest stay as the stack. With four modifiers and index
                    // 1, two are baked and two remain.
                    var below = o.Modifiers.Skip(i + 1).ToList();
                    var applied = o.Modifiers.Take(i + 1).ToList();
                    o.Mesh = WelreTo.Core.Modifiers.ModifierStack.Evaluate(o.Mesh, applied).Clone();
                    o.Modifiers = below;
                    // The stored sub-object selection for this object is dropped, because the mesh
                    // it referred to has been replaced.
                    subSel.Remove(o.Id); o.Touch();
                });
                return ObjInfo(o, false);
            });
        Api.Add("modifier.edit_poly", "Run an Edit Poly operation inside an Edit Poly modifier: extrude / inset / bevel the faces whose normal is close to 'direction', or weld everything.",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("index", "int", "Edit Poly index (added on top when missing)", false),
            new ApiServer.Param("op", "string", "extrude, inset, bevel, weld", true),
            new ApiServer.Param("direction", "vec3", "pick faces facing this way (default [0,0,1])", false),
            new ApiServer.Param("amount", "float", "height / inset / weld distance", false),
            new ApiServer.Param("outline", "float", "bevel outline", false),
            ps => {
                var o = Obj(ps);
                EndModifierEdit(o, false);
                // When the index is missing or does not point at an Edit Poly, the first Edit Poly
                // in the stack is used. If there is none, one is added on top as its own step
                // before the operation.
                int i = Int(ps, "index", -1);
                if (i < 0 || i >= o.Modifiers.Count || o.Modifiers[i] is not EditPolyModifier)
                {
                    i = o.Modifiers.FindIndex(m => m is EditPolyModifier);
                    if (i < 0) Do("API: add Edit Poly", () => { o.Modifiers.Add(new EditPolyModifier()); o.Touch(); i = o.Modifiers.Count - 1; });
                }
                // The direction is normalised and defaults to +Z.
                Vector3 dir = Vector3.Normalize(Vec(ps, "direction") ?? Vector3.UnitZ);
                float amount = Num(ps, "amount", 0.2f);
                // idx is a copy of the resolved index for the step to use.
                int idx = i;
                Do("API: Edit Poly " + Str(ps, "op", null), () => {
                    // The edit sits between BeginModifierEdit and CommitModifierEdit; in between,
                    // the operations act on o.Mesh.
                    o.BeginModifierEdit(idx);
                    var m = o.Mesh;
                    // A face is picked when its normal is within about 45.6 degrees of the
                    // direction (dot > 0.7). With +Z, a box's top face is picked but its sides
                    // (dot 0) are not.
                    var faces = Enumerable.Range(0, m.Faces.Count).Where(f => Vector3.Dot(m.FaceNormal(f), dir) > 0.7f).ToHashSet();
                    switch ((Str(ps, "op", null) ?? "").ToLowerInvariant())
                    {
                        case "extrude": MeshOps.ExtrudeFaces(m, faces, amount, false); break;
                        case "inset": MeshOps.InsetFaces(m, faces, amount, false); break;
                        // When no outline is given it is minus half the amount: 0.2 gives -0.1.
                        case "bevel": MeshOps.BevelFaces(m, faces, amount, Num(ps, "outline", -amount * 0.5f), false); break;
                        // The weld distance is kept at 0.00001 or more, so zero or negative
                        // amounts still weld coincident vertices. Degenerate faces and unused
                        // vertices are then cleared.
                        case "weld": MeshOps.WeldByDistance(m, MathF.Max(amount, 0.00001f)); m.CleanFaces(); m.RemoveUnusedVertices(); break;
                        default: throw new InvalidOperationException("op: extrude, inset, bevel or weld");
                    }
                    m.Validate(); o.Touch(); o.CommitModifierEdit();
                });
                return ModInfo(o.Modifiers[idx], idx);
            });
        Api.Add("uv.unwrap", "Automatic UVs (seams, unfold, texel density, pack) in an Unwrap UVW modifier (added on top when missing).",
            new ApiServer.Param("id", "int", "", false), new ApiServer.Param("name", "string", "", false),
            new ApiServer.Param("angle", "float", "seam angle in degrees (default 66)", false), new ApiServer.Param("density", "float", "texel density px/m (default 512)", false),
            new ApiServer.Param("texture_size", "int", "texture size (default 1024)", false),
            ps => {
                var o = Obj(ps);
                EndModifierEdit(o, false);
                // The last Unwrap UVW in the stack is used; if there is none, one is added on top.
                int i = o.Modifiers.FindLastIndex(m => m is UnwrapUvwModifier);
                if (i < 0)
                {
                    Do("API: add Unwrap UVW", () => { o.Modifiers.Add(new UnwrapUvwModifier()); o.Touch(); });
                    i = o.Modifiers.Count - 1;
                }
                var mod = (UnwrapUvwModifier)o.Modifiers[i];
                // Each setting falls back to the modifier's current value and is written back to
                // the modifier, so only the given ones change and they persist.
                mod.AngleLimit = Num(ps, "angle", mod.AngleLimit);
                mod.Density = Num(ps, "density", mod.Density);
                mod.TextureSize = Int(ps, "texture_size", mod.TextureSize);
                int charts = 0;
                // UnwrapOp runs the callback with the mesh, the faces and the modifier. The
                // callback cuts seams and unfolds, stores the seams on the modifier, scales to the
                // texel density and packs the charts; the chart count is captured for the reply.
                UnwrapOp(o, i, mod, "API: Auto Unwrap", (m, faces, mo) => {
                    var (n, seams) = UvUnfold.AutoUnwrap(m, mo.AngleLimit, faces); charts = n;
                    mo.SetSeams(seams);
                    UvTools.SetDensity(m, faces, mo.Density, mo.TextureSize);
                    UvTools.Pack(m, faces);
                });
                // The stored seam array is halved to get the count (10 entries give 5), and a
                // missing array gives 0.
                return new { modifier = i, charts, seams = mod.Seams?.Length / 2 ?? 0 };
            });

        // Each issue is reduced to its level name, message and object id.
        Api.Add("gta.check", "GTA / FiveM checks of the scene (errors, warnings, notes).", _ =>
            WelreTo.Core.Gta.Check.GtaChecker.Run(Scene).Select(i => new { level = i.Level.ToString(), message = i.Message, objectId = i.ObjectId }).ToList());
        // The list of fixes is set inside the step and returned after it.
        Api.Add("gta.fix_all", "Fix what the GTA check can fix by itself.", _ => { List<string>? fixes = null; Do("API: fix all", () => fixes = WelreTo.Core.Gta.Check.GtaChecker.FixAll(Scene)); return fixes; });
        Api.Add("gta.settings", "Read or change the project settings (ResourceName, OutputFolder, Heading, SharedPivot, MaxTextureSize, ...).",
            new ApiServer.Param("set", "object", "fields to change", false),
            ps => {
                // Changes are made only when a set object is given. The reply is always the full
                // Scene.Gta settings, including fields.
                if (Arg(ps, "set") is JsonObject jo) Do("API: GTA settings", () => SetFields(Scene.Gta, jo));
                return JsonSerializer.SerializeToNode(Scene.Gta, new JsonSerializerOptions { IncludeFields = true });
            });

        Api.Add("gta.export", "Export the FiveM resource (ydr / ybn / ytyp / ymap, textures embedded) to folder (default: the project output folder).",
            new ApiServer.Param("folder", "string", "output folder", false),
            ps => {
                // The folder defaults to the project OutputFolder; blank or whitespace is an
                // error.
                string folder = Str(ps, "folder", null) ?? Scene.Gta.OutputFolder;
                if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("No output folder: give 'folder' or set gta.settings OutputFolder.");
                // Paint is baked first so the exported textures include it.
                BakeAllPaint();
                // The export reads Undo.SnapshotForSave(Scene) rather than the live scene.
                // Textures are loaded through LoadImageRgba, using a list copy of the renderer's
                // search folders.
                var rep = WelreTo.Core.Gta.Export.GtaExporter.Export(Undo.SnapshotForSave(Scene), folder, LoadImageRgba, renderer.Textures.SearchFolders.ToList());
                return new { folder = rep.ResourceFolder, files = rep.Files, models = rep.Models, entities = rep.Entities, errors = rep.Errors, warnings = rep.Warnings, info = rep.Info };
            });
    }
}
