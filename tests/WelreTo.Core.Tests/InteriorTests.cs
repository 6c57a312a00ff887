/*
 * Tests for interior generation: a prompt is parsed into a brief, rooms are laid out, furnished
 * from a small hand-made catalogue and checked for reachability, and separate cases cover reading
 * a building mesh, window and kitchen-run placement, role-book filtering, keyword matching and
 * fitting outer doors. Stat and Catalogue supply the prop data the furnishing and room-check tests
 * share, with each bounding box centred on the origin in X and Y and standing on Z = 0.
 */
using System.Numerics;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.Core.Tools.Modular;

namespace WelreTo.Core.Tests;

public class InteriorTests
{
    /// <summary>
    /// The box is centred in plan and rises from the floor: a size of (1.6, 2.1, 0.6) gives Min
    /// (-0.8, -1.05, 0) and Max (0.8, 1.05, 0.6). Passing wall = false sets Wall to 0 instead of 8.
    /// </summary>
    static PropStat Stat(string name, string type, Vector3 size, bool wall = true) => new()
    {
        Name = name, Type = type, Count = 10, Wall = wall ? 8 : 0,
        Min = new[] { -size.X / 2, -size.Y / 2, 0f }, Max = new[] { size.X / 2, size.Y / 2, size.Z },
    };

    /// <summary>What the game's interiors would have taught: a few pieces per room type.</summary>
    static PropCatalogue Catalogue()
    {
        var cat = new PropCatalogue();
        // Indexer assignment replaces any list already stored under the same type.
        void Add(string type, params PropStat[] s) => cat.ByType[type] = s.ToList();
        Add("bedroom", Stat("v_res_d_bed_double", "bedroom", new(1.6f, 2.1f, 0.6f)), Stat("v_res_d_wardrobe", "bedroom", new(1.2f, 0.6f, 2f)),
            Stat("v_res_d_dresser", "bedroom", new(1f, 0.5f, 0.9f)));
        Add("kitchen", Stat("prop_fridge_01", "kitchen", new(0.7f, 0.7f, 1.8f)), Stat("prop_cooker_03", "kitchen", new(0.6f, 0.6f, 0.9f)),
            Stat("v_res_kitchen_unit", "kitchen", new(1.2f, 0.6f, 0.9f)), Stat("prop_sink_02", "kitchen", new(0.8f, 0.6f, 0.9f)));
        Add("bathroom", Stat("prop_toilet_01", "bathroom", new(0.4f, 0.7f, 0.8f)), Stat("prop_shower_01", "bathroom", new(0.9f, 0.9f, 2f)),
            Stat("prop_sink_04", "bathroom", new(0.5f, 0.4f, 0.9f)));
        // The coffee table is the only catalogue piece built with wall = false.
        Add("living", Stat("v_res_sofa_01", "living", new(2f, 0.9f, 0.8f)), Stat("v_res_coffee_table", "living", new(1f, 0.6f, 0.45f), false),
            Stat("v_res_armchair_01", "living", new(0.8f, 0.8f, 0.9f)));
        return cat;
    }

    [Fact]
    public void PromptBecomesFurnishedRooms()
    {
        var brief = PromptParser.Parse("An apartment with two bedrooms, a kitchen, a bathroom and a living room.");
        Assert.Equal(2, brief.Rooms.Count(r => r.Type == "bedroom"));
        Assert.Contains(brief.Rooms, r => r.Type == "kitchen");
        Assert.Contains(brief.Rooms, r => r.Type == "bathroom");

        var layout = InteriorLayout.Build(brief, null, 3);
        // The layout may hold more rooms than were asked for, such as hall or stairs, which the
        // checks below leave out.
        Assert.True(layout.Rooms.Count >= brief.Rooms.Count);
        // Rooms do not overlap and every asked room is laid out.
        var rooms = layout.Rooms.Where(r => r.Type != "stairs").ToList();
        for (int i = 0; i < rooms.Count; i++)
            for (int j = i + 1; j < rooms.Count; j++)
            {
                // Rooms on different floors may share a plan area, so only rooms at the same floor
                // height are compared.
                if (rooms[i].Plan.FloorZ != rooms[j].Plan.FloorZ) continue;
                // Intersecting two axis-aligned rectangles: two rooms sharing a wall at x = 4 give
                // hi.X - lo.X = 0, so touching passes and only an overlap of 0.05 m or more on
                // both axes fails.
                var lo = Vector2.Max(rooms[i].Min, rooms[j].Min); var hi = Vector2.Min(rooms[i].Max, rooms[j].Max);
                Assert.True(hi.X - lo.X < 0.05f || hi.Y - lo.Y < 0.05f, $"{rooms[i].Plan.Name} overlaps {rooms[j].Plan.Name}");
            }
        // For each requested type, the layout must hold at least as many rooms of that type, so
        // two bedrooms asked means two laid out.
        Assert.All(brief.Rooms.GroupBy(r => r.Type), g => Assert.True(layout.Rooms.Count(r => r.Type == g.Key) >= g.Count()));
        Assert.Contains(layout.Rooms, r => r.Doors.Count > 0);

        var cat = Catalogue();
        var notes = new List<string>();
        // The notes list only collects messages and is not checked.
        var placed = InteriorFurnisher.Furnish(layout, cat, new InteriorFurnisher.Options { Seed = 3, Book = RoleBook.Build(cat), Profiles = new PropProfiles(), Doors = false }, notes);
        Assert.NotEmpty(placed);
        // Every bedroom gets its bed, and every room something.
        Assert.All(layout.Rooms.Where(r => r.Type == "bedroom"), r => Assert.Contains(placed, p => p.Room == r.Plan.Name && p.Archetype == "v_res_d_bed_double"));
        // Halls and stairs are the only rooms allowed to stay empty.
        Assert.All(layout.Rooms.Where(r => r.Type is not ("hall" or "stairs")), r => Assert.Contains(placed, p => p.Room == r.Plan.Name));
        // Every piece stands in the room it was placed for.
        foreach (var p in placed)
        {
            var room = layout.Rooms.Single(r => r.Plan.Name == p.Room);
            // Only each piece's origin is checked, inclusively, against the room's plan bounds;
            // its footprint may still cross a wall.
            Assert.InRange(p.Position.X, room.Min.X, room.Max.X);
            Assert.InRange(p.Position.Y, room.Min.Y, room.Max.Y);
        }
    }

    [Fact]
    public void RoomCheckFindsBlockedPieces()
    {
        var layout = InteriorLayout.Build(PromptParser.Parse("a bedroom"), new Vector2(4, 4), 1);
        var room = layout.Rooms.First(r => r.Type == "bedroom");
        var cat = Catalogue();
        // Looks a name up across every type list and returns null when it is absent, which is how
        // RoomCheck resolves archetypes.
        PropStat? Of(string n) => cat.ByType.Values.SelectMany(l => l).FirstOrDefault(s => s.Name == n);
        var mid = (room.Min + room.Max) / 2;
        var free = RoomCheck.Run(room, room.Min, room.Max, new[] { new PropPlacement("v_res_d_dresser", new Vector3(mid, 0), 0, room.Plan.Name) }, Of, null);
        Assert.Equal(1, free.Usable);
        Assert.True(free.Reachable > 0.9f);
        // A wardrobe boxed in by four sofas cannot be reached.
        var boxed = new List<PropPlacement> { new("v_res_d_wardrobe", new Vector3(mid, 0), 0, room.Plan.Name) };
        // The front and back sofas span x from -1 to 1 about the centre at y = ±1.1, and the
        // quarter-turned side ones, centred at x = ±1.4, reach in to 0.95, overlapping the others
        // at the corners, so the wardrobe is fully ringed.
        foreach (var (dx, dy, yaw) in new[] { (0f, 1.1f, 0f), (0f, -1.1f, 0f), (1.4f, 0f, MathF.PI / 2), (-1.4f, 0f, MathF.PI / 2) })
            boxed.Add(new("v_res_sofa_01", new Vector3(mid + new Vector2(dx, dy), 0), yaw, room.Plan.Name));
        var check = RoomCheck.Run(room, room.Min, room.Max, boxed, Of, null);
        // The exact problem text is matched, so rewording it breaks this test.
        Assert.Contains("v_res_d_wardrobe cannot be walked up to", check.Problems);
        Assert.True(check.Score < free.Score);
    }

    [Fact]
    public void BuildingWithOnlySmallUpperWindowsIsRead()
    {
        // A 10 x 6 m box, 8 m tall, with eight small panes (0.135 m² each) on the upper floor.
        var tris = new List<Vector3>();
        // Each quad becomes the two triangles (a, b, c) and (a, c, d).
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) => tris.AddRange([a, b, c, a, c, d]);
        Vector3[] ring = [new(0, 0, 0), new(10, 0, 0), new(10, 6, 0), new(0, 6, 0)];
        for (int k = 0; k < 4; k++)
        {
            var a = ring[k]; var b = ring[(k + 1) % 4];
            Quad(a, b, b + 8 * Vector3.UnitZ, a + 8 * Vector3.UnitZ);
        }
        // Four wall quads give 8 triangles; any index below this is wall, the rest glass.
        int walls = tris.Count / 3;
        // Each pane is 0.3 × 0.45 m, sits 1 cm in front of the front wall at y = 0 between heights
        // 3.5 and 3.95, and one starts every metre from x = 1.
        for (int k = 0; k < 8; k++)
            Quad(new(1 + k, -0.01f, 3.5f), new(1.3f + k, -0.01f, 3.5f), new(1.3f + k, -0.01f, 3.95f), new(1 + k, -0.01f, 3.95f));
        var an = BuildingAnalysis.Analyse(tris, t => t < walls ? ("", "brick") : ("", "glass"), 0f);
        Assert.NotNull(an.Inside);
    }

    [Fact]
    public void WindowsGoOnOutsideWallsOnly()
    {
        // A floor of one room still gets its windows.
        var one = InteriorLayout.Build(new InteriorBrief { Rooms = [new RoomRequest { Type = "living" }] }, new Vector2(4, 4), 1);
        Assert.NotEmpty(one.Rooms[0].Windows);
        // A wing at the far end: the wall it shares holds no window, and the wing has its own.
        var floor = new FloorSpec { EndRoom = new RoomRequest { Name = "kitchen", Type = "kitchen" }, EndLength = 4 };
        var lay = InteriorLayout.BuildFitted(PromptParser.Parse("a living room and a bedroom"), new Vector2(12, 8), 1, true, floor);
        // The wing is found by reference to the request object passed in the floor spec.
        var wing = lay.Rooms.Single(r => r.Request == floor.EndRoom);
        // With 12 m of length and EndLength 4, the wall shared with the wing lies at x = 8, and no
        // room may have a window centred on that line.
        Assert.All(lay.Rooms, r => Assert.DoesNotContain(r.Windows, w => MathF.Abs(w.pos.X - 8) < 0.01f));
        Assert.NotEmpty(wing.Windows);
    }

    [Fact]
    public void KitchenRunKeepsClearOfWindows()
    {
        // Only the long walls take the 2.5 m run; the near one is windowed along its middle, the
        // far one 0.6 m from its right-hand end.
        var room = new LaidRoom { Plan = new PlanRoom { X1 = 4, Y1 = 2 } };
        room.Windows.Add((new Vector2(2, 0), Vector2.UnitY, 1f, 0.12f, 2.5f));
        // This pane covers x from 3.1 to 3.7 on the far wall, so a 2.5 m run there must end before
        // 3.1, which means starting at or before x = 0.6.
        room.Windows.Add((new Vector2(3.4f, 2), -Vector2.UnitY, 0.6f, 0.12f, 2.5f));
        var set = new FurnitureSet { Width = 2.5f, Depth = 0.6f, Height = 0.9f,
            Items = [new("v_kitchen_unit", new Vector3(1.25f, 0.3f, 0), 0, new Vector3(-1.25f, -0.3f, 0), new Vector3(1.25f, 0.3f, 0.9f))] };
        // Place appends the footprint it chose, which the assertion reads back as busy[0].
        var busy = new List<(Vector2 Lo, Vector2 Hi)>();
        Assert.NotNull(FurnitureSets.Place(set, room, Vector2.Zero, new Vector2(4, 2), busy));
        // Lo.Y above 1 means the run went to the far wall, since the near wall's window covers x
        // 1.5 to 2.5 and leaves no 2.5 m clear stretch.
        Assert.True(busy[0].Lo.Y > 1f && busy[0].Hi.X < 3.1f, $"the run covers a window: {busy[0]}");
    }

    [Fact]
    public void GameSearchKeepsNeverDecorOut()
    {
        // The catalogue is empty, so the candle can only arrive through the game-search delegate,
        // and the book must still leave it out.
        var book = RoleBook.Build(new PropCatalogue(),
            rx => rx.IsMatch("ret_ml_candle") ? new[] { Stat("ret_ml_candle", "game", new(0.1f, 0.1f, 0.2f)) } : []);
        Assert.DoesNotContain(book.ByRole.Values.SelectMany(l => l), s => s.Name == "ret_ml_candle");
    }

    [Fact]
    public void ShortWordsAreNotReadInsideLongerOnes()
    {
        // Each case checks that a short keyword is not found inside a longer word of the input.
        Assert.Equal("gym", PromptParser.Parse("a fitness club").Kind);
        Assert.Equal(RoomTypes.Living, RoomTypes.Classify("groundfloor_living"));
        Assert.Equal(PropCategories.Decor, PropCategories.Classify("prop_wall_clock"));
        Assert.Equal(PropCategories.Decor, PropCategories.Classify("prop_floor_lamp"));
    }

    [Fact]
    public void OuterDoorUnderARoomUpstairsFitsItsFrame()
    {
        // A hall on the ground floor with its door in the front wall, and a bedroom on the floor
        // above over the same plan: the doorway belongs to the hall alone, so it has no lining.
        var lay = new InteriorLayoutResult();
        var hall = new LaidRoom { Plan = new PlanRoom { Name = "hall", X1 = 4, Y1 = 4 } };
        hall.Doors.Add((new Vector2(2, 0), Vector2.UnitY, 1f));
        lay.Rooms.Add(hall);
        lay.Rooms.Add(new LaidRoom { Plan = new PlanRoom { Name = "bedroom", X1 = 4, Y1 = 4, FloorZ = 3 } });
        // The opening lies at ground level, matching the hall's door at (2, 0) rather than
        // anything on the bedroom's floor at height 3.
        lay.Plan.Openings.Add(new PlanOpening { X = 2, Y = 0, Width = 1, FloorZ = 0 });
        var door = Stat("v_ilev_door_01", "door", new(0.9f, 0.05f, 2.1f));
        // FitOpenings changes the layout in place and must run before CheckDoors.
        InteriorFurnisher.FitOpenings(lay, door);
        var placed = new[] { new PropPlacement(door.Name, new Vector3(2, 0, 0), 0, null, true) };
        // CheckDoors returns its problems; the lookup resolves only the door archetype and returns
        // null for anything else.
        Assert.Empty(InteriorFurnisher.CheckDoors(lay, placed, n => n == door.Name ? door : null));
    }
}
