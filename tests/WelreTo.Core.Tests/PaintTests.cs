using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;

namespace WelreTo.Core.Tests;

public class PaintTests
{
    /// <summary>
    /// Unit box, UV-unwrapped so the texture set has texels to paint on.
    /// </summary>
    static PolyMesh Crate()
    {
        var m = Primitives.Box(1, 1, 1);
        UvUnwrap.SmartProject(m, 66);
        return m;
    }

    [Fact]
    public void LayersComposeBakeAndExport()
    {
        var mesh = Crate();
        // The map must hold texels at all, or every later index lookup fails.
        var ts = TextureSet.Create(mesh, 64, 0);
        Assert.True(ts.Map.Count > 0);
        // A red fill masked to the faces that look up, over a painted blue stroke.
        var top = new PaintLayer { Id = ts.NextId++, Name = "Top", Kind = LayerKind.Fill, Color = new Vector3(1, 0, 0),
                                   Mask = MaskGen.Top, MaskThreshold = 0.75f, MaskContrast = 20 };
        ts.Layers.Add(top);
        ts.Refresh();
        // The first texel on the top face and the first on a side face. The later steps reuse
        // both.
        int up = Enumerable.Range(0, ts.Map.Count).First(t => ts.Map.Nrm[t].Z > 0.9f);
        int side = Enumerable.Range(0, ts.Map.Count).First(t => MathF.Abs(ts.Map.Nrm[t].Z) < 0.1f);
        Assert.Equal(new Vector3(1, 0, 0), ts.CColor[up]);
        // The masked fill leaves side faces out, so they show the set's plain grey.
        Assert.Equal(new Vector3(0.5f), ts.CColor[side]);

        ts.SelectedLayer = 0;   // the paint layer under the fill
        var brush = new PaintBrush { ColorValue = new Vector3(0, 0, 1), Strength = 1, Hardness = 0.9f, BackfaceCull = false };
        // The side texel is outside the fill's mask, so the blue stroke on the layer below shows
        // there.
        Assert.True(ts.Stamp(brush, ts.Map.Pos[side], ts.Map.Nrm[side], 0.1f, 0));
        Assert.True(ts.CColor[side].Z > 0.9f);
        // A successful stamp must leave a dirty record.
        Assert.NotNull(ts.Dirty);
        brush.Erase = true;
        // Erasing with the same brush must remove the stroke rather than paint grey over it.
        ts.Stamp(brush, ts.Map.Pos[side], ts.Map.Nrm[side], 0.1f, 0);
        Assert.Equal(new Vector3(0.5f), ts.CColor[side]);

        // A bake of the box onto itself hits everywhere; mid-face its smooth normal is the face's.
        var bake = PaintBaker.Bake(ts.Map, mesh, Matrix4x4.Identity, new BakeSettings { AoRays = 4 });
        // The mesh baked onto itself, so every texel must find a hit.
        Assert.Equal(1f, bake.HitRatio);
        // (0, 0, 1) is the centre of the top face of the unit box, which stands on z = 0.
        Assert.True(bake.Normal[ts.Map.Nearest(new Vector3(0, 0, 1), 0.05f)].Z > 0.99f);
        int layers = ts.Layers.Count;
        // Passing true adds a "Baked colour" layer at index 0, which pushes every other layer up
        // one.
        ts.ApplyBake(bake, true);
        Assert.True(ts.HasBakedMaps);
        Assert.Equal("Baked colour", ts.Layers[0].Name);
        Assert.Equal(layers + 1, ts.Layers.Count);
        Assert.Equal("Top", ts.Layers[ts.SelectedLayer + 1].Name);       // the selection stays on its layer
        // Removing the layer does not move the selection, so it is stepped back by hand to stay on
        // the paint layer.
        ts.Layers.RemoveAt(0); ts.SelectedLayer--; ts.Refresh();

        // Export: the diffuse, normal and specular maps as TGA.
        ts.ExportFormat = PaintExportFormat.Tga; ts.ExportSize = 32;
        string dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        var w = PaintExport.Write(ts, dir, "crate");
        // Diffuse, normal and specular only: nothing here is emissive.
        Assert.Equal(3, w.Files.Count);
        Assert.False(w.Emissive);
        var tga = File.ReadAllBytes(w.Files[0]);
        // Bytes 12 and 13 of a TGA header hold the width, low byte first.
        Assert.Equal(32, tga[12] | tga[13] << 8);
        // An 18-byte header plus raw 32-bit pixels: 18 + 32 * 32 * 4 = 4114 bytes.
        Assert.Equal(18 + 32 * 32 * 4, tga.Length);

        // The paint document keeps layers and painted texels.
        ts.SelectedLayer = 0; brush.Erase = false;
        // Paint again so the saved document carries painted texels as well as layer settings.
        ts.Stamp(brush, ts.Map.Pos[side], ts.Map.Nrm[side], 0.1f, 0);
        var doc = new PaintDoc(); doc.Sets.Add(ts);
        string file = Path.Combine(dir, "crate.mpaint");
        doc.Save(file);
        var back = PaintDoc.Load(file, mesh, 0, _ => -1).Cur!;
        Assert.Equal(ts.Layers.Select(l => l.Name), back.Layers.Select(l => l.Name));
        // The painted side texel and the fill-covered top texel must both come back unchanged.
        Assert.Equal(ts.CColor[side], back.CColor[side]);
        Assert.Equal(ts.CColor[up], back.CColor[up]);
    }

    [Fact]
    public void RefreshWithoutRecomposeStillShowsLayerChanges()
    {
        // The layer list's edits (a layer hidden, moved or linked) refresh without working the
        // masks out again; the composite must follow them all the same.
        var ts = TextureSet.Create(Crate(), 32, 0);
        var red = new PaintLayer { Id = ts.NextId++, Name = "Red", Kind = LayerKind.Fill, Color = new Vector3(1, 0, 0) };
        ts.Layers.Add(red);
        ts.Refresh(false);
        // An unmasked fill covers every texel, texel 0 included.
        Assert.Equal(new Vector3(1, 0, 0), ts.CColor[0]);
        red.Visible = false;
        ts.Refresh(false);
        // A hidden layer drops out of the composite even without recomposing.
        Assert.Equal(new Vector3(0.5f), ts.CColor[0]);
    }

    [Fact]
    public void BrushOnAnAddedLayerPaintsIt()
    {
        var ts = TextureSet.Create(Crate(), 32, 0);
        ts.Layers.Add(new PaintLayer { Id = ts.NextId++, Name = "Drips", Kind = LayerKind.Add });
        ts.SelectedLayer = 1;
        var brush = new PaintBrush { ColorValue = new Vector3(0, 0, 1), Strength = 1, Hardness = 0.9f, BackfaceCull = false };
        Assert.True(ts.Stamp(brush, ts.Map.Pos[0], ts.Map.Nrm[0], 0.1f, 0));
        // The stroke writes into the added layer's own coverage, which exists once it has been
        // painted.
        Assert.True(ts.Layers[1].Cover![0] > 0.9f);
        Assert.True(ts.CColor[0].Z > 0.9f);
    }

    [Fact]
    public void DecalStampLeavesItsColoursWhereItsAlphaIs()
    {
        var ts = TextureSet.Create(Crate(), 64, 0);
        ts.Layers.Add(new PaintLayer { Id = ts.NextId++, Name = "Decals", Kind = LayerKind.Decals });
        ts.SelectedLayer = 1;
        // Top rows red, bottom rows clear; on the top face the image's up runs along +X.
        var img = new WelreTo.Core.Gta.Export.RgbaImage(8, 8);
        // Each pixel takes 4 bytes, so the first 32 pixels are the top 4 rows of 8. They become
        // opaque red, and the rest keeps alpha 0.
        for (int i = 0; i < 32; i++) { img.Pixels[i * 4] = 255; img.Pixels[i * 4 + 3] = 255; }
        var brush = new PaintBrush { Stamp = img, Mode = BrushMode.Mix, Strength = 1 };
        // Stamped at the top face's centre, facing straight up.
        Assert.True(ts.Stamp(brush, new Vector3(0, 0, 1), Vector3.UnitZ, 0.3f, 0));
        Vector3 At(float x, float y) => ts.CColor[ts.Map.Nearest(new Vector3(x, y, 1), 0.05f)];
        Assert.Equal(new Vector3(1, 0, 0), At(0.15f, 0));
        Assert.Equal(new Vector3(1, 0, 0), At(0.22f, 0.22f));          // the square's corner, past the radius
        Assert.Equal(new Vector3(0.5f), At(-0.15f, 0));                  // clear: the set as it was
        Assert.Equal(new Vector3(0.5f), At(0.15f, 0.4f));                // beside the square
    }

    [Fact]
    public void ColourFiltersShowOnTheirLayerAndInTheBake()
    {
        var ts = TextureSet.Create(Crate(), 32, 0);
        var under = new PaintLayer { Id = ts.NextId++, Kind = LayerKind.Fill, Color = new Vector3(0.3f, 0.6f, 0.9f) };
        // Two steps per channel on the colour, not on the mask.
        under.Filters.Add(new PaintFilter { Kind = FilterKind.Posterize, OnMask = false, Steps = 2 });
        ts.Layers.Add(under);
        ts.Layers.Add(new PaintLayer { Id = ts.NextId++, Kind = LayerKind.Fill, Color = new Vector3(0.3f, 0.6f, 0.9f),
                                       Mask = MaskGen.Top, MaskThreshold = 0.75f, MaskContrast = 20 });
        ts.Refresh();
        int up = Enumerable.Range(0, ts.Map.Count).First(t => ts.Map.Nrm[t].Z > 0.9f);
        int side = Enumerable.Range(0, ts.Map.Count).First(t => MathF.Abs(ts.Map.Nrm[t].Z) < 0.1f);
        // The side shows the filtered lower layer: 0.3, 0.6 and 0.9 fall into 2 levels as 0, 1 and
        // 1.
        Assert.Equal(new Vector3(0, 1, 1), ts.CColor[side]);
        // The filter stays on its own layer, so the top shows the second fill as given.
        Assert.Equal(new Vector3(0.3f, 0.6f, 0.9f), ts.CColor[up]);
        var d = ts.BakeImages().D.Pixels;
        Assert.Equal(new byte[] { 0, 255, 255 }, d.AsSpan(ts.Map.Pixel[side] * 4, 3).ToArray());
        // The same colours in bytes: 0.3, 0.6 and 0.9 times 255 round to 76, 153 and 230.
        Assert.Equal(new byte[] { 76, 153, 230 }, d.AsSpan(ts.Map.Pixel[up] * 4, 3).ToArray());
    }

    [Fact]
    public void JointMasksCoverTheJoints()
    {
        var ts = TextureSet.Create(Crate(), 64, 0);
        var masks = new[] { MaskGen.Brick, MaskGen.Tiles, MaskGen.Planks, MaskGen.Stitches }
            .Select(g => ts.ComputeLayerMask(new PaintLayer { Mask = g, MaskNoiseScale = 4 })).ToList();
        // Each joint pattern covers some of the surface but far from all of it.
        Assert.All(masks, m => Assert.InRange(m.Average(), 0.02f, 0.4f));
        // No two generators may produce the same mask.
        Assert.Equal(masks.Count, masks.Select(m => string.Join(",", m)).Distinct().Count());
    }

    [Fact]
    public void FillScopesAndBrokenFiles()
    {
        var mesh = Crate();
        var two = mesh.Clone();
        // The second box sits 3 along X, well apart from the first. The joined mesh is unwrapped
        // again so both have texels.
        var far = Crate(); far.Transform(Matrix4x4.CreateTranslation(3, 0, 0));
        two.Append(far);
        UvUnwrap.SmartProject(two, 66);
        var ts = TextureSet.Create(two, 64, 0);
        var brush = new PaintBrush { ColorValue = new Vector3(0, 1, 0) };
        int face = 0;
        Assert.True(ts.Fill(brush, face, FillScope.Face));
        // Face scope paints exactly the texels of face 0 and nothing else.
        Assert.All(Enumerable.Range(0, ts.Map.Count), t => Assert.Equal(ts.Map.FaceOf[t] == face, ts.CColor[t] == new Vector3(0, 1, 0)));
        Assert.True(ts.Fill(brush, face, FillScope.Element));
        // Element scope spreads to the whole connected box. Its texels are the ones with X below
        // 1.5.
        int inFirst = Enumerable.Range(0, ts.Map.Count).Count(t => ts.Map.Pos[t].X < 1.5f);
        Assert.Equal(inFirst, ts.CColor.Count(c => c == new Vector3(0, 1, 0)));
        ts.Layers.Add(new PaintLayer { Id = ts.NextId++, Kind = LayerKind.Fill });
        ts.SelectedLayer = 1;
        Assert.False(ts.Fill(brush, face, FillScope.Whole));            // a fill layer takes no strokes

        string bad = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N") + ".mpaint");
        Directory.CreateDirectory(Path.GetDirectoryName(bad)!);
        // A compressed file with the wrong header string must be rejected with
        // InvalidDataException.
        using (var fs = File.Create(bad))
        using (var ds = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionLevel.Fastest))
        using (var wr = new BinaryWriter(ds)) wr.Write("NOTPAINT");
        Assert.Throws<InvalidDataException>(() => PaintDoc.Load(bad, mesh, 0, _ => -1));
    }
}
