namespace NodeRunner.Data.Native.Maps;

/// <summary>The structure name hashes of a map file, as <see cref="YmapReader"/> reads them.</summary>
internal static class MapFormat
{
    public const uint MapData = YmapReader.MapDataStructure;
    public const uint EntityObject = YmapReader.EntityStructure;
    public const uint EntityInterior = YmapReader.InteriorInstanceStructure;
    public const uint CarGenerator = YmapReader.CarGeneratorStructure;
    public const uint Timecycle = YmapReader.TimecycleStructure;
}
