using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using SharpGen.Runtime;
using MapMode = Vortice.Direct3D11.MapMode;

namespace NodeRunner.Render;

/// <summary>
/// Draws solid-color geometry — lines, boxes and translucent triangle overlays. One draw call per
/// batch, flat color per vertex, with an optional distance fade from the camera.
/// </summary>
public sealed class ColorRenderer : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly LineBatch _batch = new();

    private readonly ID3D11VertexShader _vertexShader;
    private readonly ID3D11PixelShader _pixelShader;
    private readonly ID3D11InputLayout _inputLayout;
    private readonly ID3D11Buffer _constantBuffer;
    private readonly ID3D11BlendState _blendState;
    private readonly ID3D11RasterizerState _rasterizerState;
    private readonly ID3D11DepthStencilState _depthStencilState;
    private readonly ID3D11DepthStencilState _translucentDepthState;
    private readonly ID3D11DepthStencilState _onTopDepthState;
    private readonly ID3D11DepthStencilState _hiddenDepthState;

    // A dynamic batch buffer rewritten every frame (grid lines, overlays...);
    // grown on demand, never shrunk.
    private ID3D11Buffer? _vertexBuffer;
    private int _vertexBufferCapacity;

    /// <summary>Lines staged for the next <see cref="Flush"/>.</summary>
    public int PendingLineCount => _batch.LineCount;

    // HLSL compiled with D3DCompiler at construction.
    private const string ShaderSource = """

cbuffer Constants : register(b0)
{
    float4x4 ViewProjection;
    float3 CameraPosition;
    float FadeDistance; // 0 = no fade
    float Opacity;
};
struct VS_INPUT { float3 pos : POSITION; float4 col : COLOR0; };
struct PS_INPUT { float4 pos : SV_POSITION; float4 col : COLOR0; float3 world : TEXCOORD0; };

PS_INPUT VS(VS_INPUT input)
{
    PS_INPUT output;
    output.pos = mul(ViewProjection, float4(input.pos, 1.0f));
    output.col = input.col;
    output.world = input.pos;
    return output;
}

float4 PS(PS_INPUT input) : SV_Target
{
    float4 col = input.col;
    col.a *= Opacity;
    if (FadeDistance > 0)
        col.a *= saturate(1.0f - distance(input.world, CameraPosition) / FadeDistance);
    return col;
}
""";

    public unsafe ColorRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;

        // Both stages are compiled from the one source, so the cbuffer layout is shared. The input
        // layout is validated against the vertex shader's signature.
        var vsBlob = Compiler.Compile(ShaderSource, "VS", "colors", "vs_4_0");
        var psBlob = Compiler.Compile(ShaderSource, "PS", "colors", "ps_4_0");
        _vertexShader = device.CreateVertexShader(vsBlob.Span);
        _pixelShader = device.CreatePixelShader(psBlob.Span);

        var layout = new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 12, 0),
        };
        _inputLayout = device.CreateInputLayout(layout, vsBlob.Span);

        // The buffer is Dynamic with CPU write access because every draw rewrites it with
        // WriteDiscard.
        _constantBuffer = device.CreateBuffer(new BufferDescription(
            (uint)sizeof(Constants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // True alpha blending: translucent overlays (hover highlight, selection box) let the scene show
        // through instead of being replaced by an opaque flat color.
        _blendState = device.CreateBlendState(new BlendDescription
        {
            RenderTarget =
            {
                [0] = new RenderTargetBlendDescription
                {
                    BlendEnable = true,
                    SourceBlend = Blend.SourceAlpha, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
                    SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha, BlendOperationAlpha = BlendOperation.Add,
                    RenderTargetWriteMask = ColorWriteEnable.All,
                },
            },
        });

        // Antialiased lines, no culling.
        _rasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
            DepthClipEnable = true,
            AntialiasedLineEnable = true,
        });

        // GreaterEqual means nearer surfaces have larger depth values, so the depth buffer is
        // reversed.
        _depthStencilState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.All,
            DepthFunc = ComparisonFunction.GreaterEqual,
            StencilEnable = false,
        });

        // Translucent geometry must not write depth: written early, it occludes the
        // actual geometry behind it. Depth test stays on so solid geometry still hides it.
        _translucentDepthState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthFunc = ComparisonFunction.GreaterEqual,
            StencilEnable = false,
        });

        // Always on top: depth test off, no write. For geometry that should read through everything
        // (e.g. select-region highlight).
        _onTopDepthState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = false,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthFunc = ComparisonFunction.Always,
            StencilEnable = false,
        });
        
        // X-Ray mode: hidden parts only — passes where the scene depth is nearer than the
        // highlight, so the occluded remainder shows through walls.
        _hiddenDepthState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthFunc = ComparisonFunction.Less,
            StencilEnable = false,
        });
    }

    public void AddLine(Vector3 from, Vector3 to, Vector4 color) => _batch.AddLine(from, to, color);

    /// <summary>Adds a line-drawn box: the 12 edges of the AABB [min,max] under <paramref name="transform"/>.</summary>
    public void AddBox(Vector3 min, Vector3 max, Matrix4x4 transform, Vector4 color) => _batch.AddBox(min, max, transform, color);

    /// <summary>Draws everything staged this frame, then clears the batch.</summary>
    public unsafe void Flush(
        Matrix4x4 viewProjection, Vector3 cameraPosition, float fadeDistance = 0f, bool onTop = false)
    {
        var vertices = _batch.Vertices;
        // Returning early on an empty batch also means the vertex buffer is never created or
        // mapped for zero vertices.
        if (vertices.Count == 0) return;
        EnsureCapacity(vertices.Count);
        // WriteDiscard hands back fresh memory, so the GPU can still read last frame's contents
        // while this upload happens.
        var map = _context.Map(_vertexBuffer!, 0, MapMode.WriteDiscard);
        var data = CollectionsMarshal.AsSpan(vertices);
        data.CopyTo(new Span<ColorVertex>((void*)map.DataPointer, data.Length));
        _context.Unmap(_vertexBuffer!, 0);
        DrawVertexBuffer(_vertexBuffer!, vertices.Count, triangles: false, viewProjection, cameraPosition, fadeDistance,
            onTop ? _onTopDepthState : null);
        // The batch is cleared only after the draw, so a batch that was never flushed carries over
        // to the next frame.
        _batch.Clear();
    }

    /// <summary>
    /// Bakes a line batch (grid lines etc.) into a static GPU mesh so a fixed overlay costs
    /// one draw call per frame instead of being re-uploaded every frame. Returns null for an
    /// empty batch.
    /// </summary>
    public ColorMesh? CreateMesh(LineBatch batch) => CreateMesh(batch.Vertices, triangles: false);

    /// <summary>Bakes a triangle batch into a static GPU mesh (translucent overlays). Null for an empty batch.</summary>
    public ColorMesh? CreateMesh(TriangleBatch batch) => CreateMesh(batch.Vertices, triangles: true);

    private ColorMesh? CreateMesh(List<ColorVertex> vertices, bool triangles)
    {
        // An immutable buffer needs initial data and a non-zero size, so an empty batch gives null
        // instead of a mesh.
        if (vertices.Count == 0) return null;
        var buffer = _device.CreateBuffer(
            CollectionsMarshal.AsSpan(vertices),
            new BufferDescription((uint)(vertices.Count * Marshal.SizeOf<ColorVertex>()),
                BindFlags.VertexBuffer, ResourceUsage.Immutable));
        // The caller owns the returned mesh and must dispose it. Dispose on this class does not
        // release meshes.
        return new ColorMesh(buffer, vertices.Count, triangles);
    }

    /// <summary>Draws a baked mesh: one draw call, no per-frame upload.</summary>
    public void Draw(ColorMesh mesh, Matrix4x4 viewProjection, Vector3 cameraPosition, float fadeDistance = 0f)
        => DrawVertexBuffer(mesh.Buffer, mesh.VertexCount, mesh.IsTriangles, viewProjection, cameraPosition, fadeDistance);

    /// <summary>
    /// Draws a baked mesh as an x-ray overlay: the visible slice at the batch's normal opacity,
    /// plus only the occluded remainder at <paramref name="hiddenOpacity"/> so it reads through
    /// walls.
    /// </summary>
    public void DrawXRay(ColorMesh mesh, Matrix4x4 viewProjection, Vector3 cameraPosition,
        float fadeDistance, float hiddenOpacity)
    {
        // The first pass uses the default depth state, so it draws only the visible part at full
        // batch opacity.
        DrawVertexBuffer(mesh.Buffer, mesh.VertexCount, mesh.IsTriangles, viewProjection, cameraPosition, fadeDistance);
        // The second pass draws the same buffer with the Less test. That passes exactly the
        // fragments that failed the normal GreaterEqual test, so only the hidden part is drawn at
        // hiddenOpacity.
        DrawVertexBuffer(mesh.Buffer, mesh.VertexCount, mesh.IsTriangles, viewProjection, cameraPosition,
            fadeDistance, depthState: _hiddenDepthState, opacity: hiddenOpacity);
    }

    private unsafe void DrawVertexBuffer(ID3D11Buffer buffer, int vertexCount, bool triangles,
        Matrix4x4 viewProjection, Vector3 cameraPosition, float fadeDistance,
        ID3D11DepthStencilState? depthState = null, float opacity = 1f)
    {
        var constants = new Constants
        {
            ViewProjection = viewProjection,
            CameraPosition = cameraPosition,
            FadeDistance = fadeDistance,
            Opacity = opacity,
        };
        // Each draw rewrites the constants, so consecutive draws with different opacity or depth
        // settings do not disturb each other.
        var cbData = _context.Map(_constantBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)cbData.DataPointer, constants);
        _context.Unmap(_constantBuffer, 0);

        _context.IASetInputLayout(_inputLayout);
        _context.IASetVertexBuffer(0, buffer, (uint)sizeof(ColorVertex), 0);
        _context.IASetPrimitiveTopology(triangles ? PrimitiveTopology.TriangleList : PrimitiveTopology.LineList);

        _context.VSSetShader(_vertexShader);
        _context.VSSetConstantBuffer(0, _constantBuffer);
        _context.PSSetShader(_pixelShader);
        _context.PSSetConstantBuffer(0, _constantBuffer);
        // This unbinds any geometry shader left bound by other drawing on the shared context,
        // since it would otherwise sit between these stages.
        _context.GSSetShader(null);

        // The blend factor is ignored, because no blend mode here uses it.
        _context.OMSetBlendState(_blendState, new Color4(0f, 0f, 0f, 0f));
        // If no state is passed, triangles test depth without writing it, and lines both test and
        // write it.
        _context.OMSetDepthStencilState(depthState ?? (triangles ? _translucentDepthState : _depthStencilState), 0);
        _context.RSSetState(_rasterizerState);
        _context.Draw((uint)vertexCount, 0);
    }

    private unsafe void EnsureCapacity(int vertexCount)
    {
        if (_vertexBuffer != null && _vertexBufferCapacity >= vertexCount) return;
        _vertexBuffer?.Dispose();
        // Capacity grows to 1.5 times the request, with a floor of 4096. For example, 10000
        // vertices gives room for 15000, so a slowly growing batch does not recreate the buffer
        // every frame. The old contents are dropped, which is fine because Flush rewrites
        // everything with WriteDiscard.
        _vertexBufferCapacity = Math.Max(vertexCount * 3 / 2, 4096);
        _vertexBuffer = _device.CreateBuffer(new BufferDescription(
            (uint)(_vertexBufferCapacity * sizeof(ColorVertex)), BindFlags.VertexBuffer,
            ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }

    public void Dispose()
    {
        _vertexBuffer?.Dispose();
        _depthStencilState.Dispose();
        _translucentDepthState.Dispose();
        _onTopDepthState.Dispose();
        _hiddenDepthState.Dispose();
        _rasterizerState.Dispose();
        _blendState.Dispose();
        _constantBuffer.Dispose();
        _inputLayout.Dispose();
        _pixelShader.Dispose();
        _vertexShader.Dispose();
    }

    /// <summary>
    /// The layout must match the cbuffer. CameraPosition and FadeDistance share one float4
    /// register, and Opacity starts the next one. The padding rounds the size to 96 bytes (64 + 16
    /// + 16), because constant buffer sizes must be multiples of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Constants
    {
        public Matrix4x4 ViewProjection;
        public Vector3 CameraPosition;
        public float FadeDistance;
        public float Opacity;
        private Vector3 _padding;
    }
}

/// <summary>One colored vertex: float3 position + RGBA8 color (16 bytes).</summary>
internal readonly struct ColorVertex
{
    public readonly Vector3 Position;
    /// <summary>
    /// Color comes right after the 12-byte position, which matches the COLOR element at offset 12
    /// and the 16-byte stride.
    /// </summary>
    public readonly uint Color;   // DXGI_FORMAT_R8G8B8A8_UNORM packed as RGBA (x = low byte)

    public ColorVertex(Vector3 position, uint color)
    {
        Position = position;
        Color = color;
    }

    public static uint Pack(Vector4 c)
    {
        // Rounding to nearest and clamping keep values outside 0..1 from wrapping. For example,
        // 0.5 becomes 128, 1.2 becomes 255, and -0.1 becomes 0.
        static uint Byte(float v) => (uint)Math.Clamp(v * 255f + 0.5f, 0f, 255f);
        // Red goes in the low byte to match R8G8B8A8_UNorm on a little-endian layout.
        return Byte(c.X) | (Byte(c.Y) << 8) | (Byte(c.Z) << 16) | (Byte(c.W) << 24);
    }
}

/// <summary>A reusable accumulator of colored lines (pairs of vertices).</summary>
public sealed class LineBatch
{
    internal List<ColorVertex> Vertices { get; } = new();

    /// <summary>
    /// An odd vertex count cannot arise here, because AddLine always adds vertices in pairs.
    /// </summary>
    public int LineCount => Vertices.Count / 2;

    public void AddLine(Vector3 from, Vector3 to, Vector4 color)
    {
        uint c = ColorVertex.Pack(color);
        Vertices.Add(new ColorVertex(from, c));
        Vertices.Add(new ColorVertex(to, c));
    }

    /// <summary>
    /// Adds the 12 edges of the box [min,max], each corner transformed by
    /// <paramref name="transform"/>.
    /// </summary>
    public void AddBox(Vector3 min, Vector3 max, Matrix4x4 transform, Vector4 color)
    {
        // Bits 0, 1 and 2 of a corner's index choose max over min for X, Y and Z.
        Span<Vector3> c = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            var local = new Vector3(
                (i & 1) == 0 ? min.X : max.X,
                (i & 2) == 0 ? min.Y : max.Y,
                (i & 4) == 0 ? min.Z : max.Z);
            c[i] = Vector3.Transform(local, transform);
        }
        // An edge joins corners that differ in one bit. Each edge is added only from the corner
        // where that bit is clear, giving 8 × 3 / 2 = 12 edges with none added twice.
        for (int i = 0; i < 8; i++)
            for (int bit = 1; bit <= 4; bit <<= 1)
                if ((i & bit) == 0)
                    AddLine(c[i], c[i | bit], color);
    }

    public void Clear() => Vertices.Clear();
}

/// <summary>A reusable accumulator of colored triangles: three vertices each, alpha-blended.</summary>
public sealed class TriangleBatch
{
    internal List<ColorVertex> Vertices { get; } = new();

    public int TriangleCount => Vertices.Count / 3;

    public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, Vector4 color)
    {
        uint p = ColorVertex.Pack(color);
        Vertices.Add(new ColorVertex(a, p));
        Vertices.Add(new ColorVertex(b, p));
        Vertices.Add(new ColorVertex(c, p));
    }

    public void Clear() => Vertices.Clear();
}

/// <summary>An immutable GPU vertex buffer of colored lines or triangles, owned by whoever baked it.</summary>
public sealed class ColorMesh : IDisposable
{
    internal ColorMesh(ID3D11Buffer buffer, int vertexCount, bool isTriangles)
    {
        Buffer = buffer;
        VertexCount = vertexCount;
        IsTriangles = isTriangles;
    }

    internal ID3D11Buffer Buffer { get; }
    internal int VertexCount { get; }
    internal bool IsTriangles { get; }

    public void Dispose() => Buffer.Dispose();
}

/// <summary>
/// A view frustum (extracted view-projection planes) for culling.
/// </summary>
public readonly struct Frustum
{
    // Left, Right, Bottom, Top, Near planes, normals pointing inward.
    private readonly Plane _left, _right, _bottom, _top, _near;

    /// <summary>Extracts five planes (no far plane) from a view-projection matrix.</summary>
    public Frustum(Matrix4x4 viewProjection)
    {
        var m = viewProjection;
        // System.Numerics matrices take row vectors (v * M), so each clip-space row is a column of
        // m. For example, clip x = dot(pos, row1) and clip w = dot(pos, row4).
        var row1 = new Vector4(m.M11, m.M21, m.M31, m.M41);
        var row2 = new Vector4(m.M12, m.M22, m.M32, m.M42);
        var row3 = new Vector4(m.M13, m.M23, m.M33, m.M43);
        var row4 = new Vector4(m.M14, m.M24, m.M34, m.M44);

        // Each plane is of the form w ± coordinate >= 0, with its normal pointing into the
        // frustum.
        _left = Normalize(row4 + row1);
        _right = Normalize(row4 - row1);
        _bottom = Normalize(row4 + row2);
        _top = Normalize(row4 - row2);
        // The only depth bound kept is z <= w. With the reversed depth used by the GreaterEqual
        // test, that is the side nearest the camera.
        _near = Normalize(row4 - row3);
    }

    /// <summary>True if a bounding sphere (by center plus radius), may be at least partially visible.</summary>
    public bool Intersects(Vector3 center, float radius)
    {
        // This test is conservative: it returns false only when the sphere lies wholly behind one
        // plane. There is no far plane, so objects are never culled for being far away.
        return Distance(_left, center) >= -radius
            && Distance(_right, center) >= -radius
            && Distance(_bottom, center) >= -radius
            && Distance(_top, center) >= -radius
            && Distance(_near, center) >= -radius;
    }

    /// <summary>
    /// This is a true distance only because the planes are normalized; that lets it be compared
    /// with the sphere radius in world units.
    /// </summary>
    private static float Distance(Plane plane, Vector3 point) => Vector3.Dot(plane.Normal, point) + plane.D;
    private static Plane Normalize(Vector4 v) => Plane.Normalize(new Plane(v.X, v.Y, v.Z, v.W));
}
