using System.Numerics;
using System.Text;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Paths;
using NodeRunner.Data.Scenarios;
using NodeRunner.Editor.Online;

namespace NodeRunner.Editor.Tests;

/// <summary>
/// A small world the tests build twice alike: a map with props and an interior, light files, a
/// road network, scenario points and collision edits. <see cref="Dump"/> prints all of it, so two
/// worlds (or one world before and after) compare as text.
/// </summary>
internal sealed class World : IOnlineDocument
{
    /// <summary>
    /// Hashes of the prop, the second archetype, the interior shell and the shell's entity set.
    /// Tests refer to them by these names.
    /// </summary>
    public const uint Prop = 0x1001, Other = 0x1002, Shell = 0x2001, Set = 0x3001;

    public MapLibrary Library { get; }
    public MapData Main { get; }
    public MapData Distant { get; }
    public MapData Lod { get; }
    public PathNetwork Paths { get; } = new();
    public ScenarioSet Scenarios { get; } = new();
    public CollisionEdits Collisions { get; } = new();
    public EditHistory History { get; } = new();
    public EditCodecs Codecs { get; } = EditCodecs.ForEditor();
    public EditContext Context { get; }
    public List<string> Notes { get; } = [];
    public List<(IEdit Edit, string Author, SessionAction Action)> AppliedLog { get; } = [];

    public World()
    {
        var prop = new Archetype { NameHash = Prop, BoundsMin = new(-1, -1, 0), BoundsMax = new(1, 1, 2), AssetType = ArchetypeAssetType.Drawable, AssetNameHash = Prop };
        var other = new Archetype { NameHash = Other, BoundsMin = new(-2, -2, 0), BoundsMax = new(2, 2, 5), AssetType = ArchetypeAssetType.Drawable, AssetNameHash = Other };
        // Room 0 has inverted bounds (max at float.MaxValue, min at float.MinValue), so no point
        // falls in it. Room 1 covers the whole shell. The portal's corners lie on its front wall,
        // y = -5, x -1..1, z 0..2.
        var shell = new Archetype
        {
            NameHash = Shell, Kind = ArchetypeKind.Interior, BoundsMin = new(-5, -5, 0), BoundsMax = new(5, 5, 4),
            InteriorRooms =
            [
                new InteriorRoom(new Vector3(float.MaxValue), new Vector3(float.MinValue)) { Name = "limbo" },
                new InteriorRoom(new(-5, -5, 0), new(5, 5, 4)) { Name = "room1" },
            ],
            InteriorPortals = [new InteriorPortal(1, 0, 0) { Corners = [new(1, -5, 2), new(-1, -5, 2), new(-1, -5, 0), new(1, -5, 0)] }],
            InteriorEntities = [new MapEntity { ArchetypeHash = Prop, Position = new(1, 1, 0), InteriorRoom = 1 }],
            InteriorEntitySets = [new InteriorEntitySet(Set, [])],
        };
        Main = new MapData
        {
            NameHash = 0x4001,
            Entities =
            [
                new MapEntity { ArchetypeHash = Prop, Position = new(10, 0, 0), Guid = 11, LodDistance = 100, LodLevel = LodLevel.OrphanHd },
                new MapEntity { ArchetypeHash = Other, Position = new(20, 0, 0), Guid = 12, LodDistance = 100, LodLevel = LodLevel.OrphanHd },
                new MapEntity { ArchetypeHash = Shell, Position = new(50, 50, 0), Guid = 13, IsInterior = true, LodDistance = 100, LodLevel = LodLevel.OrphanHd },
            ],
            CarGenerators = [new CarGenerator { Position = new(5, 5, 0), Orientation = new(0, 4), CarModel = 7 }],
            TimecycleModifiers = [new TimecycleModifier { NameHash = 0x5001, BoundsMin = new(0, 0, 0), BoundsMax = new(10, 10, 10) }],
        };
        // These two maps hold only lights, so every light row in the dump comes from one of them.
        Distant = new MapData { NameHash = 0x4002, Entities = [], DistantLights = [new DistantLodLight(new(1, 2, 3), 0xFF0000FF)] };
        Lod = new MapData { NameHash = 0x4003, Entities = [], LodLights = [new LodLight(Vector3.UnitZ, 5, 1, 0, 9, 10, 20, 30)] };
        Library = MapLibrary.FromMaps([prop, other, shell], [(Main, "main.ymap"), (Distant, "main_distantlights.ymap"), (Lod, "main_lodlights.ymap")]);

        var values = new PathNodeValues(1, 2, 3, 4, 5, 6);
        // AddNode's result is nullable. The ! states that these two nodes are added, since the
        // link below needs both.
        var a = Paths.AddNode(new(100, 100, 0), false, values, 0)!.Value.Node;
        var b = Paths.AddNode(new(110, 100, 0), false, values, 0)!.Value.Node;
        // A third node, left unlinked.
        Paths.AddNode(new(120, 100, 0), false, values, 0);
        Paths.AddLink(a, b, 1, 1);

        var region = new ScenarioRegion { Name = "region", Points = [] };
        Scenarios.Regions.Add(region);
        Scenarios.AddPoint(region, new ScenarioValues(new(3, 3, 0), 0, 0x6001, 100, 0, 24, 0, 0, 0, 0), null);

        Context = new EditContext { Library = Library, Paths = Paths, Collisions = Collisions, Scenarios = Scenarios };
    }

    public MapEntity Interior => Main.Entities[2];
    public ScenarioRegion Region => Scenarios.Regions[0];
    /// <summary>
    /// Ordered by X, so index 0, 1 and 2 are the nodes at x = 100, 110 and 120, whatever area or id
    /// each was given.
    /// </summary>
    public PathNode Node(int index) => Paths.Areas.SelectMany(a => a.Nodes).OrderBy(n => n.Position.X).ElementAt(index);

    /// <summary>Everything the edits can change, as text.</summary>
    public string Dump()
    {
        var text = new StringBuilder();
        // Deleted things are left out: undoing an add hides what it added rather than removing it.
        void Entity(MapEntity e, string indent)
        {
            if (e.IsDeleted) return;
            text.Append($"{indent}{e.ArchetypeHash:X} {e.Position:F2} {e.Orientation:F3} {e.Scale:F2} g{e.Guid} r{e.InteriorRoom} p{e.InteriorPortal}\n");
            foreach (var inner in e.InteriorEntities) Entity(inner, indent + "  ");
            foreach (var set in e.EntitySets)
            {
                text.Append($"{indent}  set {set.NameHash:X}\n");
                foreach (var inner in set.Entities) Entity(inner, indent + "    ");
            }
        }
        foreach (var map in Library.Maps)
        {
            text.Append($"map {map.NameHash:X} {map.FilePath}\n");
            foreach (var e in map.Entities) Entity(e, "  ");
            foreach (var c in map.CarGenerators.Where(c => !c.IsDeleted)) text.Append($"  car {c.Position:F2} {c.Orientation:F2} {c.CarModel}\n");
            foreach (var t in map.TimecycleModifiers.Where(t => !t.IsDeleted)) text.Append($"  tc {t.NameHash:X} {t.BoundsMin:F2} {t.BoundsMax:F2} {t.Percentage}\n");
            for (int i = 0; i < map.DistantLights.Count; i++) if (!map.IsLightDeleted(i)) text.Append($"  light {map.DistantLights[i]}\n");
            for (int i = 0; i < map.LodLights.Count; i++) if (!map.IsLightDeleted(i)) text.Append($"  lod {map.LodLights[i]}\n");
        }
        // The shell is always in the library, since the constructor adds it. Room, portal and set
        // edits change this archetype, so they are printed from it.
        var shell = Library.GetArchetype(Shell)!;
        foreach (var r in shell.InteriorRooms) text.Append($"room {r.Name} {r.BoundsMin:F2} {r.BoundsMax:F2} {r.Flags}\n");
        foreach (var p in shell.InteriorPortals) text.Append($"portal {p.RoomFrom}-{p.RoomTo} {p.Flags} {string.Join(",", p.Corners)}\n");
        foreach (var s in shell.InteriorEntitySets) text.Append($"set {s.NameHash:X} {s.Entities.Count(e => !e.IsDeleted)}\n");
        // Sorted by area and node id, so two worlds dump alike even if their areas list nodes in
        // another order.
        foreach (var n in Paths.Areas.SelectMany(a => a.Nodes).OrderBy(n => n.Id.AreaId).ThenBy(n => n.Id.NodeId))
            text.Append($"node {n.Id} {n.Position:F2} {n.Values}\n");
        foreach (var area in Paths.Areas) text.Append($"links {string.Join(",", area.Links)}\n");
        foreach (var p in Scenarios.AllPoints) text.Append($"point {p.Region?.Name} {p.Index} {p.Values}\n");
        // Collision edits appear only as their JSON form.
        text.Append(Collisions.ToJson());
        return text.ToString();
    }

    // IOnlineDocument: the world is always open and ready.
    public void OpenSnapshot(SessionSnapshot snapshot) { }
    public bool IsReady => true;
    public string Fingerprint => "world";
    /// <summary>
    /// Every applied edit is recorded with its author and action, so tests can check what a session
    /// applied and who applied it.
    /// </summary>
    public void Applied(IEdit edit, string author, SessionAction action) => AppliedLog.Add((edit, author, action));
    public void Notify(string text, bool warning = false) => Notes.Add(text);
}
