using System.Numerics;
using ImGuiNET;

namespace WelreTo.UI;

/// <summary>The palettes Apply switches between, and how they colour ImGui's style.</summary>
public static partial class Theme
{
    /// <summary>Graphite panels with the one orange, after Blender's default look.</summary>
    private static void ApplyBlender()
    {
        Panel = Rgb(48, 52, 58);
        PanelDark = Rgb(34, 37, 42);
        Field = Rgb(30, 32, 36);
        Button = Rgb(66, 71, 79);
        ButtonHover = Rgb(82, 88, 98);
        // The same orange as the neon palette's toggles.
        ToggleOn = NeonOrange;
        ToggleOnHover = Rgb(255, 132, 60);
        ToggleOnText = Rgb(18, 20, 24);
        Text = Rgb(226, 229, 233);
        TextDim = Rgb(154, 163, 174);
        Rollout = Rgb(40, 44, 50);
        Gold = Rgb(255, 190, 64);
        SelectWire = Rgb(241, 136, 0);
        ActiveWire = Rgb(255, 214, 120);
        Style(rounding: 4f);
    }

    /// <summary>Flat mid greys with blue toggles, after 3ds Max's look.</summary>
    private static void ApplyMax()
    {
        Panel = Rgb(68, 68, 68);
        PanelDark = Rgb(52, 52, 52);
        Field = Rgb(40, 40, 40);
        Button = Rgb(88, 88, 88);
        ButtonHover = Rgb(104, 104, 104);
        ToggleOn = Rgb(86, 140, 214);
        ToggleOnHover = Rgb(106, 160, 232);
        ToggleOnText = Rgb(255, 255, 255);
        Text = Rgb(220, 220, 220);
        TextDim = Rgb(150, 150, 150);
        Rollout = Rgb(60, 60, 60);
        Gold = Rgb(255, 200, 80);
        SelectWire = Rgb(255, 255, 255);
        ActiveWire = Rgb(255, 255, 160);
        Style(rounding: 2f);
    }

    /// <summary>Near-black panels, the orange for what is on and the green for the active
    /// wire; laid over the base palette.</summary>
    private static void ApplyNeon()
    {
        // Text, TextDim, Gold and SelectWire are not set here, so they keep the values already in
        // place. The base palette has to be applied before this one.
        Panel = Rgb(18, 20, 24);
        PanelDark = NeonBlack;
        Field = Rgb(12, 13, 16);
        Button = Rgb(27, 30, 36);
        ButtonHover = Rgb(38, 42, 50);
        ToggleOn = NeonOrange;
        ToggleOnHover = Rgb(255, 132, 60);
        ToggleOnText = NeonBlack;
        Rollout = Rgb(22, 24, 29);
        ActiveWire = NeonGreen;
        Style(rounding: 3f);
    }

    /// <summary>Puts the palette into ImGui's style colours.</summary>
    private static void Style(float rounding)
    {
        // GetStyle needs a current ImGui context, so Apply can only run after the context is
        // created.
        var style = ImGui.GetStyle();
        style.FrameRounding = rounding;
        style.GrabRounding = rounding;
        style.WindowRounding = rounding;
        style.PopupRounding = rounding;
        // Colors points into ImGui's own style, so each write below takes effect without a further
        // call.
        var c = style.Colors;
        // Reads the palette fields, so every Apply sets them before calling Style.
        Vector4 accent = ToggleOn, accentHover = ToggleOnHover;
        c[(int)ImGuiCol.Text] = Text;
        c[(int)ImGuiCol.TextDisabled] = TextDim;
        c[(int)ImGuiCol.WindowBg] = Panel;
        // Fully transparent, so child windows show the panel colour of the window they sit in.
        c[(int)ImGuiCol.ChildBg] = new Vector4(0, 0, 0, 0);
        c[(int)ImGuiCol.PopupBg] = PanelDark;
        // Black at 45% alpha darkens whatever it lies over, so one border colour works for every
        // palette.
        c[(int)ImGuiCol.Border] = new Vector4(0, 0, 0, 0.45f);
        c[(int)ImGuiCol.FrameBg] = Field;
        c[(int)ImGuiCol.FrameBgHovered] = Button;
        c[(int)ImGuiCol.FrameBgActive] = ButtonHover;
        c[(int)ImGuiCol.TitleBg] = PanelDark;
        c[(int)ImGuiCol.TitleBgActive] = PanelDark;
        c[(int)ImGuiCol.MenuBarBg] = PanelDark;
        c[(int)ImGuiCol.ScrollbarBg] = PanelDark;
        c[(int)ImGuiCol.CheckMark] = accent;
        c[(int)ImGuiCol.SliderGrab] = accent;
        c[(int)ImGuiCol.SliderGrabActive] = accentHover;
        c[(int)ImGuiCol.Button] = Button;
        c[(int)ImGuiCol.ButtonHovered] = ButtonHover;
        c[(int)ImGuiCol.ButtonActive] = accent;
        c[(int)ImGuiCol.Header] = Rollout;
        c[(int)ImGuiCol.HeaderHovered] = ButtonHover;
        c[(int)ImGuiCol.HeaderActive] = Button;
        c[(int)ImGuiCol.Separator] = PanelDark;
        c[(int)ImGuiCol.Tab] = PanelDark;
        c[(int)ImGuiCol.TabHovered] = ButtonHover;
        c[(int)ImGuiCol.TabActive] = Panel;
        // The accent at 35% alpha, so selected text stays readable over it.
        c[(int)ImGuiCol.TextSelectedBg] = new Vector4(accent.X, accent.Y, accent.Z, 0.35f);
        c[(int)ImGuiCol.NavHighlight] = accent;
    }
}
