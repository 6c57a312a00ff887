/*
 * Converts GTA V clip dictionaries (.ycd) between binary, XML and an editable list of per-bone
 * sampled clips. BinaryToXml and XmlToBinary convert whole files through CodeWalker's YcdXml and
 * XmlYcd. Read loads the binary, cuts each clip's time range out of its animation and samples
 * every bone track frame by frame into YcdClip objects. Write goes the other way: ToXml builds the
 * XML text, which is then parsed and saved through XmlYcd, so the XML layout is the only route
 * back to binary.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Export;
using MetaXml = WelreTo.Core.Gta.Export.MetaXml;

namespace WelreTo.Core.Gta.Anim;

/// <summary>
/// One clip as Read produces it: Frames sampled values per track, in clip order, with Duration in
/// seconds of the selected range.
/// </summary>
public sealed class YcdClip
{
    public string    Name;
    public uint      Hash;
    public int       Frames;
    public float     Duration;
    public bool      NoClipSuffix;          // omit the ".clip" suffix when writing
    public List<YcdTrack> Tracks = [];

    /// <summary>The track for a given bone + track number, or null.</summary>
    public YcdTrack? Track(ushort bone, byte track)
        => Tracks.FirstOrDefault(t => t.Bone == bone && t.Track == track);

    /// <summary>True when UV tracks (17 or 18) are present.</summary>
    public bool IsUv => Tracks.Any(t => t.Track is >= 17 and <= 18);

    public override string ToString() => $"{Name}: {Frames} frames, {Tracks.Count} tracks";
}

/// <summary>Reads and writes GTA V clip dictionary files (.ycd).</summary>
public static class YcdIO
{
    public const int Fps = 30;

    public static string BinaryToXml(byte[] data)
    {
        var ycd = new YcdFile();
        RpfFile.LoadResourceFile(ycd, data, 46);
        return YcdXml.GetXml(ycd);
    }
    public static byte[] XmlToBinary(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return XmlYcd.GetYcd(doc).Save();
    }

    /// <summary>
    /// fileName only supplies the entry name given to the loaded file; the path part is dropped.
    /// </summary>
    public static List<YcdClip> Read(byte[] data, string fileName)
    {
        var ycd = new YcdFile { RpfFileEntry = new RpfResourceFileEntry { Name = Path.GetFileName(fileName) } };
        RpfFile.LoadResourceFile(ycd, data, 46);
        // A null dictionary means the load failed or the data held no clip dictionary; the load
        // error text goes into the exception.
        if (ycd.ClipDictionary == null)
            throw new InvalidDataException($"Not a clip dictionary (.ycd): {ycd.LoadException ?? "empty"}");
        // This runs before ClipMap is read below.
        ycd.InitDictionaries();

        var clips = new List<YcdClip>();
        foreach (var entry in ycd.ClipMap.Values)
        {
            var cb = entry?.Clip;
            if (cb == null) continue;
            // ClipAnimation (single animation) and ClipAnimationList
            // (several animations) both carry an (Animation, Start, End) range;
            // each range becomes one clip under the dictionary entry's hash.
            var ranges = new List<(Animation anim, float start, float end)>();
            if (cb is ClipAnimation ca && ca.Animation != null)
                ranges.Add((ca.Animation, ca.StartTime, ca.EndTime));
            else if (cb is ClipAnimationList cal && cal.Animations != null)
                foreach (var ae in cal.Animations)
                    if (ae?.Animation != null)
                        ranges.Add((ae.Animation, ae.StartTime, ae.EndTime));
            foreach (var (anim, start, end) in ranges)
            {
                // The clip's start and end times select a frame range of its animation.
                int lastF = Math.Max(anim.Frames - 1, 0);
                int f0 = anim.Duration > 0 ? Math.Clamp((int)MathF.Round(start / anim.Duration * lastF), 0, lastF) : 0;
                int f1 = anim.Duration > 0 ? Math.Clamp((int)MathF.Round(end / anim.Duration * lastF), f0, lastF) : lastF;
                int n = anim.Frames > 0 ? f1 - f0 + 1 : 0;
                var clip = new YcdClip
                {
                    Name     = CleanName(cb.ShortName ?? cb.Name ?? entry.Hash.ToString()),
                    Hash     = entry.Hash.Hash,
                    Frames   = n,
                    Duration = anim.Duration > 0 ? Math.Max(end - start, 0) : anim.Duration,
                };
                // Track index i is the position in BoneIds, and the same index selects the channel
                // to evaluate below.
                var ids = anim.BoneIds?.data_items ?? [];
                for (int i = 0; i < ids.Length; i++)
                {
                    var t = new YcdTrack { Bone = ids[i].BoneId, Track = ids[i].Track,
                        Values = new System.Numerics.Vector4[n] };
                    for (int f = 0; f < n; f++)
                    {
                        var fp = new Animation.FramePosition { Frame0 = f0 + f, Frame1 = f0 + f + 1, Alpha0 = 1, Alpha1 = 0 };
                        // If evaluation throws, the frame repeats the previous frame's value; on
                        // the first frame it gets the identity quaternion (0,0,0,1) for rotations
                        // or zero otherwise, so every slot is filled.
                        try
                        {
                            if (t.IsRotation)
                            {
                                var q = anim.EvaluateQuaternion(fp, i, false);
                                t.Values[f] = new(q.X, q.Y, q.Z, q.W);
                            }
                            else
                            {
                                var v = anim.EvaluateVector4(fp, i, false);
                                t.Values[f] = new(v.X, v.Y, v.Z, v.W);
                            }
                        }
                        catch { t.Values[f] = f > 0 ? t.Values[f - 1]
                            : (t.IsRotation ? new(0, 0, 0, 1) : System.Numerics.Vector4.Zero); }
                    }
                    clip.Tracks.Add(t);
                }
                clips.Add(clip);
            }
        }
        return clips;
    }

    /// <summary>ClipDictionary name → YcdClip Name: the inner clip name with its
    /// "pack:/" prefix and .clip suffix trimmed.</summary>
    private static string CleanName(string n)
    {
        // Example: "pack:/walk_loop.clip" becomes "walk_loop". The prefix is removed wherever it
        // occurs and is case-sensitive, while the suffix check ignores case; n[..^5] drops the
        // five characters of ".clip".
        n = n.Replace("pack:/", "");
        if (n.EndsWith(".clip", StringComparison.OrdinalIgnoreCase)) n = n[..^5];
        return n;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, and the format gives at most seven
    /// decimals without trailing zeros, so 1f writes "1" and 0.5f writes "0.5".
    /// </summary>
    private static string F(float v) => v.ToString("0.#######", CultureInfo.InvariantCulture);

    /// <summary>Serialize clips to the clip-dictionary XML dialect: one
    /// full-length animation per clip, channels constant within 1e-7 written
    /// as static floats, all others as raw floats.</summary>
    public static string ToXml(IEnumerable<YcdClip> clips)
    {
        var list = clips.ToList();
        var o = new System.Text.StringBuilder();
        o.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ClipDictionary>\n <Clips>\n");
        // Clips table: one row per clip (name = "pack:/name.clip") — the
        // animation table below holds the data. Hash = stored hash, else Jenkins of the name.
        foreach (var c in list)
        {
            // A Hash of 0 counts as no stored hash.
            uint ch = c.Hash != 0 ? c.Hash : MetaXml.Jenkins(c.Name);
            o.Append("  <Item>\n");
            o.Append($"   <Hash>hash_{ch:X8}</Hash>\n");
            o.Append($"   <Name>pack:/{c.Name}{(c.NoClipSuffix ? "" : ".clip")}</Name>\n");
            o.Append("   <Type value=\"Animation\" />\n   <Unknown30 value=\"0\" />\n   <Tags />\n   <Properties />\n");
            // AnimationHash and the animation's Hash both carry the clip name, which is what pairs
            // a clips-table row with its animation entry.
            o.Append($"   <AnimationHash>{c.Name}</AnimationHash>\n");
            // Each clip is written as a range from 0 to its Duration, so a clip that Read cut from
            // the middle of an animation comes back as a full animation of just those frames.
            o.Append($"   <StartTime value=\"0\" />\n   <EndTime value=\"{F(c.Duration)}\" />\n   <Rate value=\"1\" />\n");
            o.Append("  </Item>\n");
        }
        o.Append(" </Clips>\n <Animations>\n");
        foreach (var c in list)
        {
            o.Append("  <Item>\n");
            // Hash = animation name; SequenceFrameLimit = FrameCount + 2.
            o.Append($"   <Hash>{c.Name}</Hash>\n");
            o.Append("   <Unknown10 value=\"1\" />\n");
            o.Append($"   <FrameCount value=\"{c.Frames}\" />\n");
            o.Append($"   <SequenceFrameLimit value=\"{c.Frames + 2}\" />\n");
            o.Append($"   <Duration value=\"{F(c.Duration)}\" />\n");
            o.Append("   <Unknown1C>hash_6B002400</Unknown1C>\n");
            o.Append("   <BoneIds>\n");
            foreach (var t in c.Tracks)
                o.Append($"    <Item><BoneId value=\"{t.Bone}\" /><Track value=\"{t.Track}\" /><Unk0 value=\"{(t.IsRotation ? 1 : 0)}\" /></Item>\n");
            o.Append("   </BoneIds>\n");
            o.Append("   <Sequences>\n    <Item>\n     <Hash>hash_00000000</Hash>\n");
            o.Append($"     <FrameCount value=\"{c.Frames}\" />\n     <SequenceData>\n");
            foreach (var t in c.Tracks)
            {
                o.Append("      <Item>\n       <Channels>\n");
                // One channel is written per component; each component is pulled out of the
                // Vector4 values in frame order.
                for (int comp = 0; comp < t.Components; comp++)
                {
                    var vals = t.Values.Select(v => comp switch
                        { 0 => v.X, 1 => v.Y, 2 => v.Z, _ => v.W }).ToList();
                    // A track with no frames still gets one value so the channel is never empty: 1
                    // for a rotation's W, 0 for anything else.
                    if (vals.Count == 0) vals.Add(t.IsRotation && comp == 3 ? 1f : 0f);
                    // Values all within 1e-7 of the first one collapse to one StaticFloat; e.g. 0,
                    // 0, 0 writes Value "0", while 0, 0.5 writes RawFloat "0 0.5".
                    if (vals.All(v => MathF.Abs(v - vals[0]) < 1e-7f))
                        o.Append($"        <Item><Type value=\"StaticFloat\" /><Value value=\"{F(vals[0])}\" /></Item>\n");
                    else
                        o.Append($"        <Item><Type value=\"RawFloat\" /><Values>{string.Join(" ", vals.Select(F))}</Values></Item>\n");
                }
                o.Append("       </Channels>\n      </Item>\n");
            }
            o.Append("     </SequenceData>\n    </Item>\n   </Sequences>\n  </Item>\n");
        }
        o.Append(" </Animations>\n</ClipDictionary>\n");
        return o.ToString();
    }

    /// <summary>
    /// Binary output always passes through the XML text from ToXml, so anything ToXml does not
    /// write is lost here.
    /// </summary>
    public static byte[] Write(IEnumerable<YcdClip> clips)
    {
        var doc = new XmlDocument();
        doc.LoadXml(ToXml(clips));
        return XmlYcd.GetYcd(doc).Save();
    }
}
