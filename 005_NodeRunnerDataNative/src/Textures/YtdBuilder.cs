using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Textures;

// Dictionnaire de textures de GTA V : la texture commence par sa structure
// puis toutes ses données brutes.
internal static class YtdBuilder
{
    private const int Version = 13;
    private const uint DictionaryVft = 0x40573510, TextureVft = 0x40619668;
    private const int DictionaryLength = 64, TextureLength = 144;

    public static byte[] Build(List<XmlTexture> textures)
    {
        var builder = new ResourceBuilder();
        WriteDictionary(builder, textures);
        return builder.Build(Version);
    }

    // Inscrit un dictionnaire complet dans un bâtiment déjà ouvert, sans en
    // clore le bloc : YftBuilder y range les textures d'un fragment. Rend le
    // bloc du dictionaire, et la position de chaque texture par empreinte.
    internal static (ResourceBuilder.Block dictionary, Dictionary<uint, ResourceBuilder.Block> placed)
        WriteDictionary(ResourceBuilder builder, List<XmlTexture> textures)
    {
        // RAGE recherche les textures par dichotomie, triées par empreinte.
        textures = textures.OrderBy(t => t.Data.NameHash).ToList();
        var count = textures.Count;
        var dictionary = builder.Add(DictionaryLength);
        var hashes = builder.Add(4 * count);
        var entries = builder.Add(8 * count);

        // The dictionary header stores the count twice, both for the hash array and for the
        // pointer array.
        dictionary.U32(0, DictionaryVft);
        dictionary.U32(4, 1); // compteur de références
        dictionary.U32(0x18, 1); // drapeaux d'usage
        builder.Pointer(dictionary, 32, hashes, 0);
        dictionary.U16(40, count);
        dictionary.U16(42, count);
        builder.Pointer(dictionary, 48, entries, 0);
        dictionary.U16(56, count);
        dictionary.U16(58, count);

        var placed = new Dictionary<uint, ResourceBuilder.Block>();
        // The entries are written in sorted order, so the hash table and the pointer table stay
        // parallel: entry i of each always describes the same texture.
        for (var i = 0; i < count; i++)
        {
            var stored = textures[i];
            var data = stored.Data;
            var texture = builder.Add(TextureLength);
            hashes.U32(i * 4, data.NameHash);
            builder.Pointer(entries, i * 8, texture, 0);
            // Callers look up each texture's block by hash, so two textures with the same hash
            // leave only the last block here, while both remain in the tables.
            placed[data.NameHash] = texture;

            texture.U32(0, TextureVft);
            texture.U32(4, 1);
            // The name string and the pixel data are added as separate blocks and reached by
            // pointer, so the record itself keeps its fixed length of 144.
            builder.Pointer(texture, 40, builder.String(data.Name), 0);
            texture.U16(48, 1);
            texture.U16(50, stored.Unknown32);
            texture.U32(0x40, stored.UsageData);
            texture.U32(0x48, stored.ExtraFlags);
            texture.U16(80, data.Width);
            texture.U16(82, data.Height);
            texture.U16(84, 1);
            texture.U16(86, Stride(data.Format, data.Width));
            texture.U32(88, GameFormat(data.Format));
            texture.U8(93, data.MipLevels);
            // The pixels are copied as given, so data.Data must already hold every mip level laid
            // out with the stride computed above.
            builder.Pointer(texture, 112, builder.Add(data.Data, graphics: true), 0);
        }

        return (dictionary, placed);
    }

    // Octets par ligne déclarés à l'en-tête : en octets pour les formats non
    // compressés, divisés par quatre pour les formats compressés par blocs.
    internal static int Stride(TextureFormat format, int width)
    {
        // For block-compressed formats the pitch of a single row covers a four-texel-high band of
        // blocks, so dividing by four gives the per-texel-row figure the header stores. For
        // example, Dxt1 at width 256 has a 512-byte pitch and a stride of 128.
        var stride = TextureLayout.Pitch(format, width, 1).Pitch;
        return TextureLayout.IsBlockCompressed(format) ? stride / 4 : stride;
    }

    internal static uint GameFormat(TextureFormat format) => format switch
    {
        TextureFormat.Bc1 => 0x31545844,
        TextureFormat.Bc2 => 0x33545844,
        TextureFormat.Bc3 => 0x35545844,
        TextureFormat.Bc4 => 0x31495441,
        TextureFormat.Bc5 => 0x32495441,
        TextureFormat.Bc7 => 0x20374342,
        TextureFormat.B8G8R8A8 => 21,
        TextureFormat.B8G8R8X8 => 22,
        TextureFormat.B5G5R5A1 => 25,
        TextureFormat.A8 => 28,
        TextureFormat.R8G8B8A8 => 32,
        TextureFormat.L8 => 50,
        _ => throw new InvalidDataException($"Format de texture {format} non pris en charge."),
    };
}
