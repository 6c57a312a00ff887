using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Classification d'un type de scénario d'après son nom.
/// </summary>
public static class ScenarioCategories
{
    /// <summary>Catégorie du type nommé (null ou vide ⇒ inconnu ⇒ Other).</summary>
    public static ScenarioCategory FromTypeName(string? name)
    {
        // A null or empty name classifies as Other, the same as an unrecognised name.
        if (string.IsNullOrEmpty(name))
            return ScenarioCategory.Other;

        // La comparaison se fait en majuscules.
        name = name.ToUpperInvariant();

        // The seat tests run before the PROP_HUMAN prefix test. Moving them after it would turn
        // every PROP_HUMAN_SEAT type into PedActivity.
        if (name.StartsWith("PROP_HUMAN_SEAT") || name.Contains("_SEAT_") || name.Contains("BENCH"))
            return ScenarioCategory.PedSeated;

        if (name.StartsWith("WORLD_VEHICLE") || name == "DRIVE")
            return ScenarioCategory.Vehicle;

        if (name.StartsWith("WORLD_HUMAN") || name.StartsWith("PROP_HUMAN") || name.StartsWith("CODE_HUMAN"))
            return ScenarioCategory.PedActivity;

        if (name == "WALK" || name == "STANDING")
            return ScenarioCategory.PedActivity;

        // This is reached only after the WORLD_VEHICLE and WORLD_HUMAN prefixes were checked, so
        // any other WORLD_ name counts as Animal.
        if (name.StartsWith("WORLD_"))
            return ScenarioCategory.Animal;

        return ScenarioCategory.Other;
    }
}
