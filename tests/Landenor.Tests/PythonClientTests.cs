/*
 * Runs the program's Python client files from the python folder beside the test binaries in a
 * python3 child process, against a real ApiServer. Each test starts the server on port 0 with two
 * handlers. The test thread pumps the server until the process exits, so each handler call lands
 * in the made list on this thread. One test feeds landenor_mcp.py JSON-RPC lines on stdin and
 * checks the replies on stdout. The other runs the landenor package with -c and leaves it to find
 * the server through the info file under APPDATA.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using WelreTo.Editor;

namespace Landenor.Tests;

// The program's own Python files (python/ beside the exe) against the real ApiServer, run with
// the machine's python3 while this thread pumps the server as the frame loop does.
public class PythonClientTests : IDisposable
{
    private static readonly string PythonFolder = Path.Combine(AppContext.BaseDirectory, "python");
    private readonly string dir = Path.Combine(Path.GetTempPath(), "landenor-py-" + Guid.NewGuid().ToString("N"));
    private readonly ApiServer server = new();
    /// <summary>
    /// Gets one "name:params" entry per object.create call. Its count after the call is the id
    /// returned, so ids start at 1 and uv.unwrap accepts only ids up to that count.
    /// </summary>
    private readonly List<string> made = new();

    public PythonClientTests()
    {
        // The name falls back to kind, and params are stored as compact JSON, or "{}" when absent.
        // For example, kind box, name crate and params {Width:1} record crate:{"Width":1} and
        // return id 1.
        server.Add("object.create", "Adds a primitive.", new ApiServer.Param("kind", "string", "primitive kind", true), new ApiServer.Param("name", "string", "object name"),
            new ApiServer.Param("params", "object", "size fields"),
            p =>
            {
                string name = p["name"]?.GetValue<string>() ?? p["kind"]!.GetValue<string>();
                made.Add(name + ":" + (p["params"]?.ToJsonString() ?? "{}"));
                return new { id = made.Count, name };
            });
        // A missing id, or one above made.Count, throws the message that both tests expect back
        // from the client. A known id returns charts equal to that id.
        server.Add("uv.unwrap", "Automatic UVs.", new ApiServer.Param("id", "int", "object id"),
            p => p["id"]?.GetValue<int>() is int id && id <= made.Count ? new { charts = id } : throw new InvalidOperationException("Object not found (give 'id' or 'name')."));
        // The info file stands where the client looks for it: %APPDATA%\Landenor\api.json.
        Assert.True(server.Start(0, Path.Combine(dir, "Landenor", "api.json")), server.Error);
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(dir, true); } catch { }
    }

    // Runs python3 on a script with these lines on its input; pumps the server until it exits.
    private (int exit, string[] output, string error) Python(string[] args, Dictionary<string, string> env, params string[] input)
    {
        // Redirecting the standard streams needs UseShellExecute off.
        var psi = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        // Keeps python3 from writing __pycache__ folders into the program's python folder during
        // the test.
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        using var p = Process.Start(psi)!;
        // Reading of stdout and stderr starts before any input is written, so a child that fills
        // an output pipe cannot stall both processes.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        foreach (var line in input) p.StandardInput.WriteLine(line);
        // Closing stdin gives the script end of input, which lets a line-reading loop finish and
        // the process exit.
        p.StandardInput.Close();
        var until = DateTime.UtcNow.AddSeconds(60);
        // Sixty seconds of pumping every 5 ms. The child's requests are answered only while this
        // thread calls Pump.
        while (!p.HasExited && DateTime.UtcNow < until)
        {
            server.Pump();
            Thread.Sleep(5);
        }
        Assert.True(p.HasExited, "python3 did not end");
        // RemoveEmptyEntries drops the empty piece after the final newline, so each element is one
        // printed line.
        return (p.ExitCode, output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries), error.Result);
    }

    [Fact]
    public void McpServerAnswersInitializeListsTheMethodsAndCallsOne()
    {
        // Unbuffered output (-u) makes each reply appear as soon as it is written. The port and
        // token reach the script through LANDENOR_PORT and LANDENOR_TOKEN, without the info file.
        var (exit, lines, error) = Python(new[] { "-u", Path.Combine(PythonFolder, "landenor_mcp.py") },
            new() { ["LANDENOR_PORT"] = server.Port.ToString(), ["LANDENOR_TOKEN"] = server.Token },
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"test\",\"version\":\"1\"}}}",
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"object_create\",\"arguments\":{\"kind\":\"box\",\"name\":\"mcp_box\"}}}",
            "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"uv_unwrap\",\"arguments\":{\"id\":99}}}",
            "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"nope\"}");
        // stderr is passed as the failure message, so a Python traceback shows in the test result.
        Assert.True(exit == 0, error);
        // One reply a request with an id, none for the notification; compact JSON, as the self-test reads it.
        Assert.Equal(5, lines.Length);
        Assert.Contains("\"id\":1", lines[0]);
        Assert.Equal("landenor", JsonNode.Parse(lines[0])!["result"]!["serverInfo"]!["name"]!.GetValue<string>());

        var tools = JsonNode.Parse(lines[1])!["result"]!["tools"]!.AsArray();
        // Dots in the registered names become underscores in the tool names: object.create turns
        // into object_create. The tools keep the order they were registered in.
        Assert.Equal(new[] { "object_create", "uv_unwrap" }, tools.Select(t => t!["name"]!.GetValue<string>()));
        Assert.Equal("kind", tools[0]!["inputSchema"]!["required"]![0]!.GetValue<string>());
        // A parameter declared as "int" appears as the JSON Schema type "integer".
        Assert.Equal("integer", tools[1]!["inputSchema"]!["properties"]!["id"]!["type"]!.GetValue<string>());

        // The call reached the registered method; a refused one comes back as a tool error.
        Assert.Equal(new[] { "mcp_box:{}" }, made);
        // The tool result's first content entry carries the handler's return value as JSON text,
        // so it is parsed a second time.
        var result = JsonNode.Parse(lines[2])!["result"]!;
        Assert.Equal("mcp_box", JsonNode.Parse(result["content"]![0]!["text"]!.GetValue<string>())!["name"]!.GetValue<string>());
        var refused = JsonNode.Parse(lines[3])!["result"]!;
        // Id 99 exceeds made.Count, so the handler throws. The refusal comes back as a normal
        // result flagged isError, not as a JSON-RPC error.
        Assert.True(refused["isError"]!.GetValue<bool>());
        Assert.Contains("Object not found", refused["content"]![0]!["text"]!.GetValue<string>());
        // The unknown method "nope" gets the JSON-RPC error code -32601, method not found.
        Assert.Equal(-32601, JsonNode.Parse(lines[4])!["error"]!["code"]!.GetValue<int>());
    }

    [Fact]
    public void PackageFindsTheServerThroughItsInfoFileAndCallsIt()
    {
        // No LANDENOR_PORT here: connect() reads the info file under APPDATA.
        var code = string.Join("\n",
            "import sys; sys.path.insert(0, sys.argv[1])",
            "import landenor as pm",
            "pm.connect()",
            "box = pm.create('box', name='crate', Width=1)",
            "print(pm.unwrap(box)['charts'])",
            "try: pm.unwrap(7)",
            "except pm.LandenorError as e: print(e)");
        // APPDATA points at the temporary folder where the constructor placed Landenor/api.json.
        // The port and token variables are set to empty, and the call must still succeed through
        // the file.
        var (exit, lines, error) = Python(new[] { "-c", code, PythonFolder },
            new() { ["APPDATA"] = dir, ["LANDENOR_PORT"] = "", ["LANDENOR_TOKEN"] = "" });
        Assert.True(exit == 0, error);
        // Width=1 passed to create arrives in the handler's params, and exactly one object was
        // made.
        Assert.Equal(new[] { "crate:{\"Width\":1}" }, made);
        // unwrap(box) prints 1, the charts value for id 1. unwrap(7) exceeds the one object made,
        // so it raises LandenorError carrying the handler's message.
        Assert.Equal(new[] { "1", "Object not found (give 'id' or 'name')." }, lines);
    }
}
