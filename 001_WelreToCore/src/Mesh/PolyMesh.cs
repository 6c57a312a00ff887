using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>An undirected edge between two vertex indices.</summary>
public readonly record struct EdgeKey(int A, int B)
{
    /// <summary>
    /// Puts the smaller index first, so the same undirected edge always compares equal.
    /// </summary>
    public static EdgeKey Make(int a, int b) => a < b ? new(a, b) : new(b, a);
    public bool Has(int v) => A == v || B == v;
    /// <summary>
    /// Returns A for any v that is not A, including vertices that are not on the edge.
    /// </summary>
    public int Other(int v) => v == A ? B : A;
}

/// <summary>
/// A polygon face with per-corner attributes.
/// </summary>
public sealed class Face
{
    public int[] V;
    public Vector2[] UV;
    public Vector4[] Col;
    /// <summary>
    /// Col1 and UV1 may be null or shorter than V. Readers must check, as Col1At does.
    /// </summary>
    public Vector4[]? Col1;       // optional second colour channel
    public Vector2[]? UV1;        // optional second UV channel
    public int MatId;
    public uint Smooth;

    public int Count => V.Length;

    public Face(int[] v, int matId = 0, uint smooth = 0)
    {
        V = v;
        UV = new Vector2[v.Length];
        Col = new Vector4[v.Length];
        for (int i = 0; i < v.Length; i++) Col[i] = PolyMesh.DefaultColour;
        MatId = matId;
        Smooth = smooth;
    }

    /// <summary>
    /// This leaves the arrays null for the object initialisers below, which must set every one of
    /// them.
    /// </summary>
    private Face() { V = null!; UV = null!; Col = null!; }

    /// <summary>Builds a face sharing the caller's arrays. Used by converters
    /// that have already computed per-corner attribute arrays by hand.</summary>
    public static Face FromArrays(int[] v, Vector2[] uv, Vector4[] col, Vector4[]? col1, int matId, uint smooth) =>
        new()
        {
            V = v, UV = uv, Col = col, Col1 = col1,
            MatId = matId, Smooth = smooth,
        };

    public Face Clone() => new()
    {
        V = (int[])V.Clone(),
        UV = (Vector2[])UV.Clone(),
        Col = (Vector4[])Col.Clone(),
        Col1 = (Vector4[]?)Col1?.Clone(),
        UV1 = (Vector2[]?)UV1?.Clone(),
        MatId = MatId,
        Smooth = Smooth,
    };

    /// <summary>Vertex index within this face for mesh vert index, or -1.</summary>
    public int IndexOf(int vert) => Array.IndexOf(V, vert);

    /// <summary>Reverses winding without moving anything on screen.</summary>
    public void Flip()
    {
        // Every per-corner array is reversed together, so each corner keeps its own UVs and
        // colours.
        Array.Reverse(V);
        Array.Reverse(UV);
        Array.Reverse(Col);
        if (Col1 != null) Array.Reverse(Col1);
        if (UV1 != null) Array.Reverse(UV1);
    }

    /// <summary>Col1 at a corner, or zero if the face has none.</summary>
    public Vector4 Col1At(int i) => Col1 == null || i >= Col1.Length ? Vector4.Zero : Col1[i];
}
