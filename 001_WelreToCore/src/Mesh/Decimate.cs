using System.Numerics;
using System.Diagnostics;

namespace WelreTo.Core.Mesh;
//
// edge-collapse reduction with an honest error measure. Garland & Heckbert quadrics over
// every triangle plane, one heap entry per directed edge landing on its far end, and a
// 1e-6 edge-length bias to break ties.
// Everything that visibly matters is a hard constraint, not a cost: open borders, texture
// seams, material boundaries, normal-angle changes. Each is a single flag; the quadric decides
// the order of whatever is left.
// Triangles in, triangles out. An empty mesh or a ratio of one returns the source untouched.
//
public static class Decimate
{
    public sealed class Options
    {
        /// <summary>Fraction of live vertices to keep, [0,1].</summary>
        public float Ratio = 0.5f;
        public bool KeepBorders = true;
        public bool KeepUvSeams = true;
        /// <summary>Vertices where material or smoothing differ between faces stay put.</summary>
        public bool KeepMaterialBorders = true;
        /// <summary>Degrees. A collapse that would bend any surviving face's normal by more than this is skipped.</summary>
        public float MaxNormalChange = 60f;
    }

    public static PolyMesh Run(PolyMesh src, Options o)
    {
        var totalTimer = new System.Diagnostics.Stopwatch();
        int nv = src.Verts.Count;
        var res = new PolyMesh();
        // A result that would keep almost every vertex returns the source instance itself, not a
        // copy.
        if (nv == 0 || o.Ratio >= 0.999f) 
            return src;

        var tris = new List<Tri>(src.Faces.Count * 2);
        foreach (var f in src.Faces)
            foreach (var (a, b, c) in Triangulator.Triangulate(src, f))
                tris.Add(new Tri { A=f.V[a], B=f.V[b], C=f.V[c], UA=f.UV[a], UB=f.UV[b], UC=f.UV[c],
                                   CA=f.Col[a], CB=f.Col[b], CC=f.Col[c],
                                   DA=f.Col1 is null ? (Vector4?)null : f.Col1[a],
                                   DB=f.Col1 is null ? (Vector4?)null : f.Col1[b],
                                   DC=f.Col1 is null ? (Vector4?)null : f.Col1[c],
                                   Mat=f.MatId, Smooth=f.Smooth });
        totalTimer.Restart();
        checkpoint("triangulate");
        var pos = src.Verts.ToArray();
        var vt  = new List<int>[nv];
        for (int v=0; v<nv; v++) vt[v]=new List<int>(6);
        for (int i=0; i<tris.Count; i++) { vt[tris[i].A].Add(i); vt[tris[i].B].Add(i); vt[tris[i].C].Add(i); }

        // locks
        var locked = new bool[nv];
        // an edge used by anything but two triangles is a border or a non-manifold weld.
        // Borders lock when asked to; edges shared by more than two triangles always do.
        // A vertex whose corners disagree on UV, colour, material or smoothing is a seam
        // and stays put as well.
        var edgeCount = new Dictionary<long,int>(tris.Count*2, MeshOps.LongKey.I);
        foreach (var t in tris)
        { addEdge(t.A,t.B);addEdge(t.B,t.C);addEdge(t.C,t.A); }
        foreach (var (k,c) in edgeCount)
        {
            // Unpacks ek: the smaller id sits in the high word, the larger in the low word.
            int a=(int)(k>>32), b=(int)(k&0xFFFFFFFF);
            // With KeepBorders off, open edges (count 1) may collapse, but welds of three or more
            // triangles still lock.
            if (c!=2 && o.KeepBorders) locked[a]=locked[b]=true;
            else if (c>2) locked[a]=locked[b]=true;
        }
        for (int v=0; v<nv; v++)
        {
            if (locked[v] || vt[v].Count==0) continue;
            Vector2? u=null; Vector4? cl=null; int mat=int.MinValue; uint sm=uint.MaxValue;
            bool seam=false;
            foreach (int ti in vt[v])
            {
                Tri t=tris[ti];
                var (uv,c)=Corner(t,v);
                if (!u.HasValue) { u=uv;cl=c;mat=t.Mat;sm=t.Smooth; }
                else
                {
                    if (o.KeepUvSeams)
                    {
                        if (Vector2.DistanceSquared(u.Value, uv) > 1e-10f
                            || Vector4.DistanceSquared(cl.Value, c) > 1e-8f) seam=true;
                    }
                    if (o.KeepMaterialBorders && (t.Mat != mat || t.Smooth != sm)) seam=true;
                }
            }
            // Only unlocked vertices reach here, so this assignment never clears a border lock.
            locked[v]=seam;
        }
        checkpoint("locks");
        // quadrics
        var q=new Quadric[nv];
        foreach (var t in tris)
        {
            var n=Vector3.Cross(pos[t.B]-pos[t.A], pos[t.C]-pos[t.A]);
            float len=n.Length(); if (len<1e-12f) continue;
            n/=len;
            // Scaling by the doubled triangle area weights large faces more. Slivers under 1e-12
            // are skipped so a normalised zero vector never enters the sum.
            var plane=Quadric.Plane(n, -Vector3.Dot(n, pos[t.A])) * len;
            q[t.A]+=plane; q[t.B]+=plane; q[t.C]+=plane;
        }
        // entries carry the stamp of their source vertex; any later change to that vertex
        // makes them stale.
        var heap=new PriorityQueue<(int,int,int),double>();
        var stamp=new int[nv];
        for (int u=0; u<nv; u++) pushEdges(u);
        checkpoint("push");
        // the target counts live vertices.
        int cnt=vt.Count(l => l.Count>0);
        // At least 4 vertices always survive. With 1000 live vertices and Ratio 0.3 the target is
        // 300.
        int target=Math.Max(4, (int)(cnt*Math.Clamp(o.Ratio,0f,1f)));
        float minCos=MathF.Cos(o.MaxNormalChange*MathF.PI/180);

        var shared=new HashSet<int>(); var sv=new HashSet<int>();
        // The loop also ends early when the heap runs dry, because every remaining edge is locked
        // or rejected.
        while (cnt>target && heap.TryDequeue(out var e,out _))
        {
            var (U,V,st)=e;
            // Entries are lazy: a bumped stamp, a vertex emptied by an earlier collapse or a
            // locked source all mean the entry is stale and is dropped here.
            if (st!=stamp[U] || vt[U].Count==0 || vt[V].Count==0 || locked[U]) continue;
            bool adj=false; int shs=0;
            foreach (int ti in vt[U])
            {
                Tri t=tris[ti];
                if (t.A==V||t.B==V||t.C==V){ adj=true; shs++; }
            }
            if (!adj) continue;

            shared.Clear(); sv.Clear();
            foreach (int ti in vt[U]) { Tri t=tris[ti]; shared.Add(t.A);shared.Add(t.B);shared.Add(t.C); }
            foreach (int ti in vt[V]) { Tri t=tris[ti]; sv.Add(t.A);sv.Add(t.B);sv.Add(t.C); }
            // The link condition: U and V may share only the apex vertices of the triangles on
            // their edge. Any extra common neighbour would fold the surface into a non-manifold
            // pinch.
            shared.IntersectWith(sv); shared.Remove(U); shared.Remove(V);
            if (shared.Count!=shs) continue;

            bool flip=false;
            foreach (int ti in vt[U])
            {   Tri t=tris[ti]; if (t.A==V||t.B==V||t.C==V) continue;
                var p0=pos[t.A];var p1=pos[t.B];var p2=pos[t.C];
                var n0=Vector3.Cross(p1-p0,p2-p0);
                if (t.A==U) p0=pos[V]; else if (t.B==U) p1=pos[V]; else p2=pos[V];
                var n1=Vector3.Cross(p1-p0,p2-p0);
                float l0=n0.Length(), l1=n1.Length();
                // A face that would become degenerate counts as a flip and blocks the collapse.
                if (l1<1e-12f) { flip=true; break; }
                // Faces that are already degenerate have no normal to compare, so only the
                // zero-area test above applies to them.
                if (l0>1e-12f && Vector3.Dot(n0,n1)/(l0*l1) < minCos) { flip=true; break; }
            }
            if (flip) continue;

            // corner data at V, taken from a triangle on the collapsing edge
            Vector2 fuv = default; Vector4 fcl = default; Vector4? fd = null;
            foreach (int ti in vt[U])
            { Tri t=tris[ti]; if (t.A==V||t.B==V||t.C==V){ (fuv,fcl)=Corner(t,V); fd=Corner1(t,V); break; } }

            // The list is copied because it is changed inside the loop when dead triangles are
            // unlinked.
            foreach (int ti in vt[U].ToArray())
            {
                Tri t=tris[ti];
                bool keepTri = t.A!=V && t.B!=V && t.C!=V;
                if (!keepTri) { t.Dead=true; foreach (int w in new[]{t.A,t.B,t.C}) vt[w].Remove(ti); continue; }
                // The moved corner takes V's UV and colour from a triangle on the collapsed edge,
                // so V keeps one set of corner data. The second colour is kept only when that
                // triangle had one.
                if (t.A==U) { t.A=V; t.UA=fuv; t.CA=fcl; t.DA=fd ?? t.DA; }
                else if (t.B==U) { t.B=V; t.UB=fuv; t.CB=fcl; t.DB=fd ?? t.DB; }
                else { t.C=V; t.UC=fuv; t.CC=fcl; t.DC=fd ?? t.DC; }
                vt[V].Add(ti);
            }
            vt[U].Clear();
            q[V]=q[V]+q[U];
            cnt--;
            // Bumping V and every remaining neighbour drops their old entries, since their
            // quadrics or their edges changed; each is then re-pushed with fresh costs.
            stamp[V]++;
            pushEdges(V);
            foreach (int ti in vt[V])
            { Tri t=tris[ti]; foreach (int w in new[]{t.A,t.B,t.C}) if (w!=V){ stamp[w]++; pushEdges(w);} }
        }

        checkpoint("collapse");
        // rebuild, sharing vertices and corner data
        var map=new int[nv]; Array.Fill(map,-1);
        // triangles lost to a collapse are dropped.
        foreach (var t in tris)
        {
            if (t.Dead) continue;
            int[] vv={ru(t.A), ru(t.B), ru(t.C)};
            Vector2[] uu={t.UA,t.UB,t.UC};
            Vector4[] cc={t.CA,t.CB,t.CC};
            // When the first corner has no second colour the whole triangle has none. A missing
            // later corner borrows the first corner's value.
            Vector4[]? dd=t.DA is { } d ? new[]{d, t.DB ?? d, t.DC ?? d} : null;
            res.Faces.Add(Face.FromArrays(vv,uu,cc,dd, t.Mat, t.Smooth));
        }
        return res;

        void checkpoint(string n) { if (System.Environment.GetEnvironmentVariable("DECIMATE_PROFILE") != null) Console.WriteLine($"  {n}: {totalTimer.ElapsedMilliseconds} ms"); }

        void addEdge(int a, int b)
        { long k=ek(a,b); edgeCount[k]=edgeCount.TryGetValue(k,out var c)?c+1:1; }

        // every edge out of a free vertex, scored by the summed quadric at the far end plus a
        // small edge-length term.
        void pushEdges(int u)
        {
            if (locked[u] || vt[u].Count==0) return;
            var seen=new HashSet<int>();
            foreach (int ti in vt[u])
            { Tri t=tris[ti]; foreach (int v in new[]{t.A,t.B,t.C})
              { if (v==u || !seen.Add(v)) continue;
                // The score is the summed quadric evaluated at V, because U always lands on V. The
                // 1e-6 length term only separates ties, for example two zero-error edges on a flat
                // patch of lengths 1 and 2, which score 1e-6 and 4e-6.
                heap.Enqueue((u,v,stamp[u]),(q[u]+q[v]).Eval(pos[v])+Vector3.DistanceSquared(pos[u],pos[v])*1e-06); } }
        }

        // Output vertices are numbered in order of first use, so vertices left unused by collapses
        // are dropped.
        int ru(int x) { if (map[x]<0) { map[x]=res.Verts.Count; res.Verts.Add(pos[x]); } return map[x]; }

        static (Vector2 uv, Vector4 cl) Corner(Tri t, int v)
            => v==t.A ? (t.UA,t.CA) : v==t.B ? (t.UB,t.CB) : (t.UC,t.CC);
        static Vector4? Corner1(Tri t, int v)
            => v==t.A ? t.DA : v==t.B ? t.DB : t.DC;
    }
    // vertex ids pack as uint32 to keep every dict probe compare-a-long rather than tuple equality.
    internal static long ek(int a, int b) => a<b ? ((long)a<<32) | (uint)b : ((long)b<<32) | (uint)a;
    struct Quadric
    {   double a,b,c,d, e,f,g, h,i, j;
        public static Quadric Plane(Vector3 n, float off)
        {   double nx=n.X, ny=n.Y, nz=n.Z, o=off;
            return new Quadric{ a=nx*nx, b=nx*ny, c=nx*nz, d=nx*o,
                                e=ny*ny, f=ny*nz, g=ny*o, h=nz*nz, i=nz*o, j=o*o}; }
        public static Quadric operator+(Quadric p, Quadric r)
            => new(){ a=p.a+r.a,b=p.b+r.b,c=p.c+r.c,d=p.d+r.d,e=p.e+r.e,
                      f=p.f+r.f,g=p.g+r.g,h=p.h+r.h,i=p.i+r.i,j=p.j+r.j };
        public static Quadric operator*(Quadric p, float s)
            => new(){ a=p.a*s,b=p.b*s,c=p.c*s,d=p.d*s,e=p.e*s,f=p.f*s,g=p.g*s,h=p.h*s,i=p.i*s,j=p.j*s };
        public double Eval(Vector3 v)
        {   double x=v.X, y=v.Y, z=v.Z;
            // Evaluates the homogeneous form vᵀQv for the symmetric 4x4 matrix stored as ten
            // terms, giving the sum of squared plane distances weighted by area.
            return a*x*x + 2*b*x*y + 2*c*x*z + 2*d*x + e*y*y + 2*f*y*z + 2*g*y + h*z*z + 2*i*z + j; }
    }
    sealed class Tri
    {   public int A,B,C;
        public Vector2 UA,UB,UC;
        public Vector4 CA,CB,CC; public Vector4? DA,DB,DC;
        public int Mat; public uint Smooth; public bool Dead; }
}
