using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.D3DCompiler.Compiler;

namespace NodeRunner.Render;

/// <summary>
/// The picking pass: the geometry draws its IDs into one colour target over its own depth - so the image is, at every
/// pixel, the identifier of what's drawn nearest there. Reading a pixel back answers "what did you click on".
/// </summary>
public sealed class PickBuffer : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    /// <summary>
    /// A single pixel keeps each ID readback to a four-byte copy.
    /// </summary>
    private readonly ID3D11Texture2D _staging;     // 1x1, CPU-readable, for pulling a pixel back.
    private ID3D11Texture2D? _target;
    private ID3D11RenderTargetView? _targetView;
    private ID3D11Texture2D? _depth;
    private ID3D11DepthStencilView? _depthView;
    private ID3D11Texture2D? _depthStaging;
    private int _width;
    private int _height;

    public PickBuffer(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;
        _staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = 1, Height = 1, MipLevels = 1, ArraySize = 1,
            Format = Format.R32_UInt,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });
    }

    /// <summary>
    /// Starts a frame at this size: the target and its depth come back cleared (ID 0 everywhere means "what you're
    /// aiming at is nothing", and the depth is cleared to the far plane).
    /// </summary>
    public void Begin(int width, int height)
    {
        // Zero or negative sizes are clamped to 1 so the texture creation never sees an empty
        // size; _width and _height then hold the clamped size, so a 0-wide request rebuilds every
        // frame.
        if (width != _width || height != _height || _target == null)
            Create(Math.Max(1, width), Math.Max(1, height));
        _context.OMSetRenderTargets(_targetView, _depthView);
        _context.RSSetViewport(new Viewport(0, 0, _width, _height));
        _context.ClearRenderTargetView(_targetView!, new Color4(0, 0, 0, 0));
        // The depth clears to the far plane for the depth mode the models draw with: 1 for
        // standard, 0 for reversed.
        _context.ClearDepthStencilView(_depthView!, DepthStencilClearFlags.Depth, ModelRenderer.StandardDepth ? 1.0f : 0.0f, 0);
    }

    /// <summary>The renderer's ID at a screen pixel (after the frame, which is held here until the next one begins): 0 when nothing is drawn there.</summary>
    public unsafe uint Read(int x, int y)
    {
        if (_target == null || x < 0 || y < 0 || x >= _width || y >= _height) return 0;
        // Copying just the one pixel and mapping for read stalls the CPU until the GPU has
        // finished the pick frame.
        _context.CopySubresourceRegion(_staging, 0, 0, 0, 0, _target, 0, new Box(x, y, 0, x + 1, y + 1, 1));
        MappedSubresource mapped = _context.Map(_staging, 0, MapMode.Read);
        uint value = *(uint*)mapped.DataPointer;
        _context.Unmap(_staging, 0);
        return value;
    }

    /// <summary>The depth of whatever's nearest at a screen pixel (the far plane's value when there's none: 1 standard, 0 reverse).</summary>
    public unsafe float ReadDepth(int x, int y)
    {
        // Out of range returns 0, which in standard depth reads as the near plane, not as "nothing
        // there".
        if (_depth == null || x < 0 || y < 0 || x >= _width || y >= _height) return 0.0f;
        // The depth staging copy is created on first read, at the current size.
        _depthStaging ??= _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_width, Height = (uint)_height, MipLevels = 1, ArraySize = 1,
            Format = Format.D32_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });
        // The whole depth target is copied for each read, since depth formats can't be copied by
        // sub-region.
        _context.CopyResource(_depthStaging, _depth);
        MappedSubresource mapped = _context.Map(_depthStaging, 0, MapMode.Read);
        // Rows are RowPitch bytes apart, which can be more than width * 4, so the offset uses the
        // pitch and 4 bytes per float.
        float value = *(float*)((byte*)mapped.DataPointer + y * mapped.RowPitch + x * 4);
        _context.Unmap(_depthStaging, 0);
        return value;
    }

    private void Create(int width, int height)
    {
        // Dropping the depth staging copy here lets the next ReadDepth recreate it at the new
        // size.
        DisposeTargets();
        _width = width;
        _height = height;
        _target = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.R32_UInt,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
        });
        _targetView = _device.CreateRenderTargetView(_target);
        _depth = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.D32_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.DepthStencil,
        });
        _depthView = _device.CreateDepthStencilView(_depth);
    }

    private void DisposeTargets()
    {
        _targetView?.Dispose();
        _target?.Dispose();
        _depthView?.Dispose();
        _depth?.Dispose();
        _depthStaging?.Dispose();
        _depthStaging = null;
        _targetView = null;
        _target = null;
        _depthView = null;
        _depth = null;
    }

    public void Dispose()
    {
        DisposeTargets();
        _staging.Dispose();
    }
}
