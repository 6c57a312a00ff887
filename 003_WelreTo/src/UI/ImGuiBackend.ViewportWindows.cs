/*
 * Backs each secondary ImGui viewport with a borderless WinForms form that owns its own DXGI swap
 * chain and render target view. PlatformCreate builds the form, hooks its input, creates the
 * handle and swap chain and records the form in vpWindows under the viewport ID. PlatformDestroy
 * and DisposeViewports release the view and swap chain before the form. Each frame RenderViewports
 * asks ImGui to update and draw the platform windows, which reaches RenderWindow, and then
 * restores the targets that were bound before. Input on these forms is turned into ImGui events in
 * the same origin-relative coordinates the platform callbacks use.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImGuiNET;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Rectangle = System.Drawing.Rectangle;
using Message = System.Windows.Forms.Message;
using Point = System.Drawing.Point;

namespace WelreTo.UI;

public sealed partial class ImGuiBackend
{
    /// <summary>
    /// Form for one floating viewport. Flags and NoActivate must be set before the handle exists,
    /// because CreateParams is read when the handle is made.
    /// </summary>
    private sealed class VpWindow : Form
    {
        public ImGuiBackend Owner2 = null!;
        public uint Id;
        public ImGuiViewportFlags Flags;
        public SwapChain? Swap;
        public RenderTargetView? Rtv;
        public bool NoActivate;   // combo popups, tooltips — must never take the foreground
        private const int WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
        public VpWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            // Opaque together with AllPaintingInWmPaint and UserPaint keeps WinForms from painting
            // over the area the swap chain presents to.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.UserPaint, true);
            KeyPreview = true;
            Text = "Landenor";
            try { Icon = Splash.AppIcon(); } catch { }
        }
        // Windows that must not take focus are shown without activating them.
        protected override bool ShowWithoutActivation => NoActivate;
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                if (Flags.HasFlag(ImGuiViewportFlags.NoTaskBarIcon)) p.ExStyle |= 0x00000080;   // WS_EX_TOOLWINDOW
                if (Flags.HasFlag(ImGuiViewportFlags.TopMost)) p.ExStyle |= 0x00000008;          // WS_EX_TOPMOST
                if (NoActivate) p.ExStyle |= 0x08000000;                                         // WS_EX_NOACTIVATE
                return p;
            }
        }
        // The backbuffer's Present covers every pixel; letting WinForms also clear it with BackColor
        // just brightens it a frame later (visible flicker as a new window opens).
        protected override void OnPaintBackground(PaintEventArgs e) { }
        // Tab/arrow/return are imgui keys, not widget keys — left alone WinForms eats them.
        protected override bool IsInputKey(Keys keyData) => true;
        protected override void WndProc(ref Message m)
        {
            // A click must not hand activation to a window that must not take focus.
            if (m.Msg == WM_MOUSEACTIVATE && NoActivate) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }
    }

    private nint monitorBuf;
    private int monitorCap;
    /// <summary>
    /// Maps an ImGui viewport ID to its form; that ID is also what PlatformUserData holds.
    /// </summary>
    private readonly Dictionary<uint, VpWindow> vpWindows = new();

    private unsafe void PlatformCreate(nint vpPtr)
    {
        var vp = new ImGuiViewportPtr((ImGuiViewport*)vpPtr);
        // Position is the viewport's ImGui position moved by origin into screen pixels, and size
        // is clamped to at least 1x1. NoActivate is set for viewports told not to take focus on
        // appearing and for those that take no input.
        var w = new VpWindow { Owner2 = this, Id = vp.ID, Flags = vp.Flags,
            NoActivate = vp.Flags.HasFlag(ImGuiViewportFlags.NoFocusOnAppearing) || vp.Flags.HasFlag(ImGuiViewportFlags.NoInputs),
            Location = new Point(origin.X + (int)vp.Pos.X, origin.Y + (int)vp.Pos.Y),
            ClientSize = new Size(Math.Max(1, (int)vp.Size.X), Math.Max(1, (int)vp.Size.Y)) };
        // Owning the form by the main host keeps it in front of the host and ties it to the host's
        // minimize and close.
        if (mainHost is Form mf) w.Owner = mf;
        // Input is hooked and Flags and NoActivate are set before CreateControl, so CreateParams
        // sees them when the handle is made.
        HookViewportInput(w);
        w.CreateControl();
        // Reading Handle forces the native window to exist, which the swap chain below needs as
        // its output.
        nint hwnd = w.Handle;
        vp.PlatformHandle = vp.PlatformHandleRaw = hwnd;
        vp.PlatformUserData = (nint)vp.ID;
        vpWindows[vp.ID] = w;

        // One windowed RGBA8 back buffer without multisampling, sized to the client area that was
        // already clamped to at least 1x1.
        var scd = new SwapChainDescription
        {
            BufferCount = 1, ModeDescription = new ModeDescription(w.ClientSize.Width, w.ClientSize.Height,
                new Rational(60, 1), Format.R8G8B8A8_UNorm),
            IsWindowed = true, OutputHandle = hwnd, SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.Discard, Usage = Usage.RenderTargetOutput,
        };
        w.Swap = new SwapChain(dxgiFactory!, device, scd);
        // IgnoreAll stops DXGI from watching this window's messages, so keys such as Alt+Enter do
        // not trigger DXGI's own mode switching.
        dxgiFactory!.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAll);
        // The back buffer reference is only needed to build the view and is released when the
        // method ends.
        using var bb = w.Swap.GetBackBuffer<Texture2D>(0);
        w.Rtv = new RenderTargetView(device, bb);
    }

    private unsafe void PlatformDestroy(nint vpPtr)
    {
        var vp = new ImGuiViewportPtr((ImGuiViewport*)vpPtr);
        // An unknown ID skips disposal, but the viewport's handles are still cleared below.
        if (vpWindows.Remove(vp.ID, out var w))
        {
            // View and swap chain go before the form whose handle is the swap chain's output.
            w.Rtv?.Dispose(); w.Swap?.Dispose();
            bool front = Form.ActiveForm == w;          // window closing must not hand activation to another app
            w.Dispose();
            // The main host is only activated if the closing window was the active one.
            if (front && mainHost is Form mh) mh.Activate();
        }
        vp.PlatformUserData = IntPtr.Zero;
        vp.PlatformHandle = vp.PlatformHandleRaw = IntPtr.Zero;
    }
    private void PlatformShow(nint vpPtr)
    {
        if (Win(vpPtr) is { } w)
        {
            w.Show();
            // TopMost is applied after Show, in addition to the WS_EX_TOPMOST style set in
            // CreateParams.
            if (w.Flags.HasFlag(ImGuiViewportFlags.TopMost)) w.TopMost = true;
        }
    }

    private void ResizeSwap(VpWindow w, int width, int height)
    {
        // Sizes are clamped before the comparison, so a request of 0x0 matches a 1x1 swap chain
        // and returns early.
        width = Math.Max(1, width); height = Math.Max(1, height);
        if (w.Swap == null) return;
        var d = w.Swap.Description.ModeDescription;
        if (d.Width == width && d.Height == height) return;
        // Unbinding the targets and disposing the view first drops the references to the old back
        // buffer, which ResizeBuffers needs before it can resize.
        ctx.OutputMerger.SetRenderTargets((RenderTargetView?)null);
        w.Rtv?.Dispose(); w.Rtv = null;
        w.Swap.ResizeBuffers(1, width, height, Format.R8G8B8A8_UNorm, SwapChainFlags.None);
        using var bb = w.Swap.GetBackBuffer<Texture2D>(0);
        w.Rtv = new RenderTargetView(device, bb);
    }

    private unsafe void RenderWindow(nint vpPtr)
    {
        // A window without a view is skipped.
        if (Win(vpPtr) is not VpWindow w || w.Rtv == null) return;
        var vp = new ImGuiViewportPtr((ImGuiViewport*)vpPtr);
        // Each frame matches the back buffer to the viewport size; ResizeSwap returns early when
        // they already agree.
        ResizeSwap(w, (int)vp.Size.X, (int)vp.Size.Y);
        ctx.OutputMerger.SetRenderTargets(w.Rtv);
        if (!vp.Flags.HasFlag(ImGuiViewportFlags.NoRendererClear))
        {
            // Clears to the style's window background at full opacity, unless the viewport asks to
            // skip the clear.
            var c = ImGui.GetStyle().Colors[(int)ImGuiCol.WindowBg];
            ctx.ClearRenderTargetView(w.Rtv, new RawColor4(c.X, c.Y, c.Z, 1));
        }
        RenderDrawData(vp.DrawData);
    }

    private void RenderViewports()
    {
        if (!ViewportsOn) return;
        // GetRenderTargets returns new references to the bound view and depth view. They are
        // rebound in finally and then disposed, so the main target is back in place after the
        // platform windows bind their own.
        var savedRts = ctx.OutputMerger.GetRenderTargets(1, out var savedDsv);
        try
        {
            // UpdatePlatformWindows creates, moves and destroys forms through the platform
            // callbacks; RenderPlatformWindowsDefault then calls the registered render and swap
            // callbacks for each viewport.
            ImGui.UpdatePlatformWindows();
            ImGui.RenderPlatformWindowsDefault();
        }
        finally
        {
            ctx.OutputMerger.SetRenderTargets(savedDsv, savedRts);
            foreach (var rtv in savedRts) rtv?.Dispose();
            savedDsv?.Dispose();
        }
        // Keep every outside window's cursor in step with the host's.
        foreach (var w in vpWindows.Values)
            if (!w.IsDisposed && w.Cursor != (host?.Cursor ?? Cursors.Default)) w.Cursor = host?.Cursor ?? Cursors.Default;
    }

    /// <summary>Windows currently moved out of the main window (for the edge-dock snap check).</summary>
    public int OutsideWindows => vpWindows.Count(w => !w.Value.IsDisposed && w.Value.Visible);
    /// <summary>Rectangle + owning ImGui viewport Id for every moved-out window currently visible — VpWindow.Id is the ImGui viewport id,
    /// so anything deciding which Form goes with which viewport keys on that.</summary>
    public IEnumerable<(Rectangle Rect, uint ViewportId)> OutsideWindowRects =>
        vpWindows.Values.Where(w => !w.IsDisposed && w.Visible).Select(w => (w.Bounds, w.Id)).ToList();

    /// <summary>A file dropped on a moved-out window — the host routes these through the same path as the main window.</summary>
    public event Action<DragEventArgs>? DroppedOnViewport;

    private void HookViewportInput(VpWindow w)
    {
        // Converts a client point to ImGui's global coordinates: to screen, then minus origin.
        // E.g. a click at (5, 5) in a client area starting at screen (300, 200), with origin (100,
        // 50), gives (205, 155).
        System.Numerics.Vector2 V(MouseEventArgs e) { var p = w.PointToScreen(new(e.X, e.Y)); return new(p.X - origin.X, p.Y - origin.Y); }
        // Only a press reports which viewport is under the mouse, using the form's viewport ID;
        // moves and releases send positions only. Buttons other than left, right and middle are
        // ignored.
        w.MouseDown += (_, e) => { if (!Live) return; int b = Btn(e.Button); if (b >= 0) { var io = ImGui.GetIO(); io.AddMouseViewportEvent(w.Id); io.AddMousePosEvent(V(e).X, V(e).Y); io.AddMouseButtonEvent(b, true); } };
        w.MouseUp += (_, e) => { if (!Live) return; int b = Btn(e.Button); if (b >= 0) { var io = ImGui.GetIO(); io.AddMousePosEvent(V(e).X, V(e).Y); io.AddMouseButtonEvent(b, false); } };
        w.MouseMove += (_, e) => { if (!Live) return; var p = V(e); ImGui.GetIO().AddMousePosEvent(p.X, p.Y); };
        // One wheel notch (delta 120) is one ImGui wheel step.
        w.MouseWheel += (_, e) => { if (Live) ImGui.GetIO().AddMouseWheelEvent(0, e.Delta / 120f); };
        w.KeyPress += (_, e) => { if (Live) ImGui.GetIO().AddInputCharacter(e.KeyChar); };
        // KeyDown is marked handled. With Alt held, SuppressKeyPress also stops the matching
        // KeyPress, so no character reaches AddInputCharacter.
        w.KeyDown += (_, e) => { if (Live) { Key(e, true); e.Handled = true; if (e.Alt) e.SuppressKeyPress = true; } };
        w.KeyUp += (_, e) => { if (Live) Key(e, false); };
        w.GotFocus += (_, _) => { if (Live) ImGui.GetIO().AddFocusEvent(true); };
        // Drops are allowed only if the main host allows them, and only file lists are accepted,
        // as a copy.
        w.AllowDrop = mainHost?.AllowDrop ?? false;
        w.DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        // Drop events are passed unchanged to DroppedOnViewport subscribers.
        w.DragDrop += (_, e) => DroppedOnViewport?.Invoke(e);
    }

    private void DisposeViewports()
    {
        // Each window is released in its own try, so one failure does not stop the rest. The
        // factory goes last, after the swap chains made from it.
        foreach (var w in vpWindows.Values) { try { w.Rtv?.Dispose(); w.Swap?.Dispose(); w.Dispose(); } catch { } }
        vpWindows.Clear();
        dxgiFactory?.Dispose(); dxgiFactory = null;
    }
}
