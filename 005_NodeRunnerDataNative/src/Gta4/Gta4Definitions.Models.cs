using System.Numerics;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Native.Gta4;

public sealed partial class Gta4Definitions
{
    /// <summary>
    /// One model line: name, texture dictionary, the animation dictionary in <c>anim</c> and
    /// <c>tanm</c>, draw distance, two flag fields, the box corners, the sphere centre and radius,
    /// the drawable dictionary (<c>null</c> for none), and the time flags in <c>tobj</c> and
    /// <c>tanm</c>. Null when a field is missing or is not a number.
    /// </summary>
    private static Gta4ModelDef? ReadModel(string line, string section)
    {
        string[] p = Split(line);
        bool animated = section is "anim" or "tanm";
        bool timed = section is "tobj" or "tanm";
        int at = animated ? 3 : 2;
        if (p.Length < at + 14 + (timed ? 1 : 0) || p[0].Length == 0) return null;

        Span<float> f = stackalloc float[11];
        for (int i = 0; i < f.Length; i++)
            // The two flag fields sit between the draw distance and the box.
            if (!TryFloat(p[at + (i == 0 ? 0 : i + 2)], out f[i])) return null;
        if (!uint.TryParse(p[at + 1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out uint flags))
            return null;

        uint timeFlags = 0;
        if (timed && !uint.TryParse(p[at + 14], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out timeFlags))
            return null;

        string dictionary = p[at + 13];
        return new Gta4ModelDef(p[0], Joaat.Hash(p[0]), p[1], animated ? p[2] : "", f[0], flags,
            new Vector3(f[1], f[2], f[3]), new Vector3(f[4], f[5], f[6]), new Vector3(f[7], f[8], f[9]), f[10],
            dictionary.Length == 0 || dictionary.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : dictionary,
            timed, timeFlags);
    }
}
