// Stand-in for CodeWalker's game resource files (CodeWalker.GameFiles): drawables, fragments,
// texture dictionaries, bounds and clip dictionaries. The game's binary resources are read, and
// built from the XML a file was made from, by the project's own NodeRunner.Data.Native (see
// Native); what it cannot build (fragments, drawable and clip dictionaries) says so
// (NotSupportedException). In-memory edits of a bound's polygons are plain and do their real work.
using NodeRunner.Data.FileSystem;
using SharpDX;
using Nm = NodeRunner.Data.Native.Models;
using Nt = NodeRunner.Data.Native.Textures;
using Nc = NodeRunner.Data.Native.Collisions;

namespace CodeWalker.GameFiles;

/// <summary>A game file: its archive entry, whether it loaded, and why not.</summary>
public abstract class GameFile
{
    public RpfFileEntry? RpfFileEntry;
    public string Name = "";
    public bool Loaded;
    public string? LoadException;
    /// <summary>The XML the file was made from or read as, with its textures, which Save builds.</summary>
    internal XmlExport? Source;

    /// <summary>Reads a resource file; a kind that NodeRunner.Data.Native does not read says so.</summary>
    public virtual void Load(byte[] data) => throw new NotSupportedException(StandIn.NoResources + " (" + GetType().Name + ")");
    /// <summary>Reads an archive entry's data; a resource as the archive gives it, without its header, gets it back.</summary>
    public virtual void Load(byte[] data, RpfFileEntry entry)
    {
        RpfFileEntry = entry;
        if (entry is RpfResourceFileEntry r && (data.Length < 4 || BitConverter.ToUInt32(data) != 0x37435352))   // "RSC7"
            data = ResourceBuilder.AddResourceHeader(r, ResourceBuilder.Compress(data));
        Load(data);
    }

    /// <summary>Builds the resource bytes; a kind that NodeRunner.Data.Native does not build says so.</summary>
    public virtual byte[] Save() => throw new NotSupportedException(StandIn.NoResources + " (" + GetType().Name + ")");
}

public class ResourcePointerList64<T> { public T[] data_items = Array.Empty<T>(); }
public class ResourcePointerArray64<T> { public T[] data_items = Array.Empty<T>(); }
public class ResourceSimpleList64<T> { public T[] data_items = Array.Empty<T>(); }

// ---- textures ----

public class TextureBase
{
    public string Name = "";
    public uint NameHash;
}

public class Texture : TextureBase
{
    public int Width, Height, Depth = 1, Levels = 1, Stride;
    public TextureFormat Format;
    public byte[]? Data;
}

public enum TextureFormat : uint { D3DFMT_A8R8G8B8 = 21, D3DFMT_DXT1 = 0x31545844, D3DFMT_DXT3 = 0x33545844, D3DFMT_DXT5 = 0x35545844, D3DFMT_ATI1 = 0x31495441, D3DFMT_ATI2 = 0x32495441, D3DFMT_BC7 = 0x20374342, D3DFMT_A8 = 28, D3DFMT_L8 = 50 }

public class TextureDictionary
{
    public ResourcePointerList64<Texture>? Textures;

    /// <summary>The texture whose lower-cased name has this hash.</summary>
    public Texture? Lookup(uint hash)
        => Textures?.data_items?.FirstOrDefault(t => t != null && (t.NameHash == hash || JenkHash.GenHash(t.Name) == hash));
}

public class YtdFile : GameFile
{
    public TextureDictionary? TextureDict;

    public override void Load(byte[] data)
    {
        Native.Read(data, Name, (n, c, h) => Nt.YtdXml.Export(n, c, h), out var xml);
        TextureDict = Native.Textures(xml);
        Loaded = true;
    }

    public override byte[] Save() => Native.Build(this, Nt.YtdXml.Convert);
}

// ---- drawables ----

public enum VertexSemantics { Position = 0, BlendWeights = 1, BlendIndices = 2, Normal = 3, Colour0 = 4, Colour1 = 5, TexCoord0 = 6, TexCoord1 = 7, TexCoord2 = 8, TexCoord3 = 9, TexCoord4 = 10, TexCoord5 = 11, TexCoord6 = 12, TexCoord7 = 13, Tangent = 14, Binormal = 15 }

public enum VertexComponentType : byte { Nothing = 0, Half2 = 1, Float = 2, Half4 = 3, FloatUnk = 4, Float2 = 5, Float3 = 6, Float4 = 7, UByte4 = 8, Colour = 9, RGBA8SNorm = 10 }

/// <summary>Which components a vertex holds (bit i for component i) and the type of each.</summary>
public class VertexDeclaration
{
    public uint Flags;
    public VertexComponentType[] Types = new VertexComponentType[16];
    public VertexComponentType GetComponentType(int index) => index >= 0 && index < Types.Length ? Types[index] : VertexComponentType.Nothing;
}

/// <summary>A geometry's vertices, held per component as four floats each.</summary>
public class VertexData
{
    public int VertexCount;
    /// <summary>The layout type its XML names (GTAV1...).</summary>
    public string? VertexType;
    public VertexDeclaration? Info = new();
    /// <summary>Components[component][vertex]; colours are 0 to 255 per channel.</summary>
    public Vector4[]?[] Components = new Vector4[]?[16];

    Vector4 At(int v, int c) => c >= 0 && c < Components.Length && Components[c] is { } a && v >= 0 && v < a.Length ? a[v] : default;
    public Vector3 GetVector3(int v, int c) { var q = At(v, c); return new Vector3(q.X, q.Y, q.Z); }
    public Vector2 GetVector2(int v, int c) { var q = At(v, c); return new Vector2(q.X, q.Y); }
    public Vector4 GetVector4(int v, int c) => At(v, c);
    public Half2 GetHalf2(int v, int c) { var q = At(v, c); return new Half2(q.X, q.Y); }
    public Half4 GetHalf4(int v, int c) { var q = At(v, c); return new Half4(q.X, q.Y, q.Z, q.W); }
    public Color GetColour(int v, int c) { var q = At(v, c); return new Color((byte)q.X, (byte)q.Y, (byte)q.Z, (byte)q.W); }
}

public class IndexBuffer
{
    public uint IndicesCount;
    public ushort[]? Indices;
}

public class ShaderParameter
{
    /// <summary>0 for a texture, otherwise the number of vectors.</summary>
    public byte DataType;
    public object? Data;
}

public class ShaderParametersBlock
{
    public ShaderParameter[]? Parameters;
    public MetaHash[]? Hashes;
}

public class ShaderFX
{
    public MetaHash Name;
    public MetaHash FileName;
    public ShaderParametersBlock? ParametersList;
}

public class ShaderGroup
{
    public TextureDictionary? TextureDictionary;
    public ResourcePointerArray64<ShaderFX>? Shaders;
}

public class DrawableGeometry
{
    public VertexData? VertexData;
    public IndexBuffer? IndexBuffer;
    public ushort ShaderID;
    public ShaderFX? Shader;
    public uint VerticesCount;
    public uint IndicesCount;
    public uint TrianglesCount;
}

public class DrawableModel
{
    public DrawableGeometry[]? Geometries;
    public byte HasSkin;
    public int BoneIndex;
}

public class DrawableModelsBlock
{
    public DrawableModel[]? High, Med, Low, VLow;
}

public class Bone
{
    public string? Name;
    public ushort Tag;
    public short ParentIndex = -1;
    public short Index;
    public Vector3 Translation;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    public Matrix AbsTransform = Matrix.Identity;
}

public class BonesBlock { public Bone[]? Items; }

public class Skeleton { public BonesBlock? Bones; }

public class DrawableBase
{
    public ShaderGroup? ShaderGroup;
    public DrawableModelsBlock? DrawableModels;
    public Skeleton? Skeleton;
    public Vector3 BoundingBoxMin, BoundingBoxMax, BoundingCenter;
    public float BoundingSphereRadius;

    /// <summary>Every model of every level of detail.</summary>
    public DrawableModel[]? AllModels
    {
        get
        {
            var m = DrawableModels;
            if (m == null) return null;
            return (m.High ?? []).Concat(m.Med ?? []).Concat(m.Low ?? []).Concat(m.VLow ?? []).ToArray();
        }
    }
}

public class Drawable : DrawableBase
{
    public string Name = "";
    public Bounds? Bound;
}

public class FragDrawable : DrawableBase
{
    public string Name = "";
    public Bounds? Bound;
}

public class FragPhysicsLOD
{
    public Bounds? Bound;
    public ResourcePointerArray64<object>? Children;
}

public class FragPhysicsLODGroup { public FragPhysicsLOD? PhysicsLOD1, PhysicsLOD2, PhysicsLOD3; }

public class FragType
{
    public FragDrawable? Drawable;
    public FragPhysicsLODGroup? PhysicsLODGroup;
    public ResourceSimpleList64<object>? GlassWindows;
    public ResourcePointerList64<object>? Cloths;
}

public class YdrFile : GameFile
{
    public Drawable? Drawable;

    public override void Load(byte[] data)
    {
        var root = Native.Read(data, Name, (n, c, h) => Nm.YdrXml.Export(n, c, h, new()), out var xml);
        Drawable = new Drawable();
        ModelXml.ReadDrawable(root, Drawable);
        Drawable.ShaderGroup?.TextureDictionary = Native.Textures(xml);
        Source = Native.Source(xml);
        Loaded = true;
    }

    public override byte[] Save() => Native.Build(this, s => Nm.YdrXml.Convert(s with { Text = Native.Triangles(s.Text, Drawable) }));
}

public class DrawableDictionary
{
    public ResourcePointerArray64<Drawable>? Drawables;
}

public class YddFile : GameFile
{
    public DrawableDictionary? DrawableDict;
    public Drawable[]? Drawables;
    public Dictionary<uint, Drawable>? Dict;

    public override void Load(byte[] data)
    {
        var root = Native.Read(data, Name, (n, c, h) => Nm.YddXml.Export(n, c, h, new(), Native.Name), out var xml);
        var y = XmlYdd.Read(root.OwnerDocument, Native.Dds(xml));
        (DrawableDict, Drawables, Dict, Source, Loaded) = (y.DrawableDict, y.Drawables, y.Dict, Native.Source(xml), true);
    }
}

public class YftFile : GameFile
{
    public FragType? Fragment;

    public override void Load(byte[] data)
    {
        var root = Native.Read(data, Name, (n, c, h) => Nm.YftXml.Export(n, c, h, new()), out var xml);
        Fragment = XmlYft.Read(root.OwnerDocument, Native.Dds(xml)).Fragment;
        Source = Native.Source(xml);
        Loaded = true;
    }
}

public class YbnFile : GameFile
{
    public Bounds? Bounds;

    public override void Load(byte[] data)
    {
        Bounds = ModelXml.ReadBounds(Native.Read(data, Name, (n, c, h) => Nc.YbnXml.Export(n, c, h), out var xml)["Bounds"]!);
        Source = Native.Source(xml);
        Loaded = true;
    }

    public override byte[] Save() => Native.Build(this, s => Nc.YbnXml.Convert(Native.Polygons(s.Text, Bounds)));
}
