using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Which model a scenario point spawns.
///
/// A point's model comes from its own model set, else its type's. When neither names a set with
/// models that exist, an example model is used instead.
/// </summary>
public static class ScenarioModels
{
    /// <summary>
    /// Example models used when neither the point nor its type names a usable set:
    /// vehicles, then humans.
    /// </summary>
    public static readonly string[] ExampleVehicles =
        ["asea", "premier", "tailgater", "primo", "stanier", "fugitive", "ingot", "washington"];

    public static readonly string[] ExamplePeds =
        ["a_m_y_business_01", "a_f_y_business_01", "a_m_m_business_01", "a_f_m_bevhills_01",
         "a_m_y_hipster_01", "a_f_y_hipster_01", "a_m_y_downtown_01", "a_f_y_tourist_01"];

    /// <summary>
    /// Set hashes that name no specific set: 0, 'none' and 'usepopulation'.
    /// </summary>
    private static readonly HashSet<uint> NoSet = [0, Joaat.Hash("none"), Joaat.Hash("usepopulation")];

    public static (string Model, ScenarioModelSource Source)? Choose(
        ScenarioPoint point, ScenarioSet scenarios, ModelSets pedSets, ModelSets vehicleSets,
        Func<string, bool> exists, int variant)
    {
        // A vehicle point picks a car, not a ped.
        var vehicle = point.Category == ScenarioCategory.Vehicle;
        // The point's own set is tried first, then the type's set; the first set with at least one
        // existing model wins.
        var sets = vehicle ? vehicleSets : pedSets;
        var typeSet = vehicle ? scenarios.TypeVehicleModelSet(point.TypeHash) : scenarios.TypePedModelSet(point.TypeHash);
        foreach (var (hash, source) in new[] { (point.ModelSetHash, ScenarioModelSource.Point), (typeSet, ScenarioModelSource.Type) })
        {
            if (!NoSet.Contains(hash))
            {
                // Models that the exists callback rejects are filtered out before picking, so a
                // set with no existing models falls through to the next source.
                var models = sets.ModelsOf(hash).Where(exists).ToList();
                if (models.Count > 0)
                {
                    // Casting variant to uint keeps negative values as valid indices: for example
                    // -1 with 3 models picks index 0, since 4294967295 % 3 is 0.
                    return (models[(int)((uint)variant % (uint)models.Count)], source);
                }
            }
        }

        var examples = (vehicle ? ExampleVehicles : ExamplePeds).Where(exists).ToList();
        // Null only when none of the example models exist either.
        return examples.Count == 0 ? null : (examples[(int)((uint)variant % (uint)examples.Count)], ScenarioModelSource.Example);
    }
}
