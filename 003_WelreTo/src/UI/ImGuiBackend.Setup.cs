using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Rendering;
using Device = SharpDX.Direct3D11.Device;
using Point = System.Drawing.Point;

namespace WelreTo.UI;

/// <summary>Start-up and the frame begin: the context, the fonts, the host's input, and the
/// platform callbacks that let panels leave the host as floating windows.</summary>
public sealed partial class ImGuiBackend
{
    public ImGuiBackend(Device device, Control host)
    {
        this.device = device;
        ctx = device.ImmediateContext;
        this.host = mainHost = host;
        ImGui.CreateContext();
        var io = ImGui.GetIO();
        io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard | ImGuiConfigFlags.DockingEnable;
        // Draw commands carry a vertex offset (RenderDrawData uses it), and the host shows
        // ImGui's cursor shapes.
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset | ImGuiBackendFlags.HasMouseCursors;
        LoadFonts(io);
        CreateObjects();
        Hook(host);
        if (ViewportsWanted)
            SetupViewports(io);
    }

    /// <summary>The window of a floating viewport; null for the main one, which is the host.</summary>
    private unsafe VpWindow? Win(nint vpPtr)
    {
        if (vpPtr == 0) return null;
        var vp = new ImGuiViewportPtr((ImGuiViewport*)vpPtr);
        return vp.PlatformUserData != 0 && vpWindows.TryGetValue(vp.ID, out var w) && !w.IsDisposed ? w : null;
    }

    /// <summary>Starts an ImGui frame for a host of this size; dt is the time since the last one.</summary>
    public void NewFrame(int width, int height, float dt)
    {
        var io = ImGui.GetIO();
        io.DisplaySize = new System.Numerics.Vector2(width, height);
        io.DisplayFramebufferScale = System.Numerics.Vector2.One;
        // ImGui refuses a zero step, which the first frame or a paused clock could give.
        io.DeltaTime = dt > 0 ? dt : 1f / 60f;
        if (ViewportsOn && host != null)
        {
            // Floating windows are placed relative to the host's client origin, so the monitors
            // are given again whenever the host moves.
            var o = host.PointToScreen(Point.Empty);
            if (!originKnown || o != origin)
            {
                origin = o;
                originKnown = true;
                UpdateMonitors();
            }
        }
        ImGui.NewFrame();
    }

    private unsafe void LoadFonts(ImGuiIOPtr io)
    {
        glyphRanges = io.Fonts.GetGlyphRangesDefault();
        // The built-in font at each size the interface asks for; the first added is the default.
        ImFontPtr Add(float size)
        {
            var cfg = ImGuiNative.ImFontConfig_ImFontConfig();
            cfg->SizePixels = size;
            cfg->GlyphRanges = (ushort*)glyphRanges;
            var f = io.Fonts.AddFontDefault(new ImFontConfigPtr(cfg));
            // The atlas keeps its own copy of the config.
            ImGuiNative.ImFontConfig_destroy(cfg);
            return f;
        }
        var body = Add(13f);
        FontBold = body;
        FontLabel = Ui.LabelFont = Add(12f);
        FontBrand = Ui.BrandFont = Add(20f);
        Ui.HeaderFont = Add(22f);
        Ui.SubHeaderFont = Add(17f);
        Ui.TileFont = Add(15f);
        Ui.CaptionFont = Add(40f);
        Ui.CaptionSubFont = Add(27f);
        Ui.HasLabelFont = Ui.HasCaptionFont = true;
    }

    private unsafe void SetupViewports(ImGuiIOPtr io)
    {
        io.ConfigFlags |= ImGuiConfigFlags.ViewportsEnable;
        io.BackendFlags |= ImGuiBackendFlags.PlatformHasViewports | ImGuiBackendFlags.RendererHasViewports;
        dxgiFactory = new SharpDX.DXGI.Factory1();
        var main = ImGui.GetMainViewport();
        main.PlatformHandle = main.PlatformHandleRaw = host!.Handle;

        var pio = ImGui.GetPlatformIO();
        pio.Platform_CreateWindow = FP(Guard(PlatformCreate));
        pio.Platform_DestroyWindow = FP(Guard(PlatformDestroy));
        pio.Platform_ShowWindow = FP(Guard(PlatformShow));
        pio.Platform_SetWindowPos = FP<VpVecFn>(PlatformSetWindowPos);
        pio.Platform_SetWindowSize = FP<VpVecFn>(PlatformSetWindowSize);
        pio.Platform_SetWindowFocus = FP<VpFn>(PlatformSetWindowFocus);
        pio.Platform_GetWindowFocus = FP<VpBoolFn>(PlatformGetWindowFocus);
        pio.Platform_GetWindowMinimized = FP<VpBoolFn>(PlatformGetWindowMinimized);
        pio.Platform_SetWindowTitle = FP<VpStrFn>(PlatformSetWindowTitle);
        pio.Renderer_SetWindowSize = FP<VpVecFn>(RendererSetWindowSize);
        pio.Renderer_RenderWindow = FP<VpArgFn>(RendererRenderWindow);
        pio.Renderer_SwapBuffers = FP<VpArgFn>(RendererSwapBuffers);
        // These two return an ImVec2, which goes through the helpers' out-pointer form.
        ImGuiPlatformIO_Set_Platform_GetWindowPos((nint)pio.NativePtr, FP<VpOutFn>(PlatformGetWindowPos));
        ImGuiPlatformIO_Set_Platform_GetWindowSize((nint)pio.NativePtr, FP<VpOutFn>(PlatformGetWindowSize));

        origin = host.PointToScreen(Point.Empty);
        originKnown = true;
        UpdateMonitors();
        ViewportsOn = true;
    }

    private void PlatformSetWindowTitle(nint vp, nint str)
    {
        try { if (Win(vp) is { } w) w.Text = Marshal.PtrToStringUTF8(str) ?? ""; } catch { }
    }

    /// <summary>Gives ImGui the screens, in host-relative coordinates like everything else.</summary>
    private unsafe void UpdateMonitors()
    {
        var screens = Screen.AllScreens;
        if (monitorCap < screens.Length)
        {
            if (monitorBuf != 0) Marshal.FreeHGlobal(monitorBuf);
            monitorCap = screens.Length;
            monitorBuf = Marshal.AllocHGlobal(sizeof(ImGuiPlatformMonitor) * monitorCap);
        }
        var m = (ImGuiPlatformMonitor*)monitorBuf;
        for (int i = 0; i < screens.Length; i++)
        {
            var b = screens[i].Bounds;
            var wa = screens[i].WorkingArea;
            m[i] = new ImGuiPlatformMonitor
            {
                MainPos = new(b.X - origin.X, b.Y - origin.Y), MainSize = new(b.Width, b.Height),
                WorkPos = new(wa.X - origin.X, wa.Y - origin.Y), WorkSize = new(wa.Width, wa.Height),
                DpiScale = 1f,
            };
        }
        // ImVector is { int Size; int Capacity; void* Data }, read-only from C#.
        var vec = (int*)&ImGui.GetPlatformIO().NativePtr->Monitors;
        vec[0] = screens.Length;
        vec[1] = monitorCap;
        *(nint*)(vec + 2) = monitorBuf;
    }
}
