/*
 * Loads the water map from the game's read path, then fills its colour maps and patterns from
 * texture dictionaries, treating archive failures as missing dictionaries.
 */
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Game;

namespace WelreTo.Core.Gta.WaterLook;

public static class GameWater
{
    public static WaterMap Load(GameFiles g)
    {
        var map = WaterMap.Load(g.ReadPath);
        WaterLookReader.Load(
            path => { try { return g.Rpf.GetFile<YtdFile>(path); } catch { return null; } },
            g.ReadPath, map);
        return map;
    }
}
