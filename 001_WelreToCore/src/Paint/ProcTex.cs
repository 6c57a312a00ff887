using System.Numerics;

namespace WelreTo.Core.Paint;

public static class Noise
{
    /// <summary>Value noise (0..1), cheap enough to call per texture texel.</summary>
    public static float Value(Vector3 p, int seed)
    {
        static float Hash(int x, int y, int z, int seed)
        {
            int h = x * 374761393 + y * 668265263 + z * 1274126177 + seed * 1442695041;
            // Unsigned shifts keep the mixing from smearing the sign bit; the int overflow in the
            // multiplies is part of the hash.
            h = (h ^ (h >>> 13)) * 1274126177;
            // Keeping 24 bits divided by 2^24-1 maps the hash to exactly 0..1.
            return ((h ^ (h >>> 16)) & 0xFFFFFF) / 16777215f;
        }
        static float L(float a, float b, float t) => a + (b - a) * t;

        int ix = (int)MathF.Floor(p.X), iy = (int)MathF.Floor(p.Y), iz = (int)MathF.Floor(p.Z);
        float fx = p.X - ix, fy = p.Y - iy, fz = p.Z - iz;
        // Smoothstep weights make the blend's slope zero at lattice points, hiding the grid.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
        return L(L(L(Hash(ix, iy, iz, seed), Hash(ix + 1, iy, iz, seed), fx),
                   L(Hash(ix, iy + 1, iz, seed), Hash(ix + 1, iy + 1, iz, seed), fx), fy),
                 L(L(Hash(ix, iy, iz + 1, seed), Hash(ix + 1, iy, iz + 1, seed), fx),
                   L(Hash(ix, iy + 1, iz + 1, seed), Hash(ix + 1, iy + 1, iz + 1, seed), fx), fy), fz);
    }

    /// <summary>fBM of value noise (0..1).</summary>
    public static float Fbm(Vector3 p, int seed)
    {
        float v = 0, amp = 0.5f, max = 0;
        for (int o = 0; o < 4; o++)
        {
            v += Value(p, seed + o * 31) * amp; max += amp;
            // 2.03 rather than 2 keeps octave lattices from lining up; each octave also gets its
            // own seed offset.
            p *= 2.03f; amp *= 0.5f;
        }
        // Dividing by the summed amplitudes (0.9375 for four octaves) keeps the result in 0..1.
        return v / max;
    }
}

// Procedural fill textures used by the paint fills.
public static class ProcTex
{
    static float Frac(float x) => x - MathF.Floor(x);
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    static float Smooth(float e0, float e1, float x)
    {
        float t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3 - 2 * t);
    }
    /// <summary>
    /// Sine scaled by 10000 and taken fractional gives a cheap pseudo-random 0..1; precision falls
    /// off for large arguments.
    /// </summary>
    static float Hash(float n) => Frac(MathF.Sin(n) * 10000f);

    // Trilinear hashed noise over step 110,241,171.
    static readonly Vector3 Step = new(110, 241, 171);
    public static float NoiseF(Vector3 x)
    {
        Vector3 i = new(MathF.Floor(x.X), MathF.Floor(x.Y), MathF.Floor(x.Z)), f = x - i;
        // Dotting the cell with the step vector collapses 3D cell coordinates to one hash input
        // per corner.
        float n = Vector3.Dot(i, Step);
        float H(float a, float b, float c) => Hash(n + Vector3.Dot(Step, new Vector3(a, b, c)));
        Vector3 u = f * f * (new Vector3(3) - 2 * f);
        return Lerp(Lerp(Lerp(H(0, 0, 0), H(1, 0, 0), u.X), Lerp(H(0, 1, 0), H(1, 1, 0), u.X), u.Y),
                    Lerp(Lerp(H(0, 0, 1), H(1, 0, 1), u.X), Lerp(H(0, 1, 1), H(1, 1, 1), u.X), u.Y), u.Z);
    }

    /// <summary>Summed 0..1 noise layers weighted by roughness, then normalized;
    /// a fractional detail blends in one more layer.</summary>
    public static float Fbm(Vector3 p, float detail, float roughness, float lacunarity)
    {
        float freq = 1, amp = 1, max = 0, sum = 0;
        // Detail 2.5 gives levels 2, so three full layers are summed plus a half-blended fourth.
        int levels = (int)Math.Clamp(detail, 0, 8);
        for (int o = 0; o <= levels; o++)
        {
            sum += amp * NoiseF(p * freq);
            max += amp;
            amp *= roughness;
            freq *= lacunarity;
        }
        float frac = detail - MathF.Floor(detail);
        if (frac > 0)
        {
            float s = NoiseF(p * freq);
            // Blending between the normalized sums keeps fractional detail continuous as it
            // crosses an integer.
            return Lerp(sum / max, (sum + s * amp) / (max + amp), frac);
        }
        return sum / max;
    }

    /// <summary>Perlin-style fBm, optionally displaced by three offset copies of
    /// the noise.</summary>
    public static float Perlin(Vector3 p, float scale, float detail = 4, float roughness = 0.5f,
                               float distortion = 0, int seed = 0)
    {
        // The seed shifts the sample point rather than the hash, so different seeds read different
        // regions of one field.
        Vector3 v = p * scale + new Vector3(seed * 17.13f, seed * 3.71f, seed * 9.29f);
        if (distortion != 0)
        {
            Vector3 d = new(NoiseF(v), NoiseF(v + new Vector3(0.5f, 0, 0)), NoiseF(v + new Vector3(0, 0.5f, 0)));
            // Noise is remapped from 0..1 to -1..1 so the displacement is centred on the original
            // point.
            v += distortion * (d * 2 - Vector3.One);
        }
        return Fbm(v, detail, roughness, 2f);
    }

    /// <summary>Domain warp (the fake displacement used where there's no real
    /// height source): a noise-driven offset of the sample point — the looping
    /// "squiggle" a thresholded FBm otherwise lacks. Three decorrelated noise
    /// channels so the warp has no bias direction.</summary>
    public static Vector3 Warp(Vector3 p, float amount, float scale, int seed)
    {
        if (amount <= 0) return p;
        Vector3 q = p * scale + new Vector3(seed * 1.7f);
        Vector3 o = new(NoiseF(q) - .5f,
                        NoiseF(q + new Vector3(5.2f, 1.3f, 2.8f)) - .5f,
                        NoiseF(q + new Vector3(1.7f, 9.2f, 4.1f)) - .5f);
        // Each channel is -0.5..0.5, doubled so the offset spans -amount..amount per axis.
        return p + amount * o * 2;
    }

    // Jitter per Voronoi cell.
    static Vector3 Hash3(Vector3 p) => new(
        Frac(MathF.Sin(Vector3.Dot(p, new Vector3(127.1f, 311.7f, 74.7f))) * 43758.547f),
        Frac(MathF.Sin(Vector3.Dot(p, new Vector3(269.5f, 183.3f, 246.1f))) * 43758.547f),
        Frac(MathF.Sin(Vector3.Dot(p, new Vector3(113.5f, 271.9f, 124.6f))) * 43758.547f));

    /// <summary>3D Voronoi distance (F1, F2-F1, cell id 0..1). Randomness 0 makes
    /// the cells uniform (mortar-like honeycomb); 1 jitters each cell.</summary>
    public static (float d, float f2, float id) Voronoi(Vector3 p, float scale, float randomness = 1, int seed = 0)
    {
        p = p * scale + new Vector3(seed * 7.31f, seed * 2.17f, seed * 5.53f);
        Vector3 ip = new(MathF.Floor(p.X), MathF.Floor(p.Y), MathF.Floor(p.Z));
        Vector3 fp = p - ip;
        // 8 exceeds any distance possible in the 3x3x3 search, so the first neighbour always
        // replaces both.
        float d1 = 8f, d2 = 8f;
        Vector3 cell = ip;
        for (int z = -1; z <= 1; z++)
            for (int y = -1; y <= 1; y++)
                for (int x = -1; x <= 1; x++)
                {
                    Vector3 b = new(x, y, z);
                    // Jitter stays within the neighbour's own unit cell, so the 27-cell search
                    // still finds the nearest point.
                    float dd = Vector3.Distance(b + Hash3(ip + b) * randomness, fp);
                    if (dd < d1) { d2 = d1; d1 = dd; cell = ip + b; }
                    else if (dd < d2) d2 = dd;
                }
        // F2-F1 is near zero on cell borders, which Cracks turns into lines; the id hash uses a
        // shifted cell so it differs from the jitter.
        return (Math.Clamp(d1, 0, 1), Math.Clamp(d2 - d1, 0, 1), Hash3(cell + new Vector3(0.37f)).X);
    }

    /// <summary>Checker over the absolute floored coordinates: 1 where the X/Y
    /// parity match agrees with an odd Z cell, else 0.</summary>
    public static float Checker(Vector3 p, float scale)
    {
        // The tiny bias keeps points lying exactly on integer coordinates from flickering between
        // cells.
        p = (p + new Vector3(9.99999E-07f)) * scale;
        // Abs of the floor mirrors parity across zero, so cells -1 and 0 share a colour on each
        // axis.
        float to = MathF.Abs(MathF.Floor(p.X)), go = MathF.Abs(MathF.Floor(p.Y)), yo = MathF.Abs(MathF.Floor(p.Z));
        bool a = to % 2 == go % 2, b = !(yo % 2 == 0);
        return a == b ? 1 : 0;
    }

    static float BrickNoise(int n) // hash to 0..1
    {
        n = (n >> 13) ^ n;
        // Masking with int.MaxValue drops the sign after the overflowing polynomial, giving 0..1.
        return (n * (n * n * 60493 + 19990303) + 1376312589 & int.MaxValue) / (float)int.MaxValue;
    }

    /// <summary>Brick texture: per-row offset and squash frequency,
    /// distance-to-edge mortar with smoothstep falloff, per-brick noise.
    /// y = mortar mask (0..1), x = per-brick variation (0..1).</summary>
    public static (float y, float x) Brick(Vector2 uv, float scale, float mortarSize = 0.02f, float mortarSmooth = 0.1f,
                                           float brickWidth = 0.5f, float rowHeight = 0.25f, float offset = 0.5f,
                                           int offsetFrequency = 2, float squash = 1f, int squashFrequency = 2)
    {
        // Scaling by rowHeight makes the scale count rows; with the default 0.25 a scale of 4
        // gives one row per unit.
        Vector2 co = uv * scale * rowHeight;
        float row = MathF.Floor(co.Y / rowHeight);
        float bw = brickWidth, xo = 0f;
        // A zero frequency on either turns off both squash and offset, which also avoids Mod
        // dividing by zero.
        if (offsetFrequency != 0 && squashFrequency != 0)
        {
            if (Mod(row, squashFrequency) == 0) bw *= squash;
            if (Mod(row, offsetFrequency) == 0) xo = bw * offset;
        }
        float col = MathF.Floor((co.X + xo) / bw);
        float bx = co.X + xo - bw * col;
        float by = co.Y - rowHeight * row;
        // The row in the high bits and a 16-bit column give each brick a distinct hash input.
        float rand = BrickNoise(((int)row << 16) + ((int)col & 65535));
        float m = MathF.Min(MathF.Min(bx, by), MathF.Min(bw - bx, rowHeight - by));
        float mortar = 0f;
        // m/mortarSize runs 0 at the edge to 1 at the mortar border, so 1 - that is full mortar at
        // the edge.
        if (m < mortarSize) mortar = mortarSmooth <= 0 ? 1 : Smooth(0, mortarSmooth, 1 - m / mortarSize);
        return (mortar, rand);
    }

    /// <summary>
    /// Floored modulo stays non-negative for negative rows, unlike the % operator.
    /// </summary>
    static float Mod(float a, float b) => a - b * MathF.Floor(a / b);

    /// <summary>Plane UVs: the axes belonging to the two largest absolute normal
    /// components (X,Y / Y,Z / X,Z).</summary>
    public static Vector2 PlaneUv(Vector3 p, Vector3 n)
    {
        var a = new Vector3(MathF.Abs(n.X), MathF.Abs(n.Y), MathF.Abs(n.Z));
        // Ties favour Z, then X, so each normal picks exactly one projection.
        if (a.Z >= a.X && a.Z >= a.Y) return new(p.X, p.Y);
        return a.X >= a.Y ? new(p.Y, p.Z) : new(p.X, p.Z);
    }

    /// <summary>Bands or rings: axis or radial phase, times 20,
    /// offset by a level-2 distortion noise, sine remapped to 0..1.</summary>
    public static float Wave(Vector3 p, float scale, bool rings, float distortion = 0, float detailScale = 1, int direction = 0)
    {
        p *= scale;
        float v = rings
            ? (direction == 0 ? new Vector3(0, p.Y, p.Z).Length()
               : direction == 1 ? new Vector3(p.X, 0, p.Z).Length()
               : direction == 2 ? new Vector3(p.X, p.Y, 0).Length()
               : p.Length())
            : direction == 0 ? p.X : direction == 1 ? p.Y : direction == 2 ? p.Z
            : (p.X + p.Y + p.Z) * 0.57735026f;
        v *= 20;
        if (distortion != 0)
            v += distortion * (Fbm(p * detailScale, 2, 0.5f, 2f) * 2 - 1);
        // Shifting the sine by pi/2 makes the wave start at 0 where the phase is 0.
        return 0.5f + 0.5f * MathF.Sin(v - MathF.PI / 2);
    }

    /// <summary>Magic texture: a recursive-trig cloth pattern. Each depth level
    /// feeds the previous trig channels back in; then everything is normalized
    /// to 0..1.</summary>
    public static float Magic(Vector3 co, float scale, float distortion = 1, int depth = 2)
    {
        Vector3 p = co * scale;
        // Wrapping to 2pi keeps the sin/cos arguments small for far points; float % keeps the
        // sign, so negative coordinates wrap separately.
        p = new Vector3(p.X % (MathF.PI * 2), p.Y % (MathF.PI * 2), p.Z % (MathF.PI * 2));

        float b0 = MathF.Sin((p.X + p.Y + p.Z) * 5);
        float g0 = MathF.Cos((-p.X + p.Y - p.Z) * 5);
        float r0 = -MathF.Cos((-p.X - p.Y + p.Z) * 5);

        if (depth > 0)
        {
            b0 *= distortion; g0 *= distortion; r0 *= distortion;
            g0 = -MathF.Cos(b0 - g0 + r0);
            g0 *= distortion;
            if (depth > 1)
            {
                b0 = MathF.Cos(b0 - g0 - r0);
                b0 *= distortion;
            }
            if (depth > 2)
            {
                r0 = MathF.Sin(-b0 - g0 - r0);
                r0 *= distortion;
            }
            if (depth > 3)
            {
                b0 = -MathF.Cos(-b0 + g0 - r0);
                b0 *= distortion;
            }
            if (depth > 4)
            {
                g0 = -MathF.Sin(-b0 + g0 + r0);
                g0 *= distortion;
            }
        }
        // Dividing by twice the distortion scales the channels back down; distortion 0 skips it to
        // avoid dividing by zero.
        if (distortion != 0)
        {
            float q = distortion * 2;
            b0 /= q; g0 /= q; r0 /= q;
        }
        // Each channel is inverted around 0.5 and averaged, then clamped since the sum can leave
        // 0..1.
        return Math.Clamp((0.5f - b0 + (0.5f - g0) + (0.5f - r0)) / 3f, 0f, 1f);
    }

    /// <summary>Value of a fill pattern at a world point — the Brick pattern is
    /// evaluated in its planar projection along the given normal. Values are
    /// smooth field values, so always threshold with the geometry AA.</summary>
    public static float Pattern(FillPattern kind, Vector3 p, Vector3 n, float scale, int seed, float detail = 4)
    {
        switch (kind)
        {
            case FillPattern.Voronoi:
                return Voronoi(p, scale, 1, seed).id;         // honeycomb cells
            case FillPattern.Cracks:
                // Near-zero F2-F1 marks cell borders, so this is 1 on cracks and fades out by
                // 0.08.
                return 1 - Smooth(0, 0.08f, Voronoi(p, scale, 1, seed).f2);
            case FillPattern.Brick:
                return Brick(PlaneUv(p, n), scale).y;
            case FillPattern.Checker:
                return Checker(p, scale);
            case FillPattern.Wave:
                // The wave scales are shrunk so one fill scale gives comparable feature sizes
                // across patterns.
                return Wave(p, scale * 0.05f, false, 2f, 1f, 3);   // lined, perlin-size wobble
            case FillPattern.Rings:
                return Wave(p, scale * 0.4f, true, 2f, 0.5f, 2);
            case FillPattern.Magic:
                return Magic(p, scale * 0.2f, 1f, 2);
            case FillPattern.Perlin:
                return Perlin(p, scale, detail, 0.5f, 0f, seed);
            default:
                return 0f;
        }
    }
}
