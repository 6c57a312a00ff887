/*
 * Works out which occluder boxes and occluder-model triangles to cut when map entities are
 * removed. Plan turns each removed entity into a shrunk cut volume (VolumeOf) plus a world-axis
 * box. It tests every occluder shape against them: the cheap world-axis overlap in Near gates the
 * separating-axis test in Touches and TriangleTouchesBox, and Contains also catches boxes that
 * enclose a volume. Hits are grouped per file and sorted by name.
 */
namespace NodeRunner.Editor;

using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

public static class OcclusionRemoval
{
    /// <summary>
    /// Largest inset taken off each side of a cut volume, per axis.
    /// </summary>
    public const float Tolerance = .3f;

    public static CutVolume? VolumeOf(MapEntity entity, Archetype archetype)
    {
        if (CollisionRemoval.VolumeOf(entity, archetype, false) is not { } volume)
        {
            return null;
        }
        // The inset is capped at a quarter of the extent, so the volume never inverts. For an X
        // extent of 0.8 the inset is 0.2 per side, leaving 0.4. For an extent of 4 it is 0.3,
        // leaving 3.4. Shapes that only reach the outer margin are therefore not cut.
        Vector3 inset = Vector3.Min(new(Tolerance), (volume.Max - volume.Min) * .25f);
        return volume with
        {
            Min = volume.Min + inset,
            Max = volume.Max - inset,
        };
    }

    public static List<OccluderFileCut> Plan(IEnumerable<(string FileName, MapOccluders File)> files, IEnumerable<(MapEntity Entity, Archetype Archetype)> removed)
    {
        var volumes = new List<(CutVolume Volume, Vector3 MinBox, Vector3 MaxBox)>();
        foreach ((MapEntity entity, Archetype archetype) in removed)
        {
            // An entity is skipped if it yields no volume or no world box. The world box feeds the
            // Near filter.
            if (VolumeOf(entity, archetype) is not { } volume || GroundSnap.WorldBox(entity, archetype) is not (var minBox, var maxBox))
            {
                continue;
            }
            volumes.Add((volume, minBox, maxBox));
        }
        var cuts = new List<OccluderFileCut>();
        // With no volumes, an empty list is returned and the files are never enumerated.
        if (volumes.Count == 0)
        {
            return cuts;
        }

        foreach ((string fileName, MapOccluders file) in files)
        {
            var near = new List<Vector3>();
            var boxes = new HashSet<int>();
            foreach (OccluderBox box in file.Boxes)
            {
                Vector3[] shape = box.Triangles();
                // A box is cut when one of its triangles meets the shrunk volume. Failing that,
                // Contains checks whether the volume's centre lies inside the box, which catches a
                // volume enclosed by the box with no surface crossing.
                if (volumes.Any(v => Near(v, shape) && (Touches(v.Volume, shape) || Contains(box, v.Volume))))
                {
                    boxes.Add(box.Index);
                    // Every vertex of a cut shape is collected. Shared vertices may appear more
                    // than once.
                    near.AddRange(shape);
                }
            }
            var models = new Dictionary<int, IReadOnlySet<int>>();
            foreach (OccluderModel model in file.Models)
            {
                var triangles = new HashSet<int>();
                // Triangle t reads indices 3t, 3t+1 and 3t+2. Unlike boxes, models are cut only on
                // surface contact, with no containment check.
                for (int triangle = 0; triangle < model.TriangleCount; triangle++)
                {
                    Vector3 v0 = model.Vertices[model.Indices[triangle * 3]];
                    Vector3 v1 = model.Vertices[model.Indices[triangle * 3 + 1]];
                    Vector3 v2 = model.Vertices[model.Indices[triangle * 3 + 2]];
                    Vector3[] shape = [v0, v1, v2];
                    if (volumes.Any(v => Near(v, shape) && Touches(v.Volume, shape)))
                    {
                        triangles.Add(triangle);
                        near.AddRange(shape);
                    }
                }
                // Only models with at least one touched triangle get an entry.
                if (triangles.Count > 0)
                {
                    models[model.Index] = triangles;
                }
            }
            // Files where nothing is cut produce no OccluderFileCut.
            if (boxes.Count > 0 || models.Count > 0)
            {
                cuts.Add(new(fileName, boxes, models, near));
            }
        }
        cuts.Sort((x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.FileName, y.FileName));
        return cuts;
    }

    /// <summary>Le centre du volume se trouve-t-il dans la boîte d'occlusion. N'est appelé que pour ce qui n'est pas atteint.</summary>
    private static bool Contains(OccluderBox box, CutVolume volume)
    {
        // The inverse maps the volume's local centre back to world space. A singular ToLocal
        // counts as not contained.
        if (!Matrix4x4.Invert(volume.ToLocal, out Matrix4x4 toWorld))
        {
            return false;
        }
        Vector3 local = Vector3.Transform((volume.Min + volume.Max) * .5f, toWorld) - box.Center;
        // The offset is rotated by minus Angle about Z into the box frame. Z is compared
        // unrotated, so the box is only ever yawed.
        float x = local.X * MathF.Cos(box.Angle) + local.Y * MathF.Sin(box.Angle);
        float y = -local.X * MathF.Sin(box.Angle) + local.Y * MathF.Cos(box.Angle);
        return MathF.Abs(x) <= box.Size.X / 2 && MathF.Abs(y) <= box.Size.Y / 2 && MathF.Abs(local.Z) <= box.Size.Z / 2;
    }

    /// <summary>Filtre grossier sur les axes du monde : ne change pas le résultat, évite les séparations d'axes inutiles sur les triangles loin de la zone de sortie.</summary>
    private static bool Near((CutVolume Volume, Vector3 MinBox, Vector3 MaxBox) v, Vector3[] shape)
    {
        Vector3 minTri = shape[0];
        Vector3 maxTri = shape[0];
        foreach (Vector3 vertex in shape)
        {
            minTri = Vector3.Min(minTri, vertex);
            maxTri = Vector3.Max(maxTri, vertex);
        }
        // Inclusive interval overlap on each world axis, so faces that merely meet still pass.
        return minTri.X <= v.MaxBox.X && maxTri.X >= v.MinBox.X && minTri.Y <= v.MaxBox.Y && maxTri.Y >= v.MinBox.Y && minTri.Z <= v.MaxBox.Z && maxTri.Z >= v.MinBox.Z;
    }

    /// <summary>Volume découpé contre chaque triangle, trois sommets à la fois.</summary>
    /// <remarks>Séparation des axes dans l'espace local du volume, donc contre la demi-box dont il est le centre. Coïncider suffit : pas d'inflation.</remarks>
    public static bool Touches(CutVolume volume, IReadOnlyList<Vector3> triangles)
    {
        Vector3 half = (volume.Max - volume.Min) * .5f;
        // Vertices are read in triples. A trailing one or two vertices are ignored.
        for (int t = 0; t + 2 < triangles.Count; t += 3)
        {
            // Each vertex goes into the volume's local space and is then offset by the volume's
            // middle, so the box becomes [-half, half] on each axis.
            if (TriangleTouchesBox(Vector3.Transform(triangles[t], volume.ToLocal) - (volume.Min + volume.Max) * .5f, Vector3.Transform(triangles[t + 1], volume.ToLocal) - (volume.Min + volume.Max) * .5f, Vector3.Transform(triangles[t + 2], volume.ToLocal) - (volume.Min + volume.Max) * .5f, half))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Séparation des axes, Akenine-Möller : trois axes AABB, normale du triangle, et les neuf produits avec ses arêtes.</summary>
    public static bool TriangleTouchesBox(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
    {
        // The first three axes compare the triangle's span with the box on X, Y and Z.
        if (MathF.Max(v0.X, MathF.Max(v1.X, v2.X)) < -h.X || MathF.Min(v0.X, MathF.Min(v1.X, v2.X)) > h.X)
        {
            return false;
        }
        if (MathF.Max(v0.Y, MathF.Max(v1.Y, v2.Y)) < -h.Y || MathF.Min(v0.Y, MathF.Min(v1.Y, v2.Y)) > h.Y)
        {
            return false;
        }
        if (MathF.Max(v0.Z, MathF.Max(v1.Z, v2.Z)) < -h.Z || MathF.Min(v0.Z, MathF.Min(v1.Z, v2.Z)) > h.Z)
        {
            return false;
        }
        Span<Vector3> edges = stackalloc Vector3[] { v1 - v0, v2 - v1, v0 - v2 };
        Span<Vector3> unit = stackalloc Vector3[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        foreach (Vector3 e in edges)
        {
            foreach (Vector3 u in unit)
            {
                Vector3 axis = Vector3.Cross(u, e);
                // An edge parallel to a unit axis gives a near-zero cross product. That is not a
                // usable axis, so it is skipped rather than tested.
                if (axis.LengthSquared() >= 1e-12f && Separates(axis, v0, v1, v2, h))
                {
                    return false;
                }
            }
        }

        Vector3 normal = Vector3.Cross(edges[0], edges[1]);
        // A zero-area triangle has no normal. If no earlier axis separated it, it counts as
        // touching.
        return normal.LengthSquared() < 1e-12f || !Separates(normal, v0, v1, v2, h);
    }

    private static bool Separates(Vector3 axis, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
    {
        float p0 = Vector3.Dot(axis, v0);
        float p1 = Vector3.Dot(axis, v1);
        float p2 = Vector3.Dot(axis, v2);
        // r is the box's projection radius onto the axis.
        float r = h.X * MathF.Abs(axis.X) + h.Y * MathF.Abs(axis.Y) + h.Z * MathF.Abs(axis.Z);
        // Strict comparisons mean an exactly coincident projection is not a separation.
        return MathF.Min(p0, MathF.Min(p1, p2)) > r || MathF.Max(p0, MathF.Max(p1, p2)) < -r;
    }
}
