// Stand-in for CodeWalker's clip dictionaries (.ycd, CodeWalker.GameFiles). Reading or building
// the binary resource needs CodeWalker itself, so a clip dictionary never loads here and says
// why in LoadException; the classes hold only the members WelreTo.Core reads.
using SharpDX;

namespace CodeWalker.GameFiles;

public class AnimationBoneId { public ushort BoneId; public byte Track; public byte Unk0; }

public class Animation
{
    public ushort Frames;
    public float Duration;
    public ResourceSimpleList64<AnimationBoneId>? BoneIds;

    public struct FramePosition { public int Frame0, Frame1; public float Alpha0, Alpha1; }

    /// <summary>A rotation track's value at a frame; there is no loaded channel data to evaluate here.</summary>
    public Quaternion EvaluateQuaternion(FramePosition frame, int boneIndex, bool interpolate) => throw new NotSupportedException(StandIn.NoResources + " (animation channels)");
    public Vector4 EvaluateVector4(FramePosition frame, int boneIndex, bool interpolate) => throw new NotSupportedException(StandIn.NoResources + " (animation channels)");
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

public class ClipDictionary { }

public class YcdFile : GameFile
{
    public ClipDictionary? ClipDictionary;
    public Dictionary<MetaHash, ClipMapEntry> ClipMap = new();

    /// <summary>Builds ClipMap from the loaded dictionary; with nothing loaded it stays empty.</summary>
    public void InitDictionaries() { }
}
