namespace NodeRunner.Data.Models;

/// <summary>
/// One field of a vehicle's description: the element's name and its value,
/// already read out as text.
/// </summary>
public readonly record struct VehicleField(string Name, string Value);
