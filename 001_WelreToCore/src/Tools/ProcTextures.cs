namespace WelreTo.Core.Tools;

using System.Numerics;
using WelreTo.Core.Gta.Export;

/// <summary>
/// Procedural textures for room finishes: gradient and dirty strips, edge normal maps,
/// soft blob shadows, light halos, and height, normal and specular maps derived from a
/// diffuse image.
/// </summary>
public static class ProcTextures
{
    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Smoothstep: 0 and 1 map to themselves with zero slope at both ends, so fades start and
        // stop without a visible crease; 0.5 stays 0.5.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Rounds to the nearest of 256 levels and clamps, so values outside 0..1 saturate instead of
    /// wrapping; 0.5 gives 128.
    /// </summary>
    private static byte B(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    /// <summary>
    /// The strips alpha for a corner/divider/baseboard: a smooth fade from alphaCenter to
    /// alphaOuter. Centred on v=0.5; the colour is constant along U.
    /// </summary>
    public static RgbaImage StripGradient(float alphaCenter, float alphaOuter, Vector3 colour, int w = 16, int h = 256)
    {
        RgbaImage img = new(w, h);
        for (int y = 0; y < h; y++)
        {
            float vCenter = (y + 0.5f) / h;
            // Distance from the centre line, 0 at v=0.5 and 1 at either edge; with h=256, row 0
            // gives about 0.996.
            float d = MathF.Abs(2f * vCenter - 1f);
            float a = alphaCenter + (alphaOuter - alphaCenter) * Smooth(d);
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                img.Pixels[i] = B(colour.X);
                img.Pixels[i + 1] = B(colour.Y);
                img.Pixels[i + 2] = B(colour.Z);
                img.Pixels[i + 3] = B(a);
            }
        }
        return img;
    }

    /// <summary>
    /// A strip with the same gradient as <see cref="StripGradient"/>, broken up by tiling
    /// noise: the noise thins the alpha towards the edges and shades the colour.
    /// </summary>
    public static RgbaImage DirtStrip(float alphaCenter, float alphaOuter, Vector3 colour, int seed,
        int w = 256, int h = 256)
    {
        RgbaImage img = new(w, h);
        // Two octaves from neighbouring seeds, 8 and 32 cells across, so the fine and coarse
        // patterns are not correlated.
        ValueNoise fine = new(seed, 8), coarse = new(seed + 1, 32);
        for (int y = 0; y < h; y++)
        {
            float v = (y + 0.5f) / h, d = MathF.Abs(2f * v - 1f);
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float n = 0.6f * fine.Sample(u, v) + 0.4f * coarse.Sample(u, v);
                float a = (alphaCenter + (alphaOuter - alphaCenter) * Smooth(d))
                          * Math.Clamp(0.45f + n * 0.9f - d * 0.3f, 0f, 1f);
                float shade = 0.75f + 0.5f * n;
                int i = (y * w + x) * 4;
                img.Pixels[i] = B(colour.X * shade);
                img.Pixels[i + 1] = B(colour.Y * shade);
                img.Pixels[i + 2] = B(colour.Z * shade);
                img.Pixels[i + 3] = B(a);
            }
        }
        return img;
    }

    /// <summary>
    /// An edge normal map: a bevel across the strip, deepest at its centre line, with
    /// noise-driven dents where it is damaged. The alpha follows the strip gradient and
    /// is thinned by the damage. A negative strength flips the bevel.
    /// </summary>
    public static RgbaImage EdgeNormal(float strength, float damage, int grain, int seed,
        float alphaCenter = 0.85f, float alphaOuter = 0f, int size = 256)
    {
        int w = size, h = size;
        float[] height = new float[w * h], alpha = new float[w * h];
        ValueNoise fine = new(seed, grain), coarse = new(seed + 1, grain * 4);
        float k = 0.5f * MathF.Abs(strength);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                float d = MathF.Abs(2f * v - 1f);
                float falloff = MathF.Pow(1f - d, 1.5f);
                float n = 0.65f * fine.Sample(u, v) + 0.35f * coarse.Sample(u, v);
                // Only noise above 0.45 dents the edge, rescaled so n=1 gives a full dent of 1;
                // n=0.45 or lower gives none.
                float hole = MathF.Max(0f, n - 0.45f) / 0.55f;
                // Height is never positive: a groove of depth k at the centre, deepened by damage
                // where the falloff is high.
                height[y * w + x] = -(1f - Smooth(d)) * k - damage * falloff * hole * k * 1.4f;
                alpha[y * w + x] = (alphaCenter + (alphaOuter - alphaCenter) * Smooth(d))
                                    * (1f - damage * 0.45f * (1f - MathF.Min(1f, n * 1.6f)));
            }
        // Seeded separately from the two noise grids so the jitter does not repeat their pattern,
        // and fixed per seed so output is reproducible.
        Random rnd = new Random(seed + 2);
        // The magnitude already went into k, so only the sign is kept here to flip the slopes.
        float scale = strength < 0 ? -1f : 1f;
        RgbaImage img = new(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // U wraps, matching the tiling noise; V clamps, so the last row has dy = 0.
                int xr = (x + 1) % w, yu = Math.Min(h - 1, y + 1);
                // Forward difference scaled by the width, giving a slope per unit of U rather than
                // per texel.
                float dx = (height[y * w + xr] - height[y * w + x]) * w;
                float dy = (height[yu * w + x] - height[y * w + x]) * h;
                // The jitter scales with damage and the falloff, so an undamaged strip
                // stays clean.
                float d = MathF.Abs(2f * ((y + 0.5f) / h) - 1f);
                float falloff = MathF.Pow(1f - d, 1.5f);
                float jx = (float)(rnd.NextDouble() - .5) * 0.6f * damage * falloff;
                float jy = (float)(rnd.NextDouble() - .5) * 0.6f * damage * falloff;
                // Normalized with z = 1 before packing, so a flat spot encodes as (128, 128, 255).
                Vector3 nm = Vector3.Normalize(new((-dx * 1.2f + jx) * scale, (-dy * 1.2f + jy) * scale, 1f));
                int i = (y * w + x) * 4;
                img.Pixels[i] = B(0.5f + 0.5f * nm.X);
                img.Pixels[i + 1] = B(0.5f + 0.5f * nm.Y);
                img.Pixels[i + 2] = B(0.5f + 0.5f * nm.Z);
                img.Pixels[i + 3] = B(alpha[y * w + x]);
            }
        return img;
    }

    /// <summary>
    /// A soft dark disc for a shadow on the floor: full opacity inside the core, feathered
    /// to nothing at the edge. `roundness` is the superellipse exponent (at least 0.5);
    /// `softness` is the share of the radius taken by the feather. Only alpha is written.
    /// </summary>
    public static RgbaImage BlobShadow(float opacity, float softness, float roundness, int size = 128)
    {
        RgbaImage img = new(size, size);
        // Exponent 2 gives a circle, larger values a squarer shape; values below 0.5 are raised to
        // 0.5.
        float r = MathF.Max(roundness, 0.5f);
        // Softness is clamped to at least 0.01, so the core is never the whole radius and the edge
        // is never a hard step.
        float core = 1f - Math.Clamp(softness, 0.01f, 1f);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                // Superellipse radius: 1 on the boundary that touches the image edges, so corners
                // beyond it stay transparent.
                float m = MathF.Pow(MathF.Pow(MathF.Abs(u), r) + MathF.Pow(MathF.Abs(v), r), 1f / r);
                // With softness 0.25, m from 0.75 to 1 fades smoothly from 1 to 0; the 1e-4 floor
                // guards against a zero divisor.
                float a = m <= core ? 1f : (m >= 1f ? 0f : 1f - Smooth((m - core) / MathF.Max(1e-4f, 1f - core)));
                img.Pixels[(y * size + x) * 4 + 3] = B(opacity * a);
            }
        return img;
    }

    /// <summary>
    /// A separable box blur, three passes, which approximates a Gaussian of the same
    /// radius. It uses a running sum, so its cost does not depend on the radius, and
    /// clamps at the borders. The radius is in texels of the buffer being blurred.
    /// </summary>
    public static float[] Blur(float[] src, int w, int h, int r)
    {
        // Always returns a new array, so callers may write into the result without touching src.
        if (r <= 0) return (float[])src.Clone();
        float[] a = (float[])src.Clone(), tmp = new float[a.Length];
        for (int pass = 0; pass < 3; pass++)
        {
            for (int y = 0; y < h; y++)
            {
                // Window of 2r+1 texels; out-of-range indices repeat the border texel, so edges do
                // not darken.
                float sum = 0f; int n = 2 * r + 1;
                for (int x = -r; x <= r; x++) sum += a[y * w + Math.Clamp(x, 0, w - 1)];
                for (int x = 0; x < w; x++)
                {
                    tmp[y * w + x] = sum / n;
                    // Slides the window one step: adds the entering texel and drops the leaving
                    // one, which keeps each row O(w) whatever r is.
                    sum += a[y * w + Math.Clamp(x + r + 1, 0, w - 1)] - a[y * w + Math.Clamp(x - r, 0, w - 1)];
                }
            }
            for (int x = 0; x < w; x++)
            {
                float sum = 0f; int n = 2 * r + 1;
                for (int y = -r; y <= r; y++) sum += tmp[Math.Clamp(y, 0, h - 1) * w + x];
                for (int y = 0; y < h; y++)
                {
                    a[y * w + x] = sum / n;
                    sum += tmp[Math.Clamp(y + r + 1, 0, h - 1) * w + x] - tmp[Math.Clamp(y - r, 0, h - 1) * w + x];
                }
            }
        }
        return a;
    }

    /// <summary>
    /// Light around an emitter: coverage in → a core and a halo, both in the panel's
    /// colour, alpha carrying the falloff.
    /// Sizes are fractions of the longer image side; intensities are peak alphas.
    /// </summary>
    public static RgbaImage Halo(float[] mask, int w, int h, Vector3 colour,
        float coreSize, float coreIntensity, float haloSize, float haloIntensity, float opacity)
    {
        int m = Math.Max(w, h);
        // The core blur is at least 1 texel and the halo at least 2, so tiny fractions still
        // spread the light.
        float[] core = Blur(mask, w, h, Math.Max(1, (int)(m * coreSize)));
        float[] halo = Blur(mask, w, h, Math.Max(2, (int)(m * haloSize)));
        RgbaImage img = new(w, h);
        for (int i = 0; i < w * h; i++)
        {
            // Colour is premultiplied by alpha; the sum is clamped before opacity, so the two
            // intensities may add past 1 without wrapping.
            float a = Math.Clamp(core[i] * coreIntensity + halo[i] * haloIntensity, 0f, 1f) * opacity;
            img.Pixels[i * 4] = B(a * colour.X);
            img.Pixels[i * 4 + 1] = B(a * colour.Y);
            img.Pixels[i * 4 + 2] = B(a * colour.Z);
            img.Pixels[i * 4 + 3] = B(a);
        }
        return img;
    }

    private static float[] Gray(RgbaImage img)
    {
        float[] y = new float[img.Width * img.Height];
        for (int i = 0; i < y.Length; i++)
            y[i] = (img.Pixels[i * 4] * 0.299f + img.Pixels[i * 4 + 1] * 0.587f + img.Pixels[i * 4 + 2] * 0.114f) / 255f;
        return y;
    }

    /// <summary>
    /// A height estimate from one photo: how each pixel differs from its neighbourhood,
    /// summed over several blur scales, normalised to 0..1.
    /// </summary>
    public static float[] HeightFromDiffuse(RgbaImage img, float contrast = 1.5f, bool invert = false)
    {
        int w = img.Width, h = img.Height;
        float[] luma = Gray(img);
        // Blur radii are tuned for a 512-pixel short side and scale linearly; a 1024 image doubles
        // them.
        float size = MathF.Min(w, h) / 512f;
        // A band-pass stack: the differences between successive blur levels, each
        // weighted, so that broad shading is kept out of the result. Radii scale with
        // the image size.
        float[] sigmas = [1, 1.4f, 2.6f, 4.5f, 7.9f, 15, 28];
        float[] weight = [0.15f, 0.19f, 0.3f, 0.5f, 0.7f, 0.9f, 1f];
        float[][] levels = new float[sigmas.Length][];
        for (int i = 0; i < sigmas.Length; i++)
        {
            levels[i] = Blur(luma, w, h, Math.Max(1, (int)MathF.Round(sigmas[i] * size)));
        }
        float[] diff = new float[luma.Length];
        float[] source = luma;
        for (int i = 0; i < sigmas.Length; i++)
        {
            var level = levels[i];
            // Each term is the previous level minus the next, so level 0 compares the raw luma
            // with its first blur and the weights favour the coarser bands.
            for (int p = 0; p < luma.Length; p++) diff[p] += (source[p] - level[p]) * weight[i];
            source = level;
        }
        float[] sorted = (float[])diff.Clone();
        Array.Sort(sorted);
        // Percentile indices stay below Length for any non-empty image; an empty image has no
        // element to read here.
        float lo = sorted[(int)(sorted.Length * 0.01f)], hi = sorted[(int)(sorted.Length * 0.99f)];
        // A flat image gives hi = lo, so the span floor avoids division by zero.
        float span = MathF.Max(1e-5f, hi - lo);
        // Normalised between the 1st and 99th percentiles, so a few extreme pixels do not
        // set the range, then stretched around the middle by the contrast.
        for (int i = 0; i < diff.Length; i++)
        {
            float t = (diff[i] - lo) / span;
            t = Math.Clamp((t - 0.5f) * contrast + 0.5f, 0f, 1f);
            diff[i] = invert ? 1f - t : t;
        }
        return diff;
    }

    /// <summary>
    /// A normal map from a height field, tangent space. Central differences over a
    /// slightly blurred copy, wrapping at the borders, so the bump does not come out
    /// faceted.
    /// </summary>
    public static RgbaImage NormalFromHeight(float[] height, int w, int h, float strength = 4f)
    {
        float[] s = Blur(height, w, h, 1);
        RgbaImage img = new(w, h);
        // Slopes are scaled by size relative to 512 so the same strength looks alike at any
        // resolution.
        float scale = strength * MathF.Max(w, h) / 512f;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Indices wrap at both borders, which fits tiling textures.
                float l = s[y * w + (x - 1 + w) % w], r = s[y * w + (x + 1) % w];
                float d = s[((y - 1 + h) % h) * w + x], u = s[((y + 1) % h) * w + x];
                Vector3 n = Vector3.Normalize(new(-(r - l) * scale, -(u - d) * scale, 1f));
                int i = (y * w + x) * 4;
                img.Pixels[i] = B(0.5f + 0.5f * n.X);
                img.Pixels[i + 1] = B(0.5f + 0.5f * n.Y);
                img.Pixels[i + 2] = B(0.5f + 0.5f * n.Z);
                // Alpha is always opaque.
                img.Pixels[i + 3] = 255;
            }
        return img;
    }

    /// <summary>
    /// A specular mask from the photo's local brightness: each pixel against the mean of
    /// its neighbourhood, around a base of 0.35, stretched by the contrast.
    /// </summary>
    public static RgbaImage SpecFromDiffuse(RgbaImage img, float contrast = 1.2f)
    {
        int w = img.Width, h = img.Height;
        float[] l = Gray(img);
        // Neighbourhood radius is 4 texels at a 512 short side, never less than 1.
        float[] mean = Blur(l, w, h, Math.Max(1, (int)(4f * MathF.Min(w, h) / 512f)));
        RgbaImage spec = new(w, h);
        for (int i = 0; i < l.Length; i++)
        {
            // A pixel equal to its local mean sits at 0.35; brighter detail rises at twice its
            // difference.
            float v = Math.Clamp(0.35f + (l[i] - mean[i]) * 2f, 0f, 1f);
            v = Math.Clamp((v - 0.5f) * contrast + 0.5f, 0f, 1f);
            spec.Pixels[i * 4] = spec.Pixels[i * 4 + 1] = spec.Pixels[i * 4 + 2] = B(v);
            spec.Pixels[i * 4 + 3] = 255;
        }
        return spec;
    }
}
