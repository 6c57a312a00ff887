using System.Numerics;

namespace NodeRunner.Data.Cutscenes;

/// <summary>
/// One tagged section of a cutscene: the scene is offset and rotated from
/// <see cref="Start"/> onward until the next section begins.
/// </summary>
public sealed record CutsceneSection(float Start, Vector3 Offset, float Rotation);

/// <summary>
/// One event node: what happens at a moment, to which scene object, and with what arguments.
/// </summary>
public sealed record CutsceneEvent(float Time, int Kind, int ObjectId, CutsceneEventArgs Args);

/// <summary>
/// One cutscene out of a cutscenes container.
/// </summary>
public sealed class Cutscene
{
    /// <summary>
    /// The cutscene's name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Total length in seconds.
    /// </summary>
    public float Duration { get; init; }

    /// <summary>
    /// Placement offset applied to the whole scene.
    /// </summary>
    public Vector3 Offset { get; init; }

    /// <summary>
    /// Placement rotation in degrees, applied to the whole scene.
    /// </summary>
    public float Rotation { get; init; }

    /// <summary>
    /// The scene's objects.
    /// </summary>
    public IReadOnlyList<CutsceneObject> Objects { get; init; } = Array.Empty<CutsceneObject>();

    /// <summary>
    /// The resource loads the cutscene needs.
    /// </summary>
    public IReadOnlyList<CutsceneEvent> LoadEvents { get; init; } = Array.Empty<CutsceneEvent>();

    /// <summary>
    /// All event nodes.
    /// </summary>
    public IReadOnlyList<CutsceneEvent> Events { get; init; } = Array.Empty<CutsceneEvent>();

    /// <summary>
    /// Camera cut times, ascending.
    /// </summary>
    public IReadOnlyList<float> CameraCuts { get; init; } = Array.Empty<float>();

    /// <summary>
    /// The tagged sections, ascending by start time.
    /// </summary>
    public IReadOnlyList<CutsceneSection> Sections { get; init; } = Array.Empty<CutsceneSection>();

    /// <summary>
    /// The camera in force at a time and the cut that activated it: the last one
    /// whose cut time has been reached. </summary>
    public (int Index, float At) CutAt(float time)
    {
        int index = 0;
        float at = 0f;
        foreach (float cut in CameraCuts)
        {
            // A cut exactly at the time already counts. Index 0 with At 0 means no cut has been
            // reached; with cuts 1 and 4, time 4 gives (2, 4).
            if (cut > time)
                break;
            index++;
            at = cut;
        }

        return (index, at);
    }

    /// <summary>
    /// The clip key each object drives, keyed by object id: the model's name hash, or the
    /// camera's own name hash for cameras without a model, with the number of earlier
    /// objects sharing that hash as the instance.
    /// </summary>
    public IReadOnlyDictionary<int, (uint NameHash, int Instance)> ClipKeys()
    {
        var keys = new Dictionary<int, (uint, int)>();
        var counts = new Dictionary<uint, int>();
        foreach (CutsceneObject obj in Objects)
        {
            // A model hash wins over the camera name; objects that have neither get no key.
            uint name = obj.Model != 0
                ? obj.Model
                : obj.Kind == CutsceneObjectKind.Camera ? obj.Name : 0u;
            if (name == 0)
                continue;
            // Instances count up from 0 per hash in object order, so the third object sharing a
            // model gets instance 2.
            int instance = counts.GetValueOrDefault(name);
            counts[name] = instance + 1;
            // A repeated object id overwrites the earlier entry while still advancing that hash's
            // count.
            keys[obj.Id] = (name, instance);
        }

        return keys;
    }

    /// <summary>
    /// The key that clip files and trigger references carry. The <c>.clip</c> extension,
    /// the cut suffix, the <c>_dual</c> tail and the <c>^n</c> instance are stripped before
    /// hashing; the instance is returned beside the hash. Stripped suffixes do not reach
    /// the hash: clips packed for both platforms ship as two files with the same name hash.
    /// </summary>
    public static (uint NameHash, int Instance) ClipKey(string clipName, int cut)
    {
        // Backslashes count as separators too, so only the final path segment is hashed.
        string[] parts = clipName.Replace('\\', '/').Split('/');
        string file = parts[^1];
        if (file.EndsWith(".clip", StringComparison.OrdinalIgnoreCase))
            file = file[..^5];
        // The cut suffix is written with invariant digits, so cut 2 strips "-2" from "name-2" in
        // every culture; other cut numbers are left in the name.
        string term = "-" + cut.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (file.EndsWith(term, StringComparison.Ordinal))
            file = file[..^term.Length];
        // Stripping "_dual" here makes "rock_dual" and "rock" hash alike.
        if (file.EndsWith("_dual", StringComparison.OrdinalIgnoreCase))
            file = file[..^5];

        int instance = 0;
        int caret = file.LastIndexOf('^');
        // A caret at position 0 is not treated as an instance marker, and a non-numeric tail after
        // the caret stays in the name; "door^1" gives door with instance 1.
        if (caret > 0 && int.TryParse(file.AsSpan(caret + 1), out int parsed))
        {
            instance = parsed;
            file = file[..caret];
            // "_dual" can also come before the instance, as in "rock_dual^2", so it is checked
            // again once the caret part is gone.
            if (file.EndsWith("_dual", StringComparison.OrdinalIgnoreCase))
                file = file[..^5];
        }

        return (NodeRunner.Data.Hashing.Joaat.Hash(file), instance);
    }

    /// <summary>
    /// The transform that places the scene: rotation about up first, then translation.
    /// </summary>
    public Matrix4x4 SceneTransform => Place(Offset, Rotation);

    /// <summary>
    /// Where the scene sits at a time: the latest section that has started takes over,
    /// falling back on the container root before the first one begins.
    /// </summary>
    public Matrix4x4 SceneTransformAt(float time)
    {
        CutsceneSection? section = null;
        foreach (CutsceneSection candidate in Sections)
        {
            // The early break relies on sections being ascending by start time.
            if (candidate.Start > time)
                break;
            section = candidate;
        }

        return section is null ? SceneTransform : Place(section.Offset, section.Rotation);
    }

    private static Matrix4x4 Place(Vector3 offset, float degrees)
    {
        Matrix4x4 rotation = Matrix4x4.CreateRotationZ(degrees * MathF.PI / 180f);
        // With row vectors the left factor applies first, so the scene is rotated about the origin
        // and then moved by the offset.
        return rotation * Matrix4x4.CreateTranslation(offset);
    }
}
