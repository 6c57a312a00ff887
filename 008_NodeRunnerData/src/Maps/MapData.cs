using System.Numerics;
using System.Runtime.InteropServices;

namespace NodeRunner.Data.Maps;

/// <summary>
/// Holds one map's edited state. Collections are replaced whole on every edit rather than mutated,
/// so a reader holding the old list or array keeps a consistent view.
/// </summary>
public sealed class MapData
{
	private List<MapEntity> _entities = new();
	private List<CarGenerator> _carGenerators = new();

	// Edited as wholesale snapshots rather than element updates: the view only
	// wakes up from a revision bump to rescan it, so a miss there would be a light
	// that never refreshes. Writing a snapshot then bumping the revision is the
	// contract - a light set never mutates in place, the same rule timecycle
	// modifiers follow.
	private DistantLodLight[] _distantLights = [];
	private LodLight[] _lodLights = [];
	/// <summary>
	/// Parallel to the light arrays by index, but may be shorter than them; any index past its end
	/// counts as not deleted.
	/// </summary>
	private bool[] _deletedLights = [];

	// Same contract: a modifier only changes through SetTimecycleModifier or
	// AddTimecycleModifier, both of which bump the revision, so the render cache
	// can read this with no lock.
	private List<TimecycleModifier> _timecycleModifiers = new();

	// Only ever bumped right after a wholesale snapshot or list change has been
	// written, so a reader that sees the new value also sees the new data.
	private static int _carGeneratorRevision;

	// Same deal for LOD lights: a wholesale array copy then a revision bump.
	private static int _lodLightRevision;

	// And for timecycle modifiers: the view only wakes up from a revision
	// check rather than an element change.
	private static int _timecycleRevision;

	/// <summary>
	/// Fixed at load; ParentHash is the only identity field an edit may change.
	/// </summary>
	public required uint NameHash { get; init; }
	public uint ParentHash { get; set; }
	public uint Flags { get; init; }

	public uint ContentFlags { get; init; }

	/// <summary>
	/// Bit 0 of Flags; no other bit of Flags is read here.
	/// </summary>
	public bool IsScripted => (Flags & 1) != 0;
	public Vector3 StreamingExtentsMin { get; init; }
	public Vector3 StreamingExtentsMax { get; init; }
	public Vector3 EntitiesExtentsMin { get; init; }
	public Vector3 EntitiesExtentsMax { get; init; }
	public required IReadOnlyList<MapEntity> Entities
	{
		// Copied on init, so later changes to the caller's list do not reach the map.
		get => _entities; init => _entities = value.ToList();
	}

	/// <summary>Appends an entity to <see cref="Entities"/> as a fresh list
	/// rather than growing the old one - a plain snapshot swap for the same
	/// reason SetTimecycleModifier is one.</summary>
	internal void AddEntity(MapEntity entity)
	{
		// Copies into a new array and list, so the list a reader already holds never changes under
		// it.
		MapEntity[] old = _entities.ToArray();
		MapEntity[] entities = new MapEntity[old.Length + 1];
		old.CopyTo(entities, 0);
		entities[old.Length] = entity;
		_entities = entities.ToList();
	}

	public IReadOnlyList<CarGenerator> CarGenerators
	{
		get => _carGenerators; init => _carGenerators = value.ToList();
	}

	/// <summary>
	/// Static, so one counter covers every map: a bump on any map means a rescan for all of them.
	/// </summary>
	public static int CarGeneratorRevision => _carGeneratorRevision;

	/// <summary>
	/// Swaps in a whole replacement for one generator, then bumps the revision.
	/// A snapshot rather than a mutation for the same reason the lights are.
	/// </summary>
	public void SetCarGenerator(int index, CarGenerator spot)
	{
		// Copy first: an out-of-range index throws here, before anything is swapped or the
		// revision moves.
		List<CarGenerator> spots = _carGenerators.ToList();
		spots[index] = spot;
		_carGenerators = spots;
		Interlocked.Increment(ref _carGeneratorRevision);
	}

	/// <summary>
	/// Adds a whole new generator on the end of the list, then bumps the
	/// revision. A fresh list rather than a growing one for the same reason the
	/// lights are snapshots.
	/// Returns the index it went in at.
	/// </summary>
	public int AddCarGenerator(CarGenerator spot)
	{
		CarGenerator[] old = _carGenerators.ToArray();
		CarGenerator[] spots = new CarGenerator[old.Length + 1];
		old.CopyTo(spots, 0);
		spots[old.Length] = spot;
		_carGenerators = spots.ToList();
		Interlocked.Increment(ref _carGeneratorRevision);
		// The new item is always last, so the index is the new count minus one: 3 generators
		// before the call returns 3.
		return _carGenerators.Count - 1;
	}

	/// <summary>Every generator that should actually reach the disk: the ones
	/// not flagged deleted.</summary>
	public IEnumerable<CarGenerator> KeptCarGenerators =>
		CarGenerators.Where(static s => !s.IsDeleted);

	/// <summary>
	/// All distant lights, deleted ones included - see <see cref="KeptDistantLights"/>.
	/// </summary>
	public IReadOnlyList<DistantLodLight> DistantLights
	{
		// An array passed in is kept as is, not copied, so the caller must not write to it
		// afterwards.
		get => _distantLights; init => _distantLights = value as DistantLodLight[] ?? value.ToArray();
	}

	/// <summary>
	/// All LOD lights, deleted ones included - see <see cref="KeptLodLights"/>.
	/// </summary>
	public IReadOnlyList<LodLight> LodLights
	{
		get => _lodLights; init => _lodLights = value as LodLight[] ?? value.ToArray();
	}

	public static int LodLightRevision => _lodLightRevision;

	/// <summary>
	/// Swaps in a whole replacement for one distant light, then bumps the
	/// revision. Same snapshot discipline as <see cref="SetTimecycleModifier"/>:
	/// a render thread may be walking the old array right now.
	/// </summary>
	public void SetDistantLight(int index, DistantLodLight light)
	{
		// Clone before writing, so the array a reader holds is left untouched.
		DistantLodLight[] lights = (DistantLodLight[])_distantLights.Clone();
		lights[index] = light;
		_distantLights = lights;
		Interlocked.Increment(ref _lodLightRevision);
	}

	/// <summary>
	/// Swaps in a whole replacement for one LOD light, then bumps the revision -
	/// same snapshot discipline as SetDistantLight.
	/// </summary>
	public void SetLodLight(int index, LodLight details)
	{
		LodLight[] lights = (LodLight[])_lodLights.Clone();
		lights[index] = details;
		_lodLights = lights;
		Interlocked.Increment(ref _lodLightRevision);
	}

	/// <summary>
	/// Adds a whole new distant light, then bumps the revision - same snapshot
	/// discipline as SetDistantLight. Returns the index it went in at.
	/// </summary>
	public int AddDistantLight(DistantLodLight light)
	{
		// No clone needed: the old array is only read, and the new one is built aside and swapped
		// in whole.
		DistantLodLight[] lights = _distantLights;
		DistantLodLight[] added = new DistantLodLight[lights.Length + 1];
		lights.CopyTo(added, 0);
		added[lights.Length] = light;
		_distantLights = added;
		Interlocked.Increment(ref _lodLightRevision);
		// Same revision counter as the LOD lights, so a distant light edit also wakes LOD light
		// views.
		return _distantLights.Length - 1;
	}

	/// <summary>
	/// Adds a whole new LOD light, then bumps the revision - same snapshot discipline as
	/// SetDistantLight. Returns the index it went in at.
	/// </summary>
	public int AddLodLight(LodLight details)
	{
		LodLight[] lights = _lodLights;
		LodLight[] added = new LodLight[lights.Length + 1];
		lights.CopyTo(added, 0);
		added[lights.Length] = details;
		_lodLights = added;
		Interlocked.Increment(ref _lodLightRevision);
		return _lodLights.Length - 1;
	}

	/// <summary>
	/// Whether a light is flagged deleted. An index past the array reads as not
	/// deleted rather than throwing.
	/// </summary>
	public bool IsLightDeleted(int index) =>
		(uint)index < (uint)_deletedLights.Length && _deletedLights[index];

	/// <summary>Flags or unflags one light as deleted, bumping the revision so
	/// the viewer rescans. Same snapshot discipline as SetLodLight - a fresh
	/// array, never an in-place mutation.</summary>
	public void SetLightDeleted(int index, bool deleted)
	{
		// Grown to cover the index, not just copied - an empty array for a
		// map without deleted lights would make the first flag throw.
		bool[] flags = new bool[Math.Max(_deletedLights.Length, index + 1)];
		// Copy after sizing: flagging index 4 on an empty array yields five flags with only the
		// last set.
		_deletedLights.CopyTo(flags, 0);
		flags[index] = deleted;
		_deletedLights = flags;
		// Deleting a light also bumps the LOD light revision, since both lists share these flags.
		Interlocked.Increment(ref _lodLightRevision);
	}

	/// <summary>Whether any light is flagged deleted - lets the writer skip the
	/// filtering copies when nothing is, the common case.</summary>
	public bool HasDeletedLights => Array.IndexOf(_deletedLights, true) >= 0;

	/// <summary>
	/// The distant lights that reach the disk: those not flagged deleted. The
	/// array itself is always kept complete, so indexes into it stay stable.
	/// </summary>
	public IReadOnlyList<DistantLodLight> KeptDistantLights =>
		HasDeletedLights
			? _distantLights.Where((_, i) => !IsLightDeleted(i)).ToArray()
			: _distantLights;

	/// <summary>The kept <see cref="LodLights"/> - see
	/// <see cref="KeptDistantLights"/>.</summary>
	public IReadOnlyList<LodLight> KeptLodLights =>
		HasDeletedLights
			? _lodLights.Where((_, i) => !IsLightDeleted(i)).ToArray()
			: _lodLights;

	/// <summary>How many of the distant lights, counted from the start, are street lights.</summary>
	public int DistantStreetLights { get; init; }

	/// <summary>
	/// How many of the <see cref="DistantStreetLights"/> are not flagged deleted -
	/// the street light count a save keeps.
	/// </summary>
	public int KeptStreetLights
	{
		get
		{
			int kept = 0;
			// Clamped so a count larger than the array cannot read past it: a count of 10 over 6
			// lights checks 6.
			int streetlights = Math.Min(DistantStreetLights, _distantLights.Length);
			for (int i = 0; i < streetlights; i++)
				if (!IsLightDeleted(i)) kept++;
			return kept;
		}
	}

	public int DistantCategory { get; init; }

	/// <summary>
	/// Timecycle modifier zones this map contributes: the atmosphere volumes
	/// that apply per map rather than as one global time of day.
	/// </summary>
	public IReadOnlyList<TimecycleModifier> TimecycleModifiers
	{
		get => _timecycleModifiers; init => _timecycleModifiers = value.ToList();
	}

	public static int TimecycleRevision => _timecycleRevision;

	/// <summary>Swaps in a whole replacement for one zone, then bumps the revision.
	/// A snapshot rather than a mutation, so a reader never sees a half-changed
	/// list.</summary>
	public void SetTimecycleModifier(int index, TimecycleModifier zone)
	{
		// Copy first: an out-of-range index throws before the list or revision changes.
		List<TimecycleModifier> zones = _timecycleModifiers.ToList();
		zones[index] = zone;
		_timecycleModifiers = zones;
		Interlocked.Increment(ref _timecycleRevision);
	}

	/// <summary>
	/// Adds a whole new modifier on the end of the list, then bumps the revision.
	/// A fresh list rather than a growing one for the same reason SetTimecycleModifier
	/// swaps a snapshot. Returns the index it went in at.
	/// </summary>
	public int AddTimecycleModifier(TimecycleModifier zone)
	{
		List<TimecycleModifier> zones = _timecycleModifiers.ToList();
		zones.Add(zone);
		_timecycleModifiers = zones;
		Interlocked.Increment(ref _timecycleRevision);
		// Appended last, so the index is the new count minus one.
		return _timecycleModifiers.Count - 1;
	}

	/// <summary>
	/// Where the map's bytes were read from, or <c>null</c> when there is no
	/// file to save back to.
	/// </summary>
	public string? FilePath { get; internal set; }

	/// <summary>
	/// Set when the map came from the user's own files rather than from the
	/// game's install directory.
	/// </summary>
	public bool IsCustom { get; internal set; }

	/// <summary>
	/// Whether the saved file still matches the edits in memory - that a
	/// save would write exactly what the file already holds.
	/// </summary>
	public bool IsSaved { get; set; }

	/// <summary>
	/// The saved file's content with the edits spliced in, or null when there
	/// is none. Held from save to save.
	/// </summary>
	public byte[]? SavedContent { get; internal set; }

	/// <summary>
	/// Entities not flagged deleted.
	/// </summary>
	public IEnumerable<MapEntity> KeptEntities => Entities.Where(static e => !e.IsDeleted);

	/// <summary>The entity's position in the kept set, or -1 when the
	/// entity is deleted or not in this map.</summary>
	public int KeptIndexOf(MapEntity entity)
	{
		// Counts only kept entities before the match, so with entities [kept, deleted, target] the
		// target's kept index is 1.
		int kept = 0;
		foreach (MapEntity other in Entities)
		{
			// Matches by reference, not by value, so an equal but distinct entity is not found.
			if (ReferenceEquals(other, entity)) return other.IsDeleted ? -1 : kept;
			if (!other.IsDeleted) kept++;
		}
		return -1;
	}
}
