using System.Numerics;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>The level-of-detail world index, built once in the background by
    /// PumpWorldEntities; null until that build finishes.</summary>
    WorldEntities? worldEnts;

    /// <summary>Turns, flips or scales the corners the UV tools work on around the centre of
    /// their box, as one undo step.</summary>
    private void UvTransform(string name, Matrix3x2 t)
    {
        var m = Current?.Mesh; if (m == null) return;
        var pool = CornerPool().ToList();
        var (lo, hi) = CornerBounds(m, pool);
        Hist(name, () => CornerTransform(m, pool, UvTools.Around((lo + hi) * 0.5f, t)));
    }

    /// <summary>Fits the box of the corners the UV tools work on into 0..1, keeping its
    /// aspect ratio (the margin of UvTools.Fit01).</summary>
    private void UvFit()
    {
        var m = Current?.Mesh; if (m == null) return;
        var pool = CornerPool().ToList();
        var (lo, hi) = CornerBounds(m, pool); var sz = hi - lo;
        const float margin = 0.01f;
        float s = (1 - 2 * margin) / MathF.Max(MathF.Max(sz.X, sz.Y), 1e-6f);
        CornerTransform(m, pool, Matrix3x2.CreateTranslation(-lo) * Matrix3x2.CreateScale(s) * Matrix3x2.CreateTranslation(margin, margin));
    }

    /// <summary>Starts a UV move (0), rotate (1) or scale (2) of the picked corners, free or on
    /// one axis (0 = U, 1 = V), as a modal (G / R / S) or as a handle drag. It records the one
    /// history entry that a cancel takes back, and the UVs it starts from.</summary>
    private void startXform(int mode, int axis, bool modal)
    {
        var o = Current; if (o == null) return;
        var m = o.Mesh;
        var corners = SelCorners(m, SubSel(o).Faces);
        if (corners.Count == 0) return;
        Undo.Record(mode == 0 ? "UV move" : mode == 1 ? "UV rotate" : "UV scale", Scene, false);
        var (lo, hi) = CornerBounds(m, corners);
        uvXfMode = mode; uvXfAxis = axis; uvXfModal = modal;
        uvXfCorners = corners; uvXfPivot = (lo + hi) * 0.5f; uvXfMouse0 = ImGuiNET.ImGui.GetIO().MousePos;
        uvXfStart = corners.Select(k => (int)(k >> 8)).Distinct().Where(f => f < m.Faces.Count)
            .Select(f => (f, (Vector2[])m.Faces[f].UV.Clone())).ToList();
    }

    /// <summary>A world point in window pixels of the viewport; false when it is behind the camera.</summary>
    private static bool Proj(Vector3 world, out Vector2 screen, Viewport vp)
    {
        bool ok = vp.Project(world, out var local);
        screen = vp.ToScreen(local);
        return ok;
    }

    /// <summary>The world-aligned box (min, max) of a base-game prop, its local box turned and placed.</summary>
    private static (Vector3, Vector3) bic(WelreTo.Core.Tools.Modular.VanillaEntity e)
    {
        var (mn, mx, minZ, maxZ) = WelreTo.Core.Tools.Interior.PropCatalogue.Footprint(e.Position, e.Rotation, e.BoxMin, e.BoxMax);
        return (new Vector3(mn, minZ), new Vector3(mx, maxZ));
    }

    /// <summary>Moves the picked UV corners by (du, dv).</summary>
    private void UvNudge(float du, float dv)
    {
        var o = Current; if (o == null) return;
        CornerTransform(o.Mesh, SelCorners(o.Mesh, SubSel(o).Faces), Matrix3x2.CreateTranslation(du, dv));
    }

    /// <summary>Packs the islands of the faces under the given corners into 0..1.</summary>
    private void UvPack(Func<IEnumerable<long>> corners)
    {
        var m = Current?.Mesh; if (m == null) return;
        UvTools.Pack(m, corners().Select(k => (int)(k >> 8)).Where(f => f < m.Faces.Count).Distinct().ToList());
    }

    /// <summary>Scales each island of the selected faces to the texel density, at the UV editor's texture size.</summary>
    private void UvTexelDensity(float target)
    {
        var o = Current; if (o?.Mesh == null) return;
        UvTools.SetDensity(o.Mesh, SelFaces().ToList(), target, uvTexSize, o.World);
    }

    /// <summary>Smart UV Project of the whole mesh, as a DoMesh step (the panels' default angle and margin).</summary>
    private static void SmartUvProject(SceneObject o, PolyMesh m, PolySelection s) => UvUnwrap.SmartProject(m);

    /// <summary>Runs an extrude, inset, chamfer or connect again from the mesh and selection it
    /// started with: <paramref name="value"/> metres, <paramref name="repeat"/> steps (each step
    /// extrudes or insets the faces the last one left), <paramref name="segments"/> for chamfer and
    /// connect. The object takes the result; the undo step stays the one taken when the op began.</summary>
    private void RunMeshOp(ModalKind kind, SceneObject obj, PolyMesh baseMesh, PolySelection baseSel, float value, int repeat, int segments)
    {
        if (obj == null || baseMesh == null || baseSel == null) return;
        var m = baseMesh.Clone();
        var s = baseSel.Clone();
        switch (kind)
        {
            case ModalKind.Extrude:
                for (int i = 0; i < Math.Max(1, repeat); i++) MeshOps.ExtrudeFaces(m, s.Faces, value);
                break;
            case ModalKind.Inset:
                for (int i = 0; i < Math.Max(1, repeat); i++) MeshOps.InsetFaces(m, s.Faces, value);
                break;
            case ModalKind.Chamfer:
                MeshOps.ChamferEdges(m, s.Edges, value, segments);
                s.Edges.Clear();        // the chamfered edges are gone from the mesh
                break;
            case ModalKind.Connect:
                s.Edges = MeshOps.ConnectEdges(m, s.Edges, segments);
                break;
            default:
                return;
        }
        obj.Mesh = m;
        subSel[obj.Id] = s;
        obj.Touch();
        Dirty = true;
        if (modal.Kind == kind && ReferenceEquals(modal.Obj, obj))
            modal.Header = kind == ModalKind.Chamfer ? $"Chamfer {value:0.000} m, {segments} segment(s)   wheel / Page Up / Page Down"
                : $"{kind} {value:0.000} m";
    }

    /// <summary>Keeps the confirmed extrude, inset or chamfer for the Adjust Last Operation panel.</summary>
    private void RememberMeshOp()
    {
        if (modal.Obj == null || modal.BaseMesh == null) return;
        lastMeshOp = new LastMeshOp
        {
            Kind = modal.Kind, Obj = modal.Obj, BaseMesh = modal.BaseMesh, BaseSel = modal.BaseSel,
            Value = float.IsNaN(modal.LastValue) ? 0f : modal.LastValue,
            Segments = modal.Kind == ModalKind.Chamfer ? chamferSegments : 1, Version = modal.Obj.Version
        };
    }

    /// <summary>The four room material slots of RoomMat: the faces sorted by their normal
    /// (floor, walls, ceiling), then the skirting.</summary>
    static readonly string[] RoomSlotNames = { "Floor", "Walls", "Ceiling", "Skirting" };

    /// <summary>The window point of a frame on the dope sheet's ruler, as it was last drawn.</summary>
    private Vector2 RulerAt(float frame)
    {
        var (fx0, fx1, y) = dopeRuler;
        float span = MathF.Max(1f, Anim.End - Anim.Start);
        return new Vector2(fx0 + (frame - Anim.Start) / span * (fx1 - fx0), y);
    }

    /// <summary>Composes the wall's texture set again and sends all of it to the graphics card, so a
    /// layer setting changed in code shows at once.</summary>
    private void RefreshWall(SceneObject wall, TextureSet ts)
    {
        ts.Refresh(true);
        UploadPaint(wall, ts, true);
    }

    /// <summary>A brush stroke of radius <paramref name="r"/> painted straight into the current layer,
    /// across the face of the wall that looks at the camera at half its height, one step a frame.</summary>
    private IEnumerable<object> WallStroke(SceneObject wall, Camera cam, int frames, float r)
    {
        var ts = wall.Paint?.Cur;
        if (ts == null || !PrepareStroke(wall, ts)) yield break;
        var (mn, mx) = wall.WorldBounds();
        bool front = cam.Eye.Y < (mn.Y + mx.Y) * 0.5f;
        float y = front ? mn.Y : mx.Y, z = (mn.Z + mx.Z) * 0.5f;
        var n = front ? -Vector3.UnitY : Vector3.UnitY;
        float x0 = mn.X + r, x1 = mx.X - r;
        var prev = new Vector3(x0, y, z);
        for (int i = 0; i <= frames; i++)
        {
            var p = new Vector3(x0 + (x1 - x0) * i / Math.Max(1, frames), y, z);
            StampAll(wall, ts, p, n, r, prev);
            prev = p;
            UploadPaint(wall, ts, false);
            yield return Frames(1);
        }
        UploadPaint(wall, ts, true);
    }

    /// <summary>How new the archive of a map document is, the way the game files rank a copy:
    /// update 3, a DLC patch 2, another DLC pack 1, the base game (or an unknown map) 0.</summary>
    private int bhg(string docName)
    {
        var p = (world?.Find(docName)?.Path ?? "").ToLowerInvariant().Replace('\\', '/');
        if (p.StartsWith("update/")) return 3;
        if (p.Contains("dlcpacks")) return p.Contains("patch") ? 2 : 1;
        return 0;
    }

    /// <summary>The view-projection the map draws were last gathered for (with gatherVp and gatherFrame).</summary>
    Matrix4x4 gatherViewProj;

    /// <summary>The state of the map's HD streaming as the tour waits on it.</summary>
    private readonly record struct MapStreamState(bool Active);

    /// <summary>Streaming is active while it is switched on over a game map, not handed to the map
    /// engine, and the streaming pass has run within the last second (it pauses while the camera flies).</summary>
    private MapStreamState mapStream => new(MapStream && world != null && !MapEngineOn && ImGuiNET.ImGui.GetTime() - mapLastStream < 1.0);

    /// <summary>Open map documents changed: the backdrop objects that step aside for them are worked
    /// out again (by FarSteppedAside, on its next call).</summary>
    private void UpdateBackdropHidden() => backdropHiddenDirty = true;

    /// <summary>Takes in the ymaps the backdrop task has opened: every entity on a level from the
    /// backdrop level up to 4 becomes a backdrop object (ids counting down from -1,000,000), drawn with
    /// its archetype's shared model, with its LOD distances and the link to its LOD parent that
    /// FarLodVisible reads.</summary>
    private void PumpBackdrop()
    {
        bool took = false;
        while (backdropIn.TryDequeue(out var doc))
        {
            took = true;
            backdropMaps++;
            uint own = doc.NameHash != 0 ? doc.NameHash : MapDocument.Hash(doc.Name);
            foreach (var e in doc.Entities)
            {
                if (e.LodLevel < Math.Max(backdropLevel, 1) || e.LodLevel > 4) continue;
                ArchSlot slot = Slot(e.ArchetypeHash, e.Archetype);
                SceneObject o = new()
                {
                    Id = backdropNextId--,
                    Name = e.DisplayName,
                    Mesh = slot.Mesh,
                    Position = e.Position,
                    Rotation = e.Rotation,
                    Scale = new(e.Scale.X, e.Scale.X, e.Scale.Z),
                    InstanceKey = "map:" + e.ArchetypeHash.ToString("X8"),
                };
                backdrop.Add(o);
                farInfo[o.Id] = new FarInfo { LodDist2 = e.LodDist * e.LodDist, ChildLodDist2 = e.ChildLodDist * e.ChildLodDist, Level = e.LodLevel };
                farByIndex[(own, e.Index)] = o.Id;
                // Flag bit 3: the LOD parent lives in the parent ymap, else in this one.
                if (e.ParentIndex >= 0)
                    farLinks.Add((o.Id, (e.Flags & 8) != 0 && doc.ParentHash != 0 ? doc.ParentHash : own, e.ParentIndex));
            }
        }
        if (!took) return;
        ResolveFarLinks();
        backdropHiddenDirty = true;
        farCountTime = -10;
    }

    /// <summary>Puts the material the pipette copied on the selected faces (or the selected objects).</summary>
    private void PasteMaterial()
    {
        if (copiedMaterial < 0 || !Scene.Materials.Any(m => m.Id == copiedMaterial))
        { SetStatus("Paste: nothing copied yet. Turn the pipette on (I) and click a face first."); return; }
        AssignMaterial(copiedMaterial);
    }

    /// <summary>The Paste button beside the pipette.</summary>
    private void PasteMaterialButton(string id, float size)
    {
        if (ImGuiNET.ImGui.Button("P##" + id, new Vector2(size, size))) PasteMaterial();
        TutRect(id);
        WelreTo.UI.Theme.Tip("Paste: puts the material the pipette copied on the selected faces (or objects).");
    }

    /// <summary>Opens the cube projection panel on the selection: the selected polygons of the current
    /// object in Polygon or Element mode, every face of each selected object otherwise.</summary>
    private void StartCubeProjection()
    {
        var cp = new CubeProjState();
        foreach (var o in SelObjects())
        {
            if (o.Mesh == null) continue;
            bool faces = o == Current && Level is SubObject.Polygon or SubObject.Element && SubSel(o).Faces.Count > 0;
            cp.Targets.Add((o.Id, faces ? new HashSet<int>(SubSel(o).Faces) : new HashSet<int>()));
        }
        if (cp.Targets.Count == 0) { SetStatus("Select objects or polygons for the cube projection."); return; }
        cubeProj = cp;
    }

    /// <summary>The corners of a face whose terrain layer (colour 1, see VertexPaint.LayerColour) is
    /// texture 2, 3 or 4, not the base texture 1.</summary>
    private static int PaintedCorners(Face f) => f.Col1?.Count(c => c.Y > 0.5f || c.Z > 0.5f) ?? 0;

    /// <summary>Preferences: a key of your own for any command (Settings.CustomKeys). Set records the
    /// next key pressed, with Ctrl / Shift / Alt (KeyCaptureFrame); Clear frees it.</summary>
    private void PrefsCustomKeys()
    {
        WelreTo.UI.Ui.Heading("My keys");
        WelreTo.UI.Ui.TextDisabled(keyCapture != null
            ? $"Press the key for \"{keyCapture}\" (Esc keeps it as it was)."
            : "Set: the next key you press (with Ctrl / Shift / Alt) runs the command.");
        if (!ImGuiNET.ImGui.BeginTable("##mykeys", 3, ImGuiNET.ImGuiTableFlags.RowBg | ImGuiNET.ImGuiTableFlags.ScrollY, new Vector2(0, 200)))
            return;
        foreach (var cmd in Commands())
        {
            ImGuiNET.ImGui.TableNextRow();
            ImGuiNET.ImGui.TableNextColumn(); WelreTo.UI.Ui.Text(cmd.Label);
            ImGuiNET.ImGui.TableNextColumn();
            bool has = Settings.CustomKeys.TryGetValue(cmd.Label, out var combo);
            WelreTo.UI.Ui.Text(has ? combo! : "");
            ImGuiNET.ImGui.TableNextColumn();
            ImGuiNET.ImGui.PushID(cmd.Label);
            if (ImGuiNET.ImGui.SmallButton(keyCapture == cmd.Label ? "..." : "Set")) keyCapture = cmd.Label;
            if (has)
            {
                ImGuiNET.ImGui.SameLine();
                if (ImGuiNET.ImGui.SmallButton("Clear")) { Settings.CustomKeys.Remove(cmd.Label); Settings.Save(); }
            }
            ImGuiNET.ImGui.PopID();
        }
        ImGuiNET.ImGui.EndTable();
    }

    /// <summary>One sculpt dab of the current brush where the brush circle stands (sculptHover), as a
    /// click in the view makes it.</summary>
    private void SculptStamp(SceneObject o)
    {
        if (!sculptHover.Hit) return;
        EnsureSculptSession(o);
        Matrix4x4.Invert(o.World, out var inv);
        var p = Vector3.Transform(sculptHover.P, inv);
        var n = Vector3.Normalize(Vector3.TransformNormal(sculptHover.N, inv));
        sculptSession!.Dab(p, n, CurrentSculptSettings(o), 1f);
        AfterDab(o);
    }

    /// <summary>The properties of a scan (Gaussian splats): its look, its crop box, and the tools that
    /// stand it upright, square it to X / Y and give it its real size.</summary>
    private void SplatPanel(SceneObject o)
    {
        if (!WelreTo.UI.Ui.Header("Scan", Open)) return;
        var s = o.Splat ??= new SplatLook();
        bool changed = false;
        ImGuiNET.ImGui.SetNextItemWidth(-90); changed |= ImGuiNET.ImGui.SliderFloat("Splat size", ref s.Size, 0.1f, 3f);
        ImGuiNET.ImGui.SetNextItemWidth(-90); changed |= ImGuiNET.ImGui.SliderFloat("Opacity", ref s.Opacity, 0f, 1f);
        ImGuiNET.ImGui.SetNextItemWidth(-90); changed |= ImGuiNET.ImGui.SliderFloat("Brightness", ref s.Brightness, 0.1f, 3f);
        ImGuiNET.ImGui.SetNextItemWidth(-90); changed |= ImGuiNET.ImGui.SliderFloat("Clean haze", ref s.MinOpacity, 0f, 0.5f);
        WelreTo.UI.Theme.Tip("Splats fainter than this are left out: floaters and haze go.");
        if (ImGuiNET.ImGui.Checkbox("Crop to box", ref s.Crop))
        {
            changed = true;
            if (s.Crop && s.CropMin == s.CropMax) (s.CropMin, s.CropMax) = o.WorldBounds();
        }
        ImGuiNET.ImGui.SameLine();
        if (ImGuiNET.ImGui.SmallButton("Fit crop to object")) { (s.CropMin, s.CropMax) = o.WorldBounds(); changed = true; }
        if (changed) Dirty = true;
        float w2 = (ImGuiNET.ImGui.GetContentRegionAvail().X - 4f) / 2f;
        if (ImGuiNET.ImGui.Button("Stand upright", new Vector2(w2, 0))) SplatLevel(o);
        WelreTo.UI.Theme.Tip("The biggest floor found turns level and goes to height 0.");
        ImGuiNET.ImGui.SameLine(0, 4);
        if (ImGuiNET.ImGui.Button("Square to X / Y", new Vector2(w2, 0))) SplatSquare(o);
        WelreTo.UI.Theme.Tip("Turns the scan so its main wall runs along X or Y.");
        if (ImGuiNET.ImGui.Button("Real size (ceiling 2.6 m)", new Vector2(-1, 0))) SplatRealSize(o, 2.6f);
        SplatBlockoutPanel(o, w2);
    }

    /// <summary>Makes the object a barrel: a closed cylinder 0.55 m round and 1.2 m high, standing on
    /// its origin (the radius the barrel films aim their strokes at).</summary>
    private static void ShapeBarrel(SceneObject o)
    {
        o.Mesh = Primitives.Cylinder(0.55f, 1.2f, 32, 4);
        o.Touch();
    }

    /// <summary>The wall tool's stretches so far, in world space.</summary>
    private void WallPreviewLines()
    {
        if (modal.Kind != ModalKind.Wall) return;
        var col = new Vector4(0.95f, 0.6f, 0.2f, 1f);
        var up = new Vector3(0, 0, Params.RoomHeight);
        for (int i = 1; i < wallPts.Count; i++)
        {
            lines.Line(wallPts[i - 1], wallPts[i], col);
            lines.Line(wallPts[i - 1] + up, wallPts[i] + up, col * 0.8f);
        }
        foreach (var p in wallPts) lines.Line(p, p + up, col * 0.8f);
    }

    /// <summary>The wall tool's clicked points, as small squares in the view.</summary>
    private void WallOverlay(ImGuiNET.ImDrawListPtr dl, Viewport vp)
    {
        if (modal.Kind != ModalKind.Wall) return;
        uint col = ImGuiNET.ImGui.ColorConvertFloat4ToU32(new Vector4(0.95f, 0.6f, 0.2f, 1f));
        foreach (var p in wallPts)
            if (vp.Camera.Project(p, vp.W, vp.H, out Vector2 sp, out _))
            { var sc = vp.ToScreen(sp); dl.AddRect(sc - new Vector2(3), sc + new Vector2(3), col); }
    }

    /// <summary>A drawn brush tip's shape in its shelf cell: its alpha sampled on a 16 x 16 grid
    /// (the procedural Round tip, which has no image, as a disc).</summary>
    private static void TipPreview(ImGuiNET.ImDrawListPtr dl, string key, Vector2 p, float cell)
    {
        var tip = BrushTips.Get(key);
        if (tip == null || tip.Width == 0 || tip.Height == 0) { dl.AddCircleFilled(p + new Vector2(cell / 2f), cell * 0.36f, 0xFFE0E0E0u); return; }
        const int n = 16;
        float d = (cell - 6f) / n;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int sx = (2 * x + 1) * tip.Width / (2 * n), sy = (2 * y + 1) * tip.Height / (2 * n);
                uint a = tip.Pixels[(sx + sy * tip.Width) * 4 + 3];
                if (a < 8) continue;
                var q = p + new Vector2(3f + x * d, 3f + y * d);
                dl.AddRectFilled(q, q + new Vector2(d), (a << 24) | 0x00E0E0E0u);
            }
    }

    /// <summary>While a shelf material is previewed on an object (shelfPreview), the outline of the
    /// faces it would take: the region of the face under the drop, in the preview's scope.</summary>
    private void ShelfDropPreviewLines()
    {
        if (shelfPreview.Object < 0 || Scene.Find(shelfPreview.Object) is not { Mesh: { } m } o) return;
        var col = new Vector4(0.3f, 0.85f, 1f, 1f);
        var w = o.World;
        foreach (int fi in Surfaces.Region(m, shelfPreview.Sub, shelfPreview.Scope))
        {
            var v = m.Faces[fi].V;
            for (int k = 0; k < v.Length; k++)
                lines.Line(Vector3.Transform(m.Verts[v[k]], w), Vector3.Transform(m.Verts[v[(k + 1) % v.Length]], w), col);
        }
    }

    /// <summary>Each frame: a download asked for with "Download and install" starts the setup once it
    /// is ready.</summary>
    private void UpdateTick()
    {
        if (!updateInstallWhenReady || updateState != "ready") return;
        updateInstallWhenReady = false;
        InstallUpdate();
    }

    /// <summary>The green Update button at the end of the menu bar while a newer version is offered,
    /// and its window: the version, size and notes, download and install, or later.</summary>
    private void UpdateMenuButton()
    {
        var info = updateAvail;
        if (info == null) return;
        ImGuiNET.ImGui.PushStyleColor(ImGuiNET.ImGuiCol.Button, new Vector4(0.16f, 0.55f, 0.22f, 1f));
        ImGuiNET.ImGui.PushStyleColor(ImGuiNET.ImGuiCol.ButtonHovered, new Vector4(0.2f, 0.68f, 0.28f, 1f));
        bool open = ImGuiNET.ImGui.SmallButton($"Update {info.Version}");
        ImGuiNET.ImGui.PopStyleColor(2);
        TutRect("update_btn");
        if (open) ImGuiNET.ImGui.OpenPopup("Update Landenor");
        if (!ImGuiNET.ImGui.BeginPopupModal("Update Landenor", ImGuiNET.ImGuiWindowFlags.AlwaysAutoResize)) return;
        WelreTo.UI.Ui.Text($"Landenor {info.Version} is available (this copy: {CurrentVersion}).");
        if (info.Size > 0) WelreTo.UI.Ui.TextDisabled($"Download: {info.Size / 1048576.0:0.0} MB");
        if (!string.IsNullOrEmpty(info.Notes)) WelreTo.UI.Ui.Text(info.Notes);
        if (updateState != null) WelreTo.UI.Ui.TextDisabled(updateState);
        bool busy = updateState is "checking" or "downloading";
        if (busy) ImGuiNET.ImGui.BeginDisabled();
        if (ImGuiNET.ImGui.Button("Download and install"))
        {
            updateInstallWhenReady = true;
            if (updateState == "ready") UpdateTick(); else DownloadUpdate();
        }
        if (busy) ImGuiNET.ImGui.EndDisabled();
        ImGuiNET.ImGui.SameLine();
        if (ImGuiNET.ImGui.Button("Later")) ImGuiNET.ImGui.CloseCurrentPopup();
        TutRect("upd_later");
        ImGuiNET.ImGui.EndPopup();
    }

    /// <summary>The rooms of an imported MLO have come in as volumes (and no import is still running).</summary>
    private bool Volumes() => pendingImports.Count == 0
        && Scene.Objects.Any(o => o.GtaType == GtaObjectType.MloRoom && !string.Equals(o.Folder, PlanFolder));

    /// <summary>Builds the drawn plan into the scene, in the room builder's folder, in place of the
    /// last build: an MLO at the plan's origin and heading, an MLO room per plan room (its shell,
    /// named as the room), a portal per passage, then the room materials and the finishing pieces
    /// (their count in finishMade).</summary>
    private void RoomPlanBuild()
    {
        var plan = Scene.Plan;
        finishMade = 0;
        Scene.RemoveObjects(o => o.Folder == PlanFolder);
        if (plan == null) return;
        var built = WelreTo.Core.Tools.RoomPlanBuilder.Build(plan);
        if (!Scene.Folders.Contains(PlanFolder)) Scene.Folders.Add(PlanFolder);
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, plan.Heading * MathF.PI / 180f);
        var origin = new Vector3(plan.OriginX, plan.OriginY, plan.OriginZ);
        Vector3 World(Vector3 p) => origin + Vector3.Transform(p, turn);
        var mlo = Scene.Add("mlo_plan", new PolyMesh(), origin, GtaObjectType.Mlo);
        mlo.Rotation = turn; mlo.Folder = PlanFolder;
        var rooms = new List<SceneObject>();
        foreach (var r in built.Rooms)
        {
            var o = Scene.Add(r.Plan.Name, r.Shell, World(r.Position), GtaObjectType.MloRoom);
            o.Name = r.Plan.Name; o.Rotation = turn; o.Folder = PlanFolder; o.ParentId = mlo.Id;
            rooms.Add(o);
        }
        foreach (var l in built.Links)
        {
            var corners = l.Portal.Select(World).ToArray();
            var centre = corners.Aggregate(Vector3.Zero, (a, b) => a + b) / corners.Length;
            var quad = new PolyMesh();
            foreach (var c in corners) quad.Verts.Add(c - centre);
            quad.Faces.Add(new Face(new[] { 0, 1, 2, 3 }));
            string to = l.B >= 0 ? built.Rooms[l.B].Plan.Name : "outside";
            var portal = Scene.Add($"portal_{built.Rooms[l.A].Plan.Name}_{to}", quad, centre, GtaObjectType.Portal);
            portal.Folder = PlanFolder; portal.ParentId = mlo.Id;
        }
        finishMade = FinishRooms(rooms, PlanFolder);
    }

    /// <summary>USER: faces detached from a box become their own mesh, put in a Drawable; the eye of
    /// that mesh's row hides it, selected from face mode, and with another object selected.</summary>
    private IEnumerable<object> UserDetachEye()
    {
        Fresh(); paintMode = false; SculptMode = false;
        ImGuiBackend.SyntheticInput = true;
        try
        {
            var box = Prim(CreateKind.Box, Vector3.Zero); box.Name = "detach_src";
            SelectOnly(box);
            SetLevel(SubObject.Polygon);
            SubSel(box).Faces.Clear(); SubSel(box).Faces.Add(0); SubSel(box).Faces.Add(1);
            int before = Scene.Objects.Count;
            DetachFaces();
            var part = Scene.Objects.LastOrDefault(o => o.Name.StartsWith("detach_src_detached"));
            Expect(part != null && Scene.Objects.Count == before + 1, $"the faces are detached as their own mesh ({Scene.Objects.Count - before} new)");
            if (part == null) yield break;
            SetLevel(SubObject.Object);
            SelectOnly(part);
            CreateDrawable();
            yield return Frames(4);
            // The Drawable may replace the mesh object, so it is read again by id.
            part = Scene.Find(part.Id)!;

            SelectOnly(part);
            SetLevel(SubObject.Polygon);
            yield return Frames(4);
            foreach (var f in ClickAt(TutCentre("eye:" + part.Id))) yield return f;
            yield return Frames(3);
            part = Scene.Find(part.Id)!;
            Expect(part.Hidden, $"the eye of the selected detached mesh hides it from face mode (hidden {part.Hidden}, level {Level})");
            yield return Shot("user_detach_eye");

            part.Hidden = false;
            SetLevel(SubObject.Object);
            SelectOnly(box);
            yield return Frames(4);
            foreach (var f in ClickAt(TutCentre("eye:" + part.Id))) yield return f;
            yield return Frames(3);
            Expect(Scene.Find(part.Id)!.Hidden, "the eye of the detached mesh hides it while another object is selected");
        }
        finally { ImGuiBackend.SyntheticInput = false; }
    }

    /// <summary>USER: after an undo and a redo the scene holds new copies of the objects; the eye of a
    /// row still hides the object that is in the scene now.</summary>
    private IEnumerable<object> UserEyeAfterUndo()
    {
        Fresh(); paintMode = false; SculptMode = false;
        ImGuiBackend.SyntheticInput = true;
        try
        {
            var box = Prim(CreateKind.Box, Vector3.Zero); box.Name = "undo_eye_box";
            SelectOnly(box);
            Do("Move", () => box.Position += new Vector3(2, 0, 0));
            DoUndo();
            yield return Frames(4);
            var live = Scene.Find(box.Id);
            Expect(live != null && !live.Hidden, "the box is back after the undo");
            if (live == null) yield break;
            foreach (var f in ClickAt(TutCentre("eye:" + live.Id))) yield return f;
            yield return Frames(3);
            Expect(Scene.Find(box.Id)?.Hidden == true, "after an undo the eye hides the object in the scene, not an old copy");

            DoRedo();
            yield return Frames(4);
            live = Scene.Find(box.Id);
            if (live == null) { Expect(false, "the box is there after the redo"); yield break; }
            bool was = live.Hidden;
            foreach (var f in ClickAt(TutCentre("eye:" + live.Id))) yield return f;
            yield return Frames(3);
            Expect(Scene.Find(box.Id)?.Hidden == !was, $"after a redo the eye still switches the object in the scene (hidden {was} -> {Scene.Find(box.Id)?.Hidden})");
            yield return Shot("user_eye_after_undo");
        }
        finally { ImGuiBackend.SyntheticInput = false; }
    }

    /// <summary>Room builder: a plan picture under the plan (dark walls on a light ground), a size
    /// reference on it, a floor and a wall material, skirting and floor dirt on; the build gives the
    /// two rooms their materials and adds finishing pieces.</summary>
    private IEnumerable<object> PlanPhotoTest()
    {
        Fresh();
        string photo = StPath("scene", "plan_photo.png");
        Directory.CreateDirectory(Path.GetDirectoryName(photo)!);
        using (var bmp = new System.Drawing.Bitmap(400, 160))
        {
            using var g = System.Drawing.Graphics.FromImage(bmp);
            using var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 6);
            g.Clear(System.Drawing.Color.White);
            g.DrawRectangle(pen, 0, 0, 399, 159);
            g.DrawLine(pen, 200, 0, 200, 159);
            bmp.Save(photo, System.Drawing.Imaging.ImageFormat.Png);
        }
        Scene.Plan = new RoomPlanData { Photo = photo, PhotoWidth = 10f };
        Scene.Plan.Rooms.Add(new PlanRoom { Name = "kitchen", X0 = 0, Y0 = 0, X1 = 5, Y1 = 4 });
        Scene.Plan.Rooms.Add(new PlanRoom { Name = "living", X0 = 5, Y0 = 0, X1 = 10, Y1 = 4 });
        Scene.Plan.Openings.Add(new PlanOpening { X = 5, Y = 2 });
        Scene.Plan.Props.Add(new PlanProp { X = 2, Y = 2, Kind = "ped" });
        var floor = Scene.AddMaterial("plan_floor", new Vector3(0.5f, 0.35f, 0.2f));
        var wall = Scene.AddMaterial("plan_wall", new Vector3(0.85f, 0.85f, 0.8f));
        // The shell materials and finishing switches are shared settings: they are put back after.
        var keep = ((int[])RoomMat.Clone(), FinishSkirting, FinishFloorDirt);
        try
        {
            RoomMat[0] = floor.Id; RoomMat[1] = wall.Id;
            FinishSkirting = true; FinishFloorDirt = true;
            planOpen = true;
            yield return Frames(4);
            yield return Shot("plan_photo");
            BuildPlan(false);
            var rooms = Scene.Objects.Where(o => o.Folder == PlanFolder && o.GtaType == GtaObjectType.MloRoom).ToList();
            Expect(rooms.Count == 2, $"2 rooms built over the picture ({rooms.Count})");
            Expect(rooms.Count > 0 && rooms.All(r => r.Mesh.Faces.Any(f => f.MatId == floor.Id) && r.Mesh.Faces.Any(f => f.MatId == wall.Id)),
                "each room takes the floor and the wall material");
            Expect(finishMade > 0, $"skirting and dirt pieces are added ({finishMade})");
            yield return Frames(3);
            yield return Shot("plan_photo_built");
        }
        finally
        {
            planOpen = false;
            for (int i = 0; i < RoomMat.Length; i++) RoomMat[i] = keep.Item1[i];
            (FinishSkirting, FinishFloorDirt) = (keep.Item2, keep.Item3);
        }
    }
}
