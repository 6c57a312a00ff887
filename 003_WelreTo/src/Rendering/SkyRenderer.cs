/*
 * Draws the sky with one three-vertex draw that has no vertex buffer. sky.hlsl is fed a constant
 * buffer holding the gradient colours, the sun and the inverted view-projection. PrepareTable
 * builds a 64×96 float4 colour texture from Atmosphere.Table and keeps it until the sun's
 * elevation angle changes. Draw samples that texture only when it is asked for physical mode and a
 * table exists, so the table shows the current sun only if PrepareTable runs first.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelreTo.Core.Gta.Look;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace WelreTo.Rendering;

/// <summary>The gradient behind the scene — the sky from gta3.sln, drawn with a
/// full-screen triangle that has no vertex buffer (sky.hlsl).</summary>
public sealed class SkyRenderer : IDisposable
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order for UpdateSubresource's byte copy: 64
    /// bytes for the matrix plus six 16-byte vectors makes 160 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SkyVars
    {
        public Matrix4x4 InvViewProj;
        public Vector4 Zenith;   // rgb, grey
        public Vector4 Horizon;
        public Vector4 SunDir;   // xyz, disc
        public Vector4 Disc;     // size, hdr, physical, night
        public Vector4 Tint;     // the model's sky balance
        public Vector4 TrueSun;  // rgb + clouds flag
    }

    private readonly Device device;
    private readonly DeviceContext ctx;
    private readonly VertexShader vs;
    private readonly PixelShader ps;
    private readonly Buffer cb;
    private readonly SamplerState clamp;
    private Texture2D? table;
    private ShaderResourceView? tableSrv;
    private float tableSunZ = float.NaN;

    public SkyRenderer(Device device)
    {
        this.device = device;
        ctx = device.ImmediateContext;
        using (var vsB = ShaderLoader.Compile("sky.hlsl", "VSMain", "vs_4_0"))
            vs = new VertexShader(device, vsB);
        using (var psB = ShaderLoader.Compile("sky.hlsl", "PSMain", "ps_4_0"))
            ps = new PixelShader(device, psB);
        // Constant buffers must be a multiple of 16 bytes. Here (160 + 15) / 16 * 16 stays 160,
        // while a 164-byte struct would round up to 176.
        cb = new Buffer(device, (Marshal.SizeOf<SkyVars>() + 15) / 16 * 16, ResourceUsage.Default,
            BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        clamp = new SamplerState(device, new SamplerStateDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
            MaximumLod = float.MaxValue,
        });
    }

    /// <summary>Rebuild the baked colours only when the sun has moved, so this is
    /// nowhere near every frame.</summary>
    public void PrepareTable(float sunZ, Vector3 balance)
    {
        // This compares elevation angles (asin of the clamped z), not raw z, and treats a change
        // under 0.002 radians as no movement. Before the first build tableSunZ is NaN; it is
        // replaced by 9, which clamps to 1 (π/2). The negated less-than makes any NaN difference
        // count as moved.
        var moved = !(Math.Abs(float.Asin(Math.Clamp(sunZ, -1f, 1f)) - float.Asin(Math.Clamp(float.IsNaN(tableSunZ) ? 9f : tableSunZ, -1f, 1f))) < 0.002f);
        if (!moved && tableSrv != null)
            return;
        tableSunZ = sunZ;

        var colours = Atmosphere.Table(sunZ, balance);
        tableSrv?.Dispose();
        table?.Dispose();

        // The array is pinned so its address stays fixed while the immutable texture copies it.
        // The row pitch of 64 × 4 × 4 = 1024 bytes reads it as 96 rows, and the handle is freed
        // even if creation throws.
        var pin = GCHandle.Alloc(colours, GCHandleType.Pinned);
        try
        {
            table = new Texture2D(device, new Texture2DDescription
            {
                Width = 64, Height = 96, MipLevels = 1, ArraySize = 1,
                Format = Format.R32G32B32A32_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
            }, new[] { new DataRectangle(pin.AddrOfPinnedObject(), 64 * 4 * sizeof(float)) });
        }
        finally
        {
            pin.Free();
        }
        tableSrv = new ShaderResourceView(device, table);
    }

    public void Draw(Matrix4x4 viewProj, Vector3 zenith, Vector3 horizon, Vector3 sunDir,
        float disc, Vector3 below)
        => Draw(viewProj, zenith, horizon, sunDir, disc, false, false, 0, Vector3.One, sunDir, 0, null);

    public void Draw(Matrix4x4 viewProj, Vector3 zenith, Vector3 horizon, Vector3 sunDir,
        float disc, bool hdr, bool physical, float night, Vector3 tint, Vector3 trueSun, float grey,
        SharpDX.Direct3D11.ShaderResourceView? clouds = null)
    {
        DepthMode.Rebind(ctx);
        Matrix4x4.Invert(viewProj, out var inv);
        // Disc holds a sun size of 60 with HDR or 6 without, an HDR flag, a physical flag that is
        // 1 only when a table exists, and night. TrueSun.w flags whether clouds are bound.
        var k = new SkyVars
        {
            InvViewProj = inv,
            Zenith = new Vector4(zenith, grey),
            Horizon = new Vector4(horizon, 1f),
            SunDir = new Vector4(sunDir, disc),
            Disc = new Vector4(hdr ? 60f : 6f, hdr ? 1f : 0f, physical && tableSrv != null ? 1f : 0f, night),
            Tint = new Vector4(tint, 0f),
            TrueSun = new Vector4(trueSun, clouds != null ? 1f : 0f),
        };
        ctx.UpdateSubresource(ref k, cb);

        // With no input layout and no vertex buffer, the three vertices carry no attributes and
        // must be built from their index.
        ctx.InputAssembler.InputLayout = null;
        ctx.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
        ctx.VertexShader.Set(vs);
        ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.Set(ps);
        ctx.PixelShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.SetSampler(0, clamp);
        ctx.PixelShader.SetShaderResource(0, physical ? tableSrv : null);
        ctx.PixelShader.SetShaderResource(1, clouds);
        ctx.GeometryShader.Set(null);
        ctx.Draw(3, 0);
        // Both slots are unbound after the draw, so later passes don't inherit these views.
        ctx.PixelShader.SetShaderResource(0, null);
        ctx.PixelShader.SetShaderResource(1, null);
    }

    public void Dispose()
    {
        vs.Dispose(); ps.Dispose(); cb.Dispose(); clamp.Dispose();
        tableSrv?.Dispose(); table?.Dispose();
    }
}
