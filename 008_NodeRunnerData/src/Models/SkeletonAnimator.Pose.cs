using System.Numerics;

namespace NodeRunner.Data.Models;

public static partial class SkeletonAnimator
{
    /// <summary>
    /// The skinning matrices of a skeleton posed by a clip at a time: bones the clip does not move
    /// keep their bind-pose values.
    /// </summary>
    public static void Pose(SkeletonData skeleton, AnimationClip clip, float time, Span<Matrix4x4> skin)
    {
        int count = skeleton.Count;
        Span<Quaternion> rotations = count <= 256 ? stackalloc Quaternion[count] : new Quaternion[count];
        Span<Vector3> translations = count <= 256 ? stackalloc Vector3[count] : new Vector3[count];
        Span<Vector3> scales = count <= 256 ? stackalloc Vector3[count] : new Vector3[count];
        skeleton.Rotations.CopyTo(rotations);
        skeleton.Translations.CopyTo(translations);
        skeleton.Scales.CopyTo(scales);
        Sample(skeleton, clip, time, rotations, translations, scales);
        Span<Matrix4x4> world = count <= 256 ? stackalloc Matrix4x4[count] : new Matrix4x4[count];
        Compose(skeleton, rotations, translations, scales, world, skin);
    }
}
