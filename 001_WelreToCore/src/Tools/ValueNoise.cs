namespace WelreTo.Core.Tools;

/// <summary>
/// Smooth 0..1 noise on a unit square that tiles exactly, so a texture made of it has
/// no seam where it wraps.
/// Value noise: a lattice of random values, bilinearly blended with a smoothstep.
/// </summary>
public sealed class ValueNoise
{
    private readonly float[] grid;
    private readonly int size;

    public ValueNoise(int seed, int size)
    {
        // At least 2 cells, so a smaller size still gives a lattice to wrap over.
        this.size = Math.Max(2, size);
        Random rnd = new Random(seed);
        grid = new float[this.size * this.size];
        for (int i = 0; i < grid.Length; i++) grid[i] = (float)rnd.NextDouble();
    }

    /// <summary>u,v in 0..1, wrapping in both.</summary>
    public float Sample(float u, float v)
    {
        float x = u * size, y = v * size;
        // Floor, not truncation, so negative coordinates land in the right cell.
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float sx = x - x0, sy = y - y0; sx = sx * sx * (3f - 2f * sx); sy = sy * sy * (3f - 2f * sy);
        // Double modulo keeps negative indices in range, and the wrap makes u=0 and u=1 sample the
        // same value, so the noise tiles.
        float G(int i, int j) => grid[(((j % size) + size) % size) * size + (((i % size) + size) % size)];
        float a = G(x0, y0) + (G(x0 + 1, y0) - G(x0, y0)) * sx;
        float b = G(x0, y0 + 1) + (G(x0 + 1, y0 + 1) - G(x0, y0 + 1)) * sx;
        return a + (b - a) * sy;
    }
}
