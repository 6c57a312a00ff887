using RelayServer;
using System.Net;
using System.Net.Sockets;
using NodeRunner.Editor.Online;

namespace NodeRunner.Editor.Tests;

/// <summary>Two sessions on this machine, over loopback: what one does arrives in the other.</summary>
public class OnlineTests
{
    private static readonly SessionSnapshot Snapshot = new("project", [1, 2, 3], "world");

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the session can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs both sessions' frames until <paramref name="done"/> holds, or fails after a while.</summary>
    private static void Pump(Func<bool> done, params OnlineSession[] sessions)
    {
        // Sessions only move forward when Update is called, so each round updates every session
        // and then sleeps 5 ms. After 10 seconds the test fails, and the message gives every
        // session's status.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out; " + string.Join(" / ", sessions.Select(s => s.Status)));
            foreach (var session in sessions) session.Update();
            Thread.Sleep(5);
        }
    }

    /// <summary>A host with one accepted guest, both worlds alike.</summary>
    internal static (World HostWorld, OnlineSession Host, World GuestWorld, OnlineSession Guest) Joined(
        Func<World, OnlineSession> host, Func<World, OnlineSession, OnlineSession> join)
    {
        var hostWorld = new World();
        var guestWorld = new World();
        var hostSession = host(hostWorld);
        var guestSession = join(guestWorld, hostSession);
        Pump(() => hostSession.JoinRequests.Count == 1, hostSession, guestSession);
        Assert.Equal("Bob", hostSession.JoinRequests[0].Name);
        hostSession.Accept(hostSession.JoinRequests[0]);
        // Waiting for loading to finish and for both participant counts keeps edits from starting
        // while either side is still joining.
        Pump(() => !guestSession.IsLoading && hostSession.Participants.Count == 2 && guestSession.Participants.Count == 2, hostSession, guestSession);
        return (hostWorld, hostSession, guestWorld, guestSession);
    }

    internal static void EditsTravelBothWays(World hostWorld, OnlineSession host, World guestWorld, OnlineSession guest)
    {
        // The host moves a prop: the guest's copy follows.
        var prop = hostWorld.Main.Entities[0];
        var move = new PlacementEdit(prop, Placement.Of(prop), Placement.Of(prop) with { Position = new(12, 3, 0) }, "move");
        move.Redo();
        hostWorld.History.Add(move);
        // Equal dumps show that the guest applied the move, and its latest applied log entry names
        // Ann as the author.
        Pump(() => guestWorld.Dump() == hostWorld.Dump(), host, guest);
        Assert.Equal(("Ann", SessionAction.Edit), (guestWorld.AppliedLog[^1].Author, guestWorld.AppliedLog[^1].Action));

        // The guest deletes one: the host confirms and takes it.
        guestWorld.History.Add(DeleteEdit.Apply(guestWorld.Library, DeletionPlan.For(guestWorld.Main.Entities[1]), "delete"));
        // Each side's ChangeCount is expected to reach 2, the move plus the delete.
        Pump(() => hostWorld.Main.Entities[1].IsDeleted && host.ChangeCount == 2 && guest.ChangeCount == 2, host, guest);
        Assert.Equal(hostWorld.Dump(), guestWorld.Dump());

        // Undo asked by the guest runs on the host and comes back to both.
        Assert.True(guest.RequestUndo());
        // RequestUndo returns true once the request is sent. The host undoes the delete, which
        // reaches both sides, so the counts reach 3 and the host holds exactly one undone edit.
        Pump(() => !hostWorld.Main.Entities[1].IsDeleted && guest.ChangeCount == 3 && !guestWorld.Main.Entities[1].IsDeleted, host, guest);
        Assert.Equal(hostWorld.Dump(), guestWorld.Dump());
        Assert.Single(hostWorld.History.UndoneEdits);
    }

    [Fact]
    public void Session_OverTcp_CarriesEditsAndUndoBetweenHostAndGuest()
    {
        int port = FreePort();
        var (hostWorld, host, guestWorld, guest) = Joined(
            w => OnlineSession.Host(w, "Ann", "1.0", Snapshot, port),
            (w, _) => OnlineSession.Join(w, "Bob", "1.0", $"127.0.0.1:{port}"));
        using (host)
        using (guest)
        {
            Assert.Equal(port, host.Port);
            EditsTravelBothWays(hostWorld, host, guestWorld, guest);

            guest.Dispose();
            // With the guest disposed, the host drops to one participant. Once the using blocks
            // end, the host reports itself as over.
            Pump(() => host.Participants.Count == 1, host);
        }
        Assert.True(host.IsOver);
    }

    [Fact]
    public void Session_ThroughARelay_CarriesEditsAndUndoBetweenHostAndGuest()
    {
        using var relay = new RelayStandIn(FreePort());
        var (hostWorld, host, guestWorld, guest) = Joined(
            w =>
            {
                var session = OnlineSession.HostOnRelay(w, "Ann", "1.0", Snapshot, relay.Url);
                // On a relay the host has no code until the relay answers, so it is updated alone
                // until Code is set.
                Pump(() => session.Code != null, session);
                return session;
            },
            (w, _) => OnlineSession.Join(w, "Bob", "1.0", "nrs ab3k", relay.Url));
        using (host)
        using (guest)
        {
            Assert.True(host.ViaRelay && guest.ViaRelay);
            Assert.Equal(RelayStandIn.Code, host.Code);
            EditsTravelBothWays(hostWorld, host, guestWorld, guest);

            // The host ending the session ends it for the guest too.
            host.End("done");
            Pump(() => guest.IsOver, guest);
        }
    }

    [Fact]
    public void Session_GuestJoiningAfterAHostUndo_CanEdit()
    {
        int port = FreePort();
        // The host makes a move and undoes it before the guest joins. The guest's delete must
        // still be taken by the host, and the guest's count then shows just that one change.
        var (hostWorld, host, guestWorld, guest) = Joined(
            w =>
            {
                var session = OnlineSession.Host(w, "Ann", "1.0", Snapshot, port);
                var prop = w.Main.Entities[0];
                var move = new PlacementEdit(prop, Placement.Of(prop), Placement.Of(prop) with { Position = new(12, 3, 0) }, "move");
                move.Redo();
                w.History.Add(move);
                w.History.Undo();
                return session;
            },
            (w, _) => OnlineSession.Join(w, "Bob", "1.0", $"localhost:{port}"));
        using (host)
        using (guest)
        {
            guestWorld.History.Add(DeleteEdit.Apply(guestWorld.Library, DeletionPlan.For(guestWorld.Main.Entities[1]), "delete"));
            Pump(() => hostWorld.Main.Entities[1].IsDeleted && guest.ChangeCount == 1, host, guest);
            Assert.Equal(hostWorld.Dump(), guestWorld.Dump());
        }
    }

    [Fact]
    public void Session_RefusesAGuestOfAnotherVersion()
    {
        int port = FreePort();
        using var host = OnlineSession.Host(new World(), "Ann", "1.0", Snapshot, port);
        using var guest = OnlineSession.Join(new World(), "Bob", "2.0", $"127.0.0.1:{port}");
        // A guest on version 2.0 is ended with a reason that names its version, and it never shows
        // up among the host's join requests.
        Pump(() => guest.IsOver, host, guest);
        Assert.Contains("2.0", guest.EndReason);
        Assert.Empty(host.JoinRequests);
    }

    [Theory]
    [InlineData("nrs-ab3k", "NRS-AB3K")]
    [InlineData("AB3K", "NRS-AB3K")]
    [InlineData("AB1K", null)]
    [InlineData("10.0.0.2", null)]
    public void ParseCode_ReadsASessionCodeAndNothingElse(string text, string? code) => Assert.Equal(code, OnlineSession.ParseCode(text));

    [Fact]
    public void ParseAddress_SplitsHostAndPort()
    {
        // Without a port the default port is used, and surrounding spaces are trimmed. A bare ::1
        // stays whole rather than being split at its colons.
        Assert.Equal(("127.0.0.1", 5000), OnlineSession.ParseAddress("127.0.0.1:5000"));
        Assert.Equal(("localhost", OnlineSession.DefaultPort), OnlineSession.ParseAddress(" localhost "));
        Assert.Equal(("::1", OnlineSession.DefaultPort), OnlineSession.ParseAddress("::1"));
    }
}
