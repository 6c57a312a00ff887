using System.Net.WebSockets;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor.Online;

/// <summary>One of the ways two machines can be joined.</summary>
internal abstract class Link : IDisposable
{
    public abstract string Address { get; }
    /// <summary>
    /// Never returns short. Throws <see cref="EndOfStreamException"/> when the other side ends the link: that is a signal
    /// to stop, not something to retry.
    /// </summary>
    public abstract ValueTask ReadExactlyAsync(Memory<byte> buffer);
    public abstract ValueTask WriteAsync(ReadOnlyMemory<byte> data);
    /// <summary>No more will be written; what has been written still arrives. Throws once the link is gone.</summary>
    public abstract ValueTask EndAsync();
    public abstract void Dispose();
}

/// <summary>
/// A plain TCP connection. The framing is the protocol's business, not the link's.
/// </summary>
internal sealed class TcpLink : Link
{
    private readonly System.Net.Sockets.TcpClient _client;
    private readonly System.Net.Sockets.NetworkStream _stream;

    public TcpLink(System.Net.Sockets.TcpClient client)
    {
        _client = client;
        // Nagle is turned off so small edit messages leave at once instead of waiting to be
        // batched.
        _client.NoDelay = true;
        _stream = client.GetStream();
        // An IPv4 client on a dual-stack socket shows up as a mapped IPv6 address, so it is turned
        // back into plain IPv4 for display; no IP endpoint gives "?".
        Address = client.Client.RemoteEndPoint is System.Net.IPEndPoint endpoint ? endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4().ToString() : endpoint.Address.ToString() : "?";
    }

    public override string Address { get; }

    /// <inheritdoc/>
    public override async ValueTask ReadExactlyAsync(Memory<byte> buffer)
    {
        // Socket errors are rethrown as IOException, so callers deal with one kind of failure for
        // every link.
        try { await _stream.ReadExactlyAsync(buffer); }
        catch (System.Net.Sockets.SocketException error) { throw new IOException(error.Message, error); }
    }
    /// <inheritdoc/>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data)
    {
        try { await _stream.WriteAsync(data); }
        catch (System.Net.Sockets.SocketException error) { throw new IOException(error.Message, error); }
    }

    /// <inheritdoc/>
    public override async ValueTask EndAsync()
    {
        // Flushed before the send side is shut, so what was written still goes out ahead of the
        // end.
        await _stream.FlushAsync();
        try { _client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send); }
        catch (System.Net.Sockets.SocketException error) { throw new IOException(error.Message, error); }
    }

    /// <inheritdoc/>
    public override void Dispose() => _client.Dispose();
}

/// <summary>
/// The relay has refused the connection for being saturated, which is the free tier's cap reached rather than
/// anything wrong with the session, and worth saying so instead of the status code it came with.
/// </summary>
internal sealed class RelayBusyException(Exception? inner) : IOException(Loc.L("NodeRunner Online est saturé pour aujourd'hui (limite gratuite du relais atteinte). Réessayez demain ; sur un même réseau, « Réseau local seulement » ne passe pas par le relais."), inner);

/// <summary>The relay's end of the link. The code is its reason for ending it (<see cref="Relay"/>).</summary>
internal sealed class RelayClosedException(int code, string message) : IOException(message)
{
    public int Code { get; } = code;
    /// <summary>Ending it is not going to change, so retrying is not worth doing.</summary>
    public bool IsFinal => Code is Relay.Ended or Relay.RoomGone or Relay.Full;
}

/// <summary>
/// How the relay is reached. What identifies the host here is the code the host made up, and what identifies each
/// party is the token that went with it.
///
/// <para>
/// The close codes are in the application range (4000-4999), the one the relay answers in.
/// </para>
/// </summary>
internal static class Relay
{
    /// <summary>What the client and the relay have agreed on.</summary>
    public const string Protocol = "1";

    /// <summary>The host has gone, without ending it (which is <see cref="Ended"/>).</summary>
    public const int HostLost = 4001;
    /// <summary>The host ended the session, for good.</summary>
    public const int Ended = 4002;
    /// <summary>The host is away: reconnecting took too long.</summary>
    public const int HostAway = 4003;
    /// <summary>No session with that code. Most often because it has ended.</summary>
    public const int RoomGone = 4004;
    /// <summary>The party arrived again, and the earlier copy of it is the one that goes.</summary>
    public const int Replaced = 4005;
    /// <summary>The host ended the link, which is not the same as ending the session.</summary>
    public const int ClosedByHost = 4006;
    /// <summary>A message bigger than the relay takes.</summary>
    public const int TooBig = 4009;
    /// <summary>The relay is at its limit of sessions.</summary>
    public const int Full = 4029;

    /// <summary>A message may not be bigger than this.</summary>
    public const int Chunk = 128 * 1024;

    /// <summary>Why a session ended, from the close that ended it. Only the ones somebody can act on get their own words.</summary>
    public static string Describe(WebSocketCloseStatus? status, string description) => status switch
    {
        (WebSocketCloseStatus)TooBig => Loc.L("message trop gros pour le relais"),
        (WebSocketCloseStatus)Full => Loc.L("session complète"),
        (WebSocketCloseStatus)RoomGone => Loc.L("aucune session avec ce code (vérifiez le code, ou la session est terminée)"),
        (WebSocketCloseStatus)Ended => Loc.L("l'hôte a terminé la session"),
        (WebSocketCloseStatus)HostLost or (WebSocketCloseStatus)HostAway => Loc.L("l'hôte s'est déconnecté"),
        (WebSocketCloseStatus)Replaced => Loc.L("connexion remplacée"),
        (WebSocketCloseStatus)ClosedByHost => Loc.L("fermée par l'hôte"),
        _ => string.IsNullOrEmpty(description) ? Loc.L("connexion au relais fermée") : description,
    };

    /// <summary>How often to ping when nothing else has been sent. A relay lets a connection sit quiet only so long.</summary>
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(20);
    /// <summary>How long it can go quiet for before the link is taken not to be there.</summary>
    public static readonly TimeSpan DeadAfter = TimeSpan.FromSeconds(50);

    /// <summary>
    /// Says what is wrong when the relay cannot be reached, because the bare error it gives back is not a thing anyone can
    /// act on.
    /// </summary>
    public static async Task<ClientWebSocket> ConnectAsync(Uri uri, CancellationToken cancel)
    {
        var socket = new ClientWebSocket();
        // The built-in keep-alive is turned off; pings are sent on the PingEvery schedule instead,
        // and DeadAfter covers two and a half of those gaps.
        socket.Options.KeepAliveInterval = TimeSpan.Zero;
        socket.Options.SetRequestHeader("User-Agent", "NodeRunner");
        // Needed to read the HTTP status after a failed handshake.
        socket.Options.CollectHttpResponseDetails = true;
        try { await socket.ConnectAsync(uri, cancel); return socket; }
        catch (Exception error) when (error is WebSocketException or HttpRequestException)
        {
            // The number of relay sessions is capped, and an answer saying so is not the same thing as the address
            // being wrong.
            var status = socket.HttpStatusCode;
            socket.Dispose();
            // 429 and 503 mean the relay is saturated, not that the address is wrong.
            if (status is System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.ServiceUnavailable)
            {
                throw new RelayBusyException(error);
            }
            throw new IOException(Loc.L($"relais injoignable ({error.Message})"), error);
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>Where the host connects, with the code and token when it comes back to a session.</summary>
    public static Uri HostUri(string relay, string? code = null, string? token = null)
    {
        // A new host sends only the protocol version; a returning host also sends its code and
        // token, with a missing token sent as empty.
        var parameters = code is null
            ? $"?v={Protocol}"
            : $"?v={Protocol}&code={Uri.EscapeDataString(code)}&token={Uri.EscapeDataString(token ?? "")}";
        // A trailing slash on the relay address is trimmed so the path never has a double slash.
        return new Uri(relay.TrimEnd('/') + "/host" + parameters);
    }

    /// <summary>Where the editor joins a session.</summary>
    public static Uri JoinUri(string relay, string code) => new(relay.TrimEnd('/') + "/join/" + Uri.EscapeDataString(code) + $"?v={Protocol}");
}
