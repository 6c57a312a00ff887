using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// One streamed entity set on a map instance shell, with every child placed the same
/// way an interior's own children are - so everything downstream of them works
/// unchanged.
/// </summary>
public sealed class PlacedEntitySet
{
	public required uint NameHash
	{
		get => _nameHash; init => _nameHash = value;
	}

	/// <summary>Points the set at another name hash.</summary>
	internal void Rename(uint nameHash) => _nameHash = nameHash;

	private uint _nameHash;

	/// <summary>The shell the set streams into.</summary>
	public required MapEntity Interior { get; init; }

	/// <summary>
	/// Only code in this library sets it.
	/// </summary>
	public bool IsActive { get; internal set; }
	public IReadOnlyList<MapEntity> Entities { get; internal set; } = [];
}
