using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// Represents door tuning data from the meta file.
/// </summary>
public sealed record DoorTuning(
    string Name,
    Vector3 AutoOpenVolumeOffset,
    DoorTuningFlags Flags,
    float AutoOpenRadiusModifier,
    float AutoOpenRate,
    float AutoOpenCosineAngleBetweenThreshold,
    bool AutoOpenCloseRateTaper,
    bool UseAutoOpenTriggerBox,
    bool CustomTriggerBox,
    Vector3 TriggerBoxMin,
    Vector3 TriggerBoxMax,
    bool BreakableByVehicle,
    float BreakingImpulse,
    bool ShouldLatchShut,
    float MassMultiplier,
    float WeaponImpulseMultiplier,
    float RotationLimitAngle,
    float TorqueAngularVelocityLimit,
    DoorRotation StdDoorRotDir
)
{
    /// <summary>
    /// Gets whether the door has a custom trigger box defined.
    /// </summary>
    public bool HasTriggerBox => UseAutoOpenTriggerBox && CustomTriggerBox && TriggerBoxMax.X > TriggerBoxMin.X;
}
