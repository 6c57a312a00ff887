using System.Numerics;

namespace WelreTo.Core.Tools.Modular;

/// <summary>
/// One prop that already exists in the BASE GAME: its archetype, where it is,
/// how it is rotated and its bounding box.
/// </summary>
public sealed record VanillaEntity(
    uint Hash,
    string Archetype,
    Vector3 Position,
    Quaternion Rotation,
    Vector3 BoxMin,
    Vector3 BoxMax,
    string Room,
    string Set)
{
    /// <summary>
    /// Box extent per axis; a box from (0,0,0) to (2,1,3) gives (2,1,3).
    /// </summary>
    public Vector3 Size => BoxMax - BoxMin;
}
