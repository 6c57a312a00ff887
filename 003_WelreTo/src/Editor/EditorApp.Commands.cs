/*
 * Builds the editor's full command table once and caches it, so the menus and the command palette
 * described on Command can list every operation from a single source. The table is a fixed list of
 * menu entries followed by generated entries: one "Add" command per primitive kind and one "Add
 * Modifier" command per catalogue modifier. Each entry holds delegates rather than values. Their
 * Run actions, availability tests and shortcut texts therefore read the editor's current state
 * each time they are invoked, even though the list itself is built only on the first call.
 * Modifier commands route their scene change through Do and then open the Modifiers tab of the
 * sidebar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;

namespace WelreTo.Editor;

/// <summary>The editor's brain: owns the scene, tools and viewports and wires them to the UI.</summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>One viewport operation, with its display name. The UI menus and the Ctrl+K
    /// command palette are built from these.</summary>
    public sealed record Command(string Label, string Menu, Action Run, Func<bool>? Available = null,
        Func<string>? ShortcutText = null, string? Hint = null);

    /// <summary>Everything the window can do, as data. Evaluated lazily, since the commands capture
    /// `this` and `Scene`, which don't exist yet while the field initializers run.</summary>
    private List<Command> Commands()
    {
        // Availability test for commands that need one current object but work in any sub-object
        // level. It is a local function, so passing it as Available hands over a delegate that is
        // re-checked on every query rather than a value frozen at build time.
        bool HasObj() => Current != null;
        // Availability test for edit-mode operations: it needs both a current object and a Level
        // that differs from its type's default value. Many Mesh and Select entries use it, so
        // those entries report unavailable whenever Level is still at its default, even with an
        // object current.
        bool Edit() => Level != default && Current != null;

        // The cache check comes after the two local functions, but that costs nothing because
        // local functions are not executed until called. On every call after the first, the same
        // list instance is returned. Enum values and catalogue entries added later will not
        // appear, because they are read only while the list is being built.
        if (commands != null) return commands;

        // Positional arguments map to Command(Label, Menu, Run, Available, ShortcutText, Hint). A
        // null Available leaves the record default. A shortcut given as () => "" supplies an empty
        // string rather than no delegate. Entries keep this declaration order, with the generated
        // commands appended after them. The same Menu string can appear in separated stretches
        // (for example "File", "Object" and "GTA"), so any grouping by menu has to happen wherever
        // the list is consumed.
        var list = new List<Command>
        {
            new("New Scene",      "File", NewScene,  null, () => "Ctrl+N"),
            new("Open...",        "File", OpenDialog,null, () => "Ctrl+O"),
            new("Save",           "File", () => Save(false), null, () => "Ctrl+S"),
            new("Save As...",     "File", () => Save(true),  null, () => "Ctrl+Shift+S"),
            new("Import Model (GTA ydr / yft / ybn, GLB, OBJ)...", "File", ImportDialog, null, () => "Ctrl+Shift+O"),
            new("Export OBJ (all)",      "File", () => ExportObj(false)),
            new("Export OBJ (selected)", "File", () => ExportObj(true)),
            new("Export FiveM Resource","GTA", () => OpenHub(1), null, null, "GTA panel > Export"),
            new("Preferences", "Edit", () => prefsOpen = true, null, () => "Ctrl+,"),
            new("Undo",        "Edit", DoUndo, null, () => "Ctrl+Z"),
            new("Copy objects",            "Edit", CopySelection, () => Selected.Count > 0, () => "Ctrl+C"),
            new("Cut objects",             "Edit", CutSelection,  () => Selected.Count > 0, () => "Ctrl+X"),
            new("Paste objects",           "Edit", () => PasteClipboard(false), () => ClipboardCount > 0, () => "Ctrl+V"),
            new("Paste objects at the 3D cursor", "Edit", () => PasteClipboard(true),  () => ClipboardCount > 0, () => "Ctrl+Shift+V"),
            new("Redo",        "Edit", DoRedo, null, () => "Ctrl+Shift+Z"),
            new("Keyboard Shortcuts", "Help", () => shortcutsOpen = true),

            // Selection (edit mode).
            new("Select All", "Select", SelectAll, null, () => K("A", "Ctrl+A", null)),
            new("Select None", "Select", SelectNone, null, () => K("Alt+A", "Ctrl+Shift+A", null)),
            new("Select Invert", "Select", SelectInvert, null, () => "Ctrl+I"),
            new("Select More",      "Select", Grow,  Edit, () => K("Ctrl+Numpad +", "Ctrl+Up", null)),
            new("Select Less",      "Select", Shrink, Edit, () => K("Ctrl+Numpad -", "Down", null)),
            new("Select Linked",    "Select", SelectLinked, Edit, () => "Ctrl+L"),
            new("Select Edge Loops","Select", Loop, Edit),
            new("Select Edge Rings","Select", Ring, Edit),
            new("Make Planar (best-fit plane)", "Edit Poly", () => MakePlanar(-1), Edit),
            new("Preserve UVs (on / off)", "Edit Poly", () => { Settings.PreserveUVs = !Settings.PreserveUVs; Settings.Save(); SetStatus("Preserve UVs " + (Settings.PreserveUVs ? "on" : "off")); }, Edit),
            new("Make Planar X", "Edit Poly", () => MakePlanar(0), Edit),
            new("Make Planar Y", "Edit Poly", () => MakePlanar(1), Edit),
            new("Make Planar Z (level the vertices)", "Edit Poly", () => MakePlanar(2), Edit),

            // Object.
            new("Duplicate",        "Object", () => { if (BlenderKeymap) DuplicateAndGrab(false); else CloneSelection(false); },  () => Selected.Count > 0, () => K("Shift+D", "Ctrl+D", null)),
            new("Instance (linked duplicate)", "Object", () => CloneSelection(true),  () => Selected.Count > 0, () => K("Alt+D", "")),
            new("Sculpt Mode",      "Object", ToggleSculptMode, () => Current != null, () => ""),
            new("Timeline (animation)", "Animation", ToggleTimeline),
            new("Insert Keyframe (location, rotation, scale)", "Animation", () => InsertKeyframe("LocRotScale")),
            new("Key camera", "Animation", KeyCamera),
            new("Import animation (.ycd)", "Animation", ImportYcdDialog),
            new("Export animation (.ycd)", "Animation", ExportYcdDialog),
            new("Run Python Script", "Tools", RunScriptDialog, () => true, () => ""),
            new("Make Unique",      "Object", MakeUniqueSelection, () => SelObjects().Any(o => o.InstanceKey != null), () => ""),
            new("Select Instances", "Object", () => SelectInstances(null), () => Current?.InstanceKey != null, () => ""),
            new("Delete",           "Object", DeleteSelection, () => Selected.Count > 0, () => K("X", "Del", null)),
            new("Join",             "Object", JoinSelected, () => Selected.Count > 1,   () => K("Ctrl+J", "")),
            // Cut a door / window hole straight through a wall: trace the opening on it.
            new("Wall Opening: cut a door / window (trace it on the wall)", "Object", StartOpeningTool, () => Current != null),
            new("Clean Up: fewer edges, same shape (flat areas merged, straight points removed)", "Object", CleanUpSelected, () => Current != null),
            new("Hide Selected",    "Object", HideSelection, null, () => K("H", "Ctrl+H", null)),
            new("Hide Unselected",  "Object", HideUnselected, null, () => "Shift+H"),
            new("Reveal Hidden",    "Object", UnhideAll, null, () => "Alt+H"),
            new("Local View (isolate)", "View", () => IsolateSelection(false), null, () => K("Numpad /", "Shift+I", null)),
            new("Scan: copy the block-out prompt for AI (MCP)", "Object", CopySplatBlockoutPrompt, () => Scene.Objects.Any(IsSplat)),
            new("Apply Rotation & Scale", "Object", ResetXForm, HasObj, () => K("Ctrl+A", "")),
            new("Origin to Geometry",     "Object", CenterPivot,  HasObj),
            new("Origin to Base",         "Object", PivotToBase,  HasObj),
            new("Origin to 3D Cursor",    "Object", OriginToCursor, HasObj),

            new("Toggle Edit Mode", "Mode", ToggleEditMode, HasObj, () => K("Tab", "1 / 4")),
            new("Vertex Select", "Mode", () => SetLevelDirect(SubObject.Vertex),  HasObj, () => "1"),
            new("Edge Select",   "Mode", () => SetLevelDirect(SubObject.Edge),    HasObj, () => "2"),
            new("Poly Select",   "Mode", () => SetLevelDirect(SubObject.Polygon), HasObj, () => "3"),
            new("Element Select","Mode", () => SetLevelDirect(SubObject.Element), HasObj, () => K("4", "")),

            new("Extrude",        "Mesh", () => BeginModal(ModalKind.Extrude),  Edit, () => K("E", "Ctrl+E", null)),
            new("Inset Faces",    "Mesh", () => BeginModal(ModalKind.Inset),    Edit, () => "I"),
            new("Loop Cut",       "Mesh", () => BeginModal(ModalKind.LoopCut),  Edit, () => K("Ctrl+R", "Alt+C", null)),
            new("Fill / Make Face","Mesh", MakeFace, Edit, () => K("F", "")),
            new("Fill Holes",     "Mesh", Cap, Edit),
            new("Subdivide",      "Mesh", Tessellate, Edit),
            new("Flip Normals",   "Mesh", FlipFaces, HasObj),
            new("Recalculate Normals Outside", "Mesh", () => RecalcNormals(false), HasObj, () => K("Shift+N", "")),
            new("Recalculate Normals Inside",  "Mesh", () => RecalcNormals(true),  HasObj, () => K("Ctrl+Shift+N", "")),
            new("Separate Selection", "Mesh", () => DetachFaces(asClone: false), Edit, () => K("P", "")),
            new("Connect",        "Mesh", ConnectEdges, Edit),
            new("Dissolve",       "Mesh", MaxRemove, Edit, () => K("Ctrl+X", "Ctrl+Del", null)),
            new("Merge by Distance", "Mesh", () => Weld(weldT), HasObj),
            new("Smooth by Angle","Mesh", () => AutoSmooth(autoSmoothA), HasObj),
            new("Shade Flat",     "Mesh", ClearSmoothing, HasObj),
            new("Smart UV Project (unwrap)", "UV", SmartUv, HasObj),
            new("UV Editor (move islands, pack, texel density)", "UV", OpenUvEditor, HasObj),
            new("Chamfer / Bevel edges", "Mesh", () => BeginModal(ModalKind.Chamfer), HasObj, () => "Ctrl+B"),
            new("Knife (cut along a line)", "Mesh", () => BeginModal(ModalKind.Knife), HasObj, () => K("K", "Shift+K", null)),
            new("QuickSlice (slice the whole mesh along a line)", "Mesh", () => BeginModal(ModalKind.QuickSlice), HasObj, () => ""),
            new("Target Weld (click a vertex, then the one to weld it onto)", "Mesh", () => BeginModal(ModalKind.TargetWeld), HasObj, () => ""),
            new("Rectangle (shape)", "Create", () => CreateShapeKind(1), () => true, () => ""),
            new("Circle (shape)",    "Create", () => CreateShapeKind(2), () => true, () => ""),
            new("Arc (shape)",       "Create", () => CreateShapeKind(3), () => true, () => ""),
            new("Bone (Skin; with a bone selected: continue the chain)", "Create", () => AddBone(), () => true, () => ""),
            new("Bridge (2 faces or 2 edge loops)", "Mesh", Bridge, HasObj),
            new("Boolean Union",     "Object", () => Boolean(Csg.Op.Union),     () => Selected.Count > 1),
            new("Boolean Subtract (cut the others out of the active)", "Object", () => Boolean(Csg.Op.Subtract), () => Selected.Count > 1),
            new("Boolean Intersect", "Object", () => Boolean(Csg.Op.Intersect), () => Selected.Count > 1),

            new("Snap to vertex (on / off)", "View", () => { SnapVertexT = !SnapVertexT; if (SnapVertexT) Snap = true; }),
            new("Snap to edge (on / off)",   "View", () => { SnapEdge     = !SnapEdge;   if (SnapEdge)     Snap = true; }),
            new("Snap to face (on / off)",   "View", () => { SnapFace     = !SnapFace;   if (SnapFace)     Snap = true; }),

            // GTA V.
            new("Create Drawable (GIMS: game meshes under one model)", "GTA", CreateDrawable, () => Selected.Count > 0),
            new("Collision from selection (copy under the Drawable)",  "GTA", CollisionFromSelection, () => Selected.Count > 0),

            // File.
            new("Quick Import / Export menu", "File", () => OpenPopup("quickio")),
            new("Game files browser (GTA V models, native buildings)", "GTA", OpenGameBrowser),
            new("Asset Browser (thumbnails of my models and game props)", "GTA", OpenAssetBrowser),
            new("Import MLO from .ytyp (rooms, portals, entities)",    "GTA", ImportMloDialog),
            new("Open a stream folder in MAP (ymap, ytyp, ydr... like CodeWalker)", "MAP", OpenStreamFolderDialog),
            new("MLO Room Builder (draw the floor plan)", "GTA", OpenRoomBuilder),
            new("Interior AI: describe a place, get a furnished MLO", "GTA", OpenInteriorAi),
            new("Modular interiors: vanilla props library, entity sets, room templates", "GTA", OpenModular),
            new("Send to my FiveM server (export + restart)", "GTA", SendToServer),
            new("Install the FiveM bridge resource", "GTA", InstallBridge),

            // Lights.
            new("Add GTA light (point)", "GTA", () => AddLight(GtaLightKind.Point)),
            new("Add GTA light (spot)",  "GTA", () => AddLight(GtaLightKind.Spot)),

            // Export, using the remembered settings.
            new("Export Selected as GTA .ydr", "File", () => QuickExport(".ydr", all: false), () => Selected.Count > 0),
            new("Export Selected as GTA .yft (physical)", "File", () => QuickExport(".yft", all: false), () => Selected.Count > 0),
            new("Export Selected as .glb", "File", () => QuickExport(".glb", all: false), () => Selected.Count > 0),
            new("Export Scene as .glb","File", () => QuickExport(".glb", all: true)),

            // UV.
            new("Cube Projection (box map)", "UV", () => BoxMap(boxTile, boxMapWorld), HasObj),

            // View / tools.
            new("Frame Selected", "View", () => FrameSelection(), null, () => K("Numpad .", "F")),
            new("Frame All", "View", () => FrameAll(), null, () => K("Home", "A")),
            new("Top View",          "View", () => Viewports[ActiveViewport].Camera.SetView(ViewKind.Top),   null, () => K("Numpad 7", "F3")),
            new("Front View",        "View", () => Viewports[ActiveViewport].Camera.SetView(ViewKind.Front), null, () => K("Numpad 1", "F1")),
            new("Right View",        "View", () => Viewports[ActiveViewport].Camera.SetView(ViewKind.Right), null, () => K("Numpad 3", "F2")),
            new("Perspective / Orthographic",  "View", () => ToggleOrtho(Viewports[ActiveViewport].Camera),  null, () => K("Numpad 5", "")),
            new("Toggle Wireframe",   "View", () => { var vv = Viewports[ActiveViewport]; vv.WireframeOnly = !vv.WireframeOnly; }, null, () => K("Shift+Z", "Alt+W", "F3")),
            new("Toggle Quad View",   "View", () => Maximized = !Maximized, null, () => K("Ctrl+Alt+Q", "")),
            new("Toggle Sidebar (Properties)", "View", () => ShowPanel = !ShowPanel, null, () => K("N", "Ctrl+]")),
            new("Toggle Outliner",    "View", () => ShowExplorer = !ShowExplorer, null, () => K("T", "Ctrl+[")),
            new("GTA Panel", "GTA", () => HubOpen = !HubOpen, null, () => "F10"),
            new("MLO Builder (rooms, portals)", "GTA", () => OpenHub(2)),
            new("GTA Object Properties", "GTA", () => { propTab = PropTab.Gta; ShowPanel = true; }),
            new("Check Scene for GTA", "GTA", RunGtaChecks),
            new("Animation (YCD)", "GTA", () => OpenHub(9)),
            new("Solrotix Tools", "GTA", () => OpenHub(8)),
            new("Tripo: AI 3D model", "Tripo", () => { propTab = PropTab.Tripo; ShowPanel = true; }),

            // Solrotix Paint.
            new("Solrotix Paint", "Paint", () => { propTab = PropTab.Paint; ShowPanel = true; }),
            new("Solrotix Paint: layers, masks, filters", "Paint", () => { propTab = PropTab.Paint; paintTab = 1; ShowPanel = true; }),
            new("Solrotix Paint: bake high-poly to low-poly", "Paint", () => { propTab = PropTab.Paint; paintTab = 2; ShowPanel = true; }),
            new("Solrotix Paint: export textures (DDS, PNG, TGA, Sollumz)", "Paint", () => { propTab = PropTab.Paint; paintTab = 3; ShowPanel = true; }),
            new("Solrotix Paint: vertex colour brush", "Paint", () => { propTab = PropTab.Paint; paintTab = 0; ShowPanel = true; SetPaintTool(PaintTool.VertexColour); }),
            new("Solrotix Paint: fill tool", "Paint", () => { propTab = PropTab.Paint; paintTab = 0; ShowPanel = true; SetPaintTool(PaintTool.Fill); }),
            new("Solrotix Paint: clone tool", "Paint", () => { propTab = PropTab.Paint; paintTab = 0; ShowPanel = true; SetPaintTool(PaintTool.Clone); }),
            new("Solrotix Materials (GTA texture library)", "Material", () => OpenLibrary(LibraryAction.Browse)),
            new("Material Editor", "Material", () => materialEditorOpen = true),
        };

        // The Add > primitives — one shortcut/palette command each.
        foreach (CreateKind k in Enum.GetValues<CreateKind>())
        {
            // CreateKind.None is excluded, so the generated commands cover every other CreateKind
            // value and no "Add" entry is made for None.
            if (k == CreateKind.None) continue;
            // The lambda captures kk, a variable scoped to this iteration. Each command therefore
            // adds the kind it was built for: the command made for the third value adds that
            // value, not the last one the loop visited.
            CreateKind kk = k;
            // Each label is "Add " plus KindLabel of the kind, and each entry goes under the "Add"
            // menu. Available is null and every entry gets the same shortcut delegate,
            // K("Shift+A", ""). Commands are appended in the order Enum.GetValues returns the
            // values, after all the fixed entries above.
            list.Add(new("Add " + KindLabel(kk), "Add", () => AddPrimitive(kk),
                null, () => K("Shift+A", "")));
        }

        // One command per catalogue modifier, in catalogue order.
        foreach (var (name, _, make) in Modifier.Catalog)
        {
            // The catalogue tuple is deconstructed into its name and factory, and the middle
            // element is discarded. The factory is copied into a per-iteration local so that each
            // generated command keeps its own delegate.
            Func<Modifier> mk = make;
            // The label is "Add Modifier: " plus the catalogue name, so the palette lists these
            // entries in catalogue order under "Modifiers". Availability is HasObj, which needs
            // only a current object, not edit mode.
            list.Add(new("Add Modifier: " + name, "Modifiers", () =>
            {
                // Current is read when the command runs, not when the list was built. The modifier
                // therefore goes onto whichever object is current at that moment, and that same
                // object is captured by the lambda passed to Do below.
                SceneObject? o = Current;
                // Run can be called without going through Available, so the null case is checked
                // again here. With no current object, nothing is created and the sidebar is left
                // unchanged.
                if (o == null) return;
                // The catalogue factory is called on every run rather than once per list build, so
                // repeated use of the command asks the factory for a modifier each time. The
                // result is created before Do so that its TypeName can form the label passed to
                // Do.
                Modifier mod = mk();
                // The label passed to Do is "Add " followed by the modifier's TypeName, not the
                // catalogue name shown in the menu. The renaming, insertion and Touch calls all
                // run inside the lambda given to Do.
                Do("Add " + mod.TypeName, () =>
                {
                    // The unique name is computed against the stack before the new modifier is
                    // added, so it is only compared with the modifiers already present. For
                    // example, if the stack already holds a modifier with the default name, a
                    // different name is chosen. The result depends only on the current names in
                    // o.Modifiers.
                    mod.Name = ModifierStack.UniqueName(o.Modifiers, mod.Name);
                    // Add puts the modifier on the object's Modifiers collection after all the
                    // existing ones.
                    o.Modifiers.Add(mod);
                    // Touch is called after the stack has changed, and inside the same Do lambda,
                    // so it follows the insertion on every run.
                    o.Touch();
                });
                // The sidebar switches to the Modifiers tab and is made visible after Do has been
                // called. This happens whether or not the object was changed, as long as an object
                // was current.
                propTab = PropTab.Modifiers;
                ShowPanel = true;
            }, HasObj));
        }

        // The fully built list, fixed entries plus generated ones, is stored only here at the end.
        // A call that failed partway would leave the cache empty, and the next call would try
        // again.
        commands = list;
        // The same instance that was just cached is returned, so the first caller and all later
        // callers share one list object.
        return list;
    }

}
