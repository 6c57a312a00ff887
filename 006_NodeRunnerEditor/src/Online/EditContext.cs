/*
 * Turns editor edits into byte messages and replays them on another client. EditCodecs holds one
 * codec per edit type, keyed by runtime type for encoding and by a string tag for decoding. Encode
 * writes the tag, the edit's description and then the codec's payload. Apply reads them back in
 * the same order, lets the codec change the live data it reaches through an EditContext, and
 * rejects a message with bytes left over. Each codec's Write and Apply must therefore handle the
 * same fields in the same order. Collision moves can trail entity moves as an optional part,
 * written and read through CollisionMoveCodec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Paths;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Editor.Online;

/// <summary>
/// Everything that edits need to resolve references as they replay: the
/// open files plus the set's collision edits.
/// </summary>
public sealed class EditContext
{
    /// <summary>
    /// Required because codecs resolve entities, maps and archetypes through it; the other three
    /// may be null when no such file is open.
    /// </summary>
    public required MapLibrary Library { get; init; }
    public PathNetwork? Paths { get; init; }
    /// <summary>
    /// Codecs that need collision edits throw InvalidOperationException when this is null, except
    /// ReadFollowing, which drops the trailing collision part instead.
    /// </summary>
    public CollisionEdits? Collisions { get; init; }
    public ScenarioSet? Scenarios { get; init; }
}

/// <summary>
/// One edit type's wire form: how it is written and how it is applied.
/// </summary>
public abstract class EditCodec
{
    /// <summary>
    /// Written first in every message and used on the receiving side to pick the codec, so it must
    /// be unique across the set and must not change once clients rely on it.
    /// </summary>
    public abstract string Tag { get; }
    /// <summary>
    /// Matched against the edit's exact runtime type, so a subclass of this type does not share its
    /// codec.
    /// </summary>
    public abstract Type EditType { get; }
    /// <summary>
    /// Writes only the payload; EditCodecs.Encode writes the tag and description before it.
    /// </summary>
    public abstract void Write(IEdit edit, EditWriter writer);

    /// <summary>Applies and returns the edit exactly as the user made it.</summary>
    public abstract IEdit Apply(EditReader reader, string description);
}

/// <summary>
/// The cast in Write holds because EditCodecs hands an edit only to the codec registered for its
/// exact type.
/// </summary>
public abstract class EditCodec<T> : EditCodec where T : IEdit
{
    public sealed override Type EditType => typeof(T);
    public sealed override void Write(IEdit edit, EditWriter writer) => Write((T)edit, writer);
    protected abstract void Write(T edit, EditWriter writer);
}

/// <summary>
/// Marks an edit that must never travel. For example one that touches
/// files which only exist on this machine.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class LocalEditAttribute(string reason) : Attribute
{
    /// <summary>
    /// Missing checks only that the attribute is present; the reason is not read there.
    /// </summary>
    public string Reason { get; } = reason;
}

/// <summary>
/// The set of codecs. Used twice: by clients, which apply edits and must
/// understand them all, and by the build, which lists what is missing so
/// that it cannot be forgotten.
/// </summary>
public sealed class EditCodecs
{
    /// <summary>
    /// States whether two clients can agree on the edits. Bump it when the
    /// wire form of any edit changes.
    /// </summary>
    public const int FormatVersion = 3;

    /// <summary>
    /// One entry per codec, since Add refuses a second codec for the same type.
    /// </summary>
    public IReadOnlyCollection<EditCodec> All => _byType.Values;

    public EditCodecs Add(EditCodec codec)
    {
        // A repeated tag or a repeated edit type both throw, the tag being checked first;
        // returning this lets ForEditor chain the calls.
        if (!_byTag.TryAdd(codec.Tag, codec) || !_byType.TryAdd(codec.EditType, codec))
            throw new ArgumentException($"Codec \"{codec.Tag}\" registered twice.", nameof(codec));
        return this;
    }

    /// <summary>The complete set of shareable edits.</summary>
    public static EditCodecs ForEditor() => new EditCodecs()
        .Add(new PlacementCodec())
        .Add(new GroupPlacementCodec())
        .Add(new AddCodec())
        .Add(new InteriorAddCodec())
        .Add(new EntitySetMoveCodec())
        .Add(new EntityRoomCodec())
        .Add(new EntityPortalCodec())
        .Add(new EntitySetCodec())
        .Add(new DeleteCodec())
        .Add(new MergeCodec())
        .Add(new CollisionCodec())
        .Add(new CollisionFlagsCodec())
        .Add(new CollisionAddCodec())
        .Add(new CollisionMoveCodec())
        .Add(new CollisionOpeningCodec())
        .Add(new PathNodeMoveCodec())
        .Add(new PathNodeValuesCodec())
        .Add(new PathNodeDeleteCodec())
        .Add(new PathLinkDeleteCodec())
        .Add(new PathNodeAddCodec())
        .Add(new PathLinkAddCodec())
        .Add(new PathLinkLanesCodec())
        .Add(new ScenarioCodec())
        .Add(new ScenarioAddCodec())
        .Add(new ScenarioDeleteCodec())
        .Add(new RoomCodec())
        .Add(new PortalCodec())
        .Add(new InteriorLayoutCodec())
        .Add(new InteriorCreateCodec())
        .Add(new InteriorDuplicateCodec())
        .Add(new CarGeneratorCodec())
        .Add(new CarGeneratorAddCodec())
        .Add(new CarGeneratorDeleteCodec())
        .Add(new TimecycleCodec())
        .Add(new TimecycleAddCodec())
        .Add(new TimecycleDeleteCodec())
        .Add(new LodLightCodec())
        .Add(new LodLightAddCodec())
        .Add(new LodLightDeleteCodec())
        .Add(new ArchetypeCodec())
        .Add(new DoorReplaceCodec())
        .Add(new GuidCodec());

    /// <summary>Whether this edit can travel: whether a codec exists for it.</summary>
    public bool CanShare(IEdit edit) => _byType.ContainsKey(edit.GetType());

    public byte[] Encode(IEdit edit, MapLibrary library)
    {
        // Lookup is by exact type, as in CanShare, so an edit that CanShare rejects throws here.
        if (!_byType.TryGetValue(edit.GetType(), out var codec))
            throw new NotSupportedException($"No codec for {edit.GetType().Name}.");

        using var writer = new EditWriter(library);
        writer.Write(codec.Tag);
        writer.Write(edit.Description);
        codec.Write(edit, writer);
        return writer.ToArray();
    }

    /// <summary>
    /// The returned edit has already changed the data in the context; the caller gets it back so it
    /// can be undone.
    /// </summary>
    public IEdit Apply(byte[] message, EditContext context)
    {
        // The context goes on the reader so codecs can reach the library and collision edits from
        // inside Apply.
        using var reader = new EditReader(message) { Context = context };
        string tag = reader.ReadString();
        if (!_byTag.TryGetValue(tag, out var codec))
            throw new System.IO.InvalidDataException($"Unknown edit \"{tag}\".");
        // Read between tag and payload, matching Encode, and handed to the codec for the edit it
        // rebuilds.
        string description = reader.ReadString();
        var edit = codec.Apply(reader, description);
        // Leftover bytes mean the two sides disagree on this edit's layout, so the message is
        // rejected.
        if (!reader.AtEnd)
            throw new System.IO.InvalidDataException($"Edit \"{tag}\" longer than expected.");
        return edit;
    }

    /// <summary>
    /// A fingerprint of the format version and of <i>which</i> edits travel.
    /// </summary>
    public string Signature
    {
        get
        {
            // Tags are sorted ordinally so registration order does not change the result; for
            // example version 3 with tags "add" and "move" hashes the text "3|add,move".
            string text = $"{FormatVersion}|{string.Join(",", _byTag.Keys.Order(StringComparer.Ordinal))}";
            // The SHA-256 digest becomes 64 hex characters and is cut to the first 16, i.e. 8
            // bytes. Clients with the same version and tag set get the same string.
            return Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16];
        }
    }

    /// <summary>
    /// The edit types that do not travel and are not marked
    /// <see cref="LocalEditAttribute"/>.
    /// </summary>
    public IReadOnlyList<Type> Missing(params System.Reflection.Assembly[] assemblies)
    {
        // Concrete classes implementing IEdit, minus those with a codec and those marked local,
        // sorted by full name so the list is the same from run to run.
        IReadOnlyList<Type> missing = [.. assemblies
            .SelectMany(a => a.GetTypes())
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IEdit).IsAssignableFrom(t))
            .Where(t => !_byType.ContainsKey(t) && t.GetCustomAttribute<LocalEditAttribute>() is null)
            .OrderBy(t => t.FullName, StringComparer.Ordinal)];
        return missing;
    }

    /// <summary>
    /// Used by Encode, CanShare and Missing.
    /// </summary>
    private readonly Dictionary<Type, EditCodec> _byType = [];
    /// <summary>
    /// Used by Apply to decode; Signature hashes its keys.
    /// </summary>
    private readonly Dictionary<string, EditCodec> _byTag = [];
}

internal sealed class PlacementCodec : EditCodec<PlacementEdit>
{
    public override string Tag => "move";

    protected override void Write(PlacementEdit edit, EditWriter w)
    {
        // Only the end placement travels; the receiver takes its own current placement as the
        // before state.
        w.WriteEntity(edit.Entity);
        w.Write(edit.After);
        CollisionMoveCodec.WriteFollowing(edit.Collision, w);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var entity = r.ReadEntity();
        var after = r.ReadPlacement();
        // Captured before ApplyTo, so the returned edit undoes to this client's prior state.
        var before = Placement.Of(entity);
        after.ApplyTo(entity);
        // The trailing collision move is read last, in the order Write put it.
        return new PlacementEdit(entity, before, after, description)
        { Collision = CollisionMoveCodec.ReadFollowing(r, description) };
    }
}

internal sealed class GroupPlacementCodec : EditCodec<GroupPlacementEdit>
{
    public override string Tag => "move-group";

    protected override void Write(GroupPlacementEdit edit, EditWriter w)
    {
        w.WriteEntities(edit.Selection);
        // One placement per entity, in selection order.
        w.WriteList(edit.After, w.Write);
        CollisionMoveCodec.WriteFollowing(edit.Collision, w);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var entities = r.ReadEntities();
        var after = r.ReadList(r.ReadPlacement);
        // Checked before any entity moves, so a mismatched message leaves every placement as it
        // was; for example 3 entities with 2 placements throws.
        if (after.Count != entities.Count)
            throw new System.IO.InvalidDataException("Group sizes differ.");
        // All before states are taken first; then each entity gets the placement at its own index.
        var before = entities.Select(Placement.Of).ToList();
        for (int i = 0; i < entities.Count; i++)
            after[i].ApplyTo(entities[i]);
        return new GroupPlacementEdit(entities, before, after, description)
        { Collision = CollisionMoveCodec.ReadFollowing(r, description) };
    }
}

internal sealed class AddCodec : EditCodec<AddEdit>
{
    public override string Tag => "add";

    protected override void Write(AddEdit edit, EditWriter w)
    {
        // The entities are new: they travel whole, together with the map
        // they were added to.
        var list = edit.Entities.ToList();
        // Every added entity is written against the first one's map, so the edit needs at least
        // one entity and they all land in that map.
        w.WriteMap(list[0].Map ?? throw new InvalidOperationException("Added object without a map."));
        w.WriteList(list, w.WriteNewEntity);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        var library = r.Context.Library;
        // New entities are built from the message, then turned into interior entities where their
        // archetype is an interior.
        var entities = r.ReadList(r.ReadNewEntity)
            .Select(e => AsInterior(e, library)).ToList();
        return AddEdit.Apply(library, map, entities, description);
    }

    /// <summary>
    /// Returns a copy marked as an interior entity when the entity's
    /// archetype is an interior; otherwise the entity itself.
    /// </summary>
    private static MapEntity AsInterior(MapEntity e, MapLibrary library)
    {
        // An archetype the library does not know gives null, and the entity is kept as read.
        var arch = library.GetArchetype(e.ArchetypeHash);
        if (arch?.Kind is not ArchetypeKind.Interior)
            return e;

        // A new object is built instead of changing e: the fields listed here are copied and
        // IsInterior is set.
        return new MapEntity
        {
            ArchetypeHash = e.ArchetypeHash,
            Position = e.Position,
            StoredRotation = e.StoredRotation,
            Scale = e.Scale,
            Flags = e.Flags,
            Guid = e.Guid,
            LodDistance = e.LodDistance,
            ChildLodDistance = e.ChildLodDistance,
            LodLevel = e.LodLevel,
            ParentIndex = e.ParentIndex,
            IsInterior = true,
        };
    }
}

internal sealed class InteriorAddCodec : EditCodec<InteriorAddEdit>
{
    public override string Tag => "add-interior";

    protected override void Write(InteriorAddEdit edit, EditWriter w)
    {
        // The interior comes from the first selected placement, so all new entities go into that
        // one interior.
        w.WriteEntity(edit.Selection[0].Interior ?? throw new InvalidOperationException("Not in an interior."));
        // Each placement travels as its full definition, since the receiver has no such entity
        // yet.
        w.WriteList(edit.Selection, p => w.WriteNewEntity(p.Definition ?? throw new InvalidOperationException("No definition.")));
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var interior = r.ReadEntity();
        var definitions = r.ReadList(r.ReadNewEntity);
        return InteriorAddEdit.Apply(r.Context.Library, interior, definitions, description);
    }
}

internal sealed class EntitySetMoveCodec : EditCodec<EntitySetMoveEdit>
{
    public override string Tag => "entity-set-move";

    protected override void Write(EntitySetMoveEdit edit, EditWriter w)
    {
        // The entities as placed before the move, then the target set index.
        w.WriteEntities(edit.OldPlaced);
        w.Write(edit.SetIndex);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var entities = r.ReadEntities();
        // The entities are read before the index, matching the write order.
        return EntitySetMoveEdit.Apply(r.Context.Library, entities, r.ReadInt(), description);
    }
}

internal sealed class EntityRoomCodec : EditCodec<EntityRoomEdit>
{
    public override string Tag => "entity-room";

    protected override void Write(EntityRoomEdit edit, EditWriter w)
    {
        w.WriteEntities(edit.Selection);
        w.WriteList(edit.Rooms, w.Write);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var entities = r.ReadEntities();
        return EntityRoomEdit.Apply(r.Context.Library, entities, r.ReadList(r.ReadInt), description);
    }
}

internal sealed class EntityPortalCodec : EditCodec<EntityPortalEdit>
{
    public override string Tag => "entity-portal";

    protected override void Write(EntityPortalEdit edit, EditWriter w)
    {
        w.WriteEntities(edit.Selection);
        // Each place is two ints, Item1 then Item2, read back in that order into a tuple.
        w.WriteList(edit.Places, p => { w.Write(p.Item1); w.Write(p.Item2); });
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var entities = r.ReadEntities();
        var places = r.ReadList(() => (r.ReadInt(), r.ReadInt()));
        return EntityPortalEdit.Apply(r.Context.Library, entities, places, description);
    }
}
internal sealed class ArchetypeCodec : EditCodec<ArchetypeEdit>
{
    public override string Tag => "archetype";

    protected override void Write(ArchetypeEdit edit, EditWriter w)
    {
        w.WriteEntities(edit.Selection);
        w.Write(edit.Archetype);
    }

    public override IEdit Apply(EditReader r, string description) =>
        ArchetypeEdit.Apply(r.ReadEntities(), r.ReadUInt(), description);
}

internal sealed class GuidCodec : EditCodec<GuidEdit>
{
    public override string Tag => "guid";

    protected override void Write(GuidEdit edit, EditWriter w)
    {
        w.WriteEntities(edit.Selection);
        w.WriteList(edit.Guids, w.Write);
    }

    public override IEdit Apply(EditReader r, string description) =>
        GuidEdit.Apply(r.ReadEntities(), r.ReadList(r.ReadUInt), description);
}

internal sealed class DoorReplaceCodec : EditCodec<DoorReplaceEdit>
{
    public override string Tag => "door-replace";

    protected override void Write(DoorReplaceEdit edit, EditWriter w)
    {
        w.WriteEntities(edit.Selection);
        w.Write(edit.Archetype);
        w.WriteList(edit.After, w.Write);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var entities = r.ReadEntities();
        uint archetype = r.ReadUInt();
        var after = r.ReadList(r.ReadPlacement);
        // As with group moves, one placement per entity, checked before DoorReplaceEdit.Apply
        // changes anything.
        if (after.Count != entities.Count)
            throw new System.IO.InvalidDataException("Group sizes differ.");
        return DoorReplaceEdit.Apply(entities, archetype, after, description);
    }
}

internal sealed class EntitySetCodec : EditCodec<EntitySetEdit>
{
    public override string Tag => "entity-set";

    protected override void Write(EntitySetEdit edit, EditWriter w)
    {
        w.WriteEntity(edit.Interior);
        // All four fields always travel; the receiver uses Index only when renaming.
        w.Write(edit.IsCreation);
        w.Write(edit.Index);
        w.Write(edit.NewName);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var interior = r.ReadEntity();
        bool create = r.ReadBool();
        int index = r.ReadInt();
        uint name = r.ReadUInt();
        // Creation and renaming go through different factories; the uint name is used by both.
        return create
            ? EntitySetEdit.Create(r.Context.Library, interior, name, description)
            : EntitySetEdit.Rename(r.Context.Library, interior, index, name, description);
    }
}

internal sealed class DeleteCodec : EditCodec<DeleteEdit>
{
    public override string Tag => "delete";

    protected override void Write(DeleteEdit edit, EditWriter w)
    {
        // The plan names the entities to be deleted, and the children and
        // parents that are to be cut loose.
        var plan = edit.Plan;
        w.WriteEntities(plan.Targets);
        w.WriteEntities(plan.Entities);
        w.WriteEntities(plan.Children);
        w.WriteEntities(plan.Parents);
        w.WriteEntities(plan.Copies);
        w.WriteEntities(plan.KeptParents);
    }

    /// <summary>
    /// Object initializer assignments run in the order written, so the six lists are read in the
    /// order Write wrote them.
    /// </summary>
    public override IEdit Apply(EditReader r, string description) =>
        DeleteEdit.Apply(r.Context.Library, new DeletionPlan
        {
            Targets = r.ReadEntities(),
            Entities = r.ReadEntities(),
            Children = r.ReadEntities(),
            Parents = r.ReadEntities(),
            Copies = r.ReadEntities(),
            KeptParents = r.ReadEntities(),
        }, description);
}

internal sealed class MergeCodec : EditCodec<MergeEdit>
{
    public override string Tag => "merge";

    protected override void Write(MergeEdit edit, EditWriter w)
    {
        // Each move sends its entity and Item3 as the target placement; Item2 is not sent.
        w.WriteList(edit.Moves, m => { w.WriteEntity(m.Item1); w.Write(m.Item3); });
        w.WriteEntities(edit.Deleted);
        // A flag comes before the added part, so a merge that adds nothing writes no map and needs
        // no first entity to name one.
        w.Write(edit.Added.Count > 0);
        if (edit.Added.Count > 0)
        {
            w.WriteMap(edit.Added[0].Map ?? throw new InvalidOperationException("Added object without a map."));
            w.WriteList(edit.Added, w.WriteNewEntity);
        }
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var plan = new MergePlan();
        // The pairs rebuild the plan's moves from this client's own entities.
        plan.Moves.AddRange(r.ReadList(() => (r.ReadEntity(), r.ReadPlacement())));
        plan.Deletions.AddRange(r.ReadEntities());
        MapData? map = null;
        var added = new List<MapEntity>();
        // When nothing was added the map stays null and the list stays empty.
        if (r.ReadBool())
        {
            map = r.ReadMap();
            added = r.ReadList(r.ReadNewEntity);
        }
        return MergeEdit.Apply(r.Context.Library, plan, map, added, description);
    }
}

internal sealed class CollisionCodec : EditCodec<CollisionEdit>
{
    public override string Tag => "collision";

    protected override void Write(CollisionEdit edit, EditWriter w)
    {
        // Only the end state travels.
        w.WriteList(edit.After, a =>
        {
            // Each end state is the polygon's path and index, Item2 as a bool, then the optional
            // material.
            w.Write(a.Polygon.Path);
            w.Write(a.Polygon.Polygon);
            w.Write(a.Item2);
            // A flag says whether a material is set, and a byte always follows, 0 when absent, so
            // the layout does not depend on it.
            w.Write(a.Material is not null);
            w.Write(a.Material ?? (byte)0);
        });
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var after = r.ReadList(() =>
        {
            var polygon = new CollisionPolygon(r.ReadString(), r.ReadInt());
            bool state = r.ReadBool();
            bool hadSurface = r.ReadBool();
            byte surface = r.ReadByte();
            // An absent material comes back as null, not as the 0 that was written.
            return (polygon, state, hadSurface ? surface : (byte?)null);
        });
        // The end states go to ToStates on this client's collision edits; with none open this
        // throws.
        return CollisionEdit.ToStates(r.Context.Collisions ?? throw new InvalidOperationException("No collision edits here."), description, after);
    }
}

/// <summary>
/// A change to polygon flags alone.
/// </summary>
internal sealed class CollisionFlagsCodec : EditCodec<CollisionFlagsEdit>
{
    public override string Tag => "collision-flags";

    protected override void Write(CollisionFlagsEdit edit, EditWriter w) => w.WriteList(edit.After, a =>
    {
        w.Write(a.Polygon.Path);
        w.Write(a.Polygon.Polygon);
        // Same pattern as the material in CollisionCodec, with a ushort: flag, then value, 0 when
        // unset.
        w.Write(a.Flags is not null);
        w.Write(a.Flags ?? 0);
    });

    public override IEdit Apply(EditReader r, string description) => CollisionFlagsEdit.ToStates(
        r.Context.Collisions ?? throw new InvalidOperationException("No collision edits here."),
        description,
        r.ReadList(() =>
        {
            var polygon = new CollisionPolygon(r.ReadString(), r.ReadInt());
            bool hadFlags = r.ReadBool();
            ushort flags = r.ReadUShort();
            // Null for "no flags" is rebuilt from the flag, not from the value.
            return (polygon, hadFlags ? flags : (ushort?)null);
        }));
}

internal sealed class CollisionAddCodec : EditCodec<CollisionAddEdit>
{
    public override string Tag => "collision-add";

    protected override void Write(CollisionAddEdit edit, EditWriter w)
    {
        // The triangles travel as numbers.
        w.Write(edit.Path);
        w.WriteList(edit.Triangles, t =>
        {
            // Corners travel as a length-prefixed list of floats, checked on read.
            w.WriteList(t.Corners, w.Write);
            w.Write(t.Material);
            w.Write(t.Flags);
        });
    }

    public override IEdit Apply(EditReader r, string description)
    {
        string path = r.ReadString();
        var triangles = r.ReadList(() =>
        {
            var corners = r.ReadList(r.ReadFloat);
            // Exactly nine floats per triangle; any other count rejects the message before a
            // triangle is built.
            if (corners.Count != 9)
                throw new System.IO.InvalidDataException("Collision triangle: 9 numbers expected.");
            byte material = r.ReadByte();
            ushort flags = r.ReadUShort();
            return new CollisionTriangle(corners.ToArray(), material, flags);
        });
        var edit = new CollisionAddEdit(r.Context.Collisions ?? throw new InvalidOperationException("No collision edits here."), description, path, triangles);
        // Redo applies the new triangles, so the returned edit is already in effect, as Apply
        // requires.
        edit.Redo();
        return edit;
    }
}

internal sealed class CollisionMoveCodec : EditCodec<CollisionMoveEdit>
{
    public override string Tag => "collision-move";

    protected override void Write(CollisionMoveEdit edit, EditWriter w) => WriteMoves(edit, w);

    public override IEdit Apply(EditReader r, string description)
    {
        var moves = ReadMoves(r);
        var edit = new CollisionMoveEdit(r.Context.Collisions ?? throw new InvalidOperationException("No collision edits here."), description, moves);
        edit.Redo();
        return edit;
    }

    /// <summary>
    /// Shared by the stand-alone move and the trailing part of entity moves, so both use one
    /// layout.
    /// </summary>
    private static void WriteMoves(CollisionMoveEdit edit, EditWriter w) => w.WriteList(edit.Moves, m =>
    {
        w.Write(m.Path);
        w.WriteList(m.Move.Polygons, w.Write);
        w.WriteList(m.Move.Matrix, w.Write);
    });

    private static System.Collections.Generic.List<(string, CollisionMove)> ReadMoves(EditReader r) => r.ReadList(() =>
        {
            string path = r.ReadString();
            var polygons = r.ReadList(r.ReadInt);
            var matrix = r.ReadList(r.ReadFloat);
            // The matrix must hold 16 floats, or the message is rejected.
            if (matrix.Count != 16)
                throw new System.IO.InvalidDataException("Collision move: 16 numbers expected.");
            return (path, new CollisionMove(polygons.ToArray(), matrix.ToArray()));
        });

    /// <summary>An optional, following collision part - null when absent.</summary>
    public static void WriteFollowing(CollisionMoveEdit? edit, EditWriter w)
    {
        // Presence flag first; the moves follow only when there is an edit.
        w.Write(edit is not null);
        if (edit is not null)
            WriteMoves(edit, w);
    }

    public static CollisionMoveEdit? ReadFollowing(EditReader r, string description)
    {
        if (!r.ReadBool())
            return null;
        // Moves are read even when no collision edits are open, so their bytes are consumed and
        // Apply's end check still passes.
        var moves = ReadMoves(r);
        var collisions = r.Context.Collisions;
        // Without collision edits the trailing part is dropped and the entity edit goes ahead
        // alone.
        if (collisions is null)
            return null;
        var edit = new CollisionMoveEdit(collisions, description, moves);
        // Redo applies the moves, as the stand-alone CollisionMoveCodec does.
        edit.Redo();
        return edit;
    }
}
