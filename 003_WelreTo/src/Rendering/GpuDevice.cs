/*
 * Creates a hardware Direct3D 11 device, preferring feature level 11.0 and falling back to 10.1.
 * It picks 4x or 2x multisampling when the driver supports it for RGBA8, and builds a
 * single-buffer windowed swap chain for the given window handle. CreateViews derives the
 * back-buffer render target and one depth-stencil texture that is both a depth target and
 * shader-readable. Resize tears these down and rebuilds them only when the size really changes.
 * Callers bind with BindBackBuffer, draw, then Present, while Capture reads the back buffer back
 * to the CPU and saves it as an image.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace WelreTo.Rendering;

/// <summary>
/// Wraps the D3D11 device, swap chain and common manager state. One instance per native canvas.
/// </summary>
public sealed class GpuDevice : IDisposable
{
    public Device Device { get; private set; } = null!;
    public DeviceContext Context { get; private set; } = null!;
    public SwapChain SwapChain { get; private set; } = null!;
    public RenderTargetView BackBufferView { get; private set; } = null!;
    public DepthStencilView DepthView { get; private set; } = null!;
    public ShaderResourceView DepthRead { get; private set; } = null!;
    /// <summary>
    /// Non-null once the constructor has run, because the constructor always ends by calling
    /// CreateViews.
    /// </summary>
    public Texture2D DepthTexture => depthTex!;
    private Texture2D? depthTex;
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>
    /// Stays 1 when neither 4 nor 2 samples reports any quality level for RGBA8.
    /// </summary>
    public int SampleCount { get; private set; } = 1;
    public bool FeatureLevel11 => Device.FeatureLevel >= SharpDX.Direct3D.FeatureLevel.Level_11_0;

    public GpuDevice(IntPtr hwnd, int width, int height)
    {
        // Clamped to at least 1 so that a zero-sized client area, such as a minimized window,
        // still yields valid buffer descriptions.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        var flags = DeviceCreationFlags.BgraSupport;
        Device = new Device(SharpDX.Direct3D.DriverType.Hardware, flags,
            SharpDX.Direct3D.FeatureLevel.Level_11_0, SharpDX.Direct3D.FeatureLevel.Level_10_1);
        Context = Device.ImmediateContext;
        // 4 is tried first, so it wins when both are supported; only a nonzero level count matters
        // because quality level 0 is always used below.
        foreach (int c in new[] { 4, 2 })
            if (Device.CheckMultisampleQualityLevels(Format.R8G8B8A8_UNorm, c) > 0) { SampleCount = c; break; }
        // The factory is taken from the device's own adapter so that the swap chain is created by
        // the factory that owns the device; all three wrappers are released when the constructor
        // returns.
        using var dxgi = Device.QueryInterface<SharpDX.DXGI.Device>();
        using var adapter = dxgi.Adapter;
        using var factory = adapter.GetParent<Factory>();
        var sd = new SwapChainDescription
        {
            BufferCount = 1,
            ModeDescription = new ModeDescription(Width, Height, new Rational(60, 1), Format.R8G8B8A8_UNorm),
            IsWindowed = true,
            OutputHandle = hwnd,
            SampleDescription = new SampleDescription(SampleCount, 0),
            SwapEffect = SwapEffect.Discard,
            Usage = Usage.RenderTargetOutput
        };
        SwapChain = new SwapChain(factory, Device, sd);
        // Stops DXGI from switching the window to fullscreen on Alt+Enter.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);
        CreateViews();
    }

    private void CreateViews()
    {
        // The local back-buffer reference is released at once; the view holds its own reference to
        // the resource.
        using (var backBuffer = SwapChain.GetBackBuffer<Texture2D>(0))
            BackBufferView = new RenderTargetView(Device, backBuffer);
        // A typeless depth-plus-stencil format lets the same texture be viewed as
        // D32_Float_S8X24_UInt for depth testing and as R32_Float_X8X24_Typeless for reading depth
        // in shaders. Its sample count must match the back buffer so that both can be bound
        // together.
        depthTex = new Texture2D(Device, new Texture2DDescription
        {
            Width = Width, Height = Height, MipLevels = 1, ArraySize = 1,
            Format = Format.R32G8X24_Typeless,
            SampleDescription = new SampleDescription(SampleCount, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource
        });
        DepthView = new DepthStencilView(Device, depthTex, new DepthStencilViewDescription
        {
            Format = Format.D32_Float_S8X24_UInt,
            Dimension = SampleCount > 1
                ? DepthStencilViewDimension.Texture2DMultisampled
                : DepthStencilViewDimension.Texture2D
        });
        // With multisampling, shaders must read this view as a multisampled texture rather than a
        // plain 2D one.
        DepthRead = new ShaderResourceView(Device, depthTex, new ShaderResourceViewDescription
        {
            Format = Format.R32_Float_X8X24_Typeless,
            Dimension = SampleCount > 1
                ? SharpDX.Direct3D.ShaderResourceViewDimension.Texture2DMultisampled
                : SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
            Texture2D = new ShaderResourceViewDescription.Texture2DResource { MipLevels = 1 }
        });
    }

    public void Resize(int width, int height)
    {
        width = Math.Max(1, width); height = Math.Max(1, height);
        // An unchanged size returns early, so repeated resize events with the same size do not
        // rebuild anything.
        if (width == Width && height == Height) return;
        Width = width; Height = height;
        // ResizeBuffers fails while any reference to the back buffer is still bound or alive, so
        // targets are unbound and every view is disposed first.
        Context.OutputMerger.SetRenderTargets((DepthStencilView?)null, (RenderTargetView?)null);
        BackBufferView?.Dispose(); DepthView?.Dispose(); DepthRead?.Dispose(); depthTex?.Dispose();
        // Keeps one buffer and the RGBA8 format used at creation; SampleCount is not re-chosen, so
        // the rebuilt depth texture matches it again.
        SwapChain.ResizeBuffers(1, Width, Height, Format.R8G8B8A8_UNorm, 0);
        CreateViews();
    }

    /// <summary>
    /// Must be called again after Resize, because Resize unbinds the targets.
    /// </summary>
    public void BindBackBuffer() => Context.OutputMerger.SetRenderTargets(DepthView, BackBufferView);

    /// <summary>Returns false while the output window is occluded.</summary>
    public bool Present(bool vsync)
    {
        // A sync interval of 1 waits for vertical blank, while 0 presents at once.
        var r = SwapChain.Present(vsync ? 1 : 0, PresentFlags.None);
        return r.Code != 0x087A0001; // DXGI_STATUS_OCCLUDED
    }

    /// <summary>
    /// Copies the back buffer to a non-render-targetable staging texture and writes a PNG/JPEG.
    /// </summary>
    public void Capture(string path)
    {
        using var backBuffer = SwapChain.GetBackBuffer<Texture2D>(0);
        var srcDesc = backBuffer.Description;
        var stagingDesc = new Texture2DDescription
        {
            Width = srcDesc.Width, Height = srcDesc.Height, MipLevels = 1, ArraySize = 1,
            Format = srcDesc.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CpuAccessFlags = CpuAccessFlags.Read
        };
        using var staging = new Texture2D(Device, stagingDesc);
        // A multisampled texture cannot be copied straight into a single-sample staging texture,
        // so it is first resolved into a default-usage, single-sample copy of the same format.
        if (srcDesc.SampleDescription.Count > 1)
        {
            var resolveDesc = stagingDesc; resolveDesc.Usage = ResourceUsage.Default; resolveDesc.CpuAccessFlags = 0;
            using var resolved = new Texture2D(Device, resolveDesc);
            Context.ResolveSubresource(backBuffer, 0, resolved, 0, srcDesc.Format);
            Context.CopyResource(resolved, staging);
        }
        else Context.CopyResource(backBuffer, staging);

        // RowPitch can exceed width × 4 because of driver padding, which is why rows are copied
        // one at a time by pitch.
        var map = Context.MapSubresource(staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            using var bmp = new System.Drawing.Bitmap(srcDesc.Width, srcDesc.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, srcDesc.Width, srcDesc.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
            // Four bytes per pixel to match RGBA8; for example, a width of 800 gives a 3200-byte
            // row.
            byte[] srcRow = new byte[srcDesc.Width * 4];
            for (int y = 0; y < srcDesc.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(map.DataPointer + y * map.RowPitch, srcRow, 0, srcRow.Length);
                for (int i = 0; i < srcRow.Length; i += 4)
                {
                    // RGBA -> BGRA, forced opaque
                    (srcRow[i], srcRow[i + 2]) = (srcRow[i + 2], srcRow[i]);
                    srcRow[i + 3] = 255;
                }
                System.Runtime.InteropServices.Marshal.Copy(srcRow, 0, bd.Scan0 + y * bd.Stride, srcRow.Length);
            }
            // Bits must be unlocked before the bitmap can be saved.
            bmp.UnlockBits(bd);
            // Any other extension, including ".jpeg", gets PNG data.
            if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            {
                var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using var ep = new System.Drawing.Imaging.EncoderParameters(1);
                // A quality of 90 on the 0–100 JPEG scale.
                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                bmp.Save(path, enc, ep);
            }
            else bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        finally { Context.UnmapSubresource(staging, 0); }
    }

    public void Dispose()
    {
        // Views are released before the texture and swap chain they reference, and the device
        // last.
        DepthView?.Dispose(); DepthRead?.Dispose(); depthTex?.Dispose();
        BackBufferView?.Dispose(); SwapChain?.Dispose(); Context?.Dispose(); Device?.Dispose();
    }
}
