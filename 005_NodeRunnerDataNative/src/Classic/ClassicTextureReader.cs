/*
 * Loads a file through the classic file system and decodes it into textures keyed by name hash; a
 * missing file gives an empty dictionary.
 */
using System.IO;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Classic;
/// <summary>Lit les dictionnaires de textures RenderWare des jeux classiques.</summary>
public sealed class ClassicTextureReader(ClassicFileSystem files) : ITextureReader
{
    public IReadOnlyDictionary<uint, TextureData> ReadTextures(string path)
    {
        var data = files.ReadFile(path);
        if (data is null) return new Dictionary<uint, TextureData>();
        try { return ClassicTextures.ReadDictionary(data); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // Low-level parse faults become InvalidDataException naming the path, with the
            // original kept as inner exception.
            throw new InvalidDataException($"{path} : textures illisibles ({ex.Message})", ex);
        }
    }
}
