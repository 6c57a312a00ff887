using NodeRunner.Data.Models;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vortice.Direct3D11;

namespace NodeRunner.Render;

/// <summary>
/// A <see cref="Model"/> uploaded to the GPU: its vertex and index buffers plus one
/// draw part per <see cref="MeshPart"/>, each pointing at an already-uploaded texture.
/// </summary>
public sealed class GpuModel : IDisposable
{
    /// <summary>The overlay markings (the road lines, the ferris wheel's ride box) as their own
    /// model for the renderer's decal pass.</summary>
    public bool IsOverlay { get; }

    /// <summary>
    /// The model takes ownership of both buffers and releases them in Dispose; callers must not
    /// dispose them separately.
    /// </summary>
    internal GpuModel(ID3D11Buffer vertexBuffer, ID3D11Buffer indexBuffer,
        Part[] parts, int triangleCount, long byteSize)
    {
        VertexBuffer = vertexBuffer;
        IndexBuffer = indexBuffer;
        Parts        = parts;

        // Cached: the main-pass partition test runs per opaque part each frame.
        HasTranslucentParts = parts.Any(p => p.BlendMode == MeshBlendMode.Translucent);
        // Overlay requires every part to be alpha-blended; an empty parts array gives false here
        // even though All would return true on an empty sequence, so a model with no parts never
        // goes to the decal pass.
        IsOverlay = parts.Length > 0 && parts.All(p => p.BlendMode == MeshBlendMode.Translucent);
        // Water parts are tracked apart from alpha parts, so a water part counts toward neither
        // the translucent nor the overlay flag.
        HasWaterParts = parts.Any(p => p.BlendMode == MeshBlendMode.Water);
        TriangleCount = triangleCount;
        ByteSize      = byteSize;
    }

    /// <summary>Whether any part of this model draws with the water blend mode.</summary>
    public bool HasWaterParts { get; }

    internal ID3D11Buffer VertexBuffer { get; }
    internal ID3D11Buffer IndexBuffer  { get; }

    /// <summary>
    /// Per-vertex skin indices + weights (1/2/4/8 influences, per
    /// <see cref="MeshPart.VertexInfluences"/>), when the model is animated, else null.
    /// </summary>
    internal ID3D11Buffer? SkinBuffer { get; init; }

    /// <summary>
    /// The union of skin bones this model's parts reference, their joint palette slots;
    /// a part's canonical bone (<c>MeshPart.Bone</c>) indexes into this array to select
    /// the matching per-frame world matrix. Empty for unanimated models.
    /// </summary>
    internal int[]? BonePalette { get; init; }

    /// <summary>Whether this model draws its model-local transform through the skinning path.</summary>
    public bool IsSkinned => SkinBuffer != null;

    internal Part[] Parts { get; }
    internal bool HasTranslucentParts { get; }
    public int TriangleCount { get; }
    public long ByteSize { get; }

    /// <summary>CPU ray-pick accelerator, built lazily on the first cursor-ray pick; null until then.</summary>
    internal RayGeometry? RayGeometry { get; set; }

    /// <summary>
    /// Owner state that goes with <see cref="RayGeometry"/>, built the same way: null until the first pick.
    /// An owner slot here rather than a viewport-side table because a <c>GpuModel</c> belongs to one renderer.
    /// </summary>
    internal object? RayState { get; set; }

    /// <summary>Drop <see cref="RayGeometry"/> so the next pick against this model rebuilds it over the model's
    /// current vertices: <see cref="Edit.PropMesh"/> folds mesh edits into the <see cref="Model"/> in place,
    /// so a pick leased after an edit must not read the stale accelerator.</summary>
    public void DropRayGeometry() { RayGeometry = null; RayState = null; }

    /// <summary>
    /// True once a renderer's <c>OnModelDisposed</c> has torn this model's side tables down;
    /// reachable types (<see cref="MeshComposite"/>) consult it to refuse a second dispose
    /// instead of dangling into freed Vortice buffers.
    /// </summary>
    internal bool IsDisposed { get; private set; }

    public void Dispose()
    {
        // Set before releasing buffers so a reentrant or later dispose through a reachable type
        // sees the flag even if a buffer release throws.
        IsDisposed = true;
        VertexBuffer.Dispose();
        IndexBuffer.Dispose();
        // Only skinned models own a skin buffer; the palette is CPU-side and needs no release.
        SkinBuffer?.Dispose();
        // the cursor-ray accelerator and its owner state are CPU-side
        // (dropped with the model, the GC frees them).
    }

    /// <summary>
    /// FirstIndex, IndexCount and BaseVertex address the shared vertex and index buffers, so parts
    /// draw sub-ranges of one upload; e.g. FirstIndex 300 with IndexCount 90 draws 30 triangles.
    /// </summary>
    internal readonly record struct Part(
        int FirstIndex, int IndexCount, int BaseVertex,
        GpuTexture? Texture,
        MeshBlendMode BlendMode,
        MeshEmission Emission,
        // Additional multitexture layers, composited over Texture before emission.
        GpuTexture[]? Layers,
        TerrainBlendMode TerrainMode,
        // Vertex diffuse only (terrain draw elements); otherwise the flat shade applies.
        bool VertexColored,
        VehiclePaintSlot PaintSlot,
        int Mesh,
        GpuTexture? TintTexture,
        int BakedLighting,
        bool DarkeningDecal,
        bool Character,
        // The tangent-space normal map bound for bump sampling; null keeps vertex-normal lighting.
        GpuTexture? NormalTexture = null,
        GpuTexture? SpecularTexture = null,
        Vector2 Shine = default,
        GpuTexture? Palette = null);
}
