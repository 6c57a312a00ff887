using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Python.Runtime;

namespace WelreTo.Editor;

// Python add-ons: the embedded interpreter, script runs against the live
// scene, loading the add-on folders and the add-on menu entries.
public sealed partial class EditorApp
{
    public static ScriptGlobals PyContext { get; private set; }

    public static string AddonsFolder => Path.Combine(AppSettings.DataDir, "addons");

    /// <summary>The embedded CPython next to the exe: python312.dll plus the
    /// zipped stdlib and its site-packages.</summary>
    private static string PyEmbedFolder => Path.Combine(AppContext.BaseDirectory, "pyembed");

    /// <summary>Editor scripting modules (the poly package).</summary>
    private static string PyInAppFolder => Path.Combine(AppContext.BaseDirectory, "python", "inapp");

    /// <summary>Built-in Python add-ons, right next to the exe.</summary>
    private static string PyBundledAddons => Path.Combine(AppContext.BaseDirectory, "python", "addons");

    /// <summary>Marks the add-on menu for a rebuild on its next refresh.</summary>
    public static void PyMenuChanged()
    {
        if (pyApp != null) pyApp.pyMenuDirty = true;
    }

    /// <summary>Brings the embedded Python up: finds python312.dll next to the
    /// exe, points pythonnet at the embedded folder, keeps the GIL released
    /// between calls (each call acquires it), and loads the `poly` wrapper
    /// module.</summary>
    private bool EnsurePython()
    {
        // Start-up runs once: after success it returns at once, and after a failure it never
        // retries; pyError stays set for the session.
        if (pyReady) return true;
        if (pyError != null) return false;
        try
        {
            var dll = Path.Combine(PyEmbedFolder, "python312.dll");
            if (!File.Exists(dll)) throw new FileNotFoundException("The embedded Python is missing (pyembed\\python312.dll).");

            // The DLL and home must be set before Initialize; the engine reads them only at
            // start-up.
            Runtime.PythonDLL = dll;
            PythonEngine.PythonHome = PyEmbedFolder;
            PythonEngine.PythonPath = string.Join(";", Path.Combine(PyEmbedFolder, "python312.zip"),
                PyEmbedFolder, Path.Combine(PyEmbedFolder, "Lib", "site-packages"),
                PyInAppFolder, Path.Combine(AppContext.BaseDirectory, "python"));
            PythonEngine.Initialize();
            // Releases the GIL taken by Initialize, so every later call must take it with
            // Py.GIL().
            PythonEngine.BeginAllowThreads();
            pyApp = this;
            PyContext = new ScriptGlobals(this);

            using (Py.GIL())
            {
                // The editor's module folders go first on sys.path.
                var dirs = new[] { PyInAppFolder, Path.Combine(AppContext.BaseDirectory, "python"),
                    Path.Combine(PyEmbedFolder, "Lib", "site-packages") };
                // Each folder is inserted at position 0 unless already present, so the last in
                // this array ends up first on sys.path.
                PythonEngine.Exec("import sys\nfor p in [" + string.Join(", ", dirs.Select(d => "r'" + d + "'"))
                    + "]:\n    if p not in sys.path: sys.path.insert(0, p)\n");
                Py.Import("poly");
            }
            pyReady = true;
            return true;
        }
        catch (Exception e)
        {
            pyError = e.GetType().Name + ": " + e.Message;
            SetStatus("Python could not start: " + pyError);
            return false;
        }
    }

    /// <summary>Runs one script against the live scene: one script run = one
    /// undo step. If the script failed and left the scene exactly as it was,
    /// the step is dropped instead; the failure is still reported in the
    /// result and the log.</summary>
    public ScriptRun RunPython(string code)
    {
        var sw = Stopwatch.StartNew();
        var run = new ScriptRun();
        if (!EnsurePython())
        {
            run.Error = "Python is not available: " + pyError;
            return run;
        }
        // One undo step is recorded before the script runs, so the whole run undoes at once.
        Undo.Record("Python script", Scene, true);
        // Stamp taken right after recording; any later stamp belongs to a step the script pushed
        // itself.
        var base0 = Undo.LastStamp;                            // a nested op may record its own step
        var before = ScriptSceneSig();
        try
        {
            using (Py.GIL())
            {
                using var poly = Py.Import("poly");
                // A null script runs as empty code; _run returns (output, result, error), with
                // None for no result or no error.
                using var r = poly.InvokeMethod("_run", new PyString(code ?? ""));
                run.Output = r[0].As<string>();
                run.Result = r[1].IsNone() ? null : r[1].As<string>();
                run.Error = r[2].IsNone() ? null : r[2].As<string>();
                run.Ok = run.Error == null;
            }
        }
        catch (Exception e) { run.Error = e.GetType().Name + ": " + e.Message; }
        // Undo steps the script pushed itself are dropped: the one recorded
        // above covers the whole run.
        while (Undo.CanUndo && Undo.LastStamp > base0)
            Undo.DropLastKeepRedo();
        // A failed run that left the scene signature unchanged drops its own undo step; a
        // successful run always keeps it.
        if (!run.Ok && ScriptSceneSig() == before) Undo.DropLast();
        else
        {
            // The scene may have changed: re-sync the editor's state with it.
            Dirty = true;
            // Any other outcome re-syncs the editor, since the script may have swapped or changed
            // objects.
            AfterSceneSwap();
            ResetSelectionBaseline();
        }
        run.Ms = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
        run.Objects = Scene.Objects.Count;
        pyLog.Add(run);
        // The log keeps the last 30 runs; the oldest is removed first.
        if (pyLog.Count > 30) pyLog.RemoveAt(0);
        return run;
    }

    /// <summary>Loads the built-in add-ons, then the ones in the add-ons
    /// folder, and reports each file as loaded or failed.</summary>
    public string LoadPyAddons()
    {
        if (!EnsurePython()) return "Python is not available: " + pyError;
        var report = new StringBuilder();
        try
        {
            // Makes sure the user folder exists before the loader reads it.
            Directory.CreateDirectory(AddonsFolder);
            using var gil = Py.GIL();
            using var poly = Py.Import("poly");
            // built-ins first, then the user's own folder.
            foreach (var dir in new[] { PyBundledAddons, AddonsFolder })
            using (var rep = poly.InvokeMethod("_load_addons", new PyString(dir)))
            for (long i = 0, n = rep.Length(); i < n; i++)
                using (var item = rep[(int)i])
                {
                    var file = item[0].As<string>();
                    var err = item[1].IsNone() ? null : item[1].As<string>();
                    report.AppendLine(err == null ? "loaded " + file : "FAILED " + file + "\n" + err);
                }
        }
        catch (Exception e) { report.AppendLine(e.Message); }
        // Set even when loading threw, so the menu rebuilds with whatever did load.
        pyMenuDirty = true;
        return addonReport = report.ToString();
    }

    /// <summary>Pulls the declared menu entries out of the poly module.</summary>
    private void RefreshPyMenu()
    {
        // Does nothing until Python is up, and clears the flag first so a failing import does not
        // retry every frame.
        if (!pyMenuDirty || !pyReady) return;
        pyMenuDirty = false;
        pyMenu.Clear();
        try
        {
            using var gil = Py.GIL();
            using var poly = Py.Import("poly");
            using var labels = poly.InvokeMethod("_menu_labels");
            for (int i = 0, n = (int)labels.Length(); i < n; i++) pyMenu.Add(labels[i].As<string>());
        }
        catch { /* module not importable: empty menu */ }
    }
}
