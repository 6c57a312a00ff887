/*
 * Builds each kind of editor edit from a table of factories keyed by name. Each factory changes
 * the World it is handed and returns the edit. The theory runs every key: it compares World dumps
 * before and after, encodes the edit with the codecs, applies the bytes to a second World, then
 * undoes and redoes through the history on both sides. The remaining tests check that the codec
 * set covers every edit type, rejects malformed or mismatched messages and duplicate tags, and
 * that the history drops the redo list and tracks the save point.
 */
using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Paths;
using NodeRunner.Data.Scenarios;
using NodeRunner.Editor.Online;

namespace NodeRunner.Editor.Tests;

/// <summary>
/// Each kind of edit, made in one world: it travels through its codec to a twin world and must
/// leave it the same, then it is undone and redone through the history.
/// </summary>
public class EditTests
{
    /// <summary>
    /// An edit built with its constructor has not changed anything yet. Done runs Redo once so the
    /// world already holds the change, as the static Apply factories leave it, before the theory
    /// adds it to the history.
    /// </summary>
    private static IEdit Done(IEdit edit)
    {
        edit.Redo();
        return edit;
    }

    private static readonly Vector3 Up = new(0, 0, 1);
    /// <summary>
    /// The target placement moves x along X and 1 along Y, turns 0.5 radians about the Z axis, and
    /// scales by 1.5 on every axis.
    /// </summary>
    private static Placement Moved(MapEntity e, float x) => new(e.Position + new Vector3(x, 1, 0), Quaternion.CreateFromAxisAngle(Up, 0.5f), new Vector3(1.5f));
    private static MapEntity NewProp(float x) => new() { ArchetypeHash = World.Prop, Position = new(x, 7, 0), Guid = 77, LodDistance = 50 };
    private static ScenarioValues PointAt(float x) => new(new(x, 3, 0), 1, 0x6002, 50, 1, 20, 0, 2, 3, 4);
    private static readonly CollisionTriangle Triangle = CollisionTriangle.Of(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), 3, 4);

    /// <summary>
    /// Each factory gets a fresh World and picks its targets by index. It therefore needs the
    /// fixture to have at least two main entities, a car generator, a LOD light, a timecycle
    /// modifier, an interior entity, a scenario point and path nodes 0 to 2. The factories marked
    /// with ! assume the path and scenario Apply calls do not return null on this fixture.
    /// </summary>
    private static readonly Dictionary<string, Func<World, IEdit>> Edits = new()
    {
        // Entities and archetypes.
        ["placement"] = w => Done(new PlacementEdit(w.Main.Entities[0], Placement.Of(w.Main.Entities[0]), Moved(w.Main.Entities[0], 2), "move")),
        ["group placement"] = w => Done(new GroupPlacementEdit([w.Main.Entities[0], w.Main.Entities[1]],
            [Placement.Of(w.Main.Entities[0]), Placement.Of(w.Main.Entities[1])], [Moved(w.Main.Entities[0], 1), Moved(w.Main.Entities[1], 3)], "move")),
        ["add"] = w => AddEdit.Apply(w.Library, w.Main, [NewProp(30), NewProp(31)], "add"),
        ["delete"] = w => DeleteEdit.Apply(w.Library, DeletionPlan.For(w.Main.Entities[1]), "delete"),
        ["merge"] = w =>
        {
            var plan = new MergePlan();
            plan.Moves.Add((w.Main.Entities[0], Moved(w.Main.Entities[0], 4)));
            plan.Deletions.Add(w.Main.Entities[1]);
            return MergeEdit.Apply(w.Library, plan, w.Main, [NewProp(40)], "merge");
        },
        ["archetype"] = w => ArchetypeEdit.Apply([w.Main.Entities[0]], World.Other, "type"),
        ["guid"] = w => GuidEdit.Apply([w.Main.Entities[0], w.Main.Entities[1]], [91, 92], "guid"),
        ["door replace"] = w => DoorReplaceEdit.Apply([w.Main.Entities[0]], World.Other, [Moved(w.Main.Entities[0], 1)], "door"),
        // Collisions.
        ["collision remove"] = w => Done(CollisionEdit.Remove(w.Collisions, [new("a.ybn", 2), new("a.ybn", 3)])),
        ["collision material"] = w => Done(CollisionEdit.SetMaterial(w.Collisions, [new("a.ybn", 2)], 5, "stone")),
        ["collision flags"] = w => CollisionFlagsEdit.ToStates(w.Collisions, "flags", [(new("a.ybn", 2), (ushort)8)]),
        ["collision add"] = w => Done(new CollisionAddEdit(w.Collisions, "add", "a.ybn", [Triangle])),
        ["collision move"] = w => Done(new CollisionMoveEdit(w.Collisions, "move", [("a.ybn", CollisionMove.Of([1, 2], Matrix4x4.CreateTranslation(1, 2, 3)))])),
        ["collision opening"] = w => Done(new CollisionOpeningEdit(w.Collisions, "opening", [("a.ybn", new CollisionOpening([1, 2, 3], [0, 1, 0], 1, 2, 0.3f))])),
        // Car generators.
        ["car generator"] = w => Done(new CarGeneratorEdit(w.Main, 0, w.Main.CarGenerators[0], w.Main.CarGenerators[0] with { Position = new(6, 6, 1), CarModel = 8 }, "car")),
        ["car generator add"] = w => CarGeneratorAddEdit.Apply(w.Main, w.Main.CarGenerators[0] with { Position = new(9, 9, 0) }, "car"),
        ["car generator delete"] = w => CarGeneratorDeleteEdit.Apply(w.Main, 0, "car"),
        // LOD lights.
        ["lod light"] = w =>
        {
            var before = LodLightValues.Of(w.Distant, w.Lod, 0);
            var after = new LodLightValues(new DistantLodLight(new(4, 5, 6), 0x00FF00FF), before.Details!.Value with { Falloff = 9 });
            return Done(new LodLightEdit(w.Distant, w.Lod, 0, before, after, "light"));
        },
        ["lod light add"] = w => LodLightAddEdit.Apply(w.Distant, w.Lod, new DistantLodLight(new(7, 7, 7), 1), new LodLight(Up, 1, 2, 3, 4, 5, 6, 7), "light"),
        ["lod light delete"] = w => LodLightDeleteEdit.Apply(w.Distant, w.Lod, 0, "light"),
        // Path nodes.
        ["path node move"] = w => Done(new PathNodeMoveEdit(w.Paths, w.Node(0), w.Node(0).Position, new(101, 102, 3), "move")),
        ["path node values"] = w => Done(new PathNodeValuesEdit(w.Paths, w.Node(0), w.Node(0).Values, new PathNodeValues(9, 8, 7, 6, 5, 4), "values")),
        ["path node delete"] = w => PathNodeDeleteEdit.Apply(w.Paths, w.Node(2), "delete")!,
        ["path link delete"] = w => PathLinkDeleteEdit.Apply(w.Paths, w.Node(0), w.Node(1), "delete")!,
        ["path node add"] = w => PathNodeAddEdit.Apply(w.Paths, new(105, 110, 0), false, new PathNodeValues(1, 1, 1, 1, 1, 1), 0, w.Node(2), 2, 1, "add")!,
        ["path link add"] = w => PathLinkAddEdit.Apply(w.Paths, w.Node(1), w.Node(2), 1, 2, "link")!,
        ["path link lanes"] = w => PathLinkLanesEdit.Apply(w.Paths, w.Node(0), w.Node(1), 3, 2, "lanes")!,
        // Rooms, portals, entity sets and interiors.
        ["room"] = w => RoomEdit.Apply(w.Library, w.Interior, 1, new InteriorRoom(new(-4, -4, 0), new(4, 4, 3)) { Name = "hall", Flags = 2 }, "room"),
        ["entity room"] = w => EntityRoomEdit.Apply(w.Library, [w.Interior.InteriorEntities[0]], [0], "room"),
        ["portal"] = w => PortalEdit.Apply(w.Library, w.Interior, 0, new InteriorPortal(1, 0, 4) { Corners = [new(0, 0, 0), new(1, 0, 0), new(1, 0, 1), new(0, 0, 1)] }, "portal"),
        ["entity portal"] = w => EntityPortalEdit.Apply(w.Library, [w.Interior.InteriorEntities[0]], [(1, 0)], "portal"),
        ["interior layout"] = w => InteriorLayoutEdit.Apply(w.Library, w.Interior,
            () => w.Library.AddRoom(World.Shell, new InteriorRoom(new(0, 0, 0), new(2, 2, 2)) { Name = "closet" }), "room", isPortal: false, added: true),
        ["entity set"] = w => EntitySetEdit.Create(w.Library, w.Interior, 0x3002, "set"),
        ["entity set rename"] = w => EntitySetEdit.Rename(w.Library, w.Interior, 0, 0x3003, "set"),
        ["entity set move"] = w => EntitySetMoveEdit.Apply(w.Library, [w.Interior.InteriorEntities[0]], 0, "set"),
        ["interior add"] = w => InteriorAddEdit.Apply(w.Library, w.Interior, [new MapEntity { ArchetypeHash = World.Other, Position = new(-2, -2, 0), InteriorRoom = 1 }], "add"),
        ["interior create"] = w => InteriorCreateEdit.Apply(w.Library, w.Main, "new_shell", new(0, 80, 0), Quaternion.Identity, "create"),
        ["interior duplicate"] = w => InteriorDuplicateEdit.Apply(w.Library, w.Main, World.Shell, "copy_shell", new(0, 90, 0), Quaternion.Identity, "copy"),
        // Scenarios.
        ["scenario"] = w => Done(new ScenarioEdit(w.Scenarios, w.Region.Points[0], w.Region.Points[0].Values, PointAt(4), "point")),
        ["scenario add"] = w => ScenarioAddEdit.Apply(w.Scenarios, w.Region, PointAt(8), w.Region.Points[0], "point"),
        ["scenario delete"] = w => ScenarioDeleteEdit.Apply(w.Scenarios, w.Region.Points[0], "point")!,
        // Timecycle.
        ["timecycle"] = w => Done(new TimecycleEdit(w.Main, 0, w.Main.TimecycleModifiers[0], w.Main.TimecycleModifiers[0] with { BoundsMax = new(20, 20, 20), Percentage = 50 }, "zone")),
        ["timecycle add"] = w => TimecycleAddEdit.Apply(w.Main, w.Main.TimecycleModifiers[0] with { NameHash = 0x5002 }, "zone"),
        ["timecycle delete"] = w => TimecycleDeleteEdit.Apply(w.Main, 0, "zone"),
    };

    /// <summary>
    /// Passes the table's keys to xUnit, so the theory runs once for each edit kind.
    /// </summary>
    public static TheoryData<string> Kinds => [.. Edits.Keys];

    [Theory]
    [MemberData(nameof(Kinds))]
    public void Edit_TravelsToATwinAndUndoesAndRedoesThroughTheHistory(string kind)
    {
        var here = new World();
        var there = new World();
        string start = here.Dump();

        var edit = Edits[kind](here);
        here.History.Add(edit);
        string after = here.Dump();
        Assert.NotEqual(start, after);

        // Encode takes the sending world's library, and Apply takes the receiver's context. The
        // copy must be the same edit type with the same description, and it must leave the twin
        // with the same dump.
        var copy = there.Codecs.Apply(here.Codecs.Encode(edit, here.Library), there.Context);
        Assert.IsType(edit.GetType(), copy);
        Assert.Equal(edit.Description, copy.Description);
        // A created interior's guid is drawn at random on each side.
        Assert.Equal(NoRandomGuids(after), NoRandomGuids(there.Dump()));

        // Undo and Redo each return the edit they acted on, and each must bring back the exact
        // dump.
        Assert.Same(edit, here.History.Undo());
        Assert.Equal(start, here.Dump());
        Assert.Same(edit, here.History.Redo());
        Assert.Equal(after, here.Dump());

        // The twin has already applied the copy when the codec decoded it. Adding it to the twin's
        // history and undoing it must therefore reach the start state there too.
        there.History.Add(copy);
        there.History.Undo();
        Assert.Equal(start, there.Dump());
    }

    /// <summary>
    /// Masks every " g" followed by six or more digits as " g*". Shorter digit runs stay in the
    /// comparison.
    /// </summary>
    private static string NoRandomGuids(string dump) => System.Text.RegularExpressions.Regex.Replace(dump, @" g\d{6,}", " g*");

    [Fact]
    public void Codecs_CoverEveryEditAndEachIsExercisedAbove()
    {
        var codecs = EditCodecs.ForEditor();
        // Missing lists edit types in the assembly that have no codec, and it must be empty. Every
        // codec's edit type must also be made by some factory in the table. The signature must
        // have length 16.
        Assert.Empty(codecs.Missing(typeof(IEdit).Assembly));
        var tried = Edits.Values.Select(make => make(new World()).GetType()).ToHashSet();
        Assert.All(codecs.All, c => Assert.Contains(c.EditType, tried));
        Assert.Equal(16, codecs.Signature.Length);
    }

    [Fact]
    public void Codecs_RefuseUnknownTagsTrailingBytesAndDriftedMaps()
    {
        var here = new World();
        var edit = GuidEdit.Apply([here.Main.Entities[0]], [5], "guid");
        byte[] message = here.Codecs.Encode(edit, here.Library);
        // A valid message followed by one extra zero byte must be rejected.
        Assert.Throws<InvalidDataException>(() => new World().Codecs.Apply([.. message, 0], new World().Context));

        using (var writer = new EditWriter(here.Library))
        {
            writer.Write("no-such-edit");
            // A message whose tag no codec owns must be rejected.
            Assert.Throws<InvalidDataException>(() => here.Codecs.Apply(writer.ToArray(), here.Context));
        }

        // A twin missing the object the edit names is told so rather than changed elsewhere.
        var small = new World();
        // The prop exists only in this world. A move naming it must throw in a fresh world rather
        // than move some other entity.
        var far = AddEdit.Apply(here.Library, here.Main, [NewProp(60)], "add");
        var moved = Done(new PlacementEdit(far.Selection[0], Placement.Of(far.Selection[0]), Moved(far.Selection[0], 1), "move"));
        Assert.Throws<InvalidDataException>(() => small.Codecs.Apply(here.Codecs.Encode(moved, here.Library), small.Context));

        Assert.Throws<ArgumentException>(() => new EditCodecs().Add(new EditContextProbe()).Add(new EditContextProbe()));
    }

    [Fact]
    public void History_DropsTheFutureOnANewEditAndTracksTheSavePoint()
    {
        // Trace: after the save mark, adding b makes the state unsaved. Undoing b returns to the
        // save point. Undoing a leaves it again. Adding c while b is undone drops b from redo, so
        // there is nothing to redo, and the guid ends at 3. Clear resets the unsaved flag and
        // empties undo.
        var w = new World();
        var first = GuidEdit.Apply([w.Main.Entities[0]], [1], "a");
        w.History.Add(first);
        w.History.MarkSaved();
        Assert.False(w.History.HasUnsavedChanges);
        w.History.Add(GuidEdit.Apply([w.Main.Entities[0]], [2], "b"));
        Assert.True(w.History.HasUnsavedChanges);
        w.History.Undo();
        Assert.False(w.History.HasUnsavedChanges);
        w.History.Undo();
        Assert.True(w.History.HasUnsavedChanges);
        w.History.Add(GuidEdit.Apply([w.Main.Entities[0]], [3], "c"));
        Assert.False(w.History.CanRedo);
        Assert.Null(w.History.Redo());
        Assert.Equal(3u, w.Main.Entities[0].Guid);
        w.History.Clear();
        Assert.False(w.History.HasUnsavedChanges);
        Assert.Null(w.History.Undo());
    }

    /// <summary>A codec whose tag is taken twice.</summary>
    private sealed class EditContextProbe : EditCodec<GuidEdit>
    {
        public override string Tag => "probe";
        protected override void Write(GuidEdit edit, EditWriter writer) { }
        public override IEdit Apply(EditReader reader, string description) => throw new NotSupportedException();
    }
}
