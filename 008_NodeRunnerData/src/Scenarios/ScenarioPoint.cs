using System.Numerics;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// A single scenario node as defined in a scenarios .meta file.
/// </summary>
public sealed class ScenarioPoint
{
    /// <summary>
    /// World position of the point.
    /// </summary>
    public required Vector3 Position { get; set; }

    /// <summary>
    /// Heading in radians — the direction the point faces.
    /// </summary>
    public float Heading { get; set; }

    /// <summary>
    /// Joaat hash of the scenario type.
    /// </summary>
    public uint TypeHash { get; set; }

    /// <summary>
    /// Decoded type name, if resolvable.
    /// </summary>
    public string? TypeName { get; set; }

    /// <summary>
    /// Start hour.
    /// </summary>
    public byte StartHour { get; set; }

    /// <summary>
    /// End hour.
    /// </summary>
    public byte EndHour { get; set; }

    /// <summary>
    /// Probability weight for random selection.
    /// </summary>
    public byte Probability { get; set; }

    /// <summary>
    /// Bit flags.
    /// </summary>
    public uint Flags { get; set; }

    /// <summary>
    /// Pedestrian model set hash (ptModelSetName).
    /// </summary>
    public uint PedModelSetHash { get; init; }

    /// <summary>
    /// Vehicle model set hash (vhModelSetName).
    /// </summary>
    public uint VehicleModelSetHash { get; init; }

    /// <summary>
    /// The model set that applies to this point's kind, vehicle or pedestrian.
    /// </summary>
    public uint ModelSetHash => Category == ScenarioCategory.Vehicle ? VehicleModelSetHash : PedModelSetHash;

    /// <summary>
    /// Group hash.
    /// </summary>
    public uint GroupHash { get; init; }

    /// <summary>
    /// Interior hash.
    /// </summary>
    public uint InteriorHash { get; init; }

    /// <summary>
    /// Required map hash (only spawns when this map is loaded).
    /// </summary>
    public uint RequiredMapHash { get; init; }

    /// <summary>
    /// Influence radius (0-255).
    /// </summary>
    public byte Radius { get; set; }

    /// <summary>
    /// Time until ped leaves when timed out.
    /// </summary>
    public byte TimeTillPedLeaves { get; set; }

    /// <summary>
    /// Availability flags.
    /// </summary>
    public byte Availability { get; set; }

    /// <summary>
    /// The region this point belongs to, when it came from a ScenarioRegion. Null for points
    /// defined outside regions.
    /// </summary>
    public ScenarioRegion? Region { get; set; }

    /// <summary>
    /// The point's ordinal in its file.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// The point's raw bytes as read from the file. Null for points created in the editor.
    /// </summary>
    public byte[]? Source { get; set; }

    /// <summary>
    /// The point's category, which decides whether it is a vehicle or a pedestrian point.
    /// </summary>
    public ScenarioCategory Category { get; set; } = ScenarioCategory.Other;

    /// <summary>
    /// The point's editable values gathered into one record: position, heading, type, probability,
    /// hours, availability, radius, time till the ped leaves and flags.
    /// </summary>
    public ScenarioValues Values
    {
        // A fresh record is built on every read, so changing the returned value does not change
        // the point.
        get
        {
            return new ScenarioValues(Position, Heading, TypeHash, Probability, StartHour, EndHour, Availability, Radius, TimeTillPedLeaves, Flags);
        }
        // Writes exactly the fields the getter reads; the init-only hashes, region and source
        // bytes are left unchanged.
        internal set
        {
            Position = value.Position;
            Heading = value.Heading;
            TypeHash = value.TypeHash;
            Probability = value.Probability;
            StartHour = value.StartHour;
            EndHour = value.EndHour;
            Availability = value.Availability;
            Radius = value.Radius;
            TimeTillPedLeaves = value.TimeTillPedLeaves;
            // FilePosition is left alone here, so moving a point through Values makes
            // IsMovedOrAdded true.
            Flags = value.Flags;
        }
    }

    /// <summary>
    /// Whether the point was read from a file.
    /// </summary>
    public bool FromFile { get; set; }

    /// <summary>
    /// Where the point was when read.
    /// </summary>
    public Vector3 FilePosition { get; set; }

    /// <summary>
    /// True when the point was moved off, or added away from, the file it came from.
    /// </summary>
    public bool IsMovedOrAdded => !FromFile || Position != FilePosition;

    /// <summary>
    /// Heading direction unit vector (world space, XY plane).
    /// </summary>
    public Vector3 Direction => new(-MathF.Sin(Heading), MathF.Cos(Heading), 0f);
}
