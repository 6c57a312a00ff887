/*
 * Cuts door and window openings into a selected wall face and decorates them, and draws panels
 * that build trim mouldings and decal edge strips from selected edges. The panels edit shared tool
 * fields (toolTrim, toolStrip, the AO and wear sliders, toolSeed) that BuildTrim, BuildStrip and
 * StripMaterial later read. Each builder checks the selection first and returns early with a
 * status message. Otherwise it runs its mesh changes inside a labelled Do call, adds the generated
 * mesh through AddToolObject, and reports the result with SetStatus after Do returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;

namespace WelreTo.Editor;

// Cut Doorway / Cut Window on a wall face: the opening is cut, optionally also
// in the facing room behind the wall, and a door leaf and casings are built.
public sealed partial class EditorApp
{
    /// <summary>
    /// Cuts a w by h opening into the one selected face, shifted sideways by offset plus
    /// Doorway.MidShift and raised by sill. It may also cut the matching face of another interior
    /// and then place a door leaf and casings according to the toolDoor* flags.
    /// </summary>
    void CutOpening(SceneObject? cur, float w, float h, float offset, float sill, bool door)
    {
        // Needs Polygon or Element level and exactly one selected face; anything else only sets a
        // hint.
        if (cur is null || Level is not (SubObject.Polygon or SubObject.Element) || SubSel(cur).Faces.Count != 1)
        {
            SetStatus("Select one wall face in Polygon mode.");
            return;
        }
        int face = System.Linq.Enumerable.First(SubSel(cur).Faces);
        // Written inside the Do lambda and read after it; if it is still null, the status falls
        // back to "Nothing cut.".
        string? msg = null;
        Do(door ? "Cut Doorway" : "Cut Window", () =>
        {
            Doorway.Result r = Doorway.Cut(cur.Mesh, face, w, h, offset + Doorway.MidShift(cur.Mesh, face), sill);
            msg = r.Message;
            if (!r.Ok)
                return;
            SubSel(cur).Clear();
            cur.Touch();
            // Cut results are in the wall's local space; the point is transformed fully, while the
            // normal and right axis are transformed as directions and renormalised, so object
            // scale does not change their length.
            Matrix4x4 wld = cur.World;
            Vector3 p0 = Vector3.Transform(r.BottomCenter, wld);
            Vector3 wn = Vector3.Normalize(Vector3.TransformNormal(r.Normal, wld));
            Vector3 rt = Vector3.Normalize(Vector3.TransformNormal(r.Right, wld));
            // Starts with the wall itself; each successful facing cut is appended, and both the
            // leaf position and the casings iterate this list.
            var made = new List<(SceneObject Obj, Doorway.Result Rec)> { (cur, r) };
            Vector3 pos;
            Quaternion rot;
            if (toolDoorFacing)
            {
                // The space on the other side of the wall: back along the normal.
                bool used = false;
                // The first face that passes every test below ends both loops, whether or not its
                // cut succeeds.
                foreach (SceneObject o in Scene.Objects.Where(o => o != cur && o.GtaType == GtaObjectType.Interior && !o.Hidden))
                {
                    Matrix4x4 wo = o.World;
                    for (int f = 0; f < o.Mesh.Faces.Count; f++)
                    {
                        // Keeps only faces whose world normal is within about 8 degrees of the
                        // exact opposite of the wall normal (dot product of -0.99 or lower).
                        if (Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(o.Mesh.FaceNormal(f), wo)), wn) > -0.99f)
                            continue;
                        // Distance from the opening's bottom centre back through the wall to the
                        // face centre, measured along -wn; it must lie between 0 and PortalMaxGap.
                        // For example, a 0.2 m thick wall gives d = 0.2.
                        float d = Vector3.Dot(Vector3.Transform(o.Mesh.FaceCenter(f), wo) - p0, -wn);
                        if (d < 0 || d > Scene.Gta.PortalMaxGap)
                            continue;
                        // If the world matrix cannot be inverted, identity is used, so q is then
                        // left in world space.
                        Matrix4x4 iw = Matrix4x4.Invert(wo, out Matrix4x4 inv) ? inv : Matrix4x4.Identity;
                        Vector3 q = Vector3.Transform(p0 - wn * d, iw);
                        Vector3 wn2 = o.Mesh.FaceNormal(f);
                        // World up projected onto the face plane. For a unit normal, a squared
                        // length under 0.25 means the normal is within 30 degrees of vertical, so
                        // floors and ceilings are skipped; a vertical wall gives length 1.
                        Vector3 pr = Vector3.UnitZ - wn2 * Vector3.Dot(Vector3.UnitZ, wn2);
                        if (pr.LengthSquared() < .25f)
                            continue;
                        // r2 is the face's horizontal axis. sill2 is how far the projected opening
                        // centre lies from the face centre along that axis, so the second cut
                        // lines up with the first without using MidShift.
                        Vector3 r2 = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(pr), wn2));
                        float sill2 = Vector3.Dot(q - o.Mesh.FaceCenter(f), r2);
                        var rr = Doorway.Cut(o.Mesh, f, w, h, sill2, sill);
                        if (rr.Ok)
                        {
                            o.Touch();
                            made.Add((o, rr));
                            msg += " Facing room cut too.";
                        }
                        used = true;
                        break;
                    }
                    if (used)
                        break;
                }
            }
            // Mean world bottom centre over every cut. With a wall cut at y = 0 and a facing cut
            // at y = -0.2, the leaf sits at y = -0.1, inside the wall thickness.
            pos = made.Select(c => Vector3.Transform(c.Rec.BottomCenter, c.Obj.World)).Aggregate(Vector3.Zero, (a, b) => a + b) / made.Count;
            // Rows map local X to the wall's right axis, local Y to the wall normal and local Z to
            // world up.
            rot = Quaternion.CreateFromRotationMatrix(new Matrix4x4(rt.X, rt.Y, rt.Z, 0, wn.X, wn.Y, wn.Z, 0, 0, 0, 1, 0, 0, 0, 0, 1));
            if (door && toolDoorLeaf)
            {
                GtaMaterial mat = ToolMaterial("door", "normal_spec", new Vector3(0.55f, 0.42f, 0.3f));
                var leaf = Scene.Add("door", Doorway.Leaf(w, h, 0.05f, 0.01f), pos, GtaObjectType.IPL);
                leaf.Name = NextName("door");
                leaf.Rotation = Quaternion.Normalize(rot);
                leaf.Mesh.SetAllMaterial(mat.Id);
                leaf.Gta.Role = GtaRole.Door;
                leaf.Gta.PropCollision = GtaPropCollision.ShootProp;
            }
            if (toolDoorCasing)
            {
                GtaMaterial cm = ToolMaterial("solrotix_casing", "normal_spec", new Vector3(.85f, .83f, .8f));
                foreach ((SceneObject obj, Doorway.Result rec) in made)
                {
                    // Takes the border loop whose vertex centroid is closest to the middle of the
                    // opening (bottom centre plus half the height along Up) as the opening's rim.
                    List<int>? outer = MloLayout.BorderLoops(obj.Mesh).OrderBy(l =>
                        Vector3.Distance(l.Select(v => obj.Mesh.Verts[v]).Aggregate(Vector3.Zero, (a, b) => a + b) / l.Count,
                            rec.BottomCenter + rec.Up * rec.Height / 2)).FirstOrDefault();
                    if (outer is null)
                        continue;
                    // Leave the sill out of the frame when cutting a door.
                    var hole = new HashSet<EdgeKey>();
                    for (int i = 0; i < outer.Count; i++)
                    {
                        int a = outer[i], b = outer[(i + 1) % outer.Count];
                        // For doors, an edge whose two endpoints both lie within 1 mm of the
                        // bottom height is left out, so the casing has no run across the
                        // threshold; windows keep every rim edge.
                        if (!door || MathF.Abs(Vector3.Dot(obj.Mesh.Verts[a] - rec.BottomCenter, rec.Up)) >= .001f
                            || MathF.Abs(Vector3.Dot(obj.Mesh.Verts[b] - rec.BottomCenter, rec.Up)) >= .001f)
                            hole.Add(EdgeKey.Make(a, b));
                    }
                    // Uses the Frame preset for casings, not the settings in the trim panel.
                    TrimSettings s = TrimSettings.Frame(door ? TrimKind.DoorCasing : TrimKind.WindowCasing);
                    PolyMesh m = TrimSweep.Build(obj.Mesh, hole, s, cm.Id);
                    if (m.Faces.Count > 0)
                        AddToolObject(NextName(door ? "doorframe" : "windowframe"), m, obj, cm).Gta.NoAutoCollision = true;
                }
            }
        });
        // Cleared after every cut attempt, including failed ones.
        hubLayout = null;
        SetStatus(msg ?? "Nothing cut.");
    }

    // Profiles and refined strips.
    void ToolsTrims(SceneObject? cur)
    {
        // The combo index is cast straight back to TrimKind, so the four labels must stay in enum
        // order.
        int kind = (int)toolTrim.Kind;
        bool changed = ImGui.Combo("Type##trim", ref kind,
            new[] { "Baseboard", "Cornice", "Door casing", "Window casing" }, 4);
        if (changed)
        {
            TrimKind nk = (TrimKind)kind;
            // Changing the type replaces all trim settings with a preset: Frame for casings,
            // defaults otherwise. Values are copied into the existing toolTrim instead of
            // replacing it.
            CopyTrim(nk is TrimKind.DoorCasing or TrimKind.WindowCasing
                ? TrimSettings.Frame(nk) : new TrimSettings { Kind = nk }, toolTrim);
        }
        // Half of the free width less a 4 px gap, so two controls fit on one row.
        float w = (ImGui.GetContentRegionAvail().X - 4) / 2;
        ImGui.SetNextItemWidth(w);
        ImGui.DragFloat("##th", ref toolTrim.Height, 0.001f, 0.01f, 1, "Height %.3f m");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.DragFloat("##td", ref toolTrim.Depth, 0.001f, 0.002f, 0.3f, "Depth %.3f m");
        // Indices cast directly to TrimEdge, so this order must match that enum.
        string[] names = { "Square", "Chamfer", "Round", "Cove", "Ogee", "Step" };
        int inner = (int)toolTrim.Inner, outer = (int)toolTrim.Outer;
        ImGui.SetNextItemWidth(w);
        if (ImGui.Combo("##tin", ref inner, names, names.Length))
            toolTrim.Inner = (TrimEdge)inner;
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        if (ImGui.Combo("##tout", ref outer, names, names.Length))
            toolTrim.Outer = (TrimEdge)outer;
        ImGui.SetNextItemWidth(w);
        ImGui.SliderFloat("##tia", ref toolTrim.InnerAmount, 0, 0.98f, "inner %.2f");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.SliderFloat("##toa", ref toolTrim.OuterAmount, 0, 0.98f, "outer %.2f");
        ImGui.Checkbox("Cap ends", ref toolTrim.CapEnds);
        ImGui.SameLine();
        ImGui.Checkbox("Flip side", ref toolTrim.Flip);

        // Profile preview
        DrawProfilePreview(TrimSweep.Profile(toolTrim));

        if (ImGui.Button("Build on selected edges", new System.Numerics.Vector2(-1, 0)))
            BuildTrim(cur, false);
        // The room-wide button only appears for Baseboard and Cornice, because BuildTrim's room
        // path picks edges at the floor or ceiling height.
        if (toolTrim.Kind is TrimKind.Baseboard or TrimKind.Cornice && ImGui.Button(
            toolTrim.Kind == TrimKind.Baseboard ? "Baseboard around selected rooms" : "Cornice around selected rooms",
            new System.Numerics.Vector2(-1, 0)))
            BuildTrim(cur, true);
    }

    /// <summary>
    /// Copies every TrimSettings field from a into b one by one; a field added to TrimSettings is
    /// lost on a type change unless it is added here.
    /// </summary>
    static void CopyTrim(TrimSettings a, TrimSettings b)
    {
        b.Kind = a.Kind; b.Height = a.Height; b.Depth = a.Depth;
        b.Inner = a.Inner; b.Outer = a.Outer; b.InnerAmount = a.InnerAmount; b.OuterAmount = a.OuterAmount;
        b.Steps = a.Steps; b.StepDepth = a.StepDepth; b.CapEnds = a.CapEnds; b.Flip = a.Flip;
    }

    /// <summary>
    /// Draws the profile as a closed gold outline in a 70 px box, scaled uniformly to fit and with
    /// Y flipped so the profile grows upward. prof must not be empty, because Max throws on an
    /// empty sequence.
    /// </summary>
    void DrawProfilePreview(List<Vector2> prof)
    {
        var dl = ImGui.GetWindowDrawList();
        var p0 = ImGui.GetCursorScreenPos();
        var size = new System.Numerics.Vector2(ImGui.GetContentRegionAvail().X, 70);
        dl.AddRectFilled(p0, p0 + size, ImGui.ColorConvertFloat4ToU32(UI.Theme.Field));
        // Extents are floored at 1e-3 so a flat profile cannot make the scale divide by zero.
        float mx = MathF.Max(prof.Max(p => p.X), 1e-3f), my = MathF.Max(prof.Max(p => p.Y), 1e-3f);
        // Uniform scale limited by the box height less 10 px; for example, a 0.1 m tall profile
        // gives at most 600 px per metre, so it is 60 px high. NodeRow is the horizontal margin
        // and CarSpotHeight the line thickness.
        float sc = MathF.Min((size.X - NodeRow) / mx, (size.Y - 10) / my);
        System.Numerics.Vector2 S(Vector2 p) => p0 + new System.Numerics.Vector2(10 + p.X * sc, size.Y - 5 - p.Y * sc);
        for (int i = 0; i < prof.Count; i++)
            dl.AddLine(S(prof[i]), S(prof[(i + 1) % prof.Count]), ImGui.ColorConvertFloat4ToU32(UI.Theme.Gold), CarSpotHeight);
        // Reserves the drawn area so later widgets are placed below the preview.
        ImGui.Dummy(size);
    }

    /// <summary>
    /// With roomFloor, trims every selected object that has faces along its lowest or highest
    /// edges; otherwise it trims the edges selected on cur. The material name follows the trim
    /// kind.
    /// </summary>
    void BuildTrim(SceneObject? cur, bool roomFloor)
    {
        GtaMaterial mat = ToolMaterial(toolTrim.Kind == TrimKind.Baseboard ? "solrotix_baseboard"
            : toolTrim.Kind == TrimKind.Cornice ? "solrotix_cornice" : "solrotix_casing", "normal_spec", new Vector3(.85f, .83f, .8f));
        // Incremented inside the Do lambda and read afterwards for the status text.
        int made = 0;
        if (roomFloor)
        {
            List<SceneObject> rooms = SelObjects().Where(o => o.Mesh.Faces.Count > 0).ToList();
            if (rooms.Count == 0) { SetStatus("Select the room objects."); return; }
            Do("Build " + toolTrim.Kind, () =>
            {
                foreach (SceneObject o in rooms)
                {
                    (Vector3 mn, Vector3 mx) = o.Mesh.Bounds();
                    float z = toolTrim.Kind == TrimKind.Cornice ? mx.Z : mn.Z;
                    // Keeps only edges whose two endpoints are both within 1 mm of the bounds'
                    // bottom (Baseboard) or top (Cornice).
                    var hole = o.Mesh.BuildEdgeMap().Keys.Where(e =>
                        MathF.Abs(o.Mesh.Verts[e.A].Z - z) < 1e-3f && MathF.Abs(o.Mesh.Verts[e.B].Z - z) < 1e-3f).ToHashSet();
                    PolyMesh m = TrimSweep.Build(o.Mesh, hole, toolTrim, mat.Id);
                    if (m.Faces.Count > 0)
                    {
                        AddToolObject(NextName(toolTrim.Kind.ToString().ToLowerInvariant()), m, o, mat).Gta.NoAutoCollision = true;
                        made++;
                    }
                }
            });
        }
        else
        {
            // Object level has no edge selection, so it is rejected.
            if (cur is null || Level == SubObject.Object)
            {
                SetStatus("Select edges (Edge mode) first.");
                return;
            }
            HashSet<EdgeKey> edges = SelectedEdgesForTool(cur);
            if (edges.Count == 0)
            {
                SetStatus("Select edges first.");
                return;
            }
            Do("Build " + toolTrim.Kind, () =>
            {
                // Uses the panel's live toolTrim, unlike the casings in CutOpening.
                PolyMesh m = TrimSweep.Build(cur.Mesh, edges, toolTrim, mat.Id);
                if (m.Faces.Count == 0)
                    return;
                AddToolObject(NextName(toolTrim.Kind.ToString().ToLowerInvariant()), m, cur, mat).Gta.NoAutoCollision = true;
                made++;
            });
        }
        SetStatus(made > 0 ? $"{made} moulding(s) built." : "Nothing built: check the selection.");
    }

    /// <summary>
    /// Strip panel: the sliders set toolStrip and the AO and wear parameters, and each button calls
    /// BuildStrip with a kind string that StripMaterial maps to a texture and shader.
    /// </summary>
    void ToolsStrips(SceneObject? cur)
    {
        UI.Ui.TextWrapped("Select edges in Edge mode (corners, floor edges, door edges). The strip lies on the faces next to each edge, mitred at corners.");
        float w = (ImGui.GetContentRegionAvail().X - 4) / 2;
        ImGui.SetNextItemWidth(w);
        ImGui.DragFloat("##sw", ref toolStrip.Width, 0.002f, 0.005f, 1, "Width %.3f m");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.DragFloat("##so", ref toolStrip.Offset, 0.0002f, 0, 0.02f, "Lift %.4f m");
        ImGui.SetNextItemWidth(w);
        ImGui.SliderFloat("##sac", ref toolAoCenter, 0, 1, "centre %.2f");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.SliderFloat("##sao", ref toolAoOuter, 0, 1, "border %.2f");
        ImGui.Checkbox("One side only", ref toolStrip.OneSided);
        ImGui.SameLine();
        ImGui.Checkbox("Flip", ref toolStrip.Flip);
        // Four buttons across three 4 px gaps; the last uses -1 to fill whatever width is left.
        float bw = (ImGui.GetContentRegionAvail().X - 12) / 4;
        if (ImGui.Button("Fake AO", new System.Numerics.Vector2(bw, 26)))
            BuildStrip(cur, "fake_ao");
        UI.Theme.Tip("Soft dark corner (decal.sps).");
        ImGui.SameLine();
        if (ImGui.Button("Edge dirt", new System.Numerics.Vector2(bw, 26)))
            BuildStrip(cur, "edge_dirt");
        UI.Theme.Tip("Grime along edges (decal.sps, noise).");
        ImGui.SameLine();
        if (ImGui.Button("Edge wear", new System.Numerics.Vector2(bw, 26)))
            BuildStrip(cur, "edge_wear");
        UI.Theme.Tip("Chipped edges (decal_normal_only.sps).");
        ImGui.SameLine();
        if (ImGui.Button("Smooth edge", new System.Numerics.Vector2(-1, 26)))
            BuildStrip(cur, "smooth_edge");
        UI.Theme.Tip("Hard edge reads rounded (decal_normal_only.sps).");
        ImGui.SetNextItemWidth(w);
        ImGui.SliderFloat("##wst", ref toolWearStrength, .5f, 8, "wear %.1f");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.SliderFloat("##wdm", ref toolWearDamage, 0, 1, "chips %.2f");
    }

    /// <summary>
    /// Returns a decal material whose texture is generated from the current sliders, reusing an
    /// existing material of the same name if its texture file is still on disk.
    /// </summary>
    GtaMaterial StripMaterial(string kind)
    {
        bool norm = kind is "edge_wear" or "smooth_edge";
        // The name encodes parameters truncated to integers; centre 0.35 and border 0.8 give
        // "solrotix_fake_ao_35_80". Slider values that truncate to the same numbers reuse the same
        // cached texture.
        string texName = kind switch
        {
            "fake_ao" => $"solrotix_fake_ao_{(int)(toolAoCenter * 100)}_{(int)(toolAoOuter * 100)}",
            "edge_dirt" => $"solrotix_edge_dirt_{toolSeed}",
            "edge_wear" => $"solrotix_edge_wear_{(int)(toolWearStrength * 10)}_{(int)(toolWearDamage * 100)}_{toolSeed}",
            _ => $"solrotix_smooth_edge_{(int)(toolWearStrength * 10)}_{(int)(toolAoCenter * 100)}_{(int)(toolAoOuter * 100)}",
        };
        GtaMaterial? cached = Scene.Materials.FirstOrDefault(x => x.Name == texName && x.DiffuseTexture != null && File.Exists(x.DiffuseTexture));
        if (cached != null)
            return cached;
        // smooth_edge uses the same normal generator as edge_wear, with the chip amount forced to
        // 0.
        RgbaImage img = kind switch
        {
            "fake_ao" => ProcTextures.StripGradient(toolAoCenter, toolAoOuter, Vector3.Zero, 16, 256),
            "edge_dirt" => ProcTextures.DirtStrip(toolAoCenter, toolAoOuter, new Vector3(0.16f, 0.13f, 0.10f), toolSeed, 256, 256),
            "edge_wear" => ProcTextures.EdgeNormal(toolWearStrength / 8, toolWearDamage, 6, toolSeed, toolAoCenter, toolAoOuter, 256),
            _ => ProcTextures.EdgeNormal(toolWearStrength / 8, 0, 6, toolSeed, toolAoCenter, toolAoOuter, 256),
        };
        string file = SaveGenerated(texName, img, norm);
        // Normal-map kinds use decal_normal_only and also get the file as their bump map.
        GtaMaterial mat = ToolMaterial(texName, norm ? "decal_normal_only" : "decal", new Vector3(.2f));
        mat.DiffuseTexture = file;
        if (norm)
        {
            mat.BumpTexture = file;
            // This works out to strength / 4: wear 4 gives bumpiness 1.0 and specular 0.5.
            mat.Bumpiness = 0.5f * toolWearStrength / 4f * 2f;
            mat.SpecularIntensity = 0.125f * toolWearStrength;
        }
        return mat;
    }

    /// <summary>
    /// Builds a decal strip on the edges selected on cur. The material, and so the texture, is
    /// produced before Do even if the strip later comes out empty.
    /// </summary>
    void BuildStrip(SceneObject? cur, string kind)
    {
        if (cur is null || Level == SubObject.Object)
        {
            SetStatus("Select edges (Edge mode) first.");
            return;
        }
        HashSet<EdgeKey> edges = SelectedEdgesForTool(cur);
        if (edges.Count == 0)
        {
            SetStatus("Select edges first.");
            return;
        }
        GtaMaterial mat = StripMaterial(kind);
        Do("Build " + kind, () =>
        {
            PolyMesh m = EdgeStrips.Build(cur.Mesh, edges, toolStrip, mat.Id);
            if (m.Faces.Count == 0)
                return;
            AddToolObject(NextName(kind), m, cur, mat, true);
        });
        // Advanced after every build call, so the next seeded dirt or wear texture gets a new name
        // and pattern; the status counts selected edges, not built faces.
        toolSeed++;
        SetStatus($"{kind.Replace('_', ' ')} built on {edges.Count} edge(s).");
    }
}
