/*
 * Carries byte streams between editor sessions over a relay WebSocket. RelaySocket wraps one
 * ClientWebSocket: it lets one send run at a time, joins fragments into whole messages, and runs a
 * background loop that sends text pings and aborts the socket once nothing has arrived for too
 * long. On the guest side, RelayGuestLink reads binary messages as one continuous stream. On the
 * host side, RelayHost shares one socket among many guests: ReadLoop reads the guest id and kind
 * from the front of each binary frame, creates a GuestLink on an open frame and hands it to the
 * callback, queues data into that guest's channel, and completes the channel on a close frame.
 * OpenAsync reads the relay's JSON greeting for the code and token before it returns.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor.Online;

/// <summary>
/// Serializes operations on one relay WebSocket and keeps it alive.
/// One connected view corresponds to one socket ; operations are not reconnected transparently.
/// </summary>
internal sealed class RelaySocket : IDisposable
{
	/// <summary>
	/// Owned by this wrapper: Dispose aborts and disposes it.
	/// </summary>
	private readonly ClientWebSocket _socket;
	/// <summary>
	/// ClientWebSocket allows only one send at a time, so caller writes, keep-alive pings and the
	/// close frame all pass through this semaphore.
	/// </summary>
	private readonly SemaphoreSlim _sending = new(1, 1);
	/// <summary>
	/// Cancelled by Dispose, which ends pending sends, receives, semaphore waits and the keep-alive
	/// loop.
	/// </summary>
	private readonly CancellationTokenSource _stop = new();
	/// <summary>
	/// Tick count of the last received fragment; it is written by receivers and read by KeepAlive
	/// on other threads, hence the Interlocked access.
	/// </summary>
	private long _lastReceived = Environment.TickCount64;

	public RelaySocket(ClientWebSocket socket)
	{
		_socket = socket;
		// The keep-alive loop runs until Dispose cancels it or it aborts a silent socket.
		_ = Task.Run(KeepAlive);
	}

	public async Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type = WebSocketMessageType.Binary)
	{
		await _sending.WaitAsync(_stop.Token).ConfigureAwait(false);
		try
		{
			// endOfMessage is true, so each call sends exactly one whole WebSocket message.
			await _socket.SendAsync(data, type, true, _stop.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
		{
			// Socket failures reach callers as IOException, with the original exception kept as
			// the inner one.
			throw new IOException(Loc.L("connexion au relais perdue"), exception);
		}
		finally
		{
			// Released in finally, so a failed send does not block later senders.
			_sending.Release();
		}
	}

	/// <summary>Reads one complete message.</summary>
	public async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync()
	{
		// Fragments are read 64 KiB at a time and appended to the message stream.
		var buffer = new byte[64 * 1024];
		using var message = new MemoryStream();
		while (true)
		{
			ValueWebSocketReceiveResult result;
			try
			{
				result = await _socket.ReceiveAsync(buffer.AsMemory(), _stop.Token).ConfigureAwait(false);
			}
			catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
			{
				throw new IOException(Loc.L("connexion au relais perdue"), exception);
			}

			// Any received frame counts as a sign of life, close frames included, so this is
			// updated before the close check.
			Interlocked.Exchange(ref _lastReceived, Environment.TickCount64);
			if (result.MessageType == WebSocketMessageType.Close)
			{
				var status = _socket.CloseStatus;
				// When the peer gave no status, 1006 (abnormal closure in the WebSocket standard)
				// is reported.
				throw new RelayClosedException(status.HasValue ? (int)status.Value : 1006, Relay.Describe(status, _socket.CloseStatusDescription));
			}
			message.Write(buffer, 0, result.Count);
			// Messages larger than 1 GiB (1,073,741,824 bytes) are rejected.
			if (message.Length > 1024L * 1024 * 1024)
				throw new InvalidDataException(Loc.L("Message invalide."));
			// For example, reads of 65536, 65536 and 18928 bytes, where only the last has
			// EndOfMessage set, return one 150000-byte array.
			if (result.EndOfMessage) return (result.MessageType, message.ToArray());
		}
	}

	private async Task KeepAlive()
	{
		// Invisible application-level ping : Abort makes a blocked ReceiveAsync throw, which reduces silent breaks.
		byte[] ping = Encoding.ASCII.GetBytes("ping");
		try
		{
			while (!_stop.IsCancellationRequested)
			{
				await Task.Delay(Relay.PingEvery, _stop.Token).ConfigureAwait(false);
				// When nothing has arrived within DeadAfter, Abort makes a pending ReceiveAsync
				// fail; ReceiveAsync turns that failure into an IOException.
				if (Environment.TickCount64 - Interlocked.Read(ref _lastReceived) > Relay.DeadAfter.TotalMilliseconds)
				{
					_socket.Abort();
					return;
				}
				// Pings go out as text, and both RelayGuestLink and ReadLoop act only on binary
				// messages.
				await SendAsync(ping, WebSocketMessageType.Text).ConfigureAwait(false);
			}
		}
		catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
	}

	/// <summary>Sends the close frame, then waits briefly for the handshake.</summary>
	public async Task CloseAsync()
	{
		try
		{
			// A single 3-second budget covers the wait for the send lock, the close frame and the
			// handshake wait.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
			await _sending.WaitAsync(timeout.Token).ConfigureAwait(false);
			try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false); }
			finally { _sending.Release(); }
			// Polls every 20 ms until the socket leaves CloseSent or the budget runs out; the
			// listed exceptions are swallowed, so closing does not throw them.
			while (_socket.State == WebSocketState.CloseSent && !timeout.IsCancellationRequested)
				await Task.Delay(20, timeout.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
	}

	public void Dispose()
	{
		// Cancelling first frees anyone waiting on the send semaphore before the socket is torn
		// down.
		_stop.Cancel();
		_socket.Abort();
		_socket.Dispose();
	}
}

/// <summary>
/// View of the session in the guest client.
/// </summary>
internal sealed class RelayGuestLink : Link
{
	/// <summary>
	/// The only socket of this view; Dispose on the link disposes it.
	/// </summary>
	private RelaySocket _socket;
	/// <summary>
	/// The last binary message and how much of it has been consumed; when _offset equals its
	/// length, the next message must be read.
	/// </summary>
	private byte[] _current = [];
	private int _offset;

	public RelayGuestLink(RelaySocket socket)
	{
		_socket = socket;
	}

	public override string Address => Loc.L("relais");

	/// <summary>
	/// Fills the buffer across message boundaries. For example, with messages of 3 and 5 bytes, a
	/// 6-byte read copies 3, receives the next message, copies 3 more and leaves _offset at 3 of 5.
	/// </summary>
	public override async ValueTask ReadExactlyAsync(Memory<byte> buffer)
	{
		while (buffer.Length > 0)
		{
			if (_offset == _current.Length)
			{
				try
				{
					var (messageType, data) = await _socket.ReceiveAsync().ConfigureAwait(false);
					// Text messages leave _current exhausted, so the loop simply receives again;
					// an empty binary message has the same effect.
					if (messageType == WebSocketMessageType.Binary) { _current = data; _offset = 0; }
				}
				catch (RelayClosedException closed)
				{
					// A clean close of the session stream is the natural end of an export.
					throw closed.Code is 1000 or 4006 ? new EndOfStreamException(closed.Message) : closed;
				}
				continue;
			}
			int take = Math.Min(buffer.Length, _current.Length - _offset);
			_current.AsMemory(_offset, take).CopyTo(buffer);
			_offset += take;
			buffer = buffer[take..];
		}
	}

	/// <summary>
	/// Splits data into messages of at most 131072 bytes, so 300000 bytes go out as 131072, 131072
	/// and 37856. Empty data sends nothing.
	/// </summary>
	public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data)
	{
		for (int offset = 0; offset < data.Length; offset += 128 * 1024)
			await _socket.SendAsync(data.Slice(offset, Math.Min(128 * 1024, data.Length - offset)), WebSocketMessageType.Binary).ConfigureAwait(false);
	}

	/// <summary>
	/// Ending the view closes the whole socket.
	/// </summary>
	public override async ValueTask EndAsync() => await _socket.CloseAsync().ConfigureAwait(false);
	public override void Dispose() => _socket.Dispose();
}

/// <summary>
/// Host side of the relay : one socket, many silent views.
/// </summary>
internal sealed partial class RelayHost : IDisposable
{
	/// <summary>Reconnect before the relay gives the session up.</summary>
	private static readonly TimeSpan Grace = TimeSpan.FromSeconds(55);

	/// <summary>
	/// Each binary frame holds a 4-byte little-endian guest id, one of these kind bytes, then the
	/// payload.
	/// </summary>
	private const byte FrameData = 0;
	private const byte FrameOpened = 1;
	private const byte FrameClosed = 2;

	private readonly string _relay;
	private readonly Action<Link> _arrived;
	/// <summary>
	/// Null until ConnectAsync has read a valid greeting.
	/// </summary>
	private RelaySocket? _socket;
	/// <summary>
	/// Secret from the greeting; ConnectAsync passes it to the host URI together with Code, and
	/// both are null on the first connection.
	/// </summary>
	private string? _token;
	/// <summary>
	/// Set by CloseAsync or Dispose and read by ReadLoop on another thread.
	/// </summary>
	private volatile bool _stopped;

	/// <summary>One client per identifier assigned by the relay.</summary>
	private readonly Dictionary<uint, GuestLink> _guests = [];

	private RelayHost(string relay, Action<Link> arrived)
	{
		_relay = relay;
		_arrived = arrived;
	}

	public string? Code { get; private set; }
	public bool IsOnline { get; private set; }
	public string? Failure { get; private set; }

	/// <summary>
	/// Connection and greeting finish before this returns, so Code is already set for the caller.
	/// </summary>
	public static async Task<RelayHost> OpenAsync(string relay, Action<Link> arrived, CancellationToken cancel)
	{
		var host = new RelayHost(relay, arrived);
		await host.ConnectAsync(cancel).ConfigureAwait(false);
		_ = Task.Run(host.Run);
		return host;
	}

	private async Task ConnectAsync(CancellationToken cancel)
	{
		var socket = new RelaySocket(await Relay.ConnectAsync(Relay.HostUri(_relay, Code, _token), cancel).ConfigureAwait(false));
		try
		{
			// The relay answers its own greeting ; recover the code and the secret token.
			var (messageType, data) = await socket.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(15), cancel).ConfigureAwait(false);
			if (messageType != WebSocketMessageType.Text) throw new InvalidDataException(Loc.L("Réponse du relais illisible."));
			using var answer = JsonDocument.Parse(data);
			// A missing property throws KeyNotFoundException and a non-object root throws
			// InvalidOperationException; both become IOException.
			Code = answer.RootElement.GetProperty("code").GetString()!;
			_token = answer.RootElement.GetProperty("token").GetString()!;
		}
		catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or TimeoutException)
		{
			socket.Dispose();
			throw new IOException(Loc.L("Réponse du relais illisible."), exception);
		}
		catch
		{
			socket.Dispose();
			throw;
		}
		// Published only after the greeting is parsed.
		_socket = socket;
		IsOnline = true;
	}

	private async Task ReadLoop(RelaySocket socket)
	{
		while (!_stopped)
		{
			var (messageType, data) = await socket.ReceiveAsync().ConfigureAwait(false);
			// Text messages and frames shorter than the 5-byte header are ignored.
			if (messageType != WebSocketMessageType.Binary || data.Length < 5) continue;
			uint id = BinaryPrimitives.ReadUInt32LittleEndian(data);
			byte kind = data[4];
			GuestLink? guest;
			// The lookup takes the lock, but the dispatch below runs outside it.
			lock (_guests) _guests.TryGetValue(id, out guest);
			switch (kind)
			{
				case FrameData:
					// Data for an unknown id is dropped.
					guest?.Push(data[5..]);
					break;
				case FrameOpened:
					// A repeated open for a known id is ignored. The callback runs on the read
					// loop, so a slow callback delays every guest.
					if (guest is null)
					{
						guest = new GuestLink(this, id);
						lock (_guests) _guests[id] = guest;
						_arrived(guest);
					}
					break;
				case FrameClosed:
					// A null reason makes that guest's reader see EndOfStreamException rather than
					// IOException.
					guest?.Finish(null);
					lock (_guests) _guests.Remove(id);
					break;
			}
		}
	}

	/// <summary>Stops the readers of the views when the session is really over.</summary>
	private void CloseGuests(string reason)
	{
		GuestLink[] guests;
		// The guests are copied and cleared under the lock, then finished with the reason, so
		// their readers get an IOException.
		lock (_guests) { guests = [.. _guests.Values]; _guests.Clear(); }
		foreach (var guest in guests) guest.Finish(reason);
	}

	private async Task SendAsync(uint id, byte kind, ReadOnlyMemory<byte> data)
	{
		if (_socket is not { } socket || !IsOnline) throw new IOException(Loc.L("connexion au relais perdue"));
		// For example, a 10-byte payload for id 7 becomes a 15-byte frame that starts 07 00 00 00
		// followed by the kind byte.
		var frame = new byte[5 + data.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(frame, id);
		frame[4] = kind;
		data.CopyTo(frame.AsMemory(5));
		await socket.SendAsync(frame).ConfigureAwait(false);
	}

	/// <summary>Breaks the socket to test the reconnection.</summary>
	internal void Cut() => _socket?.Dispose();

	public async Task CloseAsync()
	{
		// Set first, so ReadLoop stops after the message it is handling.
		_stopped = true;
		if (_socket is { } socket)
		{
			await socket.CloseAsync().ConfigureAwait(false);
			socket.Dispose();
		}
		CloseGuests(Loc.L("session terminée"));
	}

	public void Dispose()
	{
		// Unlike CloseAsync, Dispose skips the close handshake.
		_stopped = true;
		_socket?.Dispose();
		CloseGuests(Loc.L("session terminée"));
	}

	/// <summary>One client seen through the relay. Peer death does not close the host socket.</summary>
	private sealed class GuestLink : Link
	{
		private RelayHost _relay;
		private uint _id;
		/// <summary>
		/// Unbounded, so Push from ReadLoop never waits; this view is its only reader.
		/// </summary>
		private readonly System.Threading.Channels.Channel<byte[]> _incoming;
		private byte[] _current = [];
		private int _offset;
		private string? _lost;
		/// <summary>
		/// 0 until a close frame has been claimed; Interlocked makes EndAsync and Dispose send at
		/// most one.
		/// </summary>
		private int _ended;

		public GuestLink(RelayHost relay, uint id)
		{
			_relay = relay;
			_id = id;
			_incoming = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
		}

		public override string Address => Loc.L("relais");

		/// <summary>
		/// After Finish completes the writer, TryWrite fails and late data is dropped.
		/// </summary>
		public void Push(byte[] data) => _incoming.Writer.TryWrite(data);

		public void Finish(string? reason)
		{
			// Stored before completion, so the reader sees the reason once WaitToReadAsync returns
			// false.
			_lost = reason;
			_incoming.Writer.TryComplete();
		}

		public override async ValueTask ReadExactlyAsync(Memory<byte> buffer)
		{
			while (buffer.Length > 0)
			{
				if (_offset == _current.Length)
				{
					// Returns false only after completion and once queued chunks are drained, so
					// pending data is read before the end is reported.
					if (!await _incoming.Reader.WaitToReadAsync().ConfigureAwait(false))
						throw _lost is null ? new EndOfStreamException() : new IOException(_lost);
					_incoming.Reader.TryRead(out var chunk);
					_current = chunk ?? [];
					_offset = 0;
					continue;
				}
				int take = Math.Min(buffer.Length, _current.Length - _offset);
				_current.AsMemory(_offset, take).CopyTo(buffer);
				_offset += take;
				buffer = buffer[take..];
			}
		}

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data)
		{
			for (int offset = 0; offset < data.Length; offset += 128 * 1024)
				await _relay.SendAsync(_id, FrameData, data.Slice(offset, Math.Min(128 * 1024, data.Length - offset))).ConfigureAwait(false);
		}

		public override async ValueTask EndAsync()
		{
			// The first of EndAsync or Dispose sends the close frame; the later one does nothing.
			if (Interlocked.Exchange(ref _ended, 1) == 0)
				await _relay.SendAsync(_id, FrameClosed, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
		}

		public override void Dispose()
		{
			if (Interlocked.Exchange(ref _ended, 1) == 0 && _relay.IsOnline)
				_ = _relay.SendAsync(_id, FrameClosed, ReadOnlyMemory<byte>.Empty).ContinueWith(static _ => { }, TaskScheduler.Default);
			Finish(null);
			// Taking the host's lock keeps this removal in step with ReadLoop; later frames for
			// this id are then dropped.
			lock (_relay._guests) _relay._guests.Remove(_id);
		}
	}
}

public sealed record SessionSnapshot(string ProjectName, byte[] ProjectZip, string Fingerprint);
public sealed record JoinRequest(int Id, string Name, string Address);
