/*
 * Turns a polygon mesh into per-material render groups holding flat vertex, triangle-index and
 * triangle-to-face arrays. Build first sizes everything serially, giving each face a disjoint
 * slice of its group's arrays. Corner normals come from area-weighted face normals summed over
 * faces that share a vertex and a smoothing bit. A parallel pass then triangulates each face,
 * derives tangents and fills its slices without locks. Groups are returned ordered by material id.
 */
namespace WelreTo.Core.Mesh;

using System.Collections.Concurrent;
using System.Numerics;

public static class RenderMeshBuilder
{
    /// <summary>Per face-corner smoothed normal. Flat sharing groups are enforced explicitly.</summary>
    public static Vector3[][] CornerNormals(PolyMesh m)
    {
        // Result is indexed [face][corner]. A face with Smooth 0 uses its own normal at every
        // corner; otherwise each corner sums the weighted normals of faces around that vertex
        // whose Smooth masks share a bit, so masks 0b01 and 0b11 blend but 0b01 and 0b10 do not.
        int nf = m.Faces.Count;
        var fn = new Vector3[nf];
        var fw = new Vector3[nf];
        Parallel.For(0, nf, i =>
        {
            fn[i] = m.FaceNormal(i);
            // Area-weight: a tiny sliver fan's corners get pulled off the true surface normal by its big neighbours'.
            fw[i] = fn[i] * MathF.Max(m.FaceArea(m.Faces[i]), 1e-6f);
        });
        // Packed vertex-to-face list: faces touching vertex vi are idx[start[vi]] up to, but not
        // including, idx[start[vi + 1]].
        var (start, idx) = m.BuildVertexFacesPacked();
        var res = new Vector3[nf][];
        Parallel.For(0, nf, fi =>
        {
            var f = m.Faces[fi];
            var list = new Vector3[f.V.Length];
            for (int c = 0; c < f.V.Length; c++)
            {
                if (f.Smooth == 0)
                {
                    list[c] = fn[fi];
                    continue;
                }
                var sum = Vector3.Zero;
                int vi = f.V[c];
                for (int k = start[vi]; k < start[vi + 1]; k++)
                {
                    int fj = idx[k];
                    if ((m.Faces[fj].Smooth & f.Smooth) != 0) sum += fw[fj];
                }
                float len = sum.Length();
                // If the weighted normals cancel, for example two opposing faces on one vertex,
                // the face's own normal is used rather than dividing by near zero.
                list[c] = len > 1e-12f ? sum / len : fn[fi];
            }
            res[fi] = list;
        });
        return res;
    }

    /// <summary>Auto-smoothed corner normals for the builder's vertices, written straight into a flat array.</summary>
    static Vector3[] CornerNormalsFlat(PolyMesh m, int[] off)
    {
        // Same rule as CornerNormals, but face fi's corners land at off[fi] in one array. off
        // needs nf + 1 prefix sums, because off[nf] sizes the result.
        int nf = m.Faces.Count;
        var fn = new Vector3[nf];
        var fw = new Vector3[nf];
        Parallel.For(0, nf, i =>
        {
            var f = m.Faces[i];
            fn[i] = m.FaceNormal(f);
            fw[i] = fn[i] * MathF.Max(m.FaceArea(f), 1e-6f);
        });
        var (start, idx) = m.BuildVertexFacesPacked();
        var res = new Vector3[off[nf]];
        Parallel.For(0, nf, fi =>
        {
            var f = m.Faces[fi];
            int o = off[fi];
            for (int c = 0; c < f.V.Length; c++)
            {
                if (f.Smooth == 0)
                {
                    res[o + c] = fn[fi];
                    continue;
                }
                var sum = Vector3.Zero;
                int vi = f.V[c];
                for (int k = start[vi]; k < start[vi + 1]; k++)
                {
                    int fj = idx[k];
                    if ((m.Faces[fj].Smooth & f.Smooth) != 0) sum += fw[fj];
                }
                float len = sum.Length();
                res[o + c] = len > 1e-12f ? sum / len : fn[fi];
            }
        });
        return res;
    }

    /// <summary>Which diagonal keeps quad corners co-planar; the triangle path left cambered quads twisted.</summary>
    static bool QuadSplit(PolyMesh m, Face f, out bool alt)
    {
        // Returns true if a diagonal splits the quad into two triangles that both face along the
        // face normal. alt false means diagonal 0-2, true means 1-3; on false the caller uses the
        // general triangulator.
        var v0 = m.Verts[f.V[0]]; var v1 = m.Verts[f.V[1]]; var v2 = m.Verts[f.V[2]]; var v3 = m.Verts[f.V[3]];
        var fn = m.FaceNormal(f);
        alt = false;
        if (Vector3.Dot(Vector3.Cross(v1 - v0, v2 - v0), fn) > 0 &&
            Vector3.Dot(Vector3.Cross(v2 - v0, v3 - v0), fn) > 0) return true;
        alt = true;
        return Vector3.Dot(Vector3.Cross(v1 - v0, v3 - v0), fn) > 0 &&
               Vector3.Dot(Vector3.Cross(v2 - v1, v3 - v1), fn) > 0;
    }

    public static List<RenderGroup> Build(PolyMesh m)
    {
        int nf = m.Faces.Count;

        // Corner counts per face give a flat vertex buffer with no concat copies.
        var cOff = new int[nf + 1];
        // Prefix sum: faces with 3, 4 and 5 corners give offsets 0, 3, 7, 12.
        for (int i = 0; i < nf; i++) cOff[i + 1] = cOff[i] + m.Faces[i].V.Length;
        var normals = CornerNormalsFlat(m, cOff);

        var raw = new Dictionary<int, (RenderGroup g, int v, int t)>();
        var vOff = new int[nf]; var tOff = new int[nf];
        var gOf = new RenderGroup[nf];
        // A face with n corners takes n vertices and n - 2 triangles in its material's group. For
        // example, a quad then a triangle of one material get vertex offsets 0 and 4 and triangle
        // offsets 0 and 2, totalling 7 vertices and 3 triangles.
        for (int fi = 0; fi < nf; fi++)
        {
            var f = m.Faces[fi];
            if (!raw.TryGetValue(f.MatId, out var cur)) cur = (new RenderGroup { MaterialId = f.MatId }, 0, 0);
            vOff[fi] = cur.v; tOff[fi] = cur.t; gOf[fi] = cur.g;
            // The tuple is a copy, so the running totals must be written back.
            raw[f.MatId] = (cur.g, cur.v + f.V.Length, cur.t + Math.Max(0, f.V.Length - 2));
        }

        var verts = new Dictionary<RenderGroup, RenderVertex[]>();
        var idx = new Dictionary<RenderGroup, int[]>();
        var tf = new Dictionary<RenderGroup, int[]>();
        foreach (var (g, v, t) in raw.Values)
        {
            verts[g] = new RenderVertex[v];
            idx[g] = new int[t * 3];
            tf[g] = new int[t];
            g.CornerVert = new int[v];  // corner -> mesh vert/face
            g.CornerFace = new int[v];
        }

        // Each worker reuses one triangle list. Faces write only to their own precomputed slices,
        // so the shared arrays need no locking.
        Parallel.For(0, nf, () => new List<(int, int, int)>(8), (fi, st, tr) =>
        {
            var f = m.Faces[fi];
            var g = gOf[fi];
            int n = f.V.Length;
            // Faces under three corners write nothing, but their vertex slots counted above stay
            // default.
            if (n < 3) return tr;
            // The list is padded to exactly n - 2 triangles so every reserved index slot is
            // filled; padded entries point all three indices at corner 0.
            tr.Clear();
            if (n == 3) tr.Add((0, 1, 2));
            else if (n == 4 && QuadSplit(m, f, out bool alt))
            {
                if (!alt) { tr.Add((0, 1, 2)); tr.Add((0, 2, 3)); }
                else { tr.Add((0, 1, 3)); tr.Add((1, 2, 3)); }
            }
            else tr.AddRange(Triangulator.Triangulate(m, f));
            while (tr.Count < n - 2) tr.Add((0, 0, 0));

            var targetV = verts[g];
            var targetI = idx[g];
            var targetT = tf[g];

            // One UV/position gradient per face, summed over its triangles, shared by all its corners.
            Vector3 dSdu = Vector3.Zero, dSdv = Vector3.Zero;
            for (int k = 0; k < n - 2; k++)
            {
                var (a, b, c) = tr[k];
                var p0 = m.Verts[f.V[a]]; var p1 = m.Verts[f.V[b]]; var p2 = m.Verts[f.V[c]];
                var u0 = f.UV[a]; var u1 = f.UV[b]; var u2 = f.UV[c];
                var e1 = p1 - p0; var e2 = p2 - p0; var d1 = u1 - u0; var d2 = u2 - u0;
                float det = d1.X * d2.Y - d2.X * d1.Y;
                // Skips triangles with near-zero UV area, where the UV-to-position gradient has no
                // inverse.
                if (MathF.Abs(det) < 1e-12f) continue;
                det = 1 / det;
                dSdu += (e1 * d2.Y - e2 * d1.Y) * det;
                dSdv += (e2 * d1.X - e1 * d2.X) * det;
            }

            int vo = vOff[fi];
            int co = cOff[fi];
            for (int c = 0; c < n; c++)
            {
                var nrm = normals[co + c];
                // Projects the u-gradient onto the corner normal's tangent plane. If nothing
                // remains, a tangent from Triangulator.Basis is used.
                var t = dSdu - nrm * Vector3.Dot(nrm, dSdu);
                if (t.LengthSquared() < 1e-12f) Triangulator.Basis(nrm, out t, out _);
                t = Vector3.Normalize(t);
                // Handedness is -1 when normal × tangent points against the v-gradient, as with
                // mirrored UVs.
                float w = Vector3.Dot(Vector3.Cross(nrm, t), dSdv) < 0 ? -1 : 1;

                g.CornerVert[vo + c] = f.V[c];
                g.CornerFace[vo + c] = fi;
                targetV[vo + c] = new RenderVertex
                {
                    Position = m.Verts[f.V[c]],
                    Normal = nrm,
                    Colour = f.Col[c],
                    UV = f.UV[c],
                    Tangent = new Vector4(t, w),
                    Colour1 = f.Col1 != null && c < f.Col1.Length ? RenderVertex.Pack(f.Col1[c]) : 0,
                    UV1 = f.UV1 != null && c < f.UV1.Length ? f.UV1[c] : f.UV[c],
                };
            }
            int to = tOff[fi];
            for (int k = 0; k < n - 2; k++)
            {
                var (a, b, c) = tr[k];
                targetI[to * 3] = vo + a;
                targetI[to * 3 + 1] = vo + b;
                targetI[to * 3 + 2] = vo + c;
                targetT[to] = fi;
                to++;
            }
            return tr;
        }, _ => { });

        var result = new List<RenderGroup>();
        // Sorting by material id gives a stable order that dictionary enumeration does not
        // guarantee.
        foreach (var (g, _, _) in raw.Values.OrderBy(x => x.g.MaterialId))
        {
            g.VertexArray = verts[g];
            g.IndexArray = idx[g];
            g.TriangleFaceArray = tf[g];
            result.Add(g);
        }
        return result;
    }
}
