/*
 * Tests which entities the LOD selector draws for a camera position and distance multiplier. A
 * parent LOD hands over to its HD child as the camera nears, deleted entities drop out, and
 * coarseness ranks LOD levels with the orphan HD level at zero.
 */
using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Data.Tests;

public class LodSelectionTests
{
    [Fact]
    public void Select_HandsOverFromLodToChildrenWhenTheCameraComesClose()
    {
        var lod = new MapEntity { ArchetypeHash = 1, Position = new(0, 0, 0), LodDistance = 800, ChildLodDistance = 150, LodLevel = LodLevel.Lod, ChildCount = 1 };
        var hd = new MapEntity { ArchetypeHash = 2, Position = new(0, 0, 0), LodDistance = 150, ParentIndex = 0, LodLevel = LodLevel.Hd };
        var far = new MapEntity { ArchetypeHash = 3, Position = new(5000, 0, 0), LodDistance = 100, LodLevel = LodLevel.OrphanHd };
        var map = new MapData { NameHash = 10, Entities = [lod, hd, far] };
        var library = MapLibrary.FromMaps([new Archetype { NameHash = 1 }, new Archetype { NameHash = 2 }, new Archetype { NameHash = 3 }],
            [(map, "map.ymap")]);

        // At 500 the parent is inside its 800 LOD distance but beyond its 150 child distance, so
        // it draws alone. At 50 the child takes over. At 2000 nothing is in range. The orphan at
        // 5000 stays 3000 or more away, well past its 100, so it never draws.
        Assert.Equal([lod], LodSelector.Select(library, new Vector3(500, 0, 0), 1f));
        Assert.Equal([hd], LodSelector.Select(library, new Vector3(50, 0, 0), 1f));
        Assert.Empty(LodSelector.Select(library, new Vector3(2000, 0, 0), 1f));
        // A larger multiplier draws from further away.
        Assert.Equal([lod], LodSelector.Select(library, new Vector3(1000, 0, 0), 2f));

        library.SetDeleted([lod], true);
        Assert.Empty(LodSelector.Select(library, new Vector3(500, 0, 0), 1f));
        Assert.True(LodLevel.Slod4.Coarseness() > LodLevel.Slod3.Coarseness());
        Assert.Equal(0, LodLevel.OrphanHd.Coarseness());
    }
}
