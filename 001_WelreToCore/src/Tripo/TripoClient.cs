/*
 * Wraps the Tripo HTTP API. Send turns every JSON reply into either its "data" node or a
 * TripoException, and the public methods build on it to read the balance, upload images for file
 * tokens, create tasks, poll them until they finish and stream result files to disk.
 * TripoTask.From maps a task reply onto flat fields and tolerates missing or differently named
 * output keys. Two HttpClient instances are kept: one carries the bearer key for API calls, the
 * other has no key and a longer timeout for presigned uploads and result downloads. A typical
 * caller runs Upload, then Create, then Wait, then Download.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelreTo.Core.Tripo;

/// <summary>A Tripo API failure with the code and the practical fix.</summary>
public sealed class TripoException : Exception
{
    /// <summary>
    /// The numeric error code: the code from the response body, the HTTP status when the body had
    /// none, or 0 for checks made on this side, such as a reply that lacks a task id.
    /// </summary>
    public int Code { get; }
    /// <summary>
    /// Hint taken from the reply's "suggestion" field; Friendly appends it only for codes that have
    /// no fixed text.
    /// </summary>
    public string? Suggestion { get; }

    public TripoException(int code, string message, string? suggestion = null) : base(message)
    {
        Code = code;
        Suggestion = suggestion;
    }

    /// <summary>One calm line: what happened, then what to do.</summary>
    public string Friendly => Code switch
    {
        1000 or 1001 => "Invalid Tripo API key (it starts with tsk_). Check it in the Tripo page.",
        2010 => "Not enough Tripo credits.",
        2008 => "Tripo refused the prompt or image (content policy).",
        2018 => "The model is too complex for this operation.",
        1007 or 2000 => "Tripo is busy (rate limit). Try again in a moment.",
        _ => Message + (string.IsNullOrEmpty(Suggestion) ? "" : " — " + Suggestion),
    };
}

/// <summary>One task as reported by Tripo.</summary>
public sealed class TripoTask
{
    /// <summary>
    /// Each field stays null when the reply lacks its key or holds a non-string value there, except
    /// Status, which From sets to "unknown".
    /// </summary>
    public string? Id, Type, Status, ModelUrl, RenderedImageUrl, UvRenderUrl, Error;
    public int Progress;
    public decimal CreditsConsumed;

    /// <summary>
    /// Any other status, including "unknown" from a reply without one, keeps Wait polling.
    /// </summary>
    public bool Finished => Status is "success" or "failed" or "cancelled" or "banned" or "expired";
    public bool Succeeded => Status == "success";

    /// <summary>
    /// Takes the "data" node of a task reply. When it is null, every lookup yields null and the
    /// task gets status "unknown".
    /// </summary>
    public static TripoTask From(JsonNode? d)
    {
        // Result urls live under "output". Each url is the first string found among several key
        // names, for example model_url, then pbr_model, then model.
        var o = d?["output"];
        var t = new TripoTask
        {
            Id = StringAt(d, "task_id"),
            Type = StringAt(d, "type"),
            Status = StringAt(d, "status") ?? "unknown",
            ModelUrl = StringAt(o, "model_url") ?? StringAt(o, "pbr_model") ?? StringAt(o, "model"),
            RenderedImageUrl = StringAt(o, "rendered_image_url") ?? StringAt(o, "rendered_image"),
            UvRenderUrl = StringAt(o, "uv_render_url"),
            Error = StringAt(d, "error_message") ?? StringAt(d, "error_msg"),
        };
        var pr = d?["progress"];
        // Progress may arrive as a fractional number and the cast truncates it, so 42.7 becomes
        // 42. A non-numeric value leaves it at 0.
        if (pr is { } && pr.GetValueKind() == JsonValueKind.Number) t.Progress = (int)pr.GetValue<double>();
        var cc = d?["credits_consumed"];
        if (cc is { } && cc.GetValueKind() == JsonValueKind.Number) t.CreditsConsumed = cc.GetValue<decimal>();
        // With no error text, the raw error_code still gives Wait something to report: a code of
        // 2010 becomes "error 2010".
        if (t.Error is null)
        {
            var ec = d?["error_code"];
            if (ec is not null) t.Error = "error " + ec.ToJsonString();
        }
        return t;
    }

    /// <summary>
    /// Returns the value only when the key exists and holds a JSON string, so a number or object
    /// under that key reads as null instead of throwing.
    /// </summary>
    internal static string? StringAt(JsonNode? n, string k) =>
        n is not null && n[k]?.GetValueKind() == JsonValueKind.String ? n[k]!.GetValue<string>() : null;
}

/// <summary>Plain HTTPS access to the Tripo 3D generation API: balance, uploads, tasks and
/// downloads.</summary>
public sealed class TripoClient : IDisposable
{
    public const string GlobalUrl = "https://openapi.tripo3d.ai";
    public const string ChinaUrl = "https://openapi.tripo3d.com";

    private readonly HttpClient http, download;
    private readonly string baseUrl;

    public TripoClient(string apiKey, string baseUrl = GlobalUrl, HttpMessageHandler? handler = null)
    {
        // Rejects keys without the tsk_ prefix before any request is made, using code 1000 so that
        // Friendly shows the invalid-key text.
        if (string.IsNullOrWhiteSpace(apiKey) || !apiKey.Trim().StartsWith("tsk_"))
            throw new TripoException(1000, "A Tripo API key starts with tsk_.");
        // The trailing slash is removed because every route passed in starts with "/".
        this.baseUrl = (baseUrl ?? GlobalUrl).TrimEnd('/');
        // With a supplied handler, disposeHandler false keeps it alive when these clients are
        // disposed, and both clients share it, so the caller owns and disposes it.
        http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromMinutes(5);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        // This client carries no Authorization header, so presigned upload urls and result urls
        // are requested without the API key. Its 10-minute timeout allows large transfers.
        download = handler is null ? new HttpClient() : new HttpClient(handler, false);
        download.Timeout = TimeSpan.FromMinutes(10);
    }

    public void Dispose() { http.Dispose(); download.Dispose(); }

    /// <summary>
    /// Both HTTP failures and API-level failures become a TripoException. Success returns only the
    /// "data" node, which may be null.
    /// </summary>
    private async Task<JsonNode?> Send(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? body = null;
        // An unparseable body is ignored so that, for example, an HTML error page still yields an
        // exception built from the HTTP status.
        try { body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { }
        var cNode = body?["code"];
        // The body's "code" wins over the status. Without one, a 2xx counts as 0 and anything else
        // uses the status. Example: HTTP 200 with code 2010 throws 2010, and HTTP 502 with no JSON
        // throws 502.
        int code = cNode is { } && cNode.GetValueKind() == JsonValueKind.Number ? cNode.GetValue<int>()
                                                      : resp.IsSuccessStatusCode ? 0 : (int)resp.StatusCode;
        if (code != 0 || !resp.IsSuccessStatusCode)
        {
            var msg = body?["message"]?.ToString() ?? $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
            // A failing status with body code 0 would otherwise report 0, so the status is used
            // instead: HTTP 404 with code 0 becomes 404.
            throw new TripoException(code == 0 ? (int)resp.StatusCode : code, msg, body?["suggestion"]?.ToString());
        }
        return body?["data"];
    }

    private Task<JsonNode?> Get(string path, CancellationToken ct) =>
        Send(new HttpRequestMessage(HttpMethod.Get, baseUrl + path), ct);
    private Task<JsonNode?> Post(string path, JsonObject body, CancellationToken ct) =>
        Send(new HttpRequestMessage(HttpMethod.Post, baseUrl + path)
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") }, ct);

    /// <summary>The account balance in credits: available and frozen.</summary>
    public async Task<(decimal Balance, decimal Frozen)> GetBalance(CancellationToken ct = default)
    {
        var d = await Get("/v3/account/balance", ct).ConfigureAwait(false);
        // A missing or non-numeric field reads as 0 instead of failing.
        static decimal Nm(JsonNode? n, string k) => n?[k] is { } v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<decimal>() : 0m;
        return (Nm(d, "balance"), Nm(d, "frozen"));
    }

    /// <summary>Upload an image, obtaining its file token: images up to 50 MB go as multipart
    /// to /v3/files, bigger ones through a presigned url. Formats: jpg, png, webp.</summary>
    public async Task<string> Upload(string path, CancellationToken ct = default)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("File not found", path);

        // Files over 52,428,800 bytes take the presign route. The format comes from the extension,
        // and the raw bytes are PUT to the returned url through the keyless client.
        if (fi.Length > 50L * 1024 * 1024)
        {
            var fmt = fi.Extension.TrimStart('.').ToLowerInvariant();
            var pre = await Post("/v3/files/presign", new JsonObject { ["format"] = fmt }, ct).ConfigureAwait(false);
            var url = pre?["presigned_url"]?.ToString();
            var token = pre?["file_token"]?.ToString();
            if (url is null || token is null) throw new TripoException(0, "Unexpected presign response.");
            // The file is streamed rather than loaded into memory, and StreamContent disposes the
            // stream together with the content.
            using var content = new StreamContent(File.OpenRead(path));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var put = await download.PutAsync(url, content, ct).ConfigureAwait(false);
            if (!put.IsSuccessStatusCode) throw new TripoException((int)put.StatusCode, $"Upload failed (HTTP {(int)put.StatusCode}).");
            return token;
        }

        using var form = new MultipartFormDataContent();
        // Small files are read whole into memory and sent as the "file" part, with a MIME type
        // taken from their extension.
        var bytes = new ByteArrayContent(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false));
        bytes.Headers.ContentType = new MediaTypeHeaderValue(MimeOf(path));
        form.Add(bytes, "file", Path.GetFileName(path));
        var r = await Send(new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v3/files") { Content = form }, ct).ConfigureAwait(false);
        var tok = r?["file_token"]?.ToString();
        if (tok is null) throw new TripoException(0, "Upload returned no file token.");
        return tok;
    }

    /// <summary>
    /// An unknown extension falls back to application/octet-stream.
    /// </summary>
    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", _ => "application/octet-stream",
    };

    /// <summary>Start a task on one of the /v3/generation or /v3/model routes.</summary>
    public async Task<string> Create(string route, JsonObject body, CancellationToken ct = default)
    {
        var d = await Post(route, body, ct).ConfigureAwait(false);
        // The route is appended to the base url, so it must start with "/".
        var id = d?["task_id"]?.ToString();
        if (id is null) throw new TripoException(0, "Unexpected response from " + route + ".");
        return id;
    }

    /// <summary>One task's state without waiting.</summary>
    public async Task<TripoTask> GetTask(string id, CancellationToken ct = default) =>
        TripoTask.From(await Get("/v3/tasks/" + Uri.EscapeDataString(id), ct).ConfigureAwait(false));

    /// <summary>Wait for a task to finish, polling every 2.5 s; onProgress fires every
    /// iteration. A failed or cancelled task throws; cancelling the token stops the wait (the
    /// task keeps running at Tripo and can be reattached by its id).</summary>
    public async Task<TripoTask> Wait(string id, Action<TripoTask>? onProgress = null, CancellationToken ct = default)
    {
        // Loops until a terminal status. There is no overall time limit, only the token and each
        // request's timeout.
        while (true)
        {
            // Checked before each poll. A cancel during the delay also surfaces, from Task.Delay,
            // as an OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            var t = await GetTask(id, ct).ConfigureAwait(false);
            // Invoked before the terminal check, so the final state, including success, also
            // reaches the callback.
            onProgress?.Invoke(t);
            if (t.Finished)
            {
                if (t.Succeeded) return t;
                throw new TripoException(0, $"Task {t.Status}" + (t.Error is null ? "" : ": " + t.Error) + " (failed tasks are not charged)");
            }
            await Task.Delay(2500, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Stream a result url (the url may expire) to a file.</summary>
    public async Task Download(string url, string path, CancellationToken ct = default)
    {
        // Creates the target folder first. File.Create then overwrites any existing file at path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // ResponseHeadersRead lets the body be copied to disk as it arrives instead of being
        // buffered.
        using var resp = await download.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new TripoException((int)resp.StatusCode, $"Download failed (HTTP {(int)resp.StatusCode}). The link may have expired.");
        await using var fs = File.Create(path);
        await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
    }

    /// <summary>The file type taken from a download url (.glb when there is none).</summary>
    public static string ExtensionOf(string url)
    {
        // The query string is cut off first, so ".../model.fbx?sig=x" gives ".fbx". A url with no
        // extension, or with one over six characters including the dot, falls back to ".glb", so
        // ".../abc" gives ".glb".
        var e = Path.GetExtension(url.Split('?')[0]);
        return string.IsNullOrEmpty(e) || e.Length > 6 ? ".glb" : e.ToLowerInvariant();
    }
}
