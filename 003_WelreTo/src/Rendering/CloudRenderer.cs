using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using WelreTo.Core.Gta.Look;
using NodeRunner.Render;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Rendering;

/// <summary>
/// Volumetric clouds: marched noise density modulated by a weather map and
/// lit by the map's own sun/sky. Raymarches a reduced-resolution target and
/// returns it for compositing.
/// </summary>
public sealed class CloudRenderer : IDisposable
{
    // Drift advances by wind every frame and must wrap so the offset stays
    // within float resolution.
    private const float WindPeriod = 168000f;

    // (downscale, marching steps, light steps)
    private static readonly (int, int, int)[] Qualities = { (4, 24, 3), (2, 48, 5), (2, 72, 6) };

    private readonly Device device;
    private readonly DeviceContext ctx;
    private readonly VertexShader vs;
    private readonly PixelShader ps;
    private readonly Buffer cb;
    private readonly SamplerState wrap;
    private readonly Task<(byte[] Shape, byte[] Weather)> noise;

    private Texture3D shape;
    private ShaderResourceView shapeSrv;
    private Texture2D weatherTex;
    private ShaderResourceView weatherSrv;
    private Texture2D image;
    private ShaderResourceView imageSrv;
    private RenderTargetView imageRtv;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private int width, height;
    private double lastTime;
    private Vector3 drift;
    private int frame;

    public CloudRenderer(Device device)
    {
        this.device = device;
        ctx = device.ImmediateContext;
        using (var bytecode = ShaderLoader.Compile("clouds.hlsl", "VS", "vs_5_0"))
            vs = new VertexShader(device, bytecode);
        using (var bytecode = ShaderLoader.Compile("clouds.hlsl", "PS", "ps_5_0"))
            ps = new PixelShader(device, bytecode);
        // The constant buffer size must be a multiple of 16 bytes, so the struct size is rounded
        // up; for example 100 bytes becomes 112.
        cb = new Buffer(device, (Marshal.SizeOf<Constants>() + 15) / 16 * 16, ResourceUsage.Default,
            BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        wrap = new SamplerState(device, new SamplerStateDescription
        {
            Filter = Filter.MinMagMipLinear, AddressU = TextureAddressMode.Wrap,
            AddressV = TextureAddressMode.Wrap, AddressW = TextureAddressMode.Wrap,
            MaximumLod = float.MaxValue
        });
        // Generated off the loader thread so the first frame isn't stalled on CPU
        // noise; the clouds simply appear a few frames later.
        noise = Task.Run(() => (CloudNoise.Shape(), CloudNoise.Weather()));
    }

    /// <summary>
    /// Raymarches a cloud layer into an internal target and returns its colour.
    /// Alpha is coverage. The caller composites it.
    /// </summary>
    public ShaderResourceView Render(Matrix4x4 viewProjection, Vector3 camera,
        in MapLighting lighting, CloudWeather weather, int viewWidth, int viewHeight, int quality,
        ShaderResourceView sceneDepth = null, float viewX = 0f, float viewY = 0f)
    {
        // Make sure the depth convention constants are bound for the cloud shader.
        DepthMode.Rebind(ctx);

        double now = clock.Elapsed.TotalSeconds;
        // Clamping to a quarter second stops a long stall, such as a breakpoint or a hidden
        // window, from jumping the clouds forward, and a zero or negative step adds no drift.
        float dt = (float)Math.Clamp(now - lastTime, 0d, 0.25);
        lastTime = now;

        // Drift along the wind direction so the layer moves across the sky, and
        // fold the offset back so it stays within float32 shader precision.
        var windDir = Vector3.Normalize(new Vector3(1f, 0.35f, 0.04f));
        drift += windDir * weather.Wind * dt;
        // The % operator keeps the sign, so with negative wind the offset wraps into (-WindPeriod,
        // WindPeriod) rather than [0, WindPeriod).
        drift = new Vector3(drift.X % WindPeriod, drift.Y % WindPeriod, drift.Z % WindPeriod);

        // Nothing is drawn until the noise textures exist, and a camera transform that cannot be
        // inverted also yields null, so callers must handle a null result.
        if (!EnsureNoise() || !Matrix4x4.Invert(Matrix4x4.CreateTranslation(camera) * viewProjection, out var invVP))
            return null;

        // Quality is 1-based and clamped, so 0 or below uses the lowest tier and anything above 3
        // uses the highest.
        var (downscale, marchSteps, lightSteps) = Qualities[Math.Clamp(quality, 1, Qualities.Length) - 1];
        // At quality 1 a 1920x1080 view marches a 480x270 target; Math.Max keeps each side at
        // least one pixel for tiny views.
        int w = Math.Max(1, viewWidth / downscale), h = Math.Max(1, viewHeight / downscale);
        EnsureImage(w, h);

        // Frame cycles through 0..63 and is not written to the constants here.
        frame = (frame + 1) % 64;

        // Use the map's sun vector unless it's unset or well below the horizon;
        // otherwise fall back to the lighting's sun direction.
        var sun = lighting.Sun.Z > -0.1f && lighting.Sun != Vector3.Zero
            ? Vector3.Normalize(lighting.Sun) : lighting.SunDirection;

        // Attenuate the sun through the map's atmosphere when the physical sky is
        // enabled, keeping the sun slightly above the horizon for the lookup.
        var up = sun;
        // Only the lookup direction is raised to at least 0.035; the shader still receives the
        // unclamped sun.
        up.Z = MathF.Max(sun.Z, 0.035f);
        var throughput = lighting.PhysicalSky
            ? Atmosphere.Transmittance(Vector3.Normalize(up)) : Vector3.One;
        var sunLight = lighting.SunColor * throughput;

        // The map's night_lights parameter says how much of a preset is nighttime.
        // Dim the cloud lighting by it and pull the sun term toward neutral.
        float night = Math.Clamp(lighting.NightLights, 0f, 1f);
        // These are the Rec. 709 luma weights.
        float luma = 0.2126f * sunLight.X + 0.7152f * sunLight.Y + 0.0722f * sunLight.Z;
        // At night = 1 the sun becomes 35% of a colour that is 60% grey; at night = 0 it is
        // unchanged.
        sunLight = Vector3.Lerp(sunLight,
            Vector3.Lerp(sunLight, new Vector3(luma), 0.6f) * 0.35f, night);

        var constants = new Constants
        {
            InverseViewProjection = invVP,
            Eye = new Vector4(camera, 0f),
            Layer = new Vector4(weather.Base, weather.Thickness,
                Math.Clamp(weather.Coverage, 0f, 1f), weather.Density * 0.03f),
            Look = new Vector4(weather.Heaps, weather.Dark, marchSteps, lightSteps),
            Wind = new Vector4(drift, sceneDepth != null ? 1f : 0f),
            View = new Vector4(viewX, viewY, viewWidth, viewHeight),
            SunDir = new Vector4(sun, 0f),
            SunLight = new Vector4(sunLight, 0f),
            SkyLight = new Vector4(lighting.SkyAmbient * (1f - 0.6f * night), 0f),
            GroundLight = new Vector4(lighting.GroundAmbient * (1f - 0.6f * night), 0f)
        };
        // The field order of Constants must match the shader's cbuffer, because the struct is
        // copied byte for byte.
        ctx.UpdateSubresource(ref constants, cb);

        // No depth view is bound, so clouds are occluded only through the sceneDepth texture that
        // the shader samples.
        ctx.OutputMerger.SetRenderTargets((DepthStencilView)null, imageRtv);
        ctx.Rasterizer.SetViewport(0, 0, width, height);
        // Scissor to the whole cloud target.
        ctx.Rasterizer.SetScissorRectangle(0, 0, width, height);
        // With no input layout, the full-screen triangle is built from the vertex ID, so Draw(3,
        // 0) needs no vertex buffer.
        ctx.InputAssembler.InputLayout = null;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        ctx.VertexShader.Set(vs);
        ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.Set(ps);
        ctx.PixelShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.SetShaderResource(0, shapeSrv);
        ctx.PixelShader.SetShaderResource(1, weatherSrv);
        // May be null; Wind.w tells the shader whether occlusion is available.
        ctx.PixelShader.SetShaderResource(2, sceneDepth);
        ctx.PixelShader.SetSampler(0, wrap);
        ctx.GeometryShader.Set(null);
        // A null blend state overwrites the target, and this pass relies on that because the image
        // is not cleared first.
        ctx.OutputMerger.SetBlendState(null, new RawColor4(0, 0, 0, 0), unchecked((int)0xffffffff));
        ctx.Draw(3, 0);

        // The slots are unbound so these resources, especially sceneDepth, are not left bound as
        // inputs when a later pass writes to them.
        ctx.PixelShader.SetShaderResource(0, null);
        ctx.PixelShader.SetShaderResource(1, null);
        ctx.PixelShader.SetShaderResource(2, null);
        return imageSrv;
    }

    private bool EnsureNoise()
    {
        if (shapeSrv != null)
            return true;
        // A faulted or cancelled noise task also returns false here, so in that case the clouds
        // never appear.
        if (!noise.IsCompletedSuccessfully)
            return false;

        var (cloudShape, cloudWeather) = noise.Result;
        // The array is pinned only while the texture is created, since immutable textures copy
        // their data at creation.
        var handle = GCHandle.Alloc(cloudShape, GCHandleType.Pinned);
        try
        {
            shape = new Texture3D(device, new Texture3DDescription
            {
                Width = 64, Height = 64, Depth = 64,
                MipLevels = 1, Format = Format.R8G8_UNorm, Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource
            }, new[] { new SharpDX.DataBox(handle.AddrOfPinnedObject(), 64 * 2, 64 * 64 * 2) });
        }
        finally
        {
            handle.Free();
        }

        handle = GCHandle.Alloc(cloudWeather, GCHandleType.Pinned);
        try
        {
            weatherTex = new Texture2D(device, new Texture2DDescription
            {
                Width = 128, Height = 128, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource
            }, new[] { new SharpDX.DataRectangle(handle.AddrOfPinnedObject(), 128 * 2) });
        }
        finally
        {
            handle.Free();
        }

        shapeSrv = new ShaderResourceView(device, shape);
        weatherSrv = new ShaderResourceView(device, weatherTex);
        return true;
    }

    private void EnsureImage(int w, int h)
    {
        // The target is recreated only when the size changes, for example after a resize or a
        // quality change.
        if (image != null && w == width && h == height)
            return;

        imageRtv?.Dispose();
        imageSrv?.Dispose();
        image?.Dispose();
        width = w;
        height = h;
        image = new Texture2D(device, new Texture2DDescription
        {
            Width = w, Height = h, MipLevels = 1, ArraySize = 1, Format = Format.R16G16B16A16_Float,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        imageSrv = new ShaderResourceView(device, image);
        imageRtv = new RenderTargetView(device, image);
    }

    public void Dispose()
    {
        imageRtv?.Dispose();
        imageSrv?.Dispose();
        image?.Dispose();
        weatherSrv?.Dispose();
        weatherTex?.Dispose();
        shapeSrv?.Dispose();
        shape?.Dispose();
        wrap.Dispose();
        cb.Dispose();
        ps.Dispose();
        vs.Dispose();
    }

    // Layer packing: x base | y thickness | z coverage | w density. Look: x heap |
    // y underside darkening | z marching steps | w light steps. Wind: xyz drift | w
    // occlusion enabled. View: origin and size. SkyLight/GroundLight are the map's
    // own ambient colours.
    private struct Constants
    {
        /// <summary>
        /// Matrix4x4 is copied as is, without transposing, so the shader has to read it in the same
        /// layout.
        /// </summary>
        public Matrix4x4 InverseViewProjection;
        public Vector4 Eye;
        public Vector4 Layer;
        public Vector4 Look;
        public Vector4 Wind;
        public Vector4 SunDir;
        public Vector4 SunLight;
        public Vector4 SkyLight;
        public Vector4 GroundLight;
        public Vector4 View;
    }
}
