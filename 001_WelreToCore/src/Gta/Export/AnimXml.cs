/*
 * Turns UV clips into ClipDictionary XML text, keeping no state between calls. Timing fixes each
 * clip's frame count and duration, and Evaluate gives the two UV transform rows for one frame.
 * ClipDictionary writes every clip twice: first as a clip entry with hash, name and end time, then
 * as an animation entry with the sampled rows. The two entries are tied only by the same
 * "{model}_uv_{shaderIndex}" string, which both passes must build identically.
 */
using System.Text;
using System.Numerics;
using WelreTo.Core.Scenes;
namespace WelreTo.Core.Gta.Export;

/// Animated emissive UVs as a .ycd ClipDictionary. A UV either scrolls U/V over the clip's
/// duration or steps through spritesheet cells, each cell held for HoldFrames frames.
/// Every clip is sampled once per frame at Fps.
public static class AnimXml
{
    public const int Fps = 30;
    static string F(float v) => Xw.F(v);

    public static (int Frames, float Duration) Timing(GtaAnim a)
    {
        if (a.Kind == UvAnimKind.Spritesheet)
        {
            // Example: 4 columns, 2 rows and HoldFrames 3 give n = 24, so 25 samples over 24/30 =
            // 0.8 s; the extra sample is the wrap back to the first cell. Sizes below 1 count as
            // 1.
            int n = Math.Max(1, a.Cols) * Math.Max(1, a.Rows) * Math.Max(1, a.HoldFrames);
            return (n + 1, n / (float)Fps);
        }
        // Duration is clamped to at least 0.1 s and frames to at least 2 before the closing frame
        // is added. Duration 1.0 gives 30 + 1 = 31 frames spanning 1.0 s.
        int f = Math.Max(2, (int)MathF.Round(MathF.Max(0.1f, a.Duration) * Fps)) + 1;
        return (f, (f - 1) / (float)Fps);
    }

    /// <returns>the (x,y,z) of each tex-coord channel this frame</returns>
    public static (Vector3 Scale, Vector3 Offset) Evaluate(GtaAnim a, int frame, int frames)
    {
        if (a.Kind == UvAnimKind.Spritesheet)
        {
            int cols = Math.Max(1, a.Cols), rows = Math.Max(1, a.Rows), cells = cols * rows;
            int cell = frame / Math.Max(1, a.HoldFrames);
            if (frame == frames - 1) cell = 0;   // the wrap frame is index 0, not Cells
            cell %= cells;
            // Cells run row by row. With a 4×2 grid and HoldFrames 3, frame 14 is cell 4, which is
            // column 0, row 1, giving (0.25, 0, 0) and (0, 0.5, 0.5).
            int cx = cell % cols, cy = cell / cols;
            return (new Vector3(1f / cols, 0, cx / (float)cols), new Vector3(0, 1f / rows, cy / (float)rows));
        }
        // s runs from 0 at the first frame to 1 at the last; a frame count of 1 or less gives 0
        // instead of dividing by zero.
        float s = frames <= 1 ? 0 : frame / (float)(frames - 1);
        return (new Vector3(1, 0, a.ScrollU * s), new Vector3(0, 1, a.ScrollV * s));
    }

    /// <summary>Jenkins hash of the model name plus shaderIndex + 1.</summary>
    public static uint ClipHash(string model, int shaderIndex) =>
        MetaXml.Jenkins(model) + (uint)(shaderIndex + 1u);

    public static string ClipDictionary(IEnumerable<UvClip> clips)
    {
        // Materialised once because the clips are walked twice, in the same order, for the two
        // sections.
        var list = clips.ToList();
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ClipDictionary>\n <Clips>\n");
        foreach (var c in list)
        {
            var (frames, dur) = Timing(c.Anim);
            string anim = $"{c.Model}_uv_{c.ShaderIndex}";
            sb.Append("  <Item>\n");
            sb.Append($"   <Hash>hash_{ClipHash(c.Model, c.ShaderIndex):X8}</Hash>\n");
            sb.Append($"   <Name>pack:/{anim}.clip</Name>\n");
            sb.Append("   <Type value=\"Animation\" />\n   <Unknown30 value=\"0\" />\n   <Tags />\n   <Properties />\n");
            sb.Append($"   <AnimationHash>{anim}</AnimationHash>\n");
            sb.Append($"   <StartTime value=\"0\" />\n   <EndTime value=\"{F(dur)}\" />\n   <Rate value=\"1\" />\n");
            sb.Append("  </Item>\n");
        }
        sb.Append(" </Clips>\n <Animations>\n");
        foreach (var c in list)
        {
            var (frames, dur) = Timing(c.Anim);
            string anim = $"{c.Model}_uv_{c.ShaderIndex}";
            var samples = Enumerable.Range(0, frames).Select(f => Evaluate(c.Anim, f, frames)).ToList();
            sb.Append("  <Item>\n");
            sb.Append($"   <Hash>{anim}</Hash>\n");
            sb.Append("   <Unknown10 value=\"1\" />\n");
            sb.Append($"   <FrameCount value=\"{frames}\" />\n");
            sb.Append($"   <SequenceFrameLimit value=\"{frames + 2}\" />\n");
            sb.Append($"   <Duration value=\"{F(dur)}\" />\n");
            sb.Append("   <Unknown1C>hash_6B002400</Unknown1C>\n");
            sb.Append("   <BoneIds>\n");
            sb.Append("    <Item><BoneId value=\"0\" /><Track value=\"17\" /><Unk0 value=\"0\" /></Item>\n");
            sb.Append("    <Item><BoneId value=\"0\" /><Track value=\"18\" /><Unk0 value=\"0\" /></Item>\n");
            sb.Append("   </BoneIds>\n");
            sb.Append($"   <Sequences>\n    <Item>\n     <Hash>hash_00000000</Hash>\n     <FrameCount value=\"{frames}\" />\n     <SequenceData>\n");
            // Row 0 writes the first vector Evaluate returns and row 1 the second, each as three
            // channels in x, y, z order.
            for (int row = 0; row < 2; row++)
            {
                sb.Append("      <Item>\n       <Channels>\n");
                for (int comp = 0; comp < 3; comp++)
                {
                    var vals = samples.Select(r => (row == 0 ? r.Scale : r.Offset) is Vector3 v
                        ? (comp == 0 ? v.X : comp == 1 ? v.Y : v.Z) : 0).ToList();
                    // A channel whose samples all lie within 1e-7 of the first becomes one
                    // StaticFloat; otherwise it is written as a RawFloat list with one value per
                    // frame.
                    if (vals.All(v => MathF.Abs(v - vals[0]) < 1e-7f))
                        sb.Append($"        <Item><Type value=\"StaticFloat\" /><Value value=\"{F(vals[0])}\" /></Item>\n");
                    else
                        sb.Append($"        <Item><Type value=\"RawFloat\" /><Values>{string.Join(" ", vals.Select(F))}</Values></Item>\n");
                }
                sb.Append("       </Channels>\n      </Item>\n");
            }
            sb.Append("     </SequenceData>\n    </Item>\n   </Sequences>\n  </Item>\n");
        }
        sb.Append(" </Animations>\n</ClipDictionary>\n");
        return sb.ToString();
    }
}
