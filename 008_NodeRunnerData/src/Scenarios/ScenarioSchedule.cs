using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Horaires, disponibilité et tirage des points de scénario.
///
/// Toutes les plages sont en heures du jeu, de 0 (incluse) à 24 (exclue), bouclant (StartHour=22,
/// EndHour=4 : de 22 h à 4 h) ; StartHour = EndHour = toute la journée.
/// </summary>
public static class ScenarioSchedule
{
    /// <summary>Point de chaîne Walk ou DRIVE.</summary>
    public static bool IsChainStep(ScenarioPoint point) =>
        point.TypeName is { } t
        && (t.Equals("Walk", StringComparison.OrdinalIgnoreCase) || t.Equals("DRIVE", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// L'heure du jeu (0..23) tombe-t-elle dans la plage. Bouclante dans les deux sens (de 22 h à
    /// 4 h) ; StartHour = EndHour = toute la journée.
    /// </summary>
    public static bool IsOpenAt(ScenarioPoint point, int hour)
    {
        // The modulo folds 24 into 0, so StartHour 0 with EndHour 24 counts as the whole day.
        int start = point.StartHour % 24, end = point.EndHour % 24;
        // Negative hours wrap around, so -1 becomes 23 and 25 becomes 1.
        hour = ((hour % 24) + 24) % 24;
        if (start == end)
            return true;
        // Start 22 with end 4 wraps: 23 and 3 are open, 4 and 12 are closed. The end hour is
        // always excluded.
        return start < end
            ? hour >= start && hour < end
            : hour >= start || hour < end;
    }

    /// <summary>Availability 1 : en ligne seulement, 2 : hors ligne seulement, sinon toujours.</summary>
    public static bool IsAvailable(ScenarioPoint point, bool online) => point.Availability switch
    {
        1 => online,
        2 => !online,
        _ => true,
    };

    /// <summary>
    /// Probabilité d'apparition du point dans [0 ; 1] : celle du point (en pourcent) si elle est
    /// non nulle, sinon celle déclarée pour son type.
    /// </summary>
    public static float Probability(ScenarioPoint point, ScenarioSet scenarios)
        => point.Probability > 0
            ? Math.Min((int)point.Probability, 100) / 100f
            : scenarios.TypeSpawnProbability(point.TypeHash);

    /// <summary>
    /// Le point serait-il peuplé à cette heure : hors maillon de chaîne, ouvert, disponible, et
    /// tirage sous sa probabilité.
    /// </summary>
    public static bool IsUsed(ScenarioPoint point, ScenarioSet scenarios, int hour, bool online)
        => !IsChainStep(point)
            && IsOpenAt(point, hour) && IsAvailable(point, online)
            && Draw(point, hour) < Probability(point, scenarios);

    /// <summary>
    /// Tirage déterministe dans [0 ; 1) : hachage de la région, du groupe (ou de l'index hors
    /// groupe) et de l'heure.
    /// </summary>
    public static float Draw(ScenarioPoint point, int hour)
    {
        uint regionHash = Joaat.Hash(point.Region?.Name ?? "");
        int group = point.Region?.GroupOf(point.Index) ?? -1;
        // Every point of a group shares one draw per hour, so the group spawns as a whole. The
        // high bit keeps group numbers apart from the indices of points outside any group.
        uint item = group >= 0 ? 0x80000000u | (uint)group : (uint)point.Index;
        int h = (int)regionHash ^ (int)item * -1640531535
                ^ (((hour % 24) + 24) % 24 + 1) * -2048144789;
        h = (h ^ (int)((uint)h >> 16)) * 2146121005;
        h = (h ^ (int)((uint)h >> 15)) * -2073254261;
        // The top 24 bits scaled by 2^-24 give at most (2^24-1)/2^24, so the draw stays below 1. A
        // probability of 1 therefore always passes.
        return ((uint)(h ^ (int)((uint)h >> 16)) >> 8) * (1f / (1 << 24));
    }
}
