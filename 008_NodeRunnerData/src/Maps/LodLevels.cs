namespace NodeRunner.Data.Maps;

/// <summary>
/// The LOD band an entity streams in, from the most detailed model to the
/// coarsest stand-in.
/// </summary>
public enum LodLevel
{
	/// <summary>The most detailed model, streamed and drawn while close to the
	/// camera.</summary>
	Orphan,

	Lod,
	Slod1,
	Slod2,
	Slod3,
	Slod4,

	/// <summary>A detailed model with no LOD parent.</summary>
	OrphanHd,
}

public static class LodLevels
{
	/// <summary>Position in the level sequence from finest to coarsest, with
	/// orphan detailed models counted as the finest.</summary>
	public static int Coarseness(this LodLevel level) => level switch
	{
		LodLevel.OrphanHd => 0,
		LodLevel.Slod4 => 5,
		_ => (int)level,
	};
}
