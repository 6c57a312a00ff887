/*
 * Plain data holders for a drawable being turned into XML. XmlDrawable gathers four model lists,
 * shaders, textures, four LOD distances and flags, an optional skeleton, bounds and raw light
 * blobs. Models hold geometries, and each geometry holds vertex bytes, 16-bit indices and the
 * VertexLayout that describes those bytes. None of the classes has any behaviour.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Textures;

namespace NodeRunner.Data.Native.Models;

internal sealed class XmlDrawable
{
    /// <summary>Éléments d'une portée, du plus détaillé à l'abstrait.</summary>
    public readonly List<XmlModel>[] Models =
    {
        new(), new(), new(), new(),
    };

    public string Name = "";

    public readonly List<XmlShader> Shaders = [];
    public List<XmlTexture> Textures = [];
    /// <summary>
    /// Both arrays hold four entries, the same count as the Models lists.
    /// </summary>
    public readonly float[] LodDistances = new float[4];
    public readonly byte[] LodFlags = new byte[4];
    public XmlSkeleton Skeleton;
    public Vector3 SphereCenter, BoxMin, BoxMax;
    public float SphereRadius;
    public XmlBound Bound;

    /// <summary>Lumières, encore sous leur forme binaire.</summary>
    public readonly List<byte[]> Lights = [];
}

internal sealed class XmlSkeleton
{
    public readonly List<XmlBone> Bones = [];
    public uint Unknown1C, Unknown50, Unknown54, Unknown58;
}

internal sealed class XmlBone
{
    public ushort Tag, Flags;
    public short Index, Parent, Sibling;
    public Vector3 Translation, Scale;
    public Quaternion Rotation;
    public Vector4 TransformUnknown;
    public string Name = "";
}

internal sealed class XmlShader
{
    public readonly List<XmlShaderParameter> Parameters = [];
    /// <summary>
    /// Shader and file names are kept as 32-bit numbers, not strings; only a parameter's Texture is
    /// a string.
    /// </summary>
    public uint Name, FileName;
    public byte RenderBucket;
}

internal sealed class XmlShaderParameter
{
    public uint Name;

    /// <summary>Nom du fichier texture, si le paramètre en désigne un.</summary>
    public string Texture;

    public Vector4[] Values = Array.Empty<Vector4>();
}

internal sealed class XmlModel
{
    public readonly List<XmlGeometry> Geometries = [];

    public byte RenderMask, Flags, BoneIndex, Unknown1;
}

internal sealed class XmlGeometry
{
    /// <summary>Sommets, dans la disposition décrite par Declaration.</summary>
    public byte[] Vertices = Array.Empty<byte>();

    public ushort[] Indices = Array.Empty<ushort>();
    public ushort Shader, VertexFlags;
    /// <summary>
    /// Declaration.Stride gives the byte size of one vertex, summed over the attribute bits set in
    /// its flags.
    /// </summary>
    public VertexLayout Declaration;
    public Vector4 BoxMin, BoxMax;
    public int VertexCount;
}
