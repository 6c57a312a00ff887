// Stand-in for Vortice.Direct3D12, the Direct3D 12 API: a device's API, not served here. The
// raytracing structures' descriptions NodeRunner.Render fills in: plain values, never built here.
using System.Runtime.InteropServices;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D12;

public enum RaytracingAccelerationStructureType
{
    TopLevel = 0,
    BottomLevel = 1,
}

[Flags]
public enum RaytracingAccelerationStructureBuildFlags
{
    None = 0,
    AllowUpdate = 1,
    AllowCompaction = 2,
    PreferFastTrace = 4,
    PreferFastBuild = 8,
    MinimizeMemory = 16,
    PerformUpdate = 32,
}

/// <summary>
/// Only Clone and Compact are given here; D3D12 also has copy modes for tools visualization,
/// serialization and deserialization.
/// </summary>
public enum RaytracingAccelerationStructureCopyMode
{
    Clone = 0,
    Compact = 1,
}

[Flags]
public enum RaytracingGeometryFlags
{
    None = 0,
    Opaque = 1,
    NoDuplicateAnyHitInvocation = 2,
}

public readonly record struct GpuVirtualAddressAndStride(ulong StartAddress, ulong StrideInBytes);

public readonly record struct RaytracingGeometryTrianglesDescription(
    GpuVirtualAddressAndStride VertexBuffer, Format VertexFormat, uint VertexCount, ulong Transform3x4,
    ulong IndexBuffer, Format IndexFormat, uint IndexCount);

public readonly record struct RaytracingGeometryDescription(
    RaytracingGeometryTrianglesDescription Triangles, RaytracingGeometryFlags Flags);

public struct BuildRaytracingAccelerationStructureInputs
{
    public RaytracingAccelerationStructureType Type;
    public RaytracingAccelerationStructureBuildFlags Flags;
    public uint DescriptorsCount;
    /// <summary>A bottom structure's meshes.</summary>
    public RaytracingGeometryDescription[]? GeometryDescriptions;
    /// <summary>A top structure's instances, in the card's memory.</summary>
    public ulong InstanceDescriptions;
}

public struct RaytracingAccelerationStructurePrebuildInfo
{
    public ulong ResultDataMaxSizeInBytes;
    public ulong ScratchDataSizeInBytes;
    public ulong UpdateScratchDataSizeInBytes;
}

public enum RaytracingAccelerationStructurePostBuildInfoType
{
    CompactedSize = 0,
    ToolsVisualization = 1,
    Serialization = 2,
    CurrentSize = 3,
}

public struct RaytracingAccelerationStructurePostBuildInfoDescription
{
    public ulong DestBuffer;
    public RaytracingAccelerationStructurePostBuildInfoType InfoType;
}

public readonly record struct BuildRaytracingAccelerationStructureDescription(
    ulong DestAccelerationStructureData, BuildRaytracingAccelerationStructureInputs Inputs,
    ulong SourceAccelerationStructureData, ulong ScratchAccelerationStructureData);

/// <summary>One object of a top structure, 64 bytes as the card reads it.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RaytracingInstanceDescription
{
    public Matrix3x4 Transform;
    public UInt24 InstanceID;
    public byte InstanceMask;
    public UInt24 InstanceContributionToHitGroupIndex;
    public byte Flags;
    public ulong AccelerationStructure;
}
