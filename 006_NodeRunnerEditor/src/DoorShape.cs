using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>How a model's leaf swings about its hinge.</summary>
public enum DoorKind
{
    /// <summary>Rotates about a vertical hinge.</summary>
    Hinged,

    /// <summary>Slides along its own axis.</summary>
    Sliding,

    /// <summary>Rolls up inside a frame.</summary>
    Garage,

    /// <summary>Does not move.</summary>
    Fixed
}

/// <summary>
/// The 3D shape of a door, derived once from the model's bounds.
///
/// Everything else – the little draw model, the viewport wireframe, the
/// motion between them – asks this one value, so the in-game mock-up and the
/// live preview can't disagree about which way a door opens.
///
/// Angles are in degrees.
/// </summary>
public readonly record struct DoorShape(DoorKind Kind, float Width, float Height, float Bottom, float Side)
{
    public const int ArcSegments = 24;

    public static DoorShape Of(Archetype archetype, string name)
    {
        var lo = archetype.BoundsMin;
        var hi = archetype.BoundsMax;
        var w = hi.X - lo.X;
        var h = hi.Z - lo.Z;

        // Models without flag bit 0x20000 are treated as fixed, whatever their bounds say.
        if ((archetype.Flags & 0x20000u) == 0)
            return new DoorShape(DoorKind.Fixed, w, h, lo.Z, 1f);

        // A leaf centred on its origin (ends within 15% of width of mirroring) that reaches well
        // past it on the negative side slides rather than swings; zero width never qualifies.
        if (w > 0 && MathF.Abs(lo.X + hi.X) < 0.15f * w && lo.X < -0.2f * w)
        {
            // A null name is read as empty, so it falls back to Sliding.
            var n = (name ?? "").ToLowerInvariant();
            return new DoorShape(
                n.Contains("garage") || n.Contains("roller") || n.Contains("shutter")
                    ? DoorKind.Garage : DoorKind.Sliding,
                w, h, lo.Z, 1f);
        }

        // The hinge is the end nearer the origin; Width becomes the reach of the far end, and Side
        // flips the outline when that end lies on the negative X side.
        var nearHigh = MathF.Abs(hi.X) >= MathF.Abs(lo.X);
        return new DoorShape(DoorKind.Hinged, nearHigh ? hi.X : -lo.X, h, lo.Z, nearHigh ? 1f : -1f);
    }

    /// <summary>How far each leaf is allowed to swing, and which way.</summary>
    /// <remarks>
    /// The limit defaults to 90 when the tuning gives none.
    /// <list type="bullet">
    ///   <item><description><see cref="DoorRotation.Right"/>: -limit → 0</description></item>
    ///   <item><description><see cref="DoorRotation.Left"/>: 0 → limit</description></item>
    ///   <item><description>unset: ±limit</description></item>
    /// </list>
    /// </remarks>
    public static (float Shut, float Open) Swing(DoorTuning tuning)
    {
        // A missing tuning or a zero or negative limit both give 90.
        var limit = tuning is { RotationLimitAngle: > 0 } ? tuning.RotationLimitAngle : 90f;
        return tuning?.StdDoorRotDir switch
        {
            DoorRotation.Negative => (-limit, 0f),
            DoorRotation.Positive => (0f, limit),
            _ => (-limit, limit),
        };
    }

    /// <summary>The placement that puts the leaf at <paramref name="amount"/>: 0 closed, 1 open.</summary>
    public Matrix4x4 Opened(float amount, float angle, float direction = 1f) => Kind switch
    {
        DoorKind.Hinged => Matrix4x4.CreateRotationZ(angle * amount * MathF.PI / 180f),
        DoorKind.Sliding => Matrix4x4.CreateTranslation(direction * Width * 0.95f * amount, 0, 0),
        DoorKind.Garage => Matrix4x4.CreateTranslation(0, 0, Height * 0.9f * amount),
        _ => Matrix4x4.Identity
    };

    /// <summary>The wireframe outline in world units, one segment per element.</summary>
    /// <remarks>
    /// <paramref name="minAngle"/>..<paramref name="maxAngle"/> clips the hinged arc to the allowed swing;
    /// ignored for sliding and garage shapes.
    /// </remarks>
    public List<(Vector3 From, Vector3 To)> Lines(float minAngle = -90f, float maxAngle = 90f)
    {
        // Each arc segment is its own pair, so a 24-segment arc adds 24 entries rather than 25
        // points.
        var lines = new List<(Vector3, Vector3)>();
        // Lifted 0.05 above the bounds bottom, presumably so the outline is not hidden in the
        // floor surface.
        var z = Bottom + 0.05f;
        var side = Side;
        var width = Width;

        // Angles here are radians; Side mirrors the leaf for doors hinged on their positive end.
        Vector3 At(float angle) => new(side * width * MathF.Cos(angle), side * width * MathF.Sin(angle), z);

        switch (Kind)
        {
            case DoorKind.Hinged:
                // With the defaults -90..90 the arc spans 180 degrees, 7.5 degrees per segment.
                var start = minAngle * MathF.PI / 180f;
                var span = (maxAngle - minAngle) * MathF.PI / 180f;
                for (var i = 0; i < ArcSegments; i++)
                    lines.Add((At(start + span * i / ArcSegments), At(start + span * (i + 1) / ArcSegments)));
                // jamb lines, the closed position and the hinge post
                var hinge = new Vector3(0, 0, z);
                lines.Add((hinge, At(start)));
                lines.Add((hinge, At(start + span)));
                lines.Add((hinge, At(0)));
                lines.Add((hinge, hinge + new Vector3(0, 0, Height)));
                break;

            case DoorKind.Sliding:
                // Each arrow starts a tenth of the width out from centre (0.2 × half-width) and
                // ends at full width.
                var slide = Width / 2;
                foreach (var lead in new[] { -1f, 1f })
                {
                    var end = new Vector3(lead * Width, 0, z);
                    lines.Add((new Vector3(lead * slide * 0.2f, 0, z), end));
                    lines.Add((end, end - new Vector3(lead * 0.25f, 0.2f, 0)));
                    lines.Add((end, end - new Vector3(lead * 0.25f, -0.2f, 0)));
                }
                break;

            case DoorKind.Garage:
                var threshold = new Vector3(0, 0, z);
                // Drawn to 1.2 × height so the arrow tip sits above the top of the rolled-up leaf.
                var top = new Vector3(0, 0, Bottom + Height * 1.2f);
                lines.Add((threshold, top));
                lines.Add((top, top - new Vector3(0.3f, 0, 0.3f)));
                lines.Add((top, top - new Vector3(-0.3f, 0, 0.3f)));
                break;
        }

        return lines;
    }
}
