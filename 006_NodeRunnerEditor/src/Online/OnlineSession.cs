using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor.Online;

/// <summary>
/// Une session de travail à plusieurs. L'hôte ouvre un port, les invités s'y connectent :
/// tout le monde travaille sur la même carte, et chaque modification passe par l'hôte
/// pour que tout le monde reste identique.
///
/// Comment ça fonctionne : les transformations se transmettent à l'identique (un
/// déplacement envoie la nouvelle position, pas une distance), et chacune dit en plus
/// quelle position elle écrase. Un invité n'applique donc jamais sans que l'hôte confirme
/// que sa version correspond à la même position : sinon il recharge celle de l'hôte
/// plutôt que d'empiler les modifications sur sa propre version.
/// </summary>
public sealed class OnlineSession : IDisposable
{
    public const int ProtocolVersion = 4;
    public const int DefaultPort = 47800;

    /// <summary>Joueurs qui peuvent être connectés en même temps, l'hôte compris.</summary>
    public const int MaxParticipants = 5;
    private const int MaxWaiting = 8;
    public static readonly TimeSpan ReconnectFor = TimeSpan.FromSeconds(90);

    private readonly IOnlineDocument _doc;
    private readonly ConcurrentQueue<(Connection? From, MessageType Type, byte[] Data)> _incoming = new();
    private readonly List<Connection> _connections = [];
    private readonly List<(string By, byte[] Message)> _log = [];
    private readonly List<(string By, byte[] Message)> _redoLog = [];
    private readonly List<JoinRequest> _joinRequests = [];
    private readonly Dictionary<string, string> _rejoinKeys = [];
    private readonly Dictionary<int, int> _welcomeOffsets = [];
    private string _rejoinKey = "";
    private string _address = "";
    private Dictionary<string, byte[]> _presence = new();
    private Dictionary<string, byte[]> _cameras = new();
    private TcpListener? _listener;
    private RelayHost? _relay;
    private string? _relayUrl;
    private string? _code;
    private string? _failure;
    private bool _reconnecting;
    private DateTime _reconnectUntil;
    private DateTime _nextAttempt;
    private Connection? _host;
    private SessionSnapshot? _snapshot;
    private object? _library;
    private (string By, byte[] Message)[] _welcomeLog = [];
    private int _opCount;   // modifications appliquées, dans l'ordre
    private int _pending;   // modifications envoyées que l'hôte n'a pas encore confirmées
    private bool _loading;
    private bool _diverged;
    private bool _applying;
    private int _nextId;

    private OnlineSession(IOnlineDocument doc, SessionRole role, string name, string appVersion)
    {
        _doc = doc;
        Role = role;
        Name = name;
        AppVersion = appVersion;
        Participants = new[] { name };
        doc.History.Added += OnAdded;
        doc.History.Undone += OnUndone;
        doc.History.Redone += OnRedone;
    }

    /// <summary>Délai laissé à une connexion entrante pour se présenter.</summary>
    internal TimeSpan HelloWithin { get; set; } = TimeSpan.FromSeconds(10);

    public SessionRole Role { get; }
    public string Name { get; private set; }
    public string AppVersion { get; }
    public string Status { get; private set; } = "";

    /// <summary>Port d'écoute de l'hôte (inutile avec un relais).</summary>
    public int Port { get; private set; }

    public IReadOnlyList<string> Participants { get; private set; }
    public IReadOnlyList<JoinRequest> JoinRequests => _joinRequests;
    public string? EndReason { get; private set; }
    public bool IsOver => EndReason != null;

    /// <summary>Vrai tant que l'invité n'a pas reconstruit la carte de l'hôte.</summary>
    public bool IsLoading => _loading || _reconnecting || (Role == SessionRole.Guest && _snapshot == null);

    public bool ViaRelay => _relayUrl != null;
    public string? Code => _relay?.Code ?? _code;
    public bool IsReconnecting => _reconnecting || (Role == SessionRole.Host && _relay is { IsOnline: false });
    public int ChangeCount => _opCount;

    /// <summary>Où chaque participant pointe, repère posé compris, n'importe quel onglet.</summary>
    public IReadOnlyDictionary<string, byte[]> Presence => _presence;
    public int PresenceVersion { get; private set; }

    /// <summary>Caméra de chaque participant, encodée par <see cref="OnlineViews"/>.</summary>
    public IReadOnlyDictionary<string, byte[]> Cameras => _cameras;

    /// <summary>
    /// Ouvre une session pour l'hôte. Le port choisi est le premier libre à partir de
    /// celui demandé : ouvrir deux sessions à la suite ne doit pas échouer sans raison.
    /// </summary>
    public static OnlineSession Host(IOnlineDocument doc, string name, string appVersion,
        SessionSnapshot snapshot, int port = DefaultPort)
    {
        var session = new OnlineSession(doc, SessionRole.Host, name, appVersion)
        {
            _snapshot = snapshot,
            _library = doc.Context?.Library,
        };
        Exception? lastError = null;
        // Up to ten ports are tried: from 47800, the last is 47809.
        for (int candidate = port; candidate < port + 10; candidate++)
        {
            var listener = new TcpListener(IPAddress.IPv6Any, candidate);
            try
            {
                listener.Server.DualMode = true;   // le même port pour IPv4 et IPv6
                listener.Start();
                session._listener = listener;
                session.Port = candidate;
                break;
            }
            catch (SocketException ex)
            {
                // The listener is stopped on failure so the port it tried is released.
                listener.Stop();
                lastError = ex;
            }
        }
        if (session._listener == null)
        {
            session.Dispose();
            throw new IOException(Loc.L($"Aucun port libre ({port} à {port + 9}) : {lastError?.Message}"));
        }
        session.Status = Loc.L($"Session ouverte (port {session.Port})");
        _ = Task.Run(session.AcceptLoop);
        return session;
    }

    /// <summary>
    /// Ouvre une session pour l'hôte via un relais : aucun port à ouvrir, le chiffre se
    /// transmet à la voix. Les invités qui se connectent passent par l'accueil habituel.
    /// </summary>
    public static OnlineSession HostOnRelay(IOnlineDocument doc, string name, string appVersion,
        SessionSnapshot snapshot, string relayUrl)
    {
        var session = new OnlineSession(doc, SessionRole.Host, name, appVersion)
        {
            _snapshot = snapshot,
            _library = doc.Context?.Library,
            _relayUrl = relayUrl,
            Status = Loc.L("Connexion au relais..."),
        };
        _ = Task.Run(async () =>
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var relay = await RelayHost.OpenAsync(relayUrl, session.Arrived, timeout.Token);
                // If the session ended while the relay was opening, the relay is closed instead of
                // kept.
                if (session.IsOver) await relay.CloseAsync();
                else session._relay = relay;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
            {
                session._failure = ex is OperationCanceledException ? Loc.L("le relais ne répond pas") : ex.Message;
            }
        });
        return session;
    }

    private void Arrived(Link link)
    {
        lock (_connections)
        {
            // No more than 8 connections may wait unaccepted; further arrivals are closed at once.
            if (_connections.Count(c => !c.Accepted) >= MaxWaiting)
            {
                link.Dispose();
                return;
            }
            _connections.Add(new Connection(link, Interlocked.Increment(ref _nextId), Received, Closed,
                HelloWithin));
        }
    }

    /// <summary>
    /// Sort un code de session de ce qui est écrit : le chiffre NRS-XXXX, avec ou sans
    /// préfixe. Une adresse IP:port n'en est pas un.
    /// </summary>
    public static string? ParseCode(string text)
    {
        // Separators are stripped first: "nrs-ab3k" and "NRS AB3K" both become "NRSAB3K".
        var code = new string(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (code.StartsWith("NRS", StringComparison.Ordinal) && code.Length == 7)
            code = code[3..];
        else if (code.Length != 4 || text.Contains('.') || text.Contains(':'))
            return null;
        return code.All(c => c is >= '2' and <= '9' or >= 'A' and <= 'Z' && c is not ('I' or 'O'))
            ? "NRS-" + code : null;
    }

    /// <summary>
    /// Rejoint la session de l'hôte. La connexion se fait en arrière-plan : l'application
    /// reste fluide.
    /// Sans <paramref name="relayUrl"/>, l'adresse peut être un nom d'hôte ou une IP,
    /// avec ou sans port (défaut 47800).
    /// </summary>
    public static OnlineSession Join(IOnlineDocument doc, string name, string appVersion, string address,
        string? relayUrl = null)
    {
        var session = new OnlineSession(doc, SessionRole.Guest, name, appVersion) { _address = address.Trim() };
        if (relayUrl != null && ParseCode(address) is { } code)
        {
            session._relayUrl = relayUrl;
            session._code = code;
        }
        session.Status = session._code != null ? Loc.L($"Connexion à la session {session._code}...") : Loc.L($"Connexion à {address}...");
        session.Connect();
        return session;
    }

    private void Connect()
    {
        string? relay = _relayUrl, code = _code;
        string address = _address;
        string name = Name, appVersion = AppVersion, key = _rejoinKey, signature = _doc.Codecs.Signature;
        _ = Task.Run(async () =>
        {
            Link link;
            Connection host;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                if (relay != null)
                    link = new RelayGuestLink(new RelaySocket(await Relay.ConnectAsync(Relay.JoinUri(relay, code!), timeout.Token)));
                else
                {
                    var (host2, port) = ParseAddress(address);
                    var client = new TcpClient(AddressFamily.InterNetworkV6) { Client = { DualMode = true } };
                    try { await client.ConnectAsync(host2, port, timeout.Token); }
                    catch { client.Dispose(); throw; }
                    link = new TcpLink(client);
                }
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException or IOException)
            {
                // A failed connect is reported as a Closed-type message with no connection, so
                // Update handles it on the main thread.
                _incoming.Enqueue((null, 0,
                    Encoding.UTF8.GetBytes(ex is OperationCanceledException ? Loc.L("l'hôte ne répond pas") : ex.Message)));
                return;
            }
            host = new Connection(link, 0, Received, Closed, null);
            _host = host;
            host.Send(MessageType.Hello, Payload.Build(w =>
            {
                w.Write(ProtocolVersion);
                w.Write(appVersion);
                w.Write(signature);
                w.Write(name);
                w.Write(key);
            }));
        });
    }

    /// <summary>
    /// Lit l'adresse écrite : <c>hôte</c>, <c>hôte:port</c>, <c>IP</c> ou <c>IP:port</c>.
    /// Les noms (sans chiffre, donc pas une IPv6) sont acceptés.
    /// </summary>
    public static (string Host, int Port) ParseAddress(string address)
    {
        address = address.Trim();
        if (IPEndPoint.TryParse(address, out var endpoint)
            && (endpoint.Port != 0 || !address.Contains(':') || address.Count(c => c == ':') > 1))
            return (endpoint.Address.ToString(), endpoint.Port == 0 ? DefaultPort : endpoint.Port);

        int colon = address.LastIndexOf(':');
        // Ports outside 1 to 65535 are treated as part of the name.
        if (colon > 0 && int.TryParse(address[(colon + 1)..], out int port) && port is > 0 and < 65536)
            return (address[..colon], port);
        return (address, DefaultPort);
    }

    /// <summary>Adresses IPv4 que d'autres machines peuvent utiliser pour rejoindre.</summary>
    public static IReadOnlyList<string> LocalAddresses()
    {
        try
        {
            var addresses = new List<string>();
            addresses.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                    && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.Address.ToString())
                .Distinct());
            return addresses;
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<string>();
        }
    }

    private async Task AcceptLoop()
    {
        while (_listener is { } listener)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            { break; }
            Arrived(new TcpLink(client));
        }
    }

    // Les rappels des connexions sont appelés depuis leur tâche de lecture :
    // on les remet dans l'ordre du thread principal avant de toucher au document.
    private void Received(Connection connection, MessageType type, byte[] data)
        => _incoming.Enqueue((connection, type, data));

    private void Closed(Connection connection, string reason)
        => _incoming.Enqueue((connection, MessageType.Closed, Encoding.UTF8.GetBytes(reason)));

    /// <summary>À appeler chaque image : applique les messages reçus dans l'ordre.</summary>
    public void Update()
    {
        if (IsOver) return;
        string? failure = _failure ?? _relay?.Failure;
        if (failure != null)
        {
            End(Loc.L($"Relais : {failure}. Session terminée."));
            return;
        }
        if (_reconnecting && _host == null && DateTime.UtcNow >= _nextAttempt)
        {
            // MaxValue stops a second attempt until the next Closed message sets a new retry time
            // 2 seconds ahead.
            _nextAttempt = DateTime.MaxValue;
            Connect();
        }
        // A guest gets its library reference only after loading, so the check is skipped until
        // then.
        if (Role == SessionRole.Host || (_library != null && !_loading))
        {
            // The session is tied to one loaded map: if the document's library object changes, the
            // host and guest can no longer share positions.
            if (!ReferenceEquals(_doc.Context?.Library, _library))
            {
                End(Loc.L("La carte a été rechargée : session terminée."));
                return;
            }
        }
        if (_loading)
        {
            if (!_doc.IsReady) return;
            FinishLoading();
            if (IsOver) return;
        }
        // Messages stay queued while loading so none are applied to a map that is still being
        // replaced.
        while (!IsOver && !_loading && _incoming.TryDequeue(out var next))
        {
            try
            {
                // Hosts always receive messages with a connection; a null sender only comes from a
                // guest's failed connect.
                if (Role == SessionRole.Host) HandleAsHost(next.From!, next.Type, next.Data);
                else HandleAsGuest(next.From, next.Type, next.Data);
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException
                                          or InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                // Un message mal formé ne doit pas faire tomber l'application.
                if (Role == SessionRole.Host)
                    Drop(next.From!, Loc.L($"message illisible ({ex.Message})"));
                else
                    End(Loc.L($"Désynchronisé de l'hôte ({ex.Message}) : rejoignez à nouveau la session."));
            }
        }
    }

    // ------------------------------------------------------------------
    //  Côté hôte
    // ------------------------------------------------------------------

    private Connection[] Guests()
    {
        lock (_connections)
            return [.. _connections.Where(c => c.Accepted)];
    }

    private void Broadcast(MessageType type, byte[] data, Connection? except = null)
    {
        foreach (var connection in Guests())
            if (!ReferenceEquals(connection, except)) connection.Send(type, data);
    }

    private void HandleAsHost(Connection connection, MessageType type, byte[] data)
    {
        if (type == MessageType.Closed) { Drop(connection, null); return; }
        using var r = Payload.Reader(data);

        if (!connection.Accepted)
        {
            // A connection that already sent a Hello has a name and is waiting for the host, so
            // further messages before acceptance are ignored.
            if (type == MessageType.Hello && connection.Name.Length == 0) OnHello(connection, r);
            return;
        }
        switch (type)
        {
            case MessageType.Edit:
                OnGuestEdit(connection, r.ReadInt32(), Payload.ReadBytes(r));
                break;

            case MessageType.UndoRequest:
            case MessageType.RedoRequest:
            {
                bool undo = type == MessageType.UndoRequest;
                int seen = r.ReadInt32();
                // A stale request is ignored rather than rejected: the guest's position is already
                // out of date and the next broadcast brings it forward.
                if (seen + _welcomeOffsets.GetValueOrDefault(connection.Id) != _opCount
                    || !(undo ? _doc.History.CanUndo : _doc.History.CanRedo))
                    return;   // l'invité recevra sous peu l'état à jour
                var edit = Run(() => undo ? _doc.History.Undo() : _doc.History.Redo());
                if (edit is null) return;
                // The message logs mirror the undo stack: undo moves the last log entry to the
                // redo log, redo moves it back, so a Welcome replays only what is still applied.
                MoveLast(undo ? _log : _redoLog, undo ? _redoLog : _log);
                _opCount++;
                Broadcast(undo ? MessageType.Undo : MessageType.Redo,
                    Payload.Build(w => w.Write(connection.Name)));
                _doc.Applied(edit, connection.Name, undo ? SessionAction.Undo : SessionAction.Redo);
                break;
            }
            case MessageType.Presence:
                SetPresence(connection.Name, data);
                break;
            case MessageType.Camera:
            {
                int size = data.Length;
                // Cameras are capped at 256 bytes; an empty one would mean removal, so it is
                // ignored here.
                if (size > 0 && size <= 256)
                {
                    _cameras[connection.Name] = data;
                    Broadcast(MessageType.Camera, CameraMessage(connection.Name, data), except: connection);
                }
                break;
            }
            case MessageType.Bye:
                // Quitté pour de bon, avec son accord explicite : la place est libérée tout de suite.
                _rejoinKeys.Remove(connection.RejoinKey);
                Drop(connection, null);
                break;
        }
    }

    private void OnHello(Connection connection, BinaryReader r)
    {
        int protocol = r.ReadInt32();
        string appVersion = r.ReadString();
        string signature = r.ReadString();
        string name = CleanName(r.ReadString());
        // A mismatched protocol may lay out Hello differently, so the key is only read when the
        // version matches.
        string key = protocol == ProtocolVersion ? r.ReadString() : "";

        string? refusal;
        if (protocol != ProtocolVersion || appVersion != AppVersion || signature != _doc.Codecs.Signature)
            refusal = Loc.L($"Versions différentes : l'hôte a NodeRunner {AppVersion}, vous avez {appVersion}. Installez la même version.");
        else if (Guests().Length + 1 + _joinRequests.Count >= MaxParticipants)
            refusal = Loc.L($"Session complète ({MaxParticipants} personnes maximum).");
        else
            refusal = null;

        // Un invité qui revient prend la place de la connexion tombée : l'accord qu'il
        // avait déjà donné vaut encore, pas de nouvelle demande. Son ancienne connexion,
        // si elle traîne encore, est fermée sans bruit.
        if (key.Length > 0 && _rejoinKeys.TryGetValue(key, out var rejoinName)
            && protocol == ProtocolVersion && appVersion == AppVersion && signature == _doc.Codecs.Signature)
        {
            // The dropped connection of a returning guest is closed quietly so no departure notice
            // or empty presence follows the reconnection.
            foreach (var old in Guests().Where(g => g.RejoinKey == key)) Drop(old, null, quiet: true);
            connection.Name = rejoinName;
            connection.RejoinKey = key;
            connection.Accepted = true;
            // Accepting or re-admitting a guest clears redo on both sides, since the Welcome
            // replays only _log and a redo stack the guest never saw cannot be shared.
            _doc.History.ClearRedo();
            _redoLog.Clear();
            SendWelcome(connection, withProject: false);
            UpdateParticipants();
            connection.Send(MessageType.Presence, PresenceMessage());
            SendCameras(connection);
            _doc.Notify(Loc.L($"{rejoinName} s'est reconnecté."), false);
            return;
        }

        if (refusal != null)
        {
            connection.Send(MessageType.Refused, Payload.Build(w => w.Write(refusal)));
            connection.CloseAfterSending();
            return;
        }

        // L'invité attend l'accord de l'hôte, sans pouvoir rien faire d'ici là.
        var taken = Participants.Concat(_joinRequests.Select(j => j.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string asked = name;
        for (int copy = 2; taken.Contains(asked); copy++)
            asked = $"{name} ({copy})";
        connection.Name = asked;
        _joinRequests.Add(new JoinRequest(connection.Id, asked, connection.Address));
        _doc.Notify(Loc.L($"{asked} veut rejoindre la session."), false);
    }

    /// <summary>Demande confirmée par l'hôte : l'invité charge la carte.</summary>
    public void Accept(JoinRequest request)
    {
        _joinRequests.Remove(request);
        var connection = Find(request.Id);
        if (connection == null || Role != SessionRole.Host) return;
        connection.Accepted = true;
        connection.RejoinKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        _rejoinKeys[connection.RejoinKey] = connection.Name;
        _doc.History.ClearRedo();
        _redoLog.Clear();
        SendWelcome(connection, withProject: true);
        UpdateParticipants();
        connection.Send(MessageType.Presence, PresenceMessage());
        SendCameras(connection);
        _doc.Notify(Loc.L($"{request.Name} a rejoint la session."), false);
    }

    /// <summary>Demande refusée par l'hôte : l'invité est fermé avec la raison.</summary>
    public void Refuse(JoinRequest request)
    {
        _joinRequests.Remove(request);
        if (Find(request.Id) is { } connection)
        {
            connection.Send(MessageType.Refused, Payload.Build(w => w.Write(Loc.L("L'hôte a refusé votre demande."))));
            connection.CloseAfterSending();
        }
    }

    private Connection? Find(int id)
    {
        lock (_connections)
            return _connections.Find(c => c.Id == id);
    }

    private void SendWelcome(Connection connection, bool withProject)
    {
        var snapshot = _snapshot!;
        // The guest counts from _log.Count after replay; the gap to the host's counter is kept.
        _welcomeOffsets[connection.Id] = _opCount - _log.Count;
        // The size only presizes the buffer: 1024 covers the fixed fields, and per entry 12 bytes
        // plus the message plus up to 3 UTF-8 bytes per name character.
        long size = 1024 + (withProject ? snapshot.ProjectZip.Length : 0) + _log.Sum(e => 12L + e.Message.Length + 3 * e.By.Length);
        connection.Send(MessageType.Welcome, w =>
        {
            w.Write(connection.Name);
            w.Write(connection.RejoinKey);
            w.Write(snapshot.ProjectName);
            w.Write(snapshot.Fingerprint);
            w.Write(withProject);
            if (withProject) Payload.WriteBytes(w, snapshot.ProjectZip);
            w.Write(_log.Count);
            foreach (var (by, message) in _log)
            {
                w.Write(by);
                Payload.WriteBytes(w, message);
            }
        }, size);
    }

    private void OnGuestEdit(Connection connection, int seen, byte[] message)
    {
        // The host only accepts an edit built on exactly its current position; one op behind is
        // enough to force the guest to reload.
        if (seen + _welcomeOffsets.GetValueOrDefault(connection.Id) != _opCount)
        {
            // Un autre message est passé entre-temps : l'invité doit d'abord le recevoir,
            // sinon il appliquerait sa modification sur une carte qui n'est plus la bonne.
            Resync(connection, Loc.L("une autre modification est passée avant"));
            return;
        }
        IEdit edit;
        try { edit = Run(() => ApplyMessage(message)); }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException
                                       or KeyNotFoundException or EndOfStreamException)
        {
            // L'invité recharge la carte de l'hôte et repart de là.
            Resync(connection, ex.Message);
            return;
        }
        _log.Add((connection.Name, message));
        _redoLog.Clear();
        _opCount++;
        connection.Send(MessageType.Ack, Array.Empty<byte>());
        Broadcast(MessageType.Edit, Payload.Build(w =>
        {
            w.Write(connection.Name);
            Payload.WriteBytes(w, message);
        }), except: connection);
        _doc.Applied(edit, connection.Name, SessionAction.Edit);
    }

    private void Resync(Connection connection, string reason)
    {
        connection.Send(MessageType.Reject, Payload.Build(w => w.Write(reason)));
        SendWelcome(connection, withProject: false);
    }

    private void Drop(Connection connection, string? reason, bool quiet = false)
    {
        lock (_connections) _connections.Remove(connection);
        _joinRequests.RemoveAll(j => j.Id == connection.Id);
        if (reason != null)
            connection.Send(MessageType.Bye, Payload.Build(w => w.Write(reason)));
        connection.CloseAfterSending();
        // Presence, cameras and the participant list only change for accepted guests; a waiting
        // request just disappears.
        if (connection.Accepted)
        {
            connection.Accepted = false;
            UpdateParticipants();
            SetPresence(connection.Name, Array.Empty<byte>());
            if (_cameras.Remove(connection.Name))
                Broadcast(MessageType.Camera, CameraMessage(connection.Name, Array.Empty<byte>()));
            // Through a relay, a guest whose rejoin key is still kept is announced as able to come
            // back.
            if (!quiet)
                _doc.Notify(ViaRelay && _rejoinKeys.ContainsKey(connection.RejoinKey)
                    ? Loc.L($"{connection.Name} a perdu la connexion (il peut revenir).")
                    : Loc.L($"{connection.Name} a quitté la session."), false);
        }
    }

    private void UpdateParticipants()
    {
        var names = new List<string> { Name };
        names.AddRange(Guests().Select(g => g.Name));
        Participants = names;
        Broadcast(MessageType.Participants, Payload.Build(w =>
        {
            w.Write(names.Count);
            foreach (var name in names) w.Write(name);
        }));
    }

    // ------------------------------------------------------------------
    //  Côté invité
    // ------------------------------------------------------------------

    private void HandleAsGuest(Connection? connection, MessageType type, byte[] data)
    {
        // Messages from a host connection that has been replaced are ignored.
        if (connection != null && !ReferenceEquals(connection, _host)) return;
        using var r = Payload.Reader(data);
        switch (type)
        {
            case MessageType.Closed:
                string lostBy = Encoding.UTF8.GetString(data);
                _host = null;
                // Reconnection is only tried through a relay, once a rejoin key was received, and
                // when the link did not end with a final close.
                if (ViaRelay && _rejoinKey.Length > 0 && (connection == null || !connection.IsFinal))
                {
                    if (!_reconnecting)
                    {
                        _reconnecting = true;
                        _reconnectUntil = DateTime.UtcNow + ReconnectFor;
                        _doc.Notify(Loc.L("Connexion avec l'hôte perdue : reconnexion..."), true);
                    }
                    // Retries continue until 90 seconds after the first loss; after that the
                    // session ends.
                    if (DateTime.UtcNow < _reconnectUntil)
                    {
                        Status = Loc.L("Reconnexion à l'hôte...");
                        _nextAttempt = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                        break;
                    }
                }
                End(_snapshot == null ? Loc.L($"Impossible de rejoindre : {lostBy}.")
                    : connection != null && connection.IsFinal ? Loc.L($"Session terminée ({lostBy}).")
                    : Loc.L("Connexion avec l'hôte perdue."));
                break;
            case MessageType.Refused:
            case MessageType.Bye:
                End(r.ReadString());
                break;

            case MessageType.Welcome:
                OnWelcome(r);
                break;

            case MessageType.Reject:
                _diverged = true;   // la prochaine modification viendra de l'hôte, pas d'ici
                _doc.Notify(Loc.L($"Synchronisation avec l'hôte ({r.ReadString()})..."), true);
                break;

            case MessageType.Ack:
                _pending--;
                _opCount++;
                break;

            case MessageType.Edit:
            {
                string by = r.ReadString();
                var message = Payload.ReadBytes(r);
                // While diverged, host edits are dropped rather than applied: the Welcome sent
                // after a Reject carries the full log, including them.
                if (Diverged()) return;
                var edit = Run(() => ApplyMessage(message));
                _opCount++;
                _doc.Applied(edit, by, SessionAction.Edit);
                break;
            }
            case MessageType.Undo:
            case MessageType.Redo:
            {
                string by = r.ReadString();
                if (Diverged()) return;
                bool undo = type == MessageType.Undo;
                var edit = Run(() => undo ? _doc.History.Undo() : _doc.History.Redo());
                _opCount++;
                if (edit != null) _doc.Applied(edit, by, undo ? SessionAction.Undo : SessionAction.Redo);
                break;
            }
            case MessageType.Participants:
            {
                int count = r.ReadInt32();
                var names = new List<string>();
                for (int i = 0; i < count; i++) names.Add(r.ReadString());
                Participants = names;
                break;
            }
            case MessageType.Presence:
            {
                int count = r.ReadInt32();
                var presence = new Dictionary<string, byte[]>();
                for (int i = 0; i < count; i++) presence[r.ReadString()] = Payload.ReadBytes(r);
                _presence = presence;
                PresenceVersion++;
                break;
            }
            case MessageType.Camera:
            {
                string who = r.ReadString();
                var camera = Payload.ReadBytes(r);
                if (camera.Length == 0) _cameras.Remove(who);
                else _cameras[who] = camera;
                break;
            }
        }
    }

    /// <summary>
    /// Tant que l'hôte attend une confirmation de position, l'invité mémorise les
    /// modifications reçues sans les appliquer : appliquées avant la réponse, elles
    /// finiraient empilées en double sur la carte déjà rechargée. Vrai s'il faut attendre.
    /// </summary>
    private bool Diverged()
    {
        // A pending edit means the host may still reject it, so any incoming change is held back
        // until the Welcome that follows a Reject has reloaded the map.
        if (_pending > 0) _diverged = true;
        return _diverged;
    }

    private void OnWelcome(BinaryReader r)
    {
        Name = r.ReadString();
        _rejoinKey = r.ReadString();
        if (_reconnecting)
        {
            _reconnecting = false;
            _doc.Notify(Loc.L("Reconnecté à l'hôte : rechargement de la session..."), false);
        }
        string projectName = r.ReadString();
        string fingerprint = r.ReadString();
        // Without a project in the Welcome, the one from the previous snapshot is reused; a guest
        // that never received one fails here.
        byte[] project = r.ReadBoolean() ? Payload.ReadBytes(r)
            : _snapshot?.ProjectZip ?? throw new InvalidDataException(Loc.L("Projet de l'hôte non reçu."));
        int count = r.ReadInt32();
        var log = new List<(string, byte[])>();
        for (int i = 0; i < count; i++) log.Add((r.ReadString(), Payload.ReadBytes(r)));

        _snapshot = new SessionSnapshot(projectName, project, fingerprint);
        _welcomeLog = [.. log];
        _loading = true;
        // The Welcome supersedes every unconfirmed edit, so no Ack is awaited any more.
        _pending = 0;
        Status = Loc.L("Chargement de la carte de l'hôte...");
        _doc.OpenSnapshot(_snapshot);
    }

    private void FinishLoading()
    {
        _loading = false;
        if (_doc.Fingerprint != _snapshot!.Fingerprint)
        {
            End(Loc.L($"Vos fichiers du jeu ne sont pas les mêmes que ceux de l'hôte ({_doc.Fingerprint} / {_snapshot.Fingerprint}) : même version de GTA V et mêmes mods nécessaires."));
            return;
        }
        try
        {
            // Replayed messages run under Run so OnAdded does not send them back to the host.
            foreach (var (_, message) in _welcomeLog)
                Run(() => ApplyMessage(message));
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException
                                       or KeyNotFoundException or EndOfStreamException)
        {
            End(Loc.L($"Impossible de reprendre les modifications de l'hôte : {ex.Message}"));
            return;
        }
        // After replay the guest's position equals the number of replayed messages, the same count
        // the host holds in _log.
        _opCount = _welcomeLog.Length;
        _welcomeLog = [];
        _diverged = false;
        _library = _doc.Context?.Library;
        Status = Loc.L("Connecté");
    }

    /// <summary>
    /// L'hôte ajoute des fichiers au projet de sa session (collecte d'un drag and drop) :
    /// ils sont joints à la copie envoyée aux invités, pour que la carte qu'ils rechargent
    /// les trouve sur place. L'application de l'hôte, elle, les a déjà.
    /// </summary>
    public void AddToProject(IReadOnlyList<(string ZipName, string File)> files, string reason)
    {
        if (Role != SessionRole.Host || IsOver || _snapshot == null) return;
        using var memory = new MemoryStream();
        memory.Write(_snapshot.ProjectZip);
        try
        {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Update, leaveOpen: true))
                foreach (var (name, file) in files)
                    if (zip.GetEntry(name) == null)
                        zip.CreateEntryFromFile(file, name, CompressionLevel.Fastest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _doc.Notify(Loc.L($"Fichiers non envoyés aux invités : {ex.Message}"), true);
            return;
        }
        // The new archive replaces the snapshot, then each guest is sent a Reject and a full
        // Welcome so it reloads with the added files.
        _snapshot = _snapshot with { ProjectZip = memory.ToArray() };
        foreach (var guest in Guests())
        {
            guest.Send(MessageType.Reject, Payload.Build(w => w.Write(reason)));
            SendWelcome(guest, withProject: true);
        }
    }

    /// <summary>
    /// Envoie la sélection du panneau du jeu (joindre pour suivre) à toute la session.
    /// </summary>
    public void ShareSelection(byte[] selection)
    {
        if (IsOver) return;
        if (Role == SessionRole.Host) SetPresence(Name, selection);
        else if (!IsLoading) _host?.Send(MessageType.Presence, selection);
    }

    /// <summary>Envoie la caméra à toute la session (voir <c>ShareSelection</c>).</summary>
    public void ShareCamera(byte[] camera)
    {
        if (IsOver || camera.Length > 256 || camera.Length == 0) return;
        if (Role == SessionRole.Host) Broadcast(MessageType.Camera, CameraMessage(Name, camera));
        else if (!IsLoading) _host?.Send(MessageType.Camera, camera);
    }

    /// <summary>
    /// Coupe le lien avec l'autre côté sans lui envoyer de « quitté » : eux croient la
    /// session tombée, et chez l'un comme chez l'autre l'outil proposera de revenir.
    /// </summary>
    internal void CutLink()
    {
        if (Role == SessionRole.Guest) _host?.Dispose();
        else _relay?.Cut();
    }

    private static byte[] CameraMessage(string name, byte[] camera)
        => Payload.Build(w =>
        {
            w.Write(name);
            Payload.WriteBytes(w, camera);
        });

    private void SendCameras(Connection connection)
    {
        foreach (var (name, camera) in _cameras)
            if (name != connection.Name) connection.Send(MessageType.Camera, CameraMessage(name, camera));
    }

    /// <summary>Mémorise où pointe un participant et le répand à toute la session.</summary>
    private void SetPresence(string name, byte[] selection)
    {
        // An empty selection removes the entry; an unchanged one sends nothing, so repeated calls
        // cost no traffic.
        if (selection.Length == 0
            ? !_presence.Remove(name)
            : _presence.TryGetValue(name, out var current) && current.SequenceEqual(selection))
            return;
        if (selection.Length > 0) _presence[name] = selection;
        PresenceVersion++;
        Broadcast(MessageType.Presence, PresenceMessage());
    }

    private byte[] PresenceMessage()
    {
        var presence = _presence;
        return Payload.Build(w =>
        {
            w.Write(presence.Count);
            foreach (var (name, selection) in presence)
            {
                w.Write(name);
                Payload.WriteBytes(w, selection);
            }
        });
    }

    /// <summary>L'invité demande à l'hôte d'annuler ou refaire la dernière modification.</summary>
    public bool RequestUndo(bool undo = true)
    {
        // Refused while an edit is unconfirmed or the map is resyncing, because the request
        // carries a position the host would not match.
        if (Role != SessionRole.Guest || _host == null || IsLoading || _pending > 0 || _diverged)
            return false;
        _host.Send(undo ? MessageType.UndoRequest : MessageType.RedoRequest,
            Payload.Build(w => w.Write(_opCount)));
        return true;
    }

    /// <summary>
    /// Applique une modification reçue sans déclencher l'envoi : elle vient déjà du réseau.
    /// </summary>
    private T Run<T>(Func<T> action)
    {
        // OnAdded, OnUndone and OnRedone check this flag to tell network-driven changes from local
        // ones; the flag is cleared in finally so a failing apply does not mute later local edits.
        _applying = true;
        try { return action(); }
        finally { _applying = false; }
    }

    private IEdit ApplyMessage(byte[] message)
    {
        var context = _doc.Context ?? throw new InvalidOperationException(Loc.L("La carte n'est pas chargée."));
        var edit = _doc.Codecs.Apply(message, context);
        _doc.History.Add(edit);
        return edit;
    }

    private void OnAdded(IEdit edit)
    {
        if (_applying || IsOver) return;
        // A guest's local edits made while loading or diverged are not sent; the reload that
        // follows replaces them.
        if (Role == SessionRole.Guest && (IsLoading || _diverged)) return;
        byte[] message;
        try { message = _doc.Codecs.Encode(edit, _doc.Context!.Library); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            _doc.Notify(Loc.L($"Modification non partagée : {ex.Message}"), true);
            return;
        }
        if (Role == SessionRole.Host)
        {
            _log.Add((Name, message));
            _redoLog.Clear();   // refaire ne vaut plus : il y a une nouvelle modification
            _opCount++;
            Broadcast(MessageType.Edit, Payload.Build(w =>
            {
                w.Write(Name);
                Payload.WriteBytes(w, message);
            }));
        }
        else
        {
            // La position vue est ce qu'on aurait si les modifications en attente étaient
            // déjà confirmées : l'hôte recevra notre modification avant leurs confirmations
            // et la rejettera pour ce décalage-là.
            int seen = _opCount + _pending;
            // Each pending edit is balanced by one Ack, which decrements _pending and advances
            // _opCount; a Reject followed by a Welcome resets _pending to zero instead.
            _pending++;
            _host?.Send(MessageType.Edit, Payload.Build(w =>
            {
                w.Write(seen);
                Payload.WriteBytes(w, message);
            }));
        }
    }

    private void OnUndone(IEdit edit) => OnUndoRedo(undo: true);
    private void OnRedone(IEdit edit) => OnUndoRedo(undo: false);

    private void OnUndoRedo(bool undo)
    {
        // Only the host broadcasts undo and redo; a guest must go through RequestUndo and wait for
        // the host's Undo or Redo message.
        if (_applying || IsOver || Role != SessionRole.Host) return;
        MoveLast(undo ? _log : _redoLog, undo ? _redoLog : _log);
        _opCount++;
        Broadcast(undo ? MessageType.Undo : MessageType.Redo, Payload.Build(w => w.Write(Name)));
    }

    private static void MoveLast(List<(string By, byte[] Message)> from, List<(string By, byte[] Message)> to)
    {
        if (from.Count == 0) return;
        to.Add(from[^1]);
        from.RemoveAt(from.Count - 1);
    }

    private static string CleanName(string name)
    {
        // Names lose control characters and are cut to 24 characters; an empty result becomes the
        // default guest name.
        name = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length > 24) name = name[..24];
        return name.Length == 0 ? Loc.L("Invité") : name;
    }

    public void End(string reason)
    {
        if (IsOver) return;
        EndReason = reason;
        Status = reason;
        _presence = new Dictionary<string, byte[]>();
        _cameras = new Dictionary<string, byte[]>();
        PresenceVersion++;
        _doc.History.Added -= OnAdded;
        _doc.History.Undone -= OnUndone;
        _doc.History.Redone -= OnRedone;
        _listener?.Stop();
        _listener = null;
        byte[] bye = Payload.Build(w => w.Write(Role == SessionRole.Host
            ? Loc.L("L'hôte a terminé la session.") : Loc.L("Au revoir.")));
        Connection[] connections;
        lock (_connections) connections = [.. _connections];
        // The host connection is added for guests; OfType drops it when null.
        foreach (var connection in connections.Append(_host!).OfType<Connection>())
        {
            connection.Send(MessageType.Bye, bye);
            connection.CloseAfterSending();
        }
        // Le relais reste ouvert un instant : le « Bye » doit avoir le temps de partir.
        var relay = _relay;
        // The 500 ms delay gives the Bye time to leave through the relay before it closes.
        if (relay != null) _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            await relay.CloseAsync();
        });
    }

    public void Dispose() => End(Loc.L("Session fermée."));
}
