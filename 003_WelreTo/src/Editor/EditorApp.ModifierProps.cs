/*
 * Draws the editor's instancing panel and modifier-stack panel for a scene object with ImGui in
 * immediate mode, rebuilding every widget each frame. ModifierProps offers an add menu built from
 * Modifier.Catalog, then draws one header row per stack entry with visibility toggles, a context
 * menu and hover hotkeys. Structural requests (remove, duplicate, move, apply) are only recorded
 * as indices during the row loop and carried out once after it through Do, so the list is not
 * changed while it is being drawn. Expanded rows go to a type-specific editor or to
 * ModifierFields, which edits modifier fields by ref and sets Dirty on change. ApplyModifier bakes
 * a single modifier into the object's mesh.
 */
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// Shows how many objects share this object's mesh and offers instance/copy actions; car-type
    /// objects get no panel at all.
    /// </summary>
    private void InstancePanel(SceneObject o)
    {
        if (o.GtaType == GtaObjectType.Car) return;
        int n = Scene.InstanceCount(o);
        // The "###inst" suffix makes the ImGui ID depend only on "inst", so the header keeps its
        // open state when the count in the visible label changes, e.g. from "Instances (2)" to
        // "Instances (3)".
        if (!Ui.Header(n > 1 ? $"Instances ({n})###inst" : "Instances###inst",
                n > 1 ? ImGuiTreeNodeFlags.DefaultOpen : ImGuiTreeNodeFlags.None)) return;
        if (n > 1) Ui.TextColored(ColInstance, $"{n} objects share this mesh: editing one edits all.\nGTA export: one model, {n} placements.");
        else Ui.TextDisabled("Unique object. An instance shares this mesh\n(GTA: same model placed again, no extra file).");

        // Two buttons per row: the available width minus 4 pixels split in half, so 300 px
        // available gives two 148 px buttons.
        float bw = (ImGui.GetContentRegionAvail().X - 4) / 2;
        if (ImGui.Button("Add Instance", new System.Numerics.Vector2(bw, 0)))
            CloneSelection(true);
        Theme.Tip(Settings.Keymap == Keymap.Max ? "Ctrl+V > Instance (Shift+drag uses the same choice)" : "Alt+D");
        ImGui.SameLine();
        if (ImGui.Button("Copy", new System.Numerics.Vector2(bw, 0)))
            CloneSelection(false);

        // With fewer than two users of the mesh, both Select Instances and Make Unique are greyed
        // out; BeginDisabled must stay paired with the EndDisabled below.
        ImGui.BeginDisabled(n < 2);
        if (ImGui.Button("Select Instances", new System.Numerics.Vector2(bw, 0))) SelectInstances(o);
        ImGui.SameLine();
        if (ImGui.Button("Make Unique", new System.Numerics.Vector2(bw, 0))) MakeUniqueSelection();
        Theme.Tip("This object gets its own copy of the mesh (Make Unique)");
        ImGui.EndDisabled();
    }

    /// <summary>
    /// Name field for the object; the rename is committed only when Enter is pressed and the
    /// trimmed text is not empty, so a whitespace-only name is ignored.
    /// </summary>
    private void ObjectHeader(SceneObject o, string what)
    {
        var name = o.Name;
        ImGui.SetNextItemWidth(-1);
        if (ImGui.InputText("##objname", ref name, 63u, ImGuiInputTextFlags.EnterReturnsTrue) && name.Trim().Length > 0)
        {
            var n2 = name.Trim();
            // The trimmed copy is captured, not the edit buffer, so surrounding spaces are never
            // stored.
            Do("Rename", () => o.Name = n2);
        }

        ImGui.Spacing();
    }

    /// <summary>
    /// Three stacked drag fields for X, Y and Z; returns true if any component changed this frame.
    /// </summary>
    private static bool Vec3Row(string label, ref System.Numerics.Vector3 v, float speed, string fmt)
    {
        // Scoping by label lets several rows reuse the same "##X"/"##Y"/"##Z" IDs without
        // clashing.
        ImGui.PushID(label);
        Ui.TextDisabled(label);
        bool changed = false;
        var comps = new[] { "X", "Y", "Z" };
        for (int i = 0; i < 3; i++)
        {
            // The loop index picks the component to edit, and the result is written back to the
            // same component below.
            float x = i == 0 ? v.X : i == 1 ? v.Y : v.Z;
            ImGui.SetNextItemWidth(-1);
            // Min and max are both 0, which ImGui treats as unclamped; the component letter is
            // prefixed to the display format.
            if (ImGui.DragFloat("##" + comps[i], ref x, speed, 0, 0, comps[i] + "  " + fmt))
            {
                if (i == 0) v.X = x; else if (i == 1) v.Y = x; else v.Z = x;
                changed = true;
            }
        }

        ImGui.PopID();
        return changed;
    }

    /// <summary>
    /// Modifier panel for the current object: add menu, one header row per stack entry, then at
    /// most one structural action per frame.
    /// </summary>
    private void ModifierProps()
    {
        var o = Current;
        if (o == null)
        {
            Ui.TextDisabled("No active object.");
            return;
        }

        // When the gate returns true the panel stops here and nothing below is drawn.
        if (MapOwnCopyGate(o, "add modifiers to it")) return;

        ObjectHeader(o, "Modifiers");

        if (ImGui.Button("Add Modifier  v", new System.Numerics.Vector2(-1, 24)))
            ImGui.OpenPopup("addmod");
        if (ImGui.BeginPopup("addmod"))
        {
            // One submenu per category in enum order; categories with no catalog entries are left
            // out.
            foreach (ModifierCategory cat in Enum.GetValues<ModifierCategory>())
            {
                var items = Modifier.Catalog.Where(c => c.Category == cat).ToList();
                if (items.Count == 0) continue;
                if (ImGui.BeginMenu(cat.ToString()))
                {
                    foreach (var (name, _, create) in items)
                        if (ImGui.MenuItem(name))
                        {
                            // The modifier is created outside Do, so the action adds this same
                            // instance.
                            var mod = create();
                            Do("Add " + name, () =>
                            {
                                // Any open modifier edit is ended before the stack changes; the
                                // new entry gets a name not already used in the stack.
                                EndModifierEdit(o, false);
                                mod.Name = ModifierStack.UniqueName(o.Modifiers, mod.Name);
                                o.Modifiers.Add(mod);
                                o.Touch();
                            });
                            // Marks the new modifier as active, which assumes it was appended as
                            // the last entry.
                            activeModifier[o.Id] = o.Modifiers.Count - 1;
                        }

                    ImGui.EndMenu();
                }
            }

            ImGui.EndPopup();
        }

        ImGui.Spacing();

        var stack = o.FullStack;
        if (stack.Count == 0)
        {
            Ui.TextDisabled("No modifiers. They change the mesh without touching it until you Apply them (Ctrl+A on the panel).");
            return;
        }

        // Each of these holds a row index requested during the loop, or -1 for no request.
        int moveFrom = -1, moveTo = -1, remove = -1, apply = -1, dup = -1;
        int active = ActiveModifierIndex(o);

        for (int i = 0; i < stack.Count; i++)
        {
            var m = stack[i];
            ImGui.PushID(i);
            // A row is tinted while its index matches the object's current modifier edit.
            bool editing = o.ModEdit != null && o.ModEdit.Index == i;

            System.Numerics.Vector2 p0 = ImGui.GetCursorScreenPos();
            float width = ImGui.GetContentRegionAvail().X;
            var dl = ImGui.GetWindowDrawList();
            // Draws a 24 px rounded header background by hand before placing widgets over it.
            dl.AddRectFilled(p0, p0 + new System.Numerics.Vector2(width, 24),
                ImGui.ColorConvertFloat4ToU32(editing
                    ? Theme.ToggleOn * new System.Numerics.Vector4(1, 1, 1, 0.55f)
                    : Theme.Rollout), 4);
            // The active modifier's header gets a gold outline.
            if (i == active)
                dl.AddRect(p0, p0 + new System.Numerics.Vector2(width, 24),
                    ImGui.ColorConvertFloat4ToU32(Theme.Gold), 4, ImDrawFlags.None, CarSpotHeight);

            // A left click anywhere on the header rectangle, including on its widgets, makes that
            // row the active modifier.
            if (ImGui.IsWindowHovered() && ImGui.IsMouseHoveringRect(p0, p0 + new System.Numerics.Vector2(width, 24))
                                        && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
                activeModifier[o.Id] = i;

            // Header widgets are inset 2 px from the drawn background.
            ImGui.SetCursorScreenPos(p0 + new System.Numerics.Vector2(2, 2));
            if (ImGui.ArrowButton("##exp", m.Expanded ? ImGuiDir.Down : ImGuiDir.Right)) m.Expanded = !m.Expanded;
            ImGui.SameLine(0, 4);
            var mName = m.Name;
            // The name field takes whatever width is left after the fixed-size toggles and buttons
            // on the same line.
            ImGui.SetNextItemWidth(width - NodeHead - 96 - 24);
            // The new name is written directly on every keystroke rather than going through Do.
            if (ImGui.InputText("##mname", ref mName, 63u))
                m.Name = mName;
            ImGui.SameLine(0, 2);
            // Each toggle reports a click, not a new state, so the flag is flipped here and Touch
            // is called on the object.
            if (HeaderToggle("E", m.ShowInEditMode, "Edit Mode: show in edit mode"))
            {
                m.ShowInEditMode = !m.ShowInEditMode;
                o.Touch();
            }

            ImGui.SameLine(0, 2);
            if (HeaderToggle("V", m.ShowViewport, "Realtime: show in viewport"))
            {
                m.ShowViewport = !m.ShowViewport;
                o.Touch();
            }

            ImGui.SameLine(0, 2);
            if (HeaderToggle("R", m.ShowRender, "Render: use in the GTA export"))
            {
                m.ShowRender = !m.ShowRender;
                o.Touch();
            }

            ImGui.SameLine(0, 2);
            if (ImGui.Button("v##menu", new System.Numerics.Vector2(NodeRow, NodeRow))) ImGui.OpenPopup("modmenu");
            ImGui.SameLine(0, 2);
            if (ImGui.Button("x##del", new System.Numerics.Vector2(NodeRow, NodeRow))) remove = i;
            Theme.Tip("Delete (Ctrl+X)");
            // The popup ID is scoped by PushID(i), so every row opens its own menu.
            if (ImGui.BeginPopup("modmenu"))
            {
                if (ImGui.MenuItem("Apply", "Ctrl+A")) apply = i;
                if (ImGui.MenuItem("Duplicate", "Shift+D")) dup = i;
                ImGui.Separator();
                // Move entries are disabled where they would do nothing: the first row cannot move
                // up or to first, the last cannot move down or to last.
                if (ImGui.MenuItem("Move to First", null, false, i > 0)) { moveFrom = i; moveTo = 0; }
                if (ImGui.MenuItem("Move to Last", null, false, i < stack.Count - 1)) { moveFrom = i; moveTo = stack.Count - 1; }
                if (ImGui.MenuItem("Move Up", null, false, i > 0)) { moveFrom = i; moveTo = i - 1; }
                if (ImGui.MenuItem("Move Down", null, false, i < stack.Count - 1)) { moveFrom = i; moveTo = i + 1; }
                ImGui.EndPopup();
            }

            // header keys: Ctrl+X deletes, Ctrl+A applies, Shift+D duplicates
            if (ImGui.IsWindowHovered() && ImGui.IsMouseHoveringRect(p0, p0 + new System.Numerics.Vector2(width, 24)))
            {
                var mio = ImGui.GetIO();
                // Hotkeys act only on the hovered row; passing false for repeat means holding a
                // key fires once.
                if (mio.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.A, false)) apply = i;
                if (mio.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.X, false)) remove = i;
                if (mio.KeyShift && ImGui.IsKeyPressed(ImGuiKey.D, false)) dup = i;
            }

            // Moves the cursor below the 24 px header plus a 3 px gap; the Dummy item makes that
            // moved cursor count toward the window layout.
            ImGui.SetCursorScreenPos(p0 + new System.Numerics.Vector2(0, 27));
            ImGui.Dummy(System.Numerics.Vector2.Zero);

            if (m.Expanded)
            {
                ImGui.Indent(6);
                // Edit Poly, Unwrap UVW and Wall Opening have their own editors; every other type
                // goes through ModifierFields, which calls Touch only when something changed.
                if (m is EditPolyModifier ep) EditPolyFields(o, i, ep);
                else if (m is UnwrapUvwModifier uv) UnwrapFields(o, i, uv);
                else if (m is WallOpeningModifier wo) WallOpeningFields(o, wo);
                else if (ModifierFields(m)) o.Touch();
                ImGui.Unindent(6);
            }

            ImGui.Spacing();
            ImGui.PopID();
        }

        // An open modifier edit is closed with true before any structural change, so the indices
        // below are not used while an edit is in progress.
        if (remove >= 0 || dup >= 0 || moveFrom >= 0 || apply >= 0)
        {
            if (o.ModEdit != null) EndModifierEdit(o, true);
        }

        // Only one action runs per frame, in the order remove, duplicate, move, apply, even if
        // several were requested.
        if (remove >= 0)
        {
            Do("Remove Modifier", () =>
            {
                o.Modifiers.RemoveAt(remove);
                o.Touch();
            });
        }
        else if (dup >= 0)
        {
            Do("Duplicate Modifier", () =>
            {
                // The copy is inserted right after its source with a unique name; duplicating
                // index 1 in [A,B,C] gives [A,B,B',C].
                var c = o.Modifiers[dup].Clone();
                c.Name = ModifierStack.UniqueName(o.Modifiers, c.Name);
                o.Modifiers.Insert(dup + 1, c);
                o.Touch();
            });
        }
        else if (moveFrom >= 0)
        {
            Do("Move Modifier", () =>
            {
                // Remove then insert: moving 0 to 2 in [A,B,C] gives [B,C] then [B,C,A]; moveTo is
                // at most Count-1, so the insert stays in range.
                var m = o.Modifiers[moveFrom];
                o.Modifiers.RemoveAt(moveFrom);
                o.Modifiers.Insert(moveTo, m);
                o.Touch();
            });
        }
        else if (apply >= 0)
        {
            ApplyModifier(o, apply);
        }
    }

    /// <summary>
    /// Bakes one modifier into the object's mesh and removes it from the stack, only in object
    /// mode.
    /// </summary>
    private void ApplyModifier(SceneObject o, int index)
    {
        if (Level != SubObject.Object)
        {
            SetStatus("Apply: go back to Object Mode first (Tab).");
            return;
        }

        // The chosen modifier is applied to the base mesh directly, so any modifiers before it are
        // not applied first; the warning is shown for any index other than 0.
        if (index != 0) SetStatus("Applied modifier was not first, result may not be as expected.");
        
        Do("Apply " + o.Modifiers[index].Name, () =>
        {
            // The modifier works on a clone, and its result replaces the mesh only inside the Do
            // action.
            var m = o.Mesh.Clone();
            m = o.Modifiers[index].Apply(m, false);
            o.Mesh = m;
            o.Modifiers.RemoveAt(index);

            // Drops the sub-object selection stored for this object after its mesh has been
            // replaced.
            subSel.Remove(o.Id);
            o.Touch();
        });
    }

    /// <summary>
    /// Square toggle of NodeRow size with a tooltip; returns whether it was clicked, and the caller
    /// flips the flag.
    /// </summary>
    private static bool HeaderToggle(string label, bool on, string tip)
    {
        bool hit = Theme.Toggle(label, on, new System.Numerics.Vector2(NodeRow, NodeRow));
        Theme.Tip(tip);
        return hit;
    }

    /// <summary>
    /// Draws the generic settings of one modifier by passing its fields by ref to ImGui, so edits
    /// take effect at once; returns whether any widget changed.
    /// </summary>
    private bool ModifierFields(Modifier mod)
    {
        // lw is set to 110 before any label row is drawn.
        ModifierRowLayout layout = new();
        layout.lw = 110;
        // Results are combined with |=, so a change in any one widget makes the method return
        // true.
        bool c = false;
        switch (mod)
        {
            case MirrorModifier m:
                c |= layout.AxisChecks("Axis", ref m.AxisX, ref m.AxisY, ref m.AxisZ);
                c |= layout.AxisChecks("Bisect", ref m.BisectX, ref m.BisectY, ref m.BisectZ);
                c |= layout.AxisChecks("Flip", ref m.FlipX, ref m.FlipY, ref m.FlipZ);
                c |= ImGui.Checkbox("Clipping", ref m.Clipping);
                c |= ImGui.Checkbox("Merge", ref m.Merge);
                // The merge distance field is drawn only while Merge is on, clamped to 0–1 m.
                if (m.Merge)
                {
                    layout.Label("Distance");
                    c |= ImGui.DragFloat("##md", ref m.MergeDistance, 0.0005f, 0, 1, "%.4f m");
                }
                if (ImGui.TreeNode("Data"))
                {
                    c |= ImGui.Checkbox("Mirror U", ref m.MirrorU); ImGui.SameLine(); c |= ImGui.Checkbox("Mirror V", ref m.MirrorV);
                    layout.Label("Offset U"); c |= ImGui.DragFloat("##ou", ref m.OffsetU, 0.01f, -1, 1);
                    layout.Label("Offset V"); c |= ImGui.DragFloat("##ov", ref m.OffsetV, 0.01f, -1, 1);
                    ImGui.TreePop();
                }
                break;

            case SymmetryModifier sym:
                layout.Label("Mirror Axis");
                {
                    // Three equal toggles, X, Y and Z, pick the mirror axis as 0, 1 or 2; the
                    // toggle matching sym.Axis is drawn on.
                    float sw = (ImGui.GetContentRegionAvail().X - 4) / 3;
                    for (int a = 0; a < 3; a++)
                    {
                        if (a > 0) ImGui.SameLine(0, 2);
                        if (Theme.Toggle(new[] { "X", "Y", "Z" }[a] + "##symax", sym.Axis == a, new System.Numerics.Vector2(sw, 0)))
                        {
                            sym.Axis = a;
                            c = true;
                        }
                    }
                }
                c |= ImGui.Checkbox("Flip", ref sym.Flip);
                c |= ImGui.Checkbox("Slice Along Mirror", ref sym.Slice);
                c |= ImGui.Checkbox("Weld Seam", ref sym.Weld);
                if (sym.Weld)
                {
                    layout.Label("Threshold");
                    c |= ImGui.DragFloat("##symth", ref sym.Threshold, 0.0005f, 0, 1, "%.4f m");
                }
                layout.Label("Mirror position");
                c |= ImGui.DragFloat("##symoff", ref sym.Offset, 0.005f, -1000, 1000, "%.3f m");
                Theme.Tip("Moves the mirror plane along the axis (the mirror gizmo).");
                break;

            case ArrayModifier arr:
                layout.Label("Count");
                // Dragging clamps the copy count to the range 1 to 1000.
                c |= ImGui.DragInt("##cnt", ref arr.Count, 0.1f, 1, 1000);
                c |= ImGui.Checkbox("Relative Offset", ref arr.UseRelativeOffset);
                if (arr.UseRelativeOffset)
                {
                    layout.Label("Factor");
                    c |= ImGui.DragFloat3("##rel", ref arr.RelativeOffset, 0.01f);
                }
                c |= ImGui.Checkbox("Constant Offset", ref arr.UseConstantOffset);
                if (arr.UseConstantOffset)
                {
                    layout.Label("Distance");
                    c |= ImGui.DragFloat3("##con", ref arr.ConstantOffset, 0.01f);
                }
                c |= ImGui.Checkbox("Merge##2", ref arr.MergeVertices);
                if (arr.MergeVertices)
                {
                    layout.Label("Distance");
                    c |= ImGui.DragFloat("##amd", ref arr.MergeDistance, 0.001f, 0, 10, "%.3f m");
                }
                break;

            case SolidifyModifier s:
                layout.Label("Thickness");
                c |= ImGui.DragFloat("##th", ref s.Thickness, 0.001f, -10, 10, "%.3f m");
                layout.Label("Offset");
                c |= ImGui.SliderFloat("##off", ref s.Offset, -1, 1, "%.2f");
                c |= ImGui.Checkbox("Even Thickness", ref s.EvenThickness);
                c |= ImGui.Checkbox("Fill Rim", ref s.FillRim);
                c |= ImGui.Checkbox("Flip Normals", ref s.FlipNormals);
                break;

            case SubdivisionModifier sub:
                // Only two algorithms exist, so the toggle state comes from the CatmullClark flag:
                // 0 for Catmull-Clark, 1 for Simple.
                int algo = sub.CatmullClark ? 0 : 1;
                float aw = (ImGui.GetContentRegionAvail().X - 2) / 2;
                if (Theme.Toggle("Catmull-Clark", algo == 0, new System.Numerics.Vector2(aw, 0))) { sub.CatmullClark = true; c = true; }
                ImGui.SameLine(0, 2);
                if (Theme.Toggle("Simple", algo == 1, new System.Numerics.Vector2(aw, 0))) { sub.CatmullClark = false; c = true; }
                layout.Label("Levels Viewport");
                // Viewport and render levels are separate sliders, each limited to 0–4.
                c |= ImGui.SliderInt("##lv", ref sub.LevelsViewport, 0, 4);
                layout.Label("Render");
                c |= ImGui.SliderInt("##lr", ref sub.LevelsRender, 0, 4);
                Ui.TextDisabled("Render = level used in the GTA export. Mind the 65k vertex limit.");
                break;

            case WeldModifier w:
                layout.Label("Distance");
                c |= ImGui.DragFloat("##wd", ref w.Distance, 0.0005f, 0, 10, "%.4f m");
                break;

            case CleanUpModifier cl:
                layout.Label("Flat angle");
                c |= ImGui.SliderFloat("##ca", ref cl.Angle, 0f, 10f, "%.1f deg");
                Theme.Tip("Faces this close to flat become one polygon. 0 = only perfectly flat areas. Higher = fewer faces on slightly curved surfaces.");
                c |= ImGui.Checkbox("Keep UV seams and colours", ref cl.KeepUvSeams);
                Theme.Tip("Never merge across a texture seam or a vertex colour change: the texture stays exactly in place.");
                c |= ImGui.Checkbox("Remove points on straight edges", ref cl.StraightPoints);
                c |= ImGui.Checkbox("Straight quads on flat areas", ref cl.Quads);
                Theme.Tip("Flat areas rebuilt as rows of quads (closed meshes only, kept only if the shape and texture stay the same).");
                if (cl.LastReport != null) Ui.TextDisabled(cl.LastReport.ToString());
                Ui.TextDisabled("Nothing is deleted: remove the modifier to get every edge back.");
                break;

            case TriangulateModifier t:
                layout.Label("Minimum Vertices");
                c |= ImGui.SliderInt("##mv", ref t.MinVertices, 4, 12);
                break;

            case SmoothModifier sm:
                c |= layout.AxisChecks("Axis", ref sm.X, ref sm.Y, ref sm.Z);
                layout.Label("Factor");
                c |= ImGui.DragFloat("##sf", ref sm.Factor, 0.01f, -10, 10);
                layout.Label("Repeat");
                c |= ImGui.DragInt("##sr", ref sm.Repeat, 0.1f, 0, 200);
                break;

            case SmoothByAngleModifier sb:
                layout.Label("Angle");
                c |= ImGui.SliderFloat("##ang", ref sb.Angle, 0, 180, "%.0f°");
                break;

            case ProOptimizerModifier po:
                layout.Label("Vertex %");
                c |= ImGui.SliderFloat("##popct", ref po.Percent, 1f, 100f, "%.1f %%");
                Theme.Tip("How many vertices to keep. 50 % = about half the polygons. UVs, colours and materials stay exact.");
                c |= ImGui.Checkbox("Keep borders", ref po.KeepBorders);
                c |= ImGui.Checkbox("Keep UV seams", ref po.KeepUvSeams);
                c |= ImGui.Checkbox("Keep material borders", ref po.KeepMaterialBorders);
                // Shows the polygon count before and after the stack by evaluating Current,
                // recomputed every frame while this row is expanded.
                var owner = Current;
                if (owner != null)
                {
                    var pv = owner.Evaluated(false, false);
                    Ui.TextDisabled($"{owner.Mesh.Faces.Count:N0} -> {pv.Faces.Count:N0} polygons");
                }
                break;

            case SkinModifier skin:
                // The layout's Label method is passed in so these editors line up their labels
                // with the rest of the panel.
                c |= SkinFields(skin, layout.Label);
                break;
            
            case FfdModifier ffd:
                c |= FfdFields(ffd, layout.Label);
                break;

            case CastModifier cr:
                layout.Label("Shape");
                // Shape is stored as an index into these three names.
                c |= ImGui.Combo("##shape", ref cr.Shape, new[] { "Sphere", "Cylinder", "Cuboid" }, 3);
                layout.Label("Factor");
                c |= ImGui.DragFloat("##cf", ref cr.Factor, 0.01f, -2, 2);
                layout.Label("Radius");
                // A radius of 0 or less is shown as "auto" instead of a number.
                c |= ImGui.DragFloat("##cr", ref cr.Radius, 0.01f, 0, 1000, cr.Radius <= 0 ? "auto" : "%.3f m");
                break;

            case DisplaceNoiseModifier dn:
                layout.Label("Strength");
                c |= ImGui.DragFloat("##ds", ref dn.Strength, 0.005f, -10, 10, "%.3f m");
                layout.Label("Midlevel");
                c |= ImGui.SliderFloat("##dm", ref dn.MidLevel, 0, 1);
                layout.Label("Noise Size");
                c |= ImGui.DragFloat("##dz", ref dn.Size, 0.01f, 0.01f, 100, "%.2f m");
                layout.Label("Seed");
                c |= ImGui.DragInt("##dseed", ref dn.Seed, 0.2f, 0, 9999);
                break;
        }

        // Any change also sets the editor-wide Dirty flag.
        if (c) Dirty = true;
        return c;
    }
}
