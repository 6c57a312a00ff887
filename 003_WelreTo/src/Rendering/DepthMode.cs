using System.Numerics;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace WelreTo.Rendering;

/// <summary>
/// Tracks whether the depth buffer is reversed and exposes that flag to
/// shaders through a constant buffer in slot 13.
/// </summary>
public static class DepthMode
{
    private static Buffer cb;
    private static bool bound;
    private static bool boundValue;

    public static bool Reversed { get; private set; }

    /// <summary>
    /// This is the depth value cleared to at the far plane: 0 with reversed depth and 1 otherwise.
    /// </summary>
    public static float Far => Reversed ? 0f : 1f;

    public static void Set(DeviceContext ctx, bool reversed)
    {
        Reversed = reversed;
        // The buffer is created lazily on the first device it is given and is never released here.
        cb ??= new Buffer(ctx.Device, 16, ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        // Only upload the flag when it changes.
        if (!bound || boundValue != reversed)
        {
            var flags = new Vector4(reversed ? 1 : 0, 0, 0, 0);
            ctx.UpdateSubresource(ref flags, cb);
            boundValue = reversed;
            bound = true;
        }
        ctx.VertexShader.SetConstantBuffer(13, cb);
        ctx.PixelShader.SetConstantBuffer(13, cb);
    }

    /// <summary>
    /// Re-binds the flag with its current value, for passes that may have
    /// replaced the binding.
    /// </summary>
    public static void Rebind(DeviceContext ctx) => Set(ctx, Reversed);

    /// <summary>Inverse-depth convention applied to a projection matrix.</summary>
    public static Matrix4x4 Reverse(Matrix4x4 p)
    {
        // Each row's z becomes w minus z, so depth d maps to 1 - d: near goes to 1 and far goes to
        // 0.
        p.M13 = p.M14 - p.M13;
        p.M23 = p.M24 - p.M23;
        p.M33 = p.M34 - p.M33;
        p.M43 = p.M44 - p.M43;
        return p;
    }
}
