/*
 * Tests the meta and PSO XML converters against small hand-built schemas. The meta tests build XML
 * into pages, read them with MetaDocument.Read and write them back to XML through name lookups;
 * rebuilding that XML must reproduce the same pages. The PSO tests use PsoSchemas in the same way:
 * build from XML, read to XML, and compare.
 */
using System.Xml.Linq;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Resources;
using static NodeRunner.Data.Native.Tests.MetaSchemas;

namespace NodeRunner.Data.Native.Tests;

public class MetaTests
{
    /// <summary>
    /// Each array's RefIndex is the position of its item entry in this list: points uses entry 0,
    /// the Float, and bytes uses entry 5, the UByte.
    /// </summary>
    private static readonly MetaSchema Schema = Schema(Structure("TestItem", 48,
        new("", 0, Float), new("value", 0, UInt), new("scale", 4, Float), new("name", 8, Hash),
        new("points", 16, ArrayOf, 0), new("", 0, UByte), new("bytes", 32, Bytes, 5, 4)));

    /// <summary>
    /// Field names are keyed by Joaat hash. The structure name is keyed by LiteralHash, because
    /// structure names hash with their case kept.
    /// </summary>
    private static readonly Dictionary<uint, string> Names =
        new[] { "value", "scale", "name", "points", "bytes", "prop_bench" }.ToDictionary(n => Joaat.Hash(n)).Append(new(MetaXml.LiteralHash("TestItem"), "TestItem")).ToDictionary();

    private static byte[] Pages(string xml) => MetaXml.Build(XElement.Parse(xml), Schema).Write().Pages;

    [Fact]
    public void MetaXml_BuiltDocumentReadsBackAsSameXml()
    {
        var pages = Pages("""
            <TestItem>
              <value value="7" />
              <scale value="1.5" />
              <name>prop_bench</name>
              <points>1 2.5 -3</points>
              <bytes>0 1 255 7</bytes>
            </TestItem>
            """);

        // The same dictionary serves both lookups that Write takes.
        var xml = MetaXml.Write(MetaDocument.Read(pages), Names.GetValueOrDefault, Names.GetValueOrDefault);
        var root = XElement.Parse(xml);
        Assert.Equal("7", root.Element("value")!.Attribute("value")!.Value);
        Assert.Equal("prop_bench", root.Element("name")!.Value);
        Assert.Equal("1 2.5 -3", root.Element("points")!.Value);
        Assert.Equal("0 1 255 7", root.Element("bytes")!.Value);
        // Rebuilding from the written XML must reproduce the pages byte for byte.
        Assert.Equal(pages, Pages(xml));
    }

    [Fact]
    public void MetaXml_DataBlockAfterByteArrayKeepsBoth()
    {
        // A byte array at offset 0 is followed by a data-block field at offset 16; both must
        // survive the round trip.
        var schema = Schema(Structure("BlobItem", 32, new("", 0, UByte), new("small", 0, ArrayOf, 0), new("blob", 16, 0x59)));
        var names = new[] { "small", "blob" }.ToDictionary(n => Joaat.Hash(n)).Append(new(MetaXml.LiteralHash("BlobItem"), "BlobItem")).ToDictionary();
        var pages = MetaXml.Build(XElement.Parse("<BlobItem><small>1 2 3</small><blob>0A 0B</blob></BlobItem>"), schema).Write().Pages;

        var root = XElement.Parse(MetaXml.Write(MetaDocument.Read(pages), names.GetValueOrDefault, names.GetValueOrDefault));
        Assert.Equal(("1 2 3", "0A 0B"), (root.Element("small")!.Value, root.Element("blob")!.Value));
    }

    [Fact]
    public void PsoXml_HalfFloatAndLongFieldsBuildBack()
    {
        var schema = PsoSchemas.Schema((MetaXml.LiteralHash("Sample"), 16,
            [new(MetaXml.LiteralHash("half"), 30, 0), new(MetaXml.LiteralHash("big"), 31, 8)]));
        var pso = PsoXml.Build(XElement.Parse("""<Sample><half value="15360" /><big value="0x0123456789ABCDEF" /></Sample>"""), schema);

        // Read takes the names to resolve hashes with. Rebuilding its output must give the same
        // bytes as the first build, including the hex value of big.
        Assert.Equal(pso, PsoXml.Build(PsoXml.Read(pso, ["Sample", "half", "big"]), schema));
    }

    [Fact]
    public void PsoXml_AlignedFourComponentVectorKeepsItsFourthValue()
    {
        var schema = PsoSchemas.Schema((MetaXml.LiteralHash("Sample"), 16, [new(MetaXml.LiteralHash("v"), 21, 0)]));
        var pso = PsoXml.Build(XElement.Parse("""<Sample><v x="1" y="2" z="3" w="4" /></Sample>"""), schema);

        // All four components, w included, must come back from the vector field.
        Assert.Equal("1 2 3 4", PsoXml.Read(pso, ["Sample", "v"]).Element("v")!.Value);
    }

    [Fact]
    public void Meta_UnknownStructureOrShortFileIsRefused()
    {
        // A root with no structure description in the schema cannot be built.
        Assert.Throws<InvalidDataException>(() => Pages("<Unknown />"));
        // Sixteen zero bytes are too short to be read as a meta document.
        Assert.Throws<InvalidDataException>(() => MetaDocument.Read(new byte[16]));
    }
}
