using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using Vortice.Direct3D11;
using NodeRunner.Data;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;

namespace NodeRunner.Render;

/// <summary>
/// The GPU geometry of a model and the ranges drawn from it; owns its buffers until they are taken.
/// </summary>
/// <remarks>An optional bone palette is kept in <see cref="BonePalette"/>.</remarks>
public sealed class PreparedModel : IDisposable
{
    // Loose buffers. Non-null only until the matching Take*Buffer call or Dispose.
    private ID3D11Buffer? _vertexBuffer;
    private ID3D11Buffer? _indexBuffer;
    private ID3D11Buffer? _skinBuffer;

    internal PreparedModel(ID3D11Buffer vertexBuffer, ID3D11Buffer indexBuffer, Range[] ranges,
        int triangleCount, long byteSize, ID3D11Buffer? skinBuffer = null)
    {
        _vertexBuffer = vertexBuffer;
        _indexBuffer = indexBuffer;
        _skinBuffer = skinBuffer;
        Ranges = ranges;
        TriangleCount = triangleCount;
        ByteSize = byteSize;
    }

    internal Range[] Ranges { get; }

    public int TriangleCount { get; }

    public long ByteSize { get; }

    /// <summary>
    /// Interlocked.Exchange hands each buffer out at most once, even across threads; a second take,
    /// or a take after Dispose, finds null and throws.
    /// </summary>
    internal ID3D11Buffer TakeVertexBuffer() =>
        Interlocked.Exchange(ref _vertexBuffer, null) ?? throw new InvalidOperationException("Model already finished.");

    internal ID3D11Buffer TakeIndexBuffer() =>
        Interlocked.Exchange(ref _indexBuffer, null) ?? throw new InvalidOperationException("Model already finished.");

    /// <summary>
    /// The skin buffer is optional, so a null result here is not an error and nothing is thrown.
    /// </summary>
    internal ID3D11Buffer? TakeSkinBuffer() =>
        Interlocked.Exchange(ref _skinBuffer, null);

    /// <summary>
    /// Init-only, so the palette is set when the model is built and cannot change afterwards.
    /// </summary>
    internal int[]? BonePalette { get; init; }

    internal RayGeometry? RayGeometry { get; init; }

    public void Dispose()
    {
        // Each exchange nulls its field before disposing, so calling Dispose twice does no harm,
        // and buffers already taken are left to whoever took them.
        Interlocked.Exchange(ref _vertexBuffer, null)?.Dispose();
        Interlocked.Exchange(ref _indexBuffer, null)?.Dispose();
        Interlocked.Exchange(ref _skinBuffer, null)?.Dispose();
    }

    /// <summary>One piece of geometry using a single material.</summary>
    internal readonly record struct Range(int Mesh, int FirstIndex, int IndexCount, int BaseVertex,
        MeshBlendMode BlendMode, MeshEmission Emission,
        bool Terrain, TerrainBlendMode TerrainMode,
        bool VertexColored,
        VehiclePaintSlot PaintSlot,
        bool Tinted,
        int BakedLighting,
        bool DarkeningDecal,
        bool Character,
        Vector2 Shine,
        bool Palette = false);
}
