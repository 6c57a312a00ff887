using System.Numerics;

namespace NodeRunner.Data.Models;

/// <summary>
///     One stock paint from `carcols.meta`: a colour plus the look it is best at.
/// </summary>
public sealed record VehicleColor(
    int Index,
    string Name,
    Vector3 Color,
    VehicleFinish Finish,
    string? RampTexture)
{
    // Ordered by how a name actually narrows a paint down: the first word found decides the finish.
    private static readonly (string Word, VehicleFinish Finish)[] FinishWords =
    {
        ("Chrome", VehicleFinish.Chrome),
        ("Matte", VehicleFinish.Matte),
        ("Util", VehicleFinish.Util),
        ("Worn", VehicleFinish.Worn),
        ("Brushed", VehicleFinish.Metal),
        ("Metal", VehicleFinish.Metallic),
        ("Pure Gold", VehicleFinish.Metal),
        ("Gold", VehicleFinish.Metal),
        ("Epsilon", VehicleFinish.Other)
    };

    /// <summary>The finish implied by a paint's name and ramp, for when the file does not name one.</summary>
    public static VehicleFinish FinishOf(string name, string? ramp)
    {
        // Any ramp texture marks a colour-shifting paint, whatever its name says.
        if (ramp != null)
        {
            return VehicleFinish.Chameleon;
        }

        // Order matters: "Brushed" and "Pure Gold" must be tested before "Metal" and "Gold" would
        // claim those names.
        foreach (var (word, finish) in FinishWords)
        {
            if (name.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                return finish;
            }
        }

        // Names matching no word, including empty names, fall back to Other.
        return VehicleFinish.Other;
    }
}
