/*
 * Writes a two-node path area with YndWriter and reads it back with YndReader under area id 7.
 * Node 0 carries a street hash, flags and a junction; node 1 links back to it.
 */
using System.Numerics;
using NodeRunner.Data.Native.Paths;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Paths;

namespace NodeRunner.Data.Native.Tests;

public class PathTests
{
    /// <summary>
    /// The links argument sets node 0's LinkCount. A value of 1 matches the one link node 0 owns,
    /// while 32 makes the writer refuse.
    /// </summary>
    private static PathNodeArea Area(int links) => new()
    {
        AreaId = 7,
        VehicleNodeCount = 2,
        Nodes =
        [
            new PathNode { Id = new(7, 0), Position = new Vector3(100.25f, -20.5f, 31.125f), FirstLink = 0, LinkCount = links,
                StreetNameHash = 0xABCD, Flags2 = 0x04, Junction = new PathJunction([1, 2, 3, 4, 5, 6, 7, 8], 2, 1, [10, 20]) },
            new PathNode { Id = new(7, 1), Position = new Vector3(110, -20, 31), FirstLink = 1, LinkCount = 1 },
        ],
        Links = [new PathLink(new(7, 1), 0, 2, 0x40, 0), new PathLink(new(7, 0), 0, 0, 0x20, 0)],
    };

    [Fact]
    public void Ynd_WrittenAreaReadsBack()
    {
        // The delegate returns 10 for every link. The read link carries 10 in its last field where
        // the source link had 0, so the writer fills that field from the delegate.
        var ynd = new YndWriter().Write(Area(1), (node, link) => 10, 0);
        var area = new YndReader().Read(ResourceFile.Read(ynd).Content, 7);

        Assert.Equal(2, area.Nodes.Count);
        var first = area.Nodes[0];
        Assert.Equal(new Vector3(100.25f, -20.5f, 31.125f), first.Position);
        Assert.Equal((0xABCDu, true), (first.StreetNameHash, first.IsJunction));
        Assert.Equal([10, 20], first.Junction!.Heights);
        Assert.Equal([new PathLink(new(7, 1), 0, 2, 0x40, 10)], area.LinksOf(first));
        Assert.Equal(2, area.VehicleNodeCount);
    }

    [Fact]
    public void Ynd_TooManyLinksOrShortFileIsRefused()
    {
        // A LinkCount of 32 is refused on writing.
        Assert.Throws<InvalidDataException>(() => new YndWriter().Write(Area(32), (_, _) => 1, 0));
        // Forty zero bytes are too short to read.
        Assert.Throws<InvalidDataException>(() => new YndReader().Read(new byte[40], 7));
    }
}
