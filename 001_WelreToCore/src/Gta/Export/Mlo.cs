using System.Numerics;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>One interior room volume in local (shell) coordinates.</summary>
public sealed class MloRoom
{
    public string Name = null!, Timecycle = "";
    public SceneObject? Source;
    public Vector3 Min, Max;
    public uint Flags;
    public int PortalCount;
    public List<int> Entities = new(); // indices of the entities attached to this room

    /// <summary>
    /// Each bound is padded by pad, so a point up to 5 cm outside with the default pad still counts
    /// as inside.
    /// </summary>
    public bool Contains(Vector3 p, float pad = 0.05f) =>
        p.X >= Min.X - pad && p.Y >= Min.Y - pad && p.Z >= Min.Z - pad &&
        p.X <= Max.X + pad && p.Y <= Max.Y + pad && p.Z <= Max.Z + pad;

    /// <summary>
    /// Inverted axes count as zero extent, so an inverted box has volume 0 instead of a negative or
    /// sign-flipped one.
    /// </summary>
    public float Volume => MathF.Max(0, Max.X - Min.X) * MathF.Max(0, Max.Y - Min.Y) * MathF.Max(0, Max.Z - Min.Z);
    /// <summary>
    /// The result is 0 inside the box, otherwise the distance to the nearest point on the box.
    /// </summary>
    public float Distance(Vector3 p) => (Vector3.Clamp(p, Min, Max) - p).Length();
}

/// <summary>A portal rectangle between two rooms.</summary>
public sealed class MloPortal
{
    public int RoomFrom, RoomTo;
    public uint Flags;
    public string? Origin;
    /// <summary>
    /// Four corners, each written as one Item by the ytyp writer.
    /// </summary>
    public Vector3[] Corners = new Vector3[4];
    public List<int> AttachedEntities = new(); // indices of the entities attached to this portal
}
