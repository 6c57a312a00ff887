using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// The textures of a texture dictionary read straight from a game archive
/// entry.
/// </summary>
public sealed class Gta4TextureReader(Gta4FileSystem files) : ITextureReader
{
    public IReadOnlyDictionary<uint, TextureData> ReadTextures(string path)
    {
        // An entry that can't be read as a resource gives an empty dictionary rather than an
        // error.
        if (files.ReadResource(path) is not var (data, container))
        {
            return new Dictionary<uint, TextureData>();
        }

        try
        {
            // The dictionary is taken to start at offset 0 of the resource.
            return Gta4Textures.ReadDictionary(new Gta4Drawables.Resource(data, container), 0);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // A structural failure is reported as invalid data for this file.
            throw new InvalidDataException(path + " : textures illisibles (" + ex.Message + ")", ex);
        }
    }
}
