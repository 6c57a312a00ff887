using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Un fichier .ymt de scénarios : la liste ORDONNÉE des points, avec les groupes.
///
/// Les points d'une région sont rangés DANS L'ORDRE DES GROUPES : les `OwnPointCount`
/// premiers sont hors groupe, puis les groupes dans l'ordre. Insérer ou supprimer un point
/// renumérote les points qui suivent.
///
/// Chaque point connaît sa région et son index dans la région.
/// </summary>
public sealed class ScenarioRegion
{
    private List<ScenarioPoint> _points = [];
    public required string Name { get; init; }
    /// <summary>
    /// The spread copies the given list into a private one, so later Insert and RemoveAt calls
    /// never touch the caller's list.
    /// </summary>
    public required IReadOnlyList<ScenarioPoint> Points { get => _points; init => _points = [.. value]; }

    /// <summary>Nombre de points de tête hors groupe.</summary>
    public int OwnPointCount { get; set; }

    /// <summary>Tailles des groupes, dans l'ordre, après les points hors groupe.</summary>
    public List<int> ClusterSizes { get; init; } = [];

    /// <summary>
    /// Groupe du point d'indice donné dans la région, -1 pour un point hors groupe.
    /// </summary>
    public int GroupOf(int index)
    {
        int start = OwnPointCount;
        if (index < start)
            return -1;
        for (int group = 0; group < ClusterSizes.Count; group++)
        {
            start += ClusterSizes[group];
            if (index < start) return group;
        }
        // An index past every group falls into the last group. With no groups this returns -1, as
        // for a point outside any group.
        return ClusterSizes.Count - 1;
    }

    /// <summary>Hashes des types de la région.</summary>
    public IReadOnlyList<uint> TypeHashes { get; init; } = [];

    /// <summary>
    /// Insère un point à l'index, dans le groupe donné (-1 pour hors groupe).
    /// </summary>
    internal void Insert(int index, ScenarioPoint point, int group)
    {
        _points.Insert(index, point);
        // The group must be -1 or a valid index into ClusterSizes. The counts change before
        // renumbering so that GroupOf stays consistent with the points.
        if (group < 0) OwnPointCount++;
        else ClusterSizes[group]++;
        Renumber(index);
    }

    /// <summary>
    /// Retire le point à l'index et renvoie le groupe auquel il appartenait — ou -1 s'il était hors
    /// groupe, auquel cas OwnPointCount diminue.
    /// </summary>
    internal int RemoveAt(int index)
    {
        // The group is read before removal because GroupOf depends on the counts that the removal
        // changes.
        int group = GroupOf(index);
        _points.RemoveAt(index);
        if (group < 0) OwnPointCount--;
        else ClusterSizes[group]--;
        Renumber(index);
        return group;
    }

    /// <summary>Réinstalle région et index à partir d'un indice.</summary>
    private void Renumber(int from)
    {
        // Points before the index keep their numbers. Only the shifted tail is rewritten, and it
        // is re-linked to this region.
        for (int i = from; i < _points.Count; i++)
        {
            _points[i].Region = this;
            _points[i].Index = i;
        }
        Restructured = true;
    }

    /// <summary>Indices modifiés.</summary>
    public bool Restructured { get; set; }

    public string? Path { get; set; }
    public byte[]? SavedContent { get; set; }
}
