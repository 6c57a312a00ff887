using System.Numerics;

namespace NodeRunner.Data.Models;

/// <summary>
/// Poses a skeleton off its animation clips.
///
/// A clip's parts sample in order, and a later part's value for a bone replaces
/// an earlier one's. The clip moves translations, rotations and scales only.
/// </summary>
public static partial class SkeletonAnimator
{
    /// <summary>
    /// A bone that takes its rotation from another one: whatever the clip says
    /// about the first, it is turned as the second is, unless the second is
    /// already its parent.
    /// </summary>
    private static readonly (ushort Bone, ushort Follows)[] FollowingBones =
    [
        (23639, 58271),
        (6442, 51826),
    ];

    /// <summary>
    /// The pose a clip gives at a time, bone by bone.
    /// </summary>
    private static void Sample(SkeletonData skeleton, AnimationClip clip, float time,
        Span<Quaternion> rotations, Span<Vector3> translations, Span<Vector3> scales)
    {
        foreach (var part in clip.Parts)
        {
            var animation = part.Animation;
            // The part maps clip time into its own timeline, and the animation turns that into a
            // frame.
            float local = animation.FrameAt(part.TimeAt(time));

            foreach (var track in animation.Tracks)
            {
                int bone = skeleton.IndexOf(track.BoneTag);
                // Tracks for bones this skeleton lacks are skipped.
                if (bone < 0) continue;
                // Any other track kind leaves the pose unchanged.
                switch ((AnimationTrackKind)track.Kind)
                {
                    case AnimationTrackKind.BoneTranslation:
                    {
                        var v = track.Sample(local);
                        translations[bone] = new Vector3(v.X, v.Y, v.Z);
                        break;
                    }
                    case AnimationTrackKind.BoneRotation:
                        rotations[bone] = track.SampleRotation(local);
                        break;
                    case AnimationTrackKind.BoneScale:
                    {
                        var v = track.Sample(local);
                        scales[bone] = new Vector3(v.X, v.Y, v.Z);
                        break;
                    }
                }
            }
        }
        // A following bone takes the rotation of the bone it follows, unless that
        // one is already its parent.
        foreach (var (bone, follows) in FollowingBones)
        {
            int c = skeleton.IndexOf(bone), p = skeleton.IndexOf(follows);
            // The follow runs after every part has sampled, so it overrides any rotation the clip
            // gave the following bone.
            if (c >= 0 && p >= 0 && skeleton.Parents[c] != p)
                rotations[c] = rotations[p];
        }
    }

    /// <summary>
    /// A model's bones posed off a sampled frame: each bone's scale, rotation and
    /// translation composed onto its already posed parent, and the skinning
    /// matrices that carry a bind-pose vert into that pose.
    /// </summary>
    private static void Compose(SkeletonData skeleton, Span<Quaternion> rotations,
        Span<Vector3> translations, Span<Vector3> scales,
        Span<Matrix4x4> world, Span<Matrix4x4> skin)
    {
        // Spans must hold at least count entries. Bones with no track keep whatever the caller put
        // in them.
        int count = skeleton.Count;
        var invBind = skeleton.InverseBindPose;

        foreach (int i in skeleton.ParentsFirst)
        {
            // Row-vector order: scale first, then rotation, then translation; the parent's world
            // comes last.
            var local = Matrix4x4.CreateScale(scales[i]) *
                        Matrix4x4.CreateFromQuaternion(rotations[i]) *
                        Matrix4x4.CreateTranslation(translations[i]);
            int parent = skeleton.Parents[i];
            // ParentsFirst places a parent before its child, so world[parent] is already set here;
            // an out-of-range parent is treated as a root.
            world[i] = parent >= 0 && parent < count ? local * world[parent] : local;
        }

        // Only as many skinning matrices as the caller has room for.
        for (int i = 0; i < count && i < skin.Length; i++)
            skin[i] = invBind[i] * world[i];
    }
}
