/*
 * Walks RenderWare binary streams as nested chunks. At reads a 12-byte header of type, size and
 * version stamp and describes the payload that follows it. Children steps through consecutive
 * chunks inside a payload, and Child and ReadString build on those chunks.
 */
using System.Buffers.Binary;
using System.Text;

namespace NodeRunner.Data.Native.Classic;

/// <summary>En-tête RenderWare d'un bloc binaire classique.</summary>
public readonly record struct RwChunk(uint Type, int Offset, int Size, uint Version)
{
    public const uint Struct = 0x01;

    public const uint String = 0x02;

    public const uint Extension = 0x03;

    public const uint Texture = 0x06;

    public const uint Material = 0x07;

    public const uint MaterialList = 0x08;

    public const uint FrameList = 0x0E;

    public const uint Geometry = 0x0F;

    public const uint Clump = 0x10;

    public const uint Atomic = 0x14;

    public const uint TextureNative = 0x15;

    public const uint TextureDictionary = 0x16;

    public const uint GeometryList = 0x1A;

    public const uint FrameName = 0x253F2FE;

    public int End => Offset + Size;

    /// <summary>Lit un bloc RenderWare à l'offset indiqué.</summary>
    public static RwChunk? At(byte[] data, int at, int limit)
    {
        // limit is the end of the enclosing payload, and a header that would cross it gives null.
        if (at < 0 || at + 12 > limit || limit > data.Length)
            return null;

        var type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
        var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4));
        var build = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 8));
        // The sum of an int and a uint is computed as a long, so a huge size cannot wrap past the
        // check; a payload that runs past limit gives null.
        return at + 12 + size <= limit ? new RwChunk(type, at + 12, (int)size, DecodeVersion(build)) : null;
    }

    /// <summary>Décode une version RenderWare telle que lue par le moteur.</summary>
    public static uint DecodeVersion(uint stamp)
    {
        // A stamp with an empty high half is shifted left 8, so 0x310 gives 0x31000; otherwise its
        // fields are repacked, so 0x1803FFFF gives (0x6000 + 0x30000) | 0x03 = 0x36003.
        return (stamp & 0xFFFF0000) == 0
            ? stamp << 8
            : (((stamp >> 14) & 0x0003FF00) + 0x00030000) | ((stamp >> 16) & 0x0000003F);
    }

    /// <summary>Enfants immédiats de ce bloc.</summary>
    public List<RwChunk> Children(byte[] data)
    {
        var result = new List<RwChunk>();
        var next = Offset;
        // Stops at the first chunk that does not fit in the payload, and any bytes left after it
        // are ignored.
        while (At(data, next, End) is { } child)
        {
            result.Add(child);
            next = child.End;
        }
        return result;
    }

    /// <summary>Premier enfant du type demandé.</summary>
    public RwChunk? Child(byte[] data, uint type)
    {
        // Rescans all children on each call.
        foreach (var child in Children(data))
        {
            if (child.Type == type)
                return child;
        }
        return null;
    }

    /// <summary>Lit une chaîne ASCII terminée par zéro.</summary>
    public string ReadString(byte[] data)
    {
        var text = data.AsSpan(Offset, Size);
        var zero = text.IndexOf((byte)0);
        // Without a zero byte, the whole payload is the string.
        return Encoding.ASCII.GetString(zero < 0 ? text : text[..zero]);
    }
}
