using System.Numerics;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Anim;

/// <summary>How a key eases towards the next one.</summary>
public enum KeyInterp { Bezier, Linear, Constant }

/// <summary>The channel names a track may key.</summary>
public static class Ch
{
    public static readonly string[] Loc = { "loc.x", "loc.y", "loc.z" };
    /// <summary>XYZ Euler degrees, X turned first (see <see cref="SceneAnim.FromEulerDeg"/>).</summary>
    public static readonly string[] Rot = { "rot.x", "rot.y", "rot.z" };
    public static readonly string[] Scale = { "scale.x", "scale.y", "scale.z" };
    /// <summary>UV offset, scale and rotation (degrees), packed by <see cref="SceneAnim.UvRows"/>.</summary>
    public static readonly string[] Uv = { "uv.u", "uv.v", "uv.su", "uv.sv", "uv.rot" };
}

public sealed class AnimKey
{
    public float Frame;
    public float Value;
    public KeyInterp Interp = KeyInterp.Bezier;
}

/// <summary>The keys of one channel.</summary>
public sealed partial class AnimCurve
{
    public string Channel = "";
    public List<AnimKey> Keys = new();

    /// <summary>Sets the key at <paramref name="frame"/>, replacing one already there.</summary>
    public AnimKey SetKey(float frame, float value, KeyInterp interp = KeyInterp.Bezier)
    {
        var k = KeyAt(frame);
        if (k == null) { k = new AnimKey { Frame = frame }; Keys.Add(k); }
        k.Value = value; k.Interp = interp;
        Keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return k;
    }

    public AnimKey? KeyAt(float frame) => Keys.FirstOrDefault(k => MathF.Abs(k.Frame - frame) < 0.01f);

    /// <summary>The value at <paramref name="frame"/>: held flat before the first key and after the
    /// last, eased between by the earlier key's interpolation.</summary>
    public float Evaluate(float frame)
    {
        if (Keys.Count == 0) return 0;
        Keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));   // the editor moves keys in place
        if (frame <= Keys[0].Frame) return Keys[0].Value;
        for (int i = 0; i + 1 < Keys.Count; i++)
        {
            AnimKey a = Keys[i], b = Keys[i + 1];
            if (frame > b.Frame) continue;
            float t = (frame - a.Frame) / MathF.Max(1e-6f, b.Frame - a.Frame);
            return a.Interp switch
            {
                KeyInterp.Constant => a.Value,
                KeyInterp.Linear => a.Value + (b.Value - a.Value) * t,
                _ => a.Value + (b.Value - a.Value) * (t * t * (3 - 2 * t)),
            };
        }
        return Keys[^1].Value;
    }

    public AnimCurve Clone() => new()
    {
        Channel = Channel,
        Keys = Keys.Select(k => new AnimKey { Frame = k.Frame, Value = k.Value, Interp = k.Interp }).ToList(),
    };
}

/// <summary>The curves that drive one object.</summary>
public sealed class AnimTrack
{
    public int ObjectId;
    public List<AnimCurve> Curves = new();

    public AnimCurve? Curve(string channel, bool create = false)
    {
        var c = Curves.FirstOrDefault(x => x.Channel == channel);
        if (c == null && create) Curves.Add(c = new AnimCurve { Channel = channel });
        return c;
    }

    /// <summary>True when the channel has a key.</summary>
    public bool Has(string channel) => Curve(channel) is { Keys.Count: > 0 };

    public AnimTrack Clone() => new() { ObjectId = ObjectId, Curves = Curves.Select(c => c.Clone()).ToList() };
}

/// <summary>The scene's timeline: a frame range and a track per animated object.</summary>
public sealed partial class SceneAnim
{
    public int Start;
    public int End = 100;
    public float Fps = 30;
    public List<AnimTrack> Tracks = new();

    public bool IsEmpty => Tracks.All(t => t.Curves.All(c => c.Keys.Count == 0));

    public AnimTrack? Track(int objectId, bool create = false)
    {
        var t = Tracks.FirstOrDefault(x => x.ObjectId == objectId);
        if (t == null && create) Tracks.Add(t = new AnimTrack { ObjectId = objectId });
        return t;
    }

    /// <summary>Poses every animated object of <paramref name="scene"/> at <paramref name="frame"/>.
    /// Channels without keys keep the object's own value; keyed UV rows are marked with W = 1.</summary>
    public void Apply(Scene scene, float frame)
    {
        foreach (var t in Tracks)
        {
            var o = scene.Find(t.ObjectId);
            if (o == null) continue;
            float V(string ch, float own) => t.Curve(ch) is { Keys.Count: > 0 } c ? c.Evaluate(frame) : own;
            o.Position = new Vector3(V("loc.x", o.Position.X), V("loc.y", o.Position.Y), V("loc.z", o.Position.Z));
            if (Ch.Rot.Any(t.Has))
            {
                var e = ToEulerDeg(o.Rotation);
                o.Rotation = FromEulerDeg(new Vector3(V("rot.x", e.X), V("rot.y", e.Y), V("rot.z", e.Z)));
            }
            o.Scale = new Vector3(V("scale.x", o.Scale.X), V("scale.y", o.Scale.Y), V("scale.z", o.Scale.Z));
            if (Ch.Uv.Any(t.Has))
            {
                var (r0, r1) = UvRows(V("uv.u", 0), V("uv.v", 0), V("uv.su", 1), V("uv.sv", 1), V("uv.rot", 0));
                o.UvRow0 = new Vector4(r0, 1); o.UvRow1 = new Vector4(r1, 1);
            }
        }
    }

    /// <summary>Keys the object's current values on <paramref name="channels"/> (default location,
    /// rotation and scale) at <paramref name="frame"/>.</summary>
    public void KeyObject(SceneObject o, float frame, IEnumerable<string>? channels = null)
    {
        var t = Track(o.Id, true)!;
        var e = ToEulerDeg(o.Rotation);
        foreach (var ch in channels ?? Ch.Loc.Concat(Ch.Rot).Concat(Ch.Scale))
        {
            float? v = ch switch
            {
                "loc.x" => o.Position.X, "loc.y" => o.Position.Y, "loc.z" => o.Position.Z,
                "rot.x" => e.X, "rot.y" => e.Y, "rot.z" => e.Z,
                "scale.x" => o.Scale.X, "scale.y" => o.Scale.Y, "scale.z" => o.Scale.Z,
                _ => null,
            };
            if (v != null) t.Curve(ch, true)!.SetKey(frame, v.Value);
        }
    }

    public SceneAnim Clone() => new() { Start = Start, End = End, Fps = Fps, Tracks = Tracks.Select(t => t.Clone()).ToList() };

    /// <summary>Rotation from XYZ Euler degrees, X turned first, then Y, then Z.</summary>
    public static Quaternion FromEulerDeg(Vector3 d)
    {
        var r = d * (MathF.PI / 180f);
        return Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, r.Z) *
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, r.Y) *
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, r.X));
    }

    /// <summary>XYZ Euler degrees of <paramref name="q"/> (the inverse of <see cref="FromEulerDeg"/>).
    /// With <paramref name="near"/> the equal angles closest to it are picked, so curves keyed frame
    /// after frame do not jump by 360 degrees.</summary>
    public static Vector3 ToEulerDeg(Quaternion q, Vector3? near = null)
    {
        var m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(q));
        float sy = MathF.Asin(Math.Clamp(-m.M13, -1, 1));
        float rx, rz;
        if (MathF.Abs(m.M13) < 0.9999f) { rx = MathF.Atan2(m.M23, m.M33); rz = MathF.Atan2(m.M12, m.M11); }
        else { rx = MathF.Atan2(-m.M32, m.M22); rz = 0; }
        var e = new Vector3(rx, sy, rz) * (180f / MathF.PI);
        if (near is not { } p) return e;
        static float Wrap(float a, float to) => a + 360f * MathF.Round((to - a) / 360f);
        var a1 = new Vector3(Wrap(e.X, p.X), Wrap(e.Y, p.Y), Wrap(e.Z, p.Z));
        // (x + 180, 180 - y, z + 180) is the same rotation.
        var a2 = new Vector3(Wrap(e.X + 180, p.X), Wrap(180 - e.Y, p.Y), Wrap(e.Z + 180, p.Z));
        return Vector3.DistanceSquared(a1, p) <= Vector3.DistanceSquared(a2, p) ? a1 : a2;
    }

    /// <summary>The two UV transform rows the game's UV clips carry, for an offset, a scale and a
    /// rotation (degrees) about the UV centre (0.5, 0.5).</summary>
    public static (Vector3 R0, Vector3 R1) UvRows(float u, float v, float su, float sv, float rotDeg)
    {
        float th = rotDeg * MathF.PI / 180f, c = MathF.Cos(th), s = MathF.Sin(th);
        float ax = su * c, ay = -sv * s, bx = su * s, by = sv * c;
        return (new Vector3(ax, ay, u + 0.5f - (ax + ay) * 0.5f),
                new Vector3(bx, by, v + 0.5f - (bx + by) * 0.5f));
    }
}
