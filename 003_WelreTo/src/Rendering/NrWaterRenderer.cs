/*
 * Compiles the water vertex and pixel shaders, one float3 position input layout, a constant buffer
 * sized for Vars and a premultiplied blend state once, in the constructor. SetSurfaces swaps in a
 * new vertex buffer of triangle corners, and Draw binds everything to the immediate context and
 * draws that many vertices. Draw does nothing after Rebind until SetSurfaces has stored a
 * non-empty list.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Rendering;

/// Draws every water surface as one triangle list. The pass blends
/// premultiplied colour over the scene and samples the scene's depth
/// and colour.
public sealed class NrWaterRenderer : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vars
    {
        public Matrix4x4 ViewProjection;
        /// xyz camera position, w time.
        public Vector4 CameraTime;
        /// xyz direction of the sun.
        public Vector4 SunDirection;
        public Vector4 SunColor;
        public Vector4 SkyAmbient;
        public Vector4 Zenith;
        public Vector4 Horizon;
        public Vector4 Settings;
        public Vector4 Viewport;
        public Vector4 Options;
    }

    private readonly DeviceContext ctx;
    private readonly VertexShader vs;
    private readonly PixelShader ps;
    private readonly InputLayout layout;
    private readonly Buffer cb;
    private readonly BlendState premul;
    private Buffer? vb;
    private int count;

    public NrWaterRenderer(Device device)
    {
        ctx = device.ImmediateContext;
        using (var bc = ShaderLoader.Compile("nrwater.hlsl", "VSMain", "vs_5_0"))
        {
            vs = new VertexShader(device, bc);
            layout = new InputLayout(device, bc, new[]
            {
                new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0)
            });
        }
        using (var bc = ShaderLoader.Compile("nrwater.hlsl", "PSMain", "ps_5_0"))
            ps = new PixelShader(device, bc);

        int size = Marshal.SizeOf<Vars>();
        // Constant buffer sizes must be multiples of 16 bytes; Vars is 64 + 9 × 16 = 208 bytes, so
        // (208 + 15) / 16 * 16 stays 208.
        cb = new Buffer(device, (size + 15) / 16 * 16,
            ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None,
            ResourceOptionFlags.None, 0);

        var blend = new BlendStateDescription();
        // Colour is src + dst × (1 − srcAlpha), so the shader must output colour already
        // multiplied by its alpha; alpha is src × 0 + dst × 1, leaving the target's alpha
        // unchanged.
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            IsBlendEnabled = true,
            SourceBlend = BlendOption.One,
            DestinationBlend = BlendOption.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceAlphaBlend = BlendOption.Zero,
            DestinationAlphaBlend = BlendOption.One,
            AlphaBlendOperation = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteMaskFlags.All,
        };
        premul = new BlendState(device, blend);
    }

    public bool HasSurfaces => count > 0;

    public void SetSurfaces(Device device, IReadOnlyList<Vector3> tris)
    {
        vb?.Dispose();
        vb = null;
        // count is the vertex count passed to Draw; an empty list leaves vb null.
        count = tris.Count;
        if (count > 0)
            vb = Buffer.Create(device, BindFlags.VertexBuffer, tris.ToArray());
    }

    public void Draw(in Vars v, ShaderResourceView color, ShaderResourceView depth)
    {
        DepthMode.Rebind(ctx);
        if (vb == null) return;

        // UpdateSubresource takes a ref, so the in parameter is copied into a local first.
        var data = v;
        ctx.UpdateSubresource(ref data, cb);
        ctx.OutputMerger.SetBlendState(premul, new RawColor4(0, 0, 0, 0));
        ctx.InputAssembler.InputLayout = layout;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        // Stride 12 is the size of one Vector3, matching the single R32G32B32 element.
        ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vb, 12, 0));
        ctx.VertexShader.Set(vs);
        ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.Set(ps);
        ctx.PixelShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.SetShaderResource(0, depth);
        ctx.PixelShader.SetShaderResource(1, color);
        // Clears any geometry shader left bound by an earlier pass.
        ctx.GeometryShader.Set(null);
        ctx.Draw(count, 0);
        // Unbinding the depth and colour views lets those textures be bound for output again,
        // since Direct3D 11 does not keep a resource bound as input and output at once.
        ctx.PixelShader.SetShaderResource(0, null);
        ctx.PixelShader.SetShaderResource(1, null);
    }

    public void Dispose()
    {
        vs.Dispose();
        ps.Dispose();
        layout.Dispose();
        cb.Dispose();
        premul.Dispose();
        // vb is null when no surfaces were set.
        vb?.Dispose();
    }
}
