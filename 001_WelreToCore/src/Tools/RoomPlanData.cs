namespace WelreTo.Core.Tools;

using System.Text.Json.Serialization;

/// <summary>
/// One axis-aligned rectangle of floor in build space. All units are metres; x/y are the
/// ground axes and z is up. The corners may be given in either order.
/// </summary>
public sealed class PlanRoom
{
    [JsonIgnore] public System.Numerics.Vector2 Min => new(MathF.Min(X0, X1), MathF.Min(Y0, Y1));
    [JsonIgnore] public System.Numerics.Vector2 Max => new(MathF.Max(X0, X1), MathF.Max(Y0, Y1));
    /// <summary>True when the plan point lies on the room's floor plate (its edges included).</summary>
    public bool Contains(System.Numerics.Vector2 p) => p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y;
    public string Name { get; set; } = "room";
    public float X0 { get; set; }
    public float Y0 { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float FloorZ { get; set; }
    public float Height { get; set; } = 3f;
}

public sealed class PlanOpening
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; } = 1.2f;
    public float Height { get; set; } = 2.3f;
    public float Sill { get; set; }
    public WelreTo.Core.Modifiers.OpeningShape Shape { get; set; }
    /// <summary>Null matches every floor. Lets two storeys overlap on the plan.</summary>
    public float? FloorZ { get; set; }
    public float Reveal { get; set; }
    /// <summary>
    /// Any sill above 1 cm makes it a window; a zero sill is a door.
    /// </summary>
    [JsonIgnore] public bool Window => Sill > .01f;
    /// <summary>
    /// A missing FloorZ on either side counts as a match; levels within 5 cm are equal.
    /// </summary>
    public bool SameFloor(PlanOpening o) => !FloorZ.HasValue || !o.FloorZ.HasValue || MathF.Abs(FloorZ.Value - o.FloorZ.Value) < .05f;
    /// <summary>
    /// Same 5 cm tolerance as SameFloor.
    /// </summary>
    public bool OnFloorOf(PlanRoom r) => !FloorZ.HasValue || MathF.Abs(FloorZ.Value - r.FloorZ) < .05f;
    public bool Open { get; set; }
}

public sealed class PlanStair
{
    public float X { get; set; }
    public float Y { get; set; }
    public float UX { get; set; } = 1;
    public float UY { get; set; }
    public float VX { get; set; }
    public float VY { get; set; } = 1;
    public float Width { get; set; } = 2.4f;
    /// <summary>How far up the storey to connect to.</summary>
    public float Rise { get; set; } = 3.2f;
    public float FloorZ { get; set; }
    /// <summary>Flat run at the bottom, so the first riser has something to stand on.</summary>
    public float Landing { get; set; } = 1f;
    public const float TopLanding = 1.1f, Tread = .27f, MaxRiser = .19f, Spine = .1f;

    /// <summary>Step count for <paramref name="rise"/>, never fewer than three.</summary>
    public static int Steps(float rise) => Math.Max(3, (int)MathF.Ceiling(rise / 2f / MaxRiser));

    /// <summary>
    /// With the default landing and 3.2 m rise: 1 + 9 × 0.27 + 1.1 = 4.53 m.
    /// </summary>
    public static float LengthFor(float rise, float landing = 1f) => landing + Steps(rise) * Tread + TopLanding;
}

/// <summary>
/// The whole plan for one map: its floor plates, openings, props and stairs, the origin
/// and heading, and a reference photo laid under the plan.
/// </summary>
public sealed class RoomPlanData
{
    public List<PlanRoom> Rooms { get; set; } = new();
    public List<PlanOpening> Openings { get; set; } = new();
    public float Gap { get; set; } = .1f;
    public List<PlanProp> Props { get; set; } = new();
    public List<PlanStair> Stairs { get; set; } = new();
    public float OriginX { get; set; }
    public float OriginY { get; set; }
    public float OriginZ { get; set; }
    /// <summary>Which way the camera faced, in degrees.</summary>
    public float Heading { get; set; }
    public string? Photo { get; set; }
    public float PhotoWidth { get; set; } = 12f;
    public float PhotoX { get; set; }
    public float PhotoY { get; set; }
    public float PhotoOpacity { get; set; } = .6f;
}

/// <summary>
/// A piece of furniture or a figure standing in build space, placed on the plan by
/// position, rotation and floor. Its kind names one of <see cref="PlanReferences.All"/>.
/// </summary>
public sealed class PlanProp
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Rotation { get; set; }
    public float FloorZ { get; set; }
    public string Kind { get; set; } = "ped";
}

/// <summary>
/// Common pieces the plan can drop in rather than make the builder measure every time,
/// with real-world dimensions — a figure, a desk, a seat, a bed, a car.
/// </summary>
public static partial class PlanReferences
{
    /// <summary><c>H</c> is height above the floor.</summary>
    public sealed record Ref(string Kind, string Label, float W, float D, float H, uint Colour);

    public static readonly Ref[] All =
    {
        new("ped", "Ped (1.80 m)", 0.5f, 0.35f, 1.8f, 0xFF40C0FF),
        new("desk", "Desk", 1.6f, 0.8f, 0.75f, 0xFF4090E0),
        new("chair", "Office chair", 0.6f, 0.6f, 1.1f, 0xFF60A0F0),
        new("table", "Table (6 seats)", 1.8f, 0.9f, 0.75f, 0xFF3080D0),
        new("sofa", "Sofa", 2.2f, 0.9f, 0.85f, 0xFFB070E0),
        new("bed", "Double bed", 1.6f, 2.0f, 0.55f, 0xFFA060D0),
        new("counter", "Counter / bar", 2.4f, 0.6f, 1.05f, 0xFF50C090),
        new("locker", "Locker", 0.4f, 0.5f, 1.8f, 0xFF70B070),
        new("door", "Door swing (0.9 m)", 0.9f, 0.9f, 2.1f, 0xFF40FF80),
        new("car", "Car", 4.6f, 1.95f, 1.45f, 0xFF4040E0),
        new("stairs", "Stairs (1 floor)", 1.2f, 4.2f, 3.0f, 0xFF20A0A0),
    };

    /// <summary>
    /// An unknown kind falls back to the first entry, the figure, rather than returning null.
    /// </summary>
    public static Ref Of(string kind) => All.FirstOrDefault(r => r.Kind == kind) ?? All[0];
}
