using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using WelreTo.Core.Mesh;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace WelreTo.Rendering;

/// <summary>
/// Selection outline for the viewport. A stencil prepass stamps the selected meshes, then
/// each mesh is drawn again grown by the ring width, only where the depth and stencil
/// buffers both allow:
///   ring pixel <= scene depth -> visible
///              >  scene depth -> hidden behind geometry
///              on the mesh    -> inside the shape, never drawn
/// </summary>
public sealed class OutlineRenderer : IDisposable
{
	[StructLayout(LayoutKind.Sequential)]
	private struct Vtx {public Vector3 P; public Vector3 N;}
	[StructLayout(LayoutKind.Sequential)]
	private struct Vars
	{
		public Matrix4x4 WVP;
		public Vector4 Colour;
		public Vector4 Params; // x width, yz viewport
	}

	/// <summary>A selected shape. The vertex/index buffers are cached across frames and rebuilt
	/// only when <see cref="Version"/> changes.</summary>
	private sealed class Mesh : IDisposable
	{
		public int Version;
		public Buffer Vb, Ib;
		public int Count;
		public void Dispose() {Vb?.Dispose(); Ib?.Dispose();}
	}

	public readonly record struct Item(
		int Id, int Version, Matrix4x4 World, Func<PolyMesh> Source, Vector4 Colour);

	private readonly Device device;
	private readonly DeviceContext ctx;
	private readonly VertexShader vs;
	private readonly PixelShader ps;
	private readonly InputLayout layout;
	private readonly SharpDX.Direct3D11.Buffer cb;
	private readonly DepthStencilState stamp, ringStd, ringRev;
	private readonly BlendState noColour, alpha;
	private readonly RasterizerState noCull;
	private readonly Dictionary<int, Mesh> meshes = [];

	public OutlineRenderer(Device device)
	{
		this.device = device;
		ctx = device.ImmediateContext;

		// Stencil ops shared by both faces; a failed stencil or depth test keeps the stored value.
		DepthStencilOperationDescription Op(Comparison g, StencilOperation pass) => new()
		{
			Comparison = g, PassOperation = pass, FailOperation = StencilOperation.Keep,
			DepthFailOperation = StencilOperation.Keep,
		};

		using (var bytecode = ShaderLoader.Compile("outline.hlsl", "VSMain", "vs_4_0"))
		{
			vs = new VertexShader(device, bytecode);
			layout = new InputLayout(device, bytecode, new[]
			{
				new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0),
				new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
			});
		}
		using (var bytecode = ShaderLoader.Compile("outline.hlsl", "PSMain", "ps_4_0"))
			ps = new PixelShader(device, bytecode);
		// The constant buffer size is rounded up to a multiple of 16 bytes; Vars is 64 + 16 + 16 =
		// 96 bytes, already a multiple, so it stays 96.
		cb = new Buffer(device, (Marshal.SizeOf<Vars>() + 15) / 16 * 16, ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

		// The prepass renders nothing but the target's own stencil bit.
		var ss = new DepthStencilStateDescription
		{
			IsDepthEnabled = false, DepthComparison = Comparison.Always,
			DepthWriteMask = DepthWriteMask.Zero, IsStencilEnabled = true,
			StencilReadMask = 0xFF, StencilWriteMask = 0xFF,
			FrontFace = Op(Comparison.Always, StencilOperation.Replace),
			BackFace = Op(Comparison.Always, StencilOperation.Replace),
		};
		stamp = new DepthStencilState(device, ss);

		// Stencil reference 1 = the stamped meshes. The ring draws only where the stencil is
		// not 1, i.e. outside them, and only where it is not behind the scene.
		var st = new DepthStencilStateDescription
		{
			DepthComparison = Comparison.LessEqual,
			IsDepthEnabled = true, DepthWriteMask = DepthWriteMask.Zero,
			IsStencilEnabled = true, StencilReadMask = 0xFF, StencilWriteMask = 0x00,
			FrontFace = Op(Comparison.NotEqual, StencilOperation.Keep),
			BackFace = Op(Comparison.NotEqual, StencilOperation.Keep),
		};
		ringStd = new DepthStencilState(device, st);

		// Reverse-Z: the same test with the depth comparison flipped.
		DepthStencilStateDescription rv = st;
		// Only the depth comparison differs; stencil masks and ops stay those of the standard ring
		// state.
		rv.DepthComparison = Comparison.GreaterEqual;
		ringRev = new DepthStencilState(device, rv);

		// The stamp pass writes no colour.
		var noc = BlendStateDescription.Default();
		noc.RenderTarget[0].RenderTargetWriteMask = 0;
		noColour = new BlendState(device, noc);

		var bs = BlendStateDescription.Default();
		bs.RenderTarget[0].IsBlendEnabled = true;
		bs.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
		bs.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
		bs.RenderTarget[0].SourceAlphaBlend = BlendOption.One;
		bs.RenderTarget[0].DestinationAlphaBlend = BlendOption.InverseSourceAlpha;
		alpha = new BlendState(device, bs);

		noCull = new RasterizerState(device, new RasterizerStateDescription
		{
			CullMode = CullMode.None, FillMode = FillMode.Solid, IsDepthClipEnabled = true, IsMultisampleEnabled = true,
			IsScissorEnabled = true,
		});
	}

	private Mesh Get(int id, int version, Func<PolyMesh> source)
	{
		// A cached mesh is reused only when its version matches exactly; any other version
		// rebuilds it and frees the old buffers.
		if (meshes.TryGetValue(id, out var m) && m.Version == version)
			return m;
		m?.Dispose();

		var mesh = source();
		// Area-weighted per-vertex normals from the mesh's own faces, along which the
		// ring pass grows the hull.
		var n = new Vector3[mesh.Verts.Count];
		var idx = new List<int>();
		for (int i = 0; i < mesh.Faces.Count; i++)
		{
			var f = mesh.Faces[i];
			// Faces with fewer than three corners add neither a normal nor triangles.
			if (f.V.Length < 3) continue;
			var fn = mesh.FaceNormal(i);
			foreach (int v in f.V)
				if (v >= 0 && v < n.Length) n[v] += fn;
			foreach (var (a, b, c) in Triangulator.Triangulate(mesh, f))
			{
				idx.Add(f.V[a]); idx.Add(f.V[b]); idx.Add(f.V[c]);
			}
		}

		m = new Mesh {Version = version, Count = idx.Count};
		// A mesh with no triangles gets no buffers and Count 0; Draw filters these out before
		// submitting.
		if (idx.Count > 0)
		{
			var vs = new Vtx[mesh.Verts.Count];
			for (int i = 0; i < vs.Length; i++)
				vs[i] = new Vtx {P = mesh.Verts[i], N = n[i].LengthSquared() > 1e-12f ? Vector3.Normalize(n[i]) : Vector3.Zero};
			m.Vb = Buffer.Create(device, BindFlags.VertexBuffer, vs);
			m.Ib = Buffer.Create(device, BindFlags.IndexBuffer, idx.ToArray());
		}

		meshes[id] = m;
		return m;
	}

	/// <summary>Draw every outlined shape's ring, into any DSV.</summary>
	public void Draw(DepthStencilView dsv, IReadOnlyList<Item> items, Matrix4x4 viewProj, float vpW, float vpH, float widthPx)
	{
		if (items.Count == 0) return;

		// A fresh stencil every time.
		ctx.ClearDepthStencilView(dsv, DepthStencilClearFlags.Stencil, 1, 0);

		ctx.InputAssembler.InputLayout = layout;
		ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
		ctx.VertexShader.Set(vs);
		ctx.VertexShader.SetConstantBuffer(0, cb);
		ctx.PixelShader.Set(ps);
		ctx.PixelShader.SetConstantBuffer(0, cb);
		ctx.GeometryShader.Set(null);
		ctx.Rasterizer.State = noCull;
		var zero = new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0);

		// Meshes are built or refreshed before eviction, so every item in this frame has a cache
		// entry that eviction keeps.
		var ready = items.Select(it => (it, m: Get(it.Id, it.Version, it.Source))).Where(x => x.m.Count > 0).ToList();

		// Evict the meshes of shapes no longer drawn once the cache grows well past the
		// frame's items.
		if (meshes.Count > items.Count + 32)
		{
			var used = new HashSet<int>(items.Select(it => it.Id));
			foreach (var k in meshes.Keys.Where(k => !used.Contains(k)).ToList())
				{meshes[k].Dispose(); meshes.Remove(k);}
		}

		// Pass 1 — stamp every selected mesh's own stencil bit.
		ctx.OutputMerger.SetDepthStencilState(stamp, 1);
		ctx.OutputMerger.SetBlendState(noColour, zero);
		// Width 0 draws the mesh at its own size for the stamp.
		foreach (var (it, m) in ready) Submit(it, m, viewProj, vpW, vpH, 0);

		// Pass 2 — the grown hull, outside the stamp and where it passes its depth test.
		ctx.OutputMerger.SetDepthStencilState(DepthMode.Reversed ? ringRev : ringStd, 1);
		ctx.OutputMerger.SetBlendState(alpha, zero);
		foreach (var (it, m) in ready) Submit(it, m, viewProj, vpW, vpH, widthPx);
	}

	private void Submit(Item it, Mesh m, Matrix4x4 viewProj, float w, float h, float px)
	{
		var c = new Vars {WVP = it.World * viewProj, Colour = it.Colour, Params = new Vector4(px, w, h, 0)};
		// One constant buffer is rewritten before each draw, so each draw sees its own matrix,
		// colour and width.
		ctx.UpdateSubresource(ref c, cb);

		// Stride is the 24-byte Vtx, matching the input layout offsets 0 and 12.
		ctx.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(m.Vb, Marshal.SizeOf<Vtx>(), 0));
		// Indices are 32-bit ints, matching the int array the index buffer was made from.
		ctx.InputAssembler.SetIndexBuffer(m.Ib, Format.R32_UInt, 0);
		ctx.DrawIndexed(m.Count, 0, 0);
	}

	public void Dispose()
	{
		foreach (var m in meshes.Values) m.Dispose();
		meshes.Clear();
		vs.Dispose(); ps.Dispose(); layout.Dispose(); cb.Dispose();
		stamp.Dispose(); ringStd.Dispose(); ringRev.Dispose();
		noColour.Dispose(); alpha.Dispose(); noCull.Dispose();
	}
}
