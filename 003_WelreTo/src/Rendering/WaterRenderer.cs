/*
 * Draws water triangles with one vertex/pixel shader pair, a position-only layout and one constant
 * buffer, all built once in the constructor. SetSurfaces replaces the vertex buffer. Draw uploads
 * the frame's Vars, binds every stage it uses on the immediate context and draws a triangle list,
 * and it does nothing until surfaces exist.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelreTo.Editor;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Rendering;

// The editor's water picture, drawn with water.hlsl.
public sealed class WaterRenderer : System.IDisposable
{
    /// <summary>
    /// This struct is copied byte-for-byte into the constant buffer, so its field order and sizes
    /// are what the shaders read: 64 + 7 × 16 = 176 bytes.
    /// </summary>
    public struct Vars
    {
        public Matrix4x4 ViewProj;
        public Vector4 Eye, SunDir, Zenith, Horizon, Deep, FogColour, FogRange;
    }

    private readonly DeviceContext ctx;
    private readonly VertexShader vs;
    private readonly PixelShader  ps;
    private readonly InputLayout  layout;
    private readonly Buffer       cb;
    private          Buffer       vb;
    private          int          count;

    public bool HasSurfaces => count > 0;

    public WaterRenderer(Device device)
    {
        ctx = device.ImmediateContext;
        using (var bytecode = ShaderLoader.Compile("water.hlsl", "VSMain", "vs_4_0"))
        {
            vs = new VertexShader(device, bytecode);
            // The single element is three floats at offset 0, matching the 12-byte stride bound in
            // Draw.
            layout = new InputLayout(device, bytecode, new[] { new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0) });
        }
        using (var bytecode = ShaderLoader.Compile("water.hlsl", "PSMain", "ps_4_0"))
            ps = new PixelShader(device, bytecode);

        // Constant buffers must be a multiple of 16 bytes, so the size is rounded up; 176 stays
        // 176. Default usage fits the UpdateSubresource upload.
        cb = new Buffer(device, (Marshal.SizeOf<Vars>() + 15) / 16 * 16, ResourceUsage.Default,
            BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
    }

    // World-space triangles (positions only).
    public void SetSurfaces(Device device, IReadOnlyList<Vector3> tris)
    {
        vb?.Dispose();
        vb = null;
        // count is the vertex count, so tris needs three entries per triangle.
        count = tris.Count;
        if (count == 0)
            return;
        var arr = tris.ToArray();
        vb = Buffer.Create(device, BindFlags.VertexBuffer, arr);
    }

    public void Draw(in Vars v)
    {
        if (vb == null)
            return;
        // UpdateSubresource takes a ref and v is a readonly in parameter, so a local copy is
        // passed instead.
        var tmp = v;
        ctx.UpdateSubresource(ref tmp, cb);

        ctx.InputAssembler.InputLayout = layout;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vb, 12, 0));

        ctx.VertexShader.Set(vs);
        ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.Set(ps);
        ctx.PixelShader.SetConstantBuffer(0, cb);
        // This clears any geometry shader left bound by another pass.
        ctx.GeometryShader.Set(null);
        ctx.Draw(count, 0);
    }

    public void Dispose()
    {
        vs.Dispose();
        ps.Dispose();
        layout.Dispose();
        cb.Dispose();
        vb?.Dispose();
    }
}
