namespace WelreTo.Core.Gta.Map;

/// <summary>
/// The world's entities as the map's LOD tree reads them (<see cref="WorldEntities"/>), with the
/// interiors marked: an entity whose archetype is one of the game's interior (MLO) archetypes
/// counts as an interior even when its placement does not say so.
/// </summary>
public sealed class MloCatalog
{
    readonly MapWorldIndex world;
    readonly HashSet<uint> mlo;

    public MloCatalog(MapWorldIndex world, IEnumerable<uint> mloArchetypes)
    {
        this.world = world;
        mlo = new HashSet<uint>(mloArchetypes);
    }

    /// <summary>Reads every world map's entities into one index (or loads it from cacheFile when
    /// it holds the world's stamp), fills zero LOD distances from the archetypes, and marks the
    /// interiors.</summary>
    public WorldEntities BuildEntityIndex(Func<uint, float> archetypeLodDist, string cacheFile)
    {
        var e = WorldEntities.Build(world, archetypeLodDist, cacheFile, world.Stamp ?? "");
        for (int i = 0; i < e.E.Length; i++)
            if (!e.E[i].Mlo && mlo.Contains(e.E[i].Arch)) e.E[i].Mlo = true;
        return e;
    }
}
