using NodeRunner.Data.Paths;

namespace NodeRunner.Editor;

/// <summary>
/// Per-node consistency checks over the loaded path areas.
///
/// A link into an area that is not loaded is not checked.
/// </summary>
public static class PathNodeCheck
{
    public enum Kind
    {
        /// <summary>No links at all; unreachable.</summary>
        Isolated,
        /// <summary>Points at a node that its loaded area does not hold.</summary>
        MissingTarget,
        /// <summary>A → B but B does not link back.</summary>
        OneWay,
        /// <summary>Road link with no lanes in either direction.</summary>
        NoLane,
        /// <summary>Road linked to pedestrian.</summary>
        MixedKinds,
    }

    public readonly record struct Issue(Kind Kind, PathNode Node, PathNodeId? Target = null);

    public static List<Issue> Run(PathNetwork network, IEnumerable<int> areas)
    {
        var issues = new List<Issue>();

        // Duplicate area ids are checked once, and in ascending order so results are stable.
        foreach (var areaId in areas.Distinct().Order())
        {
            // Areas that are not loaded are skipped.
            if (network.GetArea(areaId) is not { } area) continue;

            foreach (var node in area.Nodes)
            {
                var links = area.LinksOf(node).ToList();

                // Pedestrian nodes with no links are not reported as isolated.
                if (links.Count == 0 && !node.IsPedestrian)
                    issues.Add(new Issue(Kind.Isolated, node));

                foreach (var link in links)
                {
                    // A target in an unloaded area is not checked, so it is not reported missing.
                    if (network.GetArea(link.Target.AreaId) is not { } target)
                        continue;
                    if (network.GetNode(link.Target) is not { } other)
                    {
                        issues.Add(new Issue(Kind.MissingTarget, node, link.Target));
                        continue;
                    }

                    // Checked before the kind test, so a one-way link between a road and a
                    // pedestrian node is still reported.
                    if (!target.LinksOf(other).Any(l => l.Target == node.Id))
                        issues.Add(new Issue(Kind.OneWay, node, link.Target));

                    if (node.IsPedestrian != other.IsPedestrian)
                    {
                        // Only the road side reports the mix, so each mixed pair gives one
                        // MixedKinds from the road node; lane checks are skipped for it.
                        if (!node.IsPedestrian) issues.Add(new Issue(Kind.MixedKinds, node, link.Target));
                        continue;
                    }

                    // Reported once per pair of nodes, from the one with the lower id.
                    if (!node.IsPedestrian && link.LanesForward == 0 && link.LanesBackward == 0 &&
                        (node.Id.AreaId, node.Id.NodeId).CompareTo((other.Id.AreaId, other.Id.NodeId)) < 0)
                        issues.Add(new Issue(Kind.NoLane, node, link.Target));
                }
            }
        }

        return issues;
    }
}
