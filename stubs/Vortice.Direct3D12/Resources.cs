// Stand-in for Vortice.Direct3D12, the Direct3D 12 API: a device's API, not served here. The
// resources, heaps, descriptors and views NodeRunner.Render calls; the descriptions are plain values,
// and with no device no resource is ever made.
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.Direct3D12;

public enum HeapType
{
    Default = 1,
    Upload = 2,
    Readback = 3,
    Custom = 4,
}

[Flags]
public enum HeapFlags
{
    None = 0,
    Shared = 1,
}

public struct HeapProperties
{
    public HeapProperties(HeapType type)
    {
        Type = type;
    }

    public HeapType Type;
    public uint CreationNodeMask;
    public uint VisibleNodeMask;
}

[Flags]
public enum ResourceFlags
{
    None = 0,
    AllowRenderTarget = 1,
    AllowDepthStencil = 2,
    AllowUnorderedAccess = 4,
    DenyShaderResource = 8,
    AllowCrossAdapter = 16,
    AllowSimultaneousAccess = 32,
}

public enum ResourceDimension
{
    Unknown = 0,
    Buffer = 1,
    Texture1D = 2,
    Texture2D = 3,
    Texture3D = 4,
}

public struct ResourceDescription
{
    public ResourceDimension Dimension;
    public ulong Alignment;
    public ulong Width;
    public uint Height;
    public ushort DepthOrArraySize;
    public ushort MipLevels;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceFlags Flags;

    /// <summary>
    /// Vortice's Buffer helper also sets a row-major texture layout, which Direct3D 12 requires for
    /// buffers. This stub's ResourceDescription has no layout field, so nothing here carries that
    /// value.
    /// </summary>
    public static ResourceDescription Buffer(ulong sizeInBytes, ResourceFlags flags = ResourceFlags.None) => new()
    {
        Dimension = ResourceDimension.Buffer,
        Width = sizeInBytes,
        Height = 1,
        DepthOrArraySize = 1,
        MipLevels = 1,
        Format = Format.Unknown,
        SampleDescription = new SampleDescription(1, 0),
        Flags = flags,
    };

    public static ResourceDescription Texture2D(Format format, uint width, uint height, ushort arraySize = 1,
        ushort mipLevels = 0, uint sampleCount = 1, uint sampleQuality = 0, ResourceFlags flags = ResourceFlags.None) => new()
    {
        Dimension = ResourceDimension.Texture2D,
        Width = width,
        Height = height,
        DepthOrArraySize = arraySize,
        MipLevels = mipLevels,
        Format = format,
        SampleDescription = new SampleDescription(sampleCount, sampleQuality),
        Flags = flags,
    };
}

/// <summary>A byte range of a resource, as Map reads it.</summary>
public struct Range
{
    public nuint Begin;
    public nuint End;
}

public sealed class ID3D12Resource : ID3D12DeviceChild
{
    private ID3D12Resource() { }

    /// <summary>
    /// Every member of these resource and descriptor-heap objects throws NotSupportedException
    /// here, where Vortice asks the driver. In Vortice, Map would store the mapped pointer through
    /// data and GPUVirtualAddress would give the resource's real address.
    /// </summary>
    public ResourceDescription Description => throw D3D12.Absent();

    public ulong GPUVirtualAddress => throw D3D12.Absent();

    public unsafe Result Map(uint subresource, Range? readRange, void** data) => throw D3D12.Absent();

    public unsafe Result Map<T>(uint subresource, Range? readRange, T** data) where T : unmanaged => throw D3D12.Absent();

    public void Unmap(uint subresource) => throw D3D12.Absent();
}

public enum DescriptorHeapType
{
    ConstantBufferViewShaderResourceViewUnorderedAccessView = 0,
    Sampler = 1,
    RenderTargetView = 2,
    DepthStencilView = 3,
}

[Flags]
public enum DescriptorHeapFlags
{
    None = 0,
    ShaderVisible = 1,
}

public readonly struct DescriptorHeapDescription
{
    public DescriptorHeapDescription(DescriptorHeapType type, uint descriptorCount, DescriptorHeapFlags flags = DescriptorHeapFlags.None)
    {
        Type = type;
        DescriptorCount = descriptorCount;
        Flags = flags;
    }

    public DescriptorHeapType Type { get; }
    public uint DescriptorCount { get; }
    public DescriptorHeapFlags Flags { get; }
}

public sealed class ID3D12DescriptorHeap : ID3D12DeviceChild
{
    private ID3D12DescriptorHeap() { }

    public CpuDescriptorHandle GetCPUDescriptorHandleForHeapStart() => throw D3D12.Absent();

    public GpuDescriptorHandle GetGPUDescriptorHandleForHeapStart() => throw D3D12.Absent();
}

/// <summary>Where a descriptor is for the host; a later one is an offset in bytes away.</summary>
public readonly record struct CpuDescriptorHandle(nuint Ptr)
{
    public static CpuDescriptorHandle operator +(CpuDescriptorHandle handle, int offset) => new((nuint)((nint)handle.Ptr + offset));
}

/// <summary>Where a descriptor is for the card; a later one is an offset in bytes away.</summary>
public readonly record struct GpuDescriptorHandle(ulong Ptr)
{
    public static GpuDescriptorHandle operator +(GpuDescriptorHandle handle, int offset) => new((ulong)((long)handle.Ptr + offset));
}

/// <summary>D3D12_DEFAULT_SHADER_4_COMPONENT_MAPPING: red, green, blue and alpha from where they are.</summary>
public static class ShaderComponentMapping
{
    public const uint Default = 0x1688;
}

public enum ShaderResourceViewDimension
{
    Unknown = 0,
    Buffer = 1,
    Texture2D = 4,
    RaytracingAccelerationStructure = 11,
}

[Flags]
public enum BufferShaderResourceViewFlags
{
    None = 0,
    Raw = 1,
}

public struct BufferShaderResourceView
{
    public ulong FirstElement;
    public uint NumElements;
    public uint StructureByteStride;
    public BufferShaderResourceViewFlags Flags;
}

public struct ShaderResourceViewDescription
{
    public Format Format;
    public ShaderResourceViewDimension ViewDimension;
    public uint Shader4ComponentMapping;
    public BufferShaderResourceView Buffer;
}

public enum UnorderedAccessViewDimension
{
    Unknown = 0,
    Buffer = 1,
    Texture2D = 4,
}

public struct UnorderedAccessViewDescription
{
    public Format Format;
    public UnorderedAccessViewDimension ViewDimension;
}
