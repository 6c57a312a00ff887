/*
 * Combines an archetype hash with a position by XOR-ing in each coordinate times 100, truncated
 * toward zero.
 */
using System.Numerics;

namespace NodeRunner.Data.Audio;

public static class AudioOcclusionHash
{
    public static uint Of(uint archetypeHash, Vector3 position)
        => archetypeHash ^ (uint)(int)(position.X * 100f) ^ (uint)(int)(position.Y * 100f) ^ (uint)(int)(position.Z * 100f);
}
