using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;

namespace NodeRunner.App.World.Tests;

public class RecentFileCacheTests
{
    [Fact]
    public void ReadsEachPathOnceAndDropsTheOldestPastCapacity()
    {
        var cache = new RecentFileCache<string>(capacity: 2);
        var reads = new List<string>();
        string Read(string path) { reads.Add(path); return path.ToUpperInvariant(); }

        Assert.Equal("A", cache.Get("a", Read));
        cache.Get("b", Read);
        cache.Get("a", Read);
        // A third path pushes out "a", the first one in, even though it was read last.
        cache.Get("c", Read);
        cache.Get("b", Read);
        cache.Get("a", Read);

        Assert.Equal(["a", "b", "c", "a"], reads);
    }

    [Fact]
    public void AFailedReadKeepsFailingWithoutReadingAgain()
    {
        var cache = new RecentFileCache<int>(capacity: 4);
        int reads = 0;
        int Read(string path) { reads++; throw new InvalidDataException("bad " + path); }

        Assert.Equal("bad x", Assert.Throws<InvalidDataException>(() => cache.Get("x", Read)).Message);
        Assert.Throws<InvalidDataException>(() => cache.Get("x", Read));
        Assert.Equal(1, reads);
    }
}

public class TextureResolverTests
{
    private static TextureData Texture(string name) => new()
    {
        NameHash = Joaat.Hash(name), Name = name, Width = 4, Height = 4, MipLevels = 1,
        Format = default, Data = new byte[64],
    };

    private static ModelMesh Mesh(string diffuse) => new()
    {
        Positions = [Vector3.Zero], Normals = [Vector3.UnitZ], TexCoords = [Vector2.Zero],
        Colors = [Vector4.One], Indices = [], DiffuseTextureName = diffuse,
    };

    /// <summary>Dictionaries by path; a path holding null fails to read.</summary>
    private sealed class Reader(Dictionary<string, string[]?> dictionaries) : ITextureReader
    {
        public List<string> Reads { get; } = [];

        public IReadOnlyDictionary<uint, TextureData> ReadTextures(string path)
        {
            Reads.Add(path);
            return dictionaries[path] is { } names
                ? names.ToDictionary(n => Joaat.Hash(n), Texture)
                : throw new InvalidDataException("abîmé");
        }
    }

    // "child" has "parent" as parent; the model's own dictionary is "child".
    private static readonly TextureCatalog Catalog = new(
        new Dictionary<uint, string> { [Joaat.Hash("child")] = "child.ytd", [Joaat.Hash("parent")] = "parent.ytd" },
        new Dictionary<uint, uint> { [Joaat.Hash("child")] = Joaat.Hash("parent") });

    private static readonly ModelLocation Location = new("prop.ydr", Joaat.Hash("prop"), Joaat.Hash("child"));

    [Fact]
    public void EmbeddedFirstThenTheChainNearestFirst()
    {
        var reader = new Reader(new() { ["child.ytd"] = ["near", "both"], ["parent.ytd"] = ["far", "both"] });
        var model = new ModelData
        {
            NameHash = Location.ModelHash,
            Meshes = [Mesh("own"), Mesh("near"), Mesh("far"), Mesh("both"), Mesh("nowhere")],
            EmbeddedTextures = new Dictionary<uint, TextureData> { [Joaat.Hash("own")] = Texture("own") },
        };
        var errors = new List<string>();

        var resolved = new TextureResolver(Catalog, reader).Resolve(Location, model, errors);

        Assert.Equal(["prop.ydr", "child.ytd", "parent.ytd", "child.ytd"], resolved[..4].Select(m => m[0]!.Key.Source));
        Assert.Null(resolved[4][0]);
        Assert.Empty(errors);
        // Each dictionary is read once, however many meshes look in it.
        Assert.Equal(["child.ytd", "parent.ytd"], reader.Reads);
    }

    [Fact]
    public void ABrokenDictionaryIsReportedOnceAndTheSearchGoesOn()
    {
        var reader = new Reader(new() { ["child.ytd"] = null, ["parent.ytd"] = ["far"] });
        var model = new ModelData { NameHash = Location.ModelHash, Meshes = [Mesh("far"), Mesh("nowhere")] };
        var errors = new List<string>();

        var resolved = new TextureResolver(Catalog, reader).Resolve(Location, model, errors);

        Assert.Equal("parent.ytd", resolved[0][0]!.Key.Source);
        Assert.Equal(["child.ytd : abîmé"], errors);
    }

    [Fact]
    public void ATextureAlreadyOnTheGpuIsNotRead()
    {
        var reader = new Reader(new() { ["child.ytd"] = ["near"], ["parent.ytd"] = [] });
        var model = new ModelData { NameHash = Location.ModelHash, Meshes = [Mesh("near")] };

        var resolved = new TextureResolver(Catalog, reader)
            .Resolve(Location, model, [], isOnGpu: key => key == new TextureKey("child.ytd", Joaat.Hash("near")));

        Assert.Null(resolved[0][0]!.Data);
        Assert.Empty(reader.Reads);
    }
}
