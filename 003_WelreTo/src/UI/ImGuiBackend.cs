/*
 * Draws ImGui output with the host's Direct3D 11 device and feeds WinForms input into ImGui's IO
 * queue. CreateObjects compiles the shaders and builds the fixed pipeline states and the font
 * atlas texture. Render then updates the host cursor, finalises the frame, draws the main draw
 * data into whatever target is bound, and passes the floating viewports to RenderViewports.
 * RenderDrawData is shared by the main window and every viewport window, and it rebinds all the
 * state it uses on each call. Textures reach the shader through integer IDs kept in textures, and
 * every input handler is gated on Live.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImGuiNET;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using WelreTo.Rendering;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace WelreTo.UI;

/// <summary>Embedded ImGui over a host WinForms control, using the app's existing SharpDX device.
/// Panels moved out of the host become floating OS windows.</summary>
public sealed partial class ImGuiBackend : IDisposable
{
    private readonly Device device;
    private readonly DeviceContext ctx;
    /// <summary>
    /// Dynamic geometry buffers grown on demand in RenderDrawData; vbSize and ibSize hold their
    /// capacities in vertices and indices.
    /// </summary>
    private Buffer? vb, ib;
    private VertexShader? vs;
    private PixelShader? ps;
    private InputLayout? layout;
    private Buffer? cb;
    private BlendState? blend;
    private RasterizerState? raster;
    private DepthStencilState? depth;
    private SamplerState? sampler;
    private ShaderResourceView? fontSrv;
    private static nint glyphRanges;
    private Control? host;
    private ImGuiMouseCursor lastCursor;
    /// <summary>
    /// When set, modifier state comes from synCtrl, synShift and synAlt rather than from the key
    /// event, and ForeignMouse checks positions against synMouse.
    /// </summary>
    public static bool SyntheticInput;
    private static bool synCtrl, synShift, synAlt;
    /// <summary>
    /// Holds at most 16 recently posted positions; it is static and guarded by locking on itself.
    /// </summary>
    private static readonly Queue<System.Drawing.Point> synMouse = new();
    private bool disposed;
    /// <summary>
    /// Screen point that ImGui coordinate (0, 0) maps to; the platform callbacks and viewport input
    /// add or subtract it.
    /// </summary>
    private System.Drawing.Point origin;
    private bool originKnown;
    private Control? mainHost;
    private Factory? dxgiFactory;
    private int vbSize, ibSize;
    /// <summary>
    /// Maps ImTextureID to shader view. IDs come from nextTex, which only counts up from 1.
    /// </summary>
    private readonly Dictionary<nint, ShaderResourceView> textures = new();
    private int nextTex = 1;
    private readonly Dictionary<ShaderResourceView, nint> ids = new();   // interned: icon buttons get a stable ID
    /// <summary>
    /// Delegates whose function pointers native code holds; they must live as long as this object.
    /// </summary>
    private readonly List<Delegate> keep = new();
    public ImFontPtr FontBold { get; private set; }
    public ImFontPtr FontLabel { get; private set; }
    public ImFontPtr FontBrand { get; private set; }
    public bool ViewportsOn { get; private set; }

    /// <summary>
    /// The vertex shader places each 2D position with the constant-buffer projection and passes
    /// color and UV through. The pixel shader multiplies the vertex color by the sampled texture.
    /// </summary>
    private const string Hlsl = @"
cbuffer vertexBuffer : register(b0) { float4x4 ProjectionMatrix; };
struct VS_INPUT { float2 pos : POSITION; float2 uv : TEXCOORD0; float4 col : COLOR0; };
struct PS_INPUT { float4 pos : SV_POSITION; float4 col : COLOR0; float2 uv : TEXCOORD0; };
PS_INPUT VSMain(VS_INPUT i) { PS_INPUT o; o.pos = mul(ProjectionMatrix, float4(i.pos.xy, 0, 1)); o.col = i.col; o.uv = i.uv; return o; }
sampler sampler0 : register(s0); Texture2D texture0 : register(t0);
float4 PSMain(PS_INPUT i) : SV_Target { return i.col * texture0.Sample(sampler0, i.uv); }";

    private void CreateObjects()
    {
        using (var vsc = ShaderBytecode.Compile(ShaderLoader.AsciiSource(Hlsl), "VSMain", "vs_4_0"))
        {
            vs = new VertexShader(device, vsc.Bytecode);
            // Offsets 0, 8 and 16 follow ImDrawVert: two floats of position, two floats of UV,
            // then a packed 4-byte RGBA color, 20 bytes per vertex.
            layout = new InputLayout(device, vsc.Bytecode, new[]
            {
                new InputElement("POSITION", 0, Format.R32G32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 8, 0),
                new InputElement("COLOR", 0, Format.R8G8B8A8_UNorm, 16, 0),
            });
        }
        using (var psc = ShaderBytecode.Compile(ShaderLoader.AsciiSource(Hlsl), "PSMain", "ps_4_0")) ps = new PixelShader(device, psc.Bytecode);
        // 64 bytes holds exactly one 4x4 float projection matrix, rewritten on every
        // RenderDrawData call.
        cb = new Buffer(device, 64, ResourceUsage.Dynamic, BindFlags.ConstantBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);

        var bd = new BlendStateDescription();
        // Color uses straight alpha blending. Destination alpha becomes the source alpha plus the
        // existing alpha scaled by one minus source alpha.
        bd.RenderTarget[0] = new RenderTargetBlendDescription
        {
            IsBlendEnabled = true, SourceBlend = BlendOption.SourceAlpha, DestinationBlend = BlendOption.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add, SourceAlphaBlend = BlendOption.One, DestinationAlphaBlend = BlendOption.InverseSourceAlpha,
            AlphaBlendOperation = BlendOperation.Add, RenderTargetWriteMask = ColorWriteMaskFlags.All,
        };
        blend = new BlendState(device, bd);
        // Scissor must be on because each draw command's clip rectangle is applied as a scissor;
        // culling is off so triangles of either winding draw.
        raster = new RasterizerState(device, new RasterizerStateDescription
        {
            FillMode = FillMode.Solid, CullMode = CullMode.None, IsScissorEnabled = true, IsDepthClipEnabled = true,
        });
        depth = new DepthStencilState(device, new DepthStencilStateDescription
        { IsDepthEnabled = false, DepthWriteMask = DepthWriteMask.Zero, DepthComparison = Comparison.Always });
        sampler = new SamplerState(device, new SamplerStateDescription
        {
            Filter = Filter.MinMagMipLinear, AddressU = TextureAddressMode.Wrap, AddressV = TextureAddressMode.Wrap,
            AddressW = TextureAddressMode.Wrap, ComparisonFunction = Comparison.Always,
        });

        var io = ImGui.GetIO();
        // The atlas is read as RGBA at 4 bytes per pixel, hence the row pitch of w * 4.
        io.Fonts.GetTexDataAsRGBA32(out nint pixels, out int w, out int h, out _);
        // The atlas is uploaded once as an immutable texture and registered as a texture ID; its
        // CPU copy is freed after the upload.
        using (var tex = new Texture2D(device, new Texture2DDescription
        {
            Width = w, Height = h, MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
        }, new[] { new DataRectangle(pixels, w * 4) }))
        { fontSrv = new ShaderResourceView(device, tex); io.Fonts.SetTexID(Register(fontSrv)); io.Fonts.ClearTexData(); }
    }

    /// <summary>Register a texture under a new ImTextureID; IdOf interns it to a stable one.</summary>
    public nint Register(ShaderResourceView srv)
    {
        // IDs count up from 1, so 0 never names a registered texture. Each call gives a new ID,
        // even for a view that is already registered.
        nint id = nextTex++;
        textures[id] = srv;
        return id;
    }
    public nint IdOf(ShaderResourceView srv)
    {
        // The first call for a view registers it; later calls return that same ID instead of a new
        // one.
        if (!ids.TryGetValue(srv, out nint id)) ids[srv] = id = Register(srv);
        return id;
    }
    public void Render()
    {
        // Mirror ImGui's desired cursor onto the host.
        ImGuiMouseCursor want = ImGui.GetMouseCursor();
        // The host cursor is only replaced when ImGui's choice changes; any shape not listed falls
        // back to the default arrow.
        if (host != null && want != lastCursor)
        {
            lastCursor = want;
            host.Cursor = want switch
            {
                ImGuiMouseCursor.ResizeEW => Cursors.SizeWE,
                ImGuiMouseCursor.ResizeNS => Cursors.SizeNS,
                ImGuiMouseCursor.ResizeNWSE => Cursors.SizeNWSE,
                ImGuiMouseCursor.ResizeNESW => Cursors.SizeNESW,
                ImGuiMouseCursor.ResizeAll => Cursors.SizeAll,
                ImGuiMouseCursor.TextInput => Cursors.IBeam,
                ImGuiMouseCursor.Hand => Cursors.Hand,
                ImGuiMouseCursor.NotAllowed => Cursors.No,
                _ => Cursors.Default,
            };
        }
        // ImGui.Render finalises the draw data, the main data then goes to the currently bound
        // target, and only after that are floating viewports drawn; RenderViewports restores the
        // main target afterwards.
        ImGui.Render();
        RenderDrawData(ImGui.GetDrawData());
        RenderViewports();
    }

    /// <summary>Draws one ImGui draw data into the currently bound target.</summary>
    private unsafe void RenderDrawData(ImDrawDataPtr dd)
    {
        // Nothing is drawn for missing draw data, an empty frame or a non-positive display width.
        if ((IntPtr)dd.NativePtr == IntPtr.Zero || dd.CmdListsCount == 0 || dd.DisplaySize.X <= 0) return;

        int vtxSize = Marshal.SizeOf<ImDrawVert>();
        // Too-small buffers are recreated with headroom: e.g. 12000 vertices against a capacity of
        // 10000 gives a new buffer for 17000. Indices get 10000 spare.
        if (vb == null || vbSize < dd.TotalVtxCount) { vb?.Dispose(); vbSize = dd.TotalVtxCount + 5000; vb = null; }
        if (ib == null || ibSize < dd.TotalIdxCount) { ib?.Dispose(); ibSize = dd.TotalIdxCount + 10000; ib = null; }
        vb ??= new Buffer(device, vbSize * vtxSize, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
        // Two bytes per index, matching the R16_UInt index format bound below.
        ib ??= new Buffer(device, ibSize * 2, ResourceUsage.Dynamic, BindFlags.IndexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);

        // WriteDiscard hands back fresh memory, so earlier contents the GPU may still read are not
        // overwritten.
        var vbMap = ctx.MapSubresource(vb, 0, MapMode.WriteDiscard, MapFlags.None);
        var ibMap = ctx.MapSubresource(ib, 0, MapMode.WriteDiscard, MapFlags.None);
        unsafe
        {
            byte* vp = (byte*)vbMap.DataPointer, ip = (byte*)ibMap.DataPointer;
            // All command lists are packed back to back into one vertex buffer and one index
            // buffer; the draw loop below finds each list's start from running totals.
            for (int n = 0; n < dd.CmdListsCount; n++)
            {
                var cl = dd.CmdListsRange[n];
                int vb2 = cl.VtxBuffer.Size * vtxSize, ib2 = cl.IdxBuffer.Size * 2;
                System.Buffer.MemoryCopy((void*)cl.VtxBuffer.Data, vp, vb2, vb2);
                System.Buffer.MemoryCopy((void*)cl.IdxBuffer.Data, ip, ib2, ib2);
                vp += vb2; ip += ib2;
            }
        }
        ctx.UnmapSubresource(vb, 0);
        ctx.UnmapSubresource(ib, 0);

        // Build the projection here (in THIS target's pixel size) so every target — main and each
        // floating viewport window — rasterises at its own native resolution.
        float l = dd.DisplayPos.X, r = dd.DisplayPos.X + dd.DisplaySize.X, t = dd.DisplayPos.Y, b = dd.DisplayPos.Y + dd.DisplaySize.Y;
        // Orthographic projection of the display rectangle to clip space with y flipped. E.g.
        // DisplayPos (0, 0) and size (800, 600) send x 0..800 to -1..1 and y 0..600 to 1..-1.
        var proj = new System.Numerics.Matrix4x4(2f / (r - l), 0, 0, 0, 0, 2f / (t - b), 0, 0, 0, 0, 0.5f, 0,
            (r + l) / (l - r), (t + b) / (b - t), 0.5f, 1);
        var cbMap = ctx.MapSubresource(cb!, 0, MapMode.WriteDiscard, MapFlags.None);
        unsafe { *(System.Numerics.Matrix4x4*)cbMap.DataPointer = proj; }
        ctx.UnmapSubresource(cb!, 0);

        // All state the shaders need is rebound on every call, so each target draws the same way
        // whatever was bound before.
        ctx.Rasterizer.SetViewport(0, 0, dd.DisplaySize.X, dd.DisplaySize.Y, 0, 1);
        ctx.InputAssembler.InputLayout = layout;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vb, vtxSize, 0));
        ctx.InputAssembler.SetIndexBuffer(ib, Format.R16_UInt, 0);
        ctx.VertexShader.Set(vs); ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.PixelShader.Set(ps); ctx.PixelShader.SetSampler(0, sampler);
        ctx.GeometryShader.Set(null);
        ctx.OutputMerger.SetBlendState(blend, new RawColor4(0, 0, 0, 0));
        ctx.OutputMerger.SetDepthStencilState(depth);
        ctx.Rasterizer.State = raster;

        // vo and io count the vertices and indices of the lists already drawn, which is where the
        // current list starts in the packed buffers.
        int vo = 0, io = 0;
        for (int n = 0; n < dd.CmdListsCount; n++)
        {
            var cl = dd.CmdListsRange[n];
            for (int c = 0; c < cl.CmdBuffer.Size; c++)
            {
                var cmd = cl.CmdBuffer[c];
                // Commands carrying a user callback are skipped, not invoked.
                if (cmd.UserCallback != IntPtr.Zero) continue;
                // Clip rectangles are in display coordinates; subtracting DisplayPos gives target
                // pixels. E.g. for a viewport at (400, 300), clip x 410 becomes 10.
                ctx.Rasterizer.SetScissorRectangle((int)(cmd.ClipRect.X - l), (int)(cmd.ClipRect.Y - t), (int)(cmd.ClipRect.Z - l), (int)(cmd.ClipRect.W - t));
                // An ID missing from textures leaves the previously bound view in place.
                if (textures.TryGetValue(cmd.TextureId, out var srv)) ctx.PixelShader.SetShaderResource(0, srv);
                // The offsets are summed as long before they are narrowed to int.
                ctx.DrawIndexed((int)cmd.ElemCount, (int)((long)cmd.IdxOffset + io), (int)((long)cmd.VtxOffset + vo));
            }
            vo += cl.VtxBuffer.Size;
            io += cl.IdxBuffer.Size;
        }
    }

    // ---------------- input plumbing (host control) ----------------

    private void Hook(Control c)
    {
        // The host control is the main viewport, so client coordinates go to ImGui unchanged. The
        // position is sent before the button so the press registers where it happened.
        c.MouseDown += (_, e) => { if (!Live) return; int b = Btn(e.Button); if (b >= 0) { ImGui.GetIO().AddMousePosEvent(e.X, e.Y); ImGui.GetIO().AddMouseButtonEvent(b, true); } };
        c.MouseUp += (_, e) => { if (!Live) return; int b = Btn(e.Button); if (b >= 0) { ImGui.GetIO().AddMousePosEvent(e.X, e.Y); ImGui.GetIO().AddMouseButtonEvent(b, false); } };
        c.MouseMove += (_, e) => { if (Live) ImGui.GetIO().AddMousePosEvent(e.X, e.Y); };
        c.MouseWheel += (_, e) => { if (Live) ImGui.GetIO().AddMouseWheelEvent(0, e.Delta / 120f); };
        c.KeyPress += (_, e) => { if (Live) ImGui.GetIO().AddInputCharacter(e.KeyChar); };
        c.KeyDown += (_, e) => { if (Live) Key(e, true); };
        c.KeyUp += (_, e) => { if (Live) Key(e, false); };
        c.LostFocus += (_, __) => { if (Live) ImGui.GetIO().AddFocusEvent(false); };
        c.GotFocus += (_, __) => { if (Live) ImGui.GetIO().AddFocusEvent(true); };
    }
    /// <summary>
    /// Left, right and middle map to ImGui buttons 0, 1 and 2. Anything else, including combined
    /// buttons, gives -1, which the handlers ignore.
    /// </summary>
    private static int Btn(MouseButtons b) => b == MouseButtons.Left ? 0 : b == MouseButtons.Right ? 1 : b == MouseButtons.Middle ? 2 : -1;

    /// <summary>Remembers the last positions of mouse events this app posted itself.</summary>
    public static void PostedMouse(int x, int y)
    {
        lock (synMouse)
        {
            // Posting a 17th position drops the oldest, so only the last 16 are compared.
            synMouse.Enqueue(new System.Drawing.Point(x, y));
            while (synMouse.Count > 16) synMouse.Dequeue();
        }
    }
    /// <summary>True when synthetic input is on and a mouse position is none of the recently posted ones.</summary>
    public static bool ForeignMouse(int x, int y)
    {
        if (!SyntheticInput) return false;
        // While nothing has been posted, no position counts as foreign.
        lock (synMouse) return synMouse.Count > 0 && !synMouse.Contains(new System.Drawing.Point(x, y));
    }
    public static void ReleaseKeys()
    {
        // Without a current context there is no IO to clear.
        if (ImGui.GetCurrentContext() == IntPtr.Zero) return;
        ImGui.GetIO().ClearInputKeys();
        // The tracked modifiers are reset too; otherwise a stale Ctrl would still be reported
        // under SyntheticInput.
        synAlt = synShift = synCtrl = false;
    }
    private static void Key(KeyEventArgs e, bool down)
    {
        var io = ImGui.GetIO();
        // Modifier keys update the tracked flags before they are reported, so a Ctrl press already
        // reports Ctrl as held.
        if (e.KeyCode == Keys.ControlKey) synCtrl = down;
        if (e.KeyCode == Keys.ShiftKey) synShift = down;
        if (e.KeyCode == Keys.Menu) synAlt = down;
        // All three modifier states are sent with every key event, ahead of the key itself.
        io.AddKeyEvent(ImGuiKey.ModCtrl, SyntheticInput ? synCtrl : e.Control);
        io.AddKeyEvent(ImGuiKey.ModShift, SyntheticInput ? synShift : e.Shift);
        io.AddKeyEvent(ImGuiKey.ModAlt, SyntheticInput ? synAlt : e.Alt);
        ImGuiKey k = Map(e.KeyCode);
        if (k != ImGuiKey.None) io.AddKeyEvent(k, down);
    }
    private static ImGuiKey Map(Keys key)
    {
        // This relies on letters, digits, keypad digits and F1 to F12 being contiguous in both
        // enums. E.g. Keys.C is A plus 2, which gives ImGuiKey.C.
        if (key >= Keys.A && key <= Keys.Z) return ImGuiKey.A + (key - Keys.A);
        if (key >= Keys.D0 && key <= Keys.D9) return ImGuiKey._0 + (key - Keys.D0);
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return ImGuiKey.Keypad0 + (key - Keys.NumPad0);
        if (key >= Keys.F1 && key <= Keys.F12) return ImGuiKey.F1 + (key - Keys.F1);
        return key switch
        {
            Keys.Tab => ImGuiKey.Tab,
            Keys.Left => ImGuiKey.LeftArrow,
            Keys.Right => ImGuiKey.RightArrow,
            Keys.Up => ImGuiKey.UpArrow,
            Keys.Down => ImGuiKey.DownArrow,
            Keys.PageUp => ImGuiKey.PageUp,
            Keys.PageDown => ImGuiKey.PageDown,
            Keys.Home => ImGuiKey.Home,
            Keys.End => ImGuiKey.End,
            Keys.Insert => ImGuiKey.Insert,
            Keys.Delete => ImGuiKey.Delete,
            Keys.Back => ImGuiKey.Backspace,
            Keys.Space => ImGuiKey.Space,
            Keys.Enter => ImGuiKey.Enter,
            Keys.Escape => ImGuiKey.Escape,
            Keys.OemMinus => ImGuiKey.Minus,
            Keys.Oemplus => ImGuiKey.Equal,
            Keys.OemPeriod => ImGuiKey.Period,
            Keys.Oemcomma => ImGuiKey.Comma,
            Keys.Subtract => ImGuiKey.KeypadSubtract,
            Keys.Add => ImGuiKey.KeypadAdd,
            Keys.Decimal => ImGuiKey.KeypadDecimal,
            Keys.Oemtilde or Keys.OemQuotes => ImGuiKey.GraveAccent,
            Keys.ShiftKey => ImGuiKey.LeftShift,
            Keys.ControlKey => ImGuiKey.LeftCtrl,
            Keys.Menu => ImGuiKey.LeftAlt,
            _ => ImGuiKey.None,
        };
    }
    /// <summary>
    /// Every input handler checks this, so events that arrive after Dispose or while no context
    /// exists are dropped.
    /// </summary>
    public bool Live => !disposed && ImGui.GetCurrentContext() != IntPtr.Zero;

    public void Dispose()
    {
        // A second call returns at once.
        if (disposed) return;
        disposed = true;
        // Wind down the ImGui platform windows before the device objects and the context go.
        if (ViewportsOn) { try { ImGui.DestroyPlatformWindows(); } catch { } ViewportsOn = false; }
        // Viewport forms and their swap chains are released before the shared pipeline objects,
        // and the context is destroyed last.
        DisposeViewports();
        fontSrv?.Dispose(); sampler?.Dispose(); depth?.Dispose(); raster?.Dispose(); blend?.Dispose();
        cb?.Dispose(); layout?.Dispose(); ps?.Dispose(); vs?.Dispose(); ib?.Dispose(); vb?.Dispose();
        ImGui.DestroyContext();
    }
}
