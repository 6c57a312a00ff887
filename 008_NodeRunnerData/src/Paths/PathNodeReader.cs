/*
 * Contracts for decoding a byte span into a path node area under a caller-given area id and
 * encoding one back, plus node types and flags.
 */
using System;

namespace NodeRunner.Data.Paths;

public interface IPathNodeReader
{
    PathNodeArea Read(ReadOnlySpan<byte> data, int areaId);
}

public interface IPathNodeWriter
{
    byte[] Write(PathNodeArea area, Func<PathNode, PathLink, int> linkLength, int version);
}

/// <summary>
/// Byte-backed, with gaps between its codes.
/// </summary>
public enum PathNodeSpecialType : byte
{
    None = 0,
    ParkingSpace = 2,
    PedCrossing = 10,
    PedAssistedMovement = 14,
    TrafficLightStop = 15,
    StopSign = 16,
    Caution = 17,
    PedCrossingNoWait = 18,
    EmergencyVehiclesOnly = 19,
    OffRoadJunction = 20,
}

public enum PathNodeFlag
{
    OffRoad = 0,
    NoBigVehicles = 1,
    SlipRoad = 2,
    NoGps = 3,
    Highway = 4,
    SwitchedOff = 5,
    Tunnel = 6,
}
