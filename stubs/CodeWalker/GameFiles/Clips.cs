// Stand-in for CodeWalker's clip dictionaries (.ycd, CodeWalker.GameFiles). A clip dictionary
// resource is read by the project's own NodeRunner.Data.Native (ClipDictionaryReader); building
// one is not done here. The classes hold only the members WelreTo.Core reads.
using NodeRunner.Data.Native.Resources;
using SharpDX;
using Nd = NodeRunner.Data.Models;
using Nm = NodeRunner.Data.Native.Models;

namespace CodeWalker.GameFiles;

public class AnimationBoneId { public ushort BoneId; public byte Track; public byte Unk0; }

public class Animation
{
    public ushort Frames;
    public float Duration;
    public ResourceSimpleList64<AnimationBoneId>? BoneIds;
    /// <summary>Per bone id, its value at each frame as NodeRunner.Data.Native decoded it.</summary>
    internal System.Numerics.Vector4[][] Values = [];

    public struct FramePosition { public int Frame0, Frame1; public float Alpha0, Alpha1; }

    /// <summary>A rotation track's value at a frame.</summary>
    public Quaternion EvaluateQuaternion(FramePosition frame, int boneIndex, bool interpolate)
    {
        var v = EvaluateVector4(frame, boneIndex, interpolate);
        return new Quaternion(v.X, v.Y, v.Z, v.W);
    }

    /// <summary>A track's value at Frame0, or blended with Frame1 by their alphas; a frame past the last reads the last.</summary>
    public Vector4 EvaluateVector4(FramePosition frame, int boneIndex, bool interpolate)
    {
        var values = Values[boneIndex];
        var v = values[Math.Min(frame.Frame0, values.Length - 1)];
        if (interpolate) v = v * frame.Alpha0 + values[Math.Min(frame.Frame1, values.Length - 1)] * frame.Alpha1;
        return new Vector4(v.X, v.Y, v.Z, v.W);
    }

    internal static Animation From(Nd.AnimationData a) => new()
    {
        Frames = (ushort)a.FrameCount,
        Duration = a.Duration,
        BoneIds = new() { data_items = a.Tracks.Select(t => new AnimationBoneId { BoneId = t.BoneTag, Track = t.Kind }).ToArray() },
        Values = a.Tracks.Select(t => t.Frames).ToArray(),
    };
}

public class ClipBase
{
    public string? Name;
    public string? ShortName;
}

public class ClipAnimation : ClipBase
{
    public Animation? Animation;
    public float StartTime, EndTime;
}

public class ClipAnimationsEntry
{
    public Animation? Animation;
    public float StartTime, EndTime;
}

public class ClipAnimationList : ClipBase { public ClipAnimationsEntry[]? Animations; }

public class ClipMapEntry
{
    public MetaHash Hash;
    public ClipBase? Clip;
}

public class ClipDictionary
{
    /// <summary>The clips by name hash, as NodeRunner.Data.Native read them.</summary>
    internal Dictionary<uint, Nd.AnimationClip> Clips = new();
}

public class YcdFile : GameFile
{
    public ClipDictionary? ClipDictionary;
    public Dictionary<MetaHash, ClipMapEntry> ClipMap = new();

    /// <summary>Reads a clip dictionary resource through NodeRunner.Data.Native.</summary>
    public override void Load(byte[] data)
    {
        var (header, content) = ResourceFile.Read(data);
        ClipDictionary = new ClipDictionary { Clips = Nm.ClipDictionaryReader.Read(content, header) };
        Loaded = true;
    }

    /// <summary>Builds ClipMap from the loaded dictionary: a clip of one animation is a ClipAnimation, one of several a ClipAnimationList; with nothing loaded it stays empty.</summary>
    public void InitDictionaries()
    {
        ClipMap = new();
        foreach (var (hash, clip) in ClipDictionary?.Clips ?? [])
        {
            var parts = clip.Parts.Select(p => new ClipAnimationsEntry { Animation = Animation.From(p.Animation), StartTime = p.Start, EndTime = p.End }).ToArray();
            ClipBase c = parts.Length == 1
                ? new ClipAnimation { Animation = parts[0].Animation, StartTime = parts[0].StartTime, EndTime = parts[0].EndTime }
                : new ClipAnimationList { Animations = parts };
            c.Name = clip.Name;
            ClipMap[hash] = new ClipMapEntry { Hash = hash, Clip = c };
        }
    }
}
