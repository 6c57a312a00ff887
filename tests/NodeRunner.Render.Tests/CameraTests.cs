using System.Numerics;
using NodeRunner.Render;

namespace NodeRunner.Render.Tests;

public class CameraTests
{
    [Fact]
    public void YawAndPitchTurnTheViewAboutUp()
    {
        var camera = new Camera { Yaw = MathF.PI / 2, Pitch = -MathF.PI / 6 };

        // Yaw π/2 looks along +Y; a negative pitch looks down.
        Assert.Equal(0f, camera.Forward.X, 1e-5f);
        Assert.Equal(MathF.Cos(MathF.PI / 6), camera.Forward.Y, 1e-5f);
        Assert.Equal(-0.5f, camera.Forward.Z, 1e-5f);
        // Right stays level and is the forward turned a quarter clockwise.
        Assert.True(Vector3.Distance(new Vector3(1, 0, 0), camera.Right) < 1e-5f);
    }

    /// <summary>What the passes read of a view-projection: the image point and the reversed depth,
    /// near plane over distance.</summary>
    private static Vector3 Image(Matrix4x4 viewProjection, Vector3 point)
    {
        var clip = Vector4.Transform(new Vector4(point, 1), viewProjection);
        return new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
    }

    [Fact]
    public void ViewProjectionGivesReversedDepthAndAnUprightImage()
    {
        var camera = new Camera
        {
            Position = new Vector3(100, -50, 20),
            Yaw = 0.7f,
            Pitch = 0.2f,
            FieldOfView = MathF.PI / 2,
            NearPlane = 0.5f,
        };
        var viewProjection = camera.ViewProjection(2f);
        var up = Vector3.Cross(camera.Right, camera.Forward);

        var ahead = Image(viewProjection, camera.Position + camera.Forward * 40);
        Assert.Equal(0f, ahead.X, 1e-4f);
        Assert.Equal(0f, ahead.Y, 1e-4f);
        Assert.Equal(0.5f / 40, ahead.Z, 1e-5f);
        Assert.Equal(1f, Image(viewProjection, camera.Position + camera.Forward * 0.5f).Z, 1e-4f);

        // With a 90° field of view the image's top edge is one unit up per unit ahead, and the
        // right edge two at an aspect ratio of 2.
        var corner = Image(viewProjection, camera.Position + camera.Forward * 10 + camera.Right * 20 + up * 10);
        Assert.Equal(1f, corner.X, 1e-4f);
        Assert.Equal(1f, corner.Y, 1e-4f);

        // The camera-relative frame the passes build lands in the same place.
        var frame = Matrix4x4.CreateTranslation(camera.Position) * viewProjection;
        Assert.Equal(ahead.Z, Image(frame, camera.Forward * 40).Z, 1e-5f);
    }
}
