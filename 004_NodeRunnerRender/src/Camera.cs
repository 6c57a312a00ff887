using System.Numerics;

namespace NodeRunner.Render;

/// <summary>
/// The eye the scene is drawn from: a position, a yaw and a pitch in a world whose up is +Z, and a
/// perspective with reversed depth and no far plane — depth is the near plane over the distance,
/// 1 at the near plane and 0 infinitely far, as the passes read it.
/// </summary>
public sealed class Camera
{
    public Vector3 Position { get; set; }

    /// <summary>Turn about +Z, in radians; 0 looks along +X, π/2 along +Y.</summary>
    public float Yaw { get; set; }

    /// <summary>Up or down, in radians; negative looks down.</summary>
    public float Pitch { get; set; }

    /// <summary>The vertical field of view, in radians.</summary>
    public float FieldOfView { get; set; } = 60f * (MathF.PI / 180f);

    public float NearPlane { get; set; } = 0.1f;

    /// <summary>Where the camera looks, of unit length.</summary>
    public Vector3 Forward
    {
        get
        {
            float cp = MathF.Cos(Pitch);
            return new Vector3(cp * MathF.Cos(Yaw), cp * MathF.Sin(Yaw), MathF.Sin(Pitch));
        }
    }

    /// <summary>The image's right, level with the ground.</summary>
    public Vector3 Right => new(MathF.Sin(Yaw), -MathF.Cos(Yaw), 0f);

    /// <summary>Camera space to clip space, right-handed (the view looks down -Z).</summary>
    public Matrix4x4 Projection(float aspectRatio)
    {
        float scale = 1f / MathF.Tan(FieldOfView * 0.5f);
        return new Matrix4x4(
            scale / aspectRatio, 0, 0, 0,
            0, scale, 0, 0,
            0, 0, 0, -1,
            0, 0, NearPlane, 0);
    }

    /// <summary>World space to clip space.</summary>
    public Matrix4x4 ViewProjection(float aspectRatio) =>
        Matrix4x4.CreateLookAt(Position, Position + Forward, Vector3.UnitZ) * Projection(aspectRatio);
}
