// Stand-in for CodeWalker's texture conversion (CodeWalker.Utils). Textures only exist here when
// a game texture dictionary was read, which the stand-in cannot do; these calls say so.
using CodeWalker.GameFiles;

namespace CodeWalker.Utils;

public static class DDSIO
{
    public static byte[] GetDDSFile(Texture texture) => throw new NotSupportedException("CodeWalker stand-in: game textures cannot be converted here (" + texture?.Name + ").");
    public static Texture GetTexture(byte[] ddsFile) => throw new NotSupportedException("CodeWalker stand-in: DDS files cannot be read into game textures here.");
    public static byte[] GetPixels(Texture texture, int mip) => throw new NotSupportedException("CodeWalker stand-in: game textures cannot be decoded here (" + texture?.Name + ").");
}
