/*
 * Builds the editor's Tripo panel and runs its generation jobs, and also provides the scripted
 * input helpers used to record tutorial films and self-tests. HubTripo draws the panel each frame.
 * Its buttons call StartTripo or StartTripoPost, which add a TripoJob to tripoJobs, store a
 * placement in tripoJobPlace and start a background task. PumpTripoJobs later imports each
 * finished result at that placement and stamps the task id on the new objects, which is what lets
 * the "Selected" operations appear for them. The film helpers are iterator coroutines that yield
 * Frames(n) waits between synthesised mouse and key events, and they share recordDir, recordN and
 * the tut* fields.
 */
using System.IO;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tripo;
using ImGuiNET;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    void HubTripo()
    {
        // ---- account ----
        TripoLinkButton();   // sits right under the title, tucked in the corner
        bool noKey = string.IsNullOrEmpty(TripoKey);
        // The header is forced open when no key is stored, and its body still shows while a key is
        // being changed, even if the user collapsed it.
        if (Ui.Header("Account", noKey ? ImGuiTreeNodeFlags.DefaultOpen : 0) || noKey || tripoKeyEditing)
        {
            if (noKey || tripoKeyEditing)
            {
                Ui.TextWrapped("Paste your Tripo API key (starts with tsk_, from the Tripo developer platform). It is stored encrypted for your Windows account.");
                if (ImGui.SmallButton("No account yet? Create one")) OpenUrl(TripoLink);
                ImGui.SetNextItemWidth(-70);
                ImGui.InputTextWithHint("##tkey", "tsk_...", ref tripoKeyInput, 200, ImGuiInputTextFlags.Password);
                ImGui.SameLine();
                if (ImGui.Button("Save", new Vector2(-1, 0)))
                {
                    string k = tripoKeyInput.Trim();
                    // Only the trimmed key's tsk_ prefix is checked. On success the plain input is
                    // cleared and the cached balance is dropped, so the next Balance click queries
                    // with the new key.
                    if (!k.StartsWith("tsk_")) SetStatus("A Tripo API key starts with tsk_.");
                    else { Settings.TripoKey = SecretStore.Protect(k); Settings.Save(); tripoKeyInput = ""; tripoKeyEditing = false; tripoBalance = null; SetStatus("Tripo key saved."); }
                }
                // Cancel is only offered when a key already exists; with no key the entry form is
                // the only way forward.
                if (!noKey && ImGui.SmallButton("Cancel")) tripoKeyEditing = false;
            }
            else
            {
                Ui.TextDisabled("API key saved (encrypted).");
                ImGui.SameLine();
                if (ImGui.SmallButton("Change")) { tripoKeyEditing = true; tripoKeyInput = ""; }
                ImGui.SameLine();
                if (ImGui.SmallButton("Remove")) { Settings.TripoKey = null; Settings.Save(); tripoBalance = null; }
            }
            bool cn = Settings.TripoChina;
            if (ImGui.Checkbox("China server (tripo3d.com)", ref cn)) { Settings.TripoChina = cn; Settings.Save(); }
        }
        // Everything below needs a stored key, so the account section is all that is drawn until
        // one is saved.
        if (noKey) return;   // balance and generation need a key

        // balance lives right under the key, not in a far-off section
        if (tripoBalanceTask is { IsCompleted: true })
        {
            // The finished task yields a pair of credit amounts. For example, 120 and 5 display as
            // "120 credits (5 in use)", and a second value of zero drops the bracket. Reading
            // Result on a faulted task throws an AggregateException, so the inner exception is
            // unwrapped for the message.
            try { var (f, fr) = tripoBalanceTask.Result; tripoBalance = $"{f:0.##} credits" + (fr > 0 ? $" ({fr:0.##} in use)" : ""); }
            catch (Exception ex) { tripoBalance = (ex.InnerException as TripoException)?.Friendly ?? ex.InnerException?.Message ?? ex.Message; }
            // Clearing the task means the result is turned into text only once, and the label
            // below switches from "..." back to the text.
            tripoBalanceTask = null;
        }
        if (ImGui.SmallButton("Balance"))
            tripoBalanceTask = Task.Run(async () =>
            {
                using var t = NewTripoClient();
                return await t.GetBalance();
            });
        // While a balance request is pending, "..." is shown in place of the last known value.
        ImGui.SameLine(); Ui.TextDisabled(tripoBalanceTask == null ? tripoBalance ?? "" : "...");
        ImGui.Separator();

        // ---- generate ----
        int inputIx = (int)tripo.Input;
        ImGui.RadioButton("Text", ref inputIx, 0); ImGui.SameLine();
        ImGui.RadioButton("Image", ref inputIx, 1); ImGui.SameLine();
        ImGui.RadioButton("Multiview", ref inputIx, 2);
        tripo.Input = (TripoInput)inputIx;

        switch (tripo.Input)
        {
            case TripoInput.Text:
                ImGui.InputTextMultiline("##prompt", ref tripo.Prompt, 1024, new Vector2(-1, 60));
                // The multiline box takes no hint text, so a placeholder is drawn over its
                // top-left corner only while the prompt is empty.
                if (tripo.Prompt.Length == 0)
                {
                    var p0 = ImGui.GetItemRectMin(); var dl = ImGui.GetWindowDrawList();
                    dl.AddText(p0 + new Vector2(6, 4), ImGui.ColorConvertFloat4ToU32(Theme.TextDim), "Describe the object (in English works best)...");
                }
                ImGui.SetNextItemWidth(-1);
                ImGui.InputTextWithHint("##neg", "Negative prompt (optional)", ref tripo.NegativePrompt, 255);
                break;
            case TripoInput.Image:
                PathField("Image", ref tripo.ImagePath, "Images|*.png;*.jpg;*.jpeg;*.webp");
                break;
            case TripoInput.Multiview:
                string[] slot = ["Front", "Left", "Back", "Right"];
                // There are four view slots, and only the first, Front, is starred.
                for (int i = 0; i < 4; i++) PathField(slot[i] + (i == 0 ? " *" : ""), ref tripo.Views[i], "Images|*.png;*.jpg;*.jpeg;*.webp");
                break;
        }

        // ---- model + quality options ----
        if (Ui.Header("Model options", ImGuiTreeNodeFlags.DefaultOpen))
        {
            // An unknown stored model id falls back to the first entry in the list, so the combo
            // always has a valid index.
            int mi = Array.FindIndex(TripoModels.All, m => m.Id == tripo.Model); if (mi < 0) mi = 0;
            ImGui.SetNextItemWidth(-1);
            if (ImGui.Combo("##tmodel", ref mi, TripoModels.All.Select(m => m.Name).ToArray(), TripoModels.All.Length))
                tripo.Model = TripoModels.All[mi].Id;
            // The chosen model's face maximum becomes the upper bound of the Faces drag. A value
            // of 0 or less is labelled "adaptive".
            var (_, _, model_faces, model_tex) = TripoModels.All[mi];
            ImGui.SetNextItemWidth(130);
            ImGui.DragInt("Faces", ref tripo.FaceLimit, 50, 0, model_faces,
                tripo.FaceLimit <= 0 ? "adaptive" : "%d");
            foreach (int fq in new[] { 2500, 5000, 10000 })
            {
                ImGui.SameLine();
                if (Theme.Toggle(fq.ToString(), tripo.FaceLimit == fq, new Vector2(48, 0))) tripo.FaceLimit = fq;
            }
            ImGui.Checkbox("Texture", ref tripo.Texture);
            ImGui.SameLine(); ImGui.BeginDisabled(!tripo.Texture);
            ImGui.Checkbox("PBR", ref tripo.Pbr);
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1);
            // An unknown quality string maps to index 0 ("standard"), and the label order matches
            // the string array used on write-back.
            int qi = Array.IndexOf(new[] { "standard", "detailed", "extreme" }, tripo.TextureQuality); if (qi < 0) qi = 0;
            if (ImGui.Combo("##tq", ref qi, ["2K (standard)", "4K (detailed)", "8K (extreme)"], 3))
                tripo.TextureQuality = new[] { "standard", "detailed", "extreme" }[qi];
            ImGui.EndDisabled();
            ImGui.Checkbox("Smart UV", ref tripo.SmartUv); Theme.Tip("Clean UV islands from Tripo (models up to 80k triangles).");
            ImGui.SameLine(); ImGui.BeginDisabled(!tripo.Texture);
            ImGui.Checkbox("Texture after UV", ref tripo.TextureAfterUv);
            Theme.Tip("Geometry first, then Smart UV, then the texture on the new UVs (your pipeline).");
            ImGui.EndDisabled();
            ImGui.Checkbox("Real size (metres)", ref tripo.AutoSize);
            // "Smart low poly" is only offered when TripoModels.IsP is false for the chosen model.
            if (!TripoModels.IsP(tripo.Model))
            {
                ImGui.SameLine(); ImGui.Checkbox("Smart low poly", ref tripo.SmartLowPoly);
            }
        }

        ImGui.Spacing();

        // The job title comes from the input plus the current face limit, for example
        // "chair_5000", or no suffix when the limit is adaptive.
        if (ImGui.Button("Generate", new Vector2(-1, 30))) StartTripo(tripo.Clone(), TripoTitle(tripo, tripo.FaceLimit));
        // Preset recipe: P2 at 2500 AND 5000 faces, then Smart UV
        // and a 2K texture. Both variants land side by side to compare.
        ImGui.PushStyleColor(ImGuiCol.Button, HubAccent * new Vector4(0.8f, 0.8f, 0.8f, 1)); ImGui.PushStyleColor(ImGuiCol.ButtonHovered, HubAccent); ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(0.08f, 0.07f, 0.05f, 1));
        if (ImGui.Button("SOLROTIX PIPELINE  P2 2500 + 5000 > Smart UV > 2K", new Vector2(-1, 34)))
        {
            // The loop starts two jobs from the same panel state. They differ only in face count,
            // and each is titled with its own count.
            foreach (int fq in new[] { 2500, 5000 })
            {
                var o = tripo.Clone();
                o.Model = "P2-20260801"; o.FaceLimit = fq; o.Texture = true; o.Pbr = true;
                o.TextureQuality = "standard"; o.SmartUv = true; o.TextureAfterUv = true; o.AutoSize = true;
                StartTripo(o, TripoTitle(o, fq));
            }
        }
        // Three colours were pushed above, so three are popped.
        ImGui.PopStyleColor(3); Theme.Tip("Two P2 models (2500 and 5000 faces), Smart UV, then a 2K texture. Both land side by side so you can pick one.");


        // The selected generated object gets the operations as buttons too.
        var sel = Current;
        // Only objects with a TripoTaskId get this section, and PumpTripoJobs sets that id when it
        // imports a result.
        if (sel is { TripoTaskId: not null } && Ui.Header("Selected: " + sel.Name, ImGuiTreeNodeFlags.DefaultOpen))
        {
            // Four pixels are taken off the width before halving so that the two buttons and the
            // spacing between them fit on one row.
            float half = (ImGui.GetContentRegionAvail().X - 4) / 2;
            if (ImGui.Button("Smart UV##2", new Vector2(half, 0)))
                StartTripoPost(sel, "Smart UV", "/v3/mesh/uv", TripoPipeline.SmartUvBody(sel.TripoTaskId!));
            ImGui.SameLine();
            if (ImGui.Button("Retexture", new Vector2(-1, 0)))
                StartTripoPost(sel, "Retexture", "/v3/models/texture", TripoPipeline.TextureBody(sel.TripoTaskId!, tripoRetexPrompt, tripo.TextureQuality, tripo.Pbr));
            ImGui.SetNextItemWidth(-1); ImGui.InputTextWithHint("##retex", "Texture prompt (optional, e.g. rusty painted metal)", ref tripoRetexPrompt, 400);
            ImGui.SetNextItemWidth(110); ImGui.DragInt("##rtf", ref tripoRetopoFaces, 50, 500, 20000, "%d faces");
            ImGui.SameLine(); ImGui.Checkbox("Quad", ref tripoRetopoQuad);
            ImGui.SameLine();
            if (ImGui.Button("Retopo", new Vector2(-1, 0)))
                StartTripoPost(sel, "Retopo", "/v3/mesh/decimate", TripoPipeline.RetopoBody(sel.TripoTaskId!, tripoRetopoFaces, tripoRetopoQuad, true));
            Theme.Tip("Smart low poly with Smart UV and the texture baked back.");
        }

        // ---- jobs ----
        if (tripoJobs.Count > 0)
        {
            ImGui.Separator();
            Ui.TextDisabled("Jobs");
            // The list is iterated over a copy because Clear removes the job from tripoJobs inside
            // the loop.
            foreach (var job in tripoJobs.ToList())
            {
                // The job's hash code scopes the widget IDs, so each row's "Cancel##2" and "Clear"
                // buttons stay distinct.
                ImGui.PushID(job.GetHashCode());
                Ui.Text(job.Title);
                // Progress is the completed steps plus the fraction of the current step, divided
                // by the step count. For example, step 1 at 50% of 3 steps gives (1 + 0.5) / 3 =
                // 0.5.
                float frac = job.Steps.Count == 0 ? 0 : (job.Step + job.Progress / 100f) / job.Steps.Count;
                if (job.Done && job.Error == null) frac = 1;
                ImGui.ProgressBar(frac, new Vector2(-60, 0), job.Done ? job.Error == null ? "done" : "failed" : $"{job.Status} {job.Progress}%");
                ImGui.SameLine();
                // A running job can only be cancelled, and a finished one can only be cleared.
                if (!job.Done) { if (ImGui.SmallButton("Cancel##2")) job.Cts.Cancel(); }
                else if (ImGui.SmallButton("Clear")) tripoJobs.Remove(job);
                if (job.Error != null) { ImGui.PushTextWrapPos(); Ui.TextColored(new Vector4(1, 0.45f, 0.4f, 1), job.Error); ImGui.PopTextWrapPos(); }
                else if (job.Credits > 0) Ui.TextDisabled($"{job.Credits:0.##} credits");
                ImGui.PopID();
            }
        }
    }

    /// <summary>
    /// The title is built from the first four words of the prompt, or from the file name of the
    /// image or the front view, passed through TripoPipeline.Safe. A positive face count is
    /// appended, so "a red wooden chair with arms" at 5000 faces begins as "a_red_wooden_chair" and
    /// ends in "_5000".
    /// </summary>
    static string TripoTitle(TripoOptions o, int faces)
    {
        string src = o.Input switch { TripoInput.Image => Path.GetFileNameWithoutExtension(o.ImagePath ?? "image"), TripoInput.Multiview => Path.GetFileNameWithoutExtension(o.Views[0] ?? "views"), _ => o.Prompt };
        src = TripoPipeline.Safe(string.Join("_", (src ?? "tripo").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4)));
        return faces > 0 ? $"{src}_{faces}" : src;
    }

    // ------------------------------------------------------------------ UI bits

    void PathField(string label, ref string? path, string filter)
    {
        // Null paths are shown as empty text, and the path is only written back when the text is
        // edited or a file is picked. The label is part of both IDs, so several PathFields can
        // share one window.
        ImGui.AlignTextToFramePadding();
        Ui.Text(label);
        ImGui.SameLine(70);
        string v = path ?? "";
        ImGui.SetNextItemWidth(-70);
        if (ImGui.InputText("##p" + label, ref v, 260)) path = v;
        ImGui.SameLine();
        if (ImGui.Button("Browse##" + label, new Vector2(-1, 0)))
        {
            using var d = new System.Windows.Forms.OpenFileDialog { Filter = filter + "|All files|*.*" };
            if (ShowFileDialog(d) == System.Windows.Forms.DialogResult.OK) path = d.FileName;
        }
    }

    // ------------------------------------------------------------------ jobs

    void StartTripo(TripoOptions o, string title)
    {
        // Image and text inputs are checked before any job exists, so a rejected request leaves
        // tripoJobs unchanged.
        if (o.Input == TripoInput.Image && !File.Exists(o.ImagePath ?? ""))
        { SetStatus("Choose an image first."); return; }
        if (o.Input == TripoInput.Text && string.IsNullOrWhiteSpace(o.Prompt))
        { SetStatus("Write a prompt first."); return; }
        var job = new TripoJob { Title = title };
        tripoJobs.Add(job);
        // A row offset so successive imports don't stack in one spot.
        int n = tripoJobs.Count(j => j != tripoJobs[0]);
        tripoJobPlace[job] = Cursor3D + new Vector3(n * 2.5f, 0, 0);
        // The task is not awaited; the panel follows its progress through the shared job object,
        // and PumpTripoJobs picks up the result.
        _ = Task.Run(async () =>
        {
            using var tripo = NewTripoClient();
            await TripoPipeline.Generate(tripo, job, o, TripoFolder);
        });
    }

    /// <summary>
    /// Run ONE enhancement on an existing result (Smart UV, Retexture, Retopo)
    /// and land it as a fresh object of its own, so each stage can be judged
    /// against its own taskId.
    /// </summary>
    void StartTripoPost(SceneObject src, string what, string route, System.Text.Json.Nodes.JsonObject body)
    {
        var job = new TripoJob { Title = what };
        tripoJobs.Add(job);
        var (wmin, wmax) = src.WorldBounds();
        // The result is placed to the right of the source. Its X is the source's right edge plus
        // CarSpotHeight plus half the source's width, its Y is the vertical centre, and its Z is
        // the minimum Z. For bounds from -1 to 1 in X, that gives X = 1 + CarSpotHeight + 1.
        tripoJobPlace[job] = new Vector3(wmax.X + CarSpotHeight + (wmax.X - wmin.X) * 0.5f, (wmin.Y + wmax.Y) / 2, wmin.Z);
        _ = Task.Run(async () =>
        {
            using var tripo = NewTripoClient();
            await TripoPipeline.PostProcess(tripo, job, route, body, TripoFolder);
        });
        // The title shows only the operation name until this line appends the source object's
        // name.
        job.Title = what + " " + src.Name;
    }

    void PumpTripoJobs()
    {
        foreach (var job in tripoJobs)
        {
            // Only finished, error-free jobs with a result file and no earlier import are handled.
            if (!job.Done || job.Imported || job.Error != null || job.ResultFile == null) continue;
            // Imported is set before the format check and the import, so each job is imported at
            // most once, even when the check turns it into an error.
            job.Imported = true;
            string ext = Path.GetExtension(job.ResultFile).ToLowerInvariant();
            if (!ModelImporter.CanImport(job.ResultFile))
            {
                job.Error = $"Tripo returned a {ext} file ({job.ResultFile}); Landenor imports GLB / glTF / OBJ.";
                continue;
            }
            // Stamp next to the source object when there is one, else the cursor.
            var at = tripoJobPlace.TryGetValue(job, out var place) ? place : Cursor3D;
            var imported = ImportFile(job.ResultFile, at);
            foreach (var o in imported)
            {
                // Stamping the task id is what makes the imported objects show up in the
                // "Selected" section and lets them be processed again.
                o.TripoTaskId = job.LastTaskId;
                o.Name = UniqueImportName(job.Title, o);
            }
            // The status line reports the total face count of all imported objects.
            SetStatus($"Tripo: {job.Title} imported ({imported.Sum(o => o.Mesh.Faces.Count):N0} polygons).");
        }
    }

    // ---- record an inch-perfect guide/walkthrough video from the real UI ----

    void Mark(string label)
    {
        // Each marker line pairs the index of the next frame to be captured with a label, which
        // ties the label to a point in the film.
        if (recordDir != null) File.AppendAllText(Path.Combine(recordDir, "markers.txt"), $"{recordN} {label}\n");
    }
    void TutRect(string key)
    {   // capture the last ImGui item's rect for the cursor animation
        // Rects are only recorded in self-test mode. TutCentre falls back to the current mouse
        // position for an unknown key.
        if (SelfTestDir != null) tutRects[key] = (ImGui.GetItemRectMin(), ImGui.GetItemRectMax());
    }
    Vector2 TutCentre(string key) => tutRects.TryGetValue(key, out var r) ? (r.Min + r.Max) * 0.5f : Input.Mouse;
    bool TutHas(string key) => tutRects.ContainsKey(key);
    void RecordFrame()
    {
        if (recordDir == null) return;
        // Frames are numbered f_00000.jpg, f_00001.jpg and so on. A failed capture is skipped
        // without stopping the film.
        try { gpu.Capture(Path.Combine(recordDir, $"f_{recordN++:00000}.jpg")); }
        catch { }
    }
    /// <summary>
    /// This is a smoothstep curve that starts and ends slowly: 0 maps to 0, 0.25 to 0.15625, 0.5 to
    /// 0.5 and 1 to 1.
    /// </summary>
    static float Ease(float t) => t * t * (3 - 2 * t);
    System.Collections.Generic.IEnumerable<object> StartFilm(string name, int steps = 0)
    {   // Esc: drop a pick still in progress, back to the plain scene
        // The selection is saved first, because the Escape press and the empty-space click that
        // follow would change it.
        var keepSel = Selected.ToList(); var keepActive = ActiveId;
        PostKey(Keys.Escape, true); yield return Frames(2); PostKey(Keys.Escape, false);
        yield return Frames(2);
        // and a click in empty space clears whatever was tried before
        var vp0 = Viewports[ActiveViewport];
        // The click point is 30 pixels in from the left and 40 pixels up from the bottom of the
        // active viewport.
        var k = new Vector2(vp0.X + 30, vp0.Y + vp0.H - 40);
        PostMouse(WM_MOUSEMOVE, k, 0); yield return Frames(2); PostMouse(WM_LBUTTONDOWN, k, 1);
        yield return Frames(2); PostMouse(WM_LBUTTONUP, k, 0); yield return Frames(4);
        // restore the selection the film starts from
        Selected.Clear(); foreach (var id in keepSel) Selected.Add(id);
        ActiveId = keepActive; SelectionChanged(); yield return Frames(2);
        // Old jpg frames are deleted so that a re-recorded film does not mix in frames from an
        // earlier take.
        recordDir = StPath("video", name); Directory.CreateDirectory(recordDir);
        foreach (var f in Directory.GetFiles(recordDir, "*.jpg")) File.Delete(f);
        recordN = 0; tutStep = 0; tutSteps = steps; tutHeld.Clear(); tutCaption = null; tutSub = null;
        ImGuiBackend.SyntheticInput = true;   // cursor and clicks travel ONLY through my synthesised events
        yield return Frames(2);
    }
    System.Collections.Generic.IEnumerable<object> EndFilm()
    {
        tutCaption = null; tutSub = null;
        yield return Frames(15);
        // The duration assumes 30 frames per second, so 90 frames reads as 3.0 s.
        Note($"video {Path.GetFileName(recordDir)}: {recordN} frames ({recordN / 30f:0.0} s)");
        // A film shorter than 61 frames is reported as a failed expectation.
        Expect(recordN > 60, $"film recorded ({recordN} frames)");
        recordDir = null; ImGuiBackend.SyntheticInput = false;
        // Keys still held when the film ends are released. The set is copied first because KeyUpT
        // removes entries from it.
        foreach (var k in tutHeld.ToList()) KeyUpT(k);
    }
    System.Collections.Generic.IEnumerable<object> Say(string title, string? sub = null, int hold = 45)
    {
        // Each caption advances the step counter. The default hold of 45 frames is 1.5 s at 30
        // frames per second.
        tutStep++; tutCaption = title; tutSub = sub; yield return Frames(hold);
    }
    /// <summary>Glide the cursor to a point over <paramref name="frames"/> of 30 fps, posting real WM_MOUSEMOVES.</summary>
    System.Collections.Generic.IEnumerable<object> MouseTo(Vector2 to, int frames = 22, int buttons = 0)
    {
        var from = Input.Mouse;
        // The loop starts at i = 1, so the first event already moves away from the start point.
        // The last event lands exactly on the target, because Ease(1) is 1.
        for (int i = 1; i <= frames; i++) { PostMouse(WM_MOUSEMOVE, Vector2.Lerp(from, to, Ease(i / (float)frames)), buttons); yield return Frames(1); }
    }
    /// <summary>Move, press, release — the press is drawn with realistic mousedown..mouseup spacing.</summary>
    System.Collections.Generic.IEnumerable<object> ClickAt(Vector2 at, bool right = false, int moveFrames = 22)
    {
        foreach (var f in MouseTo(at, moveFrames)) yield return f;
        yield return Frames(4);
        // Button masks are 1 for left and 2 for right. The release passes 0 because no button is
        // held afterwards.
        PostMouse(right ? WM_RBUTTONDOWN : WM_LBUTTONDOWN, at, right ? 2 : 1);
        tutClick = 0.35f;   // the cursor sim turns this into a brief crush + ripple
        yield return Frames(3);
        PostMouse(right ? WM_RBUTTONUP : WM_LBUTTONUP, at, 0);
        yield return Frames(6);
    }
    /// <summary>Press at <paramref name="a"/>, drag to <paramref name="b"/> while held, release.</summary>
    System.Collections.Generic.IEnumerable<object> DragTo(Vector2 a, Vector2 b, int frames = 40, bool right = false)
    {
        foreach (var f in MouseTo(a, 22)) yield return f;
        yield return Frames(4); PostMouse(right ? WM_RBUTTONDOWN : WM_LBUTTONDOWN, a, right ? 2 : 1);
        tutClick = 0.35f; yield return Frames(3);
        // The held button's mask is passed with every move, so the moves arrive as a drag rather
        // than a hover.
        foreach (var f in MouseTo(b, frames, right ? 2 : 1)) yield return f;
        yield return Frames(4); PostMouse(right ? WM_RBUTTONUP : WM_LBUTTONUP, b, 0); yield return Frames(6);
    }
    /// <summary>
    /// Modifier and arrow keys get short labels or arrow glyphs for the on-screen caps; other keys
    /// use their enum name.
    /// </summary>
    static string KeyName(Keys k) => k switch
    {
        Keys.ShiftKey => "Shift", Keys.ControlKey => "Ctrl", Keys.Menu => "Alt", Keys.Up => "↑", Keys.Down => "↓",
        Keys.Left => "←", Keys.Right => "→", _ => k.ToString(),
    };
    void KeyDownT(Keys k) { PostKey(k, true); tutHeld.Add(KeyName(k)); }
    void KeyUpT(Keys k) { PostKey(k, false); tutHeld.Remove(KeyName(k)); }
    /// <summary>Release by the key-cap label.</summary>
    void KeyUpT(string name)
    {
        // This finds the first Keys value whose label matches. When nothing matches, the result is
        // Keys.None and no key event is posted, but the label is still removed from the held set.
        var key = Enum.GetValues<Keys>().FirstOrDefault(x => KeyName(x) == name);
        if (key != Keys.None) PostKey(key, false);
        tutHeld.Remove(name);
    }
    /// <summary>Press, hold, release and update the on-screen key caps (Blender's input-key overlay).</summary>
    System.Collections.Generic.IEnumerable<object> Tap(Keys k, int hold = 6)
    {
        // The key is held for 6 frames by default, then there is an 8-frame pause, so the caps
        // stay visible long enough to read.
        KeyDownT(k); yield return Frames(hold); KeyUpT(k); yield return Frames(8);
    }
    #region --selftest: the whole app exercised against engine invariants

    /// <summary>
    /// The screen position of a spot on the wanted gizmo handle. Built from the
    /// gizmo's own layout and its own hit test, so it can't drift from what's drawn;
    /// rings around the pivot are probed outward until one spot hits the handle.
    /// </summary>
    Vector2 GizmoGrip(Viewport vp, GizmoHandle want)
    {
        var gl = GizmoLayout(vp);
        SelectionPivot(out var pivot, out _);
        var origin = ScreenOf(vp, pivot);
        // The search probes rings with radii from 8 to 158 pixels in 2-pixel steps, at 24 angles
        // 15 degrees apart, and returns the first spot that hits the wanted handle. If nothing
        // hits, it returns the pivot's screen position.
        for (int px = 8; px < 160; px += 2)
            for (int a = 0; a < 24; a++)
            {
                var p = origin + new Vector2(MathF.Cos(a * 6.2831855f / 24), MathF.Sin(a * 6.2831855f / 24)) * px;
                if (gizmo.HitTest(vp, gl, Tool, p) == want) return p;
            }
        return origin;
    }
    Vector2 FaceScreen(Viewport vp, SceneObject o, int face)
    {
        var f = o.Mesh.Faces[face];
        // The face centre is the average of its vertices after they are transformed to world
        // space, and it is then projected into the viewport.
        var c = f.V.Select(v => Vector3.Transform(o.Mesh.Verts[v], o.World)).Aggregate(Vector3.Zero, (a, b) => a + b) / f.V.Length;
        return ScreenOf(vp, c);
    }
    int FaceToward(SceneObject o, Vector3 dir)
    {   // the one whose outward normal points most toward that world direction
        // Normals are normalised after the world transform, so scaling does not affect the dot
        // products. Ties go to the lowest face index because the sort is stable, and the object
        // needs at least one face.
        return Enumerable.Range(0, o.Mesh.Faces.Count)
            .OrderByDescending(i => Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(o.Mesh.FaceNormal(i), o.World)), dir))
            .First();
    }
    #endregion
}
