using System.Numerics;
using System.Runtime.InteropServices;

namespace WelreTo.Core.Mesh;

/// <summary>One corner as the GPU and the game exporters take it: position and normal first.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RenderVertex
{
    public Vector3 Position;
    public Vector3 Normal;
    public Vector4 Colour;
    public Vector2 UV;
    /// <summary>XYZ tangent, W the bitangent sign.</summary>
    public Vector4 Tangent;
    /// <summary>Second colour channel, packed R in the low byte (see <see cref="Pack"/>).</summary>
    public uint Colour1;
    public Vector2 UV1;

    /// <summary>Packs a 0..1 colour to RGBA bytes, R lowest.</summary>
    public static uint Pack(Vector4 c)
    {
        static uint B(float v) => (uint)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        return B(c.X) | B(c.Y) << 8 | B(c.Z) << 16 | B(c.W) << 24;
    }
}

/// <summary>The triangles of one material, built by <see cref="RenderMeshBuilder.Build"/>: a vertex per
/// face corner, and for each corner and triangle the mesh vertex and face it came from.</summary>
public sealed class RenderGroup
{
    public int MaterialId;
    public RenderVertex[] VertexArray = Array.Empty<RenderVertex>();
    public int[] IndexArray = Array.Empty<int>();
    /// <summary>Source face of each triangle.</summary>
    public int[] TriangleFaceArray = Array.Empty<int>();
    /// <summary>Source mesh vertex and face of each render vertex.</summary>
    public int[] CornerVert = Array.Empty<int>(), CornerFace = Array.Empty<int>();

    public IReadOnlyList<RenderVertex> Vertices => VertexArray;
    /// <summary>Three per triangle, into <see cref="Vertices"/>.</summary>
    public IReadOnlyList<int> Indices => IndexArray;
}
