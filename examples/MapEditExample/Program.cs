// NodeRunner.Editor used as its host uses it: a map opened from its files (a .ymap and its
// .ytyp, read through NodeRunner.Data.Native), two edits through the history with an undo and a
// redo, the dependency check, the result written as a FiveM resource, and one edit shared with a
// guest through the relay stand-in on 127.0.0.1.
//   dotnet run --project examples/MapEditExample -- <map.ymap> <types.ytyp> <output folder>
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Editor;
using NodeRunner.Editor.Localization;
using NodeRunner.Editor.Online;
using RelayServer;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: MapEditExample <map.ymap> <types.ytyp> <output folder>");
    return 1;
}
Loc.Current = Language.English;
string ymapName = Path.GetFileName(args[0]), ytypName = Path.GetFileName(args[1]);
var doc = new MapDocument("host", ymapName, File.ReadAllBytes(args[0]), ytypName, File.ReadAllBytes(args[1]));
// The files beside the map and its types are what the resource ships: models, collisions, textures.
var shipped = new[] { args[0], args[1] }.Select(Path.GetDirectoryName).Distinct()
    .SelectMany(folder => Directory.GetFiles(folder is "" or null ? "." : folder)).ToList();
MapDocument.Names.AddLines(shipped.Select(file => Path.GetFileNameWithoutExtension(file)));
doc.Print($"Opened {ymapName} ({doc.Types.Archetypes.Count} archetypes in {ytypName})");
if (doc.Map.Entities.Count < 2)
{
    Console.Error.WriteLine("The map needs two entities: one to move and one to delete.");
    return 1;
}

// Two edits, as the gizmo and Delete make them: applied, then added to the history.
var first = doc.Map.Entities[0];
var move = new PlacementEdit(first, Placement.Of(first), Placement.Of(first) with { Position = first.Position + new Vector3(5, 0, 0) }, "move");
move.Redo();
doc.History.Add(move);
doc.Print("Moved the first entity 5 m along x");
doc.History.Add(DeleteEdit.Apply(doc.Library, DeletionPlan.For(doc.Map.Entities[1]), "delete"));
doc.Print("Deleted the second entity");
doc.Print($"Undo '{doc.History.Undo()!.Description}'");
doc.Print($"Redo '{doc.History.Redo()!.Description}'");

// No game is installed here: the game's own files define nothing.
var noGame = new DependencyCheck.GameFiles(_ => false, _ => false, _ => false, _ => false, _ => false);
var issues = DependencyCheck.Check(shipped, [(ytypName, doc.Types)], [(ymapName, doc.Map)], [], noGame, path => new FileInfo(path).Length);
Console.WriteLine($"Dependency check: {issues.Count} issue(s)");
foreach (var issue in issues)
    Console.WriteLine($"  {(DependencyCheck.IsError(issue.Kind) ? "error" : "warning")} {issue.Kind} in {issue.File} {MapDocument.Names.Describe(issue.Hash)}");

// The resource: the shipped files and the edited map under stream/, and the manifest.
string resource = Path.Combine(args[2], FiveMResource.ToValidName(Path.GetFileNameWithoutExtension(ymapName)));
string stream = Path.Combine(resource, FiveMResource.StreamFolderName);
Directory.CreateDirectory(stream);
foreach (var file in shipped) File.Copy(file, Path.Combine(stream, Path.GetFileName(file)), overwrite: true);
File.WriteAllBytes(Path.Combine(stream, ymapName), doc.SaveMap());
File.WriteAllText(Path.Combine(resource, FiveMResource.ManifestFileName), FiveMResource.BuildManifest("MapEditExample", "1.0", [ymapName], [ytypName]));
Console.WriteLine($"Wrote the FiveM resource {resource}:");
foreach (var file in Directory.GetFiles(resource, "*", SearchOption.AllDirectories).Order())
    Console.WriteLine($"  {Path.GetRelativePath(resource, file)} ({new FileInfo(file).Length} bytes)");

// Online: the host opens the map it wrote and shares it; the guest, which has the first map open,
// gets the host's instead, then one edit of the host's.
using var relay = new RelayStandIn(FreePort());
var hostDoc = new MapDocument("host", ymapName, File.ReadAllBytes(Path.Combine(stream, ymapName)), ytypName, File.ReadAllBytes(args[1]));
var project = new MemoryStream();
ZipFile.CreateFromDirectory(stream, project);
using var host = OnlineSession.HostOnRelay(hostDoc, "Ann", "1.0", new SessionSnapshot(Path.GetFileName(resource), project.ToArray(), hostDoc.Fingerprint), relay.Url);
Pump(() => host.Code != null, host);
var guestDoc = new MapDocument("guest", ymapName, File.ReadAllBytes(args[0]), ytypName, File.ReadAllBytes(args[1]));
using var guest = OnlineSession.Join(guestDoc, "Bob", "1.0", host.Code!, relay.Url);
Pump(() => host.JoinRequests.Count == 1, host, guest);
host.Accept(host.JoinRequests[0]);
Pump(() => !guest.IsLoading && guest.Participants.Count == 2, host, guest);
var lifted = hostDoc.Map.Entities[0];
var lift = new PlacementEdit(lifted, Placement.Of(lifted), Placement.Of(lifted) with { Position = lifted.Position + new Vector3(0, 0, 2) }, "lift");
lift.Redo();
hostDoc.History.Add(lift);
Pump(() => guest.ChangeCount == 1, host, guest);
guestDoc.Print($"The guest, in session {host.Code} with {string.Join(" and ", guest.Participants)}, holds");
host.End("done");
Pump(() => guest.IsOver, guest);
return 0;

static int FreePort()
{
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
}

// Runs the sessions' frames, as the host's frame loop does, until done holds.
static void Pump(Func<bool> done, params OnlineSession[] sessions)
{
    var until = DateTime.UtcNow.AddSeconds(10);
    while (!done())
    {
        if (DateTime.UtcNow > until) throw new TimeoutException(string.Join(" / ", sessions.Select(s => s.Status)));
        foreach (var session in sessions) session.Update();
        Thread.Sleep(5);
    }
}

/// <summary>
/// The plainest document a host gives the editor's online session: one map and its types, read
/// through NodeRunner.Data.Native, with the history and codecs the edits go through.
/// </summary>
sealed class MapDocument : IOnlineDocument
{
    public static readonly HashNames Names = new();
    private readonly string _who;
    private byte[] _file;

    public MapDocument(string who, string ymapName, byte[] ymap, string ytypName, byte[] ytyp)
    {
        _who = who;
        Open(ymapName, ymap, ytyp);
    }

    public MapData Map { get; private set; }
    public MapTypes Types { get; private set; }
    public MapLibrary Library => Context.Library;
    public EditContext Context { get; private set; }
    public EditHistory History { get; } = new();
    public EditCodecs Codecs { get; } = EditCodecs.ForEditor();

    [MemberNotNull(nameof(_file), nameof(Map), nameof(Types), nameof(Context))]
    private void Open(string ymapName, byte[] ymap, byte[] ytyp)
    {
        _file = ymap;
        Map = new YmapReader().Read(ResourceFile.Read(ymap).Content);
        Types = new YtypReader().Read(ResourceFile.Read(ytyp).Content);
        Context = new EditContext { Library = MapLibrary.FromMaps(Types.Archetypes, [(Map, ymapName)]) };
    }

    /// <summary>The map written over the file it was read from, its extents brought up to date.</summary>
    public byte[] SaveMap()
    {
        var (header, content) = ResourceFile.Read(_file);
        var written = new YmapWriter().Write(content, Map, MapExtentsCalculator.Compute(Map, Library.GetArchetype));
        return ResourceFile.Write(header with { SystemFlags = written.SystemPageFlags }, written.Content);
    }

    public void Print(string step)
    {
        Console.WriteLine($"{step}:");
        foreach (var e in Map.KeptEntities)
            Console.WriteLine($"  {Names.Describe(e.ArchetypeHash)} guid {e.Guid} at {e.Position:F2}");
    }

    // IOnlineDocument: the host's project is a zip of its stream folder, opened at once.
    public void OpenSnapshot(SessionSnapshot snapshot)
    {
        using var zip = new ZipArchive(new MemoryStream(snapshot.ProjectZip));
        var ymap = zip.Entries.Single(e => e.Name.EndsWith(".ymap", StringComparison.OrdinalIgnoreCase));
        Open(ymap.Name, Bytes(ymap), Bytes(zip.Entries.Single(e => e.Name.EndsWith(".ytyp", StringComparison.OrdinalIgnoreCase))));
        static byte[] Bytes(ZipArchiveEntry entry)
        {
            using var data = entry.Open();
            var bytes = new MemoryStream();
            data.CopyTo(bytes);
            return bytes.ToArray();
        }
    }

    public bool IsReady => true;
    public string Fingerprint => Library.ContentFingerprint();
    public void Applied(IEdit edit, string author, SessionAction action) => Console.WriteLine($"  [{_who}] {action} '{edit.Description}' by {author}");
    public void Notify(string text, bool warning = false) => Console.WriteLine($"  [{_who}] {text}");
}
