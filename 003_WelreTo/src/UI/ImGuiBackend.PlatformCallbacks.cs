/*
 * Bridges ImGui's multi-viewport platform and renderer callbacks onto the WinForms windows behind
 * floating viewports. ImGui positions are relative to origin: they are shifted by origin on the
 * way to a Form and shifted back on the way out. Every callback swallows exceptions so none can
 * unwind into the native caller. Delegates handed to native code go through FP, which keeps them
 * alive in keep.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImGuiNET;
using SharpDX.DXGI;

namespace WelreTo.UI;

public sealed partial class ImGuiBackend
{
    public static bool ViewportsWanted = true;

    /// <summary>
    /// Managed signatures for the native viewport callbacks, each taking the ImGuiViewport pointer
    /// first; FP turns instances of them into raw function pointers.
    /// </summary>
    private delegate void VpVecFn(nint vp, System.Numerics.Vector2 v);
    private delegate void VpOutFn(nint vp, nint outVec);
    private delegate byte VpBoolFn(nint vp);
    private delegate void VpArgFn(nint vp, nint arg);
    private delegate void VpFn(nint vp);
    private delegate void VpStrFn(nint vp, nint str);

    /// <summary>
    /// These cimgui setters store the out-pointer form of the position and size getters, which
    /// PlatformGetWindowPos and PlatformGetWindowSize implement, in the platform IO block pio.
    /// </summary>
    [DllImport("cimgui", EntryPoint = "ImGuiPlatformIO_Set_Platform_GetWindowPos", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ImGuiPlatformIO_Set_Platform_GetWindowPos(nint pio, nint fn);
    [DllImport("cimgui", EntryPoint = "ImGuiPlatformIO_Set_Platform_GetWindowSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ImGuiPlatformIO_Set_Platform_GetWindowSize(nint pio, nint fn);

    private T Keep<T>(T d) where T : Delegate { keep.Add(d); return d; }   // stop the GC from collecting the thunks
    /// <summary>
    /// The returned pointer stays callable only while keep holds the delegate.
    /// </summary>
    private nint FP<T>(T d) where T : Delegate => Marshal.GetFunctionPointerForDelegate(Keep(d));

    /// <summary>
    /// Wraps an action so any exception it throws is dropped instead of escaping into native code.
    /// </summary>
    private static VpFn Guard(Action<nint> a) => vp => { try { a(vp); } catch (Exception) { } };

    private void PlatformSetWindowPos(nint vp, System.Numerics.Vector2 p)
    {
        // ImGui position plus origin gives the screen point, e.g. origin (100, 50) and p (10.6,
        // 20.2) round to (111, 70); Location is only assigned when it differs.
        try { if (Win(vp) is { } w) { var np = new Point(origin.X + (int)MathF.Round(p.X), origin.Y + (int)MathF.Round(p.Y)); if (w.Location != np) w.Location = np; } } catch { }
    }
    private void PlatformSetWindowSize(nint vp, System.Numerics.Vector2 s)
    {
        // Fractional sizes truncate and anything under 1 becomes 1, so a zero-size viewport still
        // gets a valid client area.
        try { if (Win(vp) is { } w) { var ns = new Size(Math.Max(1, (int)s.X), Math.Max(1, (int)s.Y)); if (w.ClientSize != ns) w.ClientSize = ns; } } catch { }
    }
    private void PlatformSetWindowFocus(nint vp)
    {
        try { if (Win(vp) is { } w && !w.NoActivate) w.Activate(); } catch { }
    }
    private byte PlatformGetWindowFocus(nint vp)
    {
        // A viewport with no VpWindow counts as focused when the main host form is active.
        try { return (byte)((Win(vp) is { } w ? Form.ActiveForm == w : Form.ActiveForm == mainHost) ? 1 : 0); } catch { return 0; }
    }
    private byte PlatformGetWindowMinimized(nint vp)
    {
        // Only a viewport without its own window can report minimized, and only through the main
        // host form's state.
        try { return (byte)((Win(vp) is null && mainHost is Form mh && mh.WindowState == FormWindowState.Minimized) ? 1 : 0); } catch { return 0; }
    }
    // Position and size come back through a hidden out-pointer to an ImVec2.
    private unsafe void PlatformGetWindowPos(nint vp, nint o)
    {
        System.Numerics.Vector2 p = System.Numerics.Vector2.Zero;
        // This is the inverse of PlatformSetWindowPos: the client area's screen top-left minus
        // origin. A failure leaves the zero vector, which is still written.
        try { if (Win(vp) is { } w) { Point s = w.PointToScreen(Point.Empty); p = new(s.X - origin.X, s.Y - origin.Y); } } catch { }
        *(System.Numerics.Vector2*)o = p;
    }
    private unsafe void PlatformGetWindowSize(nint vp, nint o)
    {
        System.Numerics.Vector2 s = System.Numerics.Vector2.Zero;
        // With no VpWindow the main display size is reported instead.
        try { if (Win(vp) is { } w) s = new(w.ClientSize.Width, w.ClientSize.Height); else s = ImGui.GetIO().DisplaySize; } catch { }
        *(System.Numerics.Vector2*)o = s;
    }
    private void RendererSetWindowSize(nint vp, System.Numerics.Vector2 s)
    {
        try { if (Win(vp) is { } w) ResizeSwap(w, (int)s.X, (int)s.Y); } catch { }
    }
    private void RendererRenderWindow(nint vp, nint arg)
    {
        try { RenderWindow(vp); } catch { }
    }
    private void RendererSwapBuffers(nint vp, nint arg)
    {
        // Sync interval 0 presents without waiting for vertical blank; a window without a swap
        // chain is skipped.
        try { if (Win(vp) is { Swap: { } s }) s.Present(0, PresentFlags.None); } catch { }
    }
}
