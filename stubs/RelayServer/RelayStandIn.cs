/*
 * A relay for one session at a time on 127.0.0.1. Only the fixed code is served, and every host
 * connection is greeted with that same code and a fixed token. A newer host connection replaces
 * the older one as the receiver of guest frames. Frames meant for the host while none is connected
 * are dropped, not held.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace RelayServer;

/// <summary>
/// Stand-in for the NodeRunner Online relay, a small working relay on 127.0.0.1 (the real one is an outside server that cannot be had here). Written from what the
/// editor's relay client (Online/Relay.cs, RelaySocket.cs) sends and expects: a host opens
/// <c>/host</c> and is greeted with its code and token as text; a guest opens <c>/join/{code}</c>;
/// the host sees each guest as frames of a 4-byte id, a kind (0 data, 1 opened, 2 closed) and the data.
/// </summary>
public sealed class RelayStandIn : IDisposable
{
    public const string Code = "NRS-AB3K";

    private readonly HttpListener _listener = new();
    private readonly Dictionary<uint, Peer> _guests = [];
    private Peer? _host;
    private uint _nextId;

    public RelayStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"ws://127.0.0.1:{port}";
        _ = Task.Run(AcceptLoop);
    }

    public string Url { get; }

    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);
        public WebSocket Socket { get; } = socket;

        public async Task SendAsync(byte[] data, WebSocketMessageType type = WebSocketMessageType.Binary)
        {
            await _sending.WaitAsync();
            try { await Socket.SendAsync(data, type, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally { _sending.Release(); }
        }

        /// <summary>One whole message, or null once the other side closes.</summary>
        public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return (result.MessageType, message.ToArray());
                }
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { return null; }
        }

        public async Task CloseAsync(int code, string reason)
        {
            try { await Socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        }
    }

    private static byte[] Frame(uint id, byte kind, ReadOnlySpan<byte> data)
    {
        var frame = new byte[5 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, id);
        frame[4] = kind;
        data.CopyTo(frame.AsSpan(5));
        return frame;
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private async Task Serve(HttpListenerContext context)
    {
        string path = context.Request.Url!.AbsolutePath;
        if (!context.Request.IsWebSocketRequest || !(path == "/host" || path == "/join/" + Code))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        var peer = new Peer((await context.AcceptWebSocketAsync(null)).WebSocket);
        if (path == "/host")
        {
            _host = peer;
            await peer.SendAsync(Encoding.UTF8.GetBytes($"{{\"code\":\"{Code}\",\"token\":\"secret\"}}"), WebSocketMessageType.Text);
            while (await peer.ReceiveAsync() is var (type, data))
            {
                if (type != WebSocketMessageType.Binary || data.Length < 5) continue;
                Peer? guest;
                lock (_guests) _guests.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(data), out guest);
                if (guest is null) continue;
                if (data[4] == 0) await guest.SendAsync(data[5..]);
                else if (data[4] == 2) await guest.CloseAsync(4006, "closed by host");
            }
            return;
        }
        uint id;
        lock (_guests) _guests[id = ++_nextId] = peer;
        await (_host?.SendAsync(Frame(id, 1, [])) ?? Task.CompletedTask);
        while (await peer.ReceiveAsync() is var (kind, message))
            if (kind == WebSocketMessageType.Binary)
                await (_host?.SendAsync(Frame(id, 0, message)) ?? Task.CompletedTask);
        lock (_guests) _guests.Remove(id);
        await (_host?.SendAsync(Frame(id, 2, [])) ?? Task.CompletedTask);
        await peer.CloseAsync(1000, "bye");
    }

    public void Dispose() => _listener.Close();
}
