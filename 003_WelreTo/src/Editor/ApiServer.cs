/*
 * Serves the registered methods over a hand-rolled HTTP/1.1 exchange, one request per connection.
 * Start makes a fresh token, binds the listener and starts the accept thread. Loop passes each
 * connection to a thread-pool Handle, which parses the head and body, checks the token, and then
 * either answers the listing itself or queues the call. Pump, on the frame thread, drains that
 * queue and completes each call's TaskCompletionSource. Handle waits on that source and writes the
 * reply. The method table and the queue are the state the frame side and the network side share.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace WelreTo.Editor;

// A small JSON-over-HTTP API on loopback; the methods are registered by the caller.
//
//   GET  /api            -> { server, version, paths: [ { name, description, params: [ {name,type,description,required} ] } ] }
//   POST /rpc            -> { "method": "<name>", "params": { ... } } -> 200 { "result": ... } or 400/404 { "error": ... }
//
// Every request carries X-Landenor-Token, generated on each Start and written,
// with the port, to the info file.
//
// Methods run on the thread that calls Pump (the frame loop); the HTTP side queues
// the call and waits for its result.
public sealed class ApiServer : IDisposable
{
    /// <summary>
    /// IncludeFields serializes public fields of result objects as well as their properties. Named
    /// float literals let NaN and Infinity be written as strings instead of making serialization
    /// throw.
    /// </summary>
    private static readonly JsonSerializerOptions json = new()
    {
        IncludeFields = true,
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public sealed record Param(string Name, string Type, string Description, bool Required = false);
    public sealed record Method(string Name, string Description, Param[] Params, System.Func<JsonObject, object> Run);

    /// <summary>
    /// Lookup ignores case, so "getscene" reaches "GetScene", and adding a name that differs only
    /// in case replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, Method> methods = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pool threads running Handle add to this queue and Pump removes from it. The params object
    /// may be null until Pump replaces it.
    /// </summary>
    private readonly ConcurrentQueue<(Method m, JsonObject p, TaskCompletionSource<object> tcs)> queue = new();
    private TcpListener listener;
    private Thread thread;
    /// <summary>
    /// Loop reads this flag on the listener thread while Start and Stop write it on another thread.
    /// </summary>
    private volatile bool running;
    public int Port { get; private set; }
    public string Token { get; private set; }
    public int Calls;
    public string LastMethod;
    public string Error;

    public IEnumerable<Method> Methods => methods.Values.OrderBy(m => m.Name);
    public bool Running => running;

    /// <summary>
    /// Adding a name that is already registered overwrites the earlier method.
    /// </summary>
    public void Add(string name, string description, Param[] ps, System.Func<JsonObject, object> run)
        => methods[name] = new Method(name, description, ps, run);

    // The forms the callers write: no parameters, or the parameters one by one before the method.
    public void Add(string name, string description, System.Func<JsonObject, object> run) => Add(name, description, [], run);
    public void Add(string name, string description, Param a, System.Func<JsonObject, object> run) => Add(name, description, [a], run);
    public void Add(string name, string description, Param a, Param b, System.Func<JsonObject, object> run) => Add(name, description, [a, b], run);
    public void Add(string name, string description, Param a, Param b, Param c, System.Func<JsonObject, object> run) => Add(name, description, [a, b, c], run);
    public void Add(string name, string description, Param a, Param b, Param c, Param d, System.Func<JsonObject, object> run) => Add(name, description, [a, b, c, d], run);
    public void Add(string name, string description, Param a, Param b, Param c, Param d, Param e, System.Func<JsonObject, object> run) => Add(name, description, [a, b, c, d, e], run);
    public void Add(string name, string description, Param a, Param b, Param c, Param d, Param e, Param f, Param g, System.Func<JsonObject, object> run) => Add(name, description, [a, b, c, d, e, f, g], run);
    public void Add(string name, string description, Param a, Param b, Param c, Param d, Param e, Param f, Param g, Param h, Param i, Param j, Param k, Param l, System.Func<JsonObject, object> run) => Add(name, description, [a, b, c, d, e, f, g, h, i, j, k, l], run);

    // Start / restart listening.
    public bool Start(int port, string infoFile)
    {
        // Stopping first releases any previous listener, so a restart on the same port can bind
        // again.
        Stop();
        Error = null;
        try
        {
            // Sixteen random bytes become 32 lowercase hex characters, and a client holding an
            // earlier token now gets 401.
            Token = System.Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port; // port 0 -> the OS's pick
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "Landenor API" };
            thread.Start();

            // The info file is written only after the listener is accepting, so a reader of the
            // file finds a live port.
            if (infoFile != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(infoFile));
                File.WriteAllText(infoFile, JsonSerializer.Serialize(new { port = Port, token = Token, pid = Environment.ProcessId, server = "Landenor", version = "0.1" }));
            }
            return true;
        }
        catch (System.Exception e)
        {
            Error = e.Message;
            running = false;
            return false;
        }
    }

    public void Stop()
    {
        // Stopping the listener makes the blocked AcceptTcpClient in Loop throw, which ends that
        // thread. Requests already in progress are not waited for.
        running = false;
        try { listener?.Stop(); } catch { }
        listener = null;
    }

    public void Dispose() => Stop();

    // Run this frame's queued calls.  Capped, so a runaway bot can't starve rendering.
    public void Pump(int maxPerFrame = 64)
    {
        // The cap is tested before TryDequeue, so no call is taken and then dropped: with 100
        // queued calls, 64 run this frame and 36 run on the next.
        for (int i = 0; i < maxPerFrame && queue.TryDequeue(out var c); i++)
        {
            try
            {
                LastMethod = c.m.Name;
                Calls++;
                // A thrown exception faults the task, and Handle turns that into a 400 carrying
                // the exception message.
                c.tcs.TrySetResult(c.m.Run(c.p ?? new JsonObject()));
            }
            catch (System.Exception e) { c.tcs.TrySetException(e); }
        }
    }

    // Runs a method on the calling thread, no HTTP.
    public object CallLocal(string method, JsonObject p)
    {
        if (!methods.TryGetValue(method, out var m))
            throw new System.InvalidOperationException("Unknown method " + method);
        // Unlike Pump, exceptions reach the caller directly and Calls and LastMethod are left
        // unchanged.
        return m.Run(p ?? new JsonObject());
    }

    private void Loop()
    {
        while (running)
        {
            TcpClient c;
            try { c = listener.AcceptTcpClient(); }
            catch { break; }
            // Each connection gets its own pool thread, so a slow client does not hold up the
            // accept loop.
            ThreadPool.QueueUserWorkItem(_ => Handle(c));
        }
    }

    private void Handle(TcpClient c)
    {
        using var _c = c;
        try
        {
            // A read that stalls for 30 s throws, and the outer catch then tries to send a 500.
            c.ReceiveTimeout = 30000;
            var s = c.GetStream();

            // Request line + headers.
            var head = new StringBuilder();
            var one = new byte[1];
            // The head is read a byte at a time so that nothing past the blank line is consumed,
            // and the body read starts at its first byte. After 16384 characters, parsing goes on
            // with whatever was read.
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 16384)
            {
                if (s.Read(one, 0, 1) <= 0)
                    return;
                head.Append((char)one[0]);
            }
            var lines = head.ToString().Split("\r\n");
            var reqp = lines[0].Split(' ');
            var verb = reqp[0];
            var path = reqp.Length > 1 ? reqp[1] : "/";
            // Each line is split at its first colon, so "Host: a:1" gives "host" → "a:1". A
            // repeated header name makes ToDictionary throw, which ends in a 500.
            var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(), l => l[(l.IndexOf(':') + 1)..].Trim());

            // Body.
            int len = headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var n) ? n : 0;
            var body = new byte[len];
            int got = 0;
            // If the client closes early, got stays below len and only the bytes actually read are
            // parsed.
            while (got < len)
            {
                int k = s.Read(body, got, len - got);
                if (k <= 0)
                    break;
                got += k;
            }

            // The token is checked on every path, the listing included, by exact ordinal
            // comparison.
            if (!headers.TryGetValue("x-landenor-token", out var t) || t != Token)
            { Reply(s, 401, new { error = "Missing or wrong X-Landenor-Token (see %APPDATA%\\Landenor\\api.json)." }); return; }

            // This is a prefix test, so "/api/x" also returns the listing.
            if (verb == "GET" && path.StartsWith("/api"))
            { Reply(s, 200, new { server = "Landenor", version = "0.1", paths = Methods.Select(m => new { name = m.Name, description = m.Description, @params = m.Params.Select(p => new { name = p.Name, type = p.Type, description = p.Description, required = p.Required }) }) }); return; }

            // Any POST path, not only /rpc, is treated as an RPC call.
            if (verb != "POST")
            { Reply(s, 405, new { error = "POST /rpc" }); return; }

            // An empty body or a non-object body throws here and gets a 500, while a literal null
            // body becomes an empty request.
            var req = JsonNode.Parse(Encoding.UTF8.GetString(body, 0, got))?.AsObject() ?? new JsonObject();
            // A missing method gives "" and so a 404. A non-string method throws and gets a 500.
            var method = req["method"]?.GetValue<string>() ?? "";
            if (!methods.TryGetValue(method, out var m))
            { Reply(s, 404, new { error = $"Unknown method '{method}'. GET /api lists them." }); return; }

            // Removing params detaches the node from the request. A JsonNode that still has a
            // parent cannot be added to another tree.
            var call = (m, p: req["params"] as JsonObject, tcs: new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously));
            if (call.p != null)
                req.Remove("params");
            queue.Enqueue(call);

            // The frame loop answers at its next Pump; a call held up there (an open dialog,
            // say) is given up after 120s so the caller doesn't wait forever.
            if (!((System.IAsyncResult)call.tcs.Task).AsyncWaitHandle.WaitOne(System.TimeSpan.FromSeconds(120)))
            { Reply(s, 504, new { error = "Landenor is busy (a dialog is open?)" }); return; }

            // The innermost exception's message is the one reported.
            if (call.tcs.Task.IsFaulted)
            { var e = call.tcs.Task.Exception?.GetBaseException(); Reply(s, 400, new { error = e?.Message }); return; }

            Reply(s, 200, new { result = call.tcs.Task.Result });
        }
        catch (System.Exception e)
        {
            // The stream may already be broken, so a failed error reply is ignored.
            try { Reply(c.GetStream(), 500, new { error = e.Message }); } catch { }
        }
    }

    private static void Reply(Stream s, int code, object o)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(o, json);
        // Every code other than 200 gets the reason text "Error". Content-Length is the UTF-8 byte
        // count of the body, and Connection: close matches disposing the client after one reply.
        var head = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(code == 200 ? "OK" : "Error")}\r\n" + $"Content-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        s.Write(head);
        s.Write(body);
        s.Flush();
    }
}
