/*
 * Door tuning behaviour bits, one per member, combined with bitwise OR. None is zero, and bits 9
 * and above have no named member, so they print as numbers.
 */
namespace NodeRunner.Data.Maps;

/// <summary>The door system's per-tuning behaviour bits.</summary>
[Flags]
public enum DoorTuningFlags : uint
{
    None = 0,
    DontCloseWhenTouched = 1u << 0,
    AutoOpensForSPVehicleWithPedsOnly = 1u << 1,
    AutoOpensForSPPlayerPedsOnly = 1u << 2,
    AutoOpensForMPVehicleWithPedsOnly = 1u << 3,
    AutoOpensForMPPlayerPedsOnly = 1u << 4,
    DelayDoorClosingForPlayer = 1u << 5,
    AutoOpensForAllVehicles = 1u << 6,
    IgnoreOpenDoorTaskEdgeLerp = 1u << 7,
    AutoOpensForLawEnforcement = 1u << 8,
}
