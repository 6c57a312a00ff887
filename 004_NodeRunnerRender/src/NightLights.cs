using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.D3DCompiler.Compiler;

namespace NodeRunner.Render;

/// <summary>
/// Night-time lighting: every <see cref="NightLight"/> spills onto the surfaces it reaches (a light pass that adds into
/// the lit image, reading the G-buffer the terrain and models were drawn into) and glows in the air around itself (a
/// soft quad facing the camera). The lamps are one GPU buffer, rebuilt only when the set changes; the pass touches, for
/// each light, just the window of the G-buffer its reach covers.
/// </summary>
public sealed class NightLights : IDisposable
{
    // One buffer the passes read: the camera's frame and what to unproject, the little the passes need of the camera.
    [StructLayout(LayoutKind.Sequential)]
    private struct Constants
    {
        /// <summary>
        /// The frame's matrix with the camera's translation folded in, so the shaders can work on
        /// camera-relative points and keep float precision near the camera.
        /// </summary>
        public Matrix4x4 ViewProjection;   // Camera-relative point -> image (with the frame's shift).
        /// <summary>
        /// Inverse of ViewProjection; the light pass feeds it NDC x, y and the stored depth and
        /// divides by w to get the surface point back.
        /// </summary>
        public Matrix4x4 Unproject;        // Image (x, y, depth) -> camera-relative point.
        /// <summary>
        /// w is LitDistance; the light vertex shader fades a lamp out over the last fifth of this
        /// (60 m at 300 m), measured from the nearest edge of its reach.
        /// </summary>
        public Vector4 Camera;             // xyz: camera position, w: distance up to which the lamps light the surfaces (m).
        public Vector4 Right;              // xyz: camera's right, w: brightness of the light on the surfaces.
        /// <summary>
        /// Only one of Right.w and Up.w is non-zero per pass: LightSurfaces writes the corona
        /// brightness as 0 and DrawCoronas writes the surface brightness as 0.
        /// </summary>
        public Vector4 Up;                 // xyz: camera's up, w: brightness of the glows.
        public Vector4 Size;               // xy: image size, zw: 1 / size.
        /// <summary>
        /// The corona shader fades by the square of distance / Fog.x, e.g. half the fog distance
        /// keeps 75% of the glow.
        /// </summary>
        public Vector4 Fog;                // x: distance where the fog hides everything (0 = no fog).
    }

    // Relative to the camera, as the geometry is.
    private const string ShaderSource = @"
cbuffer Constants : register(b0)
{
    float4x4 ViewProjection; // Camera-relative point -> image (with the frame's shift).
    float4x4 Unproject;      // Image (x, y, depth) -> camera-relative point.
    float4 Camera;           // xyz: camera position, w: distance up to which the lamps light the surfaces (m).
    float4 Right;            // xyz: camera's right, w: brightness of the light on the surfaces.
    float4 Up;               // xyz: camera's up, w: brightness of the glows.
    float4 Size;             // xy: image size, zw: 1 / size.
    float4 Fog;              // x: distance where the fog hides everything (0 = no fog).
};
struct Light
{
    float3 Position; float Reach; float3 Color; float Corona; float3 Direction; float CosOuter; float CosInner; float3 Spare;
};
StructuredBuffer<Light> Lights : register(t0);
Texture2D<float> Depth : register(t1);
Texture2D Normals : register(t2);
Texture2D Albedo : register(t3);

static const float4 Hidden = float4(-4.0f, -4.0f, 0.5f, 1.0f);

float2 Corner(uint vertex)
{
    return float2((vertex & 1u) != 0u ? 1.0f : -1.0f, (vertex & 2u) != 0u ? 1.0f : -1.0f);
}

struct LIGHT_OUT { float4 pos : SV_POSITION; nointerpolation uint id : LIGHT; nointerpolation float fade : FADE; };

// A square around the lamp's reach, facing the camera; the whole image when the camera is inside it.
LIGHT_OUT VSLight(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    Light light = Lights[instance];
    LIGHT_OUT output;
    output.id = instance;
    float3 relative = light.Position - Camera.xyz;
    float distance = length(relative);
    output.fade = saturate((Camera.w - (distance - light.Reach)) / (0.2f * Camera.w));
    float2 corner = Corner(vertex);
    if (output.fade <= 0.0f || light.Reach <= 0.0f)
        output.pos = Hidden;
    else if (distance < light.Reach * 1.5f + 2.0f)
        output.pos = float4(corner, 0.5f, 1.0f);
    else
        output.pos = mul(ViewProjection, float4(relative + (Right.xyz * corner.x + Up.xyz * corner.y) * (light.Reach * 1.5f), 1.0f));
    return output;
}

float4 PSLight(LIGHT_OUT input) : SV_Target
{
    int3 p = int3(input.pos.xy, 0);
    float depth = Depth.Load(p);
    float4 normal = Normals.Load(p);
    if (depth <= 0.0f || dot(normal.xyz, 1.0f) <= 0.0f)
        discard; // Sky, or not a solid surface.
    float2 ndc = input.pos.xy * Size.zw * float2(2.0f, -2.0f) + float2(-1.0f, 1.0f);
    float4 point4 = mul(Unproject, float4(ndc, depth, 1.0f));
    Light light = Lights[input.id];
    float3 toLight = (light.Position - Camera.xyz) - point4.xyz / point4.w;
    float d2 = dot(toLight, toLight);
    float r2 = light.Reach * light.Reach;
    if (d2 >= r2)
        discard;
    float d = sqrt(d2);
    float3 l = toLight / max(d, 0.0001f);
    float3 n = normalize(normal.xyz * 2.0f - 1.0f);
    float facing = saturate(dot(n, l));
    float window = 1.0f - d2 / r2;
    // Window to 0 at the reach, brighter close to the lamp.
    float strength = window * window * 3.0f / (1.0f + d2 * 0.02f);
    if (light.CosOuter > -1.5f)
        strength *= smoothstep(light.CosOuter, light.CosInner, dot(-l, light.Direction));
    float3 albedo = Albedo.Load(p).rgb;
    return float4(albedo * light.Color * (strength * facing * Right.w * input.fade), 0.0f);
}

struct CORONA_OUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; nointerpolation float3 color : COLOR0; };

// A soft dot on each lamp, bigger far away so it stays a few pixels wide, a little in front of the lamp (not hidden by
// its own glass).
CORONA_OUT VSCorona(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    Light light = Lights[instance];
    CORONA_OUT output;
    float3 relative = light.Position - Camera.xyz;
    float distance = length(relative);
    float2 corner = Corner(vertex);
    output.uv = corner;
    float fog = Fog.x > 0.0f ? saturate(distance / Fog.x) : 0.0f;
    output.color = light.Color * (light.Corona * Up.w * (1.0f - fog * fog));
    if (light.Corona <= 0.0f || fog >= 1.0f || distance < 0.5f)
    {
        output.pos = Hidden;
        return output;
    }
    float size = 0.22f + distance * 0.0022f;
    float3 center = relative - relative / distance * min(1.2f, distance * 0.3f);
    output.pos = mul(ViewProjection, float4(center + (Right.xyz * corner.x + Up.xyz * corner.y) * size, 1.0f));
    return output;
}

float4 PSCorona(CORONA_OUT input) : SV_Target
{
    float r2 = dot(input.uv, input.uv);
    if (r2 >= 1.0f)
        discard;
    float glow = exp(-r2 * 7.0f) + 0.35f * exp(-r2 * 30.0f);
    return float4(input.color * glow, 0.0f);
}";

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VertexShader _lightVertexShader;
    private readonly ID3D11PixelShader _lightPixelShader;
    private readonly ID3D11VertexShader _coronaVertexShader;
    private readonly ID3D11PixelShader _coronaPixelShader;
    private readonly ID3D11Buffer _constantBuffer;
    private readonly ID3D11BlendState _add;
    /// <summary>
    /// With depth off, every pixel of a light's square reaches the pixel shader, which reads the
    /// G-buffer depth itself and discards where there's sky or nothing in reach.
    /// </summary>
    private readonly ID3D11DepthStencilState _noDepth;   // The light pass works through the surface it's lighting, not past it.
    /// <summary>
    /// GreaterEqual passes nearer fragments only under a reversed depth buffer (near = 1); the
    /// corona pass relies on the scene's depth still being bound, since it sets no targets itself.
    /// </summary>
    private readonly ID3D11DepthStencilState _testDepth; // Corona dots behind a wall disappear; nothing writes depth.
    private readonly ID3D11RasterizerState _rasterizerState;
    private ID3D11Buffer? _lights;
    private ID3D11ShaderResourceView? _lightsView;
    private int _count;

    // How far a lamp's light reaches (m), beyond which the pass skips it.
    public const float LitDistance = 300.0f;

    public unsafe NightLights(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;
        // Compiling at construction means a shader error surfaces here rather than on first draw.
        _lightVertexShader = device.CreateVertexShader(Compile(ShaderSource, "VSLight", "nightlights", "vs_5_0").Span);
        _lightPixelShader = device.CreatePixelShader(Compile(ShaderSource, "PSLight", "nightlights", "ps_5_0").Span);
        _coronaVertexShader = device.CreateVertexShader(Compile(ShaderSource, "VSCorona", "nightlights", "vs_5_0").Span);
        _coronaPixelShader = device.CreatePixelShader(Compile(ShaderSource, "PSCorona", "nightlights", "ps_5_0").Span);
        _constantBuffer = device.CreateBuffer(new BufferDescription(
            (uint)sizeof(Constants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // Both passes add light into the image already drawn.
        var add = new BlendDescription();
        // Colour is added one-to-one; alpha keeps the destination's value because the shaders
        // return 0 alpha and the source factor is Zero.
        add.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One, DestinationBlend = Blend.One, BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero, DestinationBlendAlpha = Blend.One, BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _add = device.CreateBlendState(add);

        _noDepth = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = false, DepthWriteMask = DepthWriteMask.Zero, DepthFunc = ComparisonFunction.Always,
        });
        _testDepth = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true, DepthWriteMask = DepthWriteMask.Zero, DepthFunc = ComparisonFunction.GreaterEqual,
        });
        _rasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid, CullMode = CullMode.None, DepthClipEnable = true,
        });
    }

    public int Count => _count;

    /// <summary>
    /// Replaces the whole set: the old buffer and view are always released first, so an empty span
    /// leaves no lights and both passes return early.
    /// </summary>
    public unsafe void SetLights(ReadOnlySpan<NightLight> lights)
    {
        _lightsView?.Dispose();
        _lights?.Dispose();
        _lightsView = null;
        _lights = null;
        _count = lights.Length;
        if (lights.Length == 0)
            return;

        // The span is pinned only for the buffer creation; an Immutable buffer takes its contents
        // now and can't be written later.
        fixed (NightLight* data = lights)
        {
            // The element stride is sizeof(NightLight), which has to match the 64-byte HLSL Light
            // layout field for field, or every lamp after the first reads shifted data.
            var description = new BufferDescription(
                (uint)(lights.Length * sizeof(NightLight)),
                BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None,
                ResourceOptionFlags.BufferStructured, (uint)sizeof(NightLight));
            _lights = _device.CreateBuffer(description, new SubresourceData(data));
        }
        // Format.Unknown is what a structured buffer's view requires; the element count bounds the
        // instance IDs the shaders index with.
        _lightsView = _device.CreateShaderResourceView(_lights, new ShaderResourceViewDescription(_lights, Format.Unknown, 0, (uint)lights.Length));
    }

    /// <summary>
    /// Light the surfaces of an image, on top of the geometry: one square per light, facing the camera, and
    /// only where the depth says there's a surface the light reaches - so the cost is the pixels each light covers.
    /// <paramref name="strength"/> is the lamps' brightness, 0 to 1.
    /// </summary>
    public void LightSurfaces(SceneImage image, Camera camera, Matrix4x4 viewProjection, float strength)
    {
        // Image.Bind(false) still runs on the early return, so the caller gets the same targets
        // bound whether or not anything was lit.
        if (_lightsView == null || strength <= 0 || image.NormalsRead == null) { image.Bind(false); return; }
        WriteConstants(image, camera, viewProjection, strength, 0.0f, 0);
        _context.OMSetRenderTargets(image.ColorWrite);
        _context.RSSetViewport(new Viewport(0, 0, image.Width, image.Height));
        Prepare(_lightVertexShader, _lightPixelShader, _noDepth);
        // Slots 1-3 are the G-buffer reads; the image is written only through ColorWrite here, so
        // none of these are also bound as targets.
        _context.PSSetShaderResource(1, image.DepthRead!);
        _context.PSSetShaderResource(2, image.NormalsRead);
        _context.PSSetShaderResource(3, image.AlbedoRead!);
        // Four vertices as a triangle strip make one square per light; lamps out of reach are
        // collapsed to a point off screen by the vertex shader.
        _context.DrawInstanced(4, (uint)_count, 0, 0);
        // Unbinding frees the G-buffer textures so the next pass can bind them as render targets
        // without Direct3D dropping one of the bindings.
        for (uint slot = 0; slot < 4; slot++)
        {
            _context.VSUnsetShaderResource(slot);
            _context.PSUnsetShaderResource(slot);
        }
        image.Bind(false);
    }

    /// <summary>
    /// Glowing dots on the lamps, over the final image: soft, facing the camera, behind whatever is nearer - and faded
    /// out the farther the camera is from the lamps they belong to (<paramref name="fogDistance"/> is where the lamps'
    /// glow is gone entirely, 0 for no fog).
    /// </summary>
    public void DrawCoronas(SceneImage image, Camera camera, Matrix4x4 viewProjection, float strength, float fogDistance)
    {
        // Unlike LightSurfaces, nothing is rebound on this return path; whatever targets the
        // caller set stay in place.
        if (_lightsView == null || strength <= 0) return;
        WriteConstants(image, camera, viewProjection, 0.0f, strength, fogDistance);
        Prepare(_coronaVertexShader, _coronaPixelShader, _testDepth);
        _context.DrawInstanced(4, (uint)_count, 0, 0);
        // Only the light buffer is unbound; the corona pass binds no G-buffer textures, so slots
        // 1-3 are left as LightSurfaces unset them.
        _context.VSUnsetShaderResource(0);
    }

    private void Prepare(ID3D11VertexShader vertexShader, ID3D11PixelShader pixelShader, ID3D11DepthStencilState depth)
    {
        // No input layout: both vertex shaders build their corners from SV_VertexID and read lamps
        // by SV_InstanceID.
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        _context.VSSetShader(vertexShader);
        // Clears any geometry shader left by earlier passes, which would otherwise sit between
        // these vertex and pixel shaders.
        _context.GSSetShader(null);
        _context.PSSetShader(pixelShader);
        _context.VSSetConstantBuffer(0, _constantBuffer);
        _context.PSSetConstantBuffer(0, _constantBuffer);
        _context.VSSetShaderResource(0, _lightsView);
        _context.PSSetShaderResource(0, _lightsView);
        _context.OMSetBlendState(_add);
        _context.OMSetDepthStencilState(depth);
        _context.RSSetState(_rasterizerState);
    }

    private unsafe void WriteConstants(SceneImage image, Camera camera, Matrix4x4 viewProjection,
                                       float light, float corona, float fogDistance)
    {
        // Everything unprojected from here is camera-relative: the shift out of the projection, and the inverse of that.
        Matrix4x4 frame = Matrix4x4.CreateTranslation(camera.Position) * viewProjection;
        // If the matrix can't be inverted the result is NaN-filled and the light pass draws
        // nothing useful; the return value is ignored.
        Matrix4x4.Invert(frame, out Matrix4x4 unproject);
        Vector3 forward = Vector3.Normalize(camera.Forward);
        // The billboard basis is built from world up (Z); looking straight up or down makes the
        // cross product vanish, so X is used instead.
        Vector3 right = Vector3.Cross(forward, Vector3.UnitZ);
        right = right.LengthSquared() < 1e-6f ? Vector3.UnitX : Vector3.Normalize(right);
        Vector3 up = Vector3.Cross(right, forward);
        var constants = new Constants
        {
            ViewProjection = frame,
            Unproject = unproject,
            Camera = new Vector4(camera.Position, LitDistance),
            Right = new Vector4(right, light),
            Up = new Vector4(up, corona),
            Size = new Vector4(image.Width, image.Height, 1.0f / image.Width, 1.0f / image.Height),
            Fog = new Vector4(fogDistance, 0, 0, 0),
        };
        // WriteDiscard hands back fresh memory, so the previous pass's constants stay valid for
        // any draw still in flight.
        MappedSubresource mapped = _context.Map(_constantBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)mapped.DataPointer, constants);
        _context.Unmap(_constantBuffer, 0);
    }

    public void Dispose()
    {
        _lightsView?.Dispose();
        _lights?.Dispose();
        _rasterizerState.Dispose();
        _testDepth.Dispose();
        _noDepth.Dispose();
        _add.Dispose();
        _constantBuffer.Dispose();
        _coronaPixelShader.Dispose();
        _coronaVertexShader.Dispose();
        _lightPixelShader.Dispose();
        _lightVertexShader.Dispose();
    }
}
