using System.Numerics;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Valeurs éditables d'un point de scénario. Le TypeHash se résout via ScenarioSet.TypeName et
/// les sets de modèles via ScenarioSet.TypePedModelSet/TypeVehicleModelSet.
/// </summary>
public readonly record struct ScenarioValues(
    Vector3 Position, float Heading, uint TypeHash, byte Probability,
    byte StartHour, byte EndHour, byte Availability, byte Radius,
    byte TimeTillPedLeaves, uint Flags);
