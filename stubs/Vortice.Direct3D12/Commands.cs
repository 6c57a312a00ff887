// Stand-in for Vortice.Direct3D12, the Direct3D 12 API: a device's API, not served here. The command
// queue, allocators, lists and fences NodeRunner.Render calls; with no device, none is ever made.
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

public enum CommandListType
{
    Direct = 0,
    Bundle = 1,
    Compute = 2,
    Copy = 3,
}

[Flags]
public enum FenceFlags
{
    None = 0,
    Shared = 1,
    SharedCrossAdapter = 2,
}

public readonly struct CommandQueueDescription
{
    public CommandQueueDescription(CommandListType type)
    {
        Type = type;
    }

    public CommandListType Type { get; }
}

public sealed class ID3D12CommandQueue : ID3D12DeviceChild
{
    private ID3D12CommandQueue() { }

    /// <summary>
    /// Signal throws NotSupportedException here, and so does every other member of these objects,
    /// where Vortice would pass the call on to the Direct3D 12 runtime. D3D12CreateDevice in this
    /// stub gives no device to create these objects from.
    /// </summary>
    public Result Signal(ID3D12Fence fence, ulong value) => throw D3D12.Absent();

    public Result Wait(ID3D12Fence fence, ulong value) => throw D3D12.Absent();

    public void ExecuteCommandList(ID3D12CommandList commandList) => throw D3D12.Absent();
}

public sealed class ID3D12CommandAllocator : ID3D12DeviceChild
{
    private ID3D12CommandAllocator() { }

    public Result Reset() => throw D3D12.Absent();
}

public sealed class ID3D12Fence : ID3D12DeviceChild
{
    private ID3D12Fence() { }

    public ulong CompletedValue => throw D3D12.Absent();

    public Result SetEventOnCompletion(ulong value, nint eventHandle) => throw D3D12.Absent();
}

public sealed class ID3D12RootSignature : ID3D12DeviceChild
{
    private ID3D12RootSignature() { }
}

public sealed class ID3D12PipelineState : ID3D12DeviceChild
{
    private ID3D12PipelineState() { }
}

public struct ComputePipelineStateDescription
{
    public ID3D12RootSignature? RootSignature;
    public byte[]? ComputeShader;
}

public abstract class ID3D12CommandList : ID3D12DeviceChild
{
    private protected ID3D12CommandList() { }
}

public enum ResourceBarrierFlags
{
    None = 0,
    BeginOnly = 1,
    EndOnly = 2,
}

public sealed class ID3D12GraphicsCommandList4 : ID3D12CommandList
{
    private ID3D12GraphicsCommandList4() { }

    public Result Close() => throw D3D12.Absent();

    public Result Reset(ID3D12CommandAllocator allocator, ID3D12PipelineState? initialState = null) => throw D3D12.Absent();

    public void SetComputeRootSignature(ID3D12RootSignature rootSignature) => throw D3D12.Absent();

    public void SetPipelineState(ID3D12PipelineState pipelineState) => throw D3D12.Absent();

    public void SetDescriptorHeaps(params ID3D12DescriptorHeap[] heaps) => throw D3D12.Absent();

    public unsafe void SetComputeRoot32BitConstants(uint rootParameterIndex, uint count, void* data, uint destinationOffset) =>
        throw D3D12.Absent();

    public void SetComputeRootShaderResourceView(uint rootParameterIndex, ulong bufferLocation) => throw D3D12.Absent();

    public void SetComputeRootDescriptorTable(uint rootParameterIndex, GpuDescriptorHandle baseDescriptor) => throw D3D12.Absent();

    public void Dispatch(uint x, uint y, uint z) => throw D3D12.Absent();

    public void CopyBufferRegion(ID3D12Resource destination, ulong destinationOffset, ID3D12Resource source,
        ulong sourceOffset, ulong byteCount) => throw D3D12.Absent();

    public void ResourceBarrierTransition(ID3D12Resource resource, ResourceStates before, ResourceStates after,
        uint subresource, ResourceBarrierFlags flags) => throw D3D12.Absent();

    public void ResourceBarrierUnorderedAccessView(ID3D12Resource? resource) => throw D3D12.Absent();

    public void BuildRaytracingAccelerationStructure(BuildRaytracingAccelerationStructureDescription description,
        RaytracingAccelerationStructurePostBuildInfoDescription[]? postbuildInfo = null) => throw D3D12.Absent();

    public void CopyRaytracingAccelerationStructure(ulong destination, ulong source,
        RaytracingAccelerationStructureCopyMode mode) => throw D3D12.Absent();
}
