/*
 * Checks ApiServer over real HTTP on the loopback address. Each test builds a fresh server with
 * one "add" method and starts it on port 0. The test then reads the actual port and the token back
 * from the info file that Start writes. Requests are sent while the test thread calls Pump, so the
 * handler runs on the test thread. The tests cover the listing at GET /api, a call through POST
 * /rpc, and the refusals for a wrong or missing token, an unknown method and a throwing handler.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelreTo.Editor;

namespace Landenor.Tests;

public class ApiServerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so parallel tests never share an info
    /// file. The folder is not created here; Start makes it when it writes api.json.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "landenor-api-" + Guid.NewGuid().ToString("N"));
    private readonly ApiServer server = new();
    /// <summary>
    /// Twenty seconds matches the pump deadline in Send, so the client gives up at about the same
    /// time the loop stops pumping.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private int port;
    private string token = "";

    public ApiServerTests()
    {
        // Parameter a is required and b is optional, falling back to 0, so {a:2, b:3.5} gives 5.5.
        // The handler also returns the id of the thread it ran on, so a test can tell which thread
        // served the call.
        server.Add("add", "Adds two numbers", new[] { new ApiServer.Param("a", "number", "first", true), new ApiServer.Param("b", "number", "second") },
            p => new { sum = p["a"]!.GetValue<double>() + (p["b"]?.GetValue<double>() ?? 0), thread = Environment.CurrentManagedThreadId });
        string info = Path.Combine(dir, "api.json");
        Assert.True(server.Start(0, info), server.Error);
        // The info file tells a client where the server is and which token to send.
        var doc = JsonNode.Parse(File.ReadAllText(info))!;
        port = doc["port"]!.GetValue<int>();
        token = doc["token"]!.GetValue<string>();
    }

    public void Dispose()
    {
        server.Dispose();
        http.Dispose();
        // Cleanup errors are swallowed, so a file still held open cannot fail an otherwise passing
        // test.
        try { Directory.Delete(dir, true); } catch { }
    }

    private HttpRequestMessage Request(HttpMethod verb, string path, string? body, string? withToken)
    {
        var r = new HttpRequestMessage(verb, $"http://127.0.0.1:{port}{path}");
        // A null withToken sends no header at all, which the tests check separately from a wrong
        // value.
        if (withToken != null) r.Headers.Add("X-Landenor-Token", withToken);
        if (body != null) r.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return r;
    }

    // Sends the request while this thread pumps the server, as the frame loop does.
    private (HttpStatusCode code, JsonNode body) Send(HttpRequestMessage r)
    {
        var t = http.SendAsync(r);
        var until = DateTime.UtcNow.AddSeconds(20);
        // The loop pumps every 5 ms until the response arrives or 20 s pass. The handler only runs
        // on the thread that pumps, so sending without this loop would leave the request waiting.
        while (!t.IsCompleted && DateTime.UtcNow < until)
        {
            server.Pump();
            Thread.Sleep(5);
        }
        // If the client timed out, Result rethrows the failure wrapped in an AggregateException
        // instead of returning a status.
        var resp = t.Result;
        // The body is parsed as JSON whatever the status, so error replies such as 404 must carry
        // JSON too, as the error test reads body["error"].
        return (resp.StatusCode, JsonNode.Parse(resp.Content.ReadAsStringAsync().Result)!);
    }

    [Fact]
    public void GetApiListsTheRegisteredMethods()
    {
        var (code, body) = Send(Request(HttpMethod.Get, "/api", null, token));
        Assert.Equal(HttpStatusCode.OK, code);
        var m = Assert.Single(body["paths"]!.AsArray())!;
        Assert.Equal("add", m["name"]!.GetValue<string>());
        Assert.Equal(new[] { "a", "b" }, m["params"]!.AsArray().Select(p => p!["name"]!.GetValue<string>()));
        Assert.True(m["params"]![0]!["required"]!.GetValue<bool>());
    }

    [Fact]
    public void PostRpcRunsTheMethodOnThePumpingThread()
    {
        // The method is asked for as "ADD" yet reaches "add", and LastMethod reports the
        // registered spelling. The name lookup therefore ignores case.
        var (code, body) = Send(Request(HttpMethod.Post, "/rpc", "{\"method\":\"ADD\",\"params\":{\"a\":2,\"b\":3.5}}", token));
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal(5.5, body["result"]!["sum"]!.GetValue<double>());
        // An equal thread id shows the handler ran inside Pump on this test thread, not on a
        // listener thread.
        Assert.Equal(Environment.CurrentManagedThreadId, body["result"]!["thread"]!.GetValue<int>());
        Assert.Equal(1, server.Calls);
        Assert.Equal("add", server.LastMethod);
    }

    [Fact]
    public void WrongTokenUnknownMethodAndFailingCallAreRefused()
    {
        // A wrong token value and a missing header both give 401 before any method is looked up.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(Request(HttpMethod.Get, "/api", null, "wrong")).code);
        Assert.Equal(HttpStatusCode.Unauthorized, Send(Request(HttpMethod.Post, "/rpc", "{\"method\":\"add\"}", null)).code);
        var (code, body) = Send(Request(HttpMethod.Post, "/rpc", "{\"method\":\"nope\"}", token));
        Assert.Equal(HttpStatusCode.NotFound, code);
        Assert.Contains("nope", body["error"]!.GetValue<string>());
        // A method that throws (here: the required 'a' is missing) answers 400 with its message.
        Assert.Equal(HttpStatusCode.BadRequest, Send(Request(HttpMethod.Post, "/rpc", "{\"method\":\"add\",\"params\":{}}", token)).code);
        // Only the call that reached a method ran on the pumping thread.
        Assert.Equal(1, server.Calls);
    }
}
