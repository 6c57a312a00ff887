/*
 * Draws the node-graph window for one paint layer of the current texture, and holds the entry
 * points that open a scene. Each frame DrawNodeEditor draws the grid and wires, then each node
 * card with its pins and NodeParams widgets, then a background button for panning and right-click
 * adding, then finishes any wire drag, handles Delete and shows the add popup. Any edit sets a
 * local flag that calls Changed and sets nodePending, and the texture re-bake is throttled from
 * that flag. The scene browser methods share openFolder, openSel, openListedFor and openWin, and
 * OpenPick and OpenDialog use the same "Open scene" key in LastFolders.
 */
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Paint;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>The node editor for the selected texture's node layer: nodes, their wires and
    /// parameters; edits re-bake the texture.</summary>
    private void DrawNodeEditor()
    {
        // When the window is closed, nothing is submitted to ImGui this frame.
        if (!nodeOpen) return;
        var t = Current?.Paint?.Cur;
        // The editor works on the layer it was opened for, while that layer has a graph. If there
        // is none, the window closes itself.
        var pl = t == null ? null : t.Layers.FirstOrDefault(l => l.Graph != null && l.Id == nodeLayerId);
        // Returns before Begin, so no End call is owed. A missing texture or a layer whose graph
        // is gone also clears nodeOpen.
        if (pl?.Graph == null) { nodeOpen = false; return; }
        var g = pl.Graph;

        ImGui.SetNextWindowSize(new Vector2(980, 560), ImGuiCond.FirstUseEver);
        var io = ImGui.GetIO(); var ds = io.DisplaySize;
        // The first placement is half the display width minus 560 (at least 10), and 600 above the
        // bottom (at least 60). On a 1920x1080 display that is (400, 480).
        ImGui.SetNextWindowPos(new Vector2(MathF.Max(10, ds.X * 0.5f - 560), MathF.Max(60, ds.Y - 600)), ImGuiCond.FirstUseEver);
        // "###nodeeditor" keeps the window ID fixed while the title follows the layer name.
        // Passing nodeOpen by ref lets the close button clear it. End is still required when Begin
        // returns false.
        if (!ImGui.Begin("Node material - " + pl.Name + "###nodeeditor", ref nodeOpen, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse))
        { ImGui.End(); return; }
        bool chg = false;
        // nodeAddAt is stored in graph space: the mouse position minus the window position and the
        // pan, nudged by (60, 80).
        if (ImGui.Button("+ Add node")) { nodeAddAt = ImGui.GetMousePos() - ImGui.GetWindowPos() - g.Pan + new Vector2(60, 80); ImGui.OpenPopup("##nodeadd"); }
        ImGui.SameLine(); Ui.TextDisabled("Drag an output (right) onto an input (left) · right click: add · Delete: remove · middle / right drag: move the view");
        // Right-aligns the 120-wide button by moving the cursor to the available width minus 120,
        // measured from the current X.
        ImGui.SameLine(ImGui.GetContentRegionAvail().X - 120 + ImGui.GetCursorPosX());
        // Begin succeeded, so End must run before this early return. The refresh re-bakes the
        // layer without its graph.
        if (ImGui.Button("Remove graph", new Vector2(120, 0))) { pl.Graph = null; nodeOpen = false; t!.Refresh(false); ImGui.End(); return; }
        Theme.Tip("The layer goes back to its plain fill settings.");

        ImGui.BeginChild("##nodecanvas", new Vector2(-1, -1), ImGuiChildFlags.Borders, ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse);
        var dl = ImGui.GetWindowDrawList();
        var p0 = ImGui.GetCursorScreenPos();
        var csz = ImGui.GetContentRegionAvail();
        // origin is the screen point of graph (0,0). Node Pos values are graph coordinates, so
        // panning only changes this sum.
        var origin = p0 + g.Pan;
        dl.AddRectFilled(p0, p0 + csz, 0xFF1C1C1F);
        // The double modulo keeps the first line in [0,32) for negative pans. For Pan.X = -10: -10
        // % 32 = -10, +32 = 22, % 32 = 22.
        for (float x = ((g.Pan.X % 32) + 32) % 32; x < csz.X; x += 32)
            dl.AddLine(new Vector2(p0.X + x, p0.Y), new Vector2(p0.X + x, p0.Y + csz.Y), 0xFF26262A);
        for (float y = ((g.Pan.Y % 32) + 32) % 32; y < csz.Y; y += 32)
            dl.AddLine(new Vector2(p0.X, p0.Y + y), new Vector2(p0.X + csz.X, p0.Y + y), 0xFF26262A);

        // Both bezier handles point horizontally, with length half the horizontal gap but at least
        // 40. For a.X=100 and b.X=400, k=150.
        static void Wire(ImDrawListPtr d, Vector2 a, Vector2 b, uint col)
        {
            float k = MathF.Max(40, MathF.Abs(b.X - a.X) * 0.5f);
            d.AddBezierCubic(a, a + new Vector2(k, 0), b - new Vector2(k, 0), b, col, 2.2f);
        }
        // The screen point of a node's input pin (left edge) and output pin (right edge): one row
        // each under the title.
        Vector2 InPos(GNode n, int i) => origin + n.Pos + new Vector2(0, NodeHead + i * NodeRow + NodeRow / 2);
        Vector2 OutPos(GNode n, int i) => origin + n.Pos + new Vector2(NodeW, NodeHead + i * NodeRow + NodeRow / 2);
        // Iterates over a copy so links can be removed inside the loop. A link whose node is gone
        // is dropped here instead of being drawn.
        foreach (var l in g.Links.ToList())
        {
            var a = g.Find(l.FromNode); var b = g.Find(l.ToNode);
            if (a == null || b == null) { g.Links.Remove(l); continue; }
            Wire(dl, OutPos(a, l.FromOut), InPos(b, l.ToIn), 0xFFB0C4D0);
        }

        // -1 means no input pin is hovered. The values are read after the loop, when a dragged
        // wire is released.
        int hoverIn = -1, hoverNode = -1;   // the cursor's input pin while dragging a wire
        foreach (var n in g.Nodes.ToList())
        {
            var nd = NodeTypes.Get(n.Type);
            // Card height is the larger pin count times NodeRow, plus 24 per parameter row, plus
            // 8. A Noise card with 2 inputs and 1 output gets 2 pin rows and 96 px of parameters.
            int rows = Math.Max(nd.Inputs.Length, nd.Outputs.Length);
            float paramH = NodeParamRows(n) * 24;
            var a = origin + n.Pos;
            var b = a + new Vector2(NodeW, NodeHead + rows * NodeRow + paramH + 8);
            // Scopes the "##title", "##in"/"##out" and parameter IDs to this node, so equal labels
            // on different cards don't collide.
            ImGui.PushID(n.Id);
            uint titleCol = n.Type == "Output" ? 0xFF2F6B3A : nd.Group switch
                {
                    "Texture" => 0xFF6B4A2F, "Input" => 0xFF5A3F6B, "Colour" => 0xFF6B6B2F, _ => 0xFF3F4F6B,
                };
            dl.AddRectFilled(a, b, 0xF0303036, 5);
            dl.AddRectFilled(a, a + new Vector2(NodeW, NodeHead), titleCol, 5, ImDrawFlags.RoundCornersTop);
            dl.AddRect(a, b, nodeSel == n.Id ? 0xFF30B0FF : 0xFF101012, 5, ImDrawFlags.None, nodeSel == n.Id ? 2f : 1f);
            dl.AddText(a + new Vector2(8, 4), 0xFFFFFFFF, n.Type);
            ImGui.SetCursorScreenPos(a);
            // Clicking the title selects the node. Dragging it while active moves the node by the
            // mouse delta in graph units.
            ImGui.InvisibleButton("##title", new Vector2(NodeW, NodeHead));
            if (ImGui.IsItemClicked()) nodeSel = n.Id;
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left, 0f)) n.Pos += ImGui.GetIO().MouseDelta;
            if (ImGui.IsItemHovered() && !string.IsNullOrEmpty(nd.Tip)) ImGui.SetTooltip(nd.Tip);

            for (int i = 0; i < nd.Inputs.Length; i++)   // inputs first, so a click grabs the wire already attached
            {
                var p = InPos(n, i);
                bool bound = g.Links.Any(l => l.ToNode == n.Id && l.ToIn == i);
                dl.AddCircleFilled(p, 5f, bound ? 0xFFB0C4D0 : 0xFF707078);
                dl.AddText(p + new Vector2(9, -7), 0xFFD8D8D8, nd.Inputs[i]);
                ImGui.SetCursorScreenPos(p - new Vector2(8, 8));
                ImGui.InvisibleButton("##in" + i, new Vector2(16, 16));
                TutRect($"nin:{n.Id}:{i}");        // tutorial arrow can point at this port
                // AllowWhenBlockedByActiveItem is needed because during a wire drag the pin that
                // started it stays the active item, which would otherwise block hover on this pin.
                if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem)) { hoverIn = i; hoverNode = n.Id; }
                // Pressing a bound input removes its link and makes the link's source the drag
                // origin. Releasing over nothing then simply discards the wire.
                if (ImGui.IsItemActivated())   // detach the wire on this port and carry it on
                {
                    var l = g.Links.FirstOrDefault(l => l.ToNode == n.Id && l.ToIn == i);
                    if (l != null) { g.Links.Remove(l); nodeDragFrom = (l.FromNode, l.FromOut); chg = true; }
                }
            }
            for (int i = 0; i < nd.Outputs.Length; i++)
            {
                var p = OutPos(n, i);
                dl.AddCircleFilled(p, 5f, 0xFFE0B060);
                float tw = ImGui.CalcTextSize(nd.Outputs[i]).X;
                dl.AddText(p - new Vector2(tw + 9, 7), 0xFFD8D8D8, nd.Outputs[i]);
                ImGui.SetCursorScreenPos(p - new Vector2(8, 8));
                ImGui.InvisibleButton("##out" + i, new Vector2(16, 16));
                TutRect($"nout:{n.Id}:{i}");       // tutorial arrow can point at this port
                // Pressing an output starts a new wire from this node and output index.
                if (ImGui.IsItemActivated()) nodeDragFrom = (n.Id, i);
            }

            // Parameters start 4 px under the last pin row. This height must agree with
            // NodeParamRows for the card to fit.
            ImGui.SetCursorScreenPos(a + new Vector2(8, NodeHead + rows * NodeRow + 4));
            ImGui.PushItemWidth(162);
            chg |= NodeParams(n);
            ImGui.PopItemWidth();
            ImGui.PopID();
        }
        // Empty space: middle or right drag pans the view, right click (without dragging - the
        // right drag is the pan) adds.
        ImGui.SetCursorScreenPos(p0);
        // The background button is submitted after the nodes and covers the whole canvas.
        // Vector2.Max keeps its size at least 1x1, since an invisible button needs a nonzero size.
        ImGui.InvisibleButton("##nodebg", Vector2.Max(csz, new Vector2(1, 1)), ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight | ImGuiButtonFlags.MouseButtonMiddle);
        bool bgHover = ImGui.IsItemHovered();
        // A middle drag pans at once, but a right drag needs 3 px first, so a plain right click
        // stays a click.
        if (ImGui.IsItemActive() && (ImGui.IsMouseDragging(ImGuiMouseButton.Middle, 0f) || ImGui.IsMouseDragging(ImGuiMouseButton.Right, 3f))) g.Pan += ImGui.GetIO().MouseDelta;
        if (ImGui.IsItemClicked(ImGuiMouseButton.Left)) nodeSel = -1;
        if (bgHover && ImGui.IsMouseReleased(ImGuiMouseButton.Right))
        {
            var drag = ImGui.GetMouseDragDelta(ImGuiMouseButton.Right);
            // A right release that moved less than 4 px counts as a click and opens the add menu
            // at the cursor, in graph coordinates.
            if (drag.Length() < 4) { nodeAddAt = ImGui.GetMousePos() - origin; ImGui.OpenPopup("##nodeadd"); }
        }
        // d is the nullable tuple copied from nodeDragFrom; the pattern only names it.
        if (nodeDragFrom is var d && d != null)
        {
            var from = g.Find(d.Value.fromNode);
            if (from != null) Wire(dl, OutPos(from, d.Value.fromOut), ImGui.GetMousePos(), 0xFFE0B060);
            if (ImGui.IsMouseReleased(ImGuiMouseButton.Left))
            {
                // On left release the wire connects if an input pin is hovered, and chg follows
                // g.Link's result. The drag state is cleared either way.
                if (hoverNode >= 0 && g.Link(d.Value.fromNode, d.Value.fromOut, hoverNode, hoverIn)) chg = true;
                nodeDragFrom = null;
            }
        }
        // Requires the canvas window focused and no text field taking input, so pressing Delete
        // while typing a value doesn't remove a node.
        if (nodeSel >= 0 && ImGui.IsWindowFocused() && !io.WantTextInput && ImGui.IsKeyPressed(ImGuiKey.Delete))
        { var sn = g.Find(nodeSel); if (sn != null) { g.Remove(sn); nodeSel = -1; chg = true; } }
        if (ImGui.BeginPopup("##nodeadd"))
        {
            // Lists every type except Output, grouped under a disabled header per Group.
            foreach (var grp in NodeTypes.All.Where(d => d.Type != "Output").GroupBy(d => d.Group))
            {
                Ui.TextDisabled(grp.Key);
                foreach (var def in grp)
                {
                    if (ImGui.MenuItem(def.Type)) { var nn = g.Add(def.Type, nodeAddAt); nodeSel = nn.Id; chg = true; }
                    if (ImGui.IsItemHovered()) ImGui.SetTooltip(def.Tip);     // each node's tool tip in the type-picker
                }
            }
            // Output is offered only while the graph has none, so this menu never adds a second
            // one.
            if (!g.Nodes.Any(x => x.Type == "Output") && ImGui.MenuItem("Output")) { g.Add("Output", nodeAddAt); chg = true; }
            ImGui.EndPopup();
        }
        ImGui.EndChild(); ImGui.End();

        if (chg)
        {
            // Changed runs on the same frame as the edit, but the texture refresh waits for the
            // throttle below.
            g.Changed(); nodePending = true;    // the edit only marks it - one bake per drag, not per frame
        }
        // Re-bakes when more than 0.16 s have passed or the left button is up. A slider drag
        // therefore bakes about six times a second, and once more right after release.
        if (nodePending && (ImGui.GetTime() - nodeLastRefresh > 0.16 || !ImGui.IsMouseDown(ImGuiMouseButton.Left)))
        {
            nodePending = false; nodeLastRefresh = ImGui.GetTime();
            // t is non-null here because pl was found among t's layers.
            t!.Refresh(false);
            Dirty = true;
        }
    }

    /// <summary>The number of parameter rows a node shows on its card.</summary>
    private static int NodeParamRows(GNode n) => n.Type switch
    {
        "Output" => 2, "Color" => 1, "Value" => 1, "Mesh" => 0, "Noise" => 4, "Voronoi" => 3,
        "Bricks" => 2, "Pattern" => 2, "Warp" => 4, "Color ramp" => 4, "Mix" => 2, "Math" => 3, "Levels" => 3,
        _ => 0,
    };

    /// <summary>The parameter widgets on a node's card, under its title; true when one changed.</summary>
    private bool NodeParams(GNode n)
    {
        // Node fields are shared storage whose meaning depends on the type: A, B, S, C1 and Mode
        // hold different parameters per case.
        bool c = false;
        switch (n.Type)
        {
            case "Output":
                c |= ImGui.SliderFloat("##r", ref n.A, 0, 1, "roughness %.2f"); c |= ImGui.SliderFloat("##m", ref n.B, 0, 1, "metal %.2f");
                break;
            case "Color":
                c |= ImGui.ColorEdit3("##c1", ref n.C1, ImGuiColorEditFlags.Float | ImGuiColorEditFlags.DisplayHSV | ImGuiColorEditFlags.NoAlpha);
                break;
            case "Value":
                c |= ImGui.SliderFloat("##v", ref n.A, 0, 1, "%.2f");
                break;
            case "Noise":
                c |= ImGui.SliderFloat("##s", ref n.S, 0.2f, 60, "scale %.1f", ImGuiSliderFlags.Logarithmic);
                c |= ImGui.SliderFloat("##d", ref n.A, 0, 8, "detail %.1f");
                c |= ImGui.SliderFloat("##ro", ref n.B, 0, 1, "roughness %.2f");
                // Noise keeps its distortion in C1.X, since this type uses no colour.
                c |= ImGui.SliderFloat("##di", ref n.C1.X, 0, 4, "distortion %.2f");
                break;
            case "Voronoi":
                c |= ImGui.SliderFloat("##s", ref n.S, 0.2f, 60, "scale %.1f", ImGuiSliderFlags.Logarithmic);
                c |= ImGui.SliderFloat("##w", ref n.A, 0.01f, 0.4f, "crack width %.2f");
                // The seed is an unbounded integer stored in Mode.
                c |= ImGui.InputInt("##seed", ref n.Mode);
                break;
            case "Bricks":
                c |= ImGui.SliderFloat("##s", ref n.S, 1, 40, "rows / m %.1f");
                c |= ImGui.SliderFloat("##mo", ref n.A, 0.002f, 0.1f, "mortar %.3f");
                break;
            case "Pattern":
                // Pattern's Mode is 1-based. It is clamped to 1..8 and shifted to a 0-based combo
                // index over PatternNames without its first entry. Mode 0 shows as index 0 but is
                // only written back, as 1 or more, when the combo changes.
                int pat = Math.Clamp(n.Mode, 1, 8) - 1;
                var pnames = PatternNames.Skip(1).ToArray();
                if (ImGui.Combo("##p", ref pat, pnames, pnames.Length)) { n.Mode = pat + 1; c = true; }
                c |= ImGui.SliderFloat("##s", ref n.S, 0.2f, 60, "scale %.1f", ImGuiSliderFlags.Logarithmic);
                break;
            case "Warp":
                c |= ImGui.SliderFloat("##a", ref n.A, 0, 0.5f, "amount %.2f m");
                c |= ImGui.SliderFloat("##ws", ref n.S, 0.2f, 30, "wobble size %.1f");
                c |= ImGui.SliderFloat("##b", ref n.B, 0.2f, 60, "scale %.1f", ImGuiSliderFlags.Logarithmic);
                c |= ImGui.InputInt("##seed", ref n.Mode);
                break;
            case "Color ramp":
                c |= ImGui.ColorEdit3("dark##c1", ref n.C1, ImGuiColorEditFlags.Float | ImGuiColorEditFlags.NoInputs);
                ImGui.SameLine(); c |= ImGui.ColorEdit3("bright##c2", ref n.C2, ImGuiColorEditFlags.Float | ImGuiColorEditFlags.NoInputs);
                c |= ImGui.SliderFloat("##lo", ref n.A, 0, 1, "from %.2f");
                c |= ImGui.SliderFloat("##hi", ref n.B, 0, 1, "to %.2f");
                break;
            case "Mix":
                int bm = n.Mode;
                // The Mix mode is the position of the chosen name in Enum.GetNames for PaintBlend,
                // stored directly in Mode.
                var bnames = Enum.GetNames<PaintBlend>();
                if (ImGui.Combo("##bm", ref bm, bnames, bnames.Length)) { n.Mode = bm; c = true; }
                c |= ImGui.SliderFloat("##f", ref n.A, 0, 1, "fac %.2f");
                break;
            case "Math":
                int op = n.Mode;
                // The Math combo index is stored in Mode as a position in NodeTypes.MathOps.
                if (ImGui.Combo("##op", ref op, NodeTypes.MathOps, NodeTypes.MathOps.Length)) { n.Mode = op; c = true; }
                c |= ImGui.SliderFloat("##a", ref n.A, 0, 4, "A %.2f");
                c |= ImGui.SliderFloat("##b", ref n.B, 0, 4, "B %.2f");
                break;
            case "Levels":
                c |= ImGui.SliderFloat("##lvb", ref n.A, 0, 1, "black %.2f");
                c |= ImGui.SliderFloat("##lvw", ref n.B, 0, 1, "white %.2f");
                c |= ImGui.SliderFloat("##g", ref n.S, 0.1f, 5, "gamma %.2f");
                break;
        }
        return c;
    }

    /// <summary>Opens the scene browser window; the first time it starts in the last folder a scene
    /// was opened from, else the open file's folder, the first existing bookmark or Documents.</summary>
    public void OpenDialog()
    {
        // The folder is only chosen while openFolder is null, so later openings return to the last
        // browsed folder.
        if (openFolder == null)
        {
            if (Settings.LastFolders.TryGetValue("Open scene", out var last) && Directory.Exists(last)) openFolder = last;
            else openFolder = CurrentFile != null
                ? Path.GetDirectoryName(CurrentFile)!
                : Settings.Bookmarks.FirstOrDefault(Directory.Exists) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        openSel = null;
        // Clearing openListedFor forces the folder listing to be read again when the browser next
        // draws.
        openListedFor = null;
        openWin = true;
    }

    /// <summary>Open scene through the system dialog.</summary>
    private void OpenDialogWindows()
    {
        // Stops if the user declines to discard unsaved changes.
        if (!ConfirmDiscard()) return;
        // A null openFolder becomes an empty InitialDirectory.
        using var dlg = new OpenFileDialog { Filter = SceneFilter, Title = "Open scene", InitialDirectory = openFolder ?? "" };
        if (ShowFileDialog(dlg) == DialogResult.OK) OpenFile(dlg.FileName);
        // Runs whatever the dialog result, after the modal dialog has returned.
        Input.ReleaseAllKeys();
    }

    /// <summary>The scene browser goes to another folder; its listing is read again.</summary>
    private void OpenGo(string folder)
    {
        // An empty or missing folder only reports a status and leaves the current folder,
        // selection and listing unchanged.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) { SetStatus("Folder not found: " + folder); return; }
        openFolder = folder;
        openSel = null;
        openListedFor = null;
    }

    /// <summary>A scene picked in the browser: close it, remember the folder, open the file.</summary>
    private void OpenPick(string file)
    {
        // Declining the discard keeps the browser open with its current state.
        if (!ConfirmDiscard()) return;
        openWin = false;
        try
        {
            // The key matches the lookup in OpenDialog, so the next first opening starts in this
            // folder.
            Settings.LastFolders["Open scene"] = Path.GetDirectoryName(file);
            Settings.Save();
        }
        catch { }   // remembering the folder is best effort
        // The file opens even when saving the settings fails.
        OpenFile(file);
    }
}
