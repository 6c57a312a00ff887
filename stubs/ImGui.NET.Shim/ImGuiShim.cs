// Shim: ImGui members newer than ImGui.NET 1.89.1 that Landenor calls (ImGuiChildFlags and the
// BeginChild that takes it, ImGuiItemFlags with PushItemFlag/PopItemFlag, GetItemID,
// ImFontPtr.CalcTextSizeA, BeginPopupModal with flags and no close button, ImDrawList.AddText with
// a wrap width), the ImGuiKey.ModCtrl/ModShift/ModAlt names and IsMouseClicked with a
// button number; each hands on to 1.89.1's nearest call. The
// extensions stand in the global namespace so every file finds them, whatever it imports.
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;

namespace ImGuiNET
{
    /// <summary>Child window flags (ImGui 1.90+), the ones Landenor uses.</summary>
    [Flags]
    public enum ImGuiChildFlags
    {
        None = 0,
        Borders = 1 << 0,
        Border = Borders,
        AlwaysUseWindowPadding = 1 << 1,
        ResizeX = 1 << 2,
        FrameStyle = 1 << 7,
    }

    /// <summary>Item flags made public in ImGui 1.90+, the ones Landenor uses.</summary>
    [Flags]
    public enum ImGuiItemFlags
    {
        None = 0,
        AutoClosePopups = 1 << 4,
    }
}

public static class ImGuiShim
{
    // 1.89.1's internal item flag that AutoClosePopups turned the other way round.
    private const int SelectableDontClosePopup = 1 << 5;

    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    private static extern void igPushItemFlag(int option, byte enabled);

    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    private static extern void igPopItemFlag();

    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint igGetItemID();

    extension(ImGui)
    {
        /// <summary>BeginChild with child flags: Borders gives the bordered child, FrameStyle the
        /// child frame, AlwaysUseWindowPadding the window flag of that name; 1.89.1 has no
        /// resizable child, so ResizeX gives a plain one.</summary>
        public static bool BeginChild(string id, Vector2 size, ImGuiChildFlags flags, ImGuiWindowFlags windowFlags = ImGuiWindowFlags.None)
        {
            if (flags.HasFlag(ImGuiChildFlags.AlwaysUseWindowPadding))
                windowFlags |= ImGuiWindowFlags.AlwaysUseWindowPadding;
            if (flags.HasFlag(ImGuiChildFlags.FrameStyle))
                return ImGui.BeginChildFrame(ImGui.GetID(id), size, windowFlags);
            return ImGui.BeginChild(id, size, flags.HasFlag(ImGuiChildFlags.Borders), windowFlags);
        }

        /// <summary>Sets an item flag until PopItemFlag; AutoClosePopups off is 1.89.1's
        /// SelectableDontClosePopup on.</summary>
        public static void PushItemFlag(ImGuiItemFlags flag, bool enabled)
        {
            if (flag == ImGuiItemFlags.AutoClosePopups)
                igPushItemFlag(SelectableDontClosePopup, (byte)(enabled ? 0 : 1));
            else
                igPushItemFlag((int)flag, (byte)(enabled ? 1 : 0));
        }

        public static void PopItemFlag() => igPopItemFlag();

        /// <summary>The ID of the last item submitted.</summary>
        public static uint GetItemID() => igGetItemID();

        /// <summary>A click of a mouse button given by its number (0 left, 1 right, 2 middle).</summary>
        public static bool IsMouseClicked(int button) => ImGui.IsMouseClicked((ImGuiMouseButton)button);

        /// <summary>A modal popup with window flags and no close button.</summary>
        public static unsafe bool BeginPopupModal(string name, ImGuiWindowFlags flags)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes((name ?? "") + "\0");
            fixed (byte* p = bytes)
                return ImGuiNative.igBeginPopupModal(p, null, flags) != 0;
        }
    }

    extension(ImDrawListPtr list)
    {
        /// <summary>A text in a given font and size that wraps at a width.</summary>
        public unsafe void AddText(ImFontPtr font, float size, Vector2 pos, uint col, string text, float wrapWidth)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            fixed (byte* p = bytes)
                ImGuiNative.ImDrawList_AddText_FontPtr(list.NativePtr, font.NativePtr, size, pos, col, p, p + bytes.Length, wrapWidth, null);
        }
    }

    extension(ImFontPtr font)
    {
        /// <summary>The size of a text in this font at a given pixel size.</summary>
        public unsafe Vector2 CalcTextSizeA(float size, float maxWidth, float wrapWidth, string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            Vector2 result;
            fixed (byte* p = bytes)
                ImGuiNative.ImFont_CalcTextSizeA(&result, font.NativePtr, size, maxWidth, wrapWidth, p, p + bytes.Length, null);
            return result;
        }
    }

    extension(ImGuiKey)
    {
        public static ImGuiKey ModCtrl => ImGuiKey.ImGuiMod_Ctrl;
        public static ImGuiKey ModShift => ImGuiKey.ImGuiMod_Shift;
        public static ImGuiKey ModAlt => ImGuiKey.ImGuiMod_Alt;
    }
}
