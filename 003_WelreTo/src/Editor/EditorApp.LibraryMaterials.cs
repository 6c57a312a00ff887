/*
 * Connects the texture library to the editor: a picked library material is routed to object
 * assignment, room slots, terrain layers, cube projection, paint fill layers, brush stamps or
 * loose decals, according to libraryAction. Scene materials are created lazily through
 * LibraryMaterial, so each of those paths reuses one scene material per sanitized name and shader.
 * The library is built on a background task whose status, progress, result and error fields are
 * polled each frame by the preferences panel and by a scripted self-test. PrepareLighting runs per
 * frame to collect up to 32 scene lights, refresh cached map lighting and choose a sun-shadow path
 * before handing everything to the renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Gta.Look;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using static WelreTo.UI.Ui;


namespace WelreTo.Editor {

public sealed partial class EditorApp : IDisposable, IAddonHost {
        // ---- Part B library ----
        void LibraryPrimary(LibMaterial m) {
            // Each special action consumes the material and returns; any other action falls
            // through to the plain assignment at the end.
            switch (libraryAction) {
                case LibraryAction.Fill: LibraryFill(m); return;
                case LibraryAction.Stamp: LibraryStamp(m); return;
                case LibraryAction.RoomSlot: {
                        var gm = LibraryMaterial(m);
                        // Only the slot's material id and tile size are stored here, so nothing
                        // changes in the scene until the room is built again.
                        RoomMat[libRoomSlot] = gm.Id;
                        RoomMatTile[libRoomSlot] = m.TileMetres;
                        SetStatus($"{RoomSlotNames[libRoomSlot]}: {gm.Name} (tile {m.TileMetres:0.00} m). Build again to apply.");
                        libraryOpen = false;
                        return;
                    }
                case LibraryAction.TerrainLayer:
                    if (libLayerMat != null) {
                        // The undo snapshot is taken before EnsureLayers and the writes, so
                        // undoing also reverts any layer arrays that EnsureLayers had to create.
                        Undo.Record("Terrain layer", Scene);
                        libLayerMat.EnsureLayers();
                        libLayerMat.Layers[libLayerIndex] = m.Diffuse;
                        libLayerMat.LayerBumps[libLayerIndex] = m.Bump;
                        Dirty = true;
                        SetStatus($"Terrain layer {libLayerIndex + 1}: {m.Name}");
                    }
                    libraryOpen = false;
                    return;
                case LibraryAction.CubeProj: {
                        if (cubeProj != null) {
                            var gm = LibraryMaterial(m);
                            cubeProj.MaterialId = gm.Id;
                            cubeProj.SizeU = cubeProj.SizeV = m.TileMetres;
                            // Lock is set before ApplyCubeProjection, and the U and V sizes are
                            // both set to the material's tile size so the projected texture stays
                            // square.
                            cubeProj.Lock = true;
                            ApplyCubeProjection();
                            SetStatus($"{gm.Name} projected ({m.TileMetres:0.00} m per tile).");
                        }
                        libraryOpen = false;
                        return;
                    }
            }
            LibraryAssign(m);
        }

        /// <summary>
        /// Returns the existing scene material whose sanitized name and shader both match, so
        /// picking the same library entry twice never duplicates it. Only when nothing matches is
        /// an undo step recorded and a new material appended; NextMaterialId is post-incremented,
        /// so the new material takes the current value and the next one gets value plus one.
        /// </summary>
        GtaMaterial LibraryMaterial(LibMaterial m) {
            string name = TextureBank.SafeName(m.Name);
            var existing = Scene.Materials.FirstOrDefault(x => x.Name == name && x.Shader == m.Shader);
            if (existing != null) return existing;
            Undo.Record("Library material", Scene);
            var gm = library.ToGtaMaterial(m, Scene.NextMaterialId++);
            Scene.Materials.Add(gm); return gm;
        }

        void LibraryAssign(LibMaterial m) {
            // With an empty selection it returns before LibraryMaterial, so no scene material is
            // created for nothing.
            if (Selected.Count == 0) { SetStatus("Select objects (or faces in Edit Mode) first."); return; }
            var gm = LibraryMaterial(m);
            AssignMaterial(gm.Id); selectedMaterial = gm.Id;
            SetStatus(gm.Name + " (" + gm.Shader + ") assigned.");
        }


        void ApplyLibToLayer(PaintLayer l, LibMaterial m) {
            l.Name = m.Name; l.Color = Vector3.One;
            // Roughness comes from the spec map, so it is switched on only when the library
            // material has one; height is always switched on.
            l.UseHeight = true; l.UseRough = m.Spec != null;
            l.TexDiffuse = library.TexturePath(m.Diffuse);
            l.TexSpec = library.TexturePath(m.Spec);
            l.TexHeight = library.TexturePath(m.Height);
            l.TileMetres = m.TileMetres; l.Rough = 0.7f;
        }

        void LibraryFill(LibMaterial m) {
            var set = CurSet; if (set == null) return;
            // A Fill layer with no mask covers the whole surface until the user picks a mask.
            var l = new PaintLayer { Kind = LayerKind.Fill, Mask = MaskGen.None };
            ApplyLibToLayer(l, m);
            AddLayer(set, l);
            SetStatus($"Fill layer '{m.Name}' added (tile {m.TileMetres:0.00} m). Set a mask to show it only on edges, cavities, painted areas...");
            // When called with a different libraryAction the library window stays open.
            if (libraryAction == LibraryAction.Fill) libraryOpen = false;
        }

        void LibraryStamp(LibMaterial m) {
            // The diffuse is read through TextureReader with 1024 as its size argument; a null
            // result leaves the brush and tool unchanged.
            var small = TextureReader.Load(library.TexturePath(m.Diffuse), 1024);
            if (small == null) { SetStatus("Could not read " + m.Diffuse); return; }
            paintTool = PaintTool.Decal;
            brush.Erase = false; brush.Mode = BrushMode.Mix;
            brush.Stamp = small; brush.StampName = m.Name; brush.Color = true;
            // make sure there is a decal layer to stamp onto
            var activeSet = CurSet;
            // The property pattern is true when there is no current layer or when it is not a
            // Decals layer, so a Decals layer is added only when needed.
            if (activeSet != null && (activeSet.Current is not { Kind: LayerKind.Decals }))
                AddLayer(activeSet, new PaintLayer { Name = "Decals", Kind = LayerKind.Decals });
            paintMode = true;
            SetStatus("Stamp '" + m.Name + "': click on the model (size = brush size, angle in the Brush panel).");
            if (libraryAction == LibraryAction.Stamp) libraryOpen = false;
        }


        // a loose decal: the material's diffuse texture as a plane projected onto whatever the mouse points at.
        // decal placement mode: left-click projects the decal onto what the cursor points at
        bool DecalPlaceInput(Viewport? hv, bool uiMouse) {
            // The return value tells the caller whether this frame's input was consumed: true
            // while placement is active and a left click or Escape was handled, false when
            // placement is off or the click belongs to UI, Alt navigation or nothing.
            if (decalPlace == null) return false;
            if (ImGui.IsKeyPressed(ImGuiKey.Escape)) { decalPlace = null; SetStatus("Decal placement off"); return true; }
            if (hv == null || uiMouse || Input.Alt || !Input.Pressed(MouseButtons.Left)) return false;
            var ray = RayAt(hv, Input.Mouse);
            var hit = Picking.PickObject(Scene, ref ray);
            // A click that hits nothing still counts as handled, so it does not fall through to
            // selection.
            if (hit is not { } h) return true;
            // The face index is clamped to the last face of the evaluated mesh, and the face
            // normal is turned into world space with the object's world matrix and renormalized,
            // since scaling can change its length.
            var n = Vector3.Normalize(Vector3.TransformNormal(
                h.Object.Evaluated().FaceNormal(Math.Min(h.Face, h.Object.Evaluated().Faces.Count - 1)),
                h.Object.World));
            PlaceDecal(decalPlace, h.Point, n);
            return true;
        }


        void PlaceDecal(LibMaterial m, Vector3 point, Vector3 n) {
            var gm = LibraryMaterial(m);
            // preserve the texture's own proportions
            float aspect = 1f;
            var dds = library.TexturePath(m.Diffuse);
            try {
                using var fs = File.OpenRead(dds);
                var h = new byte[20];
                fs.ReadExactly(h);
                // The two header integers at byte offsets 12 and 16 give the ratio; for example
                // 1024 and 512 make aspect 2, so the plane is decalSize wide and twice that long.
                int w = BitConverter.ToInt32(h, 12), hh = BitConverter.ToInt32(h, 16);
                if (hh > 0 && w > 0) aspect = (float)w / hh;
            } catch { }
            var mesh = Primitives.Plane(decalSize, decalSize * aspect, 1, 1, gm.Id);
            foreach (var f in mesh.Faces)
                for (int k = 0; k < f.Count; k++) {
                    var v = mesh.Verts[f.V[k]];
                    // U runs from 0 at X = -decalSize/2 to 1 at X = +decalSize/2, and V is flipped
                    // so the largest Y maps to V 0; dividing Y by decalSize * aspect keeps the
                    // texture unstretched along the longer side.
                    f.UV[k] = new Vector2(v.X / decalSize + 0.5f, 0.5f - v.Y / (decalSize * aspect));
                    f.Col[k] = new Vector4(0, 1, 0, 1);     // mod_color2: the original textures say green
                }
            // orient the plane's +Z (its normal) along the hit normal
            var side = Math.Abs(n.Z) > 0.9f ? Vector3.UnitY : Vector3.UnitZ;
            var tangent = Vector3.Normalize(Vector3.Cross(side, n));
            var bitangent = Vector3.Cross(n, tangent);
            // System.Numerics uses row vectors, so the rows are the images of local X, Y and Z:
            // the plane's +Z ends up along the hit normal and the tangents lie in the surface.
            var rotMat = new Matrix4x4(tangent.X, tangent.Y, tangent.Z, 0,
                bitangent.X, bitangent.Y, bitangent.Z, 0,
                n.X, n.Y, n.Z, 0, 0, 0, 0, 1);
            var rot = Quaternion.CreateFromRotationMatrix(rotMat);
            // Adding, transforming and selecting all happen inside one Do step, so a single undo
            // removes the decal and restores the previous selection.
            Do("Place decal", () => {
                var go = Scene.Add("decal_" + TextureBank.SafeName(m.Name), mesh,
                    point + n * 0.004f, GtaObjectType.Decal);
                go.Rotation = rot;
                go.Gta.NoAutoCollision = true;
                go.Touch();
                Selected.Clear(); Selected.Add(go.Id); ActiveId = go.Id;
            });
            SetStatus($"Decal {m.Name} placed ({decalSize:0.00} m). Click again for another, Esc to stop.");
        }

        // part B: the texture library is built from the user's own copy of GTA V
        // into the app's own library folder; nothing is downloaded.
        static string BuiltLibraryFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "TextureLibrary");
        /// <summary>
        /// True only while a build task exists and has not completed; a finished, failed or
        /// cancelled task counts as not building.
        /// </summary>
        public bool LibraryBuilding => libBuildTask is { IsCompleted: false };
        public void StartLibraryBuild() {
            // Guards against a second concurrent build writing into the same target folder.
            if (LibraryBuilding) return;
            string gta = Settings.GtaFolder;
            if (!GameFiles.LooksLikeGta(gta, out _)) {
                libBuildError = "Set the GTA V folder first (the one with GTA5.exe).";
                return;
            }
            libBuildError = null; libBuildResult = null; libBuildProgress = 0;
            libBuildStatus = "Starting...";
            // A new token source per build, so the Stop button only cancels the current run.
            libBuildCancel = new();
            var ct = libBuildCancel.Token;
            string target = BuiltLibraryFolder;
            // The worker writes libBuildStatus, libBuildProgress, libBuildResult and
            // libBuildError, which the UI reads each frame without locking; the values are plain
            // fields read for display.
            libBuildTask = Task.Run(() => {
                try {
                    var files = game;
                    // An already opened game index is reused; otherwise it is opened with the
                    // stored key, and the key that worked is saved for next time.
                    if (files == null) {
                        libBuildStatus = "Opening the game files...";
                        files = GameFiles.Open(gta, s => libBuildStatus = s, Settings.GtaKey);
                        Settings.GtaKey = GameFiles.CurrentKey; Settings.Save();
                        // keep the game index open for the dictionary/clipboard features afterwards
                        if (game == null) game = files;
                    }
                    var result = LibraryBuilder.Build(files, target,
                        (s, p) => { libBuildStatus = s; libBuildProgress = p; }, ct);
                    libBuildResult = result;
                    Settings.LibraryFolder = target;
                    Settings.Save();
                    // Clearing the loaded library makes the next gallery access load the freshly
                    // built folder.
                    library = null;          // reload the gallery next time
                } catch (OperationCanceledException) {
                    libBuildError = "Stopped. Click again to start over.";
                } catch (Exception ex) { libBuildError = ex.Message; }
            });
        }
        // Preferences > Texture library. The build section doubles as the self-test bench:
        // it builds in the background and the gallery refreshes by itself when it is done.
        void LibraryBuildPanel() {
            Heading("Build from my GTA V");
            TextWrapped("Reads every interior of your own game and makes the texture library from it: " +
                "each material with its normal / spec maps, sorted into floors, walls, ceilings... " +
                "Nothing is downloaded, nothing from the game is shared.");
            string gta = Settings.GtaFolder ?? "";
            bool looks = GameFiles.LooksLikeGta(gta, out bool enh);
            ImGui.SetNextItemWidth(-90);
            // Every edit to the path is saved immediately, and LooksLikeGta runs on each frame, so
            // the found message updates as the user types.
            if (ImGui.InputTextWithHint("##libgta", "C:\\Program Files\\Rockstar Games\\Grand Theft Auto V", ref gta, 400)) {
                Settings.GtaFolder = gta; Settings.Save();
            }
            ImGui.SameLine();
            if (ImGui.Button("Browse##libgta", new(-1, 0))) {
                var f = PickFolder("GTA V folder (with GTA5.exe)");
                if (f != null) { Settings.GtaFolder = f; Settings.Save(); }
            }
            TextDisabled(looks ? enh ? "GTA V Enhanced found." : "GTA V found." : "Pick the folder that contains GTA5.exe.");
            if (LibraryBuilding) {
                ImGui.ProgressBar(libBuildProgress, new(-90, 0), $"{libBuildProgress * 100:0}%");
                ImGui.SameLine();
                if (ImGui.Button("Stop", new(-1, 0))) libBuildCancel?.Cancel();
                TextDisabled(libBuildStatus ?? "");
            } else {
                // BeginDisabled and EndDisabled are both guarded by the same looks value from the
                // top of this frame, so the pair stays balanced.
                if (!looks) ImGui.BeginDisabled();
                if (ImGui.Button(libBuildResult != null ? "Build again" : "Build the library from my game", new(260, 30)))
                    StartLibraryBuild();
                // Registers the button's rectangle under "lib_build" so the self-test can locate
                // and click it.
                TutRect("lib_build");
                if (!looks) ImGui.EndDisabled();
                TextDisabled("Goes into " + BuiltLibraryFolder + ". About 15-20 minutes and 4-5 GB of disk (every interior of the game is read). You can keep working meanwhile.");
            }
            if (libBuildResult != null) Heading("Done: " + libBuildResult);
            if (libBuildError != null) TextColored(new Vector4(1f, 0.45f, 0.4f, 1f), libBuildError);
        }

        // self-test: build the library from the actual game, then browse the gallery the way a
        // user would.
        IEnumerable<object> LibraryBuildTest(string gtaFolder) {
            // A coroutine driven by the test runner: each yielded value pauses it for frames, a
            // screenshot or a condition. The library folder is first pointed at a folder under the
            // temp path so the "library missing" state is captured before building.
            Fresh();
            string keepLibrary = Settings.LibraryFolder;
            Settings.GtaFolder = gtaFolder;
            Settings.LibraryFolder = Path.Combine(Path.GetTempPath(), "no_library_here");
            library = null;
            prefsOpen = true; prefsSection = Array.IndexOf(PrefSections, "Texture library");
            yield return Frames(6);
            yield return Shot("library_missing");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var _ in ClickAt(TutCentre("lib_build"))) yield return _;
            Expect(LibraryBuilding, "the build starts from the button");
            yield return Frames(30);
            yield return Shot("library_building");
            // Waits until the background build finishes, with 60 * 60 as the limit passed to
            // Until.
            yield return Until(() => !LibraryBuilding, 60 * 60);
            Note($"build: {libBuildResult} {libBuildError} ({sw.Elapsed.TotalMinutes:0.0} min)");
            yield return Frames(4);
            EnsureLibrary();
            // The test expects more than 500 materials and at least 80 percent of them with a
            // resolvable diffuse .dds; with 1000 materials, 801 must resolve.
            bool ok = library != null && library.Materials.Count > 500;
            Expect(ok, $"library loaded from {Settings.LibraryFolder}: {library?.Materials.Count ?? 0} materials");
            if (library == null) {
                // When nothing loaded, the user's previous library folder is restored before
                // stopping.
                Settings.LibraryFolder = keepLibrary; library = null;
                prefsOpen = false;
                yield break;
            }
            // Skip(1) leaves out the first category in the list when counting materials per
            // category.
            var cats = MaterialLibrary.Categories.Skip(1).Select(c => $"{c} {library.Materials.Count(m => MaterialLibrary.InCategory(m, c))}");
            Note("categories: " + string.Join(", ", cats));
            int texMatch = library.Materials.Count(m => library.TexturePath(m.Diffuse) != null);
            Expect(texMatch > library.Materials.Count * 0.8, $"{texMatch} / {library.Materials.Count} materials have their diffuse .dds");
            yield return Shot("library_done_prefs");
            prefsOpen = false;
            // Clearing libResultsKey after each category change makes the gallery recompute its
            // results for the new category.
            libraryOpen = true; libCategory = "Floors"; libSearch = ""; libResultsKey = null;
            yield return Frames(40);
            yield return Shot("library_gallery_floors");
            libCategory = "Walls"; libResultsKey = null;
            yield return Frames(40);
            yield return Shot("library_gallery_walls");
            libraryOpen = false;
            // keep what was built: it is real and reusable. The old library folder comes back
            // only when nothing was built.
            if (libBuildResult == null) { Settings.LibraryFolder = keepLibrary; library = null; }
        }

        // ---- lighting every view: GTA V's own scene lights + per-object shadow ----

        /// <summary>Number of scene lights rendered in the viewports this frame.</summary>
        public int ViewLightCount => viewLights.Count;

        /// <summary>True when a sun shadow pass ran this frame (own-shadow, map or Nine Rings).</summary>
        public bool ShadowsRendered { get; private set; }

        /// <summary>
        /// Uses the first three entries of a stored colour array, and falls back to the default
        /// when it is null or shorter than three.
        /// </summary>
        static Vector3 SettingColour(float[]? c, Vector3 def) => c is { Length: >= 3 } ? new(c[0], c[1], c[2]) : def;

        /// <summary>
        /// Sun colour is scaled by SunStrength and the ambient terms by SkyStrength, with the
        /// fourth component multiplied by 1 so it keeps its value.
        /// </summary>
        GtaGlobalLights ScaledLights(GtaGlobalLights l) {
            l.LightDirColour *= new Vector4(SunStrength, SunStrength, SunStrength, 1);
            var s = new Vector4(SkyStrength, SkyStrength, SkyStrength, 1);
            l.NaturalAmbUp *= s; l.NaturalAmbDown *= s; l.LightDirAmbColour *= s;
            return l;
        }

        IEnumerable<Viewport> VisibleViewports() {
            // Up to the first four viewports normally; when maximized, only the active one is
            // drawn and so only it counts.
            if (!Maximized) return Viewports.Take(4);
            return [Viewports[ActiveViewport]];
        }

        /// <summary>
        /// Hidden and empty meshes, and helper types such as lights, shapes, cameras, locators,
        /// foxholes and empties, are left out of the shadow map.
        /// </summary>
        static bool CastsShadow(SceneObject o) => !o.Hidden
            && o.Mesh.Faces.Count > 0
            && o.GtaType is not (GtaObjectType.Light or GtaObjectType.Shape or GtaObjectType.Camera
                or GtaObjectType.Locator or GtaObjectType.Foxhole or GtaObjectType.Empty);

        void PrepareLighting() {
            renderer.FaceFront = SettingColour(Settings.FaceFrontColour, new Vector3(0.19f, 0.36f, 1f));
            renderer.FaceBack = SettingColour(Settings.FaceBackColour, new Vector3(1f, 0.12f, 0.12f));
            renderer.NoCull = FaceOrientation;
            var flags = RenderFlags.None;
            if (Settings.Filmic) flags |= RenderFlags.Filmic;
            if (FaceOrientation) flags |= RenderFlags.FaceOrientation;
            // Scene lights and sun shadows are prepared only when some visible viewport shows
            // material shading without being wireframe-only.
            bool anyShaded = VisibleViewports().Any(v => v.Shading == ShadingMode.Material && !v.WireframeOnly);

            viewLights.Clear();
            if (Settings.ViewportLights && anyShaded) {
                // Hour is truncated and clamped to 0..23 so it can index the 24 bits of TimeFlags.
                int hour = Math.Clamp((int)Hour, 0, 23);
                var eye = Viewports[ActiveViewport].Camera.Eye;
                foreach (var o in Scene.Objects) {
                    if (o.GtaType != GtaObjectType.Light || o.Hidden) continue;
                    // A light object without light data gets default data here, so the rest of the
                    // loop never sees null.
                    var l = o.Gta.Light ??= new();
                    // Interior lighting skips exterior-only lights and exterior lighting skips
                    // interior-only lights.
                    if (InteriorLight ? l.ExteriorOnly : l.InteriorOnly) continue;
                    // Outside, a light shows only if its bit for the current hour is set; at 13:00
                    // bit 13 of TimeFlags must be 1.
                    if (!InteriorLight && ((l.TimeFlags >> hour) & 1) == 0) continue;
                    var world = o.World;
                    // The light points along its local -Z; a degenerate transform, such as a zero
                    // scale, falls back to straight down.
                    var dir = Vector3.TransformNormal(-Vector3.UnitZ, world);
                    dir = dir.LengthSquared() > 1e-12f ? Vector3.Normalize(dir) : -Vector3.UnitZ;
                    // The capsule length is scaled by the largest scale axis, so a non-uniformly
                    // scaled capsule uses its longest stretch.
                    float s = MathF.Max(o.Scale.X, MathF.Max(o.Scale.Y, o.Scale.Z));
                    viewLights.Add(new() {
                        Position = Vector3.Transform(Vector3.Zero, world),
                        Direction = dir,
                        Colour = l.EffectiveColour * l.Intensity * 2.0f,
                        Range = l.Range,
                        HalfLength = l.CapsuleLength * 0.5f * s,
                        CosInner = MathF.Cos(MathF.Min(l.ConeInner, l.ConeOuter) * MathF.PI / 180f),
                        CosOuter = MathF.Cos(MathF.Max(l.ConeInner, l.ConeOuter) * MathF.PI / 180f),
                        FalloffExponent = l.FalloffExponent,
                        Radius = l.Radius,
                        Diffuse = l.DiffuseFactor,
                        Specular = l.NoSpecular ? 0 : l.SpecularFactor,
                        Kind = l.Kind == GtaLightKind.Capsule ? 1 : l.Kind == GtaLightKind.Spot ? 2 : 0
                    });
                }
                // Only 32 lights are passed on: the list is sorted by LightAffinity for the active
                // camera's eye in ascending order and everything after the first 32 is dropped.
                if (viewLights.Count > 32) {
                    viewLights.Sort((a, b) => LightAffinity(a, eye).CompareTo(LightAffinity(b, eye)));
                    viewLights.RemoveRange(32, viewLights.Count - 32);
                }
                if (viewLights.Count > 0) flags |= RenderFlags.SceneLights;
            }

            var lights = ScaledLights(Lights);
            if (MapNrLookOn) {
                // recompute the lighting only when the hour or the look settings change
                if (mapLightHour != Hour || mapLightHdr != (Settings.MapHdr, Settings.MapPhysicalSky)) {
                    var ml = MapLighting.ForHour(Hour, Settings.MapFogDistance);
                    if (Settings.MapHdr) {
                        ml = ml.ForHdr();
                        if (Settings.MapPhysicalSky) ml = ml.WithPhysicalSky();
                    }
                    mapLightBase = ml;
                    mapLightHour = Hour;
                    mapLightHdr = (Settings.MapHdr, Settings.MapPhysicalSky);
                }
                mapLight = mapLightBase;
                lights.LightDir = mapLight.SunDirection;
                flags |= RenderFlags.MapLook;
            }

            ShadowsRendered = false;
            // Sun shadows need shaded views, exterior lighting, a positive strength and a sun more
            // than 0.05 above the horizon in its Z component.
            if (Settings.SunShadows && anyShaded && !InteriorLight && lights.LightDir.Z > 0.05f && ShadowStrength > 0) {
                // the Nine Rings look: a shadow map per cluster, the way R* builds them for map mode
                if (MapNrLookOn) {
                    NrShadows(lights);
                    flags |= RenderFlags.SunShadows;
                    ShadowsRendered = true;
                } else if (MapMode) {
                    // the map keeps one clean map: no interiors, no own-shadow slabs
                    MapShadows(lights);
                    MapCascades(lights);
                    flags |= RenderFlags.SunShadows;
                    ShadowsRendered = true;
                } else {
                CascadesOff();
                // The own-shadow path renders one shadow map for the scene's casters, after
                // switching off the cascades used by the map paths.
                var casters = Scene.Objects.Where(CastsShadow).ToList();
                if (casters.Count > 0) {
                    // cache by scene version + every caster's transform + light + object: a camera spin is free
                    var hc = new HashCode();
                    hc.Add(lights.LightDir);
                    hc.Add(casters.Count);
                    hc.Add(renderer.EditObjectId);
                    foreach (var o in casters) {
                        var w0 = o.World; hc.Add(o.Version); hc.Add(w0.Translation);
                        hc.Add(w0.M11); hc.Add(w0.M22); hc.Add(w0.M12);
                    }
                    var hash = hc.ToHashCode();
                    if (hash != shadowHash) {
                        // frustum fitted to the casters (not the whole scene), so a far map prop can't shrink it to a postage stamp
                        var min = new Vector3(float.MaxValue);
                        var max = new Vector3(float.MinValue);
                        foreach (var sh in casters) {
                            var b = sh.FastWorldBounds();
                            min = Vector3.Min(min, b.Min);
                            max = Vector3.Max(max, b.Max);
                        }
                        var center = (min + max) * 0.5f;
                        // Half the box diagonal is the light-space radius, never below 1 m.
                        float r = MathF.Max((max - min).Length() * 0.5f, 1f);
                        // Above 160 m the box is recentred on the camera target and clamped, so
                        // far-off casters fall outside the map rather than spreading its texels
                        // thin.
                        if (r > 160) {
                            // an outlying worldmap prop blows the box up: centre on what the camera looks at
                            center = Viewports[ActiveViewport].Camera.Target;
                            r = 160;
                        }
                        var up = MathF.Abs(lights.LightDir.Z) > 0.98f ? Vector3.UnitY : Vector3.UnitZ;
                        // The light camera sits 2r back along the sun direction, and the depth
                        // range 0.05 to 4r covers the whole sphere of radius r around the centre.
                        var lv = Matrix4x4.CreateLookAt(center + lights.LightDir * r * 2, center, up);
                        var lp = Matrix4x4.CreateOrthographicOffCenter(-r, r, -r, r, 0.05f, r * 4);
                        shadowVP = lv * lp;
                        // World size of one texel for a 4096-wide map; at r = 160 it is 320 /
                        // 4096, about 0.078 m.
                        shadowTexel = 2 * r / 4096;
                        renderer.RenderShadows(Scene, casters, shadowVP, lights, double.MaxValue, null);
                        shadowHash = hash;
                    }
                    flags |= RenderFlags.SunShadows;
                    ShadowsRendered = true;
                }
                }
            } else { shadowHash = 0;
                // With the Nine Rings look active but shadows off, the existing slices are handed
                // to the renderer with false.
                if (MapNrLookOn && nrSlices != null) renderer.SetMapShadows(nrSlices, false);
            }

            // The shadow matrix and texel size are passed every frame, including frames where no
            // shadow pass ran and the flags leave out SunShadows.
            renderer.SetLights(viewLights, flags, shadowVP, shadowTexel, ShadowStrength);
        }
}
}
