using NodeRunner.Render;

namespace NodeRunner.Render.Tests;

public class RangeAllocatorTests
{
    [Fact]
    public void AlignedAllocationKeepsTheGapBeforeItFree()
    {
        var space = new RangeAllocator(100);

        Assert.Equal(0, space.Allocate(13));
        Assert.Equal(16, space.Allocate(10, 8));
        // The three bytes skipped for the alignment are still there for a small request.
        Assert.Equal(13, space.Allocate(3));
        Assert.Equal(26, space.Allocate(74));
        Assert.Equal(100, space.Used);
        Assert.Null(space.Allocate(1));
        Assert.Null(space.Allocate(0));
    }

    [Fact]
    public void FreedNeighboursMergeBackIntoOneRange()
    {
        var space = new RangeAllocator(90);
        long a = space.Allocate(30)!.Value, b = space.Allocate(30)!.Value, c = space.Allocate(30)!.Value;

        space.Free(c, 30);
        space.Free(a, 30);
        // Two free ranges of 30 with b between them: no room for 60 yet.
        Assert.Null(space.Allocate(60));

        space.Free(b, 30);
        Assert.Equal(0, space.Used);
        Assert.Equal(0, space.Allocate(90));
    }
}
