using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// Extents of a map: the streaming extents and the contained entities'
/// bounding box.
/// </summary>
public readonly record struct MapExtents(Vector3 StreamingMin, Vector3 StreamingMax, Vector3 EntitiesMin, Vector3 EntitiesMax)
{
	/// <summary>
	/// Takes the four extents from the map as stored, at the time of the call.
	/// </summary>
	public static MapExtents Of(MapData map) =>
		new(map.StreamingExtentsMin, map.StreamingExtentsMax, map.EntitiesExtentsMin, map.EntitiesExtentsMax);
}

/// <summary>
/// Raw on-disk bytes of one map file together with its resource header's
/// SystemPageFlags, so a faithful rebuild can carry the original ones.
/// </summary>
public readonly record struct MapFileContent(byte[] Content, uint SystemPageFlags);
