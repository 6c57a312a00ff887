// Stand-in for the Tripo 3D generation web API (a paid outside service, not reachable here).
// An HTTP server on 127.0.0.1 answering the calls that WelreTo.Core's TripoClient makes: balance,
// uploads (multipart and presigned), task creation on the generation and model routes, task state
// and result downloads. Tasks finish at once; their model is a plain box (a real glb), since a
// stand-in cannot generate shapes from prompts or images. Credits start at what the test gives;
// run as a program (Program.cs) they stay at zero.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TripoServer;

public sealed class TripoStandIn : IDisposable
{
    readonly HttpListener listener = new();
    readonly string key;
    readonly Dictionary<string, byte[]> files = new();
    readonly Dictionary<string, JsonObject> tasks = new();
    readonly object gate = new();
    int next;

    /// <summary>Credits left; a task that costs more is refused with code 2010.</summary>
    public decimal Balance { get; set; }
    /// <summary>Every call as "METHOD /path", in order.</summary>
    public List<string> Calls { get; } = new();
    public string Url { get; }

    /// <summary>Listens on <paramref name="port"/> of 127.0.0.1 (0: a free one) and accepts only <paramref name="apiKey"/>.</summary>
    public TripoStandIn(string apiKey, decimal balance = 0, int port = 0)
    {
        key = apiKey; Balance = balance;
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Loop);
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            try { Answer(ctx); }
            catch (Exception e) { Reply(ctx, 500, Fail(500, e.Message)); }
        }
    }

    static JsonObject Ok(JsonNode data) => new() { ["code"] = 0, ["data"] = data };
    static JsonObject Fail(int code, string message, string? suggestion = null)
    {
        var o = new JsonObject { ["code"] = code, ["message"] = message };
        if (suggestion != null) o["suggestion"] = suggestion;
        return o;
    }

    static void Reply(HttpListenerContext ctx, int status, JsonObject body) =>
        Bytes(ctx, status, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");

    static void Bytes(HttpListenerContext ctx, int status, byte[] b, string type)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b);
        ctx.Response.Close();
    }

    void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath;
        lock (gate) Calls.Add(req.HttpMethod + " " + path);
        byte[] raw;
        using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); raw = ms.ToArray(); }

        // Unsigned routes: presigned uploads and result downloads.
        if (req.HttpMethod == "PUT" && path.StartsWith("/upload/"))
        {
            lock (gate) files[path["/upload/".Length..]] = raw;
            Bytes(ctx, 200, Array.Empty<byte>(), "text/plain");
            return;
        }
        if (req.HttpMethod == "GET" && path.StartsWith("/models/"))
        {
            string id = Path.GetFileNameWithoutExtension(path);
            bool known; lock (gate) known = tasks.ContainsKey(id);
            if (!known) { Bytes(ctx, 404, Array.Empty<byte>(), "text/plain"); return; }
            Bytes(ctx, 200, BoxGlb(id), "model/gltf-binary");
            return;
        }

        if (req.Headers["Authorization"] != "Bearer " + key)
        {
            Reply(ctx, 401, Fail(1001, "Invalid API key.", "Check the key in your Tripo account."));
            return;
        }
        switch (req.HttpMethod, path)
        {
            case ("GET", "/v3/account/balance"):
                Reply(ctx, 200, Ok(new JsonObject { ["balance"] = Balance, ["frozen"] = 0 }));
                return;
            case ("POST", "/v3/files"):
            {
                var file = FirstPart(raw, req.ContentType ?? "");
                if (file == null || file.Length == 0) { Reply(ctx, 400, Fail(2002, "No file in the upload.")); return; }
                Reply(ctx, 200, Ok(new JsonObject { ["file_token"] = Store(file) }));
                return;
            }
            case ("POST", "/v3/files/presign"):
            {
                string token = "file_" + Interlocked.Increment(ref next);
                Reply(ctx, 200, Ok(new JsonObject { ["presigned_url"] = Url + "/upload/" + token, ["file_token"] = token }));
                return;
            }
        }
        if (req.HttpMethod == "GET" && path.StartsWith("/v3/tasks/"))
        {
            string id = Uri.UnescapeDataString(path["/v3/tasks/".Length..]);
            JsonObject? t; lock (gate) tasks.TryGetValue(id, out t);
            if (t == null) { Reply(ctx, 404, Fail(2001, "No task " + id + ".")); return; }
            Reply(ctx, 200, Ok(t.DeepClone()));
            return;
        }
        if (req.HttpMethod == "POST" && (path.StartsWith("/v3/generation/") || path is "/v3/mesh/uv" or "/v3/models/texture"))
        {
            JsonObject body;
            try { body = JsonNode.Parse(raw)!.AsObject(); }
            catch { Reply(ctx, 400, Fail(2002, "The body is not JSON.")); return; }
            var (status, answer) = CreateTask(path, body);
            Reply(ctx, status, answer);
            return;
        }
        Reply(ctx, 404, Fail(2001, "No route " + req.HttpMethod + " " + path + "."));
    }

    string Store(byte[] b)
    {
        string token = "file_" + Convert.ToHexString(SHA256.HashData(b))[..16].ToLowerInvariant();
        lock (gate) files[token] = b;
        return token;
    }

    bool HasFile(string? token) { lock (gate) return token != null && files.ContainsKey(token); }
    bool HasTask(string? id) { lock (gate) return id != null && tasks.ContainsKey(id); }

    (int, JsonObject) CreateTask(string route, JsonObject b)
    {
        string type = route[(route.LastIndexOf('/') + 1)..].Replace('-', '_');
        string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        switch (route)
        {
            case "/v3/generation/text-to-model":
                // Only the presence of a prompt is checked. Its text, and every other field apart
                // from texture, leave the task and its box model unchanged, whereas the real
                // service builds the model from them.
                if (string.IsNullOrWhiteSpace(Str(b["prompt"]))) return (400, Fail(2002, "prompt is required."));
                break;
            case "/v3/generation/image-to-model":
                if (!HasFile(Str(b["input"]))) return (400, Fail(2003, "Unknown file token."));
                break;
            case "/v3/generation/multiview-to-model":
                var views = b["inputs"] as JsonArray;
                if (views == null || views.Count < 2 || views.Any(v => v is not JsonObject o || o.Count != 1 || !HasFile(Str(o.First().Value))))
                    return (400, Fail(2003, "Multiview needs two or more uploaded views."));
                break;
            default:
                if (!HasTask(Str(b["input"]))) return (400, Fail(2001, "Unknown input task."));
                break;
        }
        // Generation costs 10 credits, 10 more with a texture; a pass on a model costs 5.
        decimal cost = route.StartsWith("/v3/generation/") ? 10m + (b["texture"]?.GetValue<bool>() == true ? 10m : 0m) : 5m;
        lock (gate)
        {
            if (Balance < cost) return (403, Fail(2010, "Insufficient credits.", "Top up your account."));
            Balance -= cost;
            string id = "task" + (++next).ToString("D6");
            // Every task is stored as already finished, with status success and progress 100. A
            // client polling it therefore never sees it waiting or running, as a task on the real
            // generation service does while the model is built.
            tasks[id] = new JsonObject
            {
                ["task_id"] = id, ["type"] = type, ["status"] = "success", ["progress"] = 100, ["credits_consumed"] = cost,
                ["output"] = new JsonObject { ["model"] = Url + "/models/" + id + ".glb" },
            };
            return (200, Ok(new JsonObject { ["task_id"] = id }));
        }
    }

    /// <summary>The first part's bytes of a multipart/form-data body.</summary>
    static byte[]? FirstPart(byte[] raw, string contentType)
    {
        int bi = contentType.IndexOf("boundary=", StringComparison.Ordinal);
        if (bi < 0) return null;
        var boundary = Encoding.ASCII.GetBytes("--" + contentType[(bi + 9)..].Trim('"'));
        int start = Find(raw, boundary, 0);
        if (start < 0) return null;
        int head = Find(raw, "\r\n\r\n"u8.ToArray(), start);
        if (head < 0) return null;
        head += 4;
        int end = Find(raw, boundary, head);
        if (end < 0) return null;
        return raw[head..(end - 2)];   // the part ends with CRLF before the boundary
    }

    static int Find(byte[] h, byte[] n, int from)
    {
        for (int i = from; i <= h.Length - n.Length; i++)
            if (h.AsSpan(i, n.Length).SequenceEqual(n)) return i;
        return -1;
    }

    /// <summary>A unit box as a binary glTF, its mesh named after the task.</summary>
    static byte[] BoxGlb(string name)
    {
        var pos = new List<float>(); var idx = new List<ushort>();
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (var f in faces)
        {
            ushort b = (ushort)(pos.Count / 3);
            foreach (int c in f) { pos.Add((c & 1) - 0.5f); pos.Add((c >> 1 & 1) - 0.5f); pos.Add((c >> 2 & 1) - 0.5f); }
            idx.AddRange(new[] { b, (ushort)(b + 1), (ushort)(b + 2), b, (ushort)(b + 2), (ushort)(b + 3) });
        }
        var bin = new MemoryStream();
        foreach (var p in pos) bin.Write(BitConverter.GetBytes(p));
        int posLen = (int)bin.Length;
        foreach (var i in idx) bin.Write(BitConverter.GetBytes(i));
        while (bin.Length % 4 != 0) bin.WriteByte(0);
        var json = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "2.0" },
            ["scene"] = 0,
            ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(0) }),
            ["nodes"] = new JsonArray(new JsonObject { ["mesh"] = 0, ["name"] = name }),
            ["meshes"] = new JsonArray(new JsonObject
            {
                ["name"] = name,
                ["primitives"] = new JsonArray(new JsonObject { ["attributes"] = new JsonObject { ["POSITION"] = 0 }, ["indices"] = 1 }),
            }),
            ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = bin.Length }),
            ["bufferViews"] = new JsonArray(
                new JsonObject { ["buffer"] = 0, ["byteOffset"] = 0, ["byteLength"] = posLen },
                new JsonObject { ["buffer"] = 0, ["byteOffset"] = posLen, ["byteLength"] = idx.Count * 2 }),
            ["accessors"] = new JsonArray(
                new JsonObject { ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = pos.Count / 3, ["type"] = "VEC3",
                                 ["min"] = new JsonArray(-0.5, -0.5, -0.5), ["max"] = new JsonArray(0.5, 0.5, 0.5) },
                new JsonObject { ["bufferView"] = 1, ["componentType"] = 5123, ["count"] = idx.Count, ["type"] = "SCALAR" }),
        };
        var js = Encoding.UTF8.GetBytes(json.ToJsonString());
        int jsLen = (js.Length + 3) & ~3;
        var o = new MemoryStream();
        void U32(uint v) => o.Write(BitConverter.GetBytes(v));
        U32(0x46546C67); U32(2); U32((uint)(12 + 8 + jsLen + 8 + bin.Length));
        U32((uint)jsLen); U32(0x4E4F534A); o.Write(js); for (int i = js.Length; i < jsLen; i++) o.WriteByte(0x20);
        U32((uint)bin.Length); U32(0x004E4942); o.Write(bin.ToArray());
        return o.ToArray();
    }
}
