/*
 * Builds a binary bounding-volume hierarchy over a list of axis-aligned boxes and flattens it into
 * lists. BuildNode keeps halving the item indices along the longest axis of their centres until a
 * group fits the threshold, and it records each subtree's node count. Gather then lays the nodes
 * out depth-first and fills the item order. GatherTrees reads the indices that Gather assigned, so
 * it must run after Gather, and it cuts the flat list into contiguous subtrees of at most
 * MaxTreeNodes nodes each.
 */
using System.Numerics;
using NodeRunner.Data.Collisions;

namespace NodeRunner.Data.Native.Collisions;

// `rage::cBoundBVH` matching the in-game builder.
internal static class BvhBuilder
{
    /// <summary>
    /// Upper bound on the nodes in one emitted Tree; 0x7F is 127.
    /// </summary>
    public const int MaxTreeNodes = 0x7F;

    /// <summary>
    /// For a leaf, ItemId is its first item: an offset into Order when reordering, otherwise an
    /// original index. For an internal node, ItemId is the subtree's total node count and ItemCount
    /// is 0.
    /// </summary>
    public readonly record struct Node(Vector3 Min, Vector3 Max, int ItemId, int ItemCount);

    /// <summary>
    /// EndNode is exclusive, so the tree covers Nodes from FirstNode up to EndNode - 1.
    /// </summary>
    public readonly record struct Tree(Vector3 Min, Vector3 Max, int FirstNode, int EndNode);

    public sealed record Result(int[] Order, List<Node> Nodes, List<Tree> Trees);

    public static Result Build(IReadOnlyList<(Vector3 Min, Vector3 Max)> items, int threshold, bool reorder)
    {
        var root = BuildNode(Enumerable.Range(0, items.Count).ToList(), items, threshold);

        var order = new List<int>();
        var nodes = new List<Node>();
        var trees = new List<Tree>();
        Gather(root, items, nodes, order, reorder);
        GatherTrees(root, trees);

        return new Result(order.ToArray(), nodes, trees);
    }

    private sealed class BuildingNode
    {
        public List<int> Items;
        public BuildingNode[] Children;
        public Vector3 Min;
        public Vector3 Max;
        public int Index;
        public int TotalNodes;
    }

    private static BuildingNode BuildNode(
        List<int> items, IReadOnlyList<(Vector3 Min, Vector3 Max)> boxes, int threshold)
    {
        var node = new BuildingNode { Min = new Vector3(float.MaxValue), Max = new Vector3(float.MinValue) };
        foreach (var i in items)
        {
            node.Min = Vector3.Min(node.Min, boxes[i].Min);
            node.Max = Vector3.Max(node.Max, boxes[i].Max);
        }

        // Leaves take up to threshold items; an empty item list also becomes a leaf, with inverted
        // bounds.
        if (items.Count <= threshold)
        {
            node.Items = items;
            node.TotalNodes = 1;
            return node;
        }

        // Bounds of the items' centres; split along the longest axis, ties break toward X then Y.
        var extentMin = new Vector3(float.MaxValue);
        var extentMax = new Vector3(float.MinValue);
        foreach (var i in items)
        {
            extentMin = Vector3.Min(extentMin, Centre(i));
            extentMax = Vector3.Max(extentMax, Centre(i));
        }

        var extent = extentMax - extentMin;
        // For example, an extent of (4,4,2) picks X and an extent of (1,3,3) picks Y.
        var axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0
            : extent.Y >= extent.Z ? 1 : 2;

        Vector3 Centre(int i) => (boxes[i].Min + boxes[i].Max) * 0.5f;

        // Ties in the centre coordinate fall back to the index, so the split is deterministic.
        // Half rounds down, so 5 items give 2 on the left and 3 on the right.
        var sorted = items.OrderBy(i => Centre(i)[axis]).ThenBy(i => i).ToList();
        var half = sorted.Count / 2;

        node.Children =
        [
            BuildNode(sorted.Slice(0, half), boxes, threshold),
            BuildNode(sorted.Slice(half, sorted.Count - half), boxes, threshold),
        ];
        node.TotalNodes = 1 + node.Children[0].TotalNodes + node.Children[1].TotalNodes;
        return node;
    }

    private static void Gather(
        BuildingNode node, IReadOnlyList<(Vector3 Min, Vector3 Max)> boxes,
        List<Node> nodes, List<int> order, bool reorder)
    {
        // Numbering is preorder, so a node's subtree occupies Index through Index + TotalNodes -
        // 1.
        node.Index = nodes.Count;
        if (node.Items is { } items)
        {
            var firstItem = reorder ? order.Count : (items.Count > 0 ? items[0] : 0);
            order.AddRange(items);
            nodes.Add(new Node(node.Min, node.Max, firstItem, items.Count));
            return;
        }

        // For a root with two leaf children this writes ItemId 3, and the leaves then land at
        // indices 1 and 2.
        nodes.Add(new Node(node.Min, node.Max, node.TotalNodes, 0));
        foreach (var child in node.Children)
            Gather(child, boxes, nodes, order, reorder);
    }

    private static void GatherTrees(BuildingNode node, List<Tree> trees)
    {
        // For example, a 200-node root recurses into its children, and a 100-node child becomes
        // one Tree spanning Index to Index + 100.
        if (node.TotalNodes > MaxTreeNodes && node.Children is { } children)
        {
            foreach (var child in children)
                GatherTrees(child, trees);
            return;
        }

        trees.Add(new Tree(node.Min, node.Max, node.Index, node.Index + node.TotalNodes));
    }
}
