/*
 * Draws ImGui's per-frame geometry with Direct3D 11 into whatever render target the caller has
 * bound. The constructor compiles the shaders, builds the fixed pipeline state objects, uploads
 * the font atlas and registers its view. Each Render call grows the shared buffers if needed,
 * copies every draw list into one vertex buffer and one index buffer, and writes an orthographic
 * projection into the constant buffer. It then binds the pipeline and walks the commands, setting
 * a scissor rectangle and a texture before each indexed draw. Textures are looked up by an nint
 * id, which is the view's native pointer and which ImGui hands back as each command's TextureId.
 */
using System.Numerics;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using ImGuiNET;

namespace NodeRunner.Render;

/// <summary>
/// ImGui's stock Direct3D 11 renderer, ported into NodeRunner.Render. It draws into
/// whatever render target is bound when Render is called, so the caller owns the
/// swap chain and the frame lifecycle; this class owns only its GPU objects.
/// </summary>
public sealed class ImGuiRenderer : IDisposable
{
    /// <summary>
    /// The vertex shader maps pixel-space positions through the projection and passes colour and uv
    /// through, and the pixel shader multiplies the vertex colour by the sampled texel; the
    /// entry-point names must match the ones passed to the compiler in CreateDeviceObjects.
    /// </summary>
    private const string ShaderSource = @"
cbuffer Constants : register(b0) { float4x4 ProjectionMatrix; };
struct VS_INPUT  { float2 pos : POSITION; float4 col : COLOR0; float2 uv : TEXCOORD0; };
struct PS_INPUT  { float4 pos : SV_POSITION; float4 col : COLOR0; float2 uv : TEXCOORD0; };
sampler sampler0 : register(s0);
Texture2D texture0 : register(t0);

PS_INPUT VS(VS_INPUT input)
{
    PS_INPUT output;
    output.pos = mul(ProjectionMatrix, float4(input.pos.xy, 0.0f, 1.0f));
    output.col = input.col;
    output.uv  = input.uv;
    return output;
}

float4 PS(PS_INPUT input) : SV_Target
{
    return input.col * texture0.Sample(sampler0, input.uv);
}";

    /// <summary>
    /// The device and context are borrowed from the caller: Dispose releases only the objects
    /// created here, never these two.
    /// </summary>
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;

    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11InputLayout? _inputLayout;
    private ID3D11Buffer? _constantBuffer;
    private ID3D11BlendState? _blendState;
    private ID3D11RasterizerState? _rasterizerState;
    private ID3D11DepthStencilState? _depthStencilState;
    private ID3D11SamplerState? _fontSampler;
    private ID3D11ShaderResourceView? _fontTextureView;
    private ID3D11Buffer? _vertexBuffer;
    private ID3D11Buffer? _indexBuffer;

    /// <summary>
    /// Capacities are counted in vertices and indices, not bytes; the first EnsureBufferSizes call
    /// finds the buffers null and recomputes both from that frame's counts plus headroom.
    /// </summary>
    private int _vertexBufferSize = 5000;
    private int _indexBufferSize = 10000;
    /// <summary>
    /// Maps an id, which is a view's native pointer, to the view bound when a command carries that
    /// TextureId.
    /// </summary>
    private readonly Dictionary<nint, ID3D11ShaderResourceView> _textures = new();

    public ImGuiRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;

        ImGuiIOPtr io = ImGui.GetIO();
        // Tells ImGui that commands may carry a VtxOffset, which Render adds to the base vertex so
        // 16-bit indices can address large lists.
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset;

        CreateDeviceObjects();
        CreateFontTexture();
    }

    /// <summary>
    /// Records the ImGui draw lists into the device context. Callers must have bound a
    /// valid render target first — it is read from the context, not passed in.
    /// </summary>
    public unsafe void Render(ImDrawDataPtr drawData)
    {
        // A zero-size display, such as a minimised window, would make r - l or t - b zero in the
        // projection, so nothing is drawn at all.
        if (drawData.DisplaySize.X <= 0f || drawData.DisplaySize.Y <= 0f
            || drawData.CmdListsCount == 0)
        {
            return;
        }

        // Sizing must come before the upload, which maps these buffers, and the state setup must
        // come after it because it binds whichever buffers now exist.
        EnsureBufferSizes(drawData.TotalVtxCount, drawData.TotalIdxCount);
        UploadGeometry(drawData);
        SetupRenderState(drawData);

        // All lists are packed end to end in one buffer, while each command's offsets are local to
        // its own list, so these running totals rebase them.
        int globalVtxOffset = 0;
        int globalIdxOffset = 0;
        Vector2 clipOff = drawData.DisplayPos;
        Vector2 clipScale = drawData.FramebufferScale;

        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            ImDrawListPtr cmdList = drawData.CmdListsRange[n];
            for (int i = 0; i < cmdList.CmdBuffer.Size; i++)
            {
                ImDrawCmdPtr cmd = cmdList.CmdBuffer[i];
                if (cmd.UserCallback != IntPtr.Zero)
                {
                    continue;
                }

                // Clip rectangles arrive in display coordinates and are turned into framebuffer
                // pixels: ClipRect (100,50,300,200) with DisplayPos (0,0) and scale (2,2) gives a
                // scissor at (200,100) that is 400 wide and 300 high.
                var clip = new Vector2(cmd.ClipRect.X - clipOff.X, cmd.ClipRect.Y - clipOff.Y) * clipScale;
                var clipMax = new Vector2(cmd.ClipRect.Z - clipOff.X, cmd.ClipRect.W - clipOff.Y) * clipScale;
                if (clipMax.X <= clip.X || clipMax.Y <= clip.Y)
                {
                    continue;
                }

                // The casts truncate toward zero, so fractional edges round down to whole pixels.
                int left = (int)clip.X, top = (int)clip.Y;
                _context.RSSetScissorRect(left, top,
                    (int)clipMax.X - left, (int)clipMax.Y - top);

                // An id with no registered view leaves slot 0 holding whatever view was bound
                // last.
                if (_textures.TryGetValue(cmd.TextureId, out ID3D11ShaderResourceView? srv))
                {
                    _context.PSSetShaderResource(0, srv);
                }

                _context.DrawIndexed(cmd.ElemCount, (uint)(cmd.IdxOffset + globalIdxOffset),
                    (int)(cmd.VtxOffset + globalVtxOffset));
            }

            // Advance by this list's full sizes, which is exactly how far UploadGeometry moved its
            // copy pointers.
            globalIdxOffset += cmdList.IdxBuffer.Size;
            globalVtxOffset += cmdList.VtxBuffer.Size;
        }
    }

    /// <summary>
    /// Registers a shader-resource view for ImGui to draw with, and returns its id.
    /// The renderer does not keep the view alive, so register a view you also keep alive.
    /// </summary>
    public nint RegisterTexture(ID3D11ShaderResourceView view)
    {
        // The same view always yields the same id, so registering it twice just overwrites its
        // entry.
        nint id = view.NativePointer;
        _textures[id] = view;
        return id;
    }

    /// <summary>Replaces the view behind an id — for example after the render canvas resizes.</summary>
    public void SetTexture(nint id, ID3D11ShaderResourceView? view)
    {
        // A null view removes the id, so commands using it fall back to whatever view is already
        // bound.
        if (view is null)
        {
            _textures.Remove(id);
            return;
        }

        _textures[id] = view;
    }

    public void UnregisterTexture(nint id) => _textures.Remove(id);

    /// <summary>Registers a <see cref="GpuTexture"/>'s view for drawing, and returns its id.</summary>
    public nint RegisterTexture(GpuTexture texture) => RegisterTexture(texture.View);

    private unsafe void EnsureBufferSizes(int vertexCount, int indexCount)
    {
        // The buffer is recreated only when it is missing or too small, and never shrinks. For
        // example, 7000 vertices against a capacity of 5000 gives 12000 slots, or 240000 bytes at
        // ImGui.NET's 20-byte ImDrawVert.
        if (_vertexBuffer is null || _vertexBufferSize < vertexCount)
        {
            _vertexBuffer?.Dispose();
            _vertexBufferSize = vertexCount + 5000;
#pragma warning disable IDISP014
            _vertexBuffer = _device.CreateBuffer(
                new BufferDescription((uint)(_vertexBufferSize * sizeof(ImDrawVert)),
                    BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
#pragma warning restore IDISP014
        }

        // Indices are 16-bit, which matches the R16_UInt format bound in SetupRenderState.
        if (_indexBuffer is null || _indexBufferSize < indexCount)
        {
            _indexBuffer?.Dispose();
            _indexBufferSize = indexCount + 10000;
#pragma warning disable IDISP014
            _indexBuffer = _device.CreateBuffer(
                new BufferDescription((uint)(_indexBufferSize * sizeof(ushort)),
                    BindFlags.IndexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
#pragma warning restore IDISP014
        }
    }

    private unsafe void UploadGeometry(ImDrawDataPtr drawData)
    {
        // WriteDiscard hands back fresh memory, so the CPU does not wait on a GPU still reading
        // the previous frame; it requires the Dynamic and CPU-write buffers created above.
        MappedSubresource vtx = _context.Map(_vertexBuffer, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        MappedSubresource idx = _context.Map(_indexBuffer, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);

        ImDrawVert* vbPtr = (ImDrawVert*)vtx.DataPointer;
        ushort* ibPtr = (ushort*)idx.DataPointer;

        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            ImDrawListPtr cmdList = drawData.CmdListsRange[n];
            int vtxBytes = cmdList.VtxBuffer.Size * sizeof(ImDrawVert);
            int idxBytes = cmdList.IdxBuffer.Size * sizeof(ushort);
            // Each list's vertices and indices land directly after the previous list's, in the
            // same order Render walks them.
            System.Runtime.CompilerServices.Unsafe.CopyBlockUnaligned(vbPtr, (void*)cmdList.VtxBuffer.Data, (uint)vtxBytes);
            System.Runtime.CompilerServices.Unsafe.CopyBlockUnaligned(ibPtr, (void*)cmdList.IdxBuffer.Data, (uint)idxBytes);
            vbPtr += cmdList.VtxBuffer.Size;
            ibPtr += cmdList.IdxBuffer.Size;
        }

        _context.Unmap(_vertexBuffer, 0);
        _context.Unmap(_indexBuffer, 0);

        float l = drawData.DisplayPos.X, r = drawData.DisplayPos.X + drawData.DisplaySize.X;
        float t = drawData.DisplayPos.Y, b = drawData.DisplayPos.Y + drawData.DisplaySize.Y;

        // An orthographic map from display pixels to clip space. With l=0, r=1280, t=0 and b=720,
        // x=0 maps to -1 and x=1280 to 1, while y=0 maps to 1 and y=720 to -1, which puts the top
        // of the screen at the top. The translation sits in the fourth row as System.Numerics
        // stores it, and HLSL's default column-major packing reads it transposed, matching
        // mul(ProjectionMatrix, v).
        var projection = new Matrix4x4(
             2f / (r - l),       0f,                 0f, 0f,
             0f,                 2f / (t - b),       0f, 0f,
             0f,                 0f,                 0.5f, 0f,
             (r + l) / (l - r),  (t + b) / (b - t),  0.5f, 1f);

        MappedSubresource cb = _context.Map(_constantBuffer, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        System.Runtime.CompilerServices.Unsafe.Write(cb.DataPointer.ToPointer(), projection);
        _context.Unmap(_constantBuffer, 0);
    }

    private unsafe void SetupRenderState(ImDrawDataPtr drawData)
    {
        // The viewport covers the framebuffer in physical pixels, so DisplaySize (640,360) at
        // scale 2 gives 1280 by 720.
        Vector2 fbSize = drawData.DisplaySize * drawData.FramebufferScale;

        _context.RSSetViewport(new Viewport(0f, 0f, fbSize.X, fbSize.Y));

        _context.IASetInputLayout(_inputLayout!);
        _context.IASetVertexBuffer(0, _vertexBuffer, (uint)sizeof(ImDrawVert), 0);
        _context.IASetIndexBuffer(_indexBuffer, Format.R16_UInt, 0);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

        _context.VSSetShader(_vertexShader!);
        _context.VSSetConstantBuffer(0, _constantBuffer!);
        _context.PSSetShader(_pixelShader!);
        _context.PSSetSampler(0, _fontSampler!);
        // Other stages are unbound so that shaders left bound by the caller's rendering cannot
        // alter ImGui's draws.
        _context.GSSetShader(null!);
        _context.HSSetShader(null!);
        _context.DSSetShader(null!);
        _context.CSSetShader(null!);

        // The blend factor is unused because none of the blend modes refer to it.
        _context.OMSetBlendState(_blendState!, new Color4(0f, 0f, 0f, 0f));
        _context.OMSetDepthStencilState(_depthStencilState!);
        _context.RSSetState(_rasterizerState!);
    }

    private unsafe void CreateDeviceObjects()
    {
        ReadOnlyMemory<byte> vsBytecode = Compiler.Compile(ShaderSource, "VS", "imgui", "vs_4_0");
        ReadOnlyMemory<byte> psBytecode = Compiler.Compile(ShaderSource, "PS", "imgui", "ps_4_0");

        _vertexShader = _device.CreateVertexShader(vsBytecode.Span);
        _pixelShader = _device.CreatePixelShader(psBytecode.Span);

        // Offsets follow ImDrawVert's layout of position, then uv, then a packed colour: 0, 8 and
        // 16 bytes.
        var inputElements = new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 16, 0),
        };

#pragma warning disable IDISP014
        _inputLayout = _device.CreateInputLayout(inputElements, vsBytecode.Span);

        _constantBuffer = _device.CreateBuffer(new BufferDescription(
            (uint)sizeof(Matrix4x4),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write));

        var blend = new BlendDescription
        {
            AlphaToCoverageEnable = false,
            IndependentBlendEnable = false,
        };
        // Straight alpha blending: a red source at alpha 0.5 over blue gives half red plus half
        // blue. Destination alpha accumulates as srcA + dstA*(1-srcA).
        blend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };

        _blendState = _device.CreateBlendState(blend);

        // ScissorEnable must be on or RSSetScissorRect has no effect, and culling is off so
        // triangles draw regardless of their winding.
        _rasterizerState = _device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
            ScissorEnable = true,
            DepthClipEnable = true,
        });

        // Depth testing is off, so UI triangles always draw in submission order over anything
        // already in the target.
        _depthStencilState = _device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = false,
            DepthWriteMask = DepthWriteMask.All,
            DepthFunc = ComparisonFunction.Always,
            StencilEnable = false,
        });

        _fontSampler = _device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Wrap,
            AddressV = TextureAddressMode.Wrap,
            AddressW = TextureAddressMode.Wrap,
            ComparisonFunc = ComparisonFunction.Always,
            MaxLOD = float.MaxValue,
        });
#pragma warning restore IDISP014
    }

    /// <summary>
    /// Rebuilds the font atlas texture and registers the new view as the atlas's texture id.
    /// </summary>
    public void RebuildFontTexture()
    {
        // The old id must be removed before its view is disposed, since the id is that view's
        // pointer and the new view gets a different one.
        UnregisterTexture(_fontTextureView!.NativePointer);
        _fontTextureView!.Dispose();
        CreateFontTexture();
    }

    private void CreateFontTexture()
    {
        ImGuiIOPtr io = ImGui.GetIO();
        ImFontAtlasPtr fonts = io.Fonts;
        // ImGui builds the atlas here if it has no pixel data, so this still works after
        // ClearTexData.
        fonts.GetTexDataAsRGBA32(out nint pixels, out int width, out int height, out int bytesPerPixel);

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
        };

        // Row pitch is in bytes: a 512-pixel-wide atlas at 4 bytes per pixel has rows of 2048
        // bytes.
        var subResource = new SubresourceData(pixels, (uint)(width * bytesPerPixel));

        using ID3D11Texture2D texture = _device.CreateTexture2D(desc, new[] { subResource });

        // The view holds its own reference to the texture, so the texture local can be released at
        // the end of the method.
        _fontTextureView = _device.CreateShaderResourceView(texture, new ShaderResourceViewDescription
        {
            Format = desc.Format,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView
            {
                MipLevels = 1,
                MostDetailedMip = 0,
            },
        });

        // ImGui now reports this id on every glyph draw, and its CPU copy of the pixels is freed
        // because the GPU texture holds them.
        fonts.SetTexID(RegisterTexture(_fontTextureView));
        fonts.ClearTexData();
    }

    public void Dispose()
    {
        // Registered views are only forgotten here, not disposed, since the caller owns them; the
        // font view is the one view this class owns and releases.
        _textures.Clear();
        _vertexBuffer?.Dispose();
        _indexBuffer?.Dispose();
        _fontTextureView?.Dispose();
        _fontSampler?.Dispose();
        _depthStencilState?.Dispose();
        _rasterizerState?.Dispose();
        _blendState?.Dispose();
        _constantBuffer?.Dispose();
        _inputLayout?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
    }
}
