/*
 * Draws the light tab of the editor's GTA shortcuts: buttons that add point, spot or capsule
 * lights, a list of every scene light, and an editor for the selected lights, followed by the
 * world settings. LightTabProps builds the tab each frame and hands the selected lights to
 * LightEditor. LightEditor reads the values it shows from one light but sends each change through
 * Hue to every selected light. Any light found without GTA light data gets a new GtaLight before
 * it is read.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

/// <summary>Main editor: scene, selection, panels, menus, addon host.</summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // GTA shortcuts: scene lights. Add under the selected Drawable (or at the 3D cursor).
    private void LightTabProps()
    {
        var lights = Scene.Objects.Where(o => o.GtaType == GtaObjectType.Light).ToList();

        if (Ui.Header("Add light", ImGuiTreeNodeFlags.DefaultOpen))
        {
            // Three buttons share the row with two 4-pixel gaps between them, so 8 is taken off
            // first: 308 px available gives 100 px per button.
            float bw = (ImGui.GetContentRegionAvail().X - 8) / 3;
            if (ImGui.Button("Point", new Vector2(bw, 0))) AddLight(GtaLightKind.Point);
            ImGui.SameLine(0, 4);
            if (ImGui.Button("Spot", new Vector2(bw, 0))) AddLight(GtaLightKind.Spot);
            ImGui.SameLine(0, 4);
            if (ImGui.Button("Capsule", new Vector2(bw, 0))) AddLight(GtaLightKind.Capsule);
            Theme.Tip("GTA capsule light: a tube of light (neon, strip light).");
            Ui.TextDisabled("The three GTA / Sollumz light types, exported as they are " +
                "(.ydr and CodeWalker XML for Sollumz).");
        }

        // List: click selects.
        if (Ui.Header($"Scene lights ({lights.Count})", ImGuiTreeNodeFlags.DefaultOpen))
        {
            if (lights.Count == 0)
                Ui.TextDisabled("No light yet. Add one above: it goes under the selected " +
                    "Drawable, or at the 3D cursor.");
            else
            {
                // The list grows with the number of lights up to 7 rows, then scrolls; 3 lights
                // give a box 3 rows high plus 8 px of padding.
                ImGui.BeginChild("##lightlist",
                    new Vector2(-1, Math.Min(lights.Count, 7) * ImGui.GetTextLineHeightWithSpacing() + 8), ImGuiChildFlags.Borders);
                foreach (var o in lights)
                {
                    // Creates and stores a GtaLight on any light object that has none, so the rest
                    // of the row never reads null.
                    var li = o.Gta.Light ??= new GtaLight();
                    // Scoping by object id keeps the shared "##vis" label unique on each row;
                    // without it every checkbox would act as the first one.
                    ImGui.PushID(o.Id);

                    // Quick on/off without selecting
                    bool vis = !o.Hidden;
                    // Toggles Hidden directly rather than through Hue, and marks the scene dirty.
                    if (ImGui.Checkbox("##vis", ref vis)) { o.Hidden = !vis; Dirty = true; }
                    Theme.Tip("Light on / off in the viewport (hidden lights are not exported)");
                    ImGui.SameLine();

                    // The light's colour, as a dot
                    var p0 = ImGui.GetCursorScreenPos();
                    // The dot is drawn straight onto the draw list, which takes up no layout
                    // space; the 14-pixel Dummy after it reserves room so the label does not cover
                    // it.
                    ImGui.GetWindowDrawList().AddCircleFilled(p0 + new Vector2(6, 9), 5, ImGui.ColorConvertFloat4ToU32(
                        new Vector4(li.EffectiveColour, 1)));
                    ImGui.Dummy(new Vector2(14, 0));
                    ImGui.SameLine();

                    // Capsule lights are listed as "area"; the other kinds use their lowercased
                    // enum name.
                    string kind = li.Kind == GtaLightKind.Capsule ? "area" : li.Kind.ToString().ToLowerInvariant();
                    // The "0.#" format drops a trailing zero: an intensity of 12 shows as "12" and
                    // 2.5 as "2.5".
                    if (ImGui.Selectable($"{o.Name}  ·  {kind}  ·  {li.Intensity:0.#}", Selected.Contains(o.Id)))
                    {
                        // A plain click replaces the selection; with Ctrl held the light is added
                        // to it. ActiveId makes it the light that LightEditor shows.
                        if (!Input.Ctrl) Selected.Clear();
                        Selected.Add(o.Id); ActiveId = o.Id; SelectionChanged();
                    }
                    // The first click of a double-click has already selected the row, so
                    // FrameSelection is called with null right after it.
                    if (ImGui.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) FrameSelection(null);
                    ImGui.PopID();
                }
                ImGui.EndChild();
                Ui.TextDisabled("Double-click a light to frame it. Ctrl+click adds to the selection.");
            }
        }

        // Editor for the selected light(s).
        var selLights = SelObjects().Where(o => o.GtaType == GtaObjectType.Light).ToList();
        // The header and editor appear only when the selection holds at least one light; other
        // selected objects are ignored.
        if (selLights.Count > 0 && Ui.Header(selLights.Count == 1 ? "Light: " + selLights[0].Name : $"Light: {selLights.Count} selected",
            ImGuiTreeNodeFlags.DefaultOpen))
            LightEditor(selLights);

        // World settings are drawn every time, whatever the light state.
        WorldSettings();
    }

    /// <summary>
    /// Called with the selected lights. It returns at once on an empty list.
    /// </summary>
    private void LightEditor(List<SceneObject> lights)
    {
        if (lights.Count == 0) return;
        // Shows the current object if it is a light, otherwise the first light in the list. A null
        // Current fails the pattern and falls back.
        var l0 = Current is { GtaType: GtaObjectType.Light } cur ? cur : lights[0];
        var l = l0.Gta.Light ??= new GtaLight();

        // Edits several lights at once: every change goes through hue() and
        // applies to the whole selection.
        void hue(Action<GtaLight> change) { Hue(() => { foreach (var o in lights) change(o.Gta.Light!); }); }

        // Fixed x offset where controls start after their labels.
        float lw = 118f;

        // Label in a fixed-width column, then a full-width control.
        void field(string label)
        {
            // Lines the label up vertically with the framed control that follows it.
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted(label);
            // Moves to column 118 in the window, and width -1 then stretches the control to the
            // right edge.
            ImGui.SameLine(lw);
            ImGui.SetNextItemWidth(-1);
        }

        // ---- Kind ---------------------------------------------------------
        float cw = (ImGui.GetContentRegionAvail().X - 8) / 3;
        foreach (var (k, t) in new[] { (GtaLightKind.Point, "Point"), (GtaLightKind.Spot, "Spot"),
                                        (GtaLightKind.Capsule, "Capsule") })
        {
            // Every button except the first continues the same row.
            if (k != GtaLightKind.Point) ImGui.SameLine(0, 4);
            // Each Kind button sets the kind on every selected light, not only the one shown.
            if (Theme.Toggle(t + "##lk", l.Kind == k, new Vector2(cw, 0))) hue(x => x.Kind = k);
        }

        // ---- Colour -------------------------------------------------------
        Ui.Label("Colour", Theme.TextDim);
        bool temp = l.UseTemperature;
        // The captured local holds the new checkbox state, and hue copies it to each light.
        if (ImGui.Checkbox("Temperature", ref temp)) hue(x => x.UseTemperature = temp);
        Theme.Tip("Blackbody colour: 1900 K candle, 2700 K warm bulb, 4000 K neutral, 5500 K daylight, 6500 K+ cold.");
        if (l.UseTemperature)
        {
            ImGui.SameLine();
            float k = l.Temperature;
            ImGui.SetNextItemWidth(-30);
            // The temperature can be set from 1000 to 12000 K.
            if (ImGui.SliderFloat("##kelvin", ref k, 1000, 12000, "%.0f K"))
                hue(x => x.Temperature = k);
            // The colour the temperature gives, as a swatch.
            ImGui.SameLine();
            var p0 = ImGui.GetCursorScreenPos();
            // The swatch is drawn from the stored temperature converted by GtaLight.Kelvin. It is
            // NodeHead wide and one frame high.
            ImGui.GetWindowDrawList().AddRectFilled(p0, p0 + new Vector2(NodeHead, ImGui.GetFrameHeight()),
                ImGui.ColorConvertFloat4ToU32(new Vector4(GtaLight.Kelvin(l.Temperature), 1)), 3);
            // Reserves the swatch's space in the layout, since drawing on the draw list takes
            // none.
            ImGui.Dummy(new Vector2(NodeHead, ImGui.GetFrameHeight()));
            // Presets
            float pw = (ImGui.GetContentRegionAvail().X - 12) / 4;
            // Four presets and three 4-pixel gaps, hence the 12 taken off the width. Only the
            // first preset, 1900, starts a new row.
            foreach (var (kv, n) in new[] { (1900f, "Candle"), (2700f, "Bulb"), (4000f, "Neutral"), (6500f, "Cold") })
            {
                if (kv != 1900) ImGui.SameLine(0, 4);
                if (ImGui.Button(n + "##kp", new Vector2(pw, 0))) hue(x => x.Temperature = kv);
            }
        }
        else
        {
            var c = l.Colour;
            ImGui.SetNextItemWidth(-1);
            // The plain colour picker is shown only when temperature mode is off.
            if (ImGui.ColorEdit3("##lcol", ref c)) hue(x => x.Colour = c);
        }

        // ---- Intensity and range -------------------------------------------
        Ui.Label("Power", Theme.TextDim);
        float v = l.Intensity;
        field("Intensity");
        // Intensity can be dragged from 0 to 500 in steps of 0.1.
        if (ImGui.DragFloat("##lint", ref v, 0.1f, 0, 500, "%.2f")) hue(x => x.Intensity = v);

        v = l.Radius;
        field("Radius");
        if (ImGui.DragFloat("##lrad", ref v, 0.005f, 0, 5, "%.3f m")) hue(x => x.Radius = v);
        Theme.Tip("Size of the source: bigger = softer, wider highlights.");

        v = l.Range;
        field("Range");
        // The lower bound of 0.1 m keeps the range above zero.
        if (ImGui.DragFloat("##lrange", ref v, 0.05f, 0.1f, 200, "%.2f m")) hue(x => x.Range = v);
        Theme.Tip("Where the light stops (GTA falloff distance).");

        v = l.FalloffExponent;
        field("Falloff");
        if (ImGui.DragFloat("##lfall", ref v, 0.1f, 0.1f, 128, "%.1f")) hue(x => x.FalloffExponent = v);
        Theme.Tip("GTA falloff exponent. Higher = the light fades sooner, darker in the middle of its range.");

        // ---- Spot ----------------------------------------------------------
        if (l.Kind == GtaLightKind.Spot)
        {
            Ui.Label("Spot shape", Theme.TextDim);
            // The slider shows the full cone angle while ConeOuter holds half of it: dragging to
            // 90° stores 45. The slider runs from 2 up to NodeW.
            v = l.ConeOuter * 2;
            field("Spot size");
            if (ImGui.SliderFloat("##lsize", ref v, 2, NodeW, "%.0f°")) hue(x => x.ConeOuter = v / 2);
            v = l.SpotBlend;
            field("Blend");
            if (ImGui.SliderFloat("##lblend", ref v, 0, 1, "%.2f")) hue(x => x.SpotBlend = v);
            Ui.TextDisabled("Spots shine along the light's -Z: rotate it to aim.");
        }

        // ---- Capsule -------------------------------------------------------
        if (l.Kind == GtaLightKind.Capsule)
        {
            v = l.CapsuleLength;
            field("Length");
            // Only capsule lights show a length, from 0.05 m to 50 m.
            if (ImGui.DragFloat("##llen", ref v, 0.05f, 0.05f, 50, "%.2f m")) hue(x => x.CapsuleLength = v);
        }

        // ---- Contribution --------------------------------------------------
        Ui.Label("Contribution", Theme.TextDim);
        v = l.DiffuseFactor;
        field("Diffuse");
        if (ImGui.SliderFloat("##ldiff", ref v, 0, 2, "%.2f")) hue(x => x.DiffuseFactor = v);
        v = l.SpecularFactor;
        field("Specular");
        if (ImGui.SliderFloat("##lspec", ref v, 0, 2, "%.2f")) hue(x => x.SpecularFactor = v);
        Theme.Tip("Viewport preview only. In game, use No specular to switch the highlight off.");
        bool ns = l.NoSpecular;
        if (ImGui.Checkbox("No specular (game)", ref ns)) hue(x => x.NoSpecular = ns);

        // ---- Shadows / volume ----------------------------------------------
        Ui.Label("Shadows & volume", Theme.TextDim);
        bool sh = l.CastShadows;
        if (ImGui.Checkbox("Cast shadows", ref sh)) hue(x => x.CastShadows = sh);
        bool vol = l.DrawVolume;
        if (ImGui.Checkbox("Volumetric (light shafts)", ref vol)) hue(x => x.DrawVolume = vol);
        // The volume sliders show only while the shown light has volume drawing on.
        if (l.DrawVolume)
        {
            v = l.VolumeIntensity;
            field("Volume");
            if (ImGui.SliderFloat("##lvol", ref v, 0, 2, "%.2f")) hue(x => x.VolumeIntensity = v);
            v = l.VolumeSize;
            field("Volume size");
            if (ImGui.SliderFloat("##lvols", ref v, 0.1f, 4, "%.2f")) hue(x => x.VolumeSize = v);
        }

        // ---- Corona / flicker ----------------------------------------------
        Ui.Label("Corona & flicker", Theme.TextDim);
        v = l.CoronaSize;
        field("Corona size");
        if (ImGui.DragFloat("##lcs", ref v, 0.01f, 0, 10, "%.2f")) hue(x => x.CoronaSize = v);
        v = l.CoronaIntensity;
        field("Corona power");
        if (ImGui.DragFloat("##lci", ref v, 0.05f, 0, 50, "%.2f")) hue(x => x.CoronaIntensity = v);

        int fl = l.Flashiness;
        field("Flashiness");
        // The slider keeps the value in 0..22, so the cast to byte cannot wrap.
        if (ImGui.SliderInt("##lfl", ref fl, 0, 22)) hue(x => x.Flashiness = (byte)fl);
        Theme.Tip("0 = steady. Other values are GTA's flicker / strobe patterns.");

        // ---- Where and when -------------------------------------------------
        Ui.Label("Where & when", Theme.TextDim);
        bool io = l.InteriorOnly;
        if (ImGui.Checkbox("Interior only", ref io)) hue(x => x.InteriorOnly = io);
        ImGui.SameLine();
        bool eo = l.ExteriorOnly;
        if (ImGui.Checkbox("Exterior only", ref eo)) hue(x => x.ExteriorOnly = eo);

        // 24 hour buttons
        float hw = (ImGui.GetContentRegionAvail().X - NodeHead) / 12;
        for (int h = 0; h < 24; h++)
        {
            if (h % 12 != 0) ImGui.SameLine(0, 2);
            // Bit h of TimeFlags stands for hour h, so bit 5 set means the light is on at 5:00.
            bool on = (l.TimeFlags & (1u << h)) != 0;
            // The for loop shares a single h across every pass, so each lambda captures its own
            // copy of the hour.
            int hh = h;
            if (Theme.Toggle($"{h}##h{h}", on, new Vector2(hw, 0)))
                hue(x => x.TimeFlags ^= 1u << hh);
        }
        float pw2 = (ImGui.GetContentRegionAvail().X - 8) / 3;
        // 0x00FFFFFF sets all 24 hour bits.
        if (ImGui.Button("Always", new Vector2(pw2, 0))) hue(x => x.TimeFlags = 0x00FFFFFF);
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Night", new Vector2(pw2, 0))) hue(x => x.TimeFlags = NightHours());
        ImGui.SameLine(0, 4);
        // Day is the 24 hour bits with the NightHours bits removed, so Night and Day together give
        // Always.
        if (ImGui.Button("Day", new Vector2(pw2, 0))) hue(x => x.TimeFlags = 0x00FFFFFF & ~NightHours());
        Ui.TextDisabled("Hours the light is on in game (the viewport follows the Sun hour).");

        // ---- Game / Sollumz properties --------------------------------------
        if (ImGui.TreeNodeEx("Sollumz / game properties", ImGuiTreeNodeFlags.SpanAvailWidth))
        {
            int iv = l.GroupId;
            // InputInt does not bound the value, so it is clamped before the byte cast: 300 stores
            // 255 and -5 stores 0.
            field("Group ID"); if (ImGui.InputInt("##lgid", ref iv)) hue(x => x.GroupId = (byte)Math.Clamp(iv, 0, 255));
            iv = l.LightHash;
            field("Light hash"); if (ImGui.InputInt("##lhash", ref iv)) hue(x => x.LightHash = (byte)Math.Clamp(iv, 0, 255));

            Ui.Label("Fade distances (m, 0 = default)", Theme.TextDim);
            iv = l.LightFadeDistance;
            // These sliders already stay in 0..255, so a plain cast is enough.
            field("Light"); if (ImGui.SliderInt("##lfd", ref iv, 0, 255)) hue(x => x.LightFadeDistance = (byte)iv);
            iv = l.ShadowFadeDistance;
            field("Shadow"); if (ImGui.SliderInt("##lsfd", ref iv, 0, 255)) hue(x => x.ShadowFadeDistance = (byte)iv);
            iv = l.SpecularFadeDistance;
            field("Specular"); if (ImGui.SliderInt("##lspfd", ref iv, 0, 255)) hue(x => x.SpecularFadeDistance = (byte)iv);
            iv = l.VolumetricFadeDistance;
            field("Volumetric"); if (ImGui.SliderInt("##lvfd", ref iv, 0, 255)) hue(x => x.VolumetricFadeDistance = (byte)iv);

            Ui.Label("Shadow", Theme.TextDim);
            iv = l.ShadowBlur;
            field("Shadow blur"); if (ImGui.SliderInt("##lsb", ref iv, 0, 255)) hue(x => x.ShadowBlur = (byte)iv);
            v = l.ShadowNearClip;
            field("Near clip");
            if (ImGui.DragFloat("##lsnc", ref v, 0.005f, 0, 10, "%.3f m")) hue(x => x.ShadowNearClip = v);

            Ui.Label("Corona / volume", Theme.TextDim);
            v = l.CoronaZBias;
            field("Corona Z bias");
            if (ImGui.DragFloat("##lczb", ref v, 0.01f, 0, 10, "%.2f")) hue(x => x.CoronaZBias = v);
            var oc = l.VolumeOuterColour;
            field("Volume outer"); if (ImGui.ColorEdit3("##lvoc", ref oc)) hue(x => x.VolumeOuterColour = oc);
            v = l.VolumeOuterIntensity;
            field("Outer intensity");
            if (ImGui.DragFloat("##lvoi", ref v, 0.01f, 0, 10, "%.2f")) hue(x => x.VolumeOuterIntensity = v);
            v = l.VolumeOuterExponent;
            field("Outer exponent");
            if (ImGui.DragFloat("##lvoe", ref v, 0.05f, 0, 64, "%.2f")) hue(x => x.VolumeOuterExponent = v);

            Ui.Label("Culling plane", Theme.TextDim);
            var cn = l.CullingPlaneNormal;
            // Each component of the normal can be dragged from -1 to 1. The vector is not
            // normalised here.
            field("Normal"); if (ImGui.DragFloat3("##lcpn", ref cn, 0.01f, -1, 1)) hue(x => x.CullingPlaneNormal = cn);
            v = l.CullingPlaneOffset;
            field("Offset");
            if (ImGui.DragFloat("##lcpo", ref v, 0.01f, -100, 100, "%.2f")) hue(x => x.CullingPlaneOffset = v);

            // A null texture name shows as an empty box. The text buffer holds 64 bytes.
            string tex = l.ProjectedTexture ?? "";
            field("Projected tex");
            if (ImGui.InputText("##lpt", ref tex, 64)) hue(x => x.ProjectedTexture = tex);
            Theme.Tip("Texture a spot projects (name in a .ytd), with the Texture projection flag");

            // Raw flags, with names for the bits we know.
            if (ImGui.TreeNodeEx("Flags", ImGuiTreeNodeFlags.SpanAvailWidth))
            {
                // The list reads its state from Flags, but edits go to ExtraFlags.
                uint f = l.Flags;
                ImGui.TextDisabled($"value {f}");
                foreach (var (bit, name) in GtaLight.FlagNames)
                {
                    bool on = (f & bit) != 0;
                    // Bits with a dedicated checkbox above are greyed out here.
                    bool handled = (bit & 0x30C3u) != 0;
                    if (handled) ImGui.BeginDisabled();
                    if (ImGui.Checkbox(name + "##lf" + bit, ref on))
                        hue(x => x.ExtraFlags = on ? x.ExtraFlags | bit : x.ExtraFlags & ~bit);
                    if (handled) { ImGui.EndDisabled(); Theme.Tip("Set with the checkboxes above"); }
                }
                // Closes the Flags node. It is called only when the node opened, as the pairing
                // requires.
                ImGui.TreePop();
            }

            // Closes the game properties node opened above.
            ImGui.TreePop();
        }
    }
}
