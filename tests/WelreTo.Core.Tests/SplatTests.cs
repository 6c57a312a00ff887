/*
 * Round-trips splats through both writers and the loader, then builds a six-surface room cloud to
 * check plane finding and box measuring. The room helper writes its dots to a PLY file and loads
 * them back, so every scan test also goes through `SplatCloud.Load`. The loaded cloud exposes flat
 * arrays: three floats per position, four per colour and six covariance entries per splat.
 */
using System.Numerics;
using WelreTo.Core.Splats;

namespace WelreTo.Core.Tests;

public class SplatTests
{
    [Fact]
    public void SplatFilesLoadBackWhatWasWritten()
    {
        // A fresh folder per run keeps test runs from reading each other's files.
        string dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var splats = Enumerable.Range(0, 5).Select(i => (pos: new Vector3(i, -i, 0.5f * i), scale: new Vector3(0.1f), rot: Quaternion.Identity,
            color: new Vector3(0.2f * i, 0.5f, 1 - 0.2f * i), opacity: 0.8f)).ToList();
        // The same five splats go through the PLY writer and the SPZ writer, and both must load
        // back alike.
        foreach (var name in new[] { "cloud.ply", "cloud.spz" })
        {
            string path = Path.Combine(dir, name);
            if (name.EndsWith(".ply")) SplatCloud.WritePly(path, splats); else SplatCloud.WriteSpzV2(path, splats);
            Assert.True(SplatCloud.IsSplatFile(path));
            var c = SplatCloud.Load(path);
            Assert.Equal(5, c.Count);
            for (int i = 0; i < 5; i++)
            {
                // Tolerances are loose, two decimals for position and one for colour and opacity,
                // so the check allows for rounding in either format.
                Assert.Equal(splats[i].pos.X, c.Pos[i * 3], 2);
                Assert.Equal(splats[i].pos.Z, c.Pos[i * 3 + 2], 2);
                Assert.Equal(splats[i].color.X, c.Rgba[i * 4], 1);
                Assert.Equal(0.8f, c.Rgba[i * 4 + 3], 1);
                Assert.Equal(0.01f, c.Cov[i * 6], 3);                 // scale 0.1 squared on the diagonal
            }
            // The minimum is taken per axis over positions (i, -i, 0.5i) for i from 0 to 4: x is
            // lowest at i = 0, y is -4 at i = 4, and z is 0 at i = 0.
            Assert.Equal(new Vector3(0, -4, 0), c.Min, new ApproxVec());
        }
        // A zero-byte file is rejected on load with InvalidDataException.
        string empty = Path.Combine(dir, "none.splat");
        File.WriteAllBytes(empty, Array.Empty<byte>());
        Assert.Throws<InvalidDataException>(() => SplatCloud.Load(empty));
        // A text file is neither recognised as a splat file nor loadable.
        string txt = Path.Combine(dir, "cloud.txt");
        File.WriteAllText(txt, "1 2 3");
        Assert.False(SplatCloud.IsSplatFile(txt));
        Assert.Throws<InvalidDataException>(() => SplatCloud.Load(txt));
    }

    /// <summary>A 6 x 4 x 2.5 m room of dots (floor, ceiling and four walls), scanned.</summary>
    static SplatScan Room()
    {
        // A fixed seed makes the same room on every run.
        var rnd = new Random(5);
        var dots = new List<(Vector3, Vector3, Quaternion, Vector3, float)>();
        for (int i = 0; i < 12000; i++)
        {
            float u = rnd.NextSingle(), v = rnd.NextSingle();
            // i % 6 deals the 12000 dots evenly, 2000 each, over floor z = 0, ceiling z = 2.5,
            // walls x = ±3 and walls y = ±2.
            Vector3 p = (i % 6) switch
            {
                0 => new(-3 + 6 * u, -2 + 4 * v, 0), 1 => new(-3 + 6 * u, -2 + 4 * v, 2.5f),
                2 => new(-3, -2 + 4 * u, 2.5f * v), 3 => new(3, -2 + 4 * u, 2.5f * v),
                4 => new(-3 + 6 * u, -2, 2.5f * v), _ => new(-3 + 6 * u, 2, 2.5f * v),
            };
            dots.Add((p, new Vector3(0.02f), Quaternion.Identity, Vector3.One, 1f));
        }
        string path = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N") + ".ply");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SplatCloud.WritePly(path, dots);
        return new SplatScan(SplatCloud.Load(path), Matrix4x4.Identity, 0.25f);
    }

    [Fact]
    public void PlanesOfARoomAreHorizontalAndVertical()
    {
        var kinds = Room().Planes(6, 1).Select(p => p.Kind).ToList();
        Assert.Equal(2, kinds.Count(k => k == "horizontal"));
        // The test accepts three or more vertical planes, not exactly four.
        Assert.True(kinds.Count(k => k == "vertical") >= 3);
    }

    [Fact]
    public void AMeasureAroundTheCeilingAloneFindsIt()
    {
        // Only the ceiling's dots lie in the box, all at one height: still a layer, at 2.5 m.
        var m = Room().MeasureBox(new Vector3(-1, -1, 1.5f), new Vector3(1, 1, 2.5f));
        // The box spans x and y from -1 to 1, well inside the walls at ±3 and ±2, so no wall dots
        // fall in it.
        Assert.Single(m.Layers);
        Assert.Equal(2.5f, m.Layers[0].Item1, 0.02f);
    }

    sealed class ApproxVec : IEqualityComparer<Vector3>
    {
        /// <summary>
        /// Vectors within 0.01 m count as equal.
        /// </summary>
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;
        /// <summary>
        /// A constant hash puts every vector in one bucket, so equality is decided by Equals alone.
        /// </summary>
        public int GetHashCode(Vector3 v) => 0;
    }
}
