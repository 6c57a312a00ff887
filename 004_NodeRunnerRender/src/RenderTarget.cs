/*
 * Keeps an offscreen color texture and a 32-bit float depth buffer on a Direct3D 11 device, binds
 * them as the output for drawing, and can copy the finished color image back to CPU memory. Begin
 * rebuilds both textures through Create only when the size changes or none exist, then binds, sets
 * the viewport and clears them. It returns whether a rebuild happened, because View then points at
 * a new shader resource view. ReadPixels only works after Begin has created the textures, and
 * Dispose releases everything through DisposeTargets.
 */
using System;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NodeRunner.Render;

public sealed class RenderTarget : IDisposable {
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private ID3D11Texture2D? _color;
    private ID3D11RenderTargetView? _colorView;
    private ID3D11Texture2D? _depth;
    private ID3D11DepthStencilView? _depthView;
    public RenderTarget(ID3D11Device device, ID3D11DeviceContext context) {
        _device = device;
        _context = context;
    }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public ID3D11ShaderResourceView? View { get; private set; }
    public bool Begin(int width, int height, Vector4 clearColor) {
        // Sizes are clamped to at least 1, so a requested 0x480 becomes 1x480 and texture creation
        // still gets a valid size.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // The null check covers the case where the size is unchanged but DisposeTargets has
        // already released the textures.
        bool recreated = width != Width || height != Height || _color is null;
        if (recreated) {
            Create(width, height);
        }

        // The null-forgiving operators hold because Create has run by now, either in this call or
        // in an earlier one.
        _context.OMSetRenderTargets(_colorView!, _depthView!);
        _context.RSSetViewport(new Viewport(0, 0, Width, Height));
        _context.ClearRenderTargetView(_colorView!, new Color4(clearColor));
        // Depth is cleared to 1.0, the far end of the range, and the stencil is left untouched.
        _context.ClearDepthStencilView(_depthView!, DepthStencilClearFlags.Depth, 1.0f, 0);
        return recreated;
    }
    public unsafe byte[] ReadPixels() {
        if (_color is null) {
            return Array.Empty<byte>();
        }

        // A new CPU-readable staging texture in the same format is made on each call, because the
        // GPU target itself cannot be mapped for reading.
        var staging = _device.CreateTexture2D(new Texture2DDescription {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = GraphicsDevice.ColorFormat,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read
        });

        try {
            _context.CopyResource(staging, _color);
            MappedSubresource mapped = _context.Map(staging, 0, MapMode.Read);
            // This assumes 4 bytes per pixel and packs the rows tightly in the output.
            var data = new byte[Width * Height * 4];
            try {
                // RowPitch can be larger than Width*4, so rows are copied one at a time; with
                // width 100, 400 bytes are taken from offset y*RowPitch.
                for (int y = 0; y < Height; y++) {
                    new ReadOnlySpan<byte>(
                        (void*)(mapped.DataPointer + (nint)(y * (long)mapped.RowPitch)),
                        Width * 4).CopyTo(data.AsSpan(y * Width * 4));
                }
            }
            finally {
                // Unmapping in finally means a failing copy still releases the mapping before the
                // staging texture is disposed.
                _context.Unmap(staging, 0);
            }

            return data;
        }
        finally {
            staging?.Dispose();
        }
    }
    private void Create(int width, int height) {
        DisposeTargets();
        Width = width;
        Height = height;
        _color = _device.CreateTexture2D(new Texture2DDescription {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = GraphicsDevice.ColorFormat,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        _colorView = _device.CreateRenderTargetView(_color);
        // View reads the same texture that is drawn into, so the rendered image can be sampled
        // later.
        View = _device.CreateShaderResourceView(_color);
        _depth = _device.CreateTexture2D(new Texture2DDescription {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.D32_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil
        });
        _depthView = _device.CreateDepthStencilView(_depth);
    }
    private void DisposeTargets() {
        View?.Dispose();
        _colorView?.Dispose();
        _color?.Dispose();
        _depthView?.Dispose();
        _depth?.Dispose();
        // Clearing the references makes a repeated Dispose harmless and makes the next Begin
        // create the textures again.
        View = null;
        _colorView = null;
        _color = null;
        _depthView = null;
        _depth = null;
    }
    public void Dispose()
        => DisposeTargets();
}
