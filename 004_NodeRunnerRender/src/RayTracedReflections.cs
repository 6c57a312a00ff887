using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.InteropServices;
using NodeRunner.Data.Models;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D12;
using Vortice.DXGI;
using Vortice.Dxc;
using Vortice.Mathematics;

namespace NodeRunner.Render;

/// <summary>
/// DirectX raytracing of the reflections in the water: the water's pass writes where each pixel's
/// ray starts and where it goes, a DirectX 12 device beside the DirectX 11 one traces them with
/// inline ray queries (DXR 1.1), with the sun's shadows, and the water reads the colours found.
///
/// Models are built into their own structures a few at a time: every frame builds for at most 64
/// models and 200,000 triangles. Their geometry and structures live in arenas of 64 MB, opened as
/// needed up to the memory limit, and a structure is compacted once its compacted size has come
/// back from the card. Memory is freed only once the frames in flight are done with it.
/// </summary>
public sealed class RayTracedReflections : IDisposable
{
	/// <summary>
	/// Each slot owns a command allocator, a range of compacted sizes, a list of built models and
	/// an instance buffer; a slot is reused only after the fence value signalled for its last turn
	/// has completed.
	/// </summary>
	private const int FramesInFlight = 3;
	private const int MaxArenas = 64;
	private const long GeometryArenaSize = 64 << 20;
	private const long StructureArenaSize = 64 << 20;
	/// <summary>
	/// 2^18 slots fit in the 24-bit instance ID, which carries a model's first slot into the
	/// shader.
	/// </summary>
	private const int TableSlots = 1 << 18;
	/// <summary>
	/// Matches GeometryEntry below and the shader's Geometry: four uints and a float4, 16 + 16
	/// bytes.
	/// </summary>
	private const int GeometryEntrySize = 32;
	private const int MaxModelsPerFrame = 64;
	private const long MaxTrianglesPerFrame = 200_000;

	/// <summary>
	/// The root constants are 32 words: seven float4s (28 words) plus Size and Pad (4 words).
	/// Constants below must keep this layout.
	/// </summary>
	private const string ShaderSource = @"
#define RS ""RootConstants(num32BitConstants=32, b0), SRV(t0), SRV(t1), DescriptorTable(SRV(t2, numDescriptors=2), UAV(u0)), DescriptorTable(SRV(t0, space=1, numDescriptors=64, flags=DESCRIPTORS_VOLATILE))""

cbuffer Constants : register(b0)
{
    float4 SunDirection;  // w = 1: shadows.
    float4 SunColor;
    float4 SkyAmbient;
    float4 GroundAmbient;
    float4 Horizon;       // Fog colour.
    float4 Fog;           // x = 1: fog, y: fog distance, z: longest ray (m).
    float4 Camera;        // xyz: the camera, the starts are written from it.
    uint2 Size;
    uint2 Pad;
};

// One mesh of a model: where its positions (of its first vertex) and indices (16 bits) are, and its colour.
struct Geometry { uint Arena; uint Positions; uint Indices; uint Pad; float4 Color; };

RaytracingAccelerationStructure Scene : register(t0);
StructuredBuffer<Geometry> Geometries : register(t1);
Texture2D<float4> Starts : register(t2);
Texture2D<float4> Directions : register(t3);
RWTexture2D<float4> Output : register(u0);
ByteAddressBuffer Arenas[64] : register(t0, space1);

uint Index(uint arena, uint at)
{
    uint word = Arenas[NonUniformResourceIndex(arena)].Load(at & ~3u);
    return (at & 2u) != 0u ? word >> 16 : word & 0xFFFFu;
}

float3 Vertex(uint arena, uint at)
{
    return asfloat(Arenas[NonUniformResourceIndex(arena)].Load3(at));
}

[RootSignature(RS)]
[numthreads(8, 8, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    if (any(id.xy >= Size))
        return;
    float4 start = Starts[id.xy];
    if (start.w < 0.5f)
    {
        Output[id.xy] = 0.0f;
        return;
    }
    float3 dir = normalize(Directions[id.xy].xyz);
    RayQuery<RAY_FLAG_FORCE_OPAQUE> q;
    RayDesc ray;
    ray.Origin = Camera.xyz + start.xyz;
    ray.Direction = dir;
    ray.TMin = 0.05f;
    ray.TMax = Fog.z;
    q.TraceRayInline(Scene, RAY_FLAG_NONE, 0xFF, ray);
    q.Proceed();
    if (q.CommittedStatus() != COMMITTED_TRIANGLE_HIT)
    {
        Output[id.xy] = 0.0f; // The sky: the water's own.
        return;
    }

    Geometry g = Geometries[q.CommittedInstanceID() + q.CommittedGeometryIndex()];
    uint p = g.Indices + q.CommittedPrimitiveIndex() * 6u;
    float3 a = Vertex(g.Arena, g.Positions + Index(g.Arena, p) * 12u);
    float3 b = Vertex(g.Arena, g.Positions + Index(g.Arena, p + 2u) * 12u);
    float3 c = Vertex(g.Arena, g.Positions + Index(g.Arena, p + 4u) * 12u);
    float3 n = mul(cross(b - a, c - a), (float3x3)q.CommittedWorldToObject3x4());
    n = dot(n, n) > 1e-12f ? normalize(n) : -dir;
    if (dot(n, dir) > 0.0f)
        n = -n;
    float t = q.CommittedRayT();
    float3 hit = ray.Origin + dir * t;

    float sun = saturate(dot(n, SunDirection.xyz));
    if (SunDirection.w > 0.5f && sun > 0.0f)
    {
        RayQuery<RAY_FLAG_FORCE_OPAQUE | RAY_FLAG_ACCEPT_FIRST_HIT_AND_END_SEARCH> s;
        RayDesc toSun;
        toSun.Origin = hit + n * 0.05f;
        toSun.Direction = SunDirection.xyz;
        toSun.TMin = 0.0f;
        toSun.TMax = 1500.0f;
        s.TraceRayInline(Scene, RAY_FLAG_NONE, 0xFF, toSun);
        s.Proceed();
        if (s.CommittedStatus() == COMMITTED_TRIANGLE_HIT)
            sun = 0.0f;
    }
    float3 ambient = lerp(GroundAmbient.rgb, SkyAmbient.rgb, 0.5f + 0.5f * n.z);
    float3 color = g.Color.rgb * (ambient + SunColor.rgb * sun);

    // Same haze as the models, over the length of the reflected ray.
    float fog = Fog.x * saturate((t - 0.25f * Fog.y) / (0.75f * Fog.y));
    fog = pow(fog * fog * (3.0f - 2.0f * fog), 1.5f);
    Output[id.xy] = float4(lerp(color, Horizon.rgb, fog), 1.0f);
}";

	/// <summary>
	/// Counts every arena at its nominal size.
	/// </summary>
	public long ByteSize => _geometryArenas.Count * GeometryArenaSize + _structureArenas.Count * StructureArenaSize;

	/// <summary>The most the arenas may hold.</summary>
	public long MemoryLimit { get; set; } = 1536L << 20;

	public int WaitingModelCount => _waiting.Count;

	public int ReadyModelCount { get; private set; }

	/// <summary>
	/// Copied as 32 root constants, so its field order and size must match the shader's cbuffer.
	/// </summary>
	private struct Constants
	{
		public Vector4 SunDirection;
		public Vector4 SunColor;
		public Vector4 SkyAmbient;
		public Vector4 GroundAmbient;
		public Vector4 Horizon;
		public Vector4 Fog;
		public Vector4 Camera;
		public uint Width, Height, Pad0, Pad1;
	}

	/// <summary>One mesh of a model: where its positions (of its first vertex) and indices (16 bits)
	/// are, and its colour. The instance carries the model's first slot of these.</summary>
	private struct GeometryEntry
	{
		public uint Arena;
		public uint Positions; // In its arena, of the first vertex.
		public uint Indices;
		public uint Pad;
		public Vector4 Color;
	}

	[DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
	private static extern bool CloseHandle(nint handle);

	private readonly ID3D11Device _device11;
	private readonly ID3D11DeviceContext4 _context;
	private readonly ID3D11Fence _fence11;

	private readonly ID3D12Device5 _device;
	private readonly ID3D12CommandQueue _queue;
	private readonly ID3D12CommandAllocator[] _allocators = new ID3D12CommandAllocator[FramesInFlight];
	private readonly ulong[] _allocatorFence = new ulong[FramesInFlight];
	private readonly ID3D12GraphicsCommandList4 _list;
	private readonly ID3D12Fence _fence;
	private readonly ID3D12RootSignature _rootSignature;
	private readonly ID3D12PipelineState _pipeline;
	private readonly ID3D12DescriptorHeap _heap;
	private readonly uint _descriptorSize;

	// The geometry table: which arena, and where, each mesh of each built model is.
	private readonly ID3D12Resource _table;
	/// <summary>
	/// Mapped for the object's whole life. Upload memory is written from the host and read by the
	/// shader through root SRV t1.
	/// </summary>
	private readonly unsafe GeometryEntry* _tableData;
	private readonly RangeAllocator _slots = new(TableSlots);

	/// <summary>One memory; the allocator keeps what of it is in use.</summary>
	private sealed class Arena
	{
		public Arena(ID3D12Resource buffer, long size)
		{
			Buffer = buffer;
			Space = new RangeAllocator(size);
		}

		public ID3D12Resource Buffer { get; }
		public RangeAllocator Space { get; }
		public bool Written;
	}

	private readonly List<Arena> _geometryArenas = [];
	private readonly List<Arena> _structureArenas = [];
	private readonly List<GpuModel> _models = [];
	private readonly Queue<GpuModel> _waiting = new();

	/// <summary>This frame's objects, in the order they are added.</summary>
	private readonly List<Instance> _instances = [];

	/// <summary>What the top structure was last built from: it is built again only when a frame's
	/// objects differ.</summary>
	private readonly List<Instance> _sceneInstances = [];

	/// <summary>One model built into its own structure.</summary>
	private sealed class RayModel
	{
		public bool Built;

		// A model with nothing to reflect: no opaque or transparent part that is not a character.
		public bool Skipped;
		public int GeometryArena = -1;
		public long GeometryOffset;
		/// <summary>
		/// Positions plus indices padded to whole words, as allocated in the geometry arena.
		/// </summary>
		public long GeometryLength;
		public int StructureArena = -1;
		public long StructureOffset;
		public long StructureLength;
		public int FirstSlot = -1;
		public int SlotCount;
		/// <summary>
		/// The structure's GPU address; it changes when Pack moves the structure into compacted
		/// space.
		/// </summary>
		public ulong Address;
	}

	/// <summary>
	/// Address is part of the record, so SequenceEqual against _sceneInstances also sees a moved
	/// structure and rebuilds the top.
	/// </summary>
	private readonly record struct Instance(RayModel Model, Matrix4x4 World, ulong Address);

	/// <summary>The compacted sizes of the structures each frame built, read back when that frame
	/// comes round again.</summary>
	private readonly ID3D12Resource _packedSizes;
	private readonly ID3D12Resource _packedSizesRead;
	/// <summary>
	/// Persistently mapped readback memory; index frame * MaxModelsPerFrame + i holds the size for
	/// _built[frame][i].
	/// </summary>
	private readonly unsafe ulong* _packedSizesData;

	/// <summary>The models built, per frame.</summary>
	private readonly List<RayModel>[] _built = new List<RayModel>[FramesInFlight];
	private ID3D12Resource? _scratch;

	/// <summary>The top structure's instance descriptions, one buffer per frame in flight, with the
	/// number of instances it has room for.</summary>
	private readonly (ID3D12Resource? Buffer, int Capacity)[] _instanceBuffers = new (ID3D12Resource?, int)[FramesInFlight];
	private ID3D12Resource? _topScratch;
	private ID3D12Resource? _top;
	private ulong _fenceValue;
	private int _frame;

	private ID3D12Resource? _starts;
	private ID3D12Resource? _directions;
	private ID3D12Resource? _output;
	private ID3D11Texture2D? _starts11;
	private ID3D11Texture2D? _directions11;
	private ID3D11Texture2D? _output11;
	private ID3D11RenderTargetView? _startsWrite;
	private ID3D11RenderTargetView? _directionsWrite;
	private ID3D11ShaderResourceView? _outputRead;
	private int _width;
	private int _height;

	/// <summary>None, when the computer has no such card or Windows is too old — and then the
	/// reflections are what the water draws itself.</summary>
	public static RayTracedReflections? TryCreate(ID3D11Device device, ID3D11DeviceContext context, out string? problem)
	{
		problem = null;
		ID3D12Device5? create = null;

		try
		{
			using IDXGIDevice dxgi = device.QueryInterface<IDXGIDevice>();
			using IDXGIAdapter adapter = dxgi.GetAdapter();

			// Feature level 12_0 on the same adapter as the DirectX 11 device, so shared fences
			// and textures can cross between the two.
			if (D3D12.D3D12CreateDevice(adapter, FeatureLevel.Level_12_0, out create).Failure || create is null)
			{
				problem = "DirectX 12";

				return null;
			}

			// Inline ray queries need tier 1.1; problem names what is lacking.
			if (create.Options5.RaytracingTier < RaytracingTier.Tier1_1)
			{
				problem = "DXR 1.1";
				create.Dispose();

				return null;
			}

			byte[]? shader = CompileShader(out problem);

			if (shader is null)
			{
				create.Dispose();

				return null;
			}

			// Clears any warnings the compiler returned with a successful build.
			problem = null;

			return new RayTracedReflections(device, context.QueryInterface<ID3D11DeviceContext4>(), create, shader);
		}
		catch (Exception e)
		{
			create?.Dispose();
			problem = e.Message;

			return null;
		}
	}

	private unsafe RayTracedReflections(ID3D11Device device11, ID3D11DeviceContext4 context, ID3D12Device5 device, byte[] shader)
	{
		_device11 = device11;
		_context = context;

		_device = device;
		_queue = device.CreateCommandQueue(new CommandQueueDescription(CommandListType.Direct));

		for (int i = 0; i < FramesInFlight; i++)
			_allocators[i] = device.CreateCommandAllocator(CommandListType.Direct);

		_list = device.CreateCommandList<ID3D12GraphicsCommandList4>(0, CommandListType.Direct, _allocators[0]);
		// Closed at once, because Trace always starts by resetting it.
		_list.Close();

		// Shared so the DirectX 11 context can open it and both APIs signal and wait on one
		// timeline.
		_fence = device.CreateFence(0, Vortice.Direct3D12.FenceFlags.Shared);
		nint handle = device.CreateSharedHandle(_fence, null, null);

		try
		{
			using ID3D11Device5 open = device11.QueryInterface<ID3D11Device5>();
			_fence11 = open.OpenSharedFence(handle);
		}
		finally
		{
			// The opened fence holds its own reference, so the handle can be closed here.
			CloseHandle(handle);
		}

		_rootSignature = device.CreateRootSignature(0, shader);
		_pipeline = device.CreateComputePipelineState(new ComputePipelineStateDescription { RootSignature = _rootSignature, ComputeShader = shader });

		// Heap slots: 0 the starts, 1 the directions, 2 the output, 3 + i the i-th geometry
		// arena, as raw 32-bit words.
		var description = new DescriptorHeapDescription(DescriptorHeapType.ConstantBufferViewShaderResourceViewUnorderedAccessView, 3 + MaxArenas, DescriptorHeapFlags.ShaderVisible);
		_heap = device.CreateDescriptorHeap(description);
		_descriptorSize = device.GetDescriptorHandleIncrementSize(DescriptorHeapType.ConstantBufferViewShaderResourceViewUnorderedAccessView);

		// The arenas' views, until the arenas they are for come along.
		for (int i = 0; i < MaxArenas; i++)
			device.CreateShaderResourceView(null, RawView(1), Descriptor(3 + i));

		_table = device.CreateCommittedResource(new HeapProperties(HeapType.Upload), HeapFlags.None, ResourceDescription.Buffer(TableSlots * GeometryEntrySize), ResourceStates.PixelShaderResource | ResourceStates.NonPixelShaderResource | ResourceStates.GenericRead);
		void* map;
		_table.Map(0, null, &map).CheckError();
		_tableData = (GeometryEntry*)map;

		// The compacted sizes, one ulong per model built, a range per frame in flight.
		const long PackedSizes = FramesInFlight * MaxModelsPerFrame * 8;
		_packedSizes = Buffer(PackedSizes, HeapType.Default, ResourceStates.UnorderedAccess, ResourceFlags.AllowUnorderedAccess);
		_packedSizesRead = device.CreateCommittedResource(new HeapProperties(HeapType.Readback), HeapFlags.None, ResourceDescription.Buffer(PackedSizes), ResourceStates.CopyDest);
		_packedSizesRead.Map(0, null, &map).CheckError();
		_packedSizesData = (ulong*)map;

		for (int i = 0; i < FramesInFlight; i++)
			_built[i] = [];
	}

	/// <summary>The shader, as Shader Model 6 bytecode; returns what was wrong with it, as it gave
	/// it.</summary>
	internal static byte[]? CompileShader(out string? errors)
	{
		using IDxcResult result = DxcCompiler.Compile(ShaderSource, ["-T", "cs_6_5", "-E", "main", "-O3"]);

		errors = result.GetErrors();

		return result.GetStatus().Failure ? null : result.GetObjectBytecodeArray();
	}

	public void BeginObjects()
	{
		_instances.Clear();
	}

	public void Add(GpuModel model, Matrix4x4 world)
	{
		if (model.IsDisposed)
			return;

		if (model.RayState is RayModel built)
		{
			if (built.Built)
				_instances.Add(new Instance(built, world, built.Address));

			return;
		}

		if (model.RayGeometry is null)
			return;

		model.RayState = new RayModel();
		_models.Add(model);
		_waiting.Enqueue(model);
	}

	/// <summary>The starts and directions images to draw into for one frame, of the given size; the
	/// starts are cleared first.</summary>
	public (ID3D11RenderTargetView Starts, ID3D11RenderTargetView Directions) Targets(int width, int height)
	{
		if (_starts is null || width != _width || height != _height)
			CreateImages(width, height);

		// Alpha 0 marks pixels the water did not draw; the shader writes 0 for every start with w
		// < 0.5.
		_context.ClearRenderTargetView(_startsWrite!, new Color4(0, 0, 0, 0));

		return (_startsWrite!, _directionsWrite!);
	}

	/// <summary>The traced image, for binding; null if the frame had nothing to trace.</summary>
	public unsafe ID3D11ShaderResourceView? Trace(SceneLighting lighting, Vector3 camera, float longestRay, bool shadows)
	{
		// The DirectX 12 queue waits on this for what the DirectX 11 context has drawn so far.
		ulong stamp = ++_fenceValue;
		_context.Signal(_fence11, stamp);
		_context.Flush();

		// _frame is incremented here, so the "every 30" check below counts turns of Trace.
		int frame = _frame++ % FramesInFlight;
		// The allocator and this slot's compacted sizes are reused only after the slot's last
		// submission has finished.
		WaitFor(_allocatorFence[frame]);
		// Runs after the wait, so anything retired up to that submission can be freed now.
		Release(_fence.CompletedValue);

		if (_frame % 30 == 0)
			Forget();

		var allocator = _allocators[frame];
		allocator.Reset();
		_list.Reset(allocator);

		// Must run before BuildWaitingModels. It reads and then clears _built[frame], and new
		// builds write their sizes at _built[frame].Count.
		Pack(frame);
		BuildWaitingModels(frame);

		// Drops objects added while their model was still waiting, including models built only
		// this turn before they are ready.
		_instances.RemoveAll(i => !i.Model.Built);

		// A compacted model has moved.
		for (int i = 0; i < _instances.Count; i++)
			if (_instances[i].Address != _instances[i].Model.Address)
				_instances[i] = _instances[i] with { Address = _instances[i].Model.Address };

		bool traced = false;

		if (_instances.Count > 0)
		{
			// The top structure is rebuilt only when the objects, their transforms or their
			// addresses differ from the last build.
			if (_top is null || !CollectionsMarshal.AsSpan(_instances).SequenceEqual(CollectionsMarshal.AsSpan(_sceneInstances)))
			{
				BuildScene(frame);
				_sceneInstances.Clear();
				_sceneInstances.AddRange(_instances);
			}

			var constants = new Constants
			{
				SunDirection = new Vector4(lighting.SunDirection, shadows ? 1 : 0),
				SunColor = new Vector4(lighting.SunColor, 0),
				SkyAmbient = new Vector4(lighting.SkyAmbient, 0),
				GroundAmbient = new Vector4(lighting.GroundAmbient, 0),
				Horizon = new Vector4(lighting.Horizon, 0),
				Fog = new Vector4(lighting.FogDistance > 0 ? 1 : 0, MathF.Max(lighting.FogDistance, 1), longestRay, 0),
				Camera = new Vector4(camera, 0),
				Width = (uint)_width,
				Height = (uint)_height
			};

			_list.SetComputeRootSignature(_rootSignature);
			_list.SetPipelineState(_pipeline);
			_list.SetDescriptorHeaps(_heap);
			_list.SetComputeRoot32BitConstants(0, 32, &constants, 0);
			_list.SetComputeRootShaderResourceView(1, _top!.GPUVirtualAddress);
			_list.SetComputeRootShaderResourceView(2, _table.GPUVirtualAddress);
			_list.SetComputeRootDescriptorTable(3, GpuDescriptor(0));
			_list.SetComputeRootDescriptorTable(4, GpuDescriptor(3));
			// Rounded up to whole 8×8 groups. For example, a width of 1921 gives 241 groups; the
			// shader returns early for the extra threads.
			_list.Dispatch((uint)(_width + 7) / 8, (uint)(_height + 7) / 8, 1);

			traced = true;
		}

		_list.Close();

		// The queue waits for the DirectX 11 drawing of the starts and directions before running
		// anything in the list.
		_queue.Wait(_fence, stamp);

		// The DirectX 11 context waits for the trace before it goes on.
		_queue.ExecuteCommandList(_list);
		// Retire calls made earlier this turn used _fenceValue + 1, which is this value, so they
		// are freed only once this submission completes.
		ulong done = ++_fenceValue;
		_queue.Signal(_fence, done);
		_allocatorFence[frame] = done;
		_context.Wait(_fence11, done);

		return traced ? _outputRead : null;
	}

	/// <summary>Compacts the structures this frame's slot built last time round, now that their
	/// compacted sizes are back; the old space is freed once the frames in flight are done with it.</summary>
	private unsafe void Pack(int frame)
	{
		var built = _built[frame];
		bool reused = false;

		for (int i = 0; i < built.Count; i++)
		{
			var model = built[i];
			// The size was written by the build on this slot's previous turn.
			// WaitFor(_allocatorFence[frame]) has made sure it is back on the host.
			long packed = (long)_packedSizesData[frame * MaxModelsPerFrame + i];

			// A model no smaller by a tenth than it was built stays where it is.
			if (!model.Built || packed <= 0 || packed > model.StructureLength * 9 / 10)
				continue;

			var into = Allocate(_structureArenas, packed, D3D12.RaytracingAccelerationStructureByteAlignment, StructureArenaSize, false);

			if (into is null)
				continue;

			var (intoArena, intoAt) = into.Value;
			var address = _structureArenas[intoArena].Buffer.GPUVirtualAddress + (ulong)intoAt;
			// The copy reads from the old space, so that space is retired rather than freed at
			// once.
			_list.CopyRaytracingAccelerationStructure(address, model.Address, RaytracingAccelerationStructureCopyMode.Compact);

			var (oldArena, oldOffset, oldLength) = (_structureArenas[model.StructureArena], model.StructureOffset, model.StructureLength);
			Retire(() => oldArena.Space.Free(oldOffset, oldLength));

			model.StructureArena = intoArena;
			model.StructureOffset = intoAt;
			model.StructureLength = packed;
			model.Address = address;
			reused = true;
		}

		built.Clear();

		// The compacted copies must finish before the top build or the trace reads from the new
		// addresses.
		if (reused)
			_list.ResourceBarrierUnorderedAccessView(null);
	}

	/// <summary>Builds the waiting models' structures into the arenas, as many as this frame allows
	/// and the arenas have room for.</summary>
	private unsafe void BuildWaitingModels(int frame)
	{
		var jobs = new List<(GpuModel Model, RayModel Ray, BuildRaytracingAccelerationStructureInputs Inputs, long Scratch, long Geometry)>();

		long triangles = 0, scratch = 0, geometryLength = 0;

		// The triangle limit is checked before each model, so one large model can take a frame
		// past it.
		while (_waiting.Count > 0 && jobs.Count < MaxModelsPerFrame && triangles < MaxTrianglesPerFrame)
		{
			// Peeked, not dequeued: a model that finds no room stays at the head and is tried
			// again next frame.
			var model = _waiting.Peek();

			if (model.IsDisposed || model.RayGeometry is not { } geometry || model.RayState is not RayModel ray)
			{
				_waiting.Dequeue();

				continue;
			}

			// Only the opaque and transparent parts that are not characters, with a triangle at least.
			var parts = model.Parts;
			var used = new List<int>();

			for (int p = 0; p < parts.Length; p++)
				if (parts[p].BlendMode is MeshBlendMode.Opaque or MeshBlendMode.Translucent && !parts[p].Character && parts[p].IndexCount >= 3)
					used.Add(p);

			if (used.Count == 0)
			{
				// Nothing to reflect: not in, and not asked again.
				_waiting.Dequeue();
				ray.Skipped = true;
				model.RayGeometry = null;

				continue;
			}

			// The model's positions, then its indices padded to whole words, in one geometry arena;
			// one table slot per mesh used.
			long positions = geometry.Positions.Length * 12, geometryMemory = positions + (geometry.Indices.Length * 2 + 3) / 4 * 4;
			var geometryInto = Allocate(_geometryArenas, geometryMemory, 16, GeometryArenaSize, true);

			if (geometryInto is null)
				break;

			var (geometryArena, geometryAt) = geometryInto.Value;
			// One slot per used mesh, contiguous, so the shader finds a mesh at InstanceID +
			// GeometryIndex.
			var slot = _slots.Allocate(used.Count, 1);

			if (slot is null)
			{
				// Everything reserved for this model so far is given back before giving up for the
				// frame.
				_geometryArenas[geometryArena].Space.Free(geometryAt, geometryMemory);

				break;
			}

			ulong gpuGeometry = _geometryArenas[geometryArena].Buffer.GPUVirtualAddress + (ulong)geometryAt;

			var descriptions = new RaytracingGeometryDescription[used.Count];

			for (int i = 0; i < used.Count; i++)
			{
				var part = parts[used[i]];
				// The vertex count runs up to the next higher BaseVertex of any part, or to the
				// end of the positions.
				int limit = geometry.Positions.Length;

				// The mesh's vertices end where the next mesh's begin.
				foreach (var other in parts)
					if (other.BaseVertex > part.BaseVertex && other.BaseVertex < limit)
						limit = other.BaseVertex;

				descriptions[i] = new RaytracingGeometryDescription(new RaytracingGeometryTrianglesDescription(new GpuVirtualAddressAndStride(gpuGeometry + (ulong)part.BaseVertex * 12, 12), Format.R32G32B32_Float, (uint)(limit - part.BaseVertex), 0, gpuGeometry + (ulong)positions + (ulong)part.FirstIndex * 2, Format.R16_UInt, (uint)part.IndexCount), RaytracingGeometryFlags.Opaque);

				// Gamma 2.2 turns the texture's average colour to linear for lighting.
				var color = part.Texture?.AverageColor ?? new Vector4(0.6f, 0.6f, 0.6f, 1);

				_tableData[slot.Value + i] = new GeometryEntry
				{
					Arena = (uint)geometryArena,
					Positions = (uint)(geometryAt + part.BaseVertex * 12L),
					Indices = (uint)(geometryAt + positions + part.FirstIndex * 2L),
					Color = new Vector4(MathF.Pow(color.X, 2.2f), MathF.Pow(color.Y, 2.2f), MathF.Pow(color.Z, 2.2f), 1)
				};

				// Integer division: leftover indices beyond a multiple of three add nothing.
				triangles += part.IndexCount / 3;
			}

			var inputs = new BuildRaytracingAccelerationStructureInputs
			{
				Type = RaytracingAccelerationStructureType.BottomLevel,

				// High quality and compacted afterwards.
				Flags = RaytracingAccelerationStructureBuildFlags.PreferFastTrace | RaytracingAccelerationStructureBuildFlags.AllowCompaction,
				DescriptorsCount = (uint)descriptions.Length,
				GeometryDescriptions = descriptions
			};

			var info = _device.GetRaytracingAccelerationStructurePrebuildInfo(inputs);
			long structure = (long)info.ResultDataMaxSizeInBytes;

			var structureInto = Allocate(_structureArenas, structure, D3D12.RaytracingAccelerationStructureByteAlignment, StructureArenaSize, false);

			if (structureInto is null)
			{
				_geometryArenas[geometryArena].Space.Free(geometryAt, geometryMemory);
				_slots.Free(slot.Value, used.Count);

				break;
			}

			// Dequeued only once all three allocations succeeded.
			_waiting.Dequeue();

			ray.GeometryArena = geometryArena;
			ray.GeometryOffset = geometryAt;
			ray.GeometryLength = geometryMemory;
			ray.StructureArena = structureInto.Value.Arena;
			ray.StructureOffset = structureInto.Value.At;
			ray.StructureLength = structure;
			ray.FirstSlot = (int)slot.Value;
			ray.SlotCount = used.Count;
			ray.Address = _structureArenas[structureInto.Value.Arena].Buffer.GPUVirtualAddress + (ulong)structureInto.Value.At;
			jobs.Add((model, ray, inputs, scratch, geometryLength));
			// Each job's scratch offset is rounded up to the structure alignment. For example,
			// with 256-byte alignment, 1000 bytes become 1024.
			scratch += (long)((info.ScratchDataSizeInBytes + D3D12.RaytracingAccelerationStructureByteAlignment - 1) / D3D12.RaytracingAccelerationStructureByteAlignment * D3D12.RaytracingAccelerationStructureByteAlignment);
			// Keeps each job's start in the upload buffer on a 16-byte boundary.
			geometryLength += (geometryMemory + 15) / 16 * 16;
		}

		if (jobs.Count == 0)
			return;

		// The models' geometry from the host, freed once the frames in flight are done with it.
		var upload = _device.CreateCommittedResource(new HeapProperties(HeapType.Upload), HeapFlags.None, ResourceDescription.Buffer((ulong)geometryLength), ResourceStates.GenericRead);
		// Retired against this turn's submission, which does the copies out of it.
		Retire(() => upload.Dispose());

		unsafe
		{
			// Each model's positions and indices side by side in the upload buffer, then copied into
			// the model's arena.
			byte* pointer;
			upload.Map(0, null, &pointer).CheckError();

			foreach (var job in jobs)
			{
				var model = job.Model;
				var g = model.RayGeometry!;
				long positions = g.Positions.Length * 12;

				g.Positions.AsSpan().CopyTo(new Span<Vector3>(pointer + job.Geometry, g.Positions.Length));
				g.Indices.AsSpan().CopyTo(new Span<ushort>(pointer + job.Geometry + positions, g.Indices.Length));

				var arena = _geometryArenas[job.Ray.GeometryArena];
				_list.CopyBufferRegion(arena.Buffer, (ulong)job.Ray.GeometryOffset, upload, (ulong)job.Geometry, (ulong)job.Ray.GeometryLength);
				arena.Written = true;
				// The host copy is released; RayGeometry being null also keeps the model from
				// being queued again in Add.
				model.RayGeometry = null;
			}

			upload.Unmap(0);

			// The arenas copied into are read by the builds and the shader.
			foreach (var arena in _geometryArenas)
				if (arena.Written)
				{
					// Arenas start in the Common state, and buffers are promoted to CopyDest by
					// the copy. The transition makes the copy finish before the builds read.
					_list.ResourceBarrierTransition(arena.Buffer, ResourceStates.CopyDest, ResourceStates.NonPixelShaderResource, uint.MaxValue, ResourceBarrierFlags.None);
					arena.Written = false;
				}

			// One scratch memory for all of this frame's builds, grown when they need more.
			if (_scratch is null || (long)_scratch.Description.Width < scratch)
			{
				var old = _scratch;

				if (old is not null)
					Retire(() => old.Dispose());

				// At least 16 MB, so small growth does not replace it every frame.
				_scratch = Buffer(Math.Max(scratch, 16 << 20), HeapType.Default, ResourceStates.Common, ResourceFlags.AllowUnorderedAccess);
			}

			ulong sizes = (ulong)(frame * MaxModelsPerFrame * 8);

			foreach (var job in jobs)
			{
				var model = job.Ray;
				var inputs = job.Inputs;
				long scratchAt = job.Scratch;
				// Each build's compacted size goes at the next index of this slot's range, in the
				// same order as _built[frame].
				var post = new RaytracingAccelerationStructurePostBuildInfoDescription { DestBuffer = _packedSizes.GPUVirtualAddress + sizes + (ulong)_built[frame].Count * 8, InfoType = RaytracingAccelerationStructurePostBuildInfoType.CompactedSize };
				// All builds share one scratch at separate offsets, so they may overlap on the
				// GPU.
				_list.BuildRaytracingAccelerationStructure(new BuildRaytracingAccelerationStructureDescription(model.Address, inputs, 0, _scratch.GPUVirtualAddress + (ulong)scratchAt), new[] { post });
				_built[frame].Add(model);
				model.Built = true;
			}

			// The compacted sizes are copied back to the host, for the frame's next turn.
			_list.ResourceBarrierUnorderedAccessView(null);
			_list.ResourceBarrierTransition(_packedSizes, ResourceStates.UnorderedAccess, ResourceStates.CopySource, uint.MaxValue, ResourceBarrierFlags.None);
			_list.CopyBufferRegion(_packedSizesRead, sizes, _packedSizes, sizes, (ulong)(jobs.Count * 8));
			_list.ResourceBarrierTransition(_packedSizes, ResourceStates.CopySource, ResourceStates.UnorderedAccess, uint.MaxValue, ResourceBarrierFlags.None);
			ReadyModelCount += jobs.Count;
		}
	}

	/// <summary>The top structure, built from this frame's instances.</summary>
	private unsafe void BuildScene(int frame)
	{
		var (instances, capacity) = _instanceBuffers[frame];

		if (instances is null || capacity < _instances.Count)
		{
			var old = instances;

			if (old is not null)
				Retire(() => old.Dispose());

			// Grown to 1.5 times the need, at least 4096 instances. The old buffer may still be
			// read by a frame in flight, so it is retired.
			capacity = Math.Max(_instances.Count * 3 / 2, 4096);

			instances = _device.CreateCommittedResource(new HeapProperties(HeapType.Upload), HeapFlags.None, ResourceDescription.Buffer((ulong)(capacity * sizeof(RaytracingInstanceDescription))), ResourceStates.PixelShaderResource | ResourceStates.NonPixelShaderResource | ResourceStates.GenericRead);
			_instanceBuffers[frame] = (instances, capacity);
		}

		RaytracingInstanceDescription* descriptions;
		instances.Map(0, null, &descriptions).CheckError();

		for (int i = 0; i < _instances.Count; i++)
		{
			var (model, world, address) = _instances[i];

			// Three rows of four, the translation last in each row.
			descriptions[i] = new RaytracingInstanceDescription
			{
				Transform = new Matrix3x4(
					world.M11, world.M21, world.M31, world.M41,
					world.M12, world.M22, world.M32, world.M42,
					world.M13, world.M23, world.M33, world.M43),
				InstanceID = new UInt24((uint)model.FirstSlot), // The model's first slot in the geometry table.
				InstanceMask = 255,
				AccelerationStructure = address
			};
		}

		instances.Unmap(0);

		var inputs = new BuildRaytracingAccelerationStructureInputs
		{
			Type = RaytracingAccelerationStructureType.TopLevel,

			// Built each frame the instances change in: the faster build.
			Flags = RaytracingAccelerationStructureBuildFlags.PreferFastBuild,
			DescriptorsCount = (uint)_instances.Count,
			InstanceDescriptions = instances.GPUVirtualAddress
		};

		var info = _device.GetRaytracingAccelerationStructurePrebuildInfo(inputs);

		if (_top is null || _top.Description.Width < info.ResultDataMaxSizeInBytes)
		{
			var old = _top;

			if (old is not null)
				Retire(() => old.Dispose());

			// With a headroom, so it is not built anew time after time.
			_top = Buffer((long)info.ResultDataMaxSizeInBytes * 3 / 2, HeapType.Default, ResourceStates.RaytracingAccelerationStructure, ResourceFlags.AllowUnorderedAccess);
		}

		if (_topScratch is null || _topScratch.Description.Width < info.ScratchDataSizeInBytes)
		{
			var old = _topScratch;

			if (old is not null)
				Retire(() => old.Dispose());

			_topScratch = Buffer((long)info.ScratchDataSizeInBytes * 3 / 2, HeapType.Default, ResourceStates.Common, ResourceFlags.AllowUnorderedAccess);
		}

		_list.BuildRaytracingAccelerationStructure(new BuildRaytracingAccelerationStructureDescription(_top.GPUVirtualAddress, inputs, 0, _topScratch.GPUVirtualAddress));
		// The trace in the same list must see the finished build.
		_list.ResourceBarrierUnorderedAccessView(_top);
	}

	/// <summary>Space in an arena, opening another when none has room; null when the arenas are at
	/// their count or at the memory limit.</summary>
	private (int Arena, long At)? Allocate(List<Arena> arenas, long length, long alignment, long arenaSize, bool geometry)
	{
		for (int i = 0; i < arenas.Count; i++)
		{
			var at = arenas[i].Space.Allocate(length, alignment);

			if (at is not null)
				return (i, at.Value);
		}

		// A request larger than an arena gets an arena of whole arena sizes. For example, 100 MB
		// with 64 MB arenas gives 128 MB.
		long size = Math.Max(arenaSize, (length + arenaSize - 1) / arenaSize * arenaSize);

		if (arenas.Count >= MaxArenas || ByteSize + size > MemoryLimit)
			return null;

		// A geometry arena is read by the builds and the shader; a structure arena holds structures.
		var buffer = geometry
			? Buffer(size, HeapType.Default, ResourceStates.Common)
			: Buffer(size, HeapType.Default, ResourceStates.RaytracingAccelerationStructure, ResourceFlags.AllowUnorderedAccess);

		var arena = new Arena(buffer, size);
		arenas.Add(arena);

		if (geometry)
			_device.CreateShaderResourceView(buffer, RawView(size / 4), Descriptor(3 + arenas.Count - 1));

		int new_index = arenas.Count - 1;
		// A fresh arena is at least as large as the request, so this allocation has room.
		var n_at = arena.Space.Allocate(length, alignment);

		return (new_index, n_at.Value);
	}

	/// <summary>Frees the meshes' and structures' memory of the models that have been disposed.</summary>
	private void Forget()
	{
		for (int i = _models.Count - 1; i >= 0; i--)
		{
			var model = _models[i];

			if (!model.IsDisposed)
				continue;

			// Swap with the last element and remove it; order does not matter, and walking from
			// the end keeps i valid.
			_models[i] = _models[^1];
			_models.RemoveAt(_models.Count - 1);

			// Skipped models and models still waiting own no memory.
			if (model.RayState is not RayModel ray || ray.FirstSlot < 0)
				continue;

			if (ray.Built)
				ReadyModelCount--;

			// Add no longer adds its instances, and Trace drops any already added this frame.
			ray.Built = false;
			var geometryArena = _geometryArenas[ray.GeometryArena];
			var structureArena = _structureArenas[ray.StructureArena];

			// The space is free for the next model only once the frames in flight are done with it.
			Retire(() =>
			{
				geometryArena.Space.Free(ray.GeometryOffset, ray.GeometryLength);
				structureArena.Space.Free(ray.StructureOffset, ray.StructureLength);
				_slots.Free(ray.FirstSlot, ray.SlotCount);
			});
		}
	}

	/// <summary>Something not to release while the frames in flight can still read it: the fence
	/// value after which it may go, and how.</summary>
	private readonly List<(ulong Fence, Action Release)> _retired = [];

	private void Retire(Action release)
	{
		// The next value signalled on the queue: the submission that may still read what is
		// released.
		_retired.Add((_fenceValue + 1, release));
	}

	/// <summary>Releases what the finished frames are done with.</summary>
	private void Release(ulong completed)
	{
		// Walks from the end so RemoveAt leaves the rest of the entries in place.
		for (int i = _retired.Count - 1; i >= 0; i--)
			if (_retired[i].Fence <= completed)
			{
				_retired[i].Release();
				_retired.RemoveAt(i);
			}
	}

	private void WaitFor(ulong value)
	{
		if (_fence.CompletedValue >= value)
			return;

		using var evt = new AutoResetEvent(false);
		_fence.SetEventOnCompletion(value, evt.SafeWaitHandle.DangerousGetHandle()).CheckError();
		evt.WaitOne();
	}

	private void CreateImages(int width, int height)
	{
		// The old images go once the frames in flight are done with them.
		var old = (_starts, _directions, _output, _starts11, _directions11, _output11, _startsWrite, _directionsWrite, _outputRead);
		// Views before the textures they view, and the DirectX 11 openings before the DirectX 12
		// resources.
		Retire(() =>
		{
			old.Item7?.Dispose();
			old.Item8?.Dispose();
			old.Item9?.Dispose();
			old.Item4?.Dispose();
			old.Item5?.Dispose();
			old.Item6?.Dispose();
			old.Item1?.Dispose();
			old.Item2?.Dispose();
			old.Item3?.Dispose();
		});

		_width = width;
		_height = height;

		_starts = Make(Format.R16G16B16A16_Float);
		_directions = Make(Format.R16G16B16A16_Float);
		_output = Make(Format.R16G16B16A16_Float);

		_starts11 = Open(_starts);
		_directions11 = Open(_directions);
		_output11 = Open(_output);

		_startsWrite = _device11.CreateRenderTargetView(_starts11);
		_directionsWrite = _device11.CreateRenderTargetView(_directions11);
		_outputRead = _device11.CreateShaderResourceView(_output11);

		_device.CreateShaderResourceView(_starts, null, Descriptor(0));
		_device.CreateShaderResourceView(_directions, null, Descriptor(1));
		_device.CreateUnorderedAccessView(_output, null, new Vortice.Direct3D12.UnorderedAccessViewDescription { Format = Format.R16G16B16A16_Float, ViewDimension = Vortice.Direct3D12.UnorderedAccessViewDimension.Texture2D }, Descriptor(2));

		// Shared with simultaneous access, so DirectX 11 draws into and reads the same memory that
		// DirectX 12 traces.
		ID3D12Resource Make(Format format) => _device.CreateCommittedResource(new HeapProperties(HeapType.Default) { CreationNodeMask = 1, VisibleNodeMask = 1 },
			HeapFlags.Shared, ResourceDescription.Texture2D(format, (uint)width, (uint)height, 1, 1, 1, 0, ResourceFlags.AllowRenderTarget | ResourceFlags.AllowUnorderedAccess | ResourceFlags.AllowSimultaneousAccess), ResourceStates.Common);
	}

	private ID3D11Texture2D Open(ID3D12Resource resource)
	{
		nint handle = _device.CreateSharedHandle(resource, null, null);

		try
		{
			using ID3D11Device5 open = _device11.QueryInterface<ID3D11Device5>();
			return open.OpenSharedResource1<ID3D11Texture2D>(handle);
		}
		finally
		{
			CloseHandle(handle);
		}
	}

	private ID3D12Resource Buffer(long size, HeapType heap, ResourceStates state, ResourceFlags flags = ResourceFlags.None)
	{
		// Never smaller than 256 bytes.
		return _device.CreateCommittedResource(new HeapProperties(heap), HeapFlags.None, ResourceDescription.Buffer((ulong)Math.Max(size, 256), flags), state);
	}

	/// <summary>A raw view over a memory of <paramref name="words"/> 32-bit words.</summary>
	private static Vortice.Direct3D12.ShaderResourceViewDescription RawView(long words) => new()
	{
		Format = Format.R32_Typeless,
		ViewDimension = Vortice.Direct3D12.ShaderResourceViewDimension.Buffer,
		Shader4ComponentMapping = ShaderComponentMapping.Default,
		Buffer = new Vortice.Direct3D12.BufferShaderResourceView { FirstElement = 0, NumElements = (uint)words, Flags = Vortice.Direct3D12.BufferShaderResourceViewFlags.Raw }
	};

	private CpuDescriptorHandle Descriptor(int index)
	{
		return _heap.GetCPUDescriptorHandleForHeapStart() + index * (int)_descriptorSize;
	}

	private GpuDescriptorHandle GpuDescriptor(int index) =>
		_heap.GetGPUDescriptorHandleForHeapStart() + index * (int)_descriptorSize;

	public void Dispose()
	{
		try
		{
			// Waits until the queue is idle, so Release(ulong.MaxValue) below and the disposals
			// cannot free memory the GPU still uses.
			ulong stamp = ++_fenceValue;
			_queue.Signal(_fence, stamp);
			WaitFor(stamp);
		}
		catch
		{
			// The device may already be lost: then nothing in flight needs waiting for.
		}

		Release(ulong.MaxValue);

		foreach (var model in _models)
			model.RayState = null;

		_models.Clear();
		_waiting.Clear();

		_startsWrite?.Dispose();
		_directionsWrite?.Dispose();
		_outputRead?.Dispose();
		_starts11?.Dispose();
		_directions11?.Dispose();
		_output11?.Dispose();
		_starts?.Dispose();
		_directions?.Dispose();
		_output?.Dispose();

		foreach (var (memory, _) in _instanceBuffers)
			memory?.Dispose();

		_scratch?.Dispose();
		_topScratch?.Dispose();
		_top?.Dispose();

		foreach (var memory in _geometryArenas.Concat(_structureArenas))
			memory.Buffer.Dispose();

		_table.Unmap(0);
		_table.Dispose();
		_packedSizesRead.Unmap(0);
		_packedSizesRead.Dispose();
		_packedSizes.Dispose();
		_heap.Dispose();
		_pipeline.Dispose();
		_rootSignature.Dispose();
		_list.Dispose();

		foreach (var allocator in _allocators)
			allocator.Dispose();

		_fence.Dispose();
		_fence11.Dispose();
		_queue.Dispose();
		_device.Dispose();
		_context.Dispose();
	}
}
