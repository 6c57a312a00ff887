using System;
using System.Collections.Generic;
using System.Numerics;
using NodeRunner.Data.Collisions;

namespace NodeRunner.Editor;

/// <summary>
/// Every collision polygon a box on screen reaches.
///
/// CPU-side: triangles are clipped against the near plane (those wholly behind it are dropped), every
/// sample of the box gets the nearest triangle on it, and a polygon counts if one of its triangles owns
/// a sample — so a triangle sticking out of the box still counts.
///
/// The box is sampled at most 256 times a side, so the cost does not depend on the size of the box.
/// </summary>
public static class CollisionPicker
{
    /// <summary>At most this many samples a side.</summary>
    private const int MaxSamples = 256;

    /// <summary>Near plane of the clipping, in clip-space w.</summary>
    private const float NearW = 0.05f;

    /// <param name="meshes">Every visible <c>.msh</c> file, by path.</param>
    /// <param name="rectMin">The box's top-left corner, in screen pixels.</param>
    /// <param name="rectMax">The box's bottom-right corner, in screen pixels.</param>
    public static HashSet<CollisionPolygon> Pick(IEnumerable<(string Path, CollisionMesh Mesh)> meshes,
        Matrix4x4 viewProjection, Vector2 viewport, Vector2 rectMin, Vector2 rectMax)
    {
        // Sample spacing is at least one pixel and grows so that neither side goes over 256
        // samples. For example, a 1024×300 box gets a step of 4, which gives 256×75 samples.
        float step = MathF.Max(1f, MathF.Max(rectMax.X - rectMin.X, rectMax.Y - rectMin.Y) / MaxSamples);
        int nx = Math.Max(1, (int)MathF.Ceiling((rectMax.X - rectMin.X) / step));
        int ny = Math.Max(1, (int)MathF.Ceiling((rectMax.Y - rectMin.Y) / step));
        // Depth starts at 0 for every sample. Since depth is 1/w and w is at least 0.05 after
        // clipping, any sample a triangle covers beats the empty value.
        float[] depth = new float[nx * ny];
        int[] ids = new int[nx * ny];
        // A value of -1 marks a sample no triangle has reached.
        Array.Fill(ids, -1);

        List<CollisionPolygon> polygons = [];
        Dictionary<CollisionPolygon, int> ids_by_polygon = [];

        // Clipping a triangle against one plane yields at most 4 corners, so 8 leaves room to
        // spare. The buffer is reused for every triangle.
        Span<Vector4> clipped = stackalloc Vector4[8];
        foreach ((string path, CollisionMesh mesh) in meshes)
        {
            Vector4[] clips = new Vector4[mesh.Vertices.Count];
            for (int i = 0; i < clips.Length; i++)
            {
                clips[i] = Vector4.Transform(new Vector4(mesh.Vertices[i], 1f), viewProjection);
            }

            for (int triangle = 0; triangle < mesh.TriangleCount; triangle++)
            {
                Vector4 a = clips[mesh.Indices[(triangle * 3) + 0]];
                Vector4 b = clips[mesh.Indices[(triangle * 3) + 1]];
                Vector4 c = clips[mesh.Indices[(triangle * 3) + 2]];
                // When all three corners are behind the near plane, nothing is left to clip.
                if (a.W < NearW && b.W < NearW && c.W < NearW)
                {
                    continue;
                }

                int n = ClipNear(a, b, c, clipped);
                // A degenerate clip leaves fewer than 3 corners and nothing to fill.
                if (n < 3)
                {
                    continue;
                }

                // Triangles that are not part of a polygon still hide what is behind them.
                int polygon = triangle < mesh.Polygons.Count ? mesh.Polygons[triangle] : -1;
                // The id -2 still takes part in the depth test, but it is never counted as a hit.
                int id = -2;
                Vector3 screen;
                if (polygon >= 0)
                {
                    CollisionPolygon key = new(path, polygon);
                    if (!ids_by_polygon.TryGetValue(key, out id))
                    {
                        // Ids are dense indices into polygons, so ids can map each sample back to
                        // its polygon.
                        id = polygons.Count;
                        ids_by_polygon[key] = id;
                        polygons.Add(key);
                    }
                }

                // The clipped polygon is a fan of triangles around its first corner.
                screen = Screen(clipped[0], viewport);
                for (int i = 1; i + 1 < n; i++)
                {
                    Rasterize(screen, Screen(clipped[i], viewport), Screen(clipped[i + 1], viewport), id,
                        rectMin, step, nx, ny, depth, ids);
                }
            }
        }

        HashSet<CollisionPolygon> hit = [];
        foreach (int id in ids)
        {
            // Only samples whose nearest triangle belongs to a polygon count. Empty samples (-1)
            // and hiding-only triangles (-2) are skipped.
            if (id >= 0)
            {
                hit.Add(polygons[id]);
            }
        }

        return hit;
    }

    /// <summary>Screen position, with 1/w as the depth — larger is nearer.</summary>
    private static Vector3 Screen(Vector4 clip, Vector2 viewport)
        => new((((clip.X / clip.W) * 0.5f) + 0.5f) * viewport.X,
            ((0.5f - ((clip.Y / clip.W) * 0.5f)) * viewport.Y), 1f / clip.W);

    /// <summary>Sutherland-Hodgman against the near plane — clip-space w plays the part of the depth.</summary>
    private static int ClipNear(Vector4 a, Vector4 b, Vector4 c, Span<Vector4> output)
    {
        int n = 0;
        ReadOnlySpan<Vector4> corners = [a, b, c];
        for (int i = 0; i < 3; i++)
        {
            Vector4 current = corners[i];
            Vector4 next = corners[(i + 1) % 3];
            bool currentInside = current.W >= NearW;
            bool nextInside = next.W >= NearW;
            if (currentInside)
            {
                output[n++] = current;
            }

            if (currentInside != nextInside)
            {
                // The new corner is placed where w equals NearW exactly. The division is safe
                // because the two w values are on opposite sides of NearW.
                output[n++] = Vector4.Lerp(current, next, (NearW - current.W) / (next.W - current.W));
            }
        }

        return n;
    }

    /// <summary>
    /// Edge functions over the samples of the box; the nearest depth wins each sample.
    /// </summary>
    private static void Rasterize(Vector3 a, Vector3 b, Vector3 c, int id, Vector2 rectMin, float step, int nx, int ny,
        float[] depth, int[] ids)
    {
        float area = Edge(a, b, c.X, c.Y);
        // Triangles of near-zero area on screen are skipped, because dividing by their area would
        // blow up the weights.
        if (MathF.Abs(area) < 1e-6f)
        {
            return;
        }

        // The bounds are sample indices whose centers, at (i + 0.5) * step, fall inside the
        // triangle's bounding box, clamped to the grid.
        int x0 = Math.Max(0, (int)MathF.Ceiling((MathF.Min(a.X, MathF.Min(b.X, c.X)) - rectMin.X) / step - 0.5f));
        int x1 = Math.Min(nx - 1,
            (int)MathF.Floor((MathF.Max(a.X, MathF.Max(b.X, c.X)) - rectMin.X) / step - 0.5f));
        int y0 = Math.Max(0, (int)MathF.Ceiling((MathF.Min(a.Y, MathF.Min(b.Y, c.Y)) - rectMin.Y) / step - 0.5f));
        int y1 = Math.Min(ny - 1,
            (int)MathF.Floor((MathF.Max(a.Y, MathF.Max(b.Y, c.Y)) - rectMin.Y) / step - 0.5f));

        for (int y = y0; y <= y1; y++)
        {
            float py = rectMin.Y + ((y + 0.5f) * step);
            for (int x = x0; x <= x1; x++)
            {
                float px = rectMin.X + ((x + 0.5f) * step);
                // Dividing by the signed area makes the weights come out positive inside the
                // triangle whatever its winding.
                float wa = Edge(b, c, px, py) / area;
                float wb = Edge(c, a, px, py) / area;
                float wc = 1f - wa - wb;
                if (wa < 0f || wb < 0f || wc < 0f)
                {
                    continue;
                }

                float z = (wa * a.Z) + (wb * b.Z) + (wc * c.Z);
                int pixel = (y * nx) + x;
                // Larger z is nearer. On an exact tie, the triangle drawn first keeps the sample.
                if (z > depth[pixel])
                {
                    depth[pixel] = z;
                    ids[pixel] = id;
                }
            }
        }
    }

    private static float Edge(Vector3 a, Vector3 b, float x, float y)
        => ((b.X - a.X) * (y - a.Y)) - ((b.Y - a.Y) * (x - a.X));
}
