namespace NodeRunner.Data.Models;

/// <summary>
///     The paint job a single vehicle model can take: the colour sets it is drawn from, the kits
///     it ships with, and the number plates it can be stamped with.
/// </summary>
public sealed record VehicleVariation(
    string ModelName,
    IReadOnlyList<VehicleColorSet> ColorSets,
    IReadOnlyList<string> Kits,
    IReadOnlyList<(string Text, int Index)> Plates,
    int LightSettings,
    int SirenSettings,
    string Source);
