/*
 * Shows a borderless, topmost window with the splash art and a progress bar while start-up work
 * runs on the same thread. Begin creates the single static instance only if splash.png exists, and
 * any failure there leaves no splash. Step and End then do nothing. Step stores the step text and
 * the clamped progress, then forces a repaint and pumps window messages so the window stays
 * responsive. End shows full progress, clears the static and closes the window. Snapshot paints a
 * separate, never-shown instance onto a bitmap and saves it as a PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace WelreTo.UI;

/// <summary>
/// The opening introduction: the splash art and a progress bar over graphite,
/// drawn by GDI so it appears before the GPU is up.
/// </summary>
public sealed class Splash : Form
{
    /// <summary>
    /// The one live splash; null before Begin, after End, or when Begin failed, which turns Step
    /// and End into no-ops.
    /// </summary>
    private static Splash? current;

    private static readonly Color Orange = Color.FromArgb(242, 107, 29);
    private static readonly Color Bg = Color.FromArgb(18, 20, 24);
    private static readonly Color Track = Color.FromArgb(27, 30, 36);
    private static readonly Color Dim = Color.FromArgb(154, 163, 174);

    private readonly Image art;
    private float progress;
    private string step = "Starting";
    /// <summary>
    /// Always assigned by the constructor, either to the bundled mono font or to Consolas.
    /// </summary>
    private Font mono = null!;

    private Splash(Image art)
    {
        this.art = art;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        BackColor = Bg;
        ClientSize = art.Size;
        Text = "Landenor";
        TopMost = true;
        DoubleBuffered = true;
        // A missing or bad icon file is ignored; the window shows without it.
        try { Icon = AppIcon(); } catch { }
        try
        {
            var pfc = new PrivateFontCollection();
            pfc.AddFontFile(Asset("IBMPlexMono-Regular.ttf"));
            // Any failure loading the font file falls through to Consolas at the same 9 pt size.
            mono = new Font(pfc.Families[0], 9f);
        }
        catch { mono = new Font("Consolas", 9f); }
    }

    /// <summary>An asset beside the running executable.</summary>
    public static string Asset(string name) => Path.Combine(AppContext.BaseDirectory, "Assets", name);

    /// <summary>The application icon, for the title bar and the taskbar.</summary>
    public static Icon AppIcon() => new Icon(Asset("landenor.ico"));

    /// <summary>Show the introduction. Safe to call once at start-up.</summary>
    public static void Begin()
    {
        try
        {
            var path = Asset("splash.png");
            // Without the art there is no splash at all.
            if (!File.Exists(path)) return;
            current = new Splash(Image.FromFile(path));
            current.Show();
            // Refresh paints immediately and DoEvents handles pending messages, since the caller
            // goes straight back to its own work on this thread.
            current.Refresh();
            Application.DoEvents();
        }
        catch { current = null; }
    }

    /// <summary>Report a step and where we are; keep the window alive.</summary>
    public static void Step(string what, float at)
    {
        if (current is null) return;
        current.step = what;
        // For example, 1.3 becomes 1 and -0.2 becomes 0, so the bar never overflows its track.
        current.progress = Math.Clamp(at, 0f, 1f);
        current.Refresh();
        Application.DoEvents();
    }

    /// <summary>Paint the splash to a png, for proof of what it looks like.</summary>
    public static void Snapshot(string path)
    {
        var src = Asset("splash.png");
        if (!File.Exists(src)) return;
        using var s = new Splash(Image.FromFile(src)) { progress = 0.6f, step = "Compiling shaders" };
        using var bmp = new Bitmap(s.ClientSize.Width, s.ClientSize.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            // Calls OnPaint directly with the bitmap's graphics, so the PNG matches the on-screen
            // drawing exactly.
            s.OnPaint(new PaintEventArgs(g, new Rectangle(Point.Empty, bmp.Size)));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    public static void End()
    {
        if (current is null) return;
        Step("Ready", 1f);
        // The static is cleared before Close, so later Step or End calls find nothing.
        var s = current; current = null;
        s.Close();
        s.Dispose();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImage(art, 0, 0, art.Width, art.Height);

        const int barW = 300;
        // Centres the 300 px bar 66 px above the bottom edge; with 800 px wide art, x = 250.
        int x = (ClientSize.Width - barW) / 2, y = ClientSize.Height - 66;
        using (var track = new SolidBrush(Track)) g.FillRectangle(track, x, y, barW, 3);
        // The fill width is truncated to whole pixels; progress 0.6 gives 180 of 300.
        using (var fill = new SolidBrush(Orange)) g.FillRectangle(fill, x, y, (int)(barW * progress), 3);

        using var dim = new SolidBrush(Dim);
        var size = g.MeasureString(step, mono);
        // The step text is centred horizontally, 8 px below the bar.
        g.DrawString(step, mono, dim, (ClientSize.Width - size.Width) / 2f, y + 8);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { art?.Dispose(); mono?.Dispose(); }
        base.Dispose(disposing);
    }
}
