/*
 * Tests path network edits and scenario point schedules. A link added between two nodes counts
 * once on each end and can be rolled back with the snapshot returned by the add. Scenario hours
 * wrap past midnight, and a point's probability is read from its percentage.
 */
using System.Numerics;
using NodeRunner.Data.Paths;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Data.Tests;

public class PathAndScenarioTests
{
    [Fact]
    public void PathNetwork_AddsLinksBothWaysAndRestoresTheStateBefore()
    {
        var network = new PathNetwork();
        var values = new PathNodeValues(0, 0, 0, 0, 0, 0);
        var a = network.AddNode(new Vector3(100, 100, 0), false, values, 0)!.Value.Node;
        var b = network.AddNode(new Vector3(110, 100, 0), false, values, 0)!.Value.Node;
        // A node placed far outside the covered range is refused with null.
        Assert.Null(network.AddNode(new Vector3(1e6f, 0, 0), false, values, 0));

        // One call counts as two links. Adding the same pair again in reverse is refused. The
        // length of 10 is the distance from (100,100) to (110,100). Restore with the returned
        // snapshot removes both links but keeps both nodes.
        var (before, _) = network.AddLink(a, b, 2, 1)!.Value;
        Assert.Equal(2, network.LinkCount);
        Assert.Equal(10, network.LinkLength(a, network.GetArea(a.Id.AreaId)!.LinksOf(a).Single()));
        Assert.Null(network.AddLink(b, a, 1, 1));

        network.Restore(before);
        Assert.Equal(0, network.LinkCount);
        Assert.Equal(2, network.NodeCount);
        Assert.NotNull(network.DeleteNode(b));
        Assert.Equal(1, network.NodeCount);
    }

    [Fact]
    public void ScenarioSchedule_WrapsHoursAndFallsBackToTheTypeProbability()
    {
        var point = new ScenarioPoint { Position = Vector3.Zero, StartHour = 22, EndHour = 4, Availability = 1 };
        // The window 22 to 4 wraps midnight, so 23 is open and the end hour 4 is closed. An hour
        // of -1 also counts as open. Availability 1 is expected to hold online only.
        Assert.True(ScenarioSchedule.IsOpenAt(point, 23));
        Assert.True(ScenarioSchedule.IsOpenAt(point, -1));
        Assert.False(ScenarioSchedule.IsOpenAt(point, 4));
        Assert.True(ScenarioSchedule.IsAvailable(point, online: true));
        Assert.False(ScenarioSchedule.IsAvailable(point, online: false));

        var set = new ScenarioSet();
        // With no percentage set, the probability is 1. A percentage of 250 still gives 1, and 30
        // gives 0.3.
        Assert.Equal(1f, ScenarioSchedule.Probability(point, set));
        point.Probability = 250;
        Assert.Equal(1f, ScenarioSchedule.Probability(point, set));
        point.Probability = 30;
        Assert.Equal(0.3f, ScenarioSchedule.Probability(point, set), 3);
        point.TypeName = "walk";
        Assert.False(ScenarioSchedule.IsUsed(point, set, 23, true));
    }
}
