using System.Numerics;
using WelreTo.Core.Gta.Anim;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Anim;

/// <summary>
/// GTA V animation by bridging the Source timeline onto the engine's skeleton clips:
///  - skinned rigged-mesh object -> per-bone .ycd clip (tracks 0/1 on each bone),
///    baked by evaluating the live tracks through the modifier stack per frame;
///  - textured object with uv.* keys -> per-material .ycd UV clip (tracks 17/18);
///  - clips read back onto the timeline as compact linear keys.
/// This layer owns no DCC; it lives in WelreTo.Core.
/// </summary>
public static class AnimGta
{
    /// <summary>Engine model name (bone-name parity) used for the clip base name.</summary>
    public static string ModelName(SceneObject o) =>
        !string.IsNullOrEmpty(o.Gta?.ModelName) ? o.Gta.ModelName! : o.Name;

    /// <summary>
    /// All runtime clips the timeline carries.
    /// When <paramref name="ids"/> is given, only those objects' tracks are exported
    /// (and a skinned object yields one clip per object).
    /// </summary>
    public static List<YcdClip> ToClips(Scene s, IEnumerable<int>? ids = null)
    {
        var anim = s.Anim;
        var clips = new List<YcdClip>();
        // At least 2 frames, so that Duration is nonzero and the frame-0-relative tracks have a
        // second sample. For example, Start 0, End 30 at 30 fps gives 31 frames and 1 s.
        int frames = Math.Max(2, anim.End - anim.Start + 1);
        // The Fps divisor is clamped to 1 so that a zero or negative rate cannot divide by zero.
        float dur = (frames - 1) / MathF.Max(1, anim.Fps);
        var want = ids != null ? new HashSet<int>(ids) : null;

        // Skinned rigged mesh: per pose-bone YCD clips baked from the live tracks.
        var skin = SkinnedClips(s, want);
        clips.AddRange(skin.Select(x => x.Clip));
        // Objects already baked as skinned rigs are skipped for the gizmo motion clip below. Their
        // UV clips are still emitted.
        var skinnedIds = new HashSet<int>(skin.Select(x => x.Id));
        // Bones (so e.g. a wing's own track) must not be double-driven as modifier objects.
        var consumed = new HashSet<int>(s.Objects.Where(x => skinnedIds.Contains(x.Id))
            .SelectMany(x => x.Modifiers.OfType<SkinModifier>().SelectMany(m => m.BoneIds)));

        foreach (var track in anim.Tracks)
        {
            // Tracks with negative ids are never exported here.
            if (track.ObjectId < 0
                || (want != null && !want.Contains(track.ObjectId))
                || consumed.Contains(track.ObjectId)) continue;
            var obj = s.Find(track.ObjectId);
            if (obj == null) continue;
            string model = ModelName(obj).ToLowerInvariant(); // matches the object's .ytd/.ydr base name
            // Each track is evaluated alone, on a one-object scene holding a clone, so other
            // tracks do not affect the sampled values and the real object is not modified.
            var probe = obj.Clone(obj.Mesh);
            var scene = new Scene();
            scene.Objects.Add(probe);
            var single = new SceneAnim { Start = anim.Start, End = anim.End, Fps = anim.Fps,
                                         Tracks = { track.Clone() } };
            bool motion = Ch.Loc.Concat(Ch.Rot).Concat(Ch.Scale).Any(track.Has);
            bool uv = Ch.Uv.Any(track.Has);
            // Gizmo/pivot loc+rot over frames; UV xform over frames.
            var pivPos = new Vector3[frames]; var pivRot = new Quaternion[frames]; var pivScl = new Vector3[frames];
            var uvU0 = new Vector3[frames]; var uvU1 = new Vector3[frames];
            for (int f = 0; f < frames; f++)
            {
                // Cleared before every Apply so that a frame where the track sets no UV row reads
                // W == 0 and falls back to the identity row below.
                probe.UvRow0 = default; probe.UvRow1 = default;
                single.Apply(scene, anim.Start + f);
                pivPos[f] = probe.Position;
                pivRot[f] = probe.Rotation;
                pivScl[f] = probe.Scale;
                // W > 0 marks a row that was written this frame. Otherwise the identity rows
                // (1,0,0) and (0,1,0) are used.
                uvU0[f] = probe.UvRow0.W > 0 ? new Vector3(probe.UvRow0.X, probe.UvRow0.Y, probe.UvRow0.Z) : new Vector3(1, 0, 0);
                uvU1[f] = probe.UvRow1.W > 0 ? new Vector3(probe.UvRow1.X, probe.UvRow1.Y, probe.UvRow1.Z) : new Vector3(0, 1, 0);
            }

            if (motion && !skinnedIds.Contains(obj.Id))  // skinned rig is driven by its per-bone clip
            {
                // One clip: tracks 0/1/[2] (pivot delta).
                var inv0 = Quaternion.Conjugate(Quaternion.Normalize(pivRot[0]));
                var c = new YcdClip { Name = model + "_anim", Frames = frames, Duration = dur };
                c.Tracks.Add(new YcdTrack { Bone = 0, Track = 0, // translation
                    Values = pivPos.Select(p => new Vector4(Vector3.Transform(p - pivPos[0], inv0), 0)).ToArray() });
                c.Tracks.Add(new YcdTrack { Bone = 0, Track = 1, // rotation
                    Values = pivRot.Select(q => { var rq = Quaternion.Normalize(inv0 * q); return new Vector4(rq.X, rq.Y, rq.Z, rq.W); }).ToArray() });
                if (Ch.Scale.Any(track.Has))
                    c.Tracks.Add(new YcdTrack { Bone = 0, Track = 2, // scale
                        Values = pivScl.Select(v => new Vector4(v / Vector3.Max(pivScl[0], new Vector3(1e-4f)), 0)).ToArray() });
                clips.Add(c);
            }
            if (uv)
            {
                // A UV clip per shader/material — 17/18 hold that geometry's UV cluster
                // transform every frame (not just changing keys).
                int nUv = 1;
                // One UV clip per distinct material id, each carrying the same UV rows, because
                // the same UV motion applies to every material of the mesh. An object without a
                // mesh still gets a single clip.
                if (obj.Mesh is { } um)
                    nUv = Math.Max(nUv, um.Faces.Select(f => f.MatId).Distinct().Count());
                for (int k = 0; k < nUv; k++)
                {
                    var c = new YcdClip { Name = $"{model}_uv_{k}", Hash = AnimXml.ClipHash(model, k),
                        Frames = frames, Duration = dur };
                    c.Tracks.Add(new YcdTrack { Bone = 0, Track = 17, Values = uvU0.Select(v => new Vector4(v, 0)).ToArray() });
                    c.Tracks.Add(new YcdTrack { Bone = 0, Track = 18, Values = uvU1.Select(v => new Vector4(v, 0)).ToArray() });
                    clips.Add(c);
                }
            }
        }
        return clips;
    }

    /// <summary>
    /// Bridge the timeline onto a rigged (skinned) mesh: bake each SkinModifier object's
    /// bones over the frame range into per-bone YCD clips you can retarget/rename to play
    /// on other DLC meshes of the same family. Runtime values only — no .ycd authoring.
    /// </summary>
    public static List<(int Id, YcdClip Clip)> SkinnedClips(Scene s, HashSet<int>? want = null)
    {
        var anim = s.Anim;
        var result = new List<(int, YcdClip)>();
        if (anim == null || anim.Tracks.Count == 0) return result;
        int frames = Math.Max(2, anim.End - anim.Start + 1);
        float dur = (frames - 1) / MathF.Max(1, anim.Fps);
        bool hasTracks(int id) => anim.Track(id) is { } t
            && Ch.Loc.Concat(Ch.Rot).Concat(Ch.Scale).Any(t.Has);

        foreach (var o in s.Objects)
        {
            // Only the last skin modifier with ShowRender set is used. Skins without bones or a
            // bind object are skipped.
            var sk = o.Modifiers?.OfType<SkinModifier>().LastOrDefault(m => m.ShowRender);
            if (sk == null || sk.BoneIds.Count == 0 || sk.BindObject is null) continue;
            // With a filter, the rig is baked when either the mesh object or any of its bones was
            // requested.
            if (want != null && !want.Contains(o.Id) && !sk.BoneIds.Any(want.Contains)) continue;
            // Drivable: the object or any of its bones carries timeline keys.
            if (!hasTracks(o.Id) && !sk.BoneIds.Any(hasTracks)) continue;

            string model = ModelName(o).ToLowerInvariant();
            var probe = s.Clone(x => x.Mesh); // evaluation copy; keeps originals untouched
            var poses = new List<SkinBone>[frames];
            var pivPos = new Vector3[frames];
            var pivRot = new Quaternion[frames];
            for (int f = 0; f < frames; f++)
            {
                anim.Apply(probe, anim.Start + f); // expressions → modifiers → skin → bones
                var twin = probe.Find(o.Id)!;
                pivPos[f] = twin.Position;
                pivRot[f] = twin.Rotation;
                // Rest pose tracks this frame's transforms (timeline stays the single driver).
                var sk2 = (SkinModifier)sk.Clone();
                sk2.BindObject = SkinModifier.Pack(twin.World);
                sk2.BindBones = sk.BoneIds.Select((id, i) =>
                    { var b = probe.Find(id); return b == null ? sk.BindBones[i] : SkinModifier.Pack(b.World); }).ToList();
                var src = new SkinExport.Source { Skin = sk2, Points = Array.Empty<Vector3>() };
                var snap = SkinExport.Make(probe, twin, src,
                    Matrix4x4.CreateScale(twin.Scale), model);
                poses[f] = snap.Bones;
            }

            var clip = new YcdClip { Name = model, Hash = MetaXml.Jenkins(model),
                                     Frames = frames, Duration = dur, NoClipSuffix = true };
            // Anim driven on the mesh object (root bone).
            if (hasTracks(o.Id))
            {
                var inv0 = Quaternion.Conjugate(Quaternion.Normalize(pivRot[0]));
                clip.Tracks.Add(new YcdTrack { Bone = 0, Track = 0,
                    Values = pivPos.Select(p => new Vector4(Vector3.Transform(p - pivPos[0], inv0), 0)).ToArray() });
                clip.Tracks.Add(new YcdTrack { Bone = 0, Track = 1,
                    Values = pivRot.Select(q => { var rq = Quaternion.Normalize(inv0 * q); return new Vector4(rq.X, rq.Y, rq.Z, rq.W); }).ToArray() });
            }
            // Starts at 1 because bone 0 is the root, which is driven by the object tracks above.
            // Each bone keeps the index it had in frame 0's pose list, which assumes every frame
            // yields the same bone order.
            for (int b = 1; b < poses[0].Count; b++)
            {
                ushort tag = (ushort)poses[0][b].Tag;
                var loc = new Vector4[frames];
                var rot = new Vector4[frames];
                var prev = Quaternion.Identity;
                for (int f = 0; f < frames; f++)
                {
                    var pb = poses[f][b];
                    loc[f] = new Vector4(pb.Translation, 0);
                    var r = pb.Rotation;
                    // q and -q are the same rotation. Flipping to the hemisphere of the previous
                    // frame keeps interpolation between frames on the short arc.
                    if (f > 0 && Quaternion.Dot(r, prev) < 0) r = Quaternion.Negate(r); // sign-continuous
                    prev = r;
                    rot[f] = new Vector4(r.X, r.Y, r.Z, r.W);
                }
                clip.Tracks.Add(new YcdTrack { Bone = tag, Track = 0, Values = loc });
                clip.Tracks.Add(new YcdTrack { Bone = tag, Track = 1, Values = rot });
            }
            result.Add((o.Id, clip));
        }
        return result;
    }

    /// <summary>Build a runtime UV clip for one object's currently-edited UV
    /// keys (baked into the track), named to the object with the engine's per-shader naming.</summary>
    public static YcdClip? UvClipFor(Scene s, SceneObject o, string model, int shaderIndex)
    {
        var track = s.Anim?.Track(o.Id);
        if (track == null || !Ch.Uv.Any(track.Has)) return null;
        // Bakes through ToClips restricted to this object and takes its first UV clip. All UV
        // clips of an object carry identical values, so only the name and hash need retargeting.
        var clip = ToClips(s, new[] { o.Id }).FirstOrDefault(c => c.IsUv);
        if (clip == null) return null;
        model = model.ToLowerInvariant();
        clip.Name = $"{model}_uv_{shaderIndex}";
        clip.Hash = AnimXml.ClipHash(model, shaderIndex);
        return clip;
    }

    /// <summary>Rebuild a runtime UV clip by evaluating a fitted UV animation on every frame.</summary>
    public static YcdClip FromUvClip(UvClip u)
    {
        var (frames, dur) = AnimXml.Timing(u.Anim);
        var c = new YcdClip { Name = $"{u.Model}_uv_{u.ShaderIndex}",
                              Hash = AnimXml.ClipHash(u.Model, u.ShaderIndex), Frames = frames, Duration = dur };
        var rec = Enumerable.Range(0, frames).Select(f => AnimXml.Evaluate(u.Anim, f, frames)).ToList();
        c.Tracks.Add(new YcdTrack { Bone = 0, Track = 17,
            Values = rec.Select(r => new Vector4(r.Item1, 0)).ToArray() });
        c.Tracks.Add(new YcdTrack { Bone = 0, Track = 18,
            Values = rec.Select(r => new Vector4(r.Item2, 0)).ToArray() });
        return c;
    }

    public static string Describe(YcdClip c)
    {
        // Counts only bones that carry translation, rotation or scale tracks (0–2), so bone 0 with
        // only UV tracks 17/18 is not counted as a bone.
        int bones = c.Tracks.Where(t => t.Track <= 2).Select(t => t.Bone).Distinct().Count();
        var parts = new List<string>();
        if (c.IsUv) parts.Add("UV");
        if (c.Tracks.Any(t => t.Track is >= 5 and <= 6)) parts.Add("mover");
        if (bones > 0) parts.Add(bones == 1 ? "1 bone" : $"{bones} bones");
        return $"{c.Name} ({c.Frames} frames, {string.Join(", ", parts)})";
    }

    /// <summary>
    /// Write a runtime clip back onto the timeline as keys on the object's own
    /// loc/rot/scale channels (the inverse of <see cref="ToClips"/> for gizmo
    /// motion; bone baking is out of scope). Sampled at the
    /// clip's own cadence, compacted to linear segments like UV fitting.
    /// </summary>
    public static int ApplyClip(SceneAnim a, SceneObject o, YcdClip c, int startFrame,
        float fps = 30f)
    {
        // Maps clip frame index cl to a timeline frame. The clip's own frame spacing is expressed
        // at 30 fps and then rescaled to the timeline fps. For example, 31 frames over 1 s at fps
        // 60 gives cl * 2 * 1, so frame 30 lands at startFrame + 60.
        float FrameOf(int cl) => startFrame +
            cl * (fps / 30f) *
            (c.Frames > 1 ? c.Duration * 30f / (c.Frames - 1) : 1f);

        int added = 0;
        var tr = a.Track(o.Id, create: true)!;
        // Falls back to tracks 5/6 when bone 0 has no track 0/1.
        var pos = c.Track(0, 0) ?? c.Track(0, 5);
        var rot = c.Track(0, 1) ?? c.Track(0, 6);
        var scl = c.Track(0, 2);
        var pivPos = o.Position; var pivRot = Quaternion.Normalize(o.Rotation); var basei = o.Scale;
        if (pos != null || rot != null || scl != null)
        {
            Vector3 prev = default; bool first = true;
            var LX = new List<(float, float)>(); var LY = new List<(float, float)>(); var LZ = new List<(float, float)>();
            var RX = new List<(float, float)>(); var RY = new List<(float, float)>(); var RZ = new List<(float, float)>();
            var SX = new List<(float, float)>(); var SY = new List<(float, float)>(); var SZ = new List<(float, float)>();
            for (int i = 0; i < c.Frames; i++)
            {
                float f = FrameOf(i);
                if (pos != null)
                {
                    var d = new Vector3(pos.Values[i].X, pos.Values[i].Y, pos.Values[i].Z); // engine-local
                    // Clip translation is in the object's local frame, so it is rotated by the
                    // object's current rotation and added to its current position. This makes the
                    // result the inverse of the frame-0-relative packing.
                    var lp = pivPos + Vector3.Transform(d, pivRot);                         // world/gizmo offset
                    LX.Add((f, lp.X)); LY.Add((f, lp.Y)); LZ.Add((f, lp.Z));
                }
                if (rot != null)
                {
                    var q = Quaternion.Normalize(pivRot * new Quaternion(rot.Values[i].X, rot.Values[i].Y, rot.Values[i].Z, rot.Values[i].W));
                    // Passing the previous Euler triple picks the equivalent angles closest to the
                    // last frame, so the per-axis curves do not jump by 360°.
                    var eu = SceneAnim.ToEulerDeg(q, first ? null : prev);   // continuous with the previous frame
                    prev = eu; first = false;
                    RX.Add((f, eu.X)); RY.Add((f, eu.Y)); RZ.Add((f, eu.Z));
                }
                if (scl != null)
                {
                    var v = basei * new Vector3(scl.Values[i].X, scl.Values[i].Y, scl.Values[i].Z);
                    SX.Add((f, v.X)); SY.Add((f, v.Y)); SZ.Add((f, v.Z));
                }
            }
            added += Put(tr, "loc.x", LX) + Put(tr, "loc.y", LY) + Put(tr, "loc.z", LZ);
            added += Put(tr, "rot.x", RX) + Put(tr, "rot.y", RY) + Put(tr, "rot.z", RZ);
            added += Put(tr, "scale.x", SX) + Put(tr, "scale.y", SY) + Put(tr, "scale.z", SZ);
        }

        var r0 = c.Track(0, 17);
        var r1 = c.Track(0, 18);
        if (r0 != null && r1 != null)
        {
            var U = new List<(float, float)>(); var V = new List<(float, float)>();
            var UW = new List<(float, float)>(); var VH = new List<(float, float)>(); var ROT = new List<(float, float)>();
            float prevR = 0;
            for (int i = 0; i < c.Frames; i++)
            {
                var (u, v, su, svv, rd) = DecomposeUv(
                    new Vector3(r0.Values[i].X, r0.Values[i].Y, r0.Values[i].Z),
                    new Vector3(r1.Values[i].X, r1.Values[i].Y, r1.Values[i].Z));
                while (rd - prevR > 180f) rd -= 360f;  // keep angle continuity
                while (rd - prevR < -180f) rd += 360f;
                prevR = rd;
                float f = FrameOf(i);
                U.Add((f, u)); V.Add((f, v)); UW.Add((f, su)); VH.Add((f, svv)); ROT.Add((f, rd));
            }
            added += Put(tr, "uv.u", U) + Put(tr, "uv.v", V) + Put(tr, "uv.su", UW) + Put(tr, "uv.sv", VH) + Put(tr, "uv.rot", ROT);
        }

        // If nothing was keyed, the track is removed again rather than left empty.
        if (tr.Curves.Count == 0) a.Tracks.Remove(tr);
        // The scene end is extended to cover the clip's last frame and is never shortened.
        int end = (int)MathF.Ceiling(FrameOf(Math.Max(0, c.Frames - 1)));
        if (end > a.End) a.End = end;
        return added;
    }

    /// <summary>r0/r1 → (u, v, scaleX, scaleY, rotate°), the inverse of the GTA pack.</summary>
    public static (float u, float v, float su, float sv, float rot) DecomposeUv(Vector3 r0, Vector3 r1)
    {
        float sx = MathF.Sqrt(r0.X * r0.X + r1.X * r1.X);
        // The rotation angle comes from the first column (r0.X, r1.X), and scale X is that
        // column's length. Scale Y is the second column projected onto the rotated Y axis.
        float th = MathF.Atan2(r1.X, r0.X);
        float c = MathF.Cos(th), s = MathF.Sin(th);
        float sv = c * r1.Y - s * r0.Y;
        // Undoes the pivot at UV centre 0.5 that the packed offset includes.
        float u = r0.Z - 0.5f + (r0.X * 0.5f + r0.Y * 0.5f);
        float v = r1.Z - 0.5f + (r1.X * 0.5f + r1.Y * 0.5f);
        return (u, v, sx, sv, th * 180f / MathF.PI);
    }

    /// <summary>
    /// Fit sample points to compact linear segments (greedy, like UvClip).
    /// Constant curves collapse to one key, a straight ramp to 2 keys.
    /// </summary>
    private static int Put(AnimTrack t, string ch, List<(float f, float v)> s)
    {
        if (s.Count == 0) return 0;
        float rng = s.Max(x => x.v) - s.Min(x => x.v);
        // A flat curve becomes one key, but only when the channel has no keys yet; on a channel
        // that already has keys it goes through the segment fit, so the existing keys are
        // overwritten at these frames rather than left alone.
        if (rng < 1e-5f && !t.Has(ch))
        {
            // Flat curves at the UV identity (offset or rotation 0, scale 1) add nothing, so clips
            // with no UV motion do not litter the track. Loc, rot and scale channels are always
            // keyed.
            bool nz = (ch is "uv.u" or "uv.v" or "uv.rot") ? MathF.Abs(s[0].v) >= 1e-5f
                    : (ch is "uv.su" or "uv.sv") ? MathF.Abs(s[0].v - 1f) >= 1e-5f : true;
            if (!nz) return 0;
            t.Curve(ch, true).SetKey(s[0].f, s[0].v, KeyInterp.Linear);
            return 1;
        }
        // Tolerance scales with the curve's range, with a floor: a range of 10 gives 0.02, while a
        // range of 0.01 falls back to 1e-4.
        float tol = MathF.Max(1e-4f, rng * 2e-3f);
        var keep = new List<(float f, float v)> { s[0] };
        // Greedy fit: grow the segment from s[i] while every sample strictly between s[i] and
        // s[j+1] lies within tol of the straight line joining them, then keep s[j]. The last
        // sample is always kept, so a 2-sample ramp yields 2 keys.
        for (int i = 0; i < s.Count - 1;)
        {
            int j = i + 1;
            while (j + 1 < s.Count)
            {
                var a = s[i]; var b = s[j + 1];
                bool ok = true;
                for (int k2 = i + 1; k2 <= j && ok; k2++)
                {
                    // The 1e-4 floor avoids a division by zero when two samples fall on the same
                    // timeline frame.
                    float u = (s[k2].f - a.f) / MathF.Max(1e-4f, b.f - a.f);
                    ok = MathF.Abs(a.v + (b.v - a.v) * u - s[k2].v) <= tol;
                }
                if (!ok) break;
                j++;
            }
            keep.Add(s[j]);
            i = j;
        }
        var cv = t.Curve(ch, true);
        foreach (var k in keep) cv.SetKey(k.f, k.v, KeyInterp.Linear);
        return keep.Count;
    }
}
