/*
 * Changes pixels of whatever render target is bound by drawing one generated triangle, clipped to
 * a rectangle through the viewport. MakeOpaque sets alpha to 1 inside a rectangle, and Fade scales
 * every channel outside it by an opacity. Both go through Bind, which sets shaders and state on
 * the shared context, and then Fill. The viewport and state they set are left in place afterwards.
 */
using System;
using System.Numerics;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;
using Vortice.Mathematics;

namespace NodeRunner.Render
{
    public sealed class WindowAlpha : IDisposable
    {
        /// <summary>
        /// VS builds a triangle from SV_VertexID alone: ids 0, 1, 2 give clip positions (-1,1),
        /// (3,1), (-1,-3), which cover the whole viewport. PS outputs black with alpha 1.
        /// </summary>
        private const string ShaderSource = @"float4 VS(uint id : SV_VertexID) : SV_Position
{
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}

float4 PS() : SV_Target { return float4(0, 0, 0, 1); }";

        private readonly ID3D11DeviceContext _context;
        private readonly ID3D11VertexShader _vertexShader;
        private readonly ID3D11PixelShader _pixelShader;
        private readonly ID3D11BlendState _opaqueBlend;
        private readonly ID3D11BlendState _fadeBlend;
        private readonly ID3D11RasterizerState _rasterizerState;
        private readonly ID3D11DepthStencilState _depthState;

        public WindowAlpha(ID3D11Device device, ID3D11DeviceContext context)
        {
            _context = context;
            _vertexShader = device.CreateVertexShader(Compiler.Compile(ShaderSource, "VS", "window_alpha", "vs_4_0").Span);
            _pixelShader = device.CreatePixelShader(Compiler.Compile(ShaderSource, "PS", "window_alpha", "ps_4_0").Span);

            var opaqueBlend = new BlendDescription();
            // Blending is off and only alpha is written, so the shader's alpha 1 replaces
            // destination alpha while RGB is kept.
            opaqueBlend.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = false,
                SourceBlend = Blend.One,
                DestinationBlend = Blend.Zero,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.Zero,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.Alpha
            };
            _opaqueBlend = device.CreateBlendState(opaqueBlend);

            var fadeBlend = new BlendDescription();
            // Source Zero plus destination BlendFactor gives destination times the factor on every
            // channel, ignoring the shader output; opacity 0.25 turns 0.8 into 0.2.
            fadeBlend.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = Blend.Zero,
                DestinationBlend = Blend.BlendFactor,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.Zero,
                DestinationBlendAlpha = Blend.BlendFactor,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All
            };
            _fadeBlend = device.CreateBlendState(fadeBlend);
            _rasterizerState = device.CreateRasterizerState(new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
                ScissorEnable = false,
                DepthClipEnable = true
            });
            // Depth testing is off so the fills are never rejected by depth.
            _depthState = device.CreateDepthStencilState(DepthStencilDescription.None);
        }

        public void MakeOpaque(int x, int y, int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            Bind(_opaqueBlend, 1);
            Fill(x, y, width, height);
        }

        public void Fade(int targetWidth, int targetHeight, int x, int y, int width, int height, float opacity)
        {
            Bind(_fadeBlend, opacity);
            int right = x + Math.Max(width, 0);
            int bottom = y + Math.Max(height, 0);
            if (width <= 0 || height <= 0)
            {
                // An empty rectangle leaves no hole, so the whole target is faded.
                Fill(0, 0, targetWidth, targetHeight);
                return;
            }

            // Bands above, below, left and right of the rectangle: a 100x80 target with rectangle
            // (10,20,30,40) gives (0,0,100,20), (0,60,100,20), (0,20,10,40) and (40,20,60,40).
            // Bands of no size, as when the rectangle touches an edge, are skipped by Fill.
            Fill(0, 0, targetWidth, y);
            Fill(0, bottom, targetWidth, targetHeight - bottom);
            Fill(0, y, x, height);
            Fill(right, y, targetWidth - right, height);
        }

        private void Bind(ID3D11BlendState blend, float factor)
        {
            // No input layout is needed because positions come from the vertex id.
            _context.IASetInputLayout(null);
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _context.VSSetShader(_vertexShader);
            _context.PSSetShader(_pixelShader);
            // The factor goes to all four channels, but only the fade state reads it, since the
            // opaque state has blending off.
            _context.OMSetBlendState(blend, new Color4(factor, factor, factor, factor));
            _context.OMSetDepthStencilState(_depthState);
            _context.RSSetState(_rasterizerState);
        }

        private void Fill(int x, int y, int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            // The viewport maps the full-screen triangle onto just this rectangle.
            _context.RSSetViewport(new Viewport(x, y, width, height));
            _context.Draw(3, 0);
        }

        public void Dispose()
        {
            _vertexShader.Dispose();
            _pixelShader.Dispose();
            _opaqueBlend.Dispose();
            _fadeBlend.Dispose();
            _rasterizerState.Dispose();
            _depthState.Dispose();
        }
    }
}
