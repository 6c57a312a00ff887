using System.Numerics;

namespace NodeRunner.Data.Models;

/// <summary>
/// A file's skeleton, reduced to what both a still model and an animation need of
/// it: which bones exist and how they hang off one another, and what shape the
/// mesh takes under them.
///
/// Tags are the bones' own ids, not indices — animations talk about bones by tag,
/// so everything downstream has to be able to ask "where is bone 58271" and not be
/// handed a slot that happened to match in its own file.
///
/// The per-bone lists line up index for index: a bone's rotation lives at the same
/// index as its tag, its parent and its rest pose.
/// </summary>
public sealed class SkeletonData
{
    /// <summary>
    /// Tags sets the bone count; the other per-bone arrays are assumed to be at least this long.
    /// </summary>
    public int Count => Tags.Length;

    public required ushort[] Tags { get; init; }

    /// <summary>
    /// Index of each bone's parent, -1 for a root.
    /// </summary>
    public required int[] Parents { get; init; }

    /// <summary>
    /// The bones' rest pose, one entry per bone.
    /// </summary>
    public required Quaternion[] Rotations { get; init; }
    public required Vector3[] Translations { get; init; }
    public required Vector3[] Scales { get; init; }

    /// <summary>
    /// Each bone's transform in the pose the mesh was modelled against.
    /// </summary>
    public required Matrix4x4[] BindPose { get; init; }

    /// <summary>
    /// What a vert that is pinned to a bone has to come back through to reach the
    /// pose it was modelled against.
    /// </summary>
    public Matrix4x4[] InverseBindPose => _inverseBindPose ??=
        BindPose.Select(m => Matrix4x4.Invert(m, out var inv) ? inv : Matrix4x4.Identity).ToArray();

    /// <summary>
    /// Which slot a bone's tag holds, for applying a sampled pose by the tags an
    /// animation names. -1 where this file has no such bone — another body's
    /// bones do not all exist here, and a track naming one of them is not an
    /// error worth stopping a playback for.
    /// </summary>
    public int IndexOf(ushort tag)
    {
        // Built on first use and then kept, so Tags must not change afterwards.
        _byTag ??= BuildTags();
        return _byTag.TryGetValue(tag, out int i) ? i : -1;
    }
    private Dictionary<ushort, int>? _byTag;

    /// <summary>
    /// The bones in parents-first order. A bone's transform reads its parent's, so
    /// composing the pose means going down the hierarchy — and the file does not
    /// promise its bones come out that way.
    /// </summary>
    public int[] ParentsFirst => _order ??= BuildOrder();
    private int[]? _order;

    private Dictionary<ushort, int> BuildTags()
    {
        var map = new Dictionary<ushort, int>();
        // When a tag appears twice the first bone holding it wins, so later duplicates cannot be
        // found by tag.
        for (int i = 0; i < Tags.Length; i++) map.TryAdd(Tags[i], i);
        return map;
    }

    private Matrix4x4[]? _inverseBindPose;

    private int[] BuildOrder()
    {
        var order = new List<int>(Count);
        // A bone is placed at most once: any state other than 0 ends the upward walk.
        var state = new byte[Count]; // 0 unvisited, 1 in progress, 2 done

        // Every bone's chain is put down from its root's end first. The walk up is
        // kept in a list rather than recursing, and a chain that comes round to a
        // bone already in progress stops there rather than putting it down twice.
        void Place(int bone)
        {
            var walk = new List<int>();
            // The walk also stops at -1 or an out-of-range parent, and such a bone is placed as a
            // root. A cycle stops at the bone already in progress, so cycles cannot loop.
            for (int i = bone; i >= 0 && i < Count && state[i] == 0; i = Parents[i])
            {
                state[i] = 1;
                walk.Add(i);
            }
            // Reversed so the topmost unplaced ancestor goes down first and every child comes
            // after its parent.
            for (int w = walk.Count - 1; w >= 0; w--)
            {
                state[walk[w]] = 2;
                order.Add(walk[w]);
            }
        }

        for (int i = 0; i < Count; i++) Place(i);
        return [.. order];
    }
}
