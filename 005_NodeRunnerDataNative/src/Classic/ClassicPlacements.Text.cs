using System.Globalization;
using System.Numerics;
using NodeRunner.Data.Installation;

namespace NodeRunner.Data.Native.Classic;

public static partial class ClassicPlacements
{
    /// <summary>
    /// One <c>inst</c> line: id, model name, then in GTA III position, scale and rotation; in Vice
    /// City the interior, position, scale and rotation; in San Andreas the interior, position,
    /// rotation and the LOD index. Lines without a LOD index give -1, without a scale one. Null
    /// when a field is missing or is not a number.
    /// </summary>
    private static ClassicInstance? ReadInstance(string[] p, ClassicGame game)
    {
        bool interior = game != ClassicGame.Gta3;
        bool scaled = game != ClassicGame.SanAndreas;
        int count = 2 + (interior ? 1 : 0) + 3 + (scaled ? 3 : 0) + 4 + (scaled ? 0 : 1);
        if (p.Length < count || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            return null;

        int at = 2;
        int room = 0;
        if (interior && !int.TryParse(p[at++], NumberStyles.Integer, CultureInfo.InvariantCulture, out room))
            return null;

        Span<float> f = stackalloc float[scaled ? 10 : 7];
        for (int i = 0; i < f.Length; i++)
            if (!float.TryParse(p[at + i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]))
                return null;

        int lod = -1;
        if (!scaled && !int.TryParse(p[at + f.Length], NumberStyles.Integer, CultureInfo.InvariantCulture, out lod))
            return null;

        int r = scaled ? 6 : 3;
        return new ClassicInstance(id, p[1], room, new Vector3(f[0], f[1], f[2]),
            Rotation(f[r], f[r + 1], f[r + 2], f[r + 3]),
            scaled ? new Vector3(f[3], f[4], f[5]) : Vector3.One, lod);
    }
}
