/*
 * Owns a two-buffer DXGI swap chain for a window handle and a render target view of back buffer 0,
 * using the device and context it is given. A frame is Begin, which binds and clears the view,
 * then the caller's drawing, then Present. Resize drops the view and recreates it after resizing;
 * while no view exists Begin does nothing.
 */
using System;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static NodeRunner.Render.GraphicsDevice;

namespace NodeRunner.Render
{
    public sealed class WindowSwapChain : IDisposable
    {
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        private readonly IDXGISwapChain1 _swapChain;
        private ID3D11RenderTargetView? _view;
        public int Width { get; private set; }
        public int Height { get; private set; }

        internal WindowSwapChain(ID3D11Device device, ID3D11DeviceContext context, IDXGIFactory2 factory, IntPtr window, int width, int height)
        {
            _device = device;
            _context = context;
            // Sizes are kept at least 1 here and in Resize, so a zero-size window still gets a
            // valid buffer size.
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
            var description = new SwapChainDescription1
            {
                Width = (uint)Width,
                Height = (uint)Height,
                Format = ColorFormat,
                BufferCount = 2,
                BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0),
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore
            };
            // Flip-discard is tried first; if creation throws, the Discard effect is used with the
            // same description.
            try
            {
                _swapChain = factory.CreateSwapChainForHwnd(device, window, description);
            }
            catch (SharpGen.Runtime.SharpGenException)
            {
                description.SwapEffect = SwapEffect.Discard;
                _swapChain = factory.CreateSwapChainForHwnd(device, window, description);
            }
            // Stops DXGI from toggling fullscreen on Alt+Enter for this window.
            factory.MakeWindowAssociation(window, WindowAssociationFlags.IgnoreAltEnter);
            CreateView();
        }

        public void Resize(int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            if (width == Width && height == Height) return;
            Width = width;
            Height = height;
            // ResizeBuffers needs no outstanding references to the back buffer, so the view is
            // unbound and released first.
            _context.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
            _view?.Dispose();
            _view = null;
            // Width and Height already hold the new size, so after a failure _view stays null and
            // later calls with that size return early.
            if (_swapChain.ResizeBuffers(2, (uint)Width, (uint)Height, ColorFormat, SwapChainFlags.None).Failure)
                return;
            CreateView();
        }

        public void Begin(Vector4 clearColor)
        {
            if (_view is null) return;
            _context.OMSetRenderTargets(_view, null);
            _context.RSSetViewport(new Viewport(Width, Height));
            _context.ClearRenderTargetView(_view, new Color4(clearColor));
        }

        /// <summary>
        /// Sync interval 0 presents without waiting for vertical blank.
        /// </summary>
        public void Present() => _swapChain.Present(0, PresentFlags.None);

        private void CreateView()
        {
            // The texture reference is released at scope end; the view keeps its own.
            using var texture = _swapChain.GetBuffer<ID3D11Texture2D>(0);
            _view = _device.CreateRenderTargetView(texture);
        }

        public void Dispose()
        {
            _view?.Dispose();
            _swapChain.Dispose();
        }
    }
}
