/*
 * Holds an occlusion check that reports every sphere as visible, and a record describing one
 * loaded texture with its GPU copy.
 */
using System.Numerics;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using NodeRunner.Render;
using Vortice.Direct3D11;

namespace NodeRunner.App.World;

internal sealed class OcclusionCuller
{
    public bool IsHidden(Vector3 center, float radius)
    {
        // The centre and radius are ignored.
        return false;
    }
}

internal sealed record PreviewTexture(
    string Name,
    string Source,
    int Width,
    int Height,
    TextureFormat Format,
    int MipLevels,
    GpuTexture Texture);
