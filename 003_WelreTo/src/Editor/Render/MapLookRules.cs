// The rules of the map look's night lamps and game water that need no device (the rest of both
// classes is in SceneRenderer.cs).
using System.Numerics;

namespace WelreTo.Rendering;

public sealed partial class LampLightRenderer
{
    /// <summary>Whether a lamp burns in the hour (0-23): bit h of its hours.</summary>
    public static bool LitAt(uint hours, int hour) => (hours >> hour & 1) != 0;
}

public sealed partial class GameWaterRenderer
{
    /// <summary>The open sea reaches this far from the world's centre.</summary>
    private const float SeaReach = 30000f;

    /// <summary>Each quad as a grid of cells of about 4 m (at most 64 a side, so the waves bend
    /// it), keeping the cells on its drawn part; then, when the map has a main list, the open sea
    /// at the ocean's height round its bounds out to <see cref="SeaReach"/>.</summary>
    public static (List<Vector3> Verts, List<uint> Indices, bool Open) Build(WelreTo.Core.Gta.WaterLook.WaterMap map)
    {
        var verts = new List<Vector3>();
        var indices = new List<uint>();
        void Grid(float x0, float x1, float y0, float y1, float z, Func<float, float, bool> keep)
        {
            int nx = Math.Clamp((int)MathF.Ceiling((x1 - x0) / 4), 1, 64), ny = Math.Clamp((int)MathF.Ceiling((y1 - y0) / 4), 1, 64);
            uint first = (uint)verts.Count;
            for (int j = 0; j <= ny; j++)
                for (int i = 0; i <= nx; i++) verts.Add(new Vector3(x0 + (x1 - x0) * i / nx, y0 + (y1 - y0) * j / ny, z));
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    if (!keep(x0 + (x1 - x0) * (i + 0.5f) / nx, y0 + (y1 - y0) * (j + 0.5f) / ny)) continue;
                    uint a = first + (uint)(j * (nx + 1) + i), b = a + 1, c = a + (uint)(nx + 1), d = c + 1;
                    indices.AddRange(new[] { a, b, c, c, b, d });
                }
        }
        foreach (var q in map.Quads) Grid(q.MinX, q.MaxX, q.MinY, q.MaxY, q.Z, q.Contains);
        var o = map.OceanBounds;
        bool open = o != Vector4.Zero;
        if (open)
        {
            float r = SeaReach, h = map.OceanHeight;
            Grid(-r, r, -r, o.Y, h, (_, _) => true);
            Grid(-r, r, o.W, r, h, (_, _) => true);
            Grid(-r, o.X, o.Y, o.W, h, (_, _) => true);
            Grid(o.Z, r, o.Y, o.W, h, (_, _) => true);
        }
        return (verts, indices, open);
    }
}
