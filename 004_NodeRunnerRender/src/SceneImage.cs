/*
 * Renders the 3D scene off screen and turns it into the final picture. Begin sizes, clears and
 * binds the float colour, normals, albedo and depth images, where depth 0 means sky.
 * ViewProjection records the camera and, when anti-aliasing, a sub-pixel jitter for each frame.
 * The optional passes (occlusion, wet reflections, ray starts, sun rays) each draw a full-screen
 * triangle over those images and leave the scene's colour and depth bound again. Process then
 * resolves the frame against the previous ones and builds the glow, and Show tone maps, sharpens
 * and writes colour and depth to whatever target the caller has bound.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NodeRunner.Render;

/// <summary>
/// Offscreen buffer of the 3D scene for the run: colour, normals (for the ambient occlusion), depth, and whatever a pass
/// reads from the rest of the frame behind it (<see cref="CopyDepth"/>, <see cref="CopyColor"/>).
/// </summary>
public sealed unsafe class SceneImage : IDisposable
{
    /// <summary>Colour of the offscreen images: in float, so colours above 1 survive until the tone mapping.</summary>
    const Format ColorFormat = Format.R16G16B16A16_Float;

    /// <summary>Normals in 8 bits per channel (alpha: share of the light that came from the surroundings).</summary>
    const Format NormalFormat = Format.R8G8B8A8_UNorm;

    /// <summary>
    /// Creates every texture, view and state, and rebuilds the size-dependent images whenever the
    /// size changes.
    /// </summary>
    readonly ID3D11Device _device;
    /// <summary>
    /// Every bind, copy, map and draw of every pass goes through this one context, so each pass
    /// sets the state it needs and unbinds what it read.
    /// </summary>
    readonly ID3D11DeviceContext _context;
    /// <summary>
    /// Builds one triangle from SV_VertexID alone, so every pass draws with Draw(3, 0), a null
    /// input layout and no vertex buffer.
    /// </summary>
    readonly ID3D11VertexShader _fullVertexShader;
    readonly ID3D11PixelShader _compositePixelShader;
    readonly ID3D11PixelShader _resolvePixelShader;
    /// <summary>
    /// Dynamic buffers here and below are refilled with Map(WriteDiscard) before each draw that
    /// needs new values; this one holds Constants for the composite pass in Show.
    /// </summary>
    readonly ID3D11Buffer _constantBuffer;
    readonly ID3D11Buffer _resolveBuffer;
    /// <summary>
    /// Bilinear with clamped addressing: reads at uv just past 0 or 1 (sharpening neighbours, blur
    /// taps, bloom offsets, the history filter) repeat the edge texels instead of wrapping.
    /// </summary>
    readonly ID3D11SamplerState _linearClamp;
    /// <summary>
    /// The test always passes and depth is written, so Show's SV_Depth output replaces whatever the
    /// bound depth buffer held.
    /// </summary>
    readonly ID3D11DepthStencilState _writeDepth;
    /// <summary>
    /// Used by every full-screen pass except Show, which draws into the colour without testing or
    /// touching any depth.
    /// </summary>
    readonly ID3D11DepthStencilState _noDepth;
    /// <summary>
    /// No culling, so the covering triangle draws whatever its winding. Depth clipping is off, so
    /// the SV_Depth values that Show writes are not clipped.
    /// </summary>
    readonly ID3D11RasterizerState _rasterizerState;

    /// <summary>
    /// Opaque replaces the target. The other three keep the target's alpha (source alpha factor
    /// Zero, destination One) and differ only in colour.
    /// </summary>
    readonly ID3D11BlendState _opaque;
    /// <summary>
    /// Colour becomes target × shader colour; the occlusion apply pass outputs the darkening factor
    /// k as its colour.
    /// </summary>
    readonly ID3D11BlendState _multiply;
    /// <summary>
    /// Colour becomes target + shader colour: sun rays over the scene, and each upsampled bloom
    /// level onto the next larger one.
    /// </summary>
    readonly ID3D11BlendState _add;
    /// <summary>
    /// Standard alpha blending by the shader's alpha; the reflection pass puts mirror strength ×
    /// coverage into that alpha.
    /// </summary>
    readonly ID3D11BlendState _mix;

    readonly ID3D11PixelShader _reflectPixelShader;
    readonly ID3D11PixelShader _rayStartsPixelShader;
    /// <summary>
    /// Filled by WriteReflectConstants; both the reflection pass and the ray-start pass read it.
    /// </summary>
    readonly ID3D11Buffer _reflectBuffer;

    readonly ID3D11PixelShader _bloomDownPixelShader;
    readonly ID3D11PixelShader _bloomUpPixelShader;
    readonly ID3D11Buffer _bloomBuffer;
    /// <summary>
    /// Six halvings. At the 64-pixel minimum that Process requires, the last level is 1 pixel on
    /// that side.
    /// </summary>
    const int BloomSteps = 6;
    /// <summary>
    /// Level 0 is half the scene size and each next level is half the one before it. After Glow,
    /// level 0 holds the sum of all levels.
    /// </summary>
    readonly Texture[] _bloom = new Texture[BloomSteps];
    /// <summary>
    /// The size each level was created at; Glow compares against it to rebuild only the levels
    /// whose size changed.
    /// </summary>
    readonly (int Width, int Height)[] _bloomSizes = new (int, int)[BloomSteps];
    /// <summary>
    /// Set by Process and read by Show, which binds the glow and gives it a non-zero share only
    /// when this is true.
    /// </summary>
    bool _bloomShown;

    readonly ID3D11PixelShader _occlusionPixelShader;
    readonly ID3D11PixelShader _blurPixelShader;
    readonly ID3D11PixelShader _applyPixelShader;
    readonly ID3D11Buffer _occlusionBuffer;
    /// <summary>
    /// Ping-pong pair: the occlusion pass writes the first, the horizontal blur writes the second,
    /// and the vertical blur writes back into the first.
    /// </summary>
    Texture? _occlusion, _occlusionBlur;
    readonly ID3D11PixelShader _raysMaskPixelShader, _raysPixelShader, _addRaysPixelShader;
    readonly ID3D11Buffer _raysBuffer;
    /// <summary>
    /// The sky mask around the sun, and the streaks smeared from it, both half the scene size.
    /// </summary>
    Texture? _raysMask, _rays;

    /// <summary>
    /// The scene's float colour, its normals (alpha: share of the light that came from the
    /// surroundings) and its sRGB albedo (alpha: how much the surface mirrors).
    /// </summary>
    Texture? _color, _normals, _albedo;
    /// <summary>
    /// Typeless 32-bit storage, so the same texture can be the depth target (D32_Float view) and be
    /// read by shaders (R32_Float view).
    /// </summary>
    ID3D11Texture2D? _depth;
    ID3D11DepthStencilView? _depthView;
    ID3D11ShaderResourceView? _depthRead;
    /// <summary>
    /// Created lazily at the current size by CopyDepth and CopyColor, and dropped by DisposeImages
    /// so the next call recreates them at the new size.
    /// </summary>
    Texture? _depthCopy, _colorCopy;
    /// <summary>
    /// Two resolve targets used in turn: the one written last frame is read as the history while
    /// the other receives this frame.
    /// </summary>
    readonly Texture[] _history = new Texture[2];
    /// <summary>
    /// Index of the history written last; Resolve flips it with XOR, so it only ever holds 0 or 1.
    /// </summary>
    int _historyIndex;
    /// <summary>
    /// False after the images are rebuilt, after anti-aliasing or HDR is toggled, and after a
    /// camera jump; Resolve sets it true once it has written a result.
    /// </summary>
    bool _historyValid;
    /// <summary>
    /// Advanced only when anti-aliasing, cycling 0 to 7. Besides picking the jitter, it turns the
    /// noise of the occlusion and reflection shaders each frame.
    /// </summary>
    int _frame;
    /// <summary>
    /// This frame's shift in clip units (-1 to 1 over the image); zero without anti-aliasing.
    /// Resolve removes it before reprojecting.
    /// </summary>
    Vector2 _jitter;
    const int JitterCount = 8;
    /// <summary>
    /// Rotation from the origin times the projection, without the camera's translation. Resolve
    /// adds the camera's travel between frames as a separate translation.
    /// </summary>
    Matrix4x4 _rotationProjection;
    Matrix4x4 _previousRotationProjection;
    Vector3 _cameraPosition;
    Vector3 _previousCameraPosition;
    /// <summary>
    /// False until the first ViewProjection call, so the first frame can never blend with a history
    /// from an unknown camera.
    /// </summary>
    bool _cameraSet;

    /// <summary>
    /// Size the occlusion pair was created at, compared with the size each call wants.
    /// </summary>
    int _occlusionWidth, _occlusionHeight;
    /// <summary>
    /// Search radius in metres, passed as Projection.w. The hidden test and its weighting in the
    /// occlusion shader are both scaled by it.
    /// </summary>
    const float OcclusionRadius = 1.6f;
    /// <summary>
    /// Distance in metres where occlusion has faded out. The fade is squared, so at 150 m the fade
    /// is 0.5 and the result moves a quarter of the way towards no occlusion.
    /// </summary>
    const float OcclusionDistance = 300f;

    int _raysWidth, _raysHeight;
    /// <summary>
    /// What Process produced (the resolved history or the raw colour). Begin resets it to null, and
    /// Show then falls back to the raw colour.
    /// </summary>
    Texture? _shown;

    /// <summary>Share of the glow at a bloom of 1, divided by the number of steps.</summary>
    const float MaxGlow = 0.2f;
    /// <summary>
    /// Fixed factor, multiplied with the options' exposure and adaptation in Show.
    /// </summary>
    const float Exposure = 1.2f;

    // Colours a little more saturated after the tone mapping.
    const float Saturation = 1.12f;

    /// <summary>
    /// Compiles every shader from the embedded HLSL and creates the buffers, samplers and states
    /// once; textures that depend on the size wait for Begin.
    /// </summary>
    public SceneImage(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;

        // Shown returns the raw colour, clamped at 0, when HDR is off: no glow, tone curve,
        // saturation or sRGB encoding. With HDR it blends the glow in, multiplies by the exposure,
        // applies the tone curve, pushes each colour away from its luminance by the saturation
        // factor, then encodes with the sRGB transfer curve. The sharpening branch evaluates Shown
        // five times per pixel, so each neighbour goes through the whole chain first.
        const string shaderText = """
            cbuffer Constants : register(b0)
            {
                float4 Source;    // xy: size of the scene image (pixels), zw: 1 / size.
                float4 Settings;  // x: exposure, y: 1 = HDR (tone mapping), z: sharpening, w: saturation.
                float4 Effects;   // x: share of the glow.
            };
            Texture2D SceneColor : register(t0);
            Texture2D<float> SceneDepth : register(t1);
            Texture2D Glow : register(t2);
            SamplerState LinearClamp : register(s0);

            struct VS_OUTPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            // One triangle covering the viewport, uv 0 to 1 from its top-left corner.
            VS_OUTPUT VSFull(uint id : SV_VertexID)
            {
                VS_OUTPUT output;
                float2 p = float2((id << 1) & 2, id & 2);
                output.pos = float4(p * float2(2.0f, -2.0f) + float2(-1.0f, 1.0f), 0.0f, 1.0f);
                output.uv = p;
                return output;
            }

            // Filmic curve (fit of the ACES reference rendering): bright colours roll off towards white instead of being cut.
            float3 ToneMap(float3 c)
            {
                static const float3x3 toAces = { 0.59719f, 0.35458f, 0.04823f, 0.07600f, 0.90834f, 0.01566f, 0.02840f, 0.13383f, 0.83777f };
                static const float3x3 fromAces = { 1.60475f, -0.53108f, -0.07367f, -0.10208f, 1.10813f, -0.00605f, -0.00327f, -0.07276f, 1.07602f };
                c = mul(toAces, c);
                float3 a = c * (c + 0.0245786f) - 0.000090537f;
                float3 b = c * (0.983729f * c + 0.4329510f) + 0.238081f;
                return saturate(mul(fromAces, a / b));
            }

            float3 ToDisplay(float3 c)
            {
                return c <= 0.0031308f ? c * 12.92f : 1.055f * pow(abs(c), 1.0f / 2.4f) - 0.055f;
            }

            float3 Shown(float2 uv)
            {
                float3 c = max(SceneColor.SampleLevel(LinearClamp, uv, 0).rgb, 0.0f);
                if (Settings.y < 0.5f)
                    return c;
                if (Effects.x > 0.0f)
                    c = lerp(c, Glow.SampleLevel(LinearClamp, uv, 0).rgb, Effects.x);
                c = ToneMap(c * Settings.x);
                c = max(lerp(dot(c, float3(0.2126f, 0.7152f, 0.0722f)), c, Settings.w), 0.0f);
                return ToDisplay(c);
            }

            struct PS_COMPOSITE { float4 color : SV_Target; float depth : SV_Depth; };

            PS_COMPOSITE PSComposite(VS_OUTPUT input)
            {
                float2 uv = input.uv;
                float3 c = Shown(uv);
                if (Settings.z > 0.0f)
                {
                    // Sharpening: the difference with the four neighbours added back, limited near edges already contrasted.
                    float3 n = Shown(uv + float2(0.0f, -Source.w)), s = Shown(uv + float2(0.0f, Source.w));
                    float3 e = Shown(uv + float2(Source.z, 0.0f)), w = Shown(uv + float2(-Source.z, 0.0f));
                    float3 low = min(c, min(min(n, s), min(e, w))), high = max(c, max(max(n, s), max(e, w)));
                    float contrast = saturate(dot(high - low, 0.333f) * 4.0f);
                    c = saturate(c + (4.0f * c - n - s - e - w) * (Settings.z * 0.3f * (1.0f - 0.7f * contrast)));
                }
                // A little noise against the bands of the smooth gradients (sky) once in 8 bits.
                float noise = frac(52.9829189f * frac(dot(input.pos.xy, float2(0.06711056f, 0.00583715f))));
                PS_COMPOSITE output;
                output.color = float4(c + (noise - 0.5f) / 255.0f, 1.0f);
                output.depth = SceneDepth.Load(int3(min(uv * Source.xy, Source.xy - 1.0f), 0));
                return output;
            }
            """;
        // For vertex ids 0, 1 and 2, p is (0,0), (2,0) and (0,2), giving clip positions (-1,1),
        // (3,1) and (-1,-3). That is a triangle twice the viewport's size whose uv runs from 0 to
        // 1 across the visible part, with v growing downwards.
        _fullVertexShader = device.CreateVertexShader(Vortice.D3DCompiler.Compiler.Compile(shaderText, "VSFull", "scene", "vs_5_0").Span);
        // PSComposite's sharpening factor is Settings.z × 0.3 × (1 - 0.7 × contrast). At full
        // sharpness that is 0.3 on flat areas and 0.09 where the neighbours already differ
        // strongly. Its depth output loads the scene depth at uv × scene size, clamped to the last
        // pixel, so a smaller scene image still maps onto the whole target.
        _compositePixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(shaderText, "PSComposite", "scene", "ps_5_0").Span);

        // Blends each frame into the previous result (10 % of this frame, more where the image moves fast). The previous
        // colour is first brought back within the spread of the colours around the pixel (in YCoCg), so what moved does
        // not ghost. Bright colours are squeezed below 1 for the test and the blend (reversibly), and the previous result
        // is read through a sharp filter.
        const string resolveText = """
            cbuffer Constants : register(b0)
            {
                float4x4 Reprojection; // Position on this frame's image (without the shift) -> position on the previous one.
                float4 Size;           // xy: size of the images (pixels), zw: 1 / size.
                float4 Jitter;         // xy: shift of this frame (-1 to 1 coordinates), z = 1: previous result usable,
                                       // w: share of this frame in the blend.
            };
            Texture2D Current : register(t0);
            Texture2D History : register(t1);
            Texture2D<float> Depth : register(t2);
            SamplerState LinearClamp : register(s0);

            struct VS_OUTPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            // Bright colours squeezed below 1 (reversibly), so one very bright pixel does not flicker.
            float3 Compress(float3 c) { return c / (1.0f + max(max(c.r, c.g), c.b)); }
            float3 Expand(float3 c) { return c / max(1.0f - max(max(c.r, c.g), c.b), 0.0001f); }

            float3 ToYCoCg(float3 c)
            {
                return float3(0.25f * c.r + 0.5f * c.g + 0.25f * c.b, 0.5f * c.r - 0.5f * c.b, -0.25f * c.r + 0.5f * c.g - 0.25f * c.b);
            }

            float3 FromYCoCg(float3 c)
            {
                return float3(c.x + c.y - c.z, c.x + c.z, c.x - c.y - c.z);
            }

            // The previous result at uv, read with a sharp (Catmull-Rom) filter in 5 reads.
            float3 SampleHistory(float2 uv)
            {
                float2 position = uv * Size.xy;
                float2 center = floor(position - 0.5f) + 0.5f;
                float2 f = position - center;
                float2 w0 = f * (-0.5f + f * (1.0f - 0.5f * f));
                float2 w1 = 1.0f + f * f * (-2.5f + 1.5f * f);
                float2 w2 = f * (0.5f + f * (2.0f - 1.5f * f));
                float2 w3 = f * f * (-0.5f + 0.5f * f);
                float2 w12 = w1 + w2;
                float2 tc12 = (center + w2 / w12) * Size.zw;
                float2 tc0 = (center - 1.0f) * Size.zw;
                float2 tc3 = (center + 2.0f) * Size.zw;
                float3 sum = History.SampleLevel(LinearClamp, float2(tc12.x, tc0.y), 0).rgb * (w12.x * w0.y)
                    + History.SampleLevel(LinearClamp, float2(tc0.x, tc12.y), 0).rgb * (w0.x * w12.y)
                    + History.SampleLevel(LinearClamp, tc12, 0).rgb * (w12.x * w12.y)
                    + History.SampleLevel(LinearClamp, float2(tc3.x, tc12.y), 0).rgb * (w3.x * w12.y)
                    + History.SampleLevel(LinearClamp, float2(tc12.x, tc3.y), 0).rgb * (w12.x * w3.y);
                float weight = w12.x * w0.y + w0.x * w12.y + w12.x * w12.y + w3.x * w12.y + w12.x * w3.y;
                return max(sum / weight, 0.0f);
            }

            float4 PSResolve(VS_OUTPUT input) : SV_Target
            {
                int2 p = int2(input.pos.xy);
                int2 last = int2(Size.xy) - 1;
                // Colours around the pixel (mean and spread), and the nearest depth (edges follow the object in front).
                float3 m1 = 0.0f, m2 = 0.0f, center = 0.0f;
                float nearest = 0.0f;
                [unroll] for (int y = -1; y <= 1; y++)
                {
                    [unroll] for (int x = -1; x <= 1; x++)
                    {
                        int2 q = clamp(p + int2(x, y), 0, last);
                        float3 c = ToYCoCg(Compress(max(Current.Load(int3(q, 0)).rgb, 0.0f)));
                        m1 += c;
                        m2 += c * c;
                        if (x == 0 && y == 0)
                            center = c;
                        nearest = max(nearest, Depth.Load(int3(q, 0)));
                    }
                }
                m1 /= 9.0f;
                float3 spread = sqrt(max(m2 / 9.0f - m1 * m1, 0.0f));
                float3 low = m1 - 1.25f * spread, high = m1 + 1.25f * spread;

                float3 result = center;
                float2 ndc = (input.uv * 2.0f - 1.0f) * float2(1.0f, -1.0f) - Jitter.xy;
                float4 previous = mul(Reprojection, float4(ndc, nearest, 1.0f));
                if (Jitter.z > 0.5f && previous.w > 0.0f)
                {
                    float2 uv = previous.xy / previous.w * float2(0.5f, -0.5f) + 0.5f;
                    if (all(uv > 0.0f) && all(uv < 1.0f))
                    {
                        float3 history = ToYCoCg(Compress(SampleHistory(uv)));
                        // Brought back towards the colours around the pixel when it does not match them (something moved).
                        float3 offset = history - m1;
                        float3 extent = max(high - m1, 0.0001f);
                        float3 ratio = abs(offset / extent);
                        float largest = max(ratio.x, max(ratio.y, ratio.z));
                        if (largest > 1.0f)
                            history = m1 + offset / largest;
                        // A little more of this frame when the image moves fast: less blur behind moving edges.
                        float moved = length((uv - input.uv) * Size.xy);
                        float share = lerp(Jitter.w, 0.4f, saturate(moved / 12.0f));
                        result = lerp(history, center, share);
                    }
                }
                return float4(Expand(FromYCoCg(result)), 1.0f);
            }
            """;
        // The 3×3 neighbourhood is taken in YCoCg after Compress. For example, (3, 1, 0) becomes
        // (0.75, 0.25, 0), and Expand divides by 1 - 0.75 to give (3, 1, 0) back. Reprojection
        // uses the largest depth of the 3×3 block, which is the nearest surface with this reversed
        // depth. History is read only if the previous frame is valid, in front of the old camera
        // and inside 0 to 1. The share of this frame rises from 0.1 towards 0.4 as motion reaches
        // 12 pixels; 6 pixels gives 0.25.
        _resolvePixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(resolveText, "PSResolve", "resolve", "ps_5_0").Span);
        // Every constants struct is built only from Vector4 and Matrix4x4 fields, so its size is a
        // multiple of 16 bytes as Direct3D 11 constant buffers require. Its field order must stay
        // that of the matching cbuffer.
        _constantBuffer = device.CreateBuffer(new BufferDescription((uint)sizeof(Constants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        // System.Numerics multiplies row vectors, and HLSL reads an uploaded matrix column-major
        // by default, so the shaders' mul(matrix, vector) applies the same transform as vector ×
        // matrix here.
        _resolveBuffer = device.CreateBuffer(new BufferDescription((uint)sizeof(ResolveConstants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        // Linear filtering on all axes with clamping. Every pass samples mip 0 with SampleLevel,
        // so MaxLOD never limits anything here.
        _linearClamp = device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp,
            ComparisonFunc = ComparisonFunction.Never,
            MaxLOD = float.MaxValue,
        });
        // Paired with CullMode.None and no depth clip, this makes Show copy the scene's depth into
        // the bound depth buffer unconditionally.
        _writeDepth = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.All,
            DepthFunc = ComparisonFunction.Always,
        });
        _noDepth = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = false,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthFunc = ComparisonFunction.Always,
        });
        // Solid fill, no culling and no depth clip: the state shared by every full-screen pass of
        // this class.
        _rasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
            DepthClipEnable = false,
        });

        _opaque = device.CreateBlendState(BlendDescription.Opaque);
        // Source factor Zero and destination factor SourceColor: what was in the target is scaled
        // by the colour the shader returns, and its alpha is kept.
        BlendDescription multiply = default;
        multiply.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.Zero,
            DestinationBlend = Blend.SourceColor,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _multiply = device.CreateBlendState(multiply);
        // Both factors One: the shader's colour is added to the target's, and the alpha the shader
        // returns is ignored.
        BlendDescription add = default;
        add.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One,
            DestinationBlend = Blend.One,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _add = device.CreateBlendState(add);
        // SourceAlpha / InverseSourceAlpha: a reflection with alpha 0.3 replaces 30 % of the
        // scene's colour.
        BlendDescription mix = default;
        mix.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _mix = device.CreateBlendState(mix);

        // PSReflect marches the reflected ray in view space for at most 40 steps. It starts at a
        // noise-shifted fraction of the first stride, 0.1 m + 1 % of the distance, and each stride
        // grows by 12 %. From a surface at 20 m, the first stride is 0.3 m and the 40 steps reach
        // about 230 m. A hit must be less than max(2 × stride, 0.5 m) behind the surface seen
        // there, and 5 halvings between the last two points refine it. Reflections pointing back
        // at the camera fade: the factor is 1 up to view z 0, 0.5 at 0.2, and 0 from 0.4 on, when
        // no march is done.
        const string reflectText = """
            cbuffer Constants : register(b0)
            {
                float4x4 ViewRotation;  // World directions -> camera's (rotation only).
                float4x4 WorldRotation; // Camera's directions -> world's.
                float4 Projection;      // x, y: scale of the projection, z: near plane (m).
                float4 Size;            // xy: size of the images; zw: pixels of the images per ray (PSRays).
                float4 Settings;        // x: frame number (turns the starts of the rays), y = 1: Traced bound.
            };
            Texture2D<float> Depth : register(t0);
            Texture2D Normals : register(t1);
            Texture2D Albedo : register(t2);
            Texture2D Scene : register(t3);
            Texture2D Traced : register(t4); // Ray-traced reflections, colour premultiplied by alpha (found).
            SamplerState LinearClamp : register(s0);

            struct VS_OUTPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            float3 ViewPoint(float2 uv, float depth)
            {
                float distance = Projection.z / max(depth, 1e-7f);
                float2 ndc = (uv * 2.0f - 1.0f) * float2(1.0f, -1.0f);
                return float3(ndc.x * distance / Projection.x, ndc.y * distance / Projection.y, -distance);
            }

            float2 ImageAt(float3 s)
            {
                float2 ndc = float2(s.x * Projection.x, s.y * Projection.y) / -s.z;
                return ndc * float2(0.5f, -0.5f) + 0.5f;
            }

            // Distance of the surface seen at uv (far away for the sky).
            float SceneDistance(float2 uv)
            {
                float depth = Depth.Load(int3(clamp(uv * Size.xy, 0.0f, Size.xy - 1.0f), 0));
                return depth > 0.0f ? Projection.z / depth : 1e9f;
            }

            float4 PSReflect(VS_OUTPUT input) : SV_Target
            {
                int3 pixel = int3(input.pos.xy, 0);
                float mirror = Albedo.Load(pixel).a;
                float4 normal = Normals.Load(pixel);
                float depth = Depth.Load(pixel);
                if (mirror < 0.01f || depth <= 0.0f || dot(normal.xyz, 1.0f) <= 0.0f)
                    discard;
                float3 p = ViewPoint(input.uv, depth);
                float3 n = normalize(mul(ViewRotation, float4(normal.xyz * 2.0f - 1.0f, 0.0f)).xyz);
                float3 r = reflect(normalize(p), n);
                // Rays coming back towards the camera would need what is behind it.
                float away = saturate((0.4f - r.z) * 2.5f);
                float3 found = 0.0f;
                float fade = 0.0f;
                if (away > 0.0f)
                {
                    float noise = frac(52.9829189f * frac(dot(input.pos.xy + Settings.x * 5.588238f, float2(0.06711056f, 0.00583715f))));
                    float stride = 0.1f + 0.01f * -p.z;
                    float3 s = p + r * (stride * noise);
                    float3 previous = s;
                    float2 hit = -1.0f;
                    [loop] for (int i = 0; i < 40; i++)
                    {
                        previous = s;
                        s += r * stride;
                        stride *= 1.12f;
                        if (s.z >= -Projection.z)
                            break;
                        float2 uv = ImageAt(s);
                        if (any(uv < 0.0f) || any(uv > 1.0f))
                            break;
                        float behind = -s.z - SceneDistance(uv);
                        if (behind > 0.0f)
                        {
                            // Behind a surface, not just passing behind a thin thing far in front of the ray: found, then refined.
                            if (behind < max(stride * 2.0f, 0.5f))
                            {
                                float3 a = previous, b = s;
                                [unroll] for (int k = 0; k < 5; k++)
                                {
                                    float3 m = (a + b) * 0.5f;
                                    if (-m.z - SceneDistance(ImageAt(m)) > 0.0f)
                                        b = m;
                                    else
                                        a = m;
                                }
                                hit = ImageAt(b);
                            }
                            break;
                        }
                    }
                    if (hit.x >= 0.0f)
                    {
                        // Faded towards the edges of the image (what is past them is unknown).
                        float2 edge = min(hit, 1.0f - hit);
                        fade = saturate(min(edge.x, edge.y) * 12.0f) * away;
                        found = Scene.SampleLevel(LinearClamp, hit, 0).rgb;
                    }
                }
                // What is on screen first (its real textures and lamps), the ray tracing for the rest.
                float4 traced = Settings.y > 0.5f ? Traced.SampleLevel(LinearClamp, input.uv, 0) : 0.0f;
                float cover = fade + traced.a * (1.0f - fade);
                if (cover < 0.001f)
                    discard;
                return float4((found * fade + traced.rgb * (1.0f - fade)) / cover, mirror * cover);
            }

            // For the ray tracing: where the reflected ray of a wet pixel starts (from the camera, w = 1) and where it goes, one
            // ray for Size.zw pixels.
            struct RAY_STARTS { float4 start : SV_Target0; float4 direction : SV_Target1; };

            RAY_STARTS PSRays(VS_OUTPUT input)
            {
                int3 pixel = int3(min(input.pos.xy * Size.zw, Size.xy - 1.0f), 0);
                float mirror = Albedo.Load(pixel).a;
                float4 normal = Normals.Load(pixel);
                float depth = Depth.Load(pixel);
                if (mirror < 0.02f || depth <= 0.0f || dot(normal.xyz, 1.0f) <= 0.0f)
                    discard;
                float3 p = mul(WorldRotation, float4(ViewPoint((pixel.xy + 0.5f) / Size.xy, depth), 0.0f)).xyz;
                float3 n = normalize(normal.xyz * 2.0f - 1.0f);
                float3 r = reflect(normalize(p), n);
                if (dot(r, n) <= 0.0f)
                    discard;
                RAY_STARTS o;
                // Lifted off the surface: the depth is not precise enough far away.
                o.start = float4(p + n * (0.05f + 0.002f * length(p)), 1.0f);
                o.direction = float4(r, 0.0f);
                return o;
            }
            """;
        // The output is premultiplied: on-screen colour weighted by its fade, the traced colour
        // fills the rest, and the sum is divided by the total cover. Alpha is mirror × cover, so
        // the mix blend state lays it over the scene by that amount. Pixels that are dry, sky or
        // without a normal are discarded.
        _reflectPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(reflectText, "PSReflect", "reflect", "ps_5_0").Span);
        // PSRays reads the scene pixel at its own position × Size.zw, clamped to the image. It
        // returns the start in world orientation relative to the camera, lifted off the surface by
        // 5 cm + 0.2 % of the distance (25 cm at 100 m), and the world direction. Rays that would
        // go into the surface are discarded.
        _rayStartsPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(reflectText, "PSRays", "reflect", "ps_5_0").Span);
        // Shared by both passes of the reflection shader text; WriteReflectConstants fills it and
        // SetReflectState binds it.
        _reflectBuffer = device.CreateBuffer(new BufferDescription((uint)sizeof(ReflectConstants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // PSDown's 13 shares sum to 1: four corners of 1/32, four edge reads of 1/16, a centre of
        // 1/8 and four inner reads of 1/8. On the first level only, each read is also weighted by
        // 1 / (1 + its brightest channel), and the sum is divided by the total weight. PSUp reads
        // the smaller level with a 1-2-1 tent (weights summing to 16) at that level's texel size.
        const string bloomText = """
            cbuffer Constants : register(b0)
            {
                float4 Texel; // xy: 1 / size of the image read, z = 1: first step (very bright pixels weigh less, no flicker).
            };
            Texture2D Source : register(t0);
            SamplerState LinearClamp : register(s0);

            struct VS_OUTPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            float3 Read(float2 uv, float2 offset)
            {
                return max(Source.SampleLevel(LinearClamp, uv + offset * Texel.xy, 0).rgb, 0.0f);
            }

            float Weight(float3 c)
            {
                return Texel.z > 0.5f ? 1.0f / (1.0f + max(max(c.r, c.g), c.b)) : 1.0f;
            }

            // Half the size: 13 reads around the pixel, blended.
            float4 PSDown(VS_OUTPUT input) : SV_Target
            {
                static const float2 offsets[13] =
                {
                    float2(-2.0f, -2.0f), float2(0.0f, -2.0f), float2(2.0f, -2.0f), float2(-2.0f, 0.0f), float2(0.0f, 0.0f), float2(2.0f, 0.0f),
                    float2(-2.0f, 2.0f), float2(0.0f, 2.0f), float2(2.0f, 2.0f), float2(-1.0f, -1.0f), float2(1.0f, -1.0f), float2(-1.0f, 1.0f),
                    float2(1.0f, 1.0f),
                };
                static const float shares[13] =
                {
                    0.03125f, 0.0625f, 0.03125f, 0.0625f, 0.125f, 0.0625f, 0.03125f, 0.0625f, 0.03125f, 0.125f, 0.125f, 0.125f, 0.125f,
                };
                float3 sum = 0.0f;
                float weights = 0.0f;
                [unroll] for (int i = 0; i < 13; i++)
                {
                    float3 c = Read(input.uv, offsets[i]);
                    float w = shares[i] * Weight(c);
                    sum += c * w;
                    weights += w;
                }
                return float4(sum / max(weights, 0.0001f), 1.0f);
            }

            // Twice the size, softly (3 x 3 tent), added to the step below.
            float4 PSUp(VS_OUTPUT input) : SV_Target
            {
                float3 c = Read(input.uv, float2(0.0f, 0.0f)) * 4.0f
                    + (Read(input.uv, float2(-1.0f, 0.0f)) + Read(input.uv, float2(1.0f, 0.0f)) + Read(input.uv, float2(0.0f, -1.0f)) + Read(input.uv, float2(0.0f, 1.0f))) * 2.0f
                    + Read(input.uv, float2(-1.0f, -1.0f)) + Read(input.uv, float2(1.0f, -1.0f)) + Read(input.uv, float2(-1.0f, 1.0f)) + Read(input.uv, float2(1.0f, 1.0f));
                return float4(c / 16.0f, 1.0f);
            }
            """;
        // Offsets of ±1 and ±2 are in texels of the image being read, since Texel.xy is set to
        // that image's 1 / size.
        _bloomDownPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(bloomText, "PSDown", "bloom", "ps_5_0").Span);
        _bloomUpPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(bloomText, "PSUp", "bloom", "ps_5_0").Span);
        // Glow binds this once and WriteBloom only refills it between draws.
        _bloomBuffer = device.CreateBuffer(new BufferDescription((uint)sizeof(BloomConstants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // Screen space ambient occlusion: for each pixel, how many directions (over its normal hemisphere) come back to
        // something nearer than the surface itself. The occlusion image is half size by default and the blur smooths
        // the rest of it (depth aware, so never across an edge).
        const string occlusionText = """
            cbuffer Constants : register(b0)
            {
                float4x4 ViewRotation; // World directions -> camera's (rotation only).
                float4 Projection;     // x, y: scale of the projection, z: near plane (m), w: radius of the search (m).
                float4 Size;           // xy: size of the occlusion image, zw: size of the scene images.
                float4 Settings;       // x: strength, y: frame number (turns the samples), z: samples, w: distance where it fades out.
                float4 Direction;      // xy: blur direction (pixels).
            };
            Texture2D<float> Depth : register(t0);
            Texture2D Normals : register(t1);
            Texture2D<float> Occlusion : register(t2);
            SamplerState LinearClamp : register(s0);

            struct VS_OUTPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            // Point seen at uv, in the camera's space (looking along -z), from the reversed depth.
            float3 ViewPoint(float2 uv, float depth)
            {
                float distance = Projection.z / max(depth, 1e-7f);
                float2 ndc = (uv * 2.0f - 1.0f) * float2(1.0f, -1.0f);
                return float3(ndc.x * distance / Projection.x, ndc.y * distance / Projection.y, -distance);
            }

            float DepthAt(float2 uv)
            {
                return Depth.Load(int3(clamp(uv * Size.zw, 0.0f, Size.zw - 1.0f), 0));
            }

            float PSOcclusion(VS_OUTPUT input) : SV_Target
            {
                float depth = DepthAt(input.uv);
                float4 normal = Normals.Load(int3(clamp(input.uv * Size.zw, 0.0f, Size.zw - 1.0f), 0));
                if (depth <= 0.0f || normal.a <= 0.0f)
                    return 1.0f; // Sky, or no surface lit by its surroundings.
                float3 p = ViewPoint(input.uv, depth);
                float3 n = normalize(mul(ViewRotation, float4(normal.xyz * 2.0f - 1.0f, 0.0f)).xyz);
                float3 tangent = normalize(abs(n.z) < 0.9f ? cross(n, float3(0.0f, 0.0f, 1.0f)) : cross(n, float3(1.0f, 0.0f, 0.0f)));
                float3 bitangent = cross(n, tangent);

                // Different turn of the samples for each pixel (and each frame with the smoothing, which blends them).
                float noise = frac(52.9829189f * frac(dot(input.pos.xy + Settings.y * 5.588238f, float2(0.06711056f, 0.00583715f))));
                float angle = noise * 6.2831853f;
                int count = (int)Settings.z;
                float radius = Projection.w;
                float hidden = 0.0f;
                [loop] for (int i = 0; i < count; i++)
                {
                    float f = (i + 0.5f) / count;
                    float r = sqrt(f);
                    float theta = i * 2.3999632f + angle;
                    float3 direction = tangent * (cos(theta) * r) + bitangent * (sin(theta) * r) + n * sqrt(1.0f - f);
                    float reach = lerp(0.15f, 1.0f, frac(f + noise * 0.61803f));
                    float3 s = p + direction * (radius * reach * reach);
                    if (s.z >= -Projection.z)
                        continue;
                    float2 ndc = float2(s.x * Projection.x, s.y * Projection.y) / -s.z;
                    float2 uv = ndc * float2(0.5f, -0.5f) + 0.5f;
                    if (any(uv < 0.0f) || any(uv > 1.0f))
                        continue;
                    float sceneDistance = Projection.z / max(DepthAt(uv), 1e-7f);
                    float sampleDistance = -s.z;
                    // Hidden when the surface seen there is in front of the sample; not by something far in front of it.
                    float inFront = sampleDistance - sceneDistance;
                    if (inFront > 0.02f * radius)
                        hidden += saturate(radius / max(inFront, 0.001f) - 0.5f);
                }
                float occlusion = 1.0f - hidden / max(count, 1);
                float fade = saturate(-p.z / Settings.w);
                return lerp(occlusion, 1.0f, fade * fade);
            }

            // Blur along Direction, only between pixels at about the same distance (the edges of objects stay sharp).
            float PSBlur(VS_OUTPUT input) : SV_Target
            {
                float center = Projection.z / max(DepthAt(input.uv), 1e-7f);
                float sum = 0.0f, weights = 0.0f;
                [unroll] for (int i = -4; i <= 4; i++)
                {
                    float2 uv = input.uv + Direction.xy * i / Size.xy;
                    float distance = Projection.z / max(DepthAt(uv), 1e-7f);
                    float w = exp(-i * i / 8.0f) * saturate(1.0f - abs(distance - center) / (0.03f * center + 0.05f));
                    sum += Occlusion.SampleLevel(LinearClamp, uv, 0) * w;
                    weights += w;
                }
                return sum / max(weights, 0.0001f);
            }

            // Multiplies the scene's colours: only the share of the light that came from the surroundings is darkened.
            float4 PSApply(VS_OUTPUT input) : SV_Target
            {
                float occlusion = Occlusion.SampleLevel(LinearClamp, input.uv, 0);
                float share = Normals.Load(int3(input.pos.xy, 0)).a;
                float k = saturate(1.0f - (1.0f - occlusion) * share * Settings.x);
                return float4(k, k, k, 1.0f);
            }
            """;
        // Each sample direction has length 1, since r² + (1 - f) = f + 1 - f. Its reach is
        // squared, from 0.0225 to 1 of the radius, so more samples land near the point. A sample
        // counts only when the surface seen there is more than 2 % of the radius in front of it.
        // It then adds saturate(radius / inFront - 0.5): with a 1.6 m radius, 0.8 m in front adds
        // 1, 1.6 m adds 0.5, and 3.2 m or more adds 0.
        _occlusionPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(occlusionText, "PSOcclusion", "occlusion", "ps_5_0").Span);
        // Nine taps with weights exp(-i² / 8), each dropped when its distance differs from the
        // centre's by more than 3 % plus 5 cm (0.35 m at 10 m). Depth is read through the scene
        // size (Size.zw), so a half-size occlusion image still finds the right depth.
        _blurPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(occlusionText, "PSBlur", "occlusion", "ps_5_0").Span);
        // k = 1 - (1 - occlusion) × share × strength, clamped to 0..1. With occlusion 0.6, share
        // 0.5 and strength 1, k is 0.8, and the multiply blend darkens the scene's colour by 20 %.
        _applyPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(occlusionText, "PSApply", "occlusion", "ps_5_0").Span);
        // Refilled once for the occlusion pass and once for each blur direction, since Direction
        // changes between them.
        _occlusionBuffer = device.CreateBuffer(new BufferDescription((uint)sizeof(OcclusionConstants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // PSMask keeps only sky pixels (depth 0), caps their colour at 4 and weights them by (1 -
        // distance to the sun / 0.7)², with x scaled by width / height so the falloff is round.
        // PSRays averages 48 reads of the mask along 85 % of the way from the pixel to the sun,
        // each weighted by 0.965 to the power of its step. PSAddRays scales the result by the ray
        // colour and strength.
        const string raysText = """
            cbuffer Constants : register(b0)
            {
                float4 SunPosition; // xy: sun on the image (0 to 1), z: strength, w: width / height.
                float4 RayColor;
                float4 Size;        // xy: size of the small images, zw: size of the scene images.
            };
            Texture2D Scene : register(t0);
            Texture2D<float> Depth : register(t1);
            Texture2D Mask : register(t2);
            SamplerState LinearClamp : register(s0);

            struct VS_OUTPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            float4 PSMask(VS_OUTPUT input) : SV_Target
            {
                float depth = Depth.Load(int3(min(input.uv * Size.zw, Size.zw - 1.0f), 0));
                if (depth > 0.0f)
                    return 0.0f;
                float3 color = min(Scene.SampleLevel(LinearClamp, input.uv, 0).rgb, 4.0f);
                float2 offset = (input.uv - SunPosition.xy) * float2(SunPosition.w, 1.0f);
                float near = saturate(1.0f - length(offset) / 0.7f);
                return float4(color * near * near, 1.0f);
            }

            float4 PSRays(VS_OUTPUT input) : SV_Target
            {
                const int Samples = 48;
                float2 step = (input.uv - SunPosition.xy) * (0.85f / Samples);
                // Each pixel starts a little further along (different from its neighbours): no visible steps, smoothed by the TAA.
                float noise = frac(52.9829189f * frac(dot(input.pos.xy, float2(0.06711056f, 0.00583715f))));
                float2 uv = input.uv - step * noise;
                float3 sum = 0.0f;
                float decay = 1.0f, weights = 0.0f;
                [loop] for (int i = 0; i < Samples; i++)
                {
                    sum += Mask.SampleLevel(LinearClamp, uv, 0).rgb * decay;
                    weights += decay;
                    decay *= 0.965f;
                    uv -= step;
                }
                return float4(sum / weights, 1.0f);
            }

            float4 PSAddRays(VS_OUTPUT input) : SV_Target
            {
                return float4(Mask.SampleLevel(LinearClamp, input.uv, 0).rgb * RayColor.rgb * SunPosition.z, 0.0f);
            }
            """;
        _raysMaskPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(raysText, "PSMask", "rays", "ps_5_0").Span);
        _raysPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(raysText, "PSRays", "rays", "ps_5_0").Span);
        // The pass returns alpha 0, but the add blend state keeps the target's alpha anyway
        // (source alpha factor Zero, destination One).
        _addRaysPixelShader = device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(raysText, "PSAddRays", "rays", "ps_5_0").Span);
        _raysBuffer = device.CreateBuffer(new BufferDescription((uint)sizeof(RaysConstants), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }

    /// <summary>Current offscreen image width (0 before the first <see cref="Begin"/>).</summary>
    public int Width { get; private set; }

    /// <summary>Current offscreen image height.</summary>
    public int Height { get; private set; }

    /// <summary>Renderer options of the current run, set by <see cref="Begin"/>.</summary>
    public SceneImageOptions Options { get; private set; }

    /// <summary>
    /// One mip, one slice and no multisampling. With target false the texture is only readable and
    /// its Write is null: the depth and colour copies are filled by CopyResource, not by drawing.
    /// </summary>
    Texture CreateTexture(int width, int height, Format format, bool target)
    {
        var texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = target ? BindFlags.RenderTarget | BindFlags.ShaderResource : BindFlags.ShaderResource,
        });
        // Texture takes ownership of the texture and both views, and its Dispose releases all
        // three.
        return new Texture(
            texture,
            _device.CreateShaderResourceView(texture),
            target ? _device.CreateRenderTargetView(texture) : null);
    }

    /// <summary>Selects the size of the run's offscreen images (resized or rebuilt when the scene image scale changes), clears them to the panel's background colour and binds them.</summary>
    public void Begin(SceneImageOptions options, int viewWidth, int viewHeight, Vector4 clearColor)
    {
        // Anti-aliasing flips between jittered and unjittered frames: like a cut, it ends the history (the run's first
        // frame is drawn as is, and blends again from the second one), without building the textures once more.
        if (options.Antialiasing != Options.Antialiasing || options.Hdr != Options.Hdr)
            _historyValid = false;
        // Assigned only after the comparison above, which needs the previous run's options.
        Options = options;
        // Show falls back to the raw colour unless Process runs again this frame.
        _shown = null;

        // Scale is limited to 0.25 to 1. A 1920×1080 view at 0.5 gives 960×540; at 0.1 it is
        // raised to 0.25 and gives 480×270. The result is never below 1×1.
        float scale = Math.Clamp(options.Scale, 0.25f, 1f);
        int width = Math.Max(1, (int)MathF.Round(viewWidth * scale));
        int height = Math.Max(1, (int)MathF.Round(viewHeight * scale));
        // Create disposes every size-dependent image and ends the history; the others are rebuilt
        // lazily at the new size.
        if (width != Width || height != Height || _color == null)
            Create(width, height);
        _context.ClearRenderTargetView(_color!.Write, new Color4(ref clearColor));
        // Zero normals mean "no surface": the occlusion shader returns 1 for alpha 0, and both
        // reflection shaders discard normals whose channels sum to 0.
        _context.ClearRenderTargetView(_normals!.Write, new Color4(0, 0, 0, 0));
        // Depth is cleared to 0, the far end of this reversed depth. Every shader here treats
        // depth 0 as sky.
        _context.ClearDepthStencilView(_depthView!, DepthStencilClearFlags.Depth, 0f, 0);
        // Only colour and depth are bound; passes that also write normals and albedo need
        // Bind(true).
        Bind(false);
    }

    /// <summary>
    /// View and projection of this frame. When anti-aliasing, the clip space is shifted by a sub-pixel jitter, and the
    /// previous frame's camera is kept to find this one's pixels on the previous image (Resolve).
    /// </summary>
    public Matrix4x4 ViewProjection(Camera camera, float aspectRatio)
    {
        Matrix4x4 projection = camera.Projection(aspectRatio);
        Matrix4x4 rotation = Matrix4x4.CreateLookAt(Vector3.Zero, camera.Forward, Vector3.UnitZ);
        // The previous values are saved before being overwritten, so this must run exactly once
        // per frame. A second call would make the previous camera equal the current one.
        _previousRotationProjection = _rotationProjection;
        _previousCameraPosition = _cameraPosition;
        _rotationProjection = rotation * projection;
        _cameraPosition = camera.Position;
        // Nothing held behind a jump: camera cuts, teleporting at a node; hard coordinates change.
        if (!_cameraSet || Vector3.Distance(_cameraPosition, _previousCameraPosition) > 50f)
            _historyValid = false;
        _cameraSet = true;
        // The camera's full view-projection is what gets returned; the rotation-only copy above is
        // kept for Resolve.
        Matrix4x4 viewProjection = camera.ViewProjection(aspectRatio);
        if (!Options.Antialiasing)
        {
            // Without anti-aliasing, _frame is not advanced either, so the occlusion and
            // reflection noise stays the same from frame to frame.
            _jitter = Vector2.Zero;
            return viewProjection;
        }

        // Halton sequence at radix 2 and 3: the sub-pixel positions spread evenly.
        _frame = (_frame + 1) % JitterCount;
        // Each Halton value in [0, 1) minus 0.5 gives a shift within half a pixel, and 2 / size
        // converts pixels into clip units. Y is negated because clip y points up while pixel rows
        // go down. For index 1: x = 0, and y = -(1/3 - 0.5) × 2 / Height, a sixth of a pixel.
        _jitter = new Vector2(
            (Halton(_frame + 1, 2) - 0.5f) * 2 / Width,
            -(Halton(_frame + 1, 3) - 0.5f) * 2 / Height);
        // M41 and M42 are the translation of a System.Numerics matrix. Applied after the
        // projection, they add jitter × w to clip x and y, which is the same jitter in normalised
        // coordinates after the divide.
        Matrix4x4 shift = Matrix4x4.Identity;
        shift.M41 = _jitter.X;
        shift.M42 = _jitter.Y;
        return viewProjection * shift;
    }

    /// <summary>
    /// Radical inverse: the digits of index in the radix, mirrored behind the point. Halton(6, 2):
    /// 6 is 110 in binary, and the loop adds 0, then 0.25, then 0.125, giving 0.375.
    /// </summary>
    static float Halton(int index, int radix)
    {
        float result = 0, weight = 1f / radix;
        while (index > 0)
        {
            // The lowest digit gets the largest weight (1 / radix), and each further digit gets a
            // radix times less.
            result += weight * (index % radix);
            index /= radix;
            weight /= radix;
        }
        return result;
    }

    /// <summary>
    /// Darkens the angles: for each pixel, how many directions (over its normal hemisphere) come back to something
    /// nearer than the surface itself; half size by default, blurred, then multiplied over the scene's colours (only
    /// the part that came from the surroundings, normals alpha). Ends with the scene's offscreens bound again.
    /// </summary>
    public void ApplyOcclusion(Camera camera, float aspectRatio)
    {
        SceneImageOptions options = Options;
        // With occlusion off, the scene images are still rebound, so callers can rely on the same
        // end state either way.
        if (options.AmbientOcclusion <= 0)
        {
            Bind(false);
            return;
        }
        // Level 2 or more: full size with 16 samples. Level 1: half size with 10 samples, and the
        // blur smooths what the lower resolution misses.
        bool quality = options.AmbientOcclusion >= 2;
        int width = quality ? Width : Math.Max(1, Width / 2);
        int height = quality ? Height : Math.Max(1, Height / 2);
        // The pair is rebuilt only when the wanted size changes; DisposeImages also drops it when
        // the scene is resized.
        if (_occlusion == null || _occlusionWidth != width || _occlusionHeight != height)
        {
            _occlusion?.Dispose();
            _occlusionBlur?.Dispose();
            _occlusion = CreateTexture(width, height, Format.R8_UNorm, true);
            _occlusionBlur = CreateTexture(width, height, Format.R8_UNorm, true);
            _occlusionWidth = width;
            _occlusionHeight = height;
        }
        Matrix4x4 projection = camera.Projection(aspectRatio);
        // Settings.x is the strength limited to 0..2, and Settings.w is the fade distance.
        // Projection's x and y are the projection's M11 and M22, which the shader uses to go
        // between view points and the image.
        var constants = new OcclusionConstants
        {
            ViewRotation = Matrix4x4.CreateLookAt(Vector3.Zero, camera.Forward, Vector3.UnitZ),
            Projection = new Vector4(projection.M11, projection.M22, camera.NearPlane, OcclusionRadius),
            Size = new Vector4(width, height, Width, Height),
            Settings = new Vector4(Math.Clamp(options.OcclusionStrength, 0f, 2f), options.Antialiasing ? _frame : 0, quality ? 16 : 10, OcclusionDistance),
        };
        // The depth buffer and normals are bound as outputs by Bind. They are unbound first, since
        // Direct3D 11 refuses to read a resource as a shader input while it is bound as an output.
        _context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_fullVertexShader);
        _context.GSSetShader(null);
        _context.PSSetSampler(0, _linearClamp);
        _context.OMSetDepthStencilState(_noDepth);
        _context.RSSetState(_rasterizerState);
        _context.PSSetShaderResource(0, _depthRead!);
        _context.PSSetShaderResource(1, _normals!.Read);
        // Writes the constants and binds them to slot 0 for the occlusion, blur and apply passes.
        WriteOcclusion(constants);
        _context.OMSetBlendState(_opaque, new Color4(0, 0, 0, 0));

        // The occlusion image has its own size, so its viewport is set to that size and not the
        // scene's.
        _context.OMSetRenderTargets(_occlusion!.Write);
        _context.RSSetViewport(new Viewport(0, 0, width, height));
        _context.PSSetShader(_occlusionPixelShader);
        _context.Draw(3, 0);
        _context.PSSetShader(_blurPixelShader);
        // Horizontal blur from _occlusion into _occlusionBlur, then vertical from _occlusionBlur
        // back into _occlusion, so the final result is in _occlusion for the apply pass.
        foreach ((Texture source, Texture target, Vector2 direction) in new[]
        {
            (_occlusion, _occlusionBlur!, Vector2.UnitX),
            (_occlusionBlur!, _occlusion, Vector2.UnitY),
        })
        {
            constants.Direction = new Vector4(direction, 0, 0);
            WriteOcclusion(constants);
            _context.OMSetRenderTargets(target.Write);
            _context.PSSetShaderResource(2, source.Read);
            _context.Draw(3, 0);
            // The source is unbound before the next pass writes into it as a target.
            _context.PSUnsetShaderResource(2);
        }

        // Only the colour is bound, with no depth view, so the depth can stay bound for reading in
        // slot 0.
        _context.OMSetRenderTargets(_color!.Write);
        _context.RSSetViewport(new Viewport(0, 0, Width, Height));
        _context.PSSetShaderResource(2, _occlusion.Read);
        _context.PSSetShader(_applyPixelShader);
        _context.OMSetBlendState(_multiply, new Color4(0, 0, 0, 0));
        _context.Draw(3, 0);
        // Slots 0 to 2 (depth, normals, occlusion) are released before Bind makes the depth a
        // target again.
        for (uint slot = 0; slot < 3; slot++)
            _context.PSUnsetShaderResource(slot);
        Bind(false);
    }

    void WriteOcclusion(OcclusionConstants constants)
    {
        // WriteDiscard hands back fresh memory each time, so refilling between draws does not
        // disturb a draw still using the old contents.
        MappedSubresource mapped = _context.Map(_occlusionBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)mapped.DataPointer, constants);
        _context.Unmap(_occlusionBuffer, 0);
        _context.PSSetConstantBuffer(0, _occlusionBuffer);
    }

    /// <summary>
    /// The wet parts (albedo alpha) reflect what is on screen, or the ray-traced reflections where given, over the
    /// scene's colours; ends with the scene's offscreens bound again (<see cref="Bind"/>).
    /// </summary>
    public void AddWetReflections(Camera camera, float aspectRatio, ID3D11ShaderResourceView? traced = null)
    {
        // The pass reads the scene's colour while blending into the same colour image, which
        // cannot be both at once, so it reads a copy taken first.
        ID3D11ShaderResourceView scene = CopyColor();
        // One ray per scene pixel here. The last argument tells the shader whether slot 4 holds
        // traced reflections.
        WriteReflectConstants(camera, aspectRatio, Vector2.One, traced != null);
        _context.OMSetRenderTargets(_color!.Write);
        _context.RSSetViewport(new Viewport(0, 0, Width, Height));
        SetReflectState(_reflectPixelShader);
        _context.OMSetBlendState(_mix, new Color4(0, 0, 0, 0));
        _context.PSSetShaderResource(3, scene);
        // Without traced reflections slot 4 stays empty, and the shader does not sample it because
        // Settings.y is 0.
        if (traced != null)
            _context.PSSetShaderResource(4, traced);
        _context.Draw(3, 0);
        // Slots 0 to 4: depth, normals, albedo, the scene copy and the traced reflections.
        for (uint slot = 0; slot < 5; slot++)
            _context.PSUnsetShaderResource(slot);
        Bind(false);
    }

    /// <summary>
    /// For the ray tracing: where each wet pixel's reflected ray starts and where it goes, into two targets of the
    /// given size (one ray for several pixels of the scene).
    /// </summary>
    public void WriteWetRayStarts(Camera camera, float aspectRatio, ID3D11RenderTargetView starts,
        ID3D11RenderTargetView directions, int width, int height)
    {
        // Scene pixels per ray on each axis. A 1920×1080 scene with 480×270 targets gives 4, so
        // ray pixel (10, 5) reads scene pixel (40, 20).
        WriteReflectConstants(camera, aspectRatio, new Vector2((float)Width / width, (float)Height / height), false);
        // Two targets at once, matching the shader's SV_Target0 (starts) and SV_Target1
        // (directions), with no depth view.
        _context.OMSetRenderTargets([starts, directions], null);
        _context.RSSetViewport(new Viewport(0, 0, width, height));
        SetReflectState(_rayStartsPixelShader);
        // A null blend state is the default: no blending, so each pixel's start and direction are
        // written as they are. Discarded pixels keep whatever the targets held.
        _context.OMSetBlendState(null, new Color4(0, 0, 0, 0));
        _context.Draw(3, 0);
        // Only depth, normals and albedo were bound; slots 3 and 4 are not used by this pass.
        for (uint slot = 0; slot < 3; slot++)
            _context.PSUnsetShaderResource(slot);
        Bind(false);
    }

    void WriteReflectConstants(Camera camera, float aspectRatio, Vector2 pixelsPerRay, bool traced)
    {
        Matrix4x4 projection = camera.Projection(aspectRatio);
        // Rotation only, looking along the camera's forward direction from the origin with Z as
        // up.
        Matrix4x4 view = Matrix4x4.CreateLookAt(Vector3.Zero, camera.Forward, Vector3.UnitZ);
        MappedSubresource mapped = _context.Map(_reflectBuffer, 0, MapMode.WriteDiscard);
        // For a pure rotation the transpose is the inverse, so WorldRotation takes camera
        // directions back to world directions.
        Unsafe.Write((void*)mapped.DataPointer, new ReflectConstants
        {
            ViewRotation = view,
            WorldRotation = Matrix4x4.Transpose(view),
            Projection = new Vector4(projection.M11, projection.M22, camera.NearPlane, 0),
            Size = new Vector4(Width, Height, pixelsPerRay.X, pixelsPerRay.Y),
            Settings = new Vector4(Options.Antialiasing ? _frame : 0, traced ? 1 : 0, 0, 0),
        });
        _context.Unmap(_reflectBuffer, 0);
    }

    /// <summary>
    /// Binds depth, normals and albedo in slots 0 to 2; the callers set slots 3 and 4, the targets,
    /// the viewport and the blend state.
    /// </summary>
    void SetReflectState(ID3D11PixelShader shader)
    {
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_fullVertexShader);
        _context.GSSetShader(null);
        _context.PSSetShader(shader);
        _context.PSSetConstantBuffer(0, _reflectBuffer);
        _context.PSSetSampler(0, _linearClamp);
        _context.OMSetDepthStencilState(_noDepth);
        _context.RSSetState(_rasterizerState);
        _context.PSSetShaderResource(0, _depthRead!);
        _context.PSSetShaderResource(1, _normals!.Read);
        _context.PSSetShaderResource(2, _albedo!.Read);
    }

    /// <summary>Colour offscreen, to draw into again afterwards (the weapon).</summary>
    internal ID3D11RenderTargetView? ColorWrite => _color?.Write;

    /// <summary>Depth of the scene, readable in a pass later into the frame.</summary>
    internal ID3D11ShaderResourceView? DepthRead => _depthRead;

    /// <summary>Normals of the scene, readable in a pass later into the frame.</summary>
    internal ID3D11ShaderResourceView? NormalsRead => _normals?.Read;

    /// <summary>Albedo of the scene (alpha: how much the surface mirrors), readable in a pass later into the frame.</summary>
    internal ID3D11ShaderResourceView? AlbedoRead => _albedo?.Read;

    /// <summary>
    /// Points the pipeline back to the scene's offscreens (later passes of the frame, and the rest of the scene):
    /// with <paramref name="normals"/>, also writes the normals and the albedo (alpha: how much the surface mirrors).
    /// </summary>
    public void Bind(bool normals)
    {
        // Colour in target 0, normals in 1 and albedo in 2, all sharing the scene's depth view.
        if (normals)
            _context.OMSetRenderTargets([_color!.Write!, _normals!.Write!, _albedo!.Write!], _depthView);
        else
            _context.OMSetRenderTargets(_color!.Write, _depthView!);
        // The viewport is set to the scene size each time, since the occlusion, bloom and sun ray
        // passes change it.
        _context.RSSetViewport(new Viewport(0, 0, Width, Height));
    }

    /// <summary>Copy of the depth of the scene as drawn so far (a texture readable while the depth keeps being written).</summary>
    public ID3D11ShaderResourceView? CopyDepth()
    {
        // Created at the current size on first use. CopyResource needs the same size and a
        // compatible 32-bit format; both textures are created at Width × Height.
        _depthCopy ??= CreateTexture(Width, Height, Format.R32_Float, false);
        _context.CopyResource(_depthCopy.Resource, _depth!);
        return _depthCopy.Read;
    }

    /// <summary>Copy of the colour of the scene as drawn so far.</summary>
    public ID3D11ShaderResourceView? CopyColor()
    {
        // Same format and size as the colour, as CopyResource requires; created once per scene
        // size.
        _colorCopy ??= CreateTexture(Width, Height, ColorFormat, false);
        _context.CopyResource(_colorCopy.Resource, _color!.Resource);
        return _colorCopy.Read;
    }

    /// <summary>
    /// Rays from the sun: the sky around the sun as seen from the camera (sky pixels only), streaked towards it,
    /// then added over the scene (in half resolution).
    /// </summary>
    public void AddSunRays(Camera camera, Matrix4x4 viewProjection, Vector3 sun, Vector3 color, float strength)
    {
        // The sun is a direction: a point 10,000 units along it from the camera is projected to
        // find where it appears on the image.
        Vector4 clip = Vector4.Transform(new Vector4(camera.Position + sun * 10000, 1f), viewProjection);
        float facing = Vector3.Dot(Vector3.Normalize(camera.Forward), sun);
        // Exits before any state changes, so the scene images are still bound as the caller left
        // them.
        if (strength <= 0f || clip.W <= 0f || facing <= 0f || Width < 16 || Height < 16)
            return;
        // From clip coordinates to uv from the top-left, with y flipped.
        Vector2 uv = new(clip.X / clip.W * 0.5f + 0.5f, 0.5f - clip.Y / clip.W * 0.5f);
        // Off screen a little, or seen from the back: fade out, so the rays are not frozen to an edge.
        float outside = MathF.Max(MathF.Max(-uv.X, uv.X - 1f), MathF.Max(-uv.Y, uv.Y - 1f));
        // The strength falls to 0 once the sun is half an image outside, or once the facing value
        // drops to 0. For example, 0.25 outside keeps half of it, and facing 0.3 keeps 60 % of
        // that.
        strength *= Math.Clamp(1f - outside * 2f, 0f, 1f) * Math.Clamp(facing * 2f, 0f, 1f);
        if (strength <= 0f)
            return;

        // Half the scene size on each axis, but never below 1.
        int width = Math.Max(1, Width / 2), height = Math.Max(1, Height / 2);
        if (_raysMask == null || _raysWidth != width || _raysHeight != height)
        {
            _raysMask?.Dispose();
            _rays?.Dispose();
            // A float format with no alpha: the mask and streaks keep colours above 1 without the
            // cost of a 16-bit float.
            _raysMask = CreateTexture(width, height, Format.R11G11B10_Float, true);
            _rays = CreateTexture(width, height, Format.R11G11B10_Float, true);
            _raysWidth = width;
            _raysHeight = height;
        }

        MappedSubresource mapped = _context.Map(_raysBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)mapped.DataPointer, new RaysConstants
        {
            SunPosition = new Vector4(uv, strength, (float)Width / Height),
            RayColor = new Vector4(color, 0),
            Size = new Vector4(width, height, Width, Height),
        });
        _context.Unmap(_raysBuffer, 0);
        // Unbound first because the mask pass reads the depth, which Bind leaves bound as the
        // depth target.
        _context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_fullVertexShader);
        _context.GSSetShader(null);
        _context.PSSetConstantBuffer(0, _raysBuffer);
        _context.PSSetSampler(0, _linearClamp);
        _context.OMSetDepthStencilState(_noDepth);
        _context.RSSetState(_rasterizerState);
        _context.OMSetBlendState(_opaque, new Color4(0, 0, 0, 0));

        _context.RSSetViewport(new Viewport(0, 0, width, height));
        // The mask is drawn at half size from the full-size colour and depth.
        _context.OMSetRenderTargets(_raysMask!.Write);
        _context.PSSetShaderResource(0, _color!.Read);
        _context.PSSetShaderResource(1, _depthRead!);
        _context.PSSetShader(_raysMaskPixelShader);
        _context.Draw(3, 0);
        _context.PSUnsetShaderResource(0);
        _context.PSUnsetShaderResource(1);
        // The mask is unbound above before the streak pass binds it as input in slot 2.
        _context.OMSetRenderTargets(_rays!.Write);
        _context.PSSetShaderResource(2, _raysMask.Read);
        _context.PSSetShader(_raysPixelShader);
        _context.Draw(3, 0);
        _context.PSUnsetShaderResource(2);

        // Added over the scene at full size, with no depth view bound.
        _context.OMSetRenderTargets(_color.Write);
        _context.RSSetViewport(new Viewport(0, 0, Width, Height));
        _context.OMSetBlendState(_add, new Color4(0, 0, 0, 0));
        _context.PSSetShaderResource(2, _rays.Read);
        _context.PSSetShader(_addRaysPixelShader);
        _context.Draw(3, 0);
        _context.PSUnsetShaderResource(2);
        Bind(false);
    }

    /// <summary>
    /// End of the scene: the picture resolved against the previous frames (anti-aliasing) and its glow, which
    /// <see cref="Show"/> blends in while putting it on screen.
    /// </summary>
    public void Process()
    {
        // With anti-aliasing the resolved history texture is shown; otherwise the scene's colour
        // as drawn.
        _shown = Options.Antialiasing ? Resolve() : _color;
        // Glow needs HDR, a bloom above 0 and a scene of at least 64×64, so that every level of
        // the chain is at least 1 pixel.
        _bloomShown = Options.Hdr && Options.Bloom > 0f && Width >= 64 && Height >= 64;
        // Built from the resolved picture when anti-aliasing, so the glow does not shimmer with
        // the jitter.
        if (_bloomShown) Glow(_shown!);
    }

    void Glow(Texture source)
    {
        // Chain of gradually smaller textures (recreated when the size changes, cheap: half of the scene at each step).
        int width = Width, height = Height;
        // For 1280×720 the chain is 640×360, 320×180, 160×90, 80×45, 40×22 and 20×11, integer
        // halving rounding down.
        for (int level = 0; level < BloomSteps; level++)
        {
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
            // Levels whose size has not changed are kept from frame to frame.
            if (_bloom[level] != null && _bloomSizes[level] == (width, height))
                continue;
            _bloom[level]?.Dispose();
            _bloom[level] = CreateTexture(width, height, Format.R11G11B10_Float, true);
            _bloomSizes[level] = (width, height);
        }
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_fullVertexShader);
        _context.GSSetShader(null);
        _context.PSSetSampler(0, _linearClamp);
        _context.OMSetDepthStencilState(_noDepth);
        _context.RSSetState(_rasterizerState);
        _context.PSSetConstantBuffer(0, _bloomBuffer);
        _context.PSSetShader(_bloomDownPixelShader);
        _context.OMSetBlendState(_opaque, new Color4(0, 0, 0, 0));

        // The first read is the full-size source at its own texel size; each later step reads the
        // level it just wrote.
        Texture from = source;
        int fromWidth = Width, fromHeight = Height;
        for (int level = 0; level < BloomSteps; level++)
        {
            Texture target = _bloom[level];
            // The z flag is 1 only for the first step, where very bright pixels are weighted down.
            WriteBloom(new Vector4(1f / fromWidth, 1f / fromHeight, level == 0 ? 1 : 0, 0));
            _context.OMSetRenderTargets(target!.Write);
            _context.RSSetViewport(new Viewport(0, 0, _bloomSizes[level].Width, _bloomSizes[level].Height));
            _context.PSSetShaderResource(0, from.Read);
            _context.Draw(3, 0);
            // The level just written is unbound as an input before it becomes the next step's
            // source.
            _context.PSUnsetShaderResource(0);
            from = target;
            (fromWidth, fromHeight) = _bloomSizes[level];
        }

        // Going up from level 4 to level 0, each level reads the smaller one and adds it onto its
        // own downsampled content. Level 0 thus ends with all six levels summed, which is why Show
        // divides the glow share by the step count.
        _context.PSSetShader(_bloomUpPixelShader);
        _context.OMSetBlendState(_add, new Color4(0, 0, 0, 0));
        for (int level = BloomSteps - 2; level >= 0; level--)
        {
            (int toWidth, int toHeight) = _bloomSizes[level + 1];
            WriteBloom(new Vector4(1f / toWidth, 1f / toHeight, 0, 0));
            _context.OMSetRenderTargets(_bloom[level].Write);
            _context.RSSetViewport(new Viewport(0, 0, _bloomSizes[level].Width, _bloomSizes[level].Height));
            _context.PSSetShaderResource(0, _bloom[level + 1].Read);
            _context.Draw(3, 0);
            _context.PSUnsetShaderResource(0);
        }
    }

    /// <summary>
    /// Binding is left to Glow, which set this buffer on slot 0 before its loops.
    /// </summary>
    void WriteBloom(Vector4 texel)
    {
        MappedSubresource mapped = _context.Map(_bloomBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)mapped.DataPointer, new BloomConstants { Texel = texel });
        _context.Unmap(_bloomBuffer, 0);
    }

    /// <summary>Draws the scene, depth included (<see cref="Options"/>): tone mapping, sharpening and the glow happen here, on this last pass, where set.</summary>
    public void Show()
    {
        // Show sets neither the render target nor the viewport, so the caller must bind the window
        // target and its depth buffer first.
        SceneImageOptions options = Options;
        // Falls back to the raw colour when Process has not run since Begin.
        Texture picture = _shown ?? _color!;
        // Settings.x = exposure (at least 0.01) × adaptation (below 1 counts as 1) × 1.2; exposure
        // 1.5 with adaptation 2 gives 3.6. The glow share is bloom × 0.2 / 6, about 0.033 at full
        // bloom.
        WriteConstants(new Constants
        {
            Source = new Vector4(Width, Height, 1f / Width, 1f / Height),
            Settings = new Vector4(
                MathF.Max(options.Exposure, 0.01f) * MathF.Max(options.Adaptation, 1f) * Exposure,
                options.Hdr ? 1f : 0f,
                Math.Clamp(options.Sharpness, 0f, 1f),
                Saturation),
            Effects = new Vector4(
                _bloomShown ? Math.Clamp(options.Bloom, 0f, 1f) * MaxGlow / BloomSteps : 0f,
                0f, 0f, 0f),
        });
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_fullVertexShader);
        _context.GSSetShader(null);
        _context.PSSetShader(_compositePixelShader);
        _context.PSSetConstantBuffer(0, _constantBuffer);
        _context.PSSetSampler(0, _linearClamp);
        _context.PSSetShaderResource(0, picture.Read);
        _context.PSSetShaderResource(1, _depthRead!);
        // Slot 2 is left empty without the glow; its share is then 0, so the shader does not
        // sample it.
        if (_bloomShown) _context.PSSetShaderResource(2, _bloom[0].Read);
        _context.OMSetBlendState(_opaque, new Color4(0, 0, 0, 0));
        _context.OMSetDepthStencilState(_writeDepth);
        _context.RSSetState(_rasterizerState);
        _context.Draw(3, 0);
        // Slots 0 to 2 are released so the next frame can write these images as targets.
        _context.PSUnsetShaderResource(0);
        _context.PSUnsetShaderResource(1);
        _context.PSUnsetShaderResource(2);
    }

    /// <summary>
    /// This frame blended with the previous result (temporal anti-aliasing): 10 % of this frame each time, more where
    /// the image moves fast.
    /// </summary>
    Texture Resolve()
    {
        // Created at the current size on first use. DisposeImages clears both when the scene is
        // resized, so they always match the colour image.
        _history[0] ??= CreateTexture(Width, Height, ColorFormat, true);
        _history[1] ??= CreateTexture(Width, Height, ColorFormat, true);
        Texture previous = _history[_historyIndex];
        // The texture written now is the other one, so the previous result stays readable while
        // this one is written.
        _historyIndex ^= 1;
        Texture current = _history[_historyIndex];

        // The inverse of the rotation-projection takes this frame's clip position back to a
        // world-oriented offset from the camera.
        Matrix4x4.Invert(_rotationProjection, out Matrix4x4 inverse);
        // Camera travel since the previous frame: this frame's pixels are found on the previous image.
        Matrix4x4 reprojection = inverse
            * Matrix4x4.CreateTranslation(_cameraPosition - _previousCameraPosition)
            * _previousRotationProjection;
        // Jitter.z passes whether the history may be used, and Jitter.w sets this frame's share at
        // rest to 10 %.
        ResolveConstants constants = new()
        {
            Reprojection = reprojection,
            Size = new Vector4(Width, Height, 1f / Width, 1f / Height),
            Jitter = new Vector4(_jitter, _historyValid ? 1 : 0, 0.1f),
        };
        MappedSubresource mapped = _context.Map(_resolveBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)mapped.DataPointer, constants);
        _context.Unmap(_resolveBuffer, 0);

        _context.OMSetRenderTargets(current.Write);
        _context.RSSetViewport(new Viewport(0, 0, Width, Height));
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_fullVertexShader);
        _context.GSSetShader(null);
        _context.PSSetShader(_resolvePixelShader);
        _context.PSSetConstantBuffer(0, _resolveBuffer);
        _context.PSSetSampler(0, _linearClamp);
        _context.PSSetShaderResource(0, _color!.Read);
        _context.PSSetShaderResource(1, previous.Read);
        _context.PSSetShaderResource(2, _depthRead!);
        _context.OMSetBlendState(_opaque, new Color4(0, 0, 0, 0));
        _context.OMSetDepthStencilState(_noDepth);
        _context.RSSetState(_rasterizerState);
        _context.Draw(3, 0);
        _context.PSUnsetShaderResource(0);
        _context.PSUnsetShaderResource(1);
        _context.PSUnsetShaderResource(2);
        // Set only after a result has been written, so the next frame's history holds real
        // content.
        _historyValid = true;
        return current;
    }

    void WriteConstants(Constants constants)
    {
        MappedSubresource mapped = _context.Map(_constantBuffer, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)mapped.DataPointer, constants);
        _context.Unmap(_constantBuffer, 0);
    }

    /// <summary>
    /// Disposes everything that depends on the size, including the lazily made occlusion, ray,
    /// bloom, copy and history images, which the passes rebuild at the new size.
    /// </summary>
    void Create(int width, int height)
    {
        DisposeImages();
        Width = width;
        Height = height;
        _color = CreateTexture(width, height, ColorFormat, true);
        _normals = CreateTexture(width, height, NormalFormat, true);
        // sRGB albedo: writes are encoded and shader reads come back as linear values, alpha
        // included unchanged.
        _albedo = CreateTexture(width, height, Format.R8G8B8A8_UNorm_SRgb, true);
        // Typeless, so it can have both a depth view and a shader view.
        _depth = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R32_Typeless,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource,
        });
        // Depth target view at D32_Float on mip 0.
        _depthView = _device.CreateDepthStencilView(_depth, new DepthStencilViewDescription(DepthStencilViewDimension.Texture2D, Format.D32_Float, 0, 0, uint.MaxValue, DepthStencilViewFlags.None));
        // Shader view reading the same bits as plain R32_Float; the shaders treat 0 as sky and
        // larger values as nearer.
        _depthRead = _device.CreateShaderResourceView(_depth, new ShaderResourceViewDescription(_depth, global::Vortice.Direct3D.ShaderResourceViewDimension.Texture2D, Format.R32_Float, 0, uint.MaxValue, 0, uint.MaxValue));
    }

    /// <summary>
    /// Views are released before their texture.
    /// </summary>
    void DisposeImages()
    {
        _color?.Dispose();
        _color = null;
        _normals?.Dispose();
        _normals = null;
        _albedo?.Dispose();
        _albedo = null;
        _depthCopy?.Dispose();
        _depthCopy = null;
        _colorCopy?.Dispose();
        _colorCopy = null;
        for (int i = 0; i < _history.Length; i++)
        {
            _history[i]?.Dispose();
            _history[i] = null!;
        }
        _occlusion?.Dispose();
        _occlusion = null;
        _occlusionBlur?.Dispose();
        _occlusionBlur = null;
        _raysMask?.Dispose();
        _raysMask = null;
        _rays?.Dispose();
        _rays = null;
        for (int i = 0; i < _bloom.Length; i++)
        {
            _bloom[i]?.Dispose();
            _bloom[i] = null!;
        }
        // History is ended because the images it belonged to are gone.
        _historyValid = false;
        _depthRead?.Dispose();
        _depthRead = null;
        _depthView?.Dispose();
        _depthView = null;
        _depth?.Dispose();
        _depth = null;
        // Zero sizes also make the next Begin rebuild, along with the null colour.
        Width = Height = 0;
    }

    /// <summary>
    /// Releases the size-dependent images, then every state, buffer and shader created in the
    /// constructor.
    /// </summary>
    public void Dispose()
    {
        DisposeImages();
        _opaque.Dispose();
        _rasterizerState.Dispose();
        _writeDepth.Dispose();
        _noDepth.Dispose();
        _linearClamp.Dispose();
        _constantBuffer.Dispose();
        _resolveBuffer.Dispose();
        _multiply.Dispose();
        _add.Dispose();
        _mix.Dispose();
        _reflectPixelShader.Dispose();
        _rayStartsPixelShader.Dispose();
        _reflectBuffer.Dispose();
        _bloomDownPixelShader.Dispose();
        _bloomUpPixelShader.Dispose();
        _bloomBuffer.Dispose();
        _occlusionPixelShader.Dispose();
        _blurPixelShader.Dispose();
        _applyPixelShader.Dispose();
        _occlusionBuffer.Dispose();
        _raysMaskPixelShader.Dispose();
        _raysPixelShader.Dispose();
        _addRaysPixelShader.Dispose();
        _raysBuffer.Dispose();
        _resolvePixelShader.Dispose();
        _compositePixelShader.Dispose();
        _fullVertexShader.Dispose();
    }

    /// <summary>GPU image: its shader reads and rendering destination.</summary>
    sealed class Texture(ID3D11Texture2D texture, ID3D11ShaderResourceView read, ID3D11RenderTargetView? write) : IDisposable
    {
        public ID3D11Texture2D Resource { get; } = texture;
        public ID3D11ShaderResourceView Read { get; } = read;
        public ID3D11RenderTargetView? Write { get; } = write;

        /// <summary>
        /// The views are disposed before the texture they belong to.
        /// </summary>
        public void Dispose()
        {
            Write?.Dispose();
            Read.Dispose();
            Resource.Dispose();
        }
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order of the composite shader's cbuffer: Source,
    /// Settings, Effects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Constants
    {
        public Vector4 Source;
        public Vector4 Settings;
        public Vector4 Effects;
    }

    /// <summary>
    /// Matches the resolve cbuffer: the matrix, then Size, then Jitter (xy shift, z history usable,
    /// w share of this frame).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ResolveConstants
    {
        public Matrix4x4 Reprojection;
        public Vector4 Size;
        public Vector4 Jitter;
    }

    /// <summary>
    /// A single float4 for both bloom passes: xy the texel size of the image read, z the first-step
    /// flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BloomConstants
    {
        public Vector4 Texel;
    }

    /// <summary>
    /// Same order as the occlusion cbuffer; Direction is changed between the two blur draws.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct OcclusionConstants
    {
        public Matrix4x4 ViewRotation;
        public Vector4 Projection;
        public Vector4 Size;
        public Vector4 Settings;
        public Vector4 Direction;
    }

    /// <summary>
    /// Sun position, ray colour and sizes, in the order of the rays cbuffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RaysConstants
    {
        public Vector4 SunPosition;
        public Vector4 RayColor;
        public Vector4 Size;
    }

    /// <summary>
    /// Two matrices followed by three float4s, in the order of the reflection cbuffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ReflectConstants
    {
        public Matrix4x4 ViewRotation;
        public Matrix4x4 WorldRotation;
        public Vector4 Projection;
        public Vector4 Size;
        public Vector4 Settings;
    }
}
