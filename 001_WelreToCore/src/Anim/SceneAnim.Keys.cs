namespace WelreTo.Core.Anim;

public sealed partial class AnimCurve
{
    /// <summary>Puts the keys back in frame order after they were moved in place.</summary>
    public void Sort() => Keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
}

public sealed partial class SceneAnim
{
    /// <summary>Removes every key of the object's curves at <paramref name="frame"/> (within a
    /// hundredth of a frame) and returns how many went.</summary>
    public int DeleteKeys(int objectId, float frame)
    {
        var t = Track(objectId);
        if (t == null) return 0;
        int n = 0;
        foreach (var c in t.Curves) n += c.Keys.RemoveAll(k => MathF.Abs(k.Frame - frame) < 0.01f);
        return n;
    }

    /// <summary>Every frame holding a key, ascending and without repeats, over the tracks of the
    /// given objects (all tracks when null).</summary>
    public List<float> KeyFrames(IEnumerable<int>? objectIds = null)
    {
        var ids = objectIds == null ? null : new HashSet<int>(objectIds);
        var frames = new List<float>();
        foreach (var t in Tracks)
        {
            if (ids != null && !ids.Contains(t.ObjectId)) continue;
            foreach (var c in t.Curves)
                foreach (var k in c.Keys)
                    if (!frames.Any(f => MathF.Abs(f - k.Frame) < 0.01f)) frames.Add(k.Frame);
        }
        frames.Sort();
        return frames;
    }
}
