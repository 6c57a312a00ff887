namespace NodeRunner.Data.Collisions;

using System.Numerics;

/// <summary>
/// The box a cut is shaped to: <see cref="Min"/> and <see cref="Max"/> in the local space that
/// <see cref="ToLocal"/> takes world points to. <see cref="Tight"/> marks a low object, standing
/// on the ground, whose flat faces are cut only where they lie inside the box.
/// </summary>
public readonly record struct CutVolume(Matrix4x4 ToLocal, Vector3 Min, Vector3 Max, bool Tight)
{
    /// <summary>Whether a world point lies inside the box, within <paramref name="margin"/>.</summary>
    public bool Contains(Vector3 world, float margin = 0f)
    {
        var p = Vector3.Transform(world, ToLocal);
        return p.X >= Min.X - margin && p.Y >= Min.Y - margin && p.Z >= Min.Z - margin
            && p.X <= Max.X + margin && p.Y <= Max.Y + margin && p.Z <= Max.Z + margin;
    }

    /// <summary>Whether a world point lies inside the box's footprint, whatever its height.</summary>
    public bool ContainsPlan(Vector3 world, float margin = 0f)
    {
        var p = Vector3.Transform(world, ToLocal);
        return p.X >= Min.X - margin && p.Y >= Min.Y - margin && p.X <= Max.X + margin && p.Y <= Max.Y + margin;
    }
}
