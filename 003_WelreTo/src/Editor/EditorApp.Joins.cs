using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

// The editor's joins to the work other classes do: C# scripts through Roslyn scripting, add-on
// commands into the command list, scripted flows stepped by the frame loop, and sending the
// scene to a FiveM server as a resource written by GtaExporter.
public sealed partial class EditorApp
{
    public sealed partial class ScriptGlobals
    {
        /// <summary>The editor the reflective helpers (Invoke, Get, Set) reach.</summary>
        private EditorApp a => editor;
    }

    // ---- C# scripts ----

    private static readonly ScriptOptions CSharpOptions = ScriptOptions.Default
        .WithReferences(typeof(EditorApp).Assembly, typeof(Scene).Assembly, typeof(Vector3).Assembly, typeof(Enumerable).Assembly)
        .WithImports("System", "System.Linq", "System.Collections.Generic", "System.Numerics",
            "WelreTo.Core.Mesh", "WelreTo.Core.Scenes", "WelreTo.Core.Modifiers", "WelreTo.Editor");

    /// <summary>Runs C# against the live editor, with <see cref="ScriptGlobals"/> as its globals,
    /// as one undo step. Compile and runtime errors come back in the result, never thrown.</summary>
    public ScriptRun RunCSharp(string code)
    {
        var sw = Stopwatch.StartNew();
        var run = new ScriptRun();
        var globals = new ScriptGlobals(this);
        Undo.Record("C# script", Scene, true);
        var base0 = Undo.LastStamp;
        var before = ScriptSceneSig();
        try
        {
            var state = CSharpScript.RunAsync(code ?? "", CSharpOptions, globals, typeof(ScriptGlobals)).GetAwaiter().GetResult();
            run.Result = state.ReturnValue is null ? null : state.ReturnValue as string ?? FormatValue(state.ReturnValue);
            run.Ok = true;
        }
        catch (CompilationErrorException e) { run.Error = "Compile error: " + string.Join("\n", e.Diagnostics.Select(d => d.ToString())); }
        catch (Exception e) { run.Error = (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
        run.Output = globals.Out.ToString();
        while (Undo.CanUndo && Undo.LastStamp > base0) Undo.DropLastKeepRedo();
        if (!run.Ok && ScriptSceneSig() == before) Undo.DropLast();
        else { Dirty = true; AfterSceneSwap(); }
        run.Ms = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
        run.Objects = Scene.Objects.Count;
        csLog.Add((code ?? "", run));
        return run;
    }

    // ---- add-on commands ----

    /// <summary>Adds an add-on's command to the command list (menus, palette and search); a
    /// command of the same name is replaced.</summary>
    private void AddAddonCommand(string name, string category, Action run, string description)
    {
        var list = Commands();
        list.RemoveAll(c => c.Label == name);
        list.Add(new Command(name, string.IsNullOrEmpty(category) ? "Add-ons" : category, run, null, () => "", description));
    }

    // ---- scripted flows ----

    private readonly List<(IEnumerator<object> Steps, TaskCompletionSource Done)> scripts = new();
    private int scriptWaitFrames;

    /// <summary>Runs a scripted flow over the coming frames: each yielded frame count is waited,
    /// an Until or Settle condition is waited on. The task ends when the flow does.</summary>
    private Task StartScript(Func<IEnumerable<object>> script)
    {
        var done = new TaskCompletionSource();
        scripts.Add((script().GetEnumerator(), done));
        return done.Task;
    }

    /// <summary>Steps the running flows once a frame.</summary>
    private void PumpScripts()
    {
        if (scripts.Count == 0) return;
        if (scriptWaitFrames > 0) { scriptWaitFrames--; return; }
        if (stWait != null && stCur == null) { if (!stWait() && ImGui.GetTime() < stWaitUntil) return; stWait = null; }
        var (steps, done) = scripts[0];
        try
        {
            if (!steps.MoveNext()) { scripts.RemoveAt(0); steps.Dispose(); done.TrySetResult(); return; }
            switch (steps.Current)
            {
                case int n: scriptWaitFrames = Math.Max(0, n - 1); break;
                case (Func<bool> cond, double secs) when stCur == null: stWait = cond; stWaitUntil = ImGui.GetTime() + secs; break;
            }
        }
        catch (Exception e) { scripts.RemoveAt(0); done.TrySetException(e); }
    }

    // ---- send to a FiveM server ----

    const string BridgeName = "welreto_bridge";

    /// <summary>Writes the bridge resource into the server's resources folder: on the server it
    /// answers the bridge URL (<see cref="AppSettings.ServerRestartUrl"/>) by starting, or
    /// restarting, the resource a request names. The server.cfg lines it needs are kept in
    /// <see cref="bridgeCfg"/> and shown in its help.</summary>
    private void InstallBridge()
    {
        string? res = Settings.ServerResourcesFolder;
        if (string.IsNullOrEmpty(res) || !Directory.Exists(res)) { SetStatus("Set the server's resources folder first (Preferences > GTA & FiveM)."); bridgeOpen = true; return; }
        string dir = Path.Combine(res, BridgeName);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "fxmanifest.lua"),
            "fx_version 'cerulean'\ngame 'gta5'\nauthor 'Landenor'\ndescription 'Starts the resources Landenor sends'\nserver_script 'server.lua'\n");
        File.WriteAllText(Path.Combine(dir, "server.lua"),
            "-- Landenor bridge: a POST to http://<server>:30120/" + BridgeName + "/ensure with a resource's name as its\n" +
            "-- body starts that resource, or restarts it when it runs, and answers what it did.\n" +
            "SetHttpHandler(function(req, res)\n" +
            "  local function answer(code, text) res.writeHead(code, { ['Content-Type'] = 'text/plain' }); res.send(text) end\n" +
            "  if req.method ~= 'POST' or req.path ~= '/ensure' then return answer(404, 'POST a resource name to /ensure') end\n" +
            "  req.setDataHandler(function(body)\n" +
            "    local name = body:match('^%s*([%w_%-]+)%s*$')\n" +
            "    if not name then return answer(400, 'not a resource name: ' .. body) end\n" +
            "    local was = GetResourceState(name)\n" +
            "    ExecuteCommand('refresh')\n" +
            "    ExecuteCommand('ensure ' .. name)\n" +
            "    local now = GetResourceState(name)\n" +
            "    print('[Landenor] ' .. name .. ': ' .. now)\n" +
            "    if now ~= 'started' and now ~= 'starting' then return answer(500, name .. ' did not start (' .. now .. ')') end\n" +
            "    answer(200, name .. (was == 'started' and ' restarted' or ' started'))\n" +
            "  end)\n" +
            "end)\n");
        bridgeCfg = "ensure " + BridgeName + "\nadd_ace resource." + BridgeName + " command.refresh allow\nadd_ace resource." + BridgeName + " command.ensure allow\n";
        bridgeOpen = true;
        SetStatus("Bridge installed in " + dir + ". Add its lines to server.cfg and set its URL in Preferences.");
    }

    /// <summary>Exports the scene as a FiveM resource straight into the server's resources folder,
    /// then, when the bridge URL is set, asks the bridge to start it, off the frame thread.</summary>
    private void SendToServer()
    {
        if (sendTask != null) return;
        string? res = Settings.ServerResourcesFolder;
        if (string.IsNullOrEmpty(res) || !Directory.Exists(res)) { SetStatus("Set the server's resources folder first (Preferences > GTA & FiveM)."); bridgeOpen = true; return; }
        if (Scene.Objects.Count == 0) { SetStatus("Nothing to send."); return; }
        var snapshot = Undo.SnapshotForSave(Scene);
        snapshot.Gta.WriteXml = false;          // the server gets the resource, not its XML sources
        var folders = renderer.Textures.SearchFolders.ToList();
        string name = GtaExporter.SafeName(snapshot.Gta.ResourceName);
        string outDir = Path.Combine(res, name);
        string? url = Settings.ServerRestartUrl?.Trim();
        sendStatus = "Sending " + name + "...";
        sendTask = Task.Run(() =>
        {
            var report = GtaExporter.Export(snapshot, res, LoadImageRgba, folders, null);
            var lines = new List<string> { report.Ok ? $"{name}: written to {outDir}" : $"{name}: export failed" };
            lines.AddRange(report.Errors);
            if (report.Ok && !string.IsNullOrEmpty(url))
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    var r = http.Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(name) });
                    string answer = r.Content.ReadAsStringAsync().Result.Trim();
                    lines.Add(r.IsSuccessStatusCode ? "server: " + answer : $"server answered {(int)r.StatusCode}: {answer}");
                }
                catch (Exception e) { lines.Add("server not reached: " + e.GetBaseException().Message); }
            return lines;
        });
        SetStatus(sendStatus);
    }

    /// <summary>Collects a finished send: its status line, and the task cleared for the next one.</summary>
    private void PumpSend()
    {
        PumpScripts();
        if (sendTask is not { IsCompleted: true } t) return;
        sendStatus = t.IsCompletedSuccessfully ? string.Join("; ", t.Result) : "Send failed: " + t.Exception?.GetBaseException().Message;
        sendTask = null;
        SetStatus(sendStatus);
    }

    /// <summary>The bridge's help window: the server.cfg lines to add, and where the resources go.</summary>
    private void DrawBridgeHelp()
    {
        if (!bridgeOpen) return;
        ImGui.SetNextWindowSize(new Vector2(520, 0), ImGuiCond.FirstUseEver);
        if (ImGui.Begin("FiveM bridge##bridge", ref bridgeOpen, ImGuiWindowFlags.NoCollapse))
        {
            string res = Settings.ServerResourcesFolder ?? "";
            ImGui.SetNextItemWidth(-1);
            if (ImGui.InputText("##srvres", ref res, 512)) Settings.ServerResourcesFolder = res;
            Ui.TextDisabled("Your server's resources folder.");
            if (ImGui.Button("Install the bridge resource", new Vector2(-1, 0))) InstallBridge();
            if (bridgeCfg != null)
            {
                Ui.TextWrapped("Add these lines to server.cfg, then restart the server once:");
                ImGui.TextUnformatted(bridgeCfg);
                Ui.TextWrapped("Its URL, for Preferences > GTA & FiveM (30120 is the server's port): http://127.0.0.1:30120/" + BridgeName + "/ensure");
            }
            if (sendStatus != null) Ui.TextWrapped(sendStatus);
        }
        ImGui.End();
    }
}
