namespace NodeRunner.Data.Models;

/// <summary>Decodes vehicle paint colours and the per-model paint variations.</summary>
public interface IVehiclePaintReader
{
    IReadOnlyList<VehicleColor> ReadColors(byte[] data);
    /// <summary>
    /// Each variation is paired with its model hash.
    /// </summary>
    IReadOnlyList<(uint Model, VehicleVariation Variation)> ReadVariations(byte[] data);
}
