using System.Linq;
using System.Numerics;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.DirectComposition;

namespace NodeRunner.Render;

/// <summary>
/// DirectX 11 device: device/context, swap chain flip-discard (decoupled from
/// vsync) and its depth buffer. The device stays on one thread (device,
/// immediate context and swap chain all need external synchronization).
/// </summary>
public sealed class GraphicsDevice : IDisposable
{
    private const Format BackBufferFormat = Format.B8G8R8A8_UNorm;
    private const int BackBufferCount = 2;

    /// <summary>Format du buffer de profondeur.</summary>
    private const Format DepthFormat = Format.D32_Float;

    /// <summary>
    /// Même buffer de profondeur, exploitable comme texture (SRV) : alimente
    /// l'occlusion ambiante et les réflexions espace-écran pendant le pass opaque.
    /// </summary>
    private const Format DepthStorageFormat = Format.R32_Typeless;

    /// <summary>
    /// HRESULTs compared against DeviceRemovedReason in LostReason; StatusOccluded is a success
    /// code returned by Present.
    /// </summary>
    private const int DxgiErrorDeviceRemoved = -2005270523;
    private const int DxgiErrorDeviceHung = -2005270522;
    private const int DxgiErrorDeviceReset = -2005270521;
    private const int DxgiErrorDriverInternalError = unchecked((int)0x887A0020);
    private const int StatusOccluded = 0x087A0001;

    private readonly IDXGIFactory2 _factory;
    private readonly IDXGISwapChain1 _swapChain;
    private ID3D11RenderTargetView? _backBufferView;
    private ID3D11Texture2D? _depthTexture;
    private ID3D11DepthStencilView? _depthView;
    private ID3D11Texture2D? _depthCopy;
    private ID3D11ShaderResourceView? _depthCopyView;
    private ID3D11Texture2D? _colorCopy;
    private ID3D11ShaderResourceView? _colorCopyView;

    public GraphicsDevice(nint windowHandle, int width, int height, bool transparent = false, string? preferredAdapter = null)
    {
        // Width and height are clamped to at least 1 because a zero-sized swap chain or depth
        // texture cannot be created.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        _factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();

        const DeviceCreationFlags flags = DeviceCreationFlags.BgraSupport;
        (Device, Context, FeatureLevel, IsSoftware) = CreateDevice(flags, preferredAdapter);

        // La fabrique du swap chain reste celle de la carte graphique choisie
        // (le device peut avoir refusé ce choix pour un autre adaptateur).
        using (var dxgiDevice = Device.QueryInterface<IDXGIDevice>())
        using (var adapter = dxgiDevice.GetAdapter())
        {
            AdapterName = adapter.Description.Description;
            var factory = adapter.GetParent<IDXGIFactory2>();
            // The enumeration factory is replaced by the device adapter's parent, so swap chains
            // are created by the factory that owns the device.
            _factory.Dispose();
            _factory = factory;
        }

        var description = new SwapChainDescription1
        {
            Width = (uint)Width,
            Height = (uint)Height,
            Format = BackBufferFormat,
            BufferCount = BackBufferCount,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore,
        };
        // A null result means DirectComposition failed, and IsTransparent stays false with an
        // opaque HWND swap chain.
        var swapChain = transparent ? CreateCompositionSwapChain(windowHandle, description) : null;
        IsTransparent = swapChain is not null;
        _swapChain = swapChain ?? CreateHwndSwapChain(windowHandle, description);
        // Alt+Enter is ignored so DXGI does not switch to exclusive fullscreen behind the
        // application's back.
        _factory.MakeWindowAssociation(windowHandle, WindowAssociationFlags.IgnoreAltEnter);
        CreateBackBufferView();
        CreateDepthBuffer();
    }

    /// <summary>
    /// Fond transparent : swap chain d'alpha prémultipliée transmis à DirectComposition,
    /// qui s'affiche derrière l'interface (l'alpha du rendu piloté par le shader).
    /// </summary>
    public bool IsTransparent { get; }

    private IDXGISwapChain1 CreateHwndSwapChain(nint windowHandle, SwapChainDescription1 description)
    {
        try
        {
            return _factory.CreateSwapChainForHwnd(Device, windowHandle, description);
        }
        catch (SharpGenException)
        {
            // Repli sans flip model (vieux pilotes, conteneurs sans accélération).
            description.SwapEffect = SwapEffect.Discard;
            description.Scaling = Scaling.Stretch;
            return _factory.CreateSwapChainForHwnd(Device, windowHandle, description);
        }
    }

    private IDXGISwapChain1? CreateCompositionSwapChain(nint windowHandle, SwapChainDescription1 description)
    {
        IDXGISwapChain1? swapChain = null;
        try
        {
            // Composition swap chains require a flip model and Stretch scaling.
            description.SwapEffect = SwapEffect.FlipSequential;
            description.Scaling = Scaling.Stretch;
            // Premultiplié : BlendState.Opaque pose l'alpha à 1 sur les pixels couverts,
            // les fragments anti-crénelés blendent avec le fond via l'alpha de sortie.
            description.AlphaMode = AlphaMode.Premultiplied;
            swapChain = _factory.CreateSwapChainForComposition(Device, description);
            using (var dxgiDevice = Device.QueryInterface<IDXGIDevice>())
            {
                _composition = DComp.DCompositionCreateDevice<IDCompositionDevice>(dxgiDevice);
            }
            // The fields assigned here are released by DisposeComposition if any later step fails.
            _composition.CreateTargetForHwnd(windowHandle, true, out _compositionTarget).CheckError();
            _composition.CreateVisual(out _compositionVisual).CheckError();
            _compositionVisual.SetContent(swapChain).CheckError();
            _compositionTarget.SetRoot(_compositionVisual).CheckError();
            _composition.Commit().CheckError();
            return swapChain;
        }
        catch (Exception exception)
            when (exception is SharpGenException or System.DllNotFoundException or EntryPointNotFoundException)
        {
            // DirectComposition indisponible : l'appelant retombe sur un swap chain HWND opaque.
            swapChain?.Dispose();
            DisposeComposition();
            return null;
        }
    }

    private void DisposeComposition()
    {
        _compositionVisual?.Dispose();
        _compositionVisual = null;
        _compositionTarget?.Dispose();
        _compositionTarget = null;
        _composition?.Dispose();
        _composition = null;
    }

    private IDCompositionDevice? _composition;
    private IDCompositionTarget? _compositionTarget;
    private IDCompositionVisual? _compositionVisual;

    /// <summary>True when rendering with the WARP software rasterizer (no supported GPU).</summary>
    public bool IsSoftware { get; }

    private (ID3D11Device Device, ID3D11DeviceContext Context, FeatureLevel Feature, bool Software) CreateDevice(
        DeviceCreationFlags flags, string? preferredAdapter)
    {
        FeatureLevel[] levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];

        // Adaptateurs : les GPU matériels avant le logiciel, le choix de l'utilisateur en tête.
        var adapters = EnumerateAdapters(_factory);
        if (preferredAdapter is not null)
        {
            // An index of 0 already sits first and -1 means no match; both leave the enumeration
            // order unchanged.
            var preferred = adapters.FindIndex(adapter => adapter.Description1.Description == preferredAdapter);
            if (preferred > 0)
            {
                var chosen = adapters[preferred];
                adapters.RemoveAt(preferred);
                adapters.Insert(0, chosen);
            }
        }

        Exception? failure = null;
        try
        {
            foreach (var adapter in adapters)
            {
                // Software adapters are skipped here so that WARP is only reached through the
                // fallback loop below.
                if ((adapter.Description1.Flags & AdapterFlags.Software) != 0)
                {
                    continue;
                }
                var status = D3D11.D3D11CreateDevice(
                    adapter, DriverType.Unknown, flags, levels, out var device, out var feature, out var context);
                if (status.Success && device is not null && context is not null)
                {
                    return (device, context, feature, Software: false);
                }
                // Only the last hardware failure is kept, as the inner exception of the final
                // error.
                failure = new InvalidOperationException($"{adapter.Description1.Description} : {status}");
            }

            // Aucun GPU matériel utilisable : rasterizer logiciel WARP.
            foreach (var driver in new[] { DriverType.Hardware, DriverType.Warp })
            {
                var status = D3D11.D3D11CreateDevice(
                    null, driver, DeviceCreationFlags.BgraSupport, levels, out var device, out var feature, out var context);
                if (status.Success && device is not null && context is not null)
                {
                    return (device, context, feature, Software: driver == DriverType.Warp);
                }
            }
        }
        finally
        {
            // Adapters are released on every path; the created device keeps its own reference to
            // its adapter.
            foreach (var adapter in adapters)
            {
                adapter.Dispose();
            }
        }
        throw new InvalidOperationException(
            "Aucune carte graphique compatible DirectX 11 n'a été trouvée " +
            "(pilote graphique à installer ou à mettre à jour ?).", failure);
    }

    /// <summary>Noms des cartes graphiques disponibles (hors rasterizer logiciel).</summary>
    public static IReadOnlyList<string> AdapterNames()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            var adapters = EnumerateAdapters(factory);
            var names = adapters
                .Where(adapter => (adapter.Description1.Flags & AdapterFlags.Software) == 0)
                .Select(adapter => adapter.Description1.Description)
                .Distinct()
                .ToList();
            foreach (var adapter in adapters)
            {
                adapter.Dispose();
            }
            return names;
        }
        catch (SharpGenException)
        {
            return [];
        }
    }

    /// <summary>Adaptateurs du système, dans l'ordre préféré de Windows.</summary>
    private static List<IDXGIAdapter1> EnumerateAdapters(IDXGIFactory2 factory)
    {
        var adapters = new List<IDXGIAdapter1>();
        // IDXGIFactory6 orders adapters by high-performance preference; older systems fall back to
        // EnumAdapters1 order.
        using (var factory6 = factory.QueryInterfaceOrNull<IDXGIFactory6>())
        {
            for (uint index = 0; ; index++)
            {
                // Enumeration stops at the first failing index, which is how the end of the list
                // is signalled.
                var status = factory6 is not null
                    ? factory6.EnumAdapterByGpuPreference<IDXGIAdapter1>(index, GpuPreference.HighPerformance, out var adapter)
                    : factory.EnumAdapters1(index, out adapter);
                if (!status.Success || adapter is null)
                {
                    break;
                }
                adapters.Add(adapter);
            }
        }
        return adapters;
    }

    public static Format ColorFormat => BackBufferFormat;
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public FeatureLevel FeatureLevel { get; }
    public string AdapterName { get; }

    /// <summary>Resizes the swap chain; re-creates the back buffer and depth views.</summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == Width && height == Height)
        {
            return;
        }

        Width = width;
        Height = height;
        // All views onto the back buffer must be unbound and released before ResizeBuffers,
        // otherwise it fails.
        Context.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
        _backBufferView?.Dispose();
        _backBufferView = null;
        // The depth buffer and both copies are sized from Width and Height, so they are released
        // here; CopyDepth and CopyColor recreate their copies lazily.
        DisposeDepthBuffer();

        // A lost device can't resize; the caller detects it afterwards.
        var status = _swapChain.ResizeBuffers(BackBufferCount, (uint)Width, (uint)Height, BackBufferFormat);
        // When the device is lost, views are left null; BeginFrame or BindBackBuffer must not run
        // until the device is recreated.
        if (status.Failure && IsLost)
        {
            return;
        }
        status.CheckError();

        CreateBackBufferView();
        CreateDepthBuffer();
    }

    public void BeginFrame(Vector4 clearColor)
    {
        Context.OMSetRenderTargets(_backBufferView!, _depthView);
        Context.RSSetViewport(new Viewport(0, 0, Width, Height));
        Context.ClearRenderTargetView(_backBufferView!, new Color4(clearColor));
        // Depth is cleared to 0, so the depth test must be set up for reversed depth (greater is
        // nearer).
        Context.ClearDepthStencilView(
            _depthView!, DepthStencilClearFlags.Depth, 0.0f, 0);
    }

    /// <summary>Copie le back buffer courant dans une texture pour les passes de post-traitement.</summary>
    public void CopyBackBuffer(ID3D11Texture2D destination)
    {
        using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        Context.CopyResource(destination, backBuffer);
    }

    /// <summary>Binds the swap-chain back buffer as the render target.</summary>
    public void BindBackBuffer()
    {
        Context.OMSetRenderTargets(_backBufferView!, _depthView);
        Context.RSSetViewport(new Viewport(0, 0, Width, Height));
    }

    /// <summary>Restreint le rendu à une zone de la cible courante.</summary>
    public void SetViewport(int x, int y, int width, int height)
    {
        Context.RSSetViewport(new Viewport(x, y, width, height));
    }

    /// <summary>Swap chain indépendante pour une autre fenêtre, sur le device partagé.</summary>
    public WindowSwapChain CreateWindowSwapChain(nint window, int width, int height)
    {
        return new WindowSwapChain(Device, Context, _factory, window, width, height);
    }

    public void Present(bool vsync = true)
    {
        var status = _swapChain.Present(vsync ? 1u : 0u);
        // Occluded ≠ erreur : window in background, no point presenting at full rate.
        IsOccluded = status.Code == StatusOccluded;
    }

    public bool IsOccluded { get; private set; }

    /// <summary>
    /// Mémoire vidéo utilisable, en octets (0 si inconnue) : budget annoncé par le système,
    /// sinon la VRAM dédiée, ou la moitié de la mémoire partagée pour un GPU intégré.
    /// </summary>
    public long VideoMemoryBudget()
    {
        try
        {
            using var dxgiDevice = Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using (var adapter3 = adapter.QueryInterfaceOrNull<IDXGIAdapter3>())
            {
                if (adapter3 is not null)
                {
                    // Segment group Local with node 0 is the budget the system grants this process
                    // for the first GPU node.
                    var budget = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local).Budget;
                    if (budget > 0)
                    {
                        return (long)budget;
                    }
                }
            }

            var description = adapter.Description;
            var dedicated = (long)description.DedicatedVideoMemory;
            // Below 512 MiB of dedicated memory the GPU is treated as integrated, e.g. 128 MiB
            // dedicated with 16 GiB shared gives 8 GiB.
            return dedicated >= 512L * 1024 * 1024
                ? dedicated
                : Math.Max(dedicated, (long)(ulong)description.SharedSystemMemory / 2);
        }
        catch (SharpGenException)
        {
            return 0;
        }
    }

    /// <summary>Dedicated video memory (VRAM) of the GPU, in bytes (0 if unknown).</summary>
    public long DedicatedVideoMemory()
    {
        try
        {
            using var dxgiDevice = Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            return (long)adapter.Description.DedicatedVideoMemory;
        }
        catch (SharpGenException)
        {
            return 0;
        }
    }

    /// <summary>True when the driver or GPU has removed the device (TDR, driver update).</summary>
    public bool IsLost => Device.DeviceRemovedReason.Failure;

    /// <summary>Human-readable reason the device was removed.</summary>
    public string LostReason
    {
        get
        {
            var code = Device.DeviceRemovedReason;
            // Codes are compared as uint because the HRESULT constants are negative ints.
            var name = (uint)code.Code switch
            {
                unchecked((uint)DxgiErrorDeviceRemoved) => "la carte graphique a été retirée ou son pilote mis à jour (DXGI_ERROR_DEVICE_REMOVED)",
                unchecked((uint)DxgiErrorDeviceHung) => "la carte graphique ne répondait plus (DXGI_ERROR_DEVICE_HUNG)",
                unchecked((uint)DxgiErrorDeviceReset) => "la carte graphique a été réinitialisée (DXGI_ERROR_DEVICE_RESET)",
                unchecked((uint)DxgiErrorDriverInternalError) => "erreur interne du pilote graphique (DXGI_ERROR_DRIVER_INTERNAL_ERROR)",
                _ => "erreur de la carte graphique",
            };
            return $"{name}, code 0x{(uint)code.Code:X8}";
        }
    }

    private void CreateBackBufferView()
    {
        using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _backBufferView = Device.CreateRenderTargetView(backBuffer);
    }

    private void CreateDepthBuffer()
    {
        _depthTexture = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = DepthStorageFormat,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil,
        });
        _depthView = Device.CreateDepthStencilView(
            _depthTexture,
            new DepthStencilViewDescription(DepthStencilViewDimension.Texture2D, DepthFormat));
    }

    /// <summary>
    /// Copie le depth buffer dans une texture échantillonnable (occlusion ambiante
    /// et réflexions espace-écran) et retourne sa vue de shader. Doit être appelé
    /// hors du pass opaque, entre deux passes, le buffer étant alors dessiné.
    /// </summary>
    public ID3D11ShaderResourceView CopyDepth()
    {
        if (_depthCopy is null)
        {
            _depthCopy = Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Width,
                Height = (uint)Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = DepthStorageFormat,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
            });
            _depthCopyView = Device.CreateShaderResourceView(
                _depthCopy,
                new ShaderResourceViewDescription(_depthCopy, Vortice.Direct3D.ShaderResourceViewDimension.Texture2D, Format.R32_Float));
        }

        // The copy has the same typeless format and size as the depth texture, which CopyResource
        // requires; both are recreated together on resize.
        Context.CopyResource(_depthCopy, _depthTexture!);
        return _depthCopyView!;
    }

    /// <summary>Copie le back buffer (opaque résolu) dans une texture partageable avec les shaders.</summary>
    public ID3D11ShaderResourceView CopyColor()
    {
        if (_colorCopy is null)
        {
            _colorCopy = Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Width,
                Height = (uint)Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = BackBufferFormat,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
            });
            _colorCopyView = Device.CreateShaderResourceView(_colorCopy);
        }

        // The colour copy uses the back-buffer format and size so CopyResource can copy whole.
        CopyBackBuffer(_colorCopy);
        return _colorCopyView!;
    }

    private void DisposeDepthBuffer()
    {
        // The copies are released together with the depth buffer because they share its
        // dimensions.
        _colorCopyView?.Dispose();
        _colorCopyView = null;
        _colorCopy?.Dispose();
        _colorCopy = null;
        _depthCopyView?.Dispose();
        _depthCopyView = null;
        _depthCopy?.Dispose();
        _depthCopy = null;
        _depthView?.Dispose();
        _depthView = null;
        _depthTexture?.Dispose();
        _depthTexture = null;
    }

    public void Dispose()
    {
        // State is cleared and flushed before releasing resources so the context holds no bindings
        // to them.
        Context.ClearState();
        Context.Flush();
        _backBufferView?.Dispose();
        DisposeDepthBuffer();
        _swapChain.Dispose();
        DisposeComposition();
        Context.Dispose();
        Device.Dispose();
        _factory.Dispose();
    }
}
