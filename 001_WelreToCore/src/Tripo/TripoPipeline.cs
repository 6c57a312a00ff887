/*
 * Drives whole generation jobs through TripoClient and publishes their progress on a TripoJob that
 * a UI polls. Generate builds the job's step list, uploads the inputs and creates the generation
 * task. It then optionally chains UV and texture tasks, each fed the previous task's id, and
 * downloads the model and preview. PostProcess runs one prebuilt task body the same way. Both
 * catch every exception, turn it into Error and Status, and always set Done last, while the body
 * helpers build request objects for PostProcess from an existing task id.
 */
using System.Text.Json.Nodes;

namespace WelreTo.Core.Tripo;

/// <summary>The generation options of one job.</summary>
public sealed class TripoOptions
{
    /// <summary>
    /// Picks the upload and the route: Image needs ImagePath, Multiview needs Views, and any other
    /// value is treated as text and needs Prompt.
    /// </summary>
    public TripoInput Input;
    public string Prompt = "", NegativePrompt = "";
    public string? ImagePath;
    /// <summary>
    /// Index 0 is required by Generate, and at least two entries must be filled.
    /// </summary>
    public string[] Views = new string[4];          // front, left, back, right
    public string Model = "P2-20260801";
    /// <summary>
    /// Sent as face_limit only when above 0.
    /// </summary>
    public int FaceLimit = 5000;
    public bool Texture = true, Pbr = true, AutoSize = true;
    public string TextureQuality = "standard";
    /// <summary>
    /// Ignored for model ids starting with "P".
    /// </summary>
    public bool SmartLowPoly;                       // standard editions only
    public bool SmartUv;                            // standalone UV pass after generating
    /// <summary>
    /// Takes effect only with Texture on. Generation then runs untextured, a UV pass follows, and a
    /// separate texture task paints the UVed model.
    /// </summary>
    public bool TextureAfterUv;                     // texture on the UVed model

    /// <summary>A copy, so a batch can re-run with one variant changed.</summary>
    public TripoOptions Clone()
    {
        // MemberwiseClone would leave both copies sharing one Views array, so that changing a view
        // in one would change the other; the array is therefore copied.
        var c = (TripoOptions)MemberwiseClone();
        c.Views = (string[])Views.Clone();
        return c;
    }
}

/// <summary>One generation job, as the UI sees it. Fields are read by UI polls.</summary>
public sealed class TripoJob
{
    public string? Title;
    /// <summary>
    /// Step is an index into Steps and Progress is Tripo's per-task progress. Both are volatile so
    /// that a UI thread polling them sees writes made by the async job.
    /// </summary>
    public volatile int Step, Progress;
    public volatile string? Error;
    public volatile bool Done;
    /// <summary>
    /// LastTaskId is set as each task is created, so after a cancel it still names the task to
    /// reattach.
    /// </summary>
    public string? ResultFile, PreviewFile, LastTaskId;
    /// <summary>
    /// Sum of the credits of every task the job ran.
    /// </summary>
    public decimal Credits;
    public bool Imported;
    public List<string> Steps = new();
    public volatile string Status = "waiting";
    /// <summary>
    /// Cancelling this token stops uploads, polling and downloads. Tasks already created keep
    /// running at Tripo.
    /// </summary>
    public CancellationTokenSource Cts = new();
    public DateTime Started = DateTime.Now;
}

/// <summary>Running Tripo tasks as jobs: the generation chain and the one-task post-processing passes.</summary>
public static class TripoPipeline
{
    /// <summary>The full generation chain: upload if needed, generate, then standalone passes
    /// for smart UV and texture if chosen, and download the result (model and preview).</summary>
    public static async Task Generate(TripoClient c, TripoJob job, TripoOptions o, string outDir)
    {
        // RunTask and DownloadResult read job.Cts.Token themselves, so this token covers every
        // step.
        var ct = job.Cts.Token;
        try
        {
            // texLater moves texturing into its own task after the UV pass; texNow is the opposite
            // case when Texture is on.
            bool texLater = o.TextureAfterUv && o.Texture;
            // The list is built up front so that Begin can turn each step name into its index.
            // Text jobs have no Upload step, so Generate is index 0 for them.
            job.Steps = new List<string>();
            if (o.Input != TripoInput.Text) job.Steps.Add("Upload");
            job.Steps.Add("Generate");
            if (o.SmartUv || texLater) job.Steps.Add("Smart UV");
            if (texLater) job.Steps.Add("Texture");
            job.Steps.Add("Download");

            string? imageToken = null;
            string?[] viewTokens = new string?[4];
            if (o.Input == TripoInput.Image)
            {
                Begin(job, "Upload");
                imageToken = await c.Upload(o.ImagePath!, ct);
            }
            else if (o.Input == TripoInput.Multiview)
            {
                Begin(job, "Upload");
                // Checked before any upload, so a missing front view costs no transfer.
                if (string.IsNullOrEmpty(o.Views[0])) throw new TripoException(1004, "Multiview needs at least the front view.");
                for (int i = 0; i < 4; i++)
                    if (!string.IsNullOrEmpty(o.Views[i])) viewTokens[i] = await c.Upload(o.Views[i], ct);
                // Empty entries are skipped, so front plus back gives two tokens and passes. Front
                // alone fails here, after its upload.
                if (viewTokens.Count(t => t != null) < 2) throw new TripoException(1004, "Multiview needs at least 2 views.");
            }

            Begin(job, "Generate");
            var body = new JsonObject { ["model"] = o.Model };
            if (o.FaceLimit > 0) body["face_limit"] = o.FaceLimit;
            // Example: with Texture on and TextureAfterUv off, texture is sent as true and pbr as
            // chosen. With TextureAfterUv on, both are sent as false and texturing waits for the
            // later pass.
            bool texNow = o.Texture && !texLater;
            body["texture"] = texNow;
            body["pbr"] = texNow && o.Pbr;
            if (texNow) body["texture_quality"] = o.TextureQuality;
            body["auto_size"] = o.AutoSize;
            body["export_uv"] = true;
            if (o.SmartLowPoly && !TripoModels.IsP(o.Model)) body["smart_low_poly"] = true;

            string route;
            switch (o.Input)
            {
                case TripoInput.Image:
                    route = "/v3/generation/image-to-model";
                    body["input"] = imageToken;
                    break;
                case TripoInput.Multiview:
                    route = "/v3/generation/multiview-to-model";
                    var arr = new JsonArray();
                    string[] names = { "front", "left", "back", "right" };
                    for (int i = 0; i < 4; i++)
                        if (viewTokens[i] != null) arr.Add(new JsonObject { [names[i]] = viewTokens[i] });
                    body["inputs"] = arr;
                    break;
                default:
                    route = "/v3/generation/text-to-model";
                    // Text jobs are validated only here, after Begin has already shown the
                    // Generate step.
                    if (string.IsNullOrWhiteSpace(o.Prompt)) throw new TripoException(1004, "Write a prompt first.");
                    // Prompts over 1024 characters are cut to 1024, and negative prompts to 255.
                    body["prompt"] = o.Prompt.Length > 1024 ? o.Prompt[..1024] : o.Prompt;
                    if (!string.IsNullOrWhiteSpace(o.NegativePrompt))
                        body["negative_prompt"] = o.NegativePrompt.Length > 255 ? o.NegativePrompt[..255] : o.NegativePrompt;
                    break;
            }
            TripoTask result = await RunTask(c, job, route, body);

            // Passes on the generated model now: UV (own option, or as the step before
            // texturing onto the UVed model) and texture.
            if (o.SmartUv || texLater)
            {
                Begin(job, "Smart UV");
                // The UV task takes the generation task's id as input. bake follows texNow: it is
                // false when a texture pass follows and true when the model was textured during
                // generation.
                result = await RunTask(c, job, "/v3/mesh/uv", new JsonObject
                    { ["input"] = result.Id, ["model"] = "default", ["bake"] = texNow });
            }
            if (texLater)
            {
                Begin(job, "Texture");
                // result.Id is now the UV task, so the texture is painted onto the UVed mesh.
                var texBody = new JsonObject { ["input"] = result.Id, ["texture_quality"] = o.TextureQuality, ["pbr"] = o.Pbr };
                // The texture guide reuses the generation input: the uploaded image token, the
                // front view's token, or the text prompt.
                texBody["texture_prompt"] = o.Input switch
                {
                    TripoInput.Image => new JsonObject { ["image"] = new JsonObject { ["file_token"] = imageToken } },
                    TripoInput.Multiview => new JsonObject { ["image"] = new JsonObject { ["file_token"] = viewTokens[0] } },
                    _ => new JsonObject { ["text"] = o.Prompt },
                };
                result = await RunTask(c, job, "/v3/models/texture", texBody);
            }

            await DownloadResult(c, job, result, outDir);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any await lands here, including Task.Delay inside Wait.
            job.Error = "Cancelled.";
            job.Status = "cancelled";
        }
        catch (TripoException ex)
        {
            job.Error = ex.Friendly;
            job.Status = "failed";
        }
        catch (Exception ex)
        {
            job.Error = ex.Message;
            job.Status = "failed";
        }
        finally { job.Done = true; }
    }

    /// <summary>One post-processing task as a job with its own progress, download and
    /// credits.</summary>
    public static async Task PostProcess(TripoClient c, TripoJob job, string route, JsonObject body, string outDir)
    {
        try
        {
            // Title names the single task step and must be set before the call; it also prefixes
            // the output file name.
            job.Steps = new List<string> { job.Title!, "Download" };
            Begin(job, job.Title!);
            var t = await RunTask(c, job, route, body);
            await DownloadResult(c, job, t, outDir);
        }
        catch (OperationCanceledException)
        {
            job.Error = "Cancelled.";
            job.Status = "cancelled";
        }
        catch (TripoException ex)
        {
            job.Error = ex.Friendly;
            job.Status = "failed";
        }
        catch (Exception ex)
        {
            job.Error = ex.Message;
            job.Status = "failed";
        }
        finally { job.Done = true; }
    }

    /// <summary>The body of a UV pass on an existing task.</summary>
    public static JsonObject SmartUvBody(string taskId) =>
        new JsonObject { ["input"] = taskId, ["model"] = "default", ["bake"] = true };

    /// <summary>The body of a texture pass on an existing task (optional text prompt).</summary>
    public static JsonObject TextureBody(string taskId, string? prompt, string quality, bool pbr)
    {
        // A blank prompt leaves texture_prompt out entirely.
        var b = new JsonObject { ["input"] = taskId, ["texture_quality"] = quality, ["pbr"] = pbr };
        if (!string.IsNullOrWhiteSpace(prompt)) b["texture_prompt"] = new JsonObject { ["text"] = prompt };
        return b;
    }

    /// <summary>The body of a smart retopology pass (v3.0, bake on).</summary>
    public static JsonObject RetopoBody(string taskId, int faces, bool quad, bool smartUv) => new()
    {
        ["input"] = taskId, ["model"] = "v3.0", ["face_limit"] = Math.Clamp(faces, 500, quad ? 10000 : 20000),
        ["quad"] = quad, ["smart_uv"] = smartUv, ["bake"] = true,
    };

    private static void Begin(TripoJob job, string step)
    {
        // IndexOf returns -1 for a name not in Steps, and Max keeps Step at 0 in that case.
        // Progress resets because Tripo's progress restarts with each task.
        job.Step = Math.Max(0, job.Steps.IndexOf(step));
        job.Status = step;
        job.Progress = 0;
    }

    /// <summary>Create a task, wait for it, account its credits.</summary>
    private static async Task<TripoTask> RunTask(TripoClient c, TripoJob job, string route, JsonObject body)
    {
        var id = await c.Create(route, body, job.Cts.Token);
        // Recorded before waiting, so a cancelled job still exposes the running task's id.
        job.LastTaskId = id;
        // Each poll copies Tripo's progress onto the job for the UI.
        var t = await c.Wait(id, p => job.Progress = p.Progress, job.Cts.Token);
        // Credits accumulate across chained tasks, such as generation, then UV, then texture.
        job.Credits += t.CreditsConsumed;
        if (!t.Succeeded) throw new TripoException(0, job.Status + " " + t.Status + (t.Error is null ? "" : ": " + t.Error) + " (failed tasks are not charged)");
        return t;
    }

    private static async Task DownloadResult(TripoClient c, TripoJob job, TripoTask t, string outDir)
    {
        Begin(job, "Download");
        // Checked before any file is written. A missing rendered image, by contrast, is tolerated.
        if (t.ModelUrl is null) throw new TripoException(0, "Tripo returned no model.");
        Directory.CreateDirectory(outDir);
        // Example: title "Red Chair" and id "abcdef123456" give "red_chair_abcdef12". Ids shorter
        // than 8 characters are used whole.
        string baseName = Safe(job.Title!) + "_" + t.Id![..Math.Min(8, t.Id!.Length)];
        string file = Path.Combine(outDir, baseName + TripoClient.ExtensionOf(t.ModelUrl));
        await c.Download(t.ModelUrl, file, job.Cts.Token);
        if (t.RenderedImageUrl != null)
        {
            try
            {
                // When the preview url has no usable extension, ExtensionOf returns ".glb", which
                // is swapped here for ".png".
                string prev = Path.Combine(outDir, baseName + "_preview" + TripoClient.ExtensionOf(t.RenderedImageUrl).Replace(".glb", ".png"));
                await c.Download(t.RenderedImageUrl, prev, job.Cts.Token);
                job.PreviewFile = prev;
            }
            catch { }   // the preview is optional; the model is what matters
        }
        // ResultFile is set only after the model download has completed, and Status "done" comes
        // last, after the preview attempt.
        job.ResultFile = file;
        job.LastTaskId = t.Id;
        job.Progress = 100;
        job.Status = "done";
    }

    /// <summary>A file-name-safe name: ASCII letters and digits, underscores for the rest,
    /// at most 40 characters.</summary>
    public static string Safe(string s)
    {
        // Non-ASCII letters and digits also become underscores, then leading and trailing
        // underscores are trimmed. Example: "Red  Chair!" becomes "red__chair_" and then
        // "red__chair".
        var t = new string((s ?? "tripo").ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) && ch < 128 ? ch : '_').ToArray()).Trim('_');
        while (t.Contains("__")) t = t.Replace("__", "_");
        // Truncation can leave a trailing underscore, which is trimmed. A name made only of
        // symbols ends up empty and falls back to "tripo".
        if (t.Length > 40) t = t[..40].TrimEnd('_');
        return t.Length == 0 ? "tripo" : t;
    }
}
