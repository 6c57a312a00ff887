using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.App.World;

/// <summary>
/// The doors of the map that are swung away from their rest pose, each with the transform that
/// turns it, applied before the entity's own. <see cref="ModelLayer"/> draws, shadows and reflects
/// a door through it.
/// </summary>
internal sealed class DoorAnimator
{
    private readonly Dictionary<MapEntity, Matrix4x4> _poses = new();

    /// <summary>How many doors are away from their rest pose.</summary>
    public int Count => _poses.Count;

    /// <summary>Raised on every change of a pose, so the shadow and reflection casters are rebuilt.</summary>
    public int Version { get; private set; }

    /// <summary>Turns a door; a null pose puts it back at rest.</summary>
    public void SetPose(MapEntity door, Matrix4x4? pose)
    {
        if (pose is { } turned) _poses[door] = turned;
        else if (!_poses.Remove(door)) return;
        Version++;
    }

    public bool TryGetPose(MapEntity door, out Matrix4x4 pose) => _poses.TryGetValue(door, out pose);
}
