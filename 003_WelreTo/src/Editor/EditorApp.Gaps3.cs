using System.Numerics;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;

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

    /// <summary>A point of the editor (Z up) in the axes of a scan file: the PLY reader turns
    /// its clouds -90° about X (SplatCloud.SuggestedRotation), so this is the +90° turn.</summary>
    private static Vector3 ToScanSpace(Vector3 p) => new(p.X, -p.Z, p.Y);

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

    /// <summary>The UV test's material on the given GTA shader, reused by name, with the test
    /// texture as its diffuse map when one is given.</summary>
    private WelreTo.Core.Gta.GtaMaterial UvTestMaterial(string shader, string? texture)
    {
        var m = ToolMaterial("solrotix_uvt_" + shader, shader, Vector3.One);
        if (!string.IsNullOrEmpty(texture)) m.DiffuseTexture = texture;
        return m;
    }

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
}
