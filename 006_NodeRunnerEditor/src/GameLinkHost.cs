/*
 * Serves a minimal HTTP endpoint on loopback that the game-side ride polls with POST requests.
 * Each poll replaces the stored player list and stamps the poll time, and IsConnected and Players
 * measure against that time with a 2.5 second window. Editor threads queue teleport and restart
 * commands and publish a serialised preview under _lock. The accept loop hands each connection to
 * Serve, which reads one request, answers with a batch of JSON commands and closes. Start must run
 * before any poll is answered; Dispose cancels the loop and stops the listener.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NodeRunner.Editor;

// A served player's frame, decoded from the ride's request body. PreviewRevision is whichever
// placement preview the ride has already rendered, so the host does not have to send it that again.
public readonly record struct GameLinkPlayer(int ServerId, string Name, Vector3 Position,
    float Heading, Vector3 Camera, Vector3 Rotation, int PreviewRevision);

// The editor's loopback endpoint for the FiveM ride.
public sealed class GameLinkHost : IDisposable
{
    public const int DefaultPort = 47160;
    public const string Route = "/link";

    /// <summary>
    /// Cap of 1,048,576 bytes on both the header block and the declared body length; a request over
    /// it is answered 400.
    /// </summary>
    private const int MaxRequest = 1 << 20;

    /// <summary>
    /// A ride counts as connected while its last poll is younger than this, so it must poll more
    /// often than every 2.5 seconds or Players goes empty.
    /// </summary>
    private static readonly TimeSpan ConnectedFor = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Filled from any thread by Teleport and Restart, and drained in arrival order by Answer
    /// without taking _lock.
    /// </summary>
    private readonly ConcurrentQueue<JsonObject> _commands = new();
    private readonly object _lock = new();
    private IReadOnlyList<GameLinkPlayer> _players = [];
    private DateTime _lastPoll = DateTime.MinValue;
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// _preview and _previewRevision hold the published preview, while _sentRevision and _sentAt
    /// record the last one put into a reply; Answer compares them to decide whether to send it
    /// again.
    /// </summary>
    private string? _preview;
    private int _previewRevision;
    private int _sentRevision;
    private DateTime _sentAt;

    public int Port { get; private set; }

    public string? Error { get; private set; }

    public bool IsRunning => _listener != null;

    public bool IsConnected
    {
        get { lock (_lock) return DateTime.UtcNow - _lastPoll < ConnectedFor; }
    }

    public IReadOnlyList<GameLinkPlayer> Players
    {
        // Returns an empty list once polls stop, though _players keeps the last frame until the
        // next poll overwrites it.
        get { lock (_lock) return IsConnectedUnlocked() ? _players : []; }
    }

    private bool IsConnectedUnlocked() => DateTime.UtcNow - _lastPoll < ConnectedFor;

    // Port 0 takes any free port.
    public bool Start(int port = DefaultPort)
    {
        // A second call while running returns true and keeps the existing port, even if a
        // different one is asked for.
        if (_listener != null)
            return true;
        try
        {
            // The ride dials 127.0.0.1 and POSTs, so only loopback needs to answer.
            TcpListener listener = new(IPAddress.Loopback, port);
            listener.Start();
            _listener = listener;
            // Read back from the bound endpoint so that port 0 reports the port the system chose.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Error = null;
            _stop = new CancellationTokenSource();
            _ = Task.Run(() => AcceptLoop(listener, _stop.Token));
            return true;
        }
        catch (SocketException exception)
        {
            // On a bind failure such as a port in use, the message is kept and _listener stays
            // null, so IsRunning reads false.
            Error = exception.Message;
            return false;
        }
    }

    public void Dispose()
    {
        // Cancelling ends a pending accept and stopping the listener makes any further accept
        // throw; AcceptLoop returns on either exception.
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    public void Teleport(int player, Vector3 position, float heading)
    {
        _commands.Enqueue(new JsonObject
        {
            ["type"] = "teleport",
            ["player"] = player,
            ["x"] = position.X,
            ["y"] = position.Y,
            ["z"] = position.Z,
            ["h"] = heading,
        });
    }

    public void Restart(string resource)
    {
        // A name that fails the check is dropped without queuing anything.
        if (FiveMResource.IsValidName(resource))
            _commands.Enqueue(new JsonObject { ["type"] = "restart", ["resource"] = resource });
    }

    // Serialised once here so a repeated send does not re-walk the items.
    public void SetPreview(int revision, JsonArray items)
    {
        // The revision travels with the items so the ride can report back, as its pr field, which
        // preview it has rendered.
        string json = new JsonObject { ["type"] = "preview", ["player"] = -1, ["rev"] = revision, ["items"] = items }.ToJsonString();
        // The string and its revision change together under the lock, so Answer never pairs one
        // preview with another's revision.
        lock (_lock)
        {
            _preview = json;
            _previewRevision = revision;
        }
    }

    public static float HeadingFromYaw(float yaw)
    {
        // Radians to degrees, shifted by a quarter turn: yaw 0 gives -90, which the wrap below
        // turns into 270; yaw π/2 gives 0; yaw π gives 90.
        float degrees = yaw * 180f / MathF.PI - 90f;
        // The C# remainder keeps the sign of the dividend, so -450 becomes -90 here and then 270
        // on the next line.
        degrees %= 360f;
        return degrees < 0 ? degrees + 360f : degrees;
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Dispose stopped the listener, the loop is over
                return;
            }
            // Each connection gets its own task, so a slow ride does not hold up accepting the
            // next one.
            _ = Task.Run(() => Serve(client), stop);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // A caller that stops sending mid-request must not hold its ride's serving state forever.
                client.SendTimeout = client.ReceiveTimeout = 3000;
                NetworkStream stream = client.GetStream();
                (string status, string body) = await Answer(stream);
                byte[] content = Encoding.UTF8.GetBytes(body);
                // Every reply is framed by hand and closes the connection, so each poll comes in
                // on a fresh connection.
                string head =
                    $"HTTP/1.1 {status}\r\n" +
                    "Content-Type: application/json\r\n" +
                    $"Content-Length: {content.Length}\r\n" +
                    "Connection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(content);
            }
            catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // the ride went away mid-exchange
            }
        }
    }

    private async Task<(string Status, string Body)> Answer(NetworkStream stream)
    {
        // A null request means the peer closed early or went over MaxRequest; it is still answered
        // 400 if the socket can be written.
        if (await ReadRequest(stream) is not { } request)
            return ("400 Bad Request", "{}");
        (string requestLine, Dictionary<string, string> headers, string body) = request;
        // Browsers attach an Origin header to cross-origin requests, so refusing any request that
        // carries one keeps web pages from driving the endpoint; the ride's requests must leave it
        // out.
        if (headers.ContainsKey("origin"))
            return ("403 Forbidden", "{}");
        // The trailing space accepts only the exact path, so /links or /link?x gets a 404.
        if (!requestLine.StartsWith("POST /link ", StringComparison.Ordinal))
            return ("404 Not Found", "{}");
        // Parsed outside the lock; an unreadable body gives no players but still counts as a poll
        // below.
        IReadOnlyList<GameLinkPlayer> players = ReadPlayers(body);
        JsonArray commands = new();
        lock (_lock)
        {
            DateTime now = DateTime.UtcNow;
            _players = players;
            _lastPoll = now;
            // Also repeated to a ride that has not placed it yet.
            bool refresh = players.Any(p => p.PreviewRevision != _previewRevision) && now - _sentAt > TimeSpan.FromSeconds(1);
            if (_preview != null && (_sentRevision != _previewRevision || refresh))
            {
                // Parsed afresh because a JsonNode can have only one parent, and the reply array
                // takes ownership of the node it is given.
                commands.Add(JsonNode.Parse(_preview)!);
                (_sentRevision, _sentAt) = (_previewRevision, now);
            }
        }
        // At most 64 commands go out per reply, the preview included; the rest stay queued for the
        // next poll.
        while (commands.Count < 64 && _commands.TryDequeue(out JsonObject? command))
            commands.Add(command);
        return ("200 OK", new JsonObject { ["v"] = 4, ["commands"] = commands }.ToJsonString());
    }

    // Reads just enough HTTP/1.1 for one request: the request line, the headers, and a body of the declared length.
    private static async Task<(string Request, Dictionary<string, string> Headers, string Body)?> ReadRequest(NetworkStream stream)
    {
        byte[] buffer = new byte[8192];
        MemoryStream data = new();
        int headersEnd = -1;
        while (headersEnd < 0)
        {
            // Reading stops with a failure if the peer closes before the blank line, or if the
            // headers exceed MaxRequest.
            int read = await stream.ReadAsync(buffer);
            if (read <= 0 || data.Length + read > MaxRequest)
                return null;
            data.Write(buffer, 0, read);
            // The whole buffer is scanned again after each read, so a CRLF,CRLF split across two
            // reads is still found.
            headersEnd = IndexOfBlankLine(data.GetBuffer(), (int)data.Length);
        }

        string head = Encoding.ASCII.GetString(data.GetBuffer(), 0, headersEnd);
        string[] lines = head.Split("\r\n");
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int separator = line.IndexOf(':');
            if (separator > 0)
                headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        // NumberStyles.None takes plain digits only, so a sign, spaces or a missing header all
        // give length 0.
        int length = headers.TryGetValue("content-length", out string? declared)
            && int.TryParse(declared, NumberStyles.None, CultureInfo.InvariantCulture, out int declaredLength) ? declaredLength : 0;
        if (length < 0 || length > MaxRequest)
            return null;
        // Skips the four CRLF,CRLF bytes: with headersEnd 100 and length 50 the body is bytes 104
        // to 153, and reading goes on until at least 154 bytes are held.
        int bodyStart = headersEnd + 4;
        while (data.Length - bodyStart < length)
        {
            int read = await stream.ReadAsync(buffer);
            if (read <= 0)
                return null;
            data.Write(buffer, 0, read);
        }
        // Any bytes past the declared length that arrived with the last read are ignored.
        string body = Encoding.UTF8.GetString(data.GetBuffer(), bodyStart, length);
        return (lines[0], headers, body);
    }

    // End of the header block: CRLF,CRLF.
    private static int IndexOfBlankLine(byte[] data, int length)
    {
        // The bound keeps i + 3 inside the written data; the result is the index of the first CR.
        for (int i = 0; i + 3 < length; i++)
            if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                return i;
        return -1;
    }

    // Every field defaults when it is missing or not a number.
    public static IReadOnlyList<GameLinkPlayer> ReadPlayers(string body)
    {
        List<GameLinkPlayer> players = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // A body without a players array gives an empty list, and non-object entries are
            // skipped, so list positions need not match the request.
            if (!document.RootElement.TryGetProperty("players", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                return players;
            foreach (JsonElement item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                // id and pr pass through float and are truncated, so 3.9 becomes 3; a missing or
                // non-string name becomes empty.
                players.Add(new GameLinkPlayer(
                    (int)Number(item, "id"),
                    item.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? "" : "",
                    new Vector3(Number(item, "x"), Number(item, "y"), Number(item, "z")),
                    Number(item, "h"),
                    new Vector3(Number(item, "cx"), Number(item, "cy"), Number(item, "cz")),
                    new Vector3(Number(item, "rx"), Number(item, "ry"), Number(item, "rz")),
                    (int)Number(item, "pr")));
            }
        }
        catch (JsonException)
        {
        }
        return players;
    }

    /// <summary>
    /// Doubles are narrowed to float.
    /// </summary>
    private static float Number(JsonElement item, string name)
        => item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out double number) && double.IsFinite(number) ? (float)number : 0f;
}
