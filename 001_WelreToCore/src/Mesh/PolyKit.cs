/*
 * A settings class and a before/after count record whose ToString gives one summary line for
 * faces, points and in-game triangles.
 */
using System.Numerics;

namespace WelreTo.Core.Mesh;

public sealed class CleanOptions
{
    public bool Quads;
    public float Angle = 0.5f;
    public bool KeepUvSeams   = true;
    public bool KeepSmoothing = true;
    public bool StraightPoints= true;
    public float Weld = 1e-4f;
}

/// <summary>
/// N0 prints each count as a whole number with the current culture's group separators, so 1200
/// might appear as 1,200.
/// </summary>
public sealed record CleanReport(int FacesBefore, int FacesAfter, int VertsBefore, int VertsAfter,
                                  int TrisBefore, int TrisAfter)
{ public override string ToString() => $"{FacesBefore:N0} -> {FacesAfter:N0} faces, {VertsBefore:N0} -> {VertsAfter:N0} points, {TrisBefore:N0} -> {TrisAfter:N0} triangles in game"; }
