/*
 * Immutable records for cutscene data: CutsceneObject describes one object, and CutsceneEventArgs
 * carries one event's values; both are set only through constructors and init accessors.
 */
using System.Numerics;

namespace NodeRunner.Data.Cutscenes;

public sealed record CutsceneObject(
    int Id,
    CutsceneObjectKind Kind,
    uint Name,
    uint Model,
    uint Animation)
{
    public string? Text { get; init; }
    public Vector3 Position { get; init; }
    public float Radius { get; init; }
}

public sealed record CutsceneEventArgs
{
    public IReadOnlyList<int> ObjectIds { get; init; } = Array.Empty<int>();
    public uint Name { get; init; }
    public Vector3 Position { get; init; }
    public Quaternion Rotation { get; init; } = Quaternion.Identity;
    public float NearClip { get; init; }
    public float FarClip { get; init; }
    /// <summary>
    /// Defaults of -1 let an unset index be told apart from a real index 0.
    /// </summary>
    public int Component { get; init; } = -1;
    public int Drawable { get; init; } = -1;
    public int Texture { get; init; } = -1;
}
