namespace NodeRunner.Data.Models;

/// <summary>
///     The colours a vehicle can be painted in, indexed by paint slot.
/// </summary>
public sealed record VehicleColorSet(IReadOnlyList<int> Indices)
{
    /// <summary>The stock colour a slot uses, or <c>-1</c> when this set does not vary it.</summary>
    public int this[int slot] => slot < Indices.Count ? Indices[slot] : -1;
}
