using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// One entity placed by a map, with the values the file held kept beside the
/// edited ones.
/// </summary>
public sealed class MapEntity
{
	public required uint ArchetypeHash
	{
		// Init sets the edited and file values together, so they start equal and only SetArchetype
		// moves them apart.
		get => _archetypeHash; init => _archetypeHash = _fileArchetypeHash = value;
	}
	// What the file actually held, kept beside the edited value the way Position
	// is.
	private uint _archetypeHash, _fileArchetypeHash;

	/// <summary>What the file held, as distinct from <see cref="ArchetypeHash"/>,
	/// which an edit may change.</summary>
	public uint FileArchetypeHash => _fileArchetypeHash;

	/// <summary>Points the entity at another model. An interior, and an object
	/// inside one, cannot be changed this way.</summary>
	public void SetArchetype(uint archetypeHash)
	{
		// Checked before any change, so a refused call leaves the hash and revision as they were.
		if (Interior is not null || IsInterior)
			throw new InvalidOperationException(
				"The type of an interior or of an object inside one cannot be changed.");
		_archetypeHash = archetypeHash;
		Revision++;
	}

	public required Vector3 Position
	{
		// Init sets both values, so FilePosition keeps the loaded position however often the
		// entity moves.
		get => _position; init => _position = _filePosition = value;
	}
	// The position the file held, which Position shifts as the editor moves the
	// placement.
	private Vector3 _position, _filePosition;

	/// <summary>See <see cref="FileArchetypeHash"/>.</summary>
	public Vector3 FilePosition => _filePosition;
	/// <summary>The rotation as the file stores it: the inverse of
	/// <see cref="Orientation"/> for ordinary entities, the orientation itself
	/// for interiors.</summary>
	public Quaternion StoredRotation
	{
		get => _storedRotation; init => _storedRotation = value;
	}

	private Quaternion _storedRotation = Quaternion.Identity;
	public Vector3 Scale
	{
		get => _scale; init => _scale = value;
	}
	private Vector3 _scale = Vector3.One;

	public uint Flags { get; init; }
	public uint Guid
	{
		get => _guid; init => _guid = value;
	}
	private uint _guid;

	public void SetGuid(uint guid) => _guid = guid;

	public int SourceIndex { get; init; } = -1;
	public int ParentIndex { get; init; } = -1;
	public bool IsDeleted { get; internal set; }
	public bool LodInParentMap => (Flags & 0b1000) != 0;
	/// <summary>
	/// Any of these flag bits keeps the entity out of the main view.
	/// </summary>
	private const uint OnlyInShadowsOrReflections = 0x2A800000;
	public bool IsDrawnInMainView => (Flags & OnlyInShadowsOrReflections) == 0;
	public float LodDistance { get; init; }
	public float ChildLodDistance { get; init; }
	/// <summary>The LOD band the entity is streamed, and so drawn, in.</summary>
	public LodLevel LodLevel { get; init; }
	public int ChildCount { get; init; } = 0;

	public IReadOnlyList<MapEntity> InteriorEntities { get; internal set; } = [];

	/// <summary>
	/// Streamed entity sets of the shell this one places, each with its children
	/// already placed.
	/// </summary>
	public IReadOnlyList<PlacedEntitySet> EntitySets { get; internal set; } = [];

	public bool IsInterior { get; init; }

	/// <summary>The streamed entity set this entity belongs to, if any.</summary>
	public PlacedEntitySet? EntitySet { get; internal set; }

	/// <summary>
	/// The instance shell this entity lives inside - what
	/// <see cref="SetPlacement"/> resolves against. Null for ordinary map entities.
	/// </summary>
	public MapEntity? Interior { get; private init; } = null;

	/// <summary>
	/// The map this lives in, when it has one.
	/// </summary>
	public MapData? Map { get; internal set; } = null;

	/// <summary>
	/// The index this entity is registered in, told whenever it moves.
	/// </summary>
	internal MapLibrary? Index { get; set; }

	internal (int cx, int cy) IndexedCell { get; set; }

	// The room and portal of the interior this entity sits in, -1 when none.
	public int InteriorRoom
	{
		get => _interiorRoom; init => _interiorRoom = value;
	}
	public int InteriorPortal
	{
		get => _interiorPortal; init => _interiorPortal = value;
	}

	/// <summary>Moves the entity to another room and portal, its copies with it.</summary>
	internal void SetInteriorPlace(int room, int portal)
	{
		_interiorRoom = room;
		_interiorPortal = portal;
		// Copies share room and portal with their definition, so all of them move together.
		foreach (MapEntity copy in _copies ?? [])
		{
			copy._interiorRoom = room;
			copy._interiorPortal = portal;
		}
	}

	public bool IsWindowView { get; internal set; }

	private int _interiorRoom = -1, _interiorPortal = -1;
	// Bumped on every change to the model or the placement, so caches keyed on
	// it can tell when to rebuild.
	public int Revision { get; private set; } = 0;
	public bool CanEdit => true;
	public bool CanDelete => true;
	/// <summary>The interior definition this is an instance of - null
	/// unless <see cref="Interior"/> is set. Move one and the rest follow
	/// automatically.</summary>
	public MapEntity? Definition => _definition;
	private MapEntity? _definition;
	/// <summary>The copies placed from this definition. Empty unless this is
	/// some copy's definition.</summary>
	public IReadOnlyList<MapEntity> Copies => _copies ?? [];
	private List<MapEntity>? _copies;

	/// <summary>
	/// The entity this one was copied from by <see cref="CopyDefinition"/>.
	/// </summary>
	public MapEntity? MovedFrom { get; init; } = null;

	/// <summary>
	/// Moving an instance places it again from its definition: the editor sees
	/// world space, the definition holds shell space, so the move is carried
	/// into the shell and applied there. Copies and props follow.
	/// </summary>
	public void SetPlacement(Vector3 position, Quaternion orientation, Vector3 scale)
	{
		MapEntity? shell = Interior;
		MapEntity? definition = _definition;
		if (shell is not null && definition is not null)
		{
			// Shell space from world: subtract the shell position, then rotate by the inverse
			// shell rotation. Shell at (10,0,0) unrotated: world (12,0,0) becomes (2,0,0).
			Quaternion inverse = Quaternion.Inverse(shell.Orientation);
			// The shell's rotation pre-multiplies whatever the instance stores.
			definition.SetPlacement(Vector3.Transform(position - shell.Position, inverse),
				Quaternion.Normalize(inverse * orientation), scale);
			return;
		}
		_position = position;
		// Interiors store their orientation as is; other entities store its inverse, the same rule
		// Orientation reads back.
		_storedRotation = IsInterior ? orientation : Quaternion.Inverse(orientation);
		_scale = scale;

		Revision++;
		// Relocate runs after the new position is written, so the index reads the new place.
		Index?.Relocate(this);

		// Copies and props are re-placed only after this entity's own fields are set, since they
		// read them.
		foreach (MapEntity copy in _copies ?? [])
			copy.FollowInterior();
		// A definition's props follow it, each through its own placement.
		foreach (MapEntity inner in InteriorEntities)
			inner.FollowInterior();
		foreach (PlacedEntitySet set in EntitySets)
			foreach (MapEntity prop in set.Entities)
				prop.FollowInterior();
	}

	/// <summary>
	/// Places a copy of this definition inside the given instance, remembered
	/// among <see cref="Copies"/> so it follows later moves.
	/// </summary>
	internal MapEntity PlaceInside(MapEntity instance)
	{
		(Vector3 position, Quaternion rotation) = PlacedInside(instance);
		// The definition field is set here and never elsewhere, and a copy of an interior cannot
		// change its model.
		MapEntity copy = new()
		{
			ArchetypeHash = ArchetypeHash, Position = position,
			StoredRotation = rotation, Scale = Scale, Flags = Flags,
			Guid = Guid, LodDistance = LodDistance, ChildLodDistance = ChildLodDistance,
			LodLevel = LodLevel,
			Interior = instance, Map = instance.Map,
			InteriorRoom = InteriorRoom, InteriorPortal = InteriorPortal,
			IsWindowView = IsWindowView, _definition = this
		};
		(_copies ??= []).Add(copy);
		return copy;
	}

	/// <summary>
	/// A copy of this entity's records, noting the entity it was moved from.
	/// </summary>
	internal MapEntity CopyDefinition(MapEntity movedFrom) => new()
	{
		ArchetypeHash = ArchetypeHash, Position = Position,
		StoredRotation = StoredRotation, Scale = Scale,
		Flags = Flags, Guid = Guid, SourceIndex = SourceIndex,
		ParentIndex = ParentIndex, LodDistance = LodDistance,
		ChildLodDistance = ChildLodDistance, LodLevel = LodLevel, ChildCount = ChildCount,
		InteriorRoom = InteriorRoom, InteriorPortal = InteriorPortal,
		IsWindowView = IsWindowView, IsDeleted = IsDeleted, IsInterior = IsInterior,
		MovedFrom = movedFrom
	};

	/// <summary>
	/// Position: shell position plus the definition's offset rotated by the shell; an offset
	/// (1,0,0) in a shell at (5,0,0) with no rotation lands at (6,0,0).
	/// </summary>
	private (Vector3 position, Quaternion rotation) PlacedInside(MapEntity instance) => (
		instance.Position + Vector3.Transform(Position, instance.Orientation),
		// Outermost computed first - pre-multiplying each step by the parent's
		// rotation would invert the whole chain from the third level down.
		Quaternion.Inverse(instance.Orientation * Orientation));

	/// <summary>
	/// Re-places a copy from its definition; does nothing for an entity that is
	/// not a copy.
	/// </summary>
	private void FollowInterior()
	{
		if (Interior is null || _definition is null) return;

		(Vector3 position, Quaternion rotation) = _definition.PlacedInside(Interior);
		_position = position;
		_storedRotation = rotation;
		// Scale is taken from the definition as is; only position and rotation are carried through
		// the shell.
		_scale = _definition.Scale;
		Revision++;
	}
	// The LOD parent, with its children below it.
	public MapEntity? Parent { get; internal set; } = null;
	public IReadOnlyList<MapEntity> Children => _children ?? [];
	/// <summary>
	/// Links a child under this entity and sets its <see cref="Parent"/>.
	/// </summary>
	internal void AddChild(MapEntity child)
	{
		(_children ??= []).Add(child);
		// The parent link is set with the list entry, so Children and Parent always agree for
		// links made here.
		child.Parent = this;
	}
	private List<MapEntity>? _children;

	/// <summary>
	/// The reverse of how SetPlacement stores it: interiors read their rotation as is, others
	/// invert it.
	/// </summary>
	public Quaternion Orientation => IsInterior ? StoredRotation : Quaternion.Inverse(StoredRotation);
	/// <summary>Object to world, what the view paints:
	/// <c>scale * rotation(orientation) * translation</c>, row vectors. Derived,
	/// not stored, so it cannot drift from what the file holds.</summary>
	public Matrix4x4 Transform => Matrix4x4.CreateScale(Scale)
		* Matrix4x4.CreateFromQuaternion(Orientation)
		* Matrix4x4.CreateTranslation(Position);
}
