/*
 * Sets up process-wide state and runs the main form. Number formatting is changed so digit groups
 * use a plain space. WinForms is configured and crash handlers are hooked, then either normal
 * start-up runs (old data migration, splash) or, with "--selftest", an isolated run is prepared: a
 * separate data folder, a seeded autosave to recover, and a watchdog thread. After that MainForm
 * is created and blocks in Run until it closes. Crash and HangInfo are the two ways a failure gets
 * reported: as files in the self-test folder with an exit code, or as a crash file plus a message
 * box.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using WelreTo.Editor;
using WelreTo.UI;
using WinFormsApp = System.Windows.Forms.Application;

namespace WelreTo;

static class Program
{
    /// <summary>
    /// Native calls used only by HangInfo, which runs on the watchdog thread and inspects the UI
    /// thread by its id.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

    [DllImport("user32.dll")]
    static extern bool EnumThreadWindows(uint thread, EnumProc f, IntPtr l);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint h, StringBuilder s, int n);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint h, StringBuilder s, int n);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll")]
    static extern bool IsIconic(nint h);

    delegate bool EnumProc(nint h, nint l);

    /// <summary>
    /// Matches the Win32 GUITHREADINFO layout; cbSize must hold the struct size before the call,
    /// and l, t, r, b are the caret rectangle.
    /// </summary>
    struct GuiThreadInfo
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public int l, t, r, b;
    }

    /// <summary>
    /// WinForms needs a single-threaded apartment for drag and drop and the clipboard.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Numbers print with regular spaces (never NBSP, which Russian/Ukrainian/Polish/
        // Czech/Romanian/Swedish cultures use) so tables align in the monospace rendering
        // and copying keeps the separators as real spaces.
        var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
        culture.NumberFormat.NumberGroupSeparator = " ";
        culture.NumberFormat.CurrencyGroupSeparator = " ";
        culture.NumberFormat.PercentGroupSeparator = " ";
        // Setting the default thread culture as well makes threads created later use the same
        // separators.
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;

        // The DPI mode has to be set before the first window is created, which is why it comes
        // before the splash and the form.
        WinFormsApp.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        WinFormsApp.EnableVisualStyles();
        WinFormsApp.SetCompatibleTextRenderingDefault(false);
        // ThreadException catches exceptions escaping UI event handlers; ExceptionObject need not
        // be an Exception, in which case Crash receives null and writes "unknown error".
        WinFormsApp.ThreadException += (_, e) => Crash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash(e.ExceptionObject as Exception);

        // The first argument is a file to open; self-test mode needs at least two arguments, e.g.
        // "--selftest out a b" gives dir = full path of out and SelfTestArgs = [a, b].
        string? startFile = args.Length > 0 ? args[0] : null;
        if (args.Length > 1 && args[0] == "--selftest")
        {
            string dir = System.IO.Path.GetFullPath(args[1]);
            System.IO.Directory.CreateDirectory(dir);
            // A non-null SelfTestDir also changes behaviour in MainForm (hidden or minimised
            // windows are shown again) and in Crash (exit instead of a dialog).
            EditorApp.SelfTestDir = dir;
            EditorApp.SelfTestArgs = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(args, 2));
            // Isolate from the user's real settings and crash recovery, and have something
            // in the recovery directory so the welcome screen gets exercised.
            AppSettings.DataDir = System.IO.Path.Combine(dir, "appdata");
            try
            {
                // The splash snapshot is best effort; a failure does not stop the test.
                Splash.Snapshot(System.IO.Path.Combine(dir, "shots", "00_splash.png"));
            }
            catch
            {
            }
            // No file is opened, so start-up goes through the recovery path using the seeded
            // autosave below.
            startFile = null;
            string auto = System.IO.Path.Combine(AppSettings.DataDir, "autosave");
            System.IO.Directory.CreateDirectory(auto);
            var seed = new Core.Scenes.Scene();
            seed.Add("recovered_box", Core.Mesh.Primitives.Box(1, 1, 1, 1, 1, 1, 0),
                System.Numerics.Vector3.Zero, Core.Scenes.GtaObjectType.Object);
            string scene = System.IO.Path.Combine(auto, "untitled_autosave.mmx");
            Core.Scenes.SceneIO.Save(seed, scene);
            // The session record points Autosave at the seeded scene, with no Original and the
            // current time.
            System.IO.File.WriteAllText(System.IO.Path.Combine(auto, "session.json"),
                System.Text.Json.JsonSerializer.Serialize(
                    new
                    {
                        Autosave = scene,
                        Original = (string?)null,
                        Time = DateTime.Now
                    }));
            // A background thread reports when no frame has ended in four minutes, with
            // the native state of the UI thread, so a hang during the unattended test is
            // posted as a failure instead of running the recording out.
            uint mainThreadId = GetCurrentThreadId();
            // Each wake compares the heartbeat with the value seen four minutes earlier. If the
            // heartbeat is 120 at 240 s and still 120 at 480 s, the hang is reported, so detection
            // comes between four and eight minutes after the last frame.
            int watchdogBeat = -1;
            // As a background thread it does not keep the process alive once the form has closed.
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(240000);
                    if (EditorApp.SelfTestHeartbeat == watchdogBeat)
                    {
                        System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "report.txt"),
                            "\nHUNG: no frame for 4 minutes (a dialog or a deadlock)\n" +
                            HangInfo(mainThreadId) + "\n");
                        Environment.Exit(4);
                    }
                    watchdogBeat = EditorApp.SelfTestHeartbeat;
                }
            }) { IsBackground = true }.Start();
        }
        // Migration and the splash run only outside self-test, keeping the test away from the
        // user's folders.
        if (EditorApp.SelfTestDir == null)
        {
            MigrateOldData();
            Splash.Begin();
        }

        try
        {
            // Run blocks until the form closes; the using block then disposes the GPU, interface
            // and editor through MainForm.Dispose.
            using var form = new MainForm(startFile);
            form.Run();
        }
        catch (Exception e)
        {
            Crash(e);
        }
    }

    /// <summary>
    /// Builds a text report of the UI thread's native state; any exception becomes a one-line
    /// message, so the watchdog can still write its report.
    /// </summary>
    static string HangInfo(uint thread)
    {
        try
        {
            var info = new GuiThreadInfo { cbSize = Marshal.SizeOf<GuiThreadInfo>() };
            var sb = new StringBuilder();
            if (GetGUIThreadInfo(thread, ref info))
            {
                var flags = new System.Collections.Generic.List<string>();
                if ((info.flags & 1) != 0)
                    flags.Add("caret blinking");
                if ((info.flags & 2) != 0)
                    flags.Add("IN MOVE/SIZE LOOP");
                if ((info.flags & 4) != 0)
                    flags.Add("IN MENU MODE");
                if ((info.flags & 8) != 0)
                    flags.Add("IN SYSTEM MENU");
                if ((info.flags & 16) != 0)
                    flags.Add("IN POPUP MENU");
                sb.AppendLine("UI thread: " + (flags.Count > 0 ? string.Join(", ", flags) : "no menu / move loop") +
                              $", capture {info.hwndCapture}, active {info.hwndActive}");
            }
            // Top-level windows on the thread: owned popups (menus), modal dialogs, tooltips.
            EnumThreadWindows(thread, (h, _) =>
            {
                // Titles and class names longer than 256 characters are cut; hidden windows
                // without a title are skipped as noise.
                var title = new StringBuilder(256);
                var cls = new StringBuilder(256);
                GetWindowText(h, title, 256);
                GetClassName(h, cls, 256);
                if (title.Length > 0 || IsWindowVisible(h))
                    sb.AppendLine($"window: {cls} '{title}' visible {IsWindowVisible(h)} minimised {IsIconic(h)}");
                // Returning true keeps the enumeration going over every window of the thread.
                return true;
            }, IntPtr.Zero);
            // FrameStage is the text MainForm.Frame last wrote, showing whether the hang happened
            // inside a frame, between frames or while minimised.
            sb.AppendLine("last frame stage: " + EditorApp.FrameStage);
            return sb.ToString();
        }
        catch (Exception e)
        {
            return "hang info failed: " + e.Message;
        }
    }

    /// <summary>One-time copy of data from WelreTo versions that stored under WelreTo folders.</summary>
    static void MigrateOldData()
    {
        // Each of the three roots is migrated on its own, and a failure in one does not stop the
        // others.
        foreach (var root in new[]
                 {
                     Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolder.MyDocuments
                 })
        {
            try
            {
                string parent = Environment.GetFolderPath(root);
                string oldDir = System.IO.Path.Combine(parent, "WelreTo");
                string newDir = System.IO.Path.Combine(parent, "Landenor");
                // The .from_welreto marker makes the copy run only once per root. If the marker
                // write fails, the copy runs again on the next start.
                if (!System.IO.Directory.Exists(oldDir) ||
                    System.IO.File.Exists(System.IO.Path.Combine(newDir, ".from_welreto")))
                    continue;
                // Copying without overwrite keeps any file already in the new folder; that copy
                // throws and the inner catch skips only that file.
                foreach (var file in System.IO.Directory.EnumerateFiles(oldDir, "*", System.IO.SearchOption.AllDirectories))
                {
                    try
                    {
                        string rel = System.IO.Path.GetRelativePath(oldDir, file);
                        string target = System.IO.Path.Combine(newDir, rel);
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                        System.IO.File.Copy(file, target, false);
                    }
                    catch
                    {
                    }
                }
                // The crash recovery session and scene of the old product must not be
                // restored into a user's first run of the new one.
                try
                {
                    // Runs after the copy so that a copied session.json is removed from the new
                    // autosave folder.
                    System.IO.File.Delete(System.IO.Path.Combine(newDir, "autosave", "session.json"));
                }
                catch
                {
                }
                try
                {
                    // The marker holds a sortable timestamp; only its existence is checked.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(newDir, ".from_welreto"),
                        DateTime.Now.ToString("s"));
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }

    static void Crash(Exception? e)
    {
        // The splash is closed first so it does not stay on screen once the crash is reported.
        Splash.End();
        if (EditorApp.SelfTestDir != null)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(EditorApp.SelfTestDir, "report.txt"), "\nCRASH: " + e);
            }
            catch
            {
            }

            // Exit code 3 marks a crash, and 4 in the watchdog marks a hang, so a test run's
            // result can be told apart.
            Environment.Exit(3);
        }

        try
        {
            // The crash file sits next to the executable and is overwritten on each crash, unlike
            // welreto_errors.txt, which MainForm appends to.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "welreto_crash.txt");
            System.IO.File.WriteAllText(path, e?.ToString() ?? "unknown error");
            System.Windows.Forms.MessageBox.Show(
                "Landenor stopped because of an error:\n\n" + e?.Message + "\n\nDetails were written to:\n" + path,
                "Landenor", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        catch
        {
        }
    }
}
