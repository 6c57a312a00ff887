using System.Buffers.Binary;
using System.Text;
using System.Threading.Channels;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor.Online;

/// <summary>
/// One end of a session link, framed into messages: a type byte, the length as four bytes (little
/// endian), then the data. Reading runs on its own task and hands each message to
/// <c>received</c>; sends queue up and leave in order. <c>closed</c> is called once, when the
/// link ends for whatever reason.
/// </summary>
internal sealed class Connection : IDisposable
{
    /// <summary>A message may not be longer than this (a project archive travels in one).</summary>
    public const int MaxMessage = 1 << 30;

    private readonly Link _link;
    private readonly Action<Connection, MessageType, byte[]> _received;
    private readonly Action<Connection, string> _closed;
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private int _closedOnce;
    private volatile bool _heard;

    /// <param name="helloWithin">When set, the link is closed unless a first message arrives within it.</param>
    public Connection(Link link, int id, Action<Connection, MessageType, byte[]> received,
        Action<Connection, string> closed, TimeSpan? helloWithin)
    {
        _link = link;
        Id = id;
        _received = received;
        _closed = closed;
        _ = Task.Run(ReadLoop);
        _ = Task.Run(WriteLoop);
        if (helloWithin is { } within)
            _ = Task.Delay(within).ContinueWith(_ =>
            {
                if (!_heard) Close(Loc.L("pas de présentation"));
            }, TaskScheduler.Default);
    }

    public int Id { get; }
    public string Address => _link.Address;

    /// <summary>The name the host knows this guest by; empty until its Hello.</summary>
    public string Name { get; set; } = "";

    /// <summary>The key a dropped guest comes back with.</summary>
    public string RejoinKey { get; set; } = "";

    /// <summary>Accepted into the session by the host.</summary>
    public bool Accepted { get; set; }

    /// <summary>The link ended in a way that retrying cannot change.</summary>
    public bool IsFinal { get; private set; }

    public void Send(MessageType type, byte[] data) => Send(type, w => w.Write(data), data.Length);

    /// <summary>Sends one message written by <paramref name="write"/>; <paramref name="size"/> only presizes the buffer.</summary>
    public void Send(MessageType type, Action<BinaryWriter> write, long size = 256)
    {
        var stream = new MemoryStream((int)Math.Clamp(size + 5, 16, MaxMessage));
        using (var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            w.Write((byte)type);
            w.Write(0);
            write(w);
        }
        var frame = stream.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), frame.Length - 5);
        _outgoing.Writer.TryWrite(frame);
    }

    /// <summary>What has been sent still leaves, then the link is ended.</summary>
    public void CloseAfterSending() => _outgoing.Writer.TryComplete();

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var frame in _outgoing.Reader.ReadAllAsync())
                await _link.WriteAsync(frame);
            await _link.EndAsync();
            // The other side answers the end by closing; one that does not is cut after a while.
            await Task.Delay(TimeSpan.FromSeconds(5));
            Close(Loc.L("connexion fermée"));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Close(ex.Message);
        }
    }

    private async Task ReadLoop()
    {
        var header = new byte[5];
        try
        {
            while (true)
            {
                await _link.ReadExactlyAsync(header);
                var type = (MessageType)header[0];
                int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
                // Closed is the endpoint's own signal, never a message on the wire.
                if (type == MessageType.Closed || !Enum.IsDefined(type) || length is < 0 or > MaxMessage)
                    throw new InvalidDataException(Loc.L("Message invalide."));
                var data = new byte[length];
                await _link.ReadExactlyAsync(data);
                _heard = true;
                _received(this, type, data);
            }
        }
        catch (EndOfStreamException)
        {
            Close(Loc.L("connexion fermée"));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException or InvalidOperationException)
        {
            if (ex is RelayClosedException { IsFinal: true }) IsFinal = true;
            Close(ex.Message);
        }
    }

    private void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closedOnce, 1) != 0) return;
        _outgoing.Writer.TryComplete();
        _link.Dispose();
        _closed(this, reason);
    }

    public void Dispose() => Close(Loc.L("connexion fermée"));
}

/// <summary>The binary body of a session message: built with a writer, read back with a reader.</summary>
internal static class Payload
{
    public static byte[] Build(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            write(w);
        return stream.ToArray();
    }

    public static BinaryReader Reader(byte[] data) => new(new MemoryStream(data, writable: false), Encoding.UTF8);

    /// <summary>A byte block, its length first.</summary>
    public static void WriteBytes(BinaryWriter w, byte[] data)
    {
        w.Write(data.Length);
        w.Write(data);
    }

    public static byte[] ReadBytes(BinaryReader r)
    {
        int length = r.ReadInt32();
        // A length past what is left is refused before anything is allocated.
        if (length < 0 || length > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException(Loc.L("Message invalide."));
        return r.ReadBytes(length);
    }
}
