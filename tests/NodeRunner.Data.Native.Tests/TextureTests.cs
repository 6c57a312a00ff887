/*
 * Tests texture import and export: a DDS image is imported through YtdXml, read with YtdReader,
 * and exported again, and converting the export must reproduce the file. It also checks that bad
 * magic or an empty dictionary is refused. Two BC1 tests decode a hand-written block and
 * round-trip a two-colour block through TextureCodec.
 */
using System.Text;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Tests;

public class TextureTests
{
    /// <summary>
    /// A 4x4 B8G8R8A8 image needs 4 × 4 × 4 = 64 bytes. The values i × 3 peak at 189, so the byte
    /// cast never wraps.
    /// </summary>
    private static TextureData Checker() => new()
    {
        NameHash = Joaat.Hash("checker"), Name = "checker", Width = 4, Height = 4, MipLevels = 1,
        Format = TextureFormat.B8G8R8A8, Data = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray(),
    };

    private const string Xml = """
        <TextureDictionary>
          <Item>
            <Name>checker</Name>
            <Usage>DIFFUSE</Usage>
            <UsageFlags>X2, 8</UsageFlags>
            <FileName>checker.dds</FileName>
          </Item>
        </TextureDictionary>
        """;

    [Fact]
    public void YtdXml_DdsImportReadsBackAndExportConvertsToSameFile()
    {
        var dds = DdsFile.Write(Checker());
        // The lookup answers only checker/checker.dds, so the import must ask for the texture
        // under that path.
        var ytd = YtdXml.Convert(new XmlExport("checker.ytd.xml", Xml, f => f == "checker/checker.dds" ? dds : null!));

        var (header, content) = ResourceFile.Read(ytd);
        // The textures that are read are keyed by name hash.
        var texture = YtdReader.Read(content, header)[Joaat.Hash("checker")];
        Assert.Equal((4, 4, 1, TextureFormat.B8G8R8A8), (texture.Width, texture.Height, texture.MipLevels, texture.Format));
        Assert.Equal(Checker().Data, texture.Data);

        var export = YtdXml.Export("checker.ytd", content, header);
        Assert.Contains("<Usage>DIFFUSE</Usage>", export.Text);
        var files = export.Files.ToDictionary(f => f.FileName, f => f.Data);
        // The exported side files are served back by file name, and the second conversion must
        // equal the first byte for byte.
        Assert.Equal(ytd, YtdXml.Convert(new XmlExport("checker.ytd.xml", export.Text, f => files.GetValueOrDefault(f)!)));
    }

    [Fact]
    public void TextureFiles_WrongMagicOrNoTextureIsRefused()
    {
        // The text is padded past 128 bytes, and the read is still expected to fail on its
        // content.
        Assert.Throws<InvalidDataException>(() => DdsFile.Read(Encoding.ASCII.GetBytes("PNG not a dds image at all, just some text padding it out to length 128 or more..................................................."), "x"));
        // A dictionary with no texture is refused.
        Assert.Throws<InvalidDataException>(() => YtdXml.Convert(new XmlExport("e.ytd.xml", "<TextureDictionary/>", _ => null!)));
        // The RSC8 text followed by dots is refused as a resource file.
        Assert.Throws<InvalidDataException>(() => ResourceFile.Read(Encoding.ASCII.GetBytes("RSC8............")));
    }

    [Fact]
    public void TextureCodec_DecodesHandWrittenBc1Block()
    {
        // One 4x4 block: colour 0 pure red (565), colour 1 pure blue, every index 0.
        byte[] block = [0x00, 0xF8, 0x1F, 0x00, 0, 0, 0, 0];
        var rgba = TextureCodec.Decode(new TextureData
        {
            NameHash = 1, Name = "water", Width = 4, Height = 4, MipLevels = 1, Format = TextureFormat.Bc1, Data = block,
        });
        // One 4x4 block decodes to 16 RGBA pixels, 64 bytes.
        Assert.Equal(64, rgba.Length);
        // 0xF800 sets all five red bits of 565, which expand to 255.
        Assert.All(rgba.Chunk(4), p => Assert.Equal([255, 0, 0, 255], p));
    }

    [Fact]
    public void TextureCodec_Bc1KeepsRedAndGreenOfOneBlock()
    {
        // The top half red, the bottom half green: two colours of like brightness.
        var rgba = Enumerable.Range(0, 16).SelectMany(i => i < 8 ? new byte[] { 255, 0, 0, 255 } : [0, 255, 0, 255]).ToArray();
        var decoded = TextureCodec.Decode(new TextureData
        {
            NameHash = 1, Name = "split", Width = 4, Height = 4, MipLevels = 1, Format = TextureFormat.Bc1,
            Data = TextureCodec.Encode(rgba, 4, 4, TextureFormat.Bc1, 1),
        });
        // Pure red and pure green each fit 565 exactly, so one block can hold both as endpoints
        // and decode without loss.
        Assert.Equal(rgba, decoded);
    }
}
