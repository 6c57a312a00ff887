/*
 * Clears occlusion from a rotated quad spanning a Z range. Make builds the ten-float cut from a
 * grown, rotated box, Area unpacks it and Bounds gives its axis-aligned hull. Apply checks each
 * occluder box and each occlusion-mesh triangle against the cut's Z range, then against the quad
 * with Overlap. It removes hits through the document and compacts the vertices of meshes that keep
 * some triangles. Overlap is a separating-axis test, so it is only exact for convex inputs like
 * these quads and triangles.
 */
using System.Numerics;

namespace WelreTo.Core.Gta.Map;

/// <summary>Clears occlusion inside a cut area: occluder boxes and occlusion-mesh triangles overlapping an
/// oriented quad within a Z range are removed. A cut is stored as ten floats: four XY corners, then the
/// minimum and maximum Z.</summary>
public static class OccluderCut
{
    public static (Vector2[] Origin, float Z1, float Z2) Area(float[] cut) =>
        (new[] { new Vector2(cut[0], cut[1]), new Vector2(cut[2], cut[3]), new Vector2(cut[4], cut[5]), new Vector2(cut[6], cut[7]) },
         cut[8], cut[9]);

    /// <summary>
    /// Corners are grown outward by grow, then rotated about the world origin rather than the box
    /// centre; CreateRotation takes radians. For example, min (0,0), max (2,1), grow 0.5 and angle
    /// 0 give corners (-0.5,-0.5), (2.5,-0.5), (2.5,1.5), (-0.5,1.5). These are in winding order,
    /// which Overlap relies on to form edges.
    /// </summary>
    public static float[] Make(Vector2 min, Vector2 max, float angle, float zMin, float zMax, float grow = 0.5f)
    {
        Matrix3x2 rot = Matrix3x2.CreateRotation(angle);
        Vector2[] pt =
        {
            new(min.X - grow, min.Y - grow), new(max.X + grow, min.Y - grow),
            new(max.X + grow, max.Y + grow), new(min.X - grow, max.Y + grow),
        };
        float[] cut = new float[10];
        for (int i = 0; i < 4; i++)
        {
            Vector2 p = Vector2.Transform(pt[i], rot);
            cut[i * 2] = p.X;
            cut[i * 2 + 1] = p.Y;
        }
        cut[8] = zMin;
        cut[9] = zMax;
        return cut;
    }

    /// <summary>Axis-aligned hull of a cut area.</summary>
    public static (Vector3 Min, Vector3 Max) Bounds(float[] cut)
    {
        (Vector2[] c, float z1, float z2) = Area(cut);
        return (new Vector3(c.Min(p => p.X), c.Min(p => p.Y), z1), new Vector3(c.Max(p => p.X), c.Max(p => p.Y), z2));
    }

    /// <summary>Cut every occluder of <paramref name="d"/> overlapping the area; returns how many boxes and
    /// triangles were removed (models reduced to nothing are dropped).</summary>
    public static (int Boxes, int Tris) Apply(MapDocument d, float[] cut)
    {
        (Vector2[] cutPts, float z1, float z2) = Area(cut);
        int boxes = 0, tris = 0;

        // Walks a copy, so removing boxes inside the loop does not disturb the sequence being
        // enumerated.
        foreach (MapOccluderBox o in d.OccluderBoxes.ToList())
        {
            // A box spans Center.Z ± Size.Z/2 and is skipped only when it lies wholly below z1 or
            // wholly above z2; touching the range counts.
            if (o.Center.Z + o.Size.Z / 2 < z1 || o.Center.Z - o.Size.Z / 2 > z2)
                continue;
            Matrix3x2 rot = Matrix3x2.CreateRotation(o.Angle);
            Vector2 half = new(o.Size.X / 2, o.Size.Y / 2), c = new(o.Center.X, o.Center.Y);
            // Corners are rotated by the box's own angle about its centre, then moved to that
            // centre, so the box is tested as an oriented rectangle.
            Vector2[] pts = new[]
            {
                new Vector2(-half.X, -half.Y), new(half.X, -half.Y), new(half.X, half.Y), new(-half.X, half.Y),
            }.Select(p => c + Vector2.Transform(p, rot)).ToArray();
            if (Overlap(cutPts, pts))
            {
                d.RemoveOccluderBox(o);
                boxes++;
            }
        }

        foreach (MapOccludeModel m in d.OccludeModels.ToList())
        {
            List<int> keep = new();
            int removed = 0;
            // Only complete index triples are examined; a trailing partial triple is never copied
            // into keep.
            for (int i = 0; i + 2 < m.Triangles.Length; i += 3)
            {
                Vector3 a = m.Vertices[m.Triangles[i]], b = m.Vertices[m.Triangles[i + 1]], c = m.Vertices[m.Triangles[i + 2]];
                bool hit = Math.Max(a.Z, Math.Max(b.Z, c.Z)) >= z1 && Math.Min(a.Z, Math.Min(b.Z, c.Z)) <= z2
                    && Overlap(cutPts, new[] { new Vector2(a.X, a.Y), new Vector2(b.X, b.Y), new Vector2(c.X, c.Y) });
                if (hit)
                {
                    removed++;
                    continue;
                }
                keep.Add(m.Triangles[i]);
                keep.Add(m.Triangles[i + 1]);
                keep.Add(m.Triangles[i + 2]);
            }
            // A model with no hits is left as it was and is not marked modified.
            if (removed == 0)
                continue;
            tris += removed;
            if (keep.Count == 0)
            {
                d.RemoveOccludeModel(m);
                continue;
            }
            // Re-index: only the vertices the surviving triangles reference.
            Dictionary<int, int> map = new();
            List<Vector3> verts = new();
            // Vertices are renumbered in order of first use. For example, keep [5,7,5] gives verts
            // [v5,v7] and tri [0,1,0]; unreferenced vertices are dropped.
            int[] tri = keep.Select(i =>
            {
                if (!map.TryGetValue(i, out int n))
                {
                    n = verts.Count;
                    map[i] = n;
                    verts.Add(m.Vertices[i]);
                }
                return n;
            }).ToArray();
            m.Vertices = verts.ToArray();
            m.Triangles = tri;
            d.Modified = true;
        }
        return (boxes, tris);
    }

    /// <summary>SAT overlap of two convex polygons (touching counts as overlap).</summary>
    public static bool Overlap(Vector2[] a, Vector2[] b)
    {
        foreach (Vector2[] poly in new[] { a, b })
        {
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 edge = poly[(i + 1) % poly.Length] - poly[i];
                // Zero-length edges, such as those of degenerate triangles, give no usable axis
                // and are skipped.
                if (edge.LengthSquared() < 1e-8f)
                    continue;
                Vector2 axis = new(-edge.Y, edge.X);
                float min0 = float.MaxValue, max0 = float.MinValue, min1 = float.MaxValue, max1 = float.MinValue;
                foreach (Vector2 p in a) { float d = Vector2.Dot(p, axis); min0 = MathF.Min(min0, d); max0 = MathF.Max(max0, d); }
                foreach (Vector2 p in b) { float d = Vector2.Dot(p, axis); min1 = MathF.Min(min1, d); max1 = MathF.Max(max1, d); }
                // A strict comparison means intervals that only touch do not separate. The axis is
                // left unnormalised because both shapes are projected onto the same axis.
                if (max0 < min1 || max1 < min0)
                    return false;
            }
        }
        return true;
    }
}
