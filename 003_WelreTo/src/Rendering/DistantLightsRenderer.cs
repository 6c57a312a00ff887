/*
 * Uploads a list of light positions and packed colours as one per-instance vertex buffer and draws
 * every light as six vertices with additive blending. SetLights replaces the buffer and count.
 * Draw uploads the per-draw constants to slot 0 of both shaders, sets its own blend state, layout
 * and topology, and issues one instanced draw. Draw does nothing until SetLights has stored at
 * least one light.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using WelreTo.Core.Gta.Look;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Rendering;

/// <summary>
/// Night-side city lights, as seen from the air. Each light carries a fixed
/// colour and is drawn as an additive camera-facing quad, one instance per light.
/// </summary>
public sealed class DistantLightsRenderer : IDisposable
{
    private readonly DeviceContext ctx;
    private readonly VertexShader vs;
    private readonly PixelShader ps;
    private readonly InputLayout layout;
    private readonly Buffer cb;
    private readonly BlendState add;
    private Buffer vb;
    /// <summary>
    /// Number of instances in vb; it is zero whenever vb is null.
    /// </summary>
    private int count;

    // Per-instance data: world position and packed colour.
    private struct Light
    {
        public Vector3 Pos;
        /// <summary>
        /// Col sits at byte 12 after the 12-byte Vector3, giving a 16-byte struct that matches the
        /// COLOR offset and the stride used in Draw.
        /// </summary>
        public uint Col;
    }

    // Per-draw constants shared by every instance.
    public struct Vars
    {
        public Matrix4x4 ViewProj;
        public Vector4 Eye;
        public Vector4 Right;
        public Vector4 Up;
    }

    public DistantLightsRenderer(Device device)
    {
        ctx = device.ImmediateContext;
        using (var bytecode = ShaderLoader.Compile("lights.hlsl", "VSMain", "vs_4_0"))
        {
            vs = new VertexShader(device, bytecode);
            // Both elements step once per instance, so all six vertices of a quad read the same
            // light's position and colour.
            layout = new InputLayout(device, bytecode, new[]
            {
                new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0, InputClassification.PerInstanceData, 1),
                new InputElement("COLOR", 0, Format.R32_UInt, 12, 0, InputClassification.PerInstanceData, 1)
            });
        }
        using (var bytecode = ShaderLoader.Compile("lights.hlsl", "PSMain", "ps_4_0"))
            ps = new PixelShader(device, bytecode);
        // Rounded up to a multiple of 16 bytes, as constant buffers require; Vars is 64 + 3 × 16 =
        // 112 bytes, already a multiple.
        cb = new Buffer(device, (Marshal.SizeOf<Vars>() + 15) / 16 * 16, ResourceUsage.Default,
            BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

        var blend = new BlendStateDescription();
        // Colour is source plus destination, while alpha is source × 0 + destination × 1, so
        // lights brighten the target without changing its alpha.
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            IsBlendEnabled = true,
            SourceBlend = BlendOption.One,
            DestinationBlend = BlendOption.One,
            BlendOperation = BlendOperation.Add,
            SourceAlphaBlend = BlendOption.Zero,
            DestinationAlphaBlend = BlendOption.One,
            AlphaBlendOperation = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteMaskFlags.All
        };
        add = new BlendState(device, blend);
    }

    public int Count => count;

    public void SetLights(Device device, Vector3[] pos, uint[] col)
    {
        vb?.Dispose();
        vb = null;
        // Uneven arrays are cut to the shorter one, e.g. 10 positions and 8 colours give 8 lights.
        count = Math.Min(pos.Length, col.Length);
        if (count == 0)
            return;
        var data = new Light[count];
        for (int i = 0; i < count; i++)
            data[i] = new Light { Pos = pos[i], Col = col[i] };
        // The old buffer was already disposed above, so an empty call leaves vb null and Draw
        // skips.
        vb = Buffer.Create(device, BindFlags.VertexBuffer, data);
    }

    public void Draw(in Vars v)
    {
        if (vb == null)
            return;
        // UpdateSubresource needs a ref, which the readonly in parameter cannot supply.
        var vars = v;
        ctx.UpdateSubresource(ref vars, cb);

        ctx.OutputMerger.SetBlendState(add, new RawColor4(0, 0, 0, 0), unchecked((int)0xffffffff));
        ctx.InputAssembler.InputLayout = layout;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vb, 16, 0));
        ctx.VertexShader.Set(vs);
        ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.Set(ps);
        ctx.PixelShader.SetConstantBuffer(0, cb);
        ctx.GeometryShader.Set(null);
        // Six vertices per instance form the quad's two triangles.
        ctx.DrawInstanced(6, count, 0, 0);
    }

    public void Dispose()
    {
        vs.Dispose();
        ps.Dispose();
        layout.Dispose();
        cb.Dispose();
        add.Dispose();
        vb?.Dispose();
    }
}
