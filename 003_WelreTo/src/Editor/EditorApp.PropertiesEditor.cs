/*
 * Draws the editor's right-hand properties panel and the add-ons section of the preferences, and
 * holds the helpers that keep textures in place when some corners of a face move.
 * DrawPropertiesEditor pins a window below the menu and toolbar. Inside it, a narrow strip of icon
 * tabs is filtered by map mode and by whether any add-on panels exist, and the body hands the
 * chosen tab to its own drawing method. The chosen tab is kept in propTab across frames, and
 * changes of sub-object level save and restore it through propTabBeforeEdit and propLastLevel.
 * CaptureUvMaps must run while the vertices listed in xfVerts are still in place and ApplyUvMaps
 * after they move, because both work on the shared uvMaps list. PrefsAddons copies add-on DLLs
 * into AddonFolder and switches loaded add-ons on or off, saving the disabled names in Settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, Core.Addons.IAddonHost
    {
        private void PrefsAddons()
        {
            Ui.Heading("Add-ons");
            // Three buttons share one row, and the 8 px taken off are the two 4 px gaps from
            // SameLine(0, 4). For example, 308 px of available width gives three 100 px buttons.
            float hw = (ImGui.GetContentRegionAvail().X - 8f) / 3f;
            if (ImGui.Button("Install from file...", new Vector2(hw, 0)))
            {
                using var d = new OpenFileDialog
                { Filter = "Landenor add-on (*.dll)|*.dll", Multiselect = true, Title = "Install add-on" };
                if (ShowFileDialog(d) == DialogResult.OK)
                {
                    // The folder is created first so the copy has a target. Each chosen file keeps
                    // its name and overwrites any file of the same name, and nothing is loaded
                    // here, which is why the status asks for a restart.
                    Directory.CreateDirectory(AddonFolder);
                    foreach (string f in d.FileNames)
                        File.Copy(f, Path.Combine(AddonFolder, Path.GetFileName(f)), true);
                    SetStatus("Add-on copied. Restart Landenor to load it.");
                }
                // after the modal file chooser, release the keys it left held
                Input.ReleaseAllKeys();
            }
            ImGui.SameLine(0, 4);
            if (ImGui.Button("Open add-ons folder", new Vector2(hw, 0)))
            {
                Directory.CreateDirectory(AddonFolder);
                // UseShellExecute hands the folder path to the operating system shell, which opens
                // it in the file browser instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = AddonFolder, UseShellExecute = true });
            }
            ImGui.SameLine(0, 4);
            // The button only asks for the popup to open. BeginPopup then draws it on every frame
            // until it closes, so the help text stays outside the button's if block.
            if (ImGui.Button("How to write one", new Vector2(hw, 0))) ImGui.OpenPopup("addonhelp");
            if (ImGui.BeginPopup("addonhelp"))
            {
                Ui.Text("A Landenor add-on is a C# class library (.NET 8):");
                Ui.TextDisabled("1. Reference WelreTo.Core.dll (and ImGui.NET.dll for panels).");
                Ui.TextDisabled("2. Write a public class implementing WelreTo.Core.Addons.ISolrotixAddon.");
                Ui.TextDisabled("3. In Register(host): host.AddCommand(...), host.AddPanel(...).");
                Ui.TextDisabled("4. Put the .dll in the add-ons folder and restart Landenor.");
                Ui.TextDisabled("Example project: WelreTo\\Addons\\SolrotixExampleAddon in the source folder.");
                ImGui.EndPopup();
            }
            Ui.TextDisabled(AddonFolder);
            ImGui.Separator();

            if (addons.Count == 0) Ui.TextDisabled("No add-on installed.");
            // The loop walks a copy made by ToList, so enabling or disabling an add-on during the
            // loop cannot break the enumeration even if the add-on list changes.
            foreach (var a in addons.ToList())
            {
                // File plus name makes a separate ID scope for each row, so every row's "##on"
                // checkbox is a distinct widget even though they all share one label.
                ImGui.PushID(a.File + a.Name);
                bool on = a.Registered;
                // An add-on without an instance still shows its checkbox, greyed out. A disabled
                // checkbox cannot be clicked, so Instance cannot change before the matching test
                // that ends the disabled block, which keeps Begin and EndDisabled paired.
                if (a.Instance == null) ImGui.BeginDisabled();
                if (ImGui.Checkbox("##on", ref on))
                {
                    // Turning an add-on on removes its name from DisabledAddons, and turning it
                    // off adds the name only if it is absent, so the list never holds duplicates.
                    // Settings are saved right after each toggle.
                    if (on) { Settings.DisabledAddons.Remove(a.Name); EnableAddon(a); }
                    else { if (!Settings.DisabledAddons.Contains(a.Name)) Settings.DisabledAddons.Add(a.Name); DisableAddon(a); }
                    Settings.Save();
                }
                if (a.Instance == null) ImGui.EndDisabled();
                ImGui.SameLine();
                Ui.Text(a.Name + "  " + a.Version);
                if (!string.IsNullOrEmpty(a.Author)) { ImGui.SameLine(); Ui.TextDisabled("by " + a.Author); }
                if (!string.IsNullOrEmpty(a.Description)) Ui.TextDisabled("      " + a.Description);
                if (a.Registered) Ui.TextDisabled($"      {a.Commands.Count} command(s), {a.Panels.Count} panel(s)");
                if (a.Error != null) Ui.TextColored(new Vector4(1f, 0.5f, 0.4f, 1), "      " + a.Error);
                ImGui.PopID();
            }
        }

        // ---------------------------------------------------------- UV preserve
        // When some corners of a face are moved, their UVs stay and the texture stretches.
        // Before the move, each partly moved face gets a linear map from its plane to UV;
        // afterwards the moved corners take their UVs from that map, so the texture stays put.

        private void CaptureUvMaps(SceneObject o)
        {
            // The list is cleared before any early return, so maps left from an earlier move can
            // never be applied when preserving is off or nothing is being moved.
            uvMaps.Clear();
            if (!Settings.PreserveUVs || o?.Mesh == null || xfVerts.Count == 0) return;
            PolyMesh m = o.Mesh;
            // before the move: faces with some, but not all, corners moved
            for (int fi = 0; fi < m.Faces.Count; fi++)
            {
                var f = m.Faces[fi];
                int moved = 0;
                foreach (int vi in f.V) if (xfVerts.ContainsKey(vi)) moved++;
                // Faces with no moved corner keep their UVs, and fully moved faces are left with
                // theirs. Faces under three corners cannot define a plane. For example, a quad
                // with two of its four corners moved gets a map.
                if (moved == 0 || moved == f.V.Length || f.V.Length < 3) continue;
                var uvMap = FitUvMap(m, f);
                if (uvMap != null)
                { uvMap.Face = fi; uvMap.SourceObj = o.Id; uvMaps.Add(uvMap); }
            }
        }

        private void ApplyUvMaps(SceneObject o)
        {
            if (uvMaps.Count == 0) return;
            PolyMesh m = o.Mesh;
            foreach (var uvMap in uvMaps)
            {
                // Each map is tied to the object id and face index it was captured from. The range
                // check skips indices past the current face count, and the maps assume the face
                // order did not change between capture and apply.
                if (uvMap.SourceObj != o.Id || uvMap.Face >= m.Faces.Count) continue;
                var f = m.Faces[uvMap.Face];
                for (int k = 0; k < f.V.Length; k++)
                {
                    if (!xfVerts.ContainsKey(f.V[k])) continue;  // only the moved corners get new UVs
                    // A moved corner is projected onto the captured frame around the old centre C.
                    // That gives plane coordinates a and b, and the new UV is U.X*a + U.Y*b + U.Z,
                    // with V worked out the same way.
                    var d = m.Verts[f.V[k]] - uvMap.C;
                    float a = Vector3.Dot(d, uvMap.T), b = Vector3.Dot(d, uvMap.B);
                    f.UV[k] = new Vector2(uvMap.U.X * a + uvMap.U.Y * b + uvMap.U.Z, uvMap.V.X * a + uvMap.V.Y * b + uvMap.V.Z);
                }
            }
        }

        /// <summary>Least-squares fit of a linear map from a face's plane (coordinates along T and B
        /// around the centre C) to UV. Returns null for a degenerate face.</summary>
        private static UvMap FitUvMap(PolyMesh m, Face f)
        {
            // A near-zero normal means the face has no usable plane, so no map is made.
            var nrm = m.FaceNormal(f);
            if (nrm.LengthSquared() < 1e-12f) return null;
            nrm = Vector3.Normalize(nrm);
            var c = Vector3.Zero;
            foreach (int vi in f.V) c += m.Verts[vi];
            c /= f.V.Length;
            // The first edge, with its component along the normal removed, gives the in-plane axis
            // t. Cross(normal, t) then gives bi, and together they make an orthonormal frame in
            // the face plane. A first edge that is parallel to the normal or too short yields
            // null.
            var t = m.Verts[f.V[1]] - m.Verts[f.V[0]];   // in plane, origin corner -> neighbour
            t -= Vector3.Dot(t, nrm) * nrm;
            if (t.LengthSquared() < 1e-12f) return null;
            t = Vector3.Normalize(t);
            var bi = Vector3.Cross(nrm, t);
            // least squares: u ~ u0 + a*t + g*bi-coords, 3 coefficients each
            double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0, N = f.V.Length;
            double su = 0, sau = 0, sbu = 0, sv = 0, sav = 0, sbv = 0;
            for (int k = 0; k < f.V.Length; k++)
            {
                var d = m.Verts[f.V[k]] - c;
                double x = Vector3.Dot(d, t), y = Vector3.Dot(d, bi);
                var uv = f.UV[k];
                sxx += x * x; sxy += x * y; syy += y * y; sx += x; sy += y;
                su += x * uv.X; sau += y * uv.X; sbu += uv.X;
                sv += x * uv.Y; sav += y * uv.Y; sbv += uv.Y;
            }
            // This is the determinant of the normal matrix, expanded along its first row. Solve
            // uses Cramer's rule with the same cofactors to return (a, b, d). For a square with
            // corners at x,y = ±1 and u = (x+1)/2, the sums give det = 64 and a = 32/64 = 0.5, b =
            // 0, d = 0.5.
            double det = sxx * (syy * N - sy * sy) - sxy * (sxy * N - sy * sx) + sx * (sxy * sy - syy * sx);
            Vector3 Solve(double r0, double r1, double r2)
            {
                double a = (r0 * (syy * N - sy * sy) - sxy * (r1 * N - sy * r2) + sx * (r1 * sy - syy * r2)) / det;
                double b = (sxx * (r1 * N - sy * r2) - r0 * (sxy * N - sy * sx) + sx * (sxy * r2 - r1 * sx)) / det;
                double d = (sxx * (syy * r2 - r1 * sy) - sxy * (sxy * r2 - r1 * sx) + r0 * (sxy * sy - syy * sx)) / det;
                return new Vector3((float)a, (float)b, (float)d);
            }
            // The determinant is checked only after the local function is declared, and a
            // near-singular system, such as corners lying on one line in the plane, returns null
            // before Solve can divide by it.
            if (Math.Abs(det) < 1e-14) return null;
            return new UvMap { C = c, T = t, B = bi, U = Solve(su, sau, sbu), V = Solve(sv, sav, sbv) };
        }

        // ------------------------------------------------------------------ right properties editor (Blender Properties)
        private void DrawPropertiesEditor()
        {
            if (!ShowPanel) return;
            // The window is pinned to the right edge, panelW wide, and runs from just below the
            // menu and toolbar down to just above the status bar.
            float y0 = menuH + toolbarH;
            ImGui.SetNextWindowPos(new Vector2(gpu.Width - panelW, y0));
            ImGui.SetNextWindowSize(new Vector2(panelW, gpu.Height - y0 - statusH));
            // Zero padding applies at Begin so the tab strip sits flush against the window edge.
            // The style is popped right after, and the body pushes its own padding later.
            ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(0, 0));
            ImGui.Begin("##properties", ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoTitleBar
                | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoBringToFrontOnFocus);
            ImGui.PopStyleVar();
            // The strip is 30 px wide: each tab is 24 px with a 3 px inset on the left.
            ImGui.BeginChild("##ptabs", new Vector2(30, 0), ImGuiChildFlags.None, ImGuiWindowFlags.NoScrollbar);
            // vertical Blender-style tabs
            var dlTabs = ImGui.GetWindowDrawList();
            dlTabs.AddRectFilled(ImGui.GetWindowPos(), ImGui.GetWindowPos() + ImGui.GetWindowSize(),
                ImGui.ColorConvertFloat4ToU32(Theme.PanelDark));
            ImGui.SetCursorPosY(6f);
            foreach (var (tab, tip, col) in PropTabs)
            {
                // In map mode the weapon, vehicle and ped tabs are hidden. When the current object
                // is not map-editable, the Tripo tab is hidden too, and so are the Modifiers,
                // Data, Material and Paint tabs unless the object is a map game model. && binds
                // before ||, so the editable test covers only those last groups. Outside map mode
                // the Map tab is hidden.
                if (tab == PropTab.Addons && !AnyAddonPanels) continue;   // nothing to show: hide the tab entirely
                // map mode: no weapon, vehicle or ped tabs; a map object that is not editable hides
                // the Tripo tab, and the mesh tabs too unless it is a game model
                if (MapMode && (tab is PropTab.Weapon or PropTab.Vehicle or PropTab.Ped
                    || !MapEditable(Current) && (tab == PropTab.Tripo
                        || (tab is PropTab.Modifiers or PropTab.Data or PropTab.Material or PropTab.Paint) && !MapGameModel(Current)))) continue;
                if (!MapMode && tab == PropTab.Map) continue;
                // An extra 6 px gap above the Object and Gta tabs splits the strip into groups.
                if (tab is PropTab.Object or PropTab.Gta) ImGui.SetCursorPosY(ImGui.GetCursorPosY() + 6f);
                var tabTl = ImGui.GetCursorScreenPos() + new Vector2(3, 0);
                ImGui.SetCursorScreenPos(tabTl);
                bool on = propTab == tab;
                ImGui.PushID((int)tab);
                // The invisible button supplies only the click and hover area. Its background,
                // hover ring and icon are all drawn by hand on the strip's draw list.
                if (ImGui.InvisibleButton("##t", new Vector2(24, 24))) propTab = tab;
                TutRect("tab_" + tab.ToString());
                bool hov = ImGui.IsItemHovered();
                ImGui.PopID();
                if (on || hov)
                    dlTabs.AddRectFilled(tabTl, tabTl + new Vector2(24, 24),
                        ImGui.ColorConvertFloat4ToU32(on ? Theme.Panel : Theme.Button), 4);
                if (Theme.Neon)
                {
                    // the marker glides to the selected tab; the hover ring fades in smoothly
                    if (on)
                    {
                        // The marker eases exponentially toward the selected tab at a rate of 16
                        // per second. For a 1/60 s frame the factor is 1 - e^-0.267 ≈ 0.23, so it
                        // covers about 23% of the remaining gap. dt is capped at 0.05 s so a slow
                        // frame cannot make it jump most of the way, and a negative tabMarkY,
                        // meaning not yet placed, snaps straight to the tab.
                        float dt = MathF.Min(ImGui.GetIO().DeltaTime, 0.05f);
                        tabMarkY = tabMarkY < 0
                            ? tabTl.Y
                            : tabMarkY + (tabTl.Y - tabMarkY) * (1f - MathF.Exp(-dt * 16f));
                    }
                    // Theme.Ease gets an id made from a fixed base plus the tab value, along with
                    // the hover state. The ring's alpha is 0.8 times the returned value, and the
                    // ring is skipped below 0.01.
                    float hv = Theme.Ease(0x7AB00000u + (uint)tab, hov);
                    if (hv > 0.01f)
                        dlTabs.AddRect(tabTl, tabTl + new Vector2(24, 24),
                            ImGui.ColorConvertFloat4ToU32(new Vector4(Theme.NeonOrange.X, Theme.NeonOrange.Y, Theme.NeonOrange.Z, 0.8f * hv)),
                            5, ImDrawFlags.None, 1.5f);
                }
                // icon
                DrawTabIcon(dlTabs, tab, tabTl + new Vector2(12, 12), col);
                if (hov) ImGui.SetTooltip(tip);
                // The next tab starts 27 px lower: the 24 px button plus a 3 px gap. X goes back
                // to the strip's left edge.
                ImGui.SetCursorScreenPos(new Vector2(ImGui.GetWindowPos().X, tabTl.Y + 27));
            }
            // the sliding laser marker, drawn once the tab strip is laid out
            if (Theme.Neon && tabMarkY >= 0)
            {
                var wp = ImGui.GetWindowPos();
                dlTabs.AddRectFilled(new Vector2(wp.X, tabMarkY + 3), new Vector2(wp.X + 3f, tabMarkY + 21),
                    ImGui.ColorConvertFloat4ToU32(Theme.NeonOrange), 2f);
                dlTabs.AddRectFilled(new Vector2(wp.X, tabMarkY + 3), new Vector2(wp.X + 7f, tabMarkY + 21),
                    ImGui.ColorConvertFloat4ToU32(new Vector4(Theme.NeonOrange.X, Theme.NeonOrange.Y, Theme.NeonOrange.Z, 0.18f)), 3f);
            }
            // The empty item makes the last cursor move count as content before the child ends.
            ImGui.Dummy(Vector2.Zero);
            ImGui.EndChild();
            // Zero spacing puts the body flush to the right of the tab strip.
            ImGui.SameLine(0, 0);
            // entering sub-object mode from an object-level tab opens Data; leaving it restores the tab
            if (Level != propLastLevel)
            {
                if (propLastLevel == SubObject.Object && Level != SubObject.Object
                    && propTab is PropTab.Tool or PropTab.Scene or PropTab.Object or PropTab.Modifiers)
                {
                    propTabBeforeEdit = propTab;
                    propTab = PropTab.Data;
                }
                else if (Level == SubObject.Object && propTabBeforeEdit is { } b)
                {
                    if (propTab == PropTab.Data) propTab = b;
                }
                if (Level == SubObject.Object) propTabBeforeEdit = null;
                propLastLevel = Level;
            }
            ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(8, 6));
            ImGui.BeginChild("##pbody", Vector2.Zero, ImGuiChildFlags.AlwaysUseWindowPadding);
            // Each tab's method draws inside the padded body child, and a PropTab value not listed
            // here leaves the body empty.
            switch (propTab)
            {
                case PropTab.Object:    ObjectProps(); break;
                case PropTab.Modifiers: ModifierProps(); break;
                case PropTab.Data:      DataProps(); break;
                case PropTab.Material:  MaterialProps(); break;
                case PropTab.Light:     LightTabProps(); break;
                case PropTab.Paint:     PaintProps(); break;
                case PropTab.Gta: HubObject(); break;
                case PropTab.Weapon:    WeaponProps(); break;
                case PropTab.Vehicle:   VehicleProps(); break;
                case PropTab.Ped:       PedProps(); break;
                case PropTab.Tripo:     HubTripo(); break;
                case PropTab.Addons:    AddonProps(); break;
                case PropTab.Tool:      ToolProps(); break;
                case PropTab.Scene:     SceneProps(); break;
                case PropTab.Map:       MapProps(); break;
            }
            ImGui.EndChild();
            ImGui.PopStyleVar();
            ImGui.End();
        }

        /// <summary>
        /// c is the centre of the 24 px tab button, so each icon stays within about ±9 px of it. A
        /// tab with no case here draws no icon.
        /// </summary>
        private static void DrawTabIcon(ImDrawListPtr dl, PropTab tab, Vector2 c, uint col)
        {
            switch (tab)
            {
                case PropTab.Map:   // a planet: globe with a meridian seam
                    dl.AddCircle(c, 7f, col, 16, 1.6f);
                    dl.AddLine(c - new Vector2(7, 0), c + new Vector2(7, 0), col, 1.2f);
                    dl.AddBezierCubic(c - new Vector2(0, 7), c + new Vector2(-5f, -3f), c + new Vector2(-5f, 3f), c + new Vector2(0, 7), col, 1.2f);
                    dl.AddBezierCubic(c - new Vector2(0, 7), c + new Vector2(5f, -3f), c + new Vector2(5f, 3f), c + new Vector2(0, 7), col, 1.2f);
                    break;
                case PropTab.Weapon:   // pistol silhouette
                    dl.AddRectFilled(c + new Vector2(-7, -4), c + new Vector2(7, 0), col, 1f);
                    dl.AddRectFilled(c + new Vector2(-6, 0), c + new Vector2(-2, 7), col, 1f);
                    dl.AddLine(c + new Vector2(-1, 0), c + new Vector2(1, 3), col, 1.5f);
                    break;
                case PropTab.Vehicle:  // car silhouette
                    dl.AddRectFilled(c + new Vector2(-8, -1), c + new Vector2(8, 3), col, 2f);
                    dl.AddRectFilled(c + new Vector2(-4, -5), c + new Vector2(4, -1), col, 2f);
                    dl.AddCircleFilled(c + new Vector2(-4.5f, 4), 2.3f, col);
                    dl.AddCircleFilled(c + new Vector2(4.5f, 4), 2.3f, col);
                    break;
                case PropTab.Ped:      // humanoid
                    dl.AddCircleFilled(c + new Vector2(0, -5), 2.8f, col, 12);
                    dl.AddRectFilled(c + new Vector2(-3.5f, -1.5f), c + new Vector2(3.5f, 4), col, 1.5f);
                    dl.AddRectFilled(c + new Vector2(-3, 4), c + new Vector2(-0.7f, 8), col);
                    dl.AddRectFilled(c + new Vector2(0.7f, 4), c + new Vector2(3, 8), col);
                    break;
                case PropTab.Tool:     // wrench
                    dl.AddLine(c + new Vector2(-6, 6), c + new Vector2(2, -2), col, 2.5f);
                    dl.AddRectFilled(c + new Vector2(1, -7), c + new Vector2(7, -1), col, 1f);
                    break;
                case PropTab.Scene: // directional light: cone + beam
                    dl.AddTriangleFilled(c + new Vector2(-7, 6), c + new Vector2(-1, 6), c + new Vector2(-4, -6), col);
                    dl.AddCircleFilled(c + new Vector2(4, 2), 4f, col);
                    break;
                case PropTab.Object:   // orange square
                    dl.AddRect(c - new Vector2(6, 6), c + new Vector2(6, 6), col, 2f, ImDrawFlags.None, 2f);
                    dl.AddRectFilled(c - new Vector2(3, 3), c + new Vector2(3, 3), col, 1f);
                    break;
                case PropTab.Modifiers: // wrench
                    dl.AddLine(c + new Vector2(-6, 6), c + new Vector2(2, -2), col, 3f);
                    dl.AddCircle(c + new Vector2(3.5f, -3.5f), 4f, col, 12, 2.5f);
                    break;
                case PropTab.Data: // green triangle with points
                    var a = c + new Vector2(0, -7); var b = c + new Vector2(-7, 6); var d = c + new Vector2(7, 6);
                    dl.AddTriangle(a, b, d, col, 2f);
                    foreach (var p in new[] { a, b, d }) dl.AddCircleFilled(p, 2.2f, col);
                    break;
                case PropTab.Material: // sphere with a highlight
                    dl.AddCircleFilled(c, 7f, col, 20);
                    dl.AddCircleFilled(c + new Vector2(-2.5f, -2.5f), 2.5f, 0xC0FFFFFF, 12);
                    break;
                case PropTab.Light: // bulb
                    dl.AddCircleFilled(c + new Vector2(0, -2), 5f, col, 16);
                    dl.AddRectFilled(c + new Vector2(-2.5f, 3), c + new Vector2(2.5f, 7), col, 1f);
                    foreach (float ang in new[] { -2.4f, -1.57f, -0.75f })
                        dl.AddLine(c + new Vector2(0, -2) + new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * 7f,
                                   c + new Vector2(0, -2) + new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * 9f, col, 1.5f);
                    break;
                case PropTab.Paint: // brush
                    dl.AddLine(c + new Vector2(5, -6), c + new Vector2(-1, 1), col, 2.5f);
                    dl.AddCircleFilled(c + new Vector2(-3, 4), 3.5f, col);
                    break;
                case PropTab.Gta: // G
                    dl.AddText(c - new Vector2(4, 7), col, "G");
                    break;
                case PropTab.Tripo: // generative
                    dl.AddText(c - new Vector2(7, 7), col, "AI");
                    break;

                case PropTab.Addons:   // puzzle piece
                    dl.AddRectFilled(c - new Vector2(6, 4), c + new Vector2(5, 7), col, 1f);
                    dl.AddCircleFilled(c + new Vector2(0, -5), 3f, col);
                    dl.AddCircleFilled(c + new Vector2(6, 2), 3f, col);
                    break;
            }
        }

        // ------------------------------------------------------------------ Tool tab (right)
        private void ToolProps()
        {
            // The Tool tab shows the creation and scale panels first, then snapping. The checkbox
            // and drags edit the Snap, GridStep and AngleSnap fields in place through ref.
            CreateTab();
            ScalePanel();
            if (Ui.Header("Snapping", Open))
            {
                ImGui.Checkbox("Snap (Shift+Tab)", ref Snap);
                ImGui.SetNextItemWidth(-90);
                // The drag bounds keep the grid increment between 0.001 and 100 m and the rotation
                // snap between 0.5° and 90°. Width -90 leaves 90 px for each label.
                ImGui.DragFloat("Increment", ref GridStep, 0.005f, 0.001f, 100f, "%.3f m");
                ImGui.SetNextItemWidth(-90);
                ImGui.DragFloat("Rotation", ref AngleSnap, 0.5f, 0.5f, 90f, "%.1f°");
            }
        }

        // ------------------------------------------------------------------ Scene tab (right)
        private void SceneProps()
        {
            UtilitiesTab();
        }

        // ------------------------------------------------------------------ right-panel editors
        private void ObjectProps()
        {
            var o = Current;
            if (o == null)
            {
                // With no active object, the message tells apart a multi-selection without an
                // active one from an empty selection.
                Ui.TextDisabled(Selected.Count > 1 ? $"{Selected.Count} objects selected, none active." : "No active object.");
                return;
            }
            ObjectHeader(o, "Object");

            // -------- Boolean: active object with the other selected ones
            if (Selected.Count > 1 && Ui.Header("Boolean", Open))
            {
                // Three equal buttons, with 2×4 px set aside for the gaps between them.
                float bw = (ImGui.GetContentRegionAvail().X - 2 * 4) / 3f;
                if (ImGui.Button("Union", new Vector2(bw, 0))) Boolean(WelreTo.Core.Mesh.Csg.Op.Union);
                TutRect("bool_union"); ImGui.SameLine();
                if (ImGui.Button("Subtract", new Vector2(bw, 0))) Boolean(WelreTo.Core.Mesh.Csg.Op.Subtract);
                TutRect("bool_sub"); ImGui.SameLine();
                if (ImGui.Button("Intersect", new Vector2(bw, 0))) Boolean(WelreTo.Core.Mesh.Csg.Op.Intersect);
                TutRect("bool_int");
                // The operation runs on the active object. The other selected objects act as
                // cutters and are hidden afterwards.
                Ui.TextDisabled($"Applies to {o.Name} (active). The other selected objects are the cutters, hidden afterwards.");
            }

            // ---------------------------------------------- parametric primitive
            if (o.Shape != null) ShapePanel(o);

            // ---------------------------------------------- Transform (Location/Rotation/Scale)
            if (Ui.Header("Transform", Open))
            {
                var pos = o.Position;
                // Each edited vector is copied into v before Do, so the lambda captures that
                // value. The change is applied through Do with a label rather than assigned on the
                // spot.
                if (Vec3Row("Location", ref pos, 0.01f, "%.3f m")) { var v = pos; Do("Location", () => o.Position = v); }
                // Rotation is shown as XYZ Euler degrees converted from the quaternion on every
                // frame, and an edit converts back with EulerDegToQuat.
                var euler = QuatToEulerDeg(o.Rotation);
                if (Vec3Row("Rotation", ref euler, 0.5f, "%.1f°")) { var v = euler; Do("Rotation", () => o.Rotation = EulerDegToQuat(v)); }
                var sc = o.Scale;
                if (Vec3Row("Scale", ref sc, 0.01f, "%.3f")) { var v = sc; Do("Scale", () => o.Scale = v); }
                Ui.TextDisabled("Mode: XYZ Euler");
            }

            // ---------------------------------------------- splat object: flat properties
            if (IsSplat(o))
            {
                SplatPanel(o);
                if (Ui.Header("Visibility", Open))
                {
                    bool hd = o.Hidden;
                    if (ImGui.Checkbox("Hide in Viewport", ref hd)) o.Hidden = hd;
                }
                return;
            }

            // ---------------------------------------------- pivot & apply
            if (Ui.Header("Origin & Apply", Open))
            {
                // Two buttons per row with a 4 px gap, laid out as two rows of two.
                float bw = (ImGui.GetContentRegionAvail().X - 4) / 2;
                if (ImGui.Button("Origin to Geometry", new Vector2(bw, 0))) CenterPivot();
                ImGui.SameLine();
                if (ImGui.Button("Origin to Base", new Vector2(bw, 0))) PivotToBase();
                if (ImGui.Button("Origin to 3D Cursor", new Vector2(bw, 0))) OriginToCursor();
                ImGui.SameLine();
                if (ImGui.Button("Apply Rot & Scale", new Vector2(bw, 0))) ResetXForm();
                Theme.Tip("Ctrl+A > Rotation & Scale: bakes them into the mesh (needed for collisions and rooms).");
            }

            // ---------------------------------------------- Visibility / Display
            if (Ui.Header("Visibility", Open))
            {
                bool hidden = o.Hidden;
                if (ImGui.Checkbox("Hide in Viewport##2", ref hidden)) o.Hidden = hidden;
                bool frz = o.Frozen;
                if (ImGui.Checkbox("Disable Selection", ref frz)) o.Frozen = frz;
                var wc = o.WireColour;
                if (ImGui.ColorEdit3("Viewport Display Colour", ref wc, ImGuiColorEditFlags.NoInputs)) o.WireColour = wc;
            }
            // Instancing is drawn last, and only for objects that are not splats.
            InstancePanel(o);
        }
    }
}
