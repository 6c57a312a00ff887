using System.Numerics;
using System.Runtime.InteropServices;
using WelreTo.Core.Scenes;
using WelreTo.Core.Splats;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Rendering;

/// <summary>
/// Gaussian splats drawn as quads — <i>billboard</i> instancing.
///
/// Every splat is a flat ellipse, so the cloud is drawn with a single call of two
/// triangles per splat and the vertex shader places each corner in view space.
/// </summary>
public sealed class SplatRenderer : IDisposable
{
    /// <summary>One cloud, resident on the GPU.</summary>
    private sealed class GpuCloud
    {
        public SplatCloud Cloud = null!;

        /// <summary>The splat data itself: <b>four</b> float4 per splat, so the shader
        /// fetches it with exactly four <c>Load()</c> calls and never ALU-unpacks one.
        ///
        /// <table>
        ///   <tr><th>float4</th><th>x</th><th>y</th><th>z</th><th>w</th></tr>
        ///   <tr><td>0</td><td>pos.x</td><td>pos.y</td><td>pos.z</td><td>colour.a</td></tr>
        ///   <tr><td>1</td><td>colour.r</td><td>colour.g</td><td>colour.b</td><td>—</td></tr>
        ///   <tr><td>2</td><td>xx</td><td>xy</td><td>xz</td><td>yy</td></tr>
        ///   <tr><td>3</td><td>yz</td><td>zz</td><td>—</td><td>—</td></tr>
        /// </table></summary>
        public Buffer Data = null!;
        public ShaderResourceView Srv = null!;

        /// <summary>The frame this cloud was last drawn in, so <see cref="Trim"/> can
        /// drop clouds that are no longer seen.</summary>
        public int LastFrame;

        /// <summary>One view per way of looking at the cloud, because two viewports or a
        /// preview and a movie clip otherwise fight over one sort.</summary>
        public readonly View[] Views = new View[8];
    }

    /// <summary>The radix sort's output for one camera: which splat to draw first, which
    /// second…</summary>
    private sealed class View
    {
        /// <summary>The index order, here so a large cloud is one buffer and not a fresh
        /// allocation every frame.</summary>
        public Buffer? Index;

        public int Capacity;

        /// <summary>The camera the current order is sorted for — <see cref="Moved"/>
        /// re-sorts once it has moved.</summary>
        public Matrix4x4 SortedFor;

        /// <summary>False until this view has an order at all.</summary>
        public bool HasOrder;

        /// <summary>A re-sort on a worker thread.</summary>
        public Task<uint[]>? Sorting;
        public Matrix4x4 SortingFor;
    }

    private readonly Device device;
    private readonly DeviceContext ctx;
    private readonly VertexShader vs;
    private readonly PixelShader ps;
    private readonly InputLayout layout;
    private readonly Buffer cb;
    private readonly BlendState blend;
    private readonly DepthStencilState depthReadStd, depthReadRev;
    private DepthStencilState depthRead => DepthMode.Reversed ? depthReadRev : depthReadStd;
    private readonly RasterizerState noCull;
    private readonly Dictionary<int, GpuCloud> clouds = [];
    private int frame;
    private long drawnNow;

    /// <summary>Splats drawn in the most recently <i>completed</i> frame.</summary>
    public long Drawn { get; private set; }

    public SplatRenderer(Device device)
    {
        this.device = device;
        ctx = device.ImmediateContext;

        using (var vsB = ShaderLoader.Compile("splat.hlsl", "VSMain", "vs_4_0"))
        using (var psB = ShaderLoader.Compile("splat.hlsl", "PSMain", "ps_4_0"))
        {
            vs = new VertexShader(device, vsB);
            ps = new PixelShader(device, psB);
            // There is no per-vertex data at all: each instance gets one splat index
            // from the sorted order.
            layout = new InputLayout(device, vsB, [
                new InputElement("SPLAT", 0, Format.R32_UInt, 0, 0, InputClassification.PerInstanceData, 1),
            ]);
            cb = new Buffer(device, Marshal.SizeOf<SplatVars>(), ResourceUsage.Default,
                BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        blend = new BlendState(device, new BlendStateDescription
        {
            RenderTarget =
            {
                [0] = new RenderTargetBlendDescription
                {
                    IsBlendEnabled = true,
                    SourceBlend = BlendOption.One,
                    DestinationBlend = BlendOption.InverseSourceAlpha,
                    BlendOperation = BlendOperation.Add,
                    SourceAlphaBlend = BlendOption.One,
                    DestinationAlphaBlend = BlendOption.InverseSourceAlpha,
                    AlphaBlendOperation = BlendOperation.Add,
                    RenderTargetWriteMask = ColorWriteMaskFlags.All,
                },
            },
        });
        // Tested, not written: a splat that is behind WORLD geometry is hidden, but
        // splats do not hide each other — they are sorted. Writing depth here is what
        // puts a hole where the near face of a cloud should be.
        depthReadStd = new DepthStencilState(device, new DepthStencilStateDescription
        {
            IsDepthEnabled = true,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthComparison = Comparison.LessEqual,
        });
        depthReadRev = new DepthStencilState(device, new DepthStencilStateDescription
        {
            IsDepthEnabled = true,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthComparison = Comparison.GreaterEqual,
        });
        noCull = new RasterizerState(device, new RasterizerStateDescription
        {
            CullMode = CullMode.None,
            FillMode = FillMode.Solid,
            IsDepthClipEnabled = true,
            IsScissorEnabled = true,
        });
    }

    /// <summary>Call once at the start of a frame, so any number of viewports sample it.</summary>
    public void BeginFrame()
    {
        Drawn = drawnNow;
        drawnNow = 0;
        frame++;
    }

    // ---------------- Model Loading / Uploading ----------------

    /// <summary>Upload the splat records, once, to a ShaderResourceView.</summary>
    private GpuCloud Get(SceneObject o)
    {
        var c = o.SplatCloud!;
        // Reuses the upload only while the object still holds the same SplatCloud instance; a
        // replaced cloud frees the old buffers, including every view's index buffer.
        if (clouds.TryGetValue(o.Id, out var g) && g.Cloud == c)
            return g;
        if (g != null)
            Free(g);

        g = new GpuCloud { Cloud = c };
        var n = c.Count;
        // Four float4 a splat, each float4 one Load() in the shader. No float16 anywhere.
        var data = new Vector4[n * 4];
        for (var i = 0; i < n; i++)
        {
            data[i * 4 + 0] = new Vector4(c.Pos[i * 3], c.Pos[i * 3 + 1], c.Pos[i * 3 + 2], c.Rgba[i * 4 + 3]);
            data[i * 4 + 1] = new Vector4(c.Rgba[i * 4], c.Rgba[i * 4 + 1], c.Rgba[i * 4 + 2], 0);
            // The covariance's upper half, rebuilt in the shader by symmetry.
            data[i * 4 + 2] = new Vector4(c.Cov[i * 6], c.Cov[i * 6 + 1], c.Cov[i * 6 + 2], c.Cov[i * 6 + 3]);
            data[i * 4 + 3] = new Vector4(c.Cov[i * 6 + 4], c.Cov[i * 6 + 5], 0, 0);
        }
        g.Data = Buffer.Create(device, BindFlags.ShaderResource, data, 0, ResourceUsage.Immutable);
        g.Srv = new ShaderResourceView(device, g.Data, new ShaderResourceViewDescription
        {
            Format = Format.R32G32B32A32_Float,
            Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Buffer,
            Buffer = { FirstElement = 0, ElementCount = n * 4 },
        });
        clouds[o.Id] = g;
        return g;
    }

    private static void Free(GpuCloud g)
    {
        g.Srv?.Dispose();
        g.Data?.Dispose();
        foreach (var v in g.Views)
            v?.Index?.Dispose();
    }

    /// <summary>A radix sort (16 bits) of the splats by depth, back to front.</summary>
    private static uint[] Sort(SplatCloud c, Matrix4x4 worldView)
    {
        // For an empty cloud all arrays are empty and the loops never run; Draw already returns
        // before this for Count 0.
        var n = c.Count;
        var depth = new float[n];
        // The third column of the world-view matrix gives the view-space z of a point for row
        // vectors, which is the sort key.
        var da = worldView.M13; var db = worldView.M23; var dc = worldView.M33; var dd = worldView.M43;
        // MIN and MAX in the same loop, since both read the exact same n values the
        // quantize loop is about to read again.
        float lo = float.MaxValue, hi = float.MinValue;
        var pos = c.Pos;
        for (var i = 0; i < n; i++)
        {
            var d = pos[i * 3] * da + pos[i * 3 + 1] * db + pos[i * 3 + 2] * dc + dd;
            depth[i] = d;
            if (d < lo) lo = d;
            if (d > hi) hi = d;
        }
        // Maps depth into 0..65535; e.g. lo 2, hi 12 gives span 6553.5, so depth 7 becomes key
        // 32767. When every splat has the same depth span is 0 and all keys are 0, avoiding a
        // division by zero.
        var span = hi > lo ? 65535f / (hi - lo) : 0f;
        var count = new int[1 << 16];
        // ushort, not int: half the memory for the keys, written once and read back once.
        var key = new ushort[n];
        for (var i = 0; i < n; i++)
        {
            var b = (int)((depth[i] - lo) * span);
            key[i] = (ushort)b;
            count[b]++;
        }
        var sum = 0;
        // Turns the counts into starting offsets, so the placement pass is a stable counting sort
        // in one pass over 16-bit keys.
        for (var i = 0; i < 1 << 16; i++)
        {
            var t = count[i];
            count[i] = sum;
            sum += t;
        }
        var order = new uint[n];
        for (var i = 0; i < n; i++)
            order[count[key[i]]++] = (uint)i;
        return order;
    }

    /// <summary>Whether the camera has moved far enough that the sorted splats are drawn
    /// in the wrong order: along is the rotation terms of the view matrix, across is how
    /// far the camera has moved along its own forward.</summary>
    private static bool Moved(Matrix4x4 a, Matrix4x4 b)
        => MathF.Abs(a.M13 - b.M13) + MathF.Abs(a.M23 - b.M23) + MathF.Abs(a.M33 - b.M33) > 0.002f
           || MathF.Abs(a.M43 - b.M43) > 0.05f;

    /// <summary>Draw one cloud into the calling viewport — the caller has already bound
    /// a render target, a depth buffer and a viewport <b>of that size</b>.</summary>
    public void Draw(SceneObject o, Matrix4x4 view, Matrix4x4 proj, int viewIndex,
                     float width, float height, bool ortho, float near)
    {
        var cloud = o.SplatCloud;
        // Viewports narrower or shorter than 2 pixels draw nothing and neither upload nor sort.
        if (cloud == null || cloud.Count == 0 || width < 2 || height < 2) return;
        var g = Get(o);
        g.LastFrame = frame;

        var worldView = o.World * view;
        // Each viewport keeps its own order, because they look in different directions.
        // One shared order sorted in two directions at once is worse than no sort: it
        // gives every splat a different wrong position from every camera.
        //
        // Two viewports for one model, or a preview and an export, otherwise take turns
        // re-sorting under each other.
        ref var slot = ref g.Views[viewIndex & 7];
        var v = slot ??= new View();

        // Take the result of a sort that has FINISHED, whether or not the camera is
        // still moving — otherwise an orbit keeps throwing every result away and never
        // draws in order at all.
        if (v.Sorting is { IsCompleted: true })
        {
            // A faulted sort is discarded and its exception not rethrown; the old order stays and
            // a new sort starts on the next movement.
            if (!v.Sorting.IsFaulted)
                Upload(v, v.Sorting.Result, v.SortingFor);
            v.Sorting = null;
        }

        if (!v.HasOrder)
        {
            // First frame for this view: no order at all yet, must sort now.
            Upload(v, Sort(cloud, worldView), worldView);
        }
        else if (v.Sorting == null && Moved(v.SortedFor, worldView))
        {
            // Sort on a worker and keep drawing the old order.
            var wv = worldView;
            v.SortingFor = wv;
            v.Sorting = Task.Run(() => Sort(cloud, wv));
        }

        var look = o.Splat ?? new SplatLook();
        var sv = new SplatVars
        {
            WorldView = worldView,
            Proj = proj,
            Screen = new Vector4(width, height, proj.M11 * width * 0.5f, proj.M22 * height * 0.5f),
            Look = new Vector4(Math.Clamp(look.Size, 0.05f, 10f), Math.Clamp(look.Opacity, 0f, 1f),
                Math.Clamp(look.Brightness, 0f, 5f), ortho ? 1f : 0f),
            Look2 = new Vector4(Math.Clamp(look.MinOpacity, 0f, 1f), look.Crop ? 1f : 0f, MathF.Max(near, .01f), 0),
            CropMin = new Vector4(look.CropMin, 0),
            CropMax = new Vector4(look.CropMax, 0),
        };
        ctx.UpdateSubresource(ref sv, cb);

        ctx.InputAssembler.InputLayout = layout;
        ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
        // Stride 4 is one uint per instance, matching the R32_UInt per-instance SPLAT element;
        // each instance reads the splat index at its sorted position.
        ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(v.Index, 4, 0));

        ctx.VertexShader.Set(vs);
        ctx.VertexShader.SetConstantBuffer(0, cb);
        ctx.VertexShader.SetShaderResource(0, g.Srv);
        ctx.GeometryShader.Set(null);
        ctx.PixelShader.Set(ps);

        ctx.OutputMerger.SetBlendState(blend, new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0));
        ctx.OutputMerger.SetDepthStencilState(depthRead);
        ctx.Rasterizer.State = noCull;

        // Four strip vertices make the two triangles of each quad; cloud.Count instances must not
        // exceed the uploaded order length, which holds because the order is sorted from the same
        // cloud.
        ctx.DrawInstanced(4, cloud.Count, 0, 0);
        ctx.VertexShader.SetShaderResource(0, null);
        drawnNow += cloud.Count;
    }

    /// <summary>Put a sorted order on the GPU.</summary>
    private void Upload(View v, uint[] order, Matrix4x4 sortedFor)
    {
        // The buffer only grows; a smaller order is written into the front of the larger buffer,
        // and only Count instances are drawn.
        if (v.Index == null || v.Capacity < order.Length)
        {
            v.Index?.Dispose();
            v.Capacity = order.Length;
            // At least 4 bytes, since a zero-size buffer cannot be created.
            v.Index = new Buffer(device, Math.Max(4, order.Length * 4), ResourceUsage.Default,
                BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }
        ctx.UpdateSubresource(order, v.Index!);
        v.SortedFor = sortedFor;
        v.HasOrder = true;
    }

    /// <summary>Drop GPU copies of clouds not seen for a while, so deleting a splat
    /// model actually frees its buffer.</summary>
    public void Trim()
    {
        // 600 frames without a draw counts as unseen; ToList snapshots the keys so removal doesn't
        // modify the dictionary during enumeration.
        foreach (var id in clouds.Where(kv => frame - kv.Value.LastFrame > 600).Select(kv => kv.Key).ToList())
        {
            // Free does not wait for a running sort task; its result is simply never read.
            Free(clouds[id]);
            clouds.Remove(id);
        }
    }

    // ---------------- Lifecycle ----------------

    public void Dispose()
    {
        foreach (var g in clouds.Values) Free(g);
        clouds.Clear();
        vs.Dispose(); ps.Dispose(); layout.Dispose(); cb.Dispose();
        blend.Dispose(); depthReadStd.Dispose(); depthReadRev.Dispose(); noCull.Dispose();
    }

    /// <summary>The constant buffer of splat.hlsl, in the order of its cbuffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SplatVars
    {
        public Matrix4x4 WorldView;
        public Matrix4x4 Proj;
        public Vector4 Screen;
        public Vector4 Look;
        public Vector4 Look2;
        public Vector4 CropMin;
        public Vector4 CropMax;
    }
}
