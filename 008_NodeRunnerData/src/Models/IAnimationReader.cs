/*
 * Reads the animation clips of the file at a path, keyed by uint.
 */
namespace NodeRunner.Data.Models;

public interface IAnimationReader
{
    IReadOnlyDictionary<uint, AnimationClip> ReadClips(string path);
}
