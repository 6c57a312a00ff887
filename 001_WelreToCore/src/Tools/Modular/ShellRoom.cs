using System.Numerics;

namespace WelreTo.Core.Tools.Modular;

/// <summary>
/// A room's interior as a named box between two corners.
/// </summary>
public sealed record ShellRoom(string Name, Vector3 Min, Vector3 Max)
{
    /// <summary>Is this point plausibly this room's own space.</summary>
    public bool Holds(Vector3 p, float tol = .03f)
    {
        // Height gets a fixed 0.3 allowance, not tol, so points a little above the ceiling or
        // under the floor still count.
        return p.X >= Min.X - tol && p.X <= Max.X + tol
            && p.Y >= Min.Y - tol && p.Y <= Max.Y + tol
            && p.Z >= Min.Z - .3f && p.Z <= Max.Z + .3f;
    }
}

/// <summary>A gap in a wall the plaster has to be worked round, not into.</summary>
public sealed record ShellDoor(Vector3 Centre, Vector3 Normal, float Width,
    float Height = 2.2f);
