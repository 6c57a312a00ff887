/*
 * Writes per-corner UVs into the faces of a PolyMesh in place, for a given face set or every face
 * when the set is null. Cylinder and Sphere centre on the bounding box of the selected faces'
 * vertices and take U from the angle around Z. Unseam keeps each face's U values from wrapping
 * across the seam. FromView and LightmapPack project onto two axes, then hand the result to
 * UvTools to fit or pack it. Reset ignores geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>Generate UVs from mesh/view geometry.</summary>
public static class UvProject
{
    /// <summary>
    /// A null set yields every face index; a non-null set is used as given, so an empty one makes
    /// callers return early.
    /// </summary>
    static IEnumerable<int> All(PolyMesh m, ISet<int> faces) => faces ?? Enumerable.Range(0, m.Faces.Count);
    static (Vector3 lo,Vector3 hi) Box(PolyMesh m, IEnumerable<int> faces)
    {
        // Extreme seeds let the first vertex set both corners.
        Vector3 lo=new(float.MaxValue), hi=new(float.MinValue);
        foreach (var fi in faces) foreach (var vi in m.Faces[fi].V) { lo=Vector3.Min(lo,m.Verts[vi]); hi=Vector3.Max(hi,m.Verts[vi]); }
        return (lo,hi);
    }

    /// <summary>Cylinder: angle around Z into U, height along Z into V.</summary>
    public static void Cylinder(PolyMesh m, ISet<int> faces = null)
    {
        var fl = All(m,faces).ToList(); if (fl.Count==0) return;
        // The 1e-4 floor on hz avoids dividing by zero on flat meshes; V runs from 1 at lo.Z to 0
        // at the top.
        var (lo,hi) = Box(m,fl); var c=(lo+hi)*0.5f; float hz=MathF.Max(hi.Z-lo.Z,1e-4f);
        foreach (var fi in fl)
        {
            var f=m.Faces[fi];
            var us=new float[f.V.Length];
            // Atan2 returns -π..π; dividing by 2π, adding 1 and taking mod 1 maps it to 0..1, e.g.
            // -π/2 gives (-0.25+1)%1 = 0.75.
            for (int i=0;i<f.V.Length;i++){ var p=m.Verts[f.V[i]]-c; us[i]=(MathF.Atan2(p.Y,p.X)/(2*MathF.PI)+1)%1; }
            Unseam(us);
            for (int i=0;i<f.V.Length;i++) f.UV[i]=new Vector2(us[i], 1f-(m.Verts[f.V[i]].Z-lo.Z)/hz);
        }
    }

    /// <summary>Sphere: spherical mapping (lat/long).</summary>
    public static void Sphere(PolyMesh m, ISet<int> faces = null)
    {
        var fl = All(m,faces).ToList(); if (fl.Count==0) return;
        var (lo,hi) = Box(m,fl); var c=(lo+hi)*0.5f;
        foreach (var fi in fl)
        {
            var f=m.Faces[fi];
            var us=new float[f.V.Length];
            for (int i=0;i<f.V.Length;i++){ var p=m.Verts[f.V[i]]-c; us[i]=(MathF.Atan2(p.Y,p.X)/(2*MathF.PI)+1)%1; }
            Unseam(us);
            for (int i=0;i<f.V.Length;i++)
            {
                // The r floor avoids a division by zero at the centre, and the clamp keeps Asin's
                // input within ±1 despite rounding.
                var p=m.Verts[f.V[i]]-c; float r=MathF.Max(p.Length(),1e-6f);
                // lat runs from 0 at the bottom pole to 1 at the top, e.g. p.Z = r gives 0.5+0.5 =
                // 1, so V = 0.
                float lat = MathF.Asin(Math.Clamp(p.Z/r,-1f,1f))/MathF.PI+0.5f;
                f.UV[i]=new Vector2(us[i],1f-lat);
            }
        }
    }

    /// <summary>Keep per-face U values continuous (no jump across the 0/1 seam).</summary>
    static void Unseam(float[] us)
    {
        // A spread over 0.5 means the face crosses the seam, e.g. {0.95, 0.05} becomes {0.95,
        // 1.05}, so U can exceed 1.
        if (us.Max()-us.Min()<=0.5f) return;
        for (int i=0;i<us.Length;i++) if (us[i]<0.5f) us[i]+=1;
    }

    /// <summary>Project along a view: U = dot(pos,right), V = -dot(pos,up).</summary>
    public static void FromView(PolyMesh m, ISet<int> faces, Vector3 right, Vector3 up, bool bounds, float unit=1f)
    {
        var fl = All(m,faces).ToList(); if (fl.Count==0) return;
        right=Vector3.Normalize(right); up=Vector3.Normalize(up);
        foreach (var fi in fl)
        {
            var f=m.Faces[fi];
            // The unit floor prevents division by zero; U grows along right, V along -up.
            for (int i=0;i<f.V.Length;i++){ var p=m.Verts[f.V[i]]; f.UV[i]=new Vector2(Vector3.Dot(p,right), -Vector3.Dot(p,up))/MathF.Max(unit,1e-4f); }
        }
        // Zero margin lets the longer side of the selection span all of 0..1.
        if (bounds) UvTools.Fit01(m,fl,0f);
    }

    /// <summary>Lightmap projection: planar along each face normal, then packed into 0..1.</summary>
    public static void LightmapPack(PolyMesh m, ISet<int> faces=null, float margin=0.01f)
    {
        var fl=All(m,faces).ToList(); if (fl.Count==0) return;
        foreach (var fi in fl)
        {
            // Each face is projected in its own plane, using axes that Basis derives from its
            // normal; Pack then scales and lays out the islands.
            var f=m.Faces[fi]; Triangulator.Basis(m.FaceNormal(f), out var right, out var up);
            for (int i=0;i<f.V.Length;i++){ var p=m.Verts[f.V[i]]; f.UV[i]=new Vector2(Vector3.Dot(p,right), -Vector3.Dot(p,up)); }
        }
        UvTools.Pack(m,fl,margin);
    }

    /// <summary>Reset UVs to a quad or circle per face.</summary>
    public static void Reset(PolyMesh m, ISet<int> faces=null)
    {
        foreach (var fi in All(m,faces))
        {
            var f=m.Faces[fi];
            // Quads get fixed corners; other faces sit on a radius-0.5 circle starting at 3π/4,
            // e.g. vertex 0 maps to about (0.146, 0.146).
            if (f.V.Length==4){ f.UV[0]=new Vector2(0,1); f.UV[1]=new Vector2(1,1); f.UV[2]=new Vector2(1,0); f.UV[3]=new Vector2(0,0); }
            else for (int i=0;i<f.V.Length;i++){ float a=2*MathF.PI*i/f.V.Length+3*MathF.PI/4; f.UV[i]=new Vector2(.5f+.5f*MathF.Cos(a), .5f-.5f*MathF.Sin(a)); }
        }
    }
}
