using System.Collections.Generic;

namespace NodeRunner.Data.Textures;

/// <summary>
/// Bc1 and Bc4 take 8 bytes per 4x4 block, the other BC formats 16; a 256x256 Bc1 level is 64x64
/// blocks, 32768 bytes.
/// </summary>
public enum TextureFormat
{
    Unknown = 0,
    Bc1,         // DXT1     — 8 bytes/4x4 block
    Bc2,         // DXT3     — 16 bytes/4x4 block
    Bc3,         // DXT5     — 16 bytes/4x4 block
    Bc4,         // ATI1     — 8 bytes/4x4 block (single channel)
    Bc5,         // ATI2     — 16 bytes/4x4 block (dual channel)
    Bc7,         // BPTC     — 16 bytes/4x4 block
    /// <summary>
    /// Unknown is zero, so an unset format field reads as Unknown rather than a real format.
    /// </summary>
    B8G8R8A8,    // uncompressed 32-bit
    B8G8R8X8,    // uncompressed 32-bit, alpha forced to 255
    R8G8B8A8,    // uncompressed 32-bit
    B5G5R5A1,    // uncompressed 16-bit
    A8,          // alpha-only
    L8,          // luminance-only
}

public interface ITextureReader
{
    /// <summary>Decode every texture in a .ytd file. Returns a dict keyed
    /// by TextureNameHash (uint32).</summary>
    IReadOnlyDictionary<uint, TextureData> ReadTextures(string path);
}

public interface ITextureParentReader
{
    /// <summary>Read the parent texture links from a child .ytd.</summary>
    IReadOnlyList<TextureParentLink> ReadParents(byte[] data);
}
