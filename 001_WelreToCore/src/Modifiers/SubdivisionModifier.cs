using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Cuts every face into quads (one per corner, through its centre and edge middles),
/// <see cref="LevelsViewport"/> times in the viewport and <see cref="LevelsRender"/> times for the
/// export. Simple keeps the shape; Catmull-Clark moves the points so the surface rounds.</summary>
public sealed class SubdivisionModifier : Modifier
{
    public bool CatmullClark;
    public int LevelsViewport = 1;
    public int LevelsRender = 2;

    public SubdivisionModifier() => Name = "Subdivision Surface";
    public override string TypeName => "Subdivision Surface";
    public override ModifierCategory Category => ModifierCategory.Generate;

    int Levels(bool render) => Math.Clamp(render ? LevelsRender : LevelsViewport, 0, 6);

    public override bool IsNoOp(PolyMesh m, bool render) => Levels(render) == 0 || m.Faces.Count == 0;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        for (int l = Levels(render); l > 0; l--) m = Step(m, CatmullClark);
        return m;
    }

    /// <summary>One level: new points at each face's centre and each edge's middle, then (for
    /// Catmull-Clark) every point moved by the rules: an edge point is the mean of its two ends and
    /// the two face points; an old point is (F + 2R + (n - 3)P) / n. Border edges and points use the
    /// curve rules (the middle; (e1 + e2 + 6P) / 8).</summary>
    static PolyMesh Step(PolyMesh m, bool cc)
    {
        var r = new PolyMesh();
        int n = m.Verts.Count;
        r.Verts.AddRange(m.Verts);
        var edgeFaces = new Dictionary<EdgeKey, List<int>>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
            foreach (var e in m.FaceEdges(m.Faces[fi]))
            {
                if (!edgeFaces.TryGetValue(e, out var l)) edgeFaces[e] = l = new List<int>();
                l.Add(fi);
            }
        var facePt = new int[m.Faces.Count];
        var centres = new Vector3[m.Faces.Count];
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            centres[fi] = m.FaceCenter(fi);
            facePt[fi] = r.AddVertex(centres[fi]);
        }
        var edgePt = new Dictionary<EdgeKey, int>();
        foreach (var (e, faces) in edgeFaces)
        {
            var mid = (m.Verts[e.A] + m.Verts[e.B]) * 0.5f;
            if (cc && faces.Count == 2)
                mid = (m.Verts[e.A] + m.Verts[e.B] + centres[faces[0]] + centres[faces[1]]) * 0.25f;
            edgePt[e] = r.AddVertex(mid);
        }
        if (cc)
        {
            var fsum = new Vector3[n]; var fcnt = new int[n];
            var rsum = new Vector3[n]; var rcnt = new int[n];
            var bsum = new Vector3[n]; var bcnt = new int[n];
            for (int fi = 0; fi < m.Faces.Count; fi++)
                foreach (int v in m.Faces[fi].V) { fsum[v] += centres[fi]; fcnt[v]++; }
            foreach (var (e, faces) in edgeFaces)
            {
                var mid = (m.Verts[e.A] + m.Verts[e.B]) * 0.5f;
                rsum[e.A] += mid; rcnt[e.A]++; rsum[e.B] += mid; rcnt[e.B]++;
                if (faces.Count == 1) { bsum[e.A] += m.Verts[e.B]; bcnt[e.A]++; bsum[e.B] += m.Verts[e.A]; bcnt[e.B]++; }
            }
            for (int v = 0; v < n; v++)
            {
                if (fcnt[v] == 0) continue;
                var p = m.Verts[v];
                if (bcnt[v] >= 2) r.Verts[v] = (bsum[v] + 6 * p) / (bcnt[v] + 6);
                else if (bcnt[v] == 0)
                {
                    float k = rcnt[v];
                    r.Verts[v] = (fsum[v] / fcnt[v] + 2 * rsum[v] / rcnt[v] + (k - 3) * p) / k;
                }
            }
        }
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var f = m.Faces[fi];
            int c = f.V.Length;
            if (c < 3) continue;
            var all = Enumerable.Range(0, c).Select(k => (k, 1f / c)).ToArray();
            for (int i = 0; i < c; i++)
            {
                int prev = (i + c - 1) % c, next = (i + 1) % c;
                r.Faces.Add(ModifierKit.Blend(f,
                    new[] { f.V[i], edgePt[EdgeKey.Make(f.V[i], f.V[next])], facePt[fi], edgePt[EdgeKey.Make(f.V[prev], f.V[i])] },
                    new[] { new[] { (i, 1f) }, new[] { (i, 0.5f), (next, 0.5f) }, all, new[] { (prev, 0.5f), (i, 0.5f) } }));
            }
        }
        r.RemoveUnusedVertices();
        return r;
    }
}
