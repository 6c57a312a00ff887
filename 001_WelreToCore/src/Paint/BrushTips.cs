/*
 * Provides brush-tip alpha stamps: white RGBA images whose alpha channel holds the mask. A stamp
 * comes either from an image file in the user or pack folder, addressed by a "user:" or "pack:"
 * key, or is generated procedurally for a built-in name. Images and PathOf list and resolve the
 * files, and Spaced and LabelOf turn file names into display labels. Get is the entry point: it
 * resolves the key, converts or generates the stamp, and caches it under a lock so later calls
 * reuse it.
 */
using System.Collections.Generic;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;

namespace WelreTo.Core.Paint;

public static class BrushTips {
    /// <summary>
    /// Built-in tip names; each except "Round" has a generator case in Make, while "Round" makes
    /// Get return null.
    /// </summary>
    public static readonly string[] Names = { "Round", "Scratches", "Splatter", "Leak", "Grunge", "Dots", "Square", "Crack" };
    /// <summary>Folder of user alpha images; set by the app.</summary>
    public static string UserFolder = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Landenor", "alphas");
    /// <summary>Optional pack folder (e.g. a BRSH Gallery exports folder). Set by the app.</summary>
    public static string PackFolder;
    /// <summary>
    /// Lowercase extensions; callers lowercase the file's extension before matching, so "A.PNG" is
    /// accepted too.
    /// </summary>
    private static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".dds" };
    /// <summary>
    /// Stamps keyed by tip name or prefixed key, shared by all callers; only Get touches it, and
    /// only while holding its lock.
    /// </summary>
    private static readonly Dictionary<string, RgbaImage> cache = new();

    /// <summary>
    /// Returns an empty list when the chosen folder is unset or absent; otherwise matching files
    /// sorted case-insensitively, each with a "user:" or "pack:" key, a spaced label and the full
    /// path.
    /// </summary>
    public static List<(string key, string label, string path)> Images(bool user) {
        var dir = user ? UserFolder : PackFolder;
        var list = new List<(string, string, string)>();
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return list;
        foreach (var f in System.IO.Directory.GetFiles(dir).Where(f => ImageExt.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
            var name = System.IO.Path.GetFileNameWithoutExtension(f);
            list.Add(((user ? "user:" : "pack:") + name, Spaced(name), f));
        }
        return list;
    }
    /// <summary>
    /// Turns camel case and underscores into spaced words, e.g. "OldPaint_02" becomes "Old paint
    /// 02"; a capital right after another capital gets no space, so "ABC" stays "ABC".
    /// </summary>
    public static string Spaced(string n) {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < n.Length; i++) {
            char c = n[i];
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(n[i-1])) { sb.Append(' '); sb.Append(char.ToLowerInvariant(c)); }
            else sb.Append(c == '_' ? ' ' : c);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Returns null for a null or unprefixed key or a missing folder; otherwise the first file
    /// named like the key with any accepted extension. Both prefixes are five characters, hence
    /// Substring(5).
    /// </summary>
    public static string PathOf(string key) {
        if (key == null) return null;
        bool user = key.StartsWith("user:"), pack = key.StartsWith("pack:");
        if (!user && !pack) return null;
        var dir = user ? UserFolder : PackFolder;
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return null;
        string name = key.Substring(5);
        return System.IO.Directory.GetFiles(dir, name + ".*").FirstOrDefault(f => ImageExt.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()));
    }
    public static string LabelOf(string key) {
        // A null key labels as the default "Round"; built-in names are returned unchanged.
        if (key == null) return "Round";
        return key.StartsWith("pack:") || key.StartsWith("user:") ? Spaced(key.Substring(5)) : key;
    }
    /// <summary>A loaded image -> a 256px single-channel stamp: its luminance (or alpha if it has transparency).</summary>
    public static RgbaImage FromImage(RgbaImage src, int size = 256) {
        // The image counts as transparent when any alpha byte is below 250; then alpha becomes the
        // mask, otherwise Rec. 709 luminance of the colour does.
        if (src == null) return null;
        bool hasAlpha = false;
        for (int i = 3; i < src.Pixels.Length; i += 4) if (src.Pixels[i] < 250) { hasAlpha = true; break; }
        var o = new RgbaImage(size, size);
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
            // Samples at texel centres in normalised coordinates, so the source is resampled to
            // the stamp size whatever its own resolution.
            var c = TextureReader.Sample(src, (x + 0.5f) / size, (y + 0.5f) / size, false);
            float a = hasAlpha ? c.W : (c.X * 0.2126f + c.Y * 0.7152f + c.Z * 0.0722f);
            int idx = (x + y * size) * 4; o.Pixels[idx] = o.Pixels[idx + 1] = o.Pixels[idx + 2] = 255;
            o.Pixels[idx + 3] = (byte)Math.Clamp(a * 255f, 0, 255);
        }
        return o;
    }

    /// <summary>Alpha stamp as a 256px texture. Round returns null (use the procedural round mask).</summary>
    public static RgbaImage Get(string name) {
        // "Round" and null return no texture, so callers fall back to a procedural round mask.
        if (name == null || name == "Round") return null;
        lock (cache) {
            if (cache.TryGetValue(name, out var hit)) return hit;
            // imported image?
            var path = PathOf(name);
            if (path != null) {
                RgbaImage stamp = null;
                // A file that fails to load yields null and is not cached, so the next call tries
                // loading it again.
                try { stamp = FromImage(TextureReader.Load(path, 512)); } catch { }
                if (stamp != null) cache[name] = stamp;
                return stamp;
            }
            // A prefixed key whose file is gone returns null and is not sent to the generators.
            if (name.StartsWith("pack:") || name.StartsWith("user:")) return null; // missing file
            // Built-in names are generated once and cached; an unrecognised name matches no Make
            // case and yields a fully transparent stamp, which is cached too.
            var tex = Make(name, 256);
            cache[name] = tex;
            return tex;
        }
    }

    private static RgbaImage Make(string name, int S) {
        var a = new float[S * S];
        // Seeded from the name, so a generator's scatter is fixed for a given name rather than
        // drawn fresh each call.
        var rnd = new Random(name.GetHashCode() & 0x7fffffff);
        float Rf() => (float)rnd.NextDouble();
        // Stamps an anti-aliased disc: coverage r - d + 0.5 is clamped to 0..1, so with r = 3 a
        // pixel at distance 3 gets 0.5. Overlaps take the maximum instead of summing, so alpha
        // never exceeds v.
        void Disc(float cx, float cy, float r, float v) {
            int x0 = (int)(cx - r - 1), x1 = (int)(cx + r + 1), y0 = (int)(cy - r - 1), y1 = (int)(cy + r + 1);
            for (int y = Math.Max(0, y0); y <= Math.Min(S - 1, y1); y++)
                for (int x = Math.Max(0, x0); x <= Math.Min(S - 1, x1); x++) {
                    float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    float cov = Math.Clamp(r - d + 0.5f, 0f, 1f);
                    a[x + y * S] = MathF.Max(a[x + y * S], cov * v);
                }
        }
        void Line(float x0, float y0, float x1, float y1, float w, float v) {
            float len = MathF.Max(MathF.Abs(x1 - x0), MathF.Abs(y1 - y0));
            // Places one disc per pixel along the longer axis; its radius tapers from 0.6·w at the
            // ends to w in the middle. A zero-length line still draws one disc, since len is
            // floored to 1 in the division.
            for (int i = 0; i <= len; i++) {
                float t = i / MathF.Max(len, 1);
                Disc(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t, w * (0.6f + 0.4f * MathF.Sin(t * 3.14f)), v);
            }
        }
        float center = S / 2f;
        switch (name) {
            case "Scratches":
                for (int i = 0; i < 26; i++) {
                    float ang = -0.4f + Rf() * 0.8f, len = S * (0.2f + Rf() * 0.5f);
                    float cx = center + (Rf() - 0.5f) * S * 0.7f, cy = center + (Rf() - 0.5f) * S * 0.7f;
                    Line(cx - MathF.Cos(ang) * len / 2, cy - MathF.Sin(ang) * len / 2, cx + MathF.Cos(ang) * len / 2, cy + MathF.Sin(ang) * len / 2, 0.8f + Rf() * 1.2f, 0.6f + Rf() * 0.4f);
                }
                break;
            case "Splatter":
                Disc(center, center, S * 0.18f, 1f);
                for (int i = 0; i < 70; i++) {
                    // Raising the random value to 1.6 biases droplets toward the central blob, and
                    // their radius shrinks as distance grows.
                    float ang = Rf() * MathF.PI * 2, dist = S * (0.12f + MathF.Pow(Rf(), 1.6f) * 0.36f);
                    Disc(center + MathF.Cos(ang) * dist, center + MathF.Sin(ang) * dist, S * (0.008f + Rf() * 0.04f) * (1f - dist / S), 1f);
                }
                break;
            case "Leak":
                Disc(center, S * 0.18f, S * 0.14f, 1f);
                for (int i = 0; i < 7; i++) {
                    float x = center + (Rf() - 0.5f) * S * 0.26f, len = S * (0.3f + Rf() * 0.5f), w = S * (0.01f + Rf() * 0.025f);
                    Line(x, S * 0.20f, x + (Rf() - 0.5f) * 6f, S * 0.20f + len, w, 1f);
                    Disc(x, S * 0.20f + len, w * 1.6f, 1f);
                }
                break;
            case "Grunge": {
                // noise blobs with a dissolving falloff toward the outer edge
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++) {
                        float n = Noise.Fbm(new System.Numerics.Vector3(x * 0.025f, y * 0.025f, 0.5f), 11);
                        float d = MathF.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                        // The noise is thresholded around 0.45 and sharpened ×4; the edge factor
                        // stays 1 up to two thirds of the radius and falls to 0 at the rim.
                        a[x + y * S] = Math.Clamp((n - 0.45f) * 4f, 0f, 1f) * Math.Clamp((1f - d) * 3f, 0f, 1f);
                    }
                break;
            }
            case "Dots":
                for (int i = 0; i < 120; i++) {
                    // The square root spreads dots evenly over the disc's area instead of crowding
                    // them at the centre.
                    float ang = Rf() * MathF.PI * 2, dist = MathF.Sqrt(Rf()) * center * 0.9f;
                    Disc(center + MathF.Cos(ang) * dist, center + MathF.Sin(ang) * dist, 1.5f + Rf() * 3.5f, 1f);
                }
                break;
            case "Square": {
                // Leaves an 8% hard-edged margin; at S = 256 columns and rows 21 through 235 are
                // filled.
                for (int y = 0; y < S; y++) for (int x = 0; x < S; x++) a[x + y * S] = (x > S * 0.08f && x < S * 0.92f && y > S * 0.08f && y < S * 0.92f) ? 1f : 0f;
                break;
            }
            case "Crack": {
                // Grows a crack in 6-pixel segments, turning up to ±0.35 rad per step and thinning
                // by 3% (never below 0.6). Each step has a 6% chance of a half-length side branch,
                // nested at most three levels deep.
                void Branch(float x0, float y0, float ang, float len, float w, int depth) {
                    const float step = 6f;
                    for (float done = 0f; done < len; done += step) {
                        float x1 = x0 + MathF.Cos(ang) * step, y1 = y0 + MathF.Sin(ang) * step;
                        Line(x0, y0, x1, y1, w, 1f);
                        x0 = x1; y0 = y1; ang += (Rf() - 0.5f) * 0.7f; w = MathF.Max(0.6f, w * 0.97f);
                        if (depth < 3 && Rf() < 0.06f) Branch(x0, y0, ang + (Rf() < 0.5f ? 0.8f : -0.8f), len * 0.5f, w * 0.7f, depth + 1);
                    }
                }
                // Three main cracks from the centre, roughly 2.1 rad apart plus a random offset.
                for (int i = 0; i < 3; i++) Branch(center, center, i * 2.1f + Rf(), S * 0.45f, 2.2f, 0);
                break;
            }
        }
        var o = new RgbaImage(S, S);
        // Expands the float mask into white RGBA, alpha scaled to 0..255.
        for (int i = 0; i < S * S; i++) { o.Pixels[i * 4] = o.Pixels[i * 4 + 1] = o.Pixels[i * 4 + 2] = 255; o.Pixels[i * 4 + 3] = (byte)Math.Clamp(a[i] * 255f, 0, 255); }
        return o;
    }
}
