using System;
using System.Drawing;
using System.Runtime.InteropServices;
using WelreTo.Editor;
using WelreTo.Rendering;
using WelreTo.UI;
using WinFormsApp = System.Windows.Forms.Application;

namespace WelreTo;

/// <summary>
/// Editor main window. Renders continuously from the idle loop instead of on WM_PAINT, and hands
/// input and dropped files to EditorApp once OnHandleCreated has built it.
/// </summary>
public sealed class MainForm : Form
{
    GpuDevice? gpu;
    ImGuiBackend? imgui;
    EditorApp? app;
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    double last;
    readonly string? startFile;

    public MainForm(string? startFile)
    {
        this.startFile = startFile;
        Text = "Landenor";
        ClientSize = new Size(1600, 940);
        StartPosition = FormStartPosition.CenterScreen;
        // Opaque with UserPaint means Windows never erases the client area, so the swap chain
        // output is not overdrawn between frames.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
        KeyPreview = true;
        WindowState = FormWindowState.Maximized;
        AllowDrop = true;
        try
        {
            Icon = Splash.AppIcon();
        }
        catch
        {
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Splash.Step("Starting the 3D view", 0.20f);
        // The swap chain needs the native handle, which is why the GPU objects are built here
        // rather than in the constructor.
        gpu = new GpuDevice(Handle, ClientSize.Width, ClientSize.Height);
        Splash.Step("Loading fonts and interface", 0.40f);
        try
        {
            // Detached panel windows are on only when the setting asks for them and
            // LANDENOR_NO_VIEWPORTS is unset. A settings read that throws leaves the backend
            // default in place.
            ImGuiBackend.ViewportsWanted = AppSettings.Load().PanelsOutside &&
                Environment.GetEnvironmentVariable("LANDENOR_NO_VIEWPORTS") == null;
        }
        catch
        {
        }
        // Must come after the viewport flag is set and before EditorApp, which receives both the
        // device and this backend.
        imgui = new ImGuiBackend(gpu.Device, this);
        imgui.DroppedOnViewport += b =>
        {
            if (b.Data?.GetData(DataFormats.FileDrop) is string[] fs)
                foreach (var f in fs)
                    app?.DropFile(f);
        };
        Splash.Step("Compiling shaders", 0.60f);
        app = new EditorApp(gpu, imgui, this);
        if (!string.IsNullOrEmpty(startFile))
        {
            Splash.Step("Opening " + System.IO.Path.GetFileName(startFile), 0.85f);
            app.OpenFile(startFile);
        }
        Splash.Step("Ready", 1.0f);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Splash.End();
        Activate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A zero size happens while minimised, and a swap chain cannot be resized to zero.
        if (gpu != null && ClientSize.Width > 0 && ClientSize.Height > 0)
            gpu.Resize(ClientSize.Width, ClientSize.Height);
    }

    /// <summary>
    /// Left empty so the background is never cleared, which would otherwise flicker under the
    /// rendered frame.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
    }

    // The form's client area is also the native viewport ImGui draws into, so panel windows
    // detached from the app (separate OS windows) paint and hit-test there; keep them away.
    static bool Foreign(MouseEventArgs e) => ImGuiBackend.ForeignMouse(e.X, e.Y);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (Foreign(e)) return;
        base.OnMouseDown(e);
        app?.Input.MouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (Foreign(e)) return;
        base.OnMouseUp(e);
        app?.Input.MouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (Foreign(e)) return;
        base.OnMouseMove(e);
        app?.Input.MouseMove(e);
    }

    /// <summary>
    /// There is no Foreign check here, so wheel events always reach the editor.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        app?.Input.MouseWheel(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        app?.Input.KeyDown(e);
        // Marking every key handled keeps WinForms from running its own navigation or mnemonic
        // handling on keys the editor already took.
        e.Handled = true;
        // F10 / Alt would show the native menu and let keyup fire without keydown,
        // so modifier state in the engine silently desyncs. Never let a native menu form.
        if (e.Alt)
            e.SuppressKeyPress = true;
    }

    // With a native menu open winforms can eat keyup outright; on deactivate, force-release.
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        app?.Input.ReleaseAllKeys();
    }

    /// <summary>
    /// Only the top twelve bits of the WParam of WM_SYSCOMMAND carry the command; the low four are
    /// masked off before comparing with SC_KEYMENU.
    /// </summary>
    const int WM_SYSCOMMAND = 0x0112;
    const int SC_KEYMENU = 0xF100;
    const int WM_KEYDOWN = 0x0100;
    const int WM_KEYUP = 0x0101;
    const int SW_SHOWNOACTIVATE = 4;

    [DllImport("user32.dll")]
    static extern int PeekMessage(out NativeMessage msg, nint hWnd, uint min, uint max, uint remove);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint h, int cmd);

    struct NativeMessage
    {
        public nint Handle;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Location;
    }

    protected override void WndProc(ref Message m)
    {
        // Block the native Alt/F10 system menu on our window; keystate tracking in the editor
        // relies on WM_KEYDOWN always arriving and never being consumed by message-loop
        // accelerators when a native menu takes over.
        if (m.Msg == WM_SYSCOMMAND && ((long)m.WParam & 0xFFF0) == SC_KEYMENU)
            return;
        // With NumLock off the keypad sends navigation keys (VK_INSERT, VK_END, VK_DOWN, ...,
        // VK_CLEAR, VK_DELETE) without the extended-key bit (lParam bit 24). Map those back to
        // VK_NUMPAD0..9 and VK_DECIMAL so the engine's keypad bindings keep working.
        if ((m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP) &&
            ((long)m.LParam >> 24 & 1) == 0)
        {
            // Example: keypad 1 with NumLock off arrives as 0x23 with bit 24 clear and becomes 97,
            // the NUMPAD1 code. The dedicated End key sets bit 24 and is left alone.
            int k = (int)(long)m.WParam;
            int restored = k switch
            {
                0x2D => 96, 0x23 => 97, 0x28 => 98, 0x22 => 99, 0x25 => 100,
                0x0C => 101, 0x27 => 102, 0x24 => 103, 0x26 => 104, 0x21 => 105,
                0x2E => 110,
                _ => 0
            };
            if (restored != 0)
                m.WParam = restored;
        }
        base.WndProc(ref m);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        app?.Input.KeyUp(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        app?.Input.KeyChar(e.KeyChar);
    }

    /// <summary>
    /// Reporting every key as an input key stops arrows, Tab and Enter from being taken for focus
    /// navigation before OnKeyDown sees them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files)
                app?.DropFile(f);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // When ClosingForUpdate is set, no discard prompt is shown. Any other close with unsaved
        // work asks first and can be cancelled.
        if (app != null && !app.ClosingForUpdate && !app.ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }
        // Stop the editing session cleanly, then give the background
        // save queue a moment to put its last files on disk.
        app?.EndSession();
        // Blocks the UI thread for at most 8000 ms, so pending writes left after that are
        // abandoned.
        Core.IO.PendingFiles.WaitAll(8000);
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Frames render back to back whenever the message queue is empty. The inner loop ends as soon
    /// as a message arrives, so input is never held up by more than one frame.
    /// </summary>
    public void Run()
    {
        Show();
        WinFormsApp.Idle += (_, _) =>
        {
            // The self-test captures screenshots, so a hidden test window is made visible again
            // without stealing focus.
            if (!Visible && !IsDisposed && EditorApp.SelfTestDir != null)
            {
                EditorApp.FrameStage = "test window was hidden, shown again";
                ShowWindow(Handle, SW_SHOWNOACTIVATE);
            }
            while (IsIdle() && !IsDisposed && Visible)
                Frame();
        };
        WinFormsApp.Run(this);
    }

    string? lastError;
    bool inFrame;

    void Frame()
    {
        // disposed is checked because Idle can still fire after Dispose has released the GPU
        // objects.
        if (inFrame || disposed)
        {
            // Idle fired while a frame was running: that is a modal message loop
            // (MessageBox, an open menu, a win32 drag) started from inside the frame.
            // It freezes rendering until the dialog closes, and it is usually where
            // "the app stopped" really happens, so it is recorded explicitly.
            if (inFrame && !EditorApp.FrameStage.Contains("nested"))
                EditorApp.FrameStage += " | Idle raised inside the frame (a nested message loop: dialog, menu, drag)";
            return;
        }
        if (gpu == null || app == null)
        {
            // Before OnHandleCreated has finished, this sleep stops the idle loop from spinning a
            // core.
            System.Threading.Thread.Sleep(15);
            return;
        }
        if (WindowState == FormWindowState.Minimized && EditorApp.SelfTestDir != null)
        {
            // During the self-test a minimised window is shown again.
            EditorApp.FrameStage = $"test window was minimised ({DateTime.Now:HH:mm:ss}), shown again";
            ShowWindow(Handle, SW_SHOWNOACTIVATE);
        }
        if (WindowState == FormWindowState.Minimized)
        {
            if (!EditorApp.FrameStage.StartsWith("minimised"))
                EditorApp.FrameStage = $"minimised (since {DateTime.Now:HH:mm:ss})";
            // inFrame is set here as well, so a modal loop opened by background work is also
            // recorded as nested instead of running a second tick.
            inFrame = true;
            try
            {
                app.BackgroundTick();
            }
            catch
            {
            }
            finally
            {
                inFrame = false;
            }
            System.Threading.Thread.Sleep(15);
            return;
        }
        inFrame = true;
        try
        {
            var now = clock.Elapsed.TotalSeconds;
            // The first frame's dt is the time since the form was created, because last starts at
            // 0.
            float dt = (float)(now - last);
            last = now;
            EditorApp.FrameStage = $"inside a frame (started {DateTime.Now:HH:mm:ss.fff})";
            // A false return is treated as nothing to draw, and the 30 ms sleep keeps an idle
            // editor from spinning.
            if (!app.Frame(dt))
                System.Threading.Thread.Sleep(30);
            EditorApp.FrameStage = $"between frames (last ended {DateTime.Now:HH:mm:ss.fff})";
        }
        catch (Exception ex)
        {
            EditorApp.FrameErrorCount++;
            EditorApp.LastFrameError = ex.ToString();
            // A repeat of the previous message returns early, so an error that recurs every frame
            // is counted but logged and shown only once, not as an endless run of dialogs.
            if (ex.Message == lastError)
            {
                inFrame = false;
                return;
            }
            lastError = ex.Message;
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "welreto_errors.txt"),
                    DateTime.Now + ": " + ex + "\n\n");
            }
            catch
            {
            }
            if (EditorApp.SelfTestDir != null)
                System.IO.File.AppendAllText(System.IO.Path.Combine(EditorApp.SelfTestDir, "frame_errors.txt"),
                    DateTime.Now + ": " + ex + "\n\n");
            else
                MessageBox.Show(this, ex.Message + "\n\nThe scene is still open. Details: welreto_errors.txt",
                    "Landenor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            inFrame = false;
        }
    }

    /// <summary>
    /// Remove flag 0 only peeks, so the message stays queued for the WinForms loop to handle.
    /// </summary>
    static bool IsIdle() => PeekMessage(out _, IntPtr.Zero, 0, 0, 0) == 0;

    bool disposed;

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            // Disposal order is the reverse of creation: the editor first, then the UI backend,
            // then the device they both use.
            disposed = true;
            app?.Dispose();
            app = null;
            imgui?.Dispose();
            imgui = null;
            gpu?.Dispose();
            gpu = null;
        }
        base.Dispose(disposing);
    }
}
