/*
 * Renders a frame into a floating-point HDR target, then tone maps it onto the back buffer in one
 * composite draw. Begin creates the multisampled target at the device's size and sample count and
 * binds it with the main depth view. End resolves it into a single-sample texture. End can then
 * run ambient occlusion, bloom and sun rays on that texture and the depth buffer, and hands each
 * result to the composite shader. Every post pass draws one full-screen triangle with no input
 * layout. The optional passes create their shaders on demand, and after a failure each is switched
 * off for the life of the object.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Device = SharpDX.Direct3D11.Device;
using Format = SharpDX.DXGI.Format;

namespace WelreTo.Rendering;

// HDR rendering with multisampling. The scene is drawn into a multisampled
// float target with the existing depth attachment, the GPU resolves it to a
// single float texture, and a composite pass folds it into the swap chain
// with tone mapping. Geometry stays anti-aliased; tone mapping happens after
// the resolve.
public sealed class HdrImage : IDisposable
{
    readonly Device device;
    /// <summary>
    /// Every pass sets its state on this immediate context, so each one sets up the input
    /// assembler, shaders and targets again.
    /// </summary>
    readonly SharpDX.Direct3D11.DeviceContext ctx;
    readonly SharpDX.Direct3D11.VertexShader vs;
    readonly SharpDX.Direct3D11.PixelShader ps;
    /// <summary>
    /// The composite constant buffer is 64 bytes, which holds the four Vector4 rows that End
    /// writes.
    /// </summary>
    readonly SharpDX.Direct3D11.Buffer cb;

    // Ambient occlusion: the stored scene depth is turned into a blurred
    // shadowing term and folded into the ambient light during compose. Half
    // resolution, R8, and skipped at single-sample rendering.
    SharpDX.Direct3D11.VertexShader? aoVs;
    SharpDX.Direct3D11.PixelShader? aoPs, blurPs;
    SharpDX.Direct3D11.Buffer? aoCb;
    SharpDX.Direct3D11.SamplerState? clamp;
    /// <summary>
    /// This is set only in the constructor, and Occlusion never retries once it is set.
    /// </summary>
    bool aoFailed;
    /// <summary>
    /// ao and aoB are a ping-pong pair for the separable blur. The occlusion pass writes ao, the
    /// blur goes ao → aoB → ao, and the composite reads ao.
    /// </summary>
    SharpDX.Direct3D11.Texture2D? ao, aoB;
    SharpDX.Direct3D11.RenderTargetView? aoRtv, aoBRtv;
    SharpDX.Direct3D11.ShaderResourceView? aoSrv, aoBSrv;
    int aoW, aoH;

    /// <summary>
    /// Five Vector4 fields make 80 bytes, a multiple of 16 as a constant buffer needs, and
    /// Marshal.SizeOf sizes aoCb from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct AoVars
    {
        public Vector4 Projection; // xy = P00,P11, z = near, w = bias
        public Vector4 Size;       // xy = target, zw = source viewport
        public Vector4 Settings;   // x = far
        public Vector4 Direction;  // blur axis
        public Vector4 Origin;     // viewport origin, to turn pixels into uv
    }

    /// <summary>
    /// ms has the sample count of the device and is only a render target. resolved is its
    /// single-sample copy, which every later pass samples.
    /// </summary>
    SharpDX.Direct3D11.Texture2D? ms, resolved;
    SharpDX.Direct3D11.RenderTargetView? msRtv;
    SharpDX.Direct3D11.ShaderResourceView? resolvedSrv;
    /// <summary>
    /// These hold the size and sample count that Ensure last built ms with. Rays and End take their
    /// reciprocals as the texel size of the full HDR target.
    /// </summary>
    int w, h, samples;

    // The bloom: the resolved scene is squeezed down a mip chain with a
    // brightness cut on the first step, then blurred back up onto itself.
    const int BloomSteps = 6;
    SharpDX.Direct3D11.PixelShader? downPs, upPs;
    SharpDX.Direct3D11.VertexShader? bloomVs;
    SharpDX.Direct3D11.Buffer? bloomCb;
    SharpDX.Direct3D11.BlendState? add;
    /// <summary>
    /// Entry 0 is half the scene size, and each later entry halves again. Entry 0 also holds the
    /// summed bloom that the composite reads.
    /// </summary>
    readonly SharpDX.Direct3D11.Texture2D?[] bloom = new SharpDX.Direct3D11.Texture2D?[BloomSteps];
    readonly SharpDX.Direct3D11.RenderTargetView?[] bloomRtv = new SharpDX.Direct3D11.RenderTargetView?[BloomSteps];
    readonly SharpDX.Direct3D11.ShaderResourceView?[] bloomSrv = new SharpDX.Direct3D11.ShaderResourceView?[BloomSteps];
    readonly (int w, int h)[] bloomSize = new (int, int)[BloomSteps];
    /// <summary>
    /// This is set the first time bloom shader or state creation throws. After that Glow returns
    /// false at once.
    /// </summary>
    bool bloomFailed;

    /// <summary>
    /// A failure to compile or create the composite shaders escapes the constructor. Only the
    /// ambient occlusion setup is caught.
    /// </summary>
    public HdrImage(Device device)
    {
        this.device = device;
        ctx = device.ImmediateContext;

        using (var vsC = ShaderLoader.Compile("hdr.hlsl", "VSFull", "vs_4_0"))
            vs = new SharpDX.Direct3D11.VertexShader(device, vsC);
        using (var psC = ShaderLoader.Compile("hdr.hlsl", "PSComposite", "ps_4_0"))
            ps = new SharpDX.Direct3D11.PixelShader(device, psC);
        cb = new SharpDX.Direct3D11.Buffer(device, 64, SharpDX.Direct3D11.ResourceUsage.Default,
            SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None,
            SharpDX.Direct3D11.ResourceOptionFlags.None, 0);
        // This sampler is shared by the occlusion, bloom, ray and composite passes. Linear
        // filtering with clamped edges keeps taps near a border from wrapping to the far side.
        clamp = new SharpDX.Direct3D11.SamplerState(device, new SharpDX.Direct3D11.SamplerStateDescription
        {
            Filter = SharpDX.Direct3D11.Filter.MinMagMipLinear,
            AddressU = SharpDX.Direct3D11.TextureAddressMode.Clamp,
            AddressV = SharpDX.Direct3D11.TextureAddressMode.Clamp,
            AddressW = SharpDX.Direct3D11.TextureAddressMode.Clamp,
            MaximumLod = float.MaxValue
        });

        // Ambient occlusion reads the resolved depth SRV, which only exists
        // with real multisampling, and the shaders are SM5.
        try
        {
            // Below feature level 11_0 the SM5 shaders cannot be used, so this throw sends control
            // to the catch and sets aoFailed. Objects created before any failure stay in their
            // fields and are released by Dispose.
            if (device.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_11_0)
                throw new NotSupportedException();
            using var av = ShaderLoader.Compile("ao.hlsl", "VSFull", "vs_5_0");
            aoVs = new SharpDX.Direct3D11.VertexShader(device, av);
            using var ap = ShaderLoader.Compile("ao.hlsl", "PSOcclusion", "ps_5_0");
            aoPs = new SharpDX.Direct3D11.PixelShader(device, ap);
            using var bp = ShaderLoader.Compile("ao.hlsl", "PSBlur", "ps_5_0");
            blurPs = new SharpDX.Direct3D11.PixelShader(device, bp);
            aoCb = new SharpDX.Direct3D11.Buffer(device, Marshal.SizeOf<AoVars>(),
                SharpDX.Direct3D11.ResourceUsage.Default,
                SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None,
                SharpDX.Direct3D11.ResourceOptionFlags.None, 0);
        }
        catch { aoFailed = true; }
    }

    void EnsureAo(int width, int height)
    {
        // The textures are rebuilt only when the half-resolution size changes. The views are
        // disposed before the textures they refer to.
        if (ao is not null && aoW == width && aoH == height) return;
        aoRtv?.Dispose(); aoSrv?.Dispose(); ao?.Dispose();
        aoBRtv?.Dispose(); aoBSrv?.Dispose(); aoB?.Dispose();
        aoW = width; aoH = height;
        SharpDX.Direct3D11.Texture2D Tex() => new(device, new SharpDX.Direct3D11.Texture2DDescription
        {
            Width = width, Height = height, MipLevels = 1, ArraySize = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            Usage = SharpDX.Direct3D11.ResourceUsage.Default,
            BindFlags = SharpDX.Direct3D11.BindFlags.RenderTarget | SharpDX.Direct3D11.BindFlags.ShaderResource
        });
        // Both textures use R8_UNorm, since one normalized channel is all the occlusion term
        // needs.
        ao = Tex(); aoB = Tex();
        aoRtv = new SharpDX.Direct3D11.RenderTargetView(device, ao);
        aoSrv = new SharpDX.Direct3D11.ShaderResourceView(device, ao);
        aoBRtv = new SharpDX.Direct3D11.RenderTargetView(device, aoB);
        aoBSrv = new SharpDX.Direct3D11.ShaderResourceView(device, aoB);
    }

    // Paint the bounded screen region at half resolution.
    bool Occlusion(GpuDevice gpu, float x, float y, float w, float h,
        Matrix4x4 proj, float near, float far)
    {
        DepthMode.Rebind(gpu.Context);
        // Occlusion needs the SM5 shaders, real multisampling and the depth view the device
        // exposes. If any of these is missing, false makes End pass an AO share of zero.
        if (aoFailed || gpu.SampleCount < 2 || gpu.DepthRead is null) return false;
        // For example, a 1280×720 region gives a 640×360 target. A 1-pixel-wide region still gets
        // width 1 through Math.Max.
        int hw = Math.Max(1, (int)(w / 2f)), hh = Math.Max(1, (int)(h / 2f));
        EnsureAo(hw, hh);

        // Direction is left at zero for the occlusion pass and is filled in only for the two blur
        // passes. Size carries the target size in xy and the full region in zw, and Origin carries
        // the region's offset.
        var vars = new AoVars
        {
            Projection = new Vector4(proj.M11, proj.M22, near, 1.6f),

            Settings = new Vector4(far, 0f, 10f, 300f),
            Size = new Vector4(hw, hh, w, h),
            Origin = new Vector4(x, y, w, h)
        };

        // No depth view is bound, so gpu.DepthRead can be sampled here without also being bound as
        // an output.
        ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, aoRtv);
        ctx.Rasterizer.SetViewport(0, 0, hw, hh, 0f, 1f);
        ctx.Rasterizer.SetScissorRectangle(0, 0, hw, hh);
        ctx.InputAssembler.InputLayout = null;
        ctx.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
        ctx.VertexShader.Set(aoVs);
        ctx.GeometryShader.Set(null);
        ctx.PixelShader.SetSampler(0, clamp);
        ctx.PixelShader.SetShaderResource(0, gpu.DepthRead);
        ctx.UpdateSubresource(ref vars, aoCb!);
        ctx.PixelShader.SetConstantBuffer(0, aoCb);
        // Both stages get the same buffer, so the vertex shader can read Origin and Size as well.
        ctx.VertexShader.SetConstantBuffer(0, aoCb);
        ctx.PixelShader.Set(aoPs);
        ctx.Draw(3, 0);

        // Separable blur: horizontal, then vertical.
        ctx.PixelShader.Set(blurPs);
        // The first tuple reads ao into aoB, and the second reads aoB back into ao. The final
        // result therefore lands in ao, the texture End binds.
        foreach (var (source, target, axis) in new[]
        {
            (aoSrv, aoBRtv!, new Vector4(1f, 0f, 0f, 0f)),
            (aoBSrv, aoRtv!, new Vector4(0f, 1f, 0f, 0f))
        })
        {
            vars.Direction = axis;
            // The buffer is rewritten before each draw because only Direction changes between the
            // two passes.
            ctx.UpdateSubresource(ref vars, aoCb!);
            ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, target);
            ctx.PixelShader.SetShaderResource(2, source);
            ctx.Draw(3, 0);
            // Slot 2 is cleared after each pass. The texture just read becomes the render target
            // of the next pass, and Direct3D 11 will not keep a texture bound as input and output
            // at once.
            ctx.PixelShader.SetShaderResource(2, null);
        }
        ctx.PixelShader.SetShaderResource(0, null);

        // The caller's viewport and scissor are restored, because the half-resolution ones were
        // set above.
        ctx.Rasterizer.SetViewport(x, y, w, h, 0f, 1f);
        ctx.Rasterizer.SetScissorRectangle((int)x, (int)y, (int)(x + w), (int)(y + h));
        return true;
    }

    /// <summary>
    /// X and Y are the sun's screen position, passed to the ray shaders, and Z is the strength.
    /// When Z is 0 or below, Rays does nothing.
    /// </summary>
    public Vector3 SunRays;          // screen-space sun position, intensity
    public Vector3 SunRayColor;      // light colour of the rays
    public float Sharpen;            // 0 off
    /// <summary>
    /// End sets this on every call, to whether the ray pass ran this frame.
    /// </summary>
    public bool RaysDrawn;           // the compose read the result

    void Ensure(int width, int height, int sampleCount)
    {
        // A change of size or of sample count rebuilds both textures. A frame at the same settings
        // reuses them.
        if (ms is not null && w == width && h == height && samples == sampleCount) return;
        msRtv?.Dispose(); ms?.Dispose(); resolvedSrv?.Dispose(); resolved?.Dispose();
        w = width; h = height; samples = sampleCount;

        ms = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
        {
            Width = w, Height = h, MipLevels = 1, ArraySize = 1,
            Format = Format.R16G16B16A16_Float,
            SampleDescription = new SharpDX.DXGI.SampleDescription(samples, 0),
            Usage = SharpDX.Direct3D11.ResourceUsage.Default,
            BindFlags = SharpDX.Direct3D11.BindFlags.RenderTarget
        });
        msRtv = new SharpDX.Direct3D11.RenderTargetView(device, ms);

        resolved = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
        {
            Width = w, Height = h, MipLevels = 1, ArraySize = 1,
            Format = Format.R16G16B16A16_Float,
            SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            Usage = SharpDX.Direct3D11.ResourceUsage.Default,
            BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource
        });
        resolvedSrv = new SharpDX.Direct3D11.ShaderResourceView(device, resolved);
    }

    // Readable copy of the multisampled depth buffer.
    SharpDX.Direct3D11.Texture2D? depthCopy;
    SharpDX.Direct3D11.ShaderResourceView? depthCopySrv;

    // Redirect subsequent draws into the HDR target, keeping the main depth
    // attachment.
    public void Begin(GpuDevice gpu)
    {
        // Begin must come before End, because Ensure is what creates ms, msRtv and resolvedSrv
        // that End reads.
        Ensure(gpu.Width, gpu.Height, gpu.SampleCount);
        ctx.OutputMerger.SetRenderTargets(gpu.DepthView, msRtv);
        // The clear uses black with alpha 1, so pixels no geometry covers resolve to black.
        ctx.ClearRenderTargetView(msRtv!, new SharpDX.Mathematics.Interop.RawColor4(0f, 0f, 0f, 1f));
    }

    bool Glow()
    {
        // Below 64 pixels on a side, six halvings would leave levels of a pixel or two, so bloom
        // is skipped.
        if (bloomFailed || w < 64 || h < 64) return false;
        // The shaders, buffer and blend state are created on the first use. A throw from any of
        // them disables bloom for good.
        if (downPs is null)
        {
            try
            {
                using (var v = ShaderLoader.Compile("bloom.hlsl", "VSFull", "vs_4_0"))
                    bloomVs = new SharpDX.Direct3D11.VertexShader(device, v);
                using (var p = ShaderLoader.Compile("bloom.hlsl", "PSDown", "ps_4_0"))
                    downPs = new SharpDX.Direct3D11.PixelShader(device, p);
                using (var p = ShaderLoader.Compile("bloom.hlsl", "PSUp", "ps_4_0"))
                    upPs = new SharpDX.Direct3D11.PixelShader(device, p);
                bloomCb = new SharpDX.Direct3D11.Buffer(device, 16,
                    SharpDX.Direct3D11.ResourceUsage.Default,
                    SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None,
                    SharpDX.Direct3D11.ResourceOptionFlags.None, 0);
                // One/One addition on colour and alpha lets each upsampled level add onto what the
                // level already holds.
                var blend = new SharpDX.Direct3D11.BlendStateDescription();
                blend.RenderTarget[0] = new SharpDX.Direct3D11.RenderTargetBlendDescription
                {
                    IsBlendEnabled = true,
                    SourceBlend = SharpDX.Direct3D11.BlendOption.One, DestinationBlend = SharpDX.Direct3D11.BlendOption.One,
                    BlendOperation = SharpDX.Direct3D11.BlendOperation.Add,
                    SourceAlphaBlend = SharpDX.Direct3D11.BlendOption.One, DestinationAlphaBlend = SharpDX.Direct3D11.BlendOption.One,
                    AlphaBlendOperation = SharpDX.Direct3D11.BlendOperation.Add,
                    RenderTargetWriteMask = SharpDX.Direct3D11.ColorWriteMaskFlags.All
                };
                add = new SharpDX.Direct3D11.BlendState(device, blend);
            }
            catch { bloomFailed = true; return false; }
        }

        // mip chain sized from the scene, re-made only on viewport change
        int cw = w, ch = h;
        // For example, 1920×1080 gives levels of 960×540, 480×270, 240×135, 120×67, 60×33 and
        // 30×16. Integer halving rounds down, and no level drops below 1.
        for (int i = 0; i < BloomSteps; i++)
        {
            cw = Math.Max(1, cw / 2); ch = Math.Max(1, ch / 2);
            // A level is rebuilt only when its size differs from the one stored in bloomSize.
            if (bloom[i] is not null && bloomSize[i] == (cw, ch)) continue;
            bloomRtv[i]?.Dispose(); bloomSrv[i]?.Dispose(); bloom[i]?.Dispose();
            bloom[i] = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = cw, Height = ch, MipLevels = 1, ArraySize = 1,
                Format = Format.R11G11B10_Float,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = SharpDX.Direct3D11.BindFlags.RenderTarget | SharpDX.Direct3D11.BindFlags.ShaderResource
            });
            bloomRtv[i] = new SharpDX.Direct3D11.RenderTargetView(device, bloom[i]);
            bloomSrv[i] = new SharpDX.Direct3D11.ShaderResourceView(device, bloom[i]);
            bloomSize[i] = (cw, ch);
        }

        ctx.InputAssembler.InputLayout = null;
        ctx.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
        ctx.VertexShader.Set(bloomVs);
        ctx.GeometryShader.Set(null);
        ctx.PixelShader.SetSampler(0, clamp);
        ctx.PixelShader.SetConstantBuffer(0, bloomCb);

        // downsample: full screen, then a quarter at a time, thresholding once
        ctx.PixelShader.Set(downPs);
        // The first step reads the resolved scene, and each later step reads the level just
        // written.
        SharpDX.Direct3D11.ShaderResourceView source = resolvedSrv!;
        int sw = w, sh = h;
        for (int i = 0; i < BloomSteps; i++)
        {
            // xy is the reciprocal of the source size. z is 1 only on the first step, the one the
            // header comment calls the brightness cut.
            var param = new Vector4(1f / sw, 1f / sh, i == 0 ? 1 : 0, 0);
            ctx.UpdateSubresource(ref param, bloomCb!);
            ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, bloomRtv[i]!);
            ctx.Rasterizer.SetViewport(0, 0, bloomSize[i].w, bloomSize[i].h, 0f, 1f);
            ctx.Rasterizer.SetScissorRectangle(0, 0, bloomSize[i].w, bloomSize[i].h);
            ctx.PixelShader.SetShaderResource(0, source);
            ctx.Draw(3, 0);
            // The source is unbound here because the next step writes into the level this one read
            // from, or reads the level it just wrote.
            ctx.PixelShader.SetShaderResource(0, null);
            source = bloomSrv[i]!; sw = bloomSize[i].w; sh = bloomSize[i].h;
        }

        // upsample with additive blending, each level adding onto the one below
        ctx.PixelShader.Set(upPs);
        ctx.OutputMerger.SetBlendState(add, new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0));
        // With six steps the loop runs from i = 4 down to 0. Each draw samples level i+1 and adds
        // it into level i, so level 0 ends up with the whole chain.
        for (int i = BloomSteps - 2; i >= 0; i--)
        {
            // The texel size is that of the smaller level being sampled, not the level being
            // written.
            var param = new Vector4(1f / bloomSize[i + 1].w, 1f / bloomSize[i + 1].h, 0, 0);
            ctx.UpdateSubresource(ref param, bloomCb!);
            ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, bloomRtv[i]!);
            ctx.Rasterizer.SetViewport(0, 0, bloomSize[i].w, bloomSize[i].h, 0f, 1f);
            ctx.Rasterizer.SetScissorRectangle(0, 0, bloomSize[i].w, bloomSize[i].h);
            ctx.PixelShader.SetShaderResource(0, bloomSrv[i + 1]);
            ctx.Draw(3, 0);
            ctx.PixelShader.SetShaderResource(0, null);
        }
        // The default blend state is restored so the composite draw and later draws do not add.
        ctx.OutputMerger.SetBlendState(null, new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0));
        return true;
    }

    SharpDX.Direct3D11.VertexShader? rayVs;
    SharpDX.Direct3D11.PixelShader? rayMaskPs, rayPs;
    SharpDX.Direct3D11.Buffer? rayCb;
    /// <summary>
    /// This is set the first time creation of the ray shaders or buffer throws, and it switches the
    /// ray pass off for good.
    /// </summary>
    bool raysFailed;

    // low-res occlusion textures the radial blur runs through
    SharpDX.Direct3D11.Texture2D? rayMask, rays;
    SharpDX.Direct3D11.RenderTargetView? rayMaskRtv, raysRtv;
    SharpDX.Direct3D11.ShaderResourceView? rayMaskSrv, raysSrv;
    int rayW, rayH;

    // Screen-space god rays: mask what the sun sees, blur it toward the sun,
    // let the composite add it. Skipped at 1 sample, where the depth buffer
    // the mask needs doesn't exist, and when the sun intensity is zero.
    bool Rays(GpuDevice gpu, float exposure, float x, float y, float w, float h)
    {
        DepthMode.Rebind(gpu.Context);
        // Regions smaller than 32 pixels on a side are also skipped.
        if (raysFailed || SunRays.Z <= 0 || gpu.SampleCount < 2 || gpu.DepthRead is null ||
            w < 32 || h < 32) return false;
        if (rayPs is null)
        {
            try
            {
                // As in the constructor, a device below 11_0 throws into the catch so that
                // raysFailed is set.
                if (device.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_11_0)
                    throw new NotSupportedException();
                using (var vsC = ShaderLoader.Compile("rays.hlsl", "VSFull", "vs_5_0"))
                    rayVs = new SharpDX.Direct3D11.VertexShader(device, vsC);
                using (var mC = ShaderLoader.Compile("rays.hlsl", "PSMask", "ps_5_0"))
                    rayMaskPs = new SharpDX.Direct3D11.PixelShader(device, mC);
                using (var rC = ShaderLoader.Compile("rays.hlsl", "PSRays", "ps_5_0"))
                    rayPs = new SharpDX.Direct3D11.PixelShader(device, rC);
                // The 48 bytes hold exactly the three Vector4 rows of rayVars.
                rayCb = new SharpDX.Direct3D11.Buffer(device, 48,
                    SharpDX.Direct3D11.ResourceUsage.Default,
                    SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None,
                    SharpDX.Direct3D11.ResourceOptionFlags.None, 0);
            }
            catch { raysFailed = true; return false; }
        }

        // The mask and ray textures are half the region size, worked the same way as in Occlusion.
        int hw = Math.Max(1, (int)(w / 2f)), hh = Math.Max(1, (int)(h / 2f));
        SharpDX.Direct3D11.Texture2D Tex() => new(device, new SharpDX.Direct3D11.Texture2DDescription
        {
            Width = hw, Height = hh, MipLevels = 1, ArraySize = 1,
            Format = Format.R11G11B10_Float,
            SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            Usage = SharpDX.Direct3D11.ResourceUsage.Default,
            BindFlags = SharpDX.Direct3D11.BindFlags.RenderTarget | SharpDX.Direct3D11.BindFlags.ShaderResource
        });
        // The two textures are rebuilt together when the half size changes. Their views are
        // disposed before the textures.
        if (rays is null || rayW != hw || rayH != hh)
        {
            rayMaskRtv?.Dispose(); rayMaskSrv?.Dispose(); rayMask?.Dispose();
            raysRtv?.Dispose(); raysSrv?.Dispose(); rays?.Dispose();
            rayW = hw; rayH = hh;
            rayMask = Tex(); rays = Tex();
            rayMaskRtv = new SharpDX.Direct3D11.RenderTargetView(device, rayMask);
            rayMaskSrv = new SharpDX.Direct3D11.ShaderResourceView(device, rayMask);
            raysRtv = new SharpDX.Direct3D11.RenderTargetView(device, rays);
            raysSrv = new SharpDX.Direct3D11.ShaderResourceView(device, rays);
        }

        // The rows hold the sun position, exposure and region aspect w/h; then the region's origin
        // and size; then the texel size of the full HDR target. The w and h parameters shadow the
        // fields, which is why this.w and this.h are used here.
        Vector4[] rayVars =
        {
            new(SunRays.X, SunRays.Y, exposure, w / h),
            new(x, y, w, h),
            new(1f / this.w, 1f / this.h, 0f, 0f)
        };
        ctx.UpdateSubresource(rayVars, rayCb!);

        ctx.Rasterizer.SetViewport(0, 0, hw, hh, 0f, 1f);
        ctx.Rasterizer.SetScissorRectangle(0, 0, hw, hh);
        ctx.InputAssembler.InputLayout = null;
        ctx.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
        ctx.VertexShader.Set(rayVs);
        ctx.GeometryShader.Set(null);
        ctx.PixelShader.SetSampler(0, clamp);
        ctx.PixelShader.SetConstantBuffer(0, rayCb);

        // The mask pass reads the resolved colour in slot 0 and the scene depth in slot 1, and
        // writes rayMask.
        ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, rayMaskRtv!);
        ctx.PixelShader.SetShaderResource(0, resolvedSrv);
        ctx.PixelShader.SetShaderResource(1, gpu.DepthRead);
        ctx.PixelShader.Set(rayMaskPs);
        ctx.Draw(3, 0);
        ctx.PixelShader.SetShaderResource(0, null);
        ctx.PixelShader.SetShaderResource(1, null);

        // The radial blur reads the mask from slot 2 and writes rays. The rays texture is still
        // bound as the render target on return, until End binds the back buffer.
        ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, raysRtv!);
        ctx.PixelShader.SetShaderResource(2, rayMaskSrv);
        ctx.PixelShader.Set(rayPs);
        ctx.Draw(3, 0);
        ctx.PixelShader.SetShaderResource(2, null);
        return true;
    }

    // The multisampled colour into the resolved texture; a single-sample target is copied, since
    // a resolve needs a multisampled source.
    void ResolveColour()
    {
        if (samples > 1) ctx.ResolveSubresource(ms!, 0, resolved!, 0, Format.R16G16B16A16_Float);
        else ctx.CopyResource(ms!, resolved!);
    }

    // Colour and depth of the HDR frame so far: colour resolves, depth copies.
    public (SharpDX.Direct3D11.ShaderResourceView? color, SharpDX.Direct3D11.ShaderResourceView? depth) Snapshot(GpuDevice gpu)
    {
        // The colour comes from the same resolved texture that End resolves into again. A view
        // returned here therefore shows the finished frame once End has run.
        ResolveColour();
        return (resolvedSrv, CopyDepth(gpu));
    }

    // Make only the readable depth copy; null at single-sample rendering.
    public SharpDX.Direct3D11.ShaderResourceView? CopyDepth(GpuDevice gpu)
    {
        // Single-sample rendering returns null and copies nothing.
        if (gpu.SampleCount < 2) return null;
        var desc = gpu.DepthTexture.Description;
        // CopyResource needs matching size, format and sample count, so the copy is rebuilt
        // whenever the depth texture's differ.
        if (depthCopy is null || depthCopy.Description.Width != desc.Width ||
            depthCopy.Description.Height != desc.Height ||
            depthCopy.Description.SampleDescription.Count != desc.SampleDescription.Count)
        {
            depthCopySrv?.Dispose(); depthCopy?.Dispose();
            depthCopy = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = desc.Width, Height = desc.Height, MipLevels = 1, ArraySize = 1,
                Format = desc.Format,
                SampleDescription = desc.SampleDescription,
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource
            });
            // The copy keeps the depth texture's own format and sample description. The view reads
            // the depth channel: R32G8X24 typeless is read as 32-bit float, and any other format
            // is read as 24-bit UNorm with the stencil bits dropped.
            depthCopySrv = new SharpDX.Direct3D11.ShaderResourceView(device, depthCopy,
                new SharpDX.Direct3D11.ShaderResourceViewDescription
                {
                    Format = desc.Format == Format.R32G8X24_Typeless ? Format.R32_Float_X8X24_Typeless : Format.R24_UNorm_X8_Typeless,
                    Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2DMultisampled
                });
        }
        // The copy runs on every call, so the returned view holds the depth as of this call.
        ctx.CopyResource(gpu.DepthTexture, depthCopy);
        return depthCopySrv;
    }

    /// <summary>
    /// This binds the HDR colour target with no depth view. Draws that follow are neither depth
    /// tested nor write depth, until Rebind restores the main depth attachment.
    /// </summary>
    public void BindColorOnly() => ctx.OutputMerger.SetRenderTargets(null as SharpDX.Direct3D11.DepthStencilView, msRtv);

    public void Rebind(GpuDevice gpu) => ctx.OutputMerger.SetRenderTargets(gpu.DepthView, msRtv);

    // Resolve and present. Ambient occlusion and bloom each run only when the
    // composite has a use for them, and the god rays only when enabled.
    public void End(GpuDevice gpu, float exposure, float x, float y, float w, float h,
        Matrix4x4 proj, float near, float far,
        float aoShare, float bloomShare, float saturation = 1.12f)
    {
        // The colour is resolved first, because the occlusion, bloom and ray passes all read
        // resolvedSrv.
        ResolveColour();
        // The && skips Occlusion and Glow when their share is 0, and a false result sets that
        // share to 0 in the constant buffer.
        bool useAo = aoShare > 0 && Occlusion(gpu, x, y, w, h, proj, near, far);
        bool useBloom = bloomShare > 0 && Glow();
        // Rays is called whatever the shares are, and it makes its own checks on sample count,
        // strength and size.
        bool useRays = Rays(gpu, exposure, x, y, w, h);
        RaysDrawn = useRays;

        ctx.Rasterizer.SetViewport(x, y, w, h);
        ctx.Rasterizer.SetScissorRectangle((int)x, (int)y, (int)(x + w), (int)(y + h));
        // The back buffer is bound before the pass textures go into slots 1 to 3. The ao, bloom
        // and ray textures are still bound as render targets from their passes, and Direct3D 11
        // will not bind a texture as input while it is an output.
        gpu.BindBackBuffer();

        // The rows hold the exposure, AO share, bloom share and saturation; then the region; then
        // the texel size, Sharpen and ray strength; then the ray colour. The share or strength is
        // zeroed for any pass that did not run.
        Vector4[] vars =
        {
            new(exposure, useAo ? aoShare : 0, useBloom ? bloomShare : 0, saturation),
            new(x, y, w, h),
            new(1f / this.w, 1f / this.h, Sharpen, useRays ? SunRays.Z : 0f),
            new(SunRayColor, 0f)
        };
        ctx.UpdateSubresource(vars, cb);
        ctx.PixelShader.SetSampler(0, clamp);
        // The slot of a pass that did not run is set to null, so no texture from an earlier frame
        // is sampled.
        ctx.PixelShader.SetShaderResource(1, useAo ? aoSrv : null);
        ctx.PixelShader.SetShaderResource(2, useBloom ? bloomSrv[0] : null);
        ctx.PixelShader.SetShaderResource(3, useRays ? raysSrv : null);
        ctx.InputAssembler.InputLayout = null;
        ctx.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
        ctx.VertexShader.Set(vs);
        ctx.PixelShader.Set(ps);
        ctx.PixelShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.SetShaderResource(0, resolvedSrv);
        ctx.GeometryShader.Set(null);
        ctx.Draw(3, 0);
        // All four slots are cleared so the next frame's passes can write these textures as render
        // targets again.
        ctx.PixelShader.SetShaderResource(0, null);
        ctx.PixelShader.SetShaderResource(1, null);
        ctx.PixelShader.SetShaderResource(2, null);
        ctx.PixelShader.SetShaderResource(3, null);
    }

    public void Dispose()
    {
        // Many of these objects are created lazily or only when their pass works, so all of them
        // except vs, ps and cb go through null-conditional calls. Views are disposed ahead of
        // their textures.
        rayVs?.Dispose(); rayMaskPs?.Dispose(); rayPs?.Dispose(); rayCb?.Dispose();
        rayMaskRtv?.Dispose(); rayMaskSrv?.Dispose(); rayMask?.Dispose();
        raysRtv?.Dispose(); raysSrv?.Dispose(); rays?.Dispose();
        msRtv?.Dispose(); ms?.Dispose(); resolvedSrv?.Dispose(); resolved?.Dispose();
        vs.Dispose(); ps.Dispose(); cb.Dispose(); clamp?.Dispose();
        aoVs?.Dispose(); aoPs?.Dispose(); blurPs?.Dispose(); aoCb?.Dispose();
        aoRtv?.Dispose(); aoSrv?.Dispose(); ao?.Dispose();
        aoBRtv?.Dispose(); aoBSrv?.Dispose(); aoB?.Dispose();
        depthCopySrv?.Dispose(); depthCopy?.Dispose();
        for (int i = 0; i < BloomSteps; i++)
        {
            bloomRtv[i]?.Dispose(); bloomSrv[i]?.Dispose(); bloom[i]?.Dispose();
        }
        downPs?.Dispose(); upPs?.Dispose(); bloomVs?.Dispose(); bloomCb?.Dispose(); add?.Dispose();
    }
}
