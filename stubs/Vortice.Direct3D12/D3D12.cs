// Stand-in for Vortice.Direct3D12, the Direct3D 12 API: a device's API, not served here. A plain
// stand-in with only the members NodeRunner.Render calls. It has no Direct3D 12 device: creating one
// answers "unsupported", so the callers go on without ray-traced reflections, and nothing else in
// it can be reached.
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D12;

public static class D3D12
{
    /// <summary>D3D12_RAYTRACING_ACCELERATION_STRUCTURE_BYTE_ALIGNMENT.</summary>
    public const uint RaytracingAccelerationStructureByteAlignment = 256;

    /// <summary>DXGI_ERROR_UNSUPPORTED: this stand-in has no Direct3D 12 device to give.</summary>
    public static readonly Result Unsupported = new(0x887A0004u);

    public static Result D3D12CreateDevice(IDXGIAdapter? adapter, FeatureLevel minFeatureLevel, out ID3D12Device5? device)
    {
        device = null;
        return Unsupported;
    }

    internal static NotSupportedException Absent() =>
        new("No Direct3D 12 device: Vortice.Direct3D12 is a stand-in here.");
}

/// <summary>What every Direct3D 12 object shares: it is released by Dispose.</summary>
public abstract class ID3D12DeviceChild : IDisposable
{
    private protected ID3D12DeviceChild() { }

    public void Dispose() { }
}

public sealed class ID3D12Device5 : IDisposable
{
    private ID3D12Device5() { }

    public FeatureDataD3D12Options5 Options5 => throw D3D12.Absent();

    public ID3D12CommandQueue CreateCommandQueue(CommandQueueDescription description) => throw D3D12.Absent();

    public ID3D12CommandAllocator CreateCommandAllocator(CommandListType type) => throw D3D12.Absent();

    public T CreateCommandList<T>(uint nodeMask, CommandListType type, ID3D12CommandAllocator allocator) where T : ID3D12CommandList =>
        throw D3D12.Absent();

    public ID3D12Fence CreateFence(ulong initialValue, FenceFlags flags) => throw D3D12.Absent();

    public nint CreateSharedHandle(ID3D12DeviceChild deviceChild, object? attributes, string? name) => throw D3D12.Absent();

    public ID3D12RootSignature CreateRootSignature(uint nodeMask, byte[] blob) => throw D3D12.Absent();

    public ID3D12PipelineState CreateComputePipelineState(ComputePipelineStateDescription description) => throw D3D12.Absent();

    public ID3D12DescriptorHeap CreateDescriptorHeap(DescriptorHeapDescription description) => throw D3D12.Absent();

    public uint GetDescriptorHandleIncrementSize(DescriptorHeapType type) => throw D3D12.Absent();

    public ID3D12Resource CreateCommittedResource(HeapProperties heapProperties, HeapFlags heapFlags,
        ResourceDescription description, ResourceStates initialState) => throw D3D12.Absent();

    public void CreateShaderResourceView(ID3D12Resource? resource, ShaderResourceViewDescription? description,
        CpuDescriptorHandle destination) => throw D3D12.Absent();

    public void CreateUnorderedAccessView(ID3D12Resource? resource, ID3D12Resource? counter,
        UnorderedAccessViewDescription? description, CpuDescriptorHandle destination) => throw D3D12.Absent();

    public RaytracingAccelerationStructurePrebuildInfo GetRaytracingAccelerationStructurePrebuildInfo(
        BuildRaytracingAccelerationStructureInputs inputs) => throw D3D12.Absent();

    public void Dispose() { }
}

public struct FeatureDataD3D12Options5
{
    public RaytracingTier RaytracingTier;
}

public enum RaytracingTier
{
    NotSupported = 0,
    Tier1_0 = 10,
    Tier1_1 = 11,
}
