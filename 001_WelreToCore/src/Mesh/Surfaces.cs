namespace WelreTo.Core.Mesh;

/// <summary>Surface-level helpers — angle/scope region selection shared by the surface ops
/// (whole surface · vertical walls · walkable · ceilings · the region).</summary>
public static class Surfaces
{
    /// <summary>Normal within ~20 degrees of horizontal: walls and other upright sweeps.</summary>
    public static bool IsWall(System.Numerics.Vector3 n) => MathF.Abs(n.Z) < .35f;
    /// <summary>Floor (roughly up).</summary>
    public static bool IsFloor(System.Numerics.Vector3 n) => n.Z > .7f;
    /// <summary>Ceiling (roughly down).</summary>
    public static bool IsCeiling(System.Numerics.Vector3 n) => n.Z < -.7f;

    /// <summary>Faces connected through shared edges with normals within angleDeg of the seed
    /// (flood fill). Whole/Walls/Floor/Ceiling ignore the angle and select by normal class.</summary>
    public static System.Collections.Generic.HashSet<int> Region(PolyMesh m, int seed, SurfaceScope scope, float angleDeg = 25f)
    {
        var set = new System.Collections.Generic.HashSet<int>();
        // Out-of-range seeds give an empty set.
        if (seed < 0 || seed >= m.Faces.Count) return set;
        var nrm = new System.Numerics.Vector3[m.Faces.Count];
        for (int i = 0; i < m.Faces.Count; i++) nrm[i] = m.FaceNormal(m.Faces[i]);
        switch (scope)
        {
            case SurfaceScope.Whole:
                for (int i = 0; i < m.Faces.Count; i++) set.Add(i);
                // Whole selects every face, even faces not connected to the seed.
                return set;
            case SurfaceScope.Walls:
                for (int i = 0; i < m.Faces.Count; i++) if (IsWall(nrm[i])) set.Add(i);
                return set;
            case SurfaceScope.Floor:
                for (int i = 0; i < m.Faces.Count; i++) if (IsFloor(nrm[i])) set.Add(i);
                return set;
            case SurfaceScope.Ceiling:
                for (int i = 0; i < m.Faces.Count; i++) if (IsCeiling(nrm[i])) set.Add(i);
                return set;
        }
        // Region (flood fill through shared edges)
        var edgeFaces = new System.Collections.Generic.Dictionary<EdgeKey, System.Collections.Generic.List<int>>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var vs = m.Faces[fi].V;
            for (int k = 0; k < vs.Length; k++)
            {
                var key = EdgeKey.Make(vs[k], vs[(k + 1) % vs.Length]);
                if (!edgeFaces.TryGetValue(key, out var l)) edgeFaces[key] = l = new System.Collections.Generic.List<int>(2);
                l.Add(fi);
            }
        }
        // With the default 25°, neighbours whose normals have a dot with the seed of at least
        // about 0.906 join the region.
        float cos = MathF.Cos(angleDeg * MathF.PI / 180f);
        var nSeed = nrm[seed];
        var stack = new System.Collections.Generic.Stack<int>();
        stack.Push(seed);
        set.Add(seed);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            var vs = m.Faces[cur].V;
            for (int k = 0; k < vs.Length; k++)
            {
                // The comparison is always against the seed's normal, not the current face's, so a
                // gradual curve cannot drift past angleDeg.
                foreach (var nb in edgeFaces[EdgeKey.Make(vs[k], vs[(k + 1) % vs.Length])])
                    if (!set.Contains(nb) && System.Numerics.Vector3.Dot(nrm[nb], nSeed) >= cos)
                    { set.Add(nb); stack.Push(nb); }
            }
        }
        return set;
    }
}
