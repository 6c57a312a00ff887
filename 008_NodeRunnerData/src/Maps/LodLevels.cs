namespace NodeRunner.Data.Maps;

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
