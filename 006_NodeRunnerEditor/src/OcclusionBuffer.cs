/*
 * Keeps a conservative occlusion buffer that stores inverse clip-space W per pixel, where larger
 * means nearer and zero means no occluder. A frame starts with Begin, which sizes and clears the
 * buffer and one depth array per lane; lane 0 shares storage with pyramid level 0. Occluder
 * triangles are rasterized into a lane with max-depth writes. End merges all lanes into level 0
 * and builds a min-reduced pyramid. Only after End does IsHidden compare a sphere's nearest
 * inverse depth against the coarsest level that covers it in a few texels.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>A small conservative depth buffer using the camera's near plane as its depth reference.</summary>
public sealed class OcclusionBuffer
{
    public const int Width = 320;
    private const float NearDepth = 0.5f;
    /// <summary>
    /// Added slack, in pixels, to each row's column range so that triangles sharing an edge leave
    /// no cracks.
    /// </summary>
    private const float EdgeTolerance = 1.0e-3f;
    private static readonly int[] BoxIndices =
    [
        0, 1, 3, 0, 3, 2,
        4, 6, 7, 4, 7, 5,
        0, 4, 5, 0, 5, 1,
        2, 3, 7, 2, 7, 6,
        0, 2, 6, 0, 6, 4,
        1, 5, 7, 1, 7, 3
    ];

    /// <summary>
    /// Level-0 size in pixels; the height follows the aspect ratio given to Begin.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Depth pyramid: level 0 is full resolution, and each later level halves both sides, rounding
    /// up, until it is 1x1.
    /// </summary>
    private float[][] _levels = [];
    private Matrix4x4 _viewProjection;
    private Vector3 _camera;
    private bool _ready;
    /// <summary>
    /// One depth array per lane; entry 0 is the same array as _levels[0], so End only has to merge
    /// lanes 1 and up.
    /// </summary>
    private float[][] _laneDepth = [];
    /// <summary>
    /// Scratch space of 256 projected points per lane.
    /// </summary>
    private Vector4[][] _laneProjected = [];

    /// <summary>Faces of a box with outward triangle winding.</summary>
    public static (Vector3[] corners, int[] indices) BoxMesh(OccluderBox box)
    {
        var corners = box.Corners();
        var indices = (int[])BoxIndices.Clone();
        for (var i = 0; i < indices.Length; i += 3)
        {
            var a = corners[indices[i]];
            var b = corners[indices[i + 1]];
            var c = corners[indices[i + 2]];
            // If the face normal points toward the box centre, the last two indices are swapped,
            // so every face winds outward whatever order Corners returns.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3 - box.Center) < 0)
                (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
        }

        return (corners, indices);
    }

    /// <summary>Clears the buffer for a camera.</summary>
    public void Begin(Matrix4x4 viewProjection, Vector3 camera, float aspectRatio, int lanes = 1)
    {
        _viewProjection = viewProjection;
        _camera = camera;
        _width = Width;
        // For example, an aspect ratio of 16/9 gives 320/1.78 ≈ 180 rows; the lower bound of .1 on
        // the aspect keeps this from dividing by zero.
        _height = Math.Clamp((int)MathF.Round(Width / MathF.Max(aspectRatio, .1f)), 16, 640);
        if (_levels.Length == 0 || _levels[0].Length != _width * _height)
            _levels = AllocateLevels(_width, _height);

        lanes = Math.Max(lanes, 1);
        // Rebuilds the lanes when their count changes or when levels were reallocated, so lane 0
        // keeps pointing at the current level 0.
        if (_laneDepth.Length != lanes || _laneDepth[0] != _levels[0])
        {
            _laneDepth = new float[lanes][];
            _laneDepth[0] = _levels[0];
            for (var i = 1; i < lanes; i++)
                _laneDepth[i] = new float[_levels[0].Length];
            _laneProjected = Enumerable.Range(0, lanes).Select(_ => new Vector4[256]).ToArray();
        }

        // Zero inverse depth means infinitely far, so a cleared buffer hides nothing.
        foreach (var depth in _laneDepth)
            Array.Clear(depth);

        _ready = false;
    }

    /// <summary>Whether a bounding sphere is large enough on screen to be worth testing.</summary>
    public bool IsWorthDrawing(Vector3 center, float radius, float minPixels = 2)
    {
        var clip = Vector4.Transform(new Vector4(center, 1), _viewProjection);
        // The whole sphere lies in front of the near plane.
        if (clip.W + radius < NearDepth)
            return false;
        // The sphere straddles the near plane, so its screen size cannot be bounded and it is
        // kept.
        if (clip.W - radius <= NearDepth)
            return true;

        var halfSpan = 0f;
        foreach (var offset in new[] { new Vector3(radius, 0, 0), new Vector3(0, radius, 0), new Vector3(0, 0, radius) })
        {
            var edge = Vector4.Transform(new Vector4(center + offset, 1), _viewProjection);
            halfSpan = MathF.Max(halfSpan, MathF.Max(MathF.Abs(edge.X - clip.X), MathF.Abs(edge.Y - clip.Y)));
        }

        // Scales the span from the centre's depth up to the sphere's nearest depth, which enlarges
        // it to stay conservative.
        halfSpan *= clip.W / (clip.W - radius);

        // Frustum rejection with a 1.8x margin on the span, so spheres near the screen edges are
        // not culled too eagerly.
        if (clip.X - halfSpan * 1.8f > clip.W || clip.X + halfSpan * 1.8f < -clip.W ||
            clip.Y - halfSpan * 1.8f > clip.W || clip.Y + halfSpan * 1.8f < -clip.W)
            return false;

        // Converts the span to pixels: for example, halfSpan/W = .05 at a width of 320 gives 8
        // pixels, which passes the default of 2.
        return (halfSpan / clip.W) * .5f * _width >= minPixels;
    }

    /// <summary>Publishes the occluders rasterized for the camera.</summary>
    public void End()
    {
        var target = _levels[0];
        for (var lane = 1; lane < _laneDepth.Length; lane++)
        {
            var source = _laneDepth[lane];
            var i = 0;
            // The SIMD loop takes the per-pixel max, keeping the nearest occluder from any lane;
            // the scalar loop after it handles the leftover tail.
            for (; i + Vector<float>.Count <= target.Length; i += Vector<float>.Count)
                Vector.Max(new Vector<float>(target, i), new Vector<float>(source, i)).CopyTo(target, i);
            for (; i < target.Length; i++)
                target[i] = MathF.Max(target[i], source[i]);
        }

        BuildLevels();
        _ready = true;
    }

    /// <summary>Whether a sphere is behind an already-visible occluder.</summary>
    public bool IsHidden(Vector3 center, float radius)
    {
        // Before End has run, the pyramid may be stale, so nothing is reported hidden.
        if (!_ready)
            return false;

        var nearest = Vector4.Transform(new Vector4(center, 1), _viewProjection).W - radius;
        if (nearest <= NearDepth)
            return false;

        var left = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;

        // Projects the 8 corners of the sphere's bounding cube to get a screen rectangle that
        // encloses it; any corner at or behind the near plane gives up.
        for (var i = 0; i < 8; i++)
        {
            var offset = new Vector3((i & 1) == 0 ? -radius : radius, (i & 2) == 0 ? -radius : radius, (i & 4) == 0 ? -radius : radius);
            var clip = Vector4.Transform(new Vector4(center + offset, 1), _viewProjection);
            if (clip.W <= NearDepth)
                return false;

            var (x, y) = ToPixels(clip);
            left = MathF.Min(left, x);
            right = MathF.Max(right, x);
            top = MathF.Min(top, y);
            bottom = MathF.Max(bottom, y);
        }

        if (right < 0 || bottom < 0 || left >= _width || top >= _height)
            return false;

        var x0 = Math.Max((int)MathF.Floor(left), 0);
        var y0 = Math.Max((int)MathF.Floor(top), 0);
        var x1 = Math.Min((int)MathF.Floor(right), _width - 1);
        var y1 = Math.Min((int)MathF.Floor(bottom), _height - 1);

        // A large actor must not test all corresponding microscopic texels.
        var level = 0;
        // Example: columns 10..40 span 30, 15, 8, 4 and then 2 texels at levels 0 through 4, so
        // level 4 is used and each axis tests at most 4 texels.
        while (level + 1 < _levels.Length && (((x1 >> level) - (x0 >> level)) > 3 || ((y1 >> level) - (y0 >> level)) > 3))
            level++;

        var width = LevelSize(_width, level);
        var depth = _levels[level];
        // Since min-reduced texels hold the farthest occluder in their area, one texel no nearer
        // than the sphere's nearest point is enough to prove it may be visible.
        var farthest = 1 / nearest;
        for (var y = y0 >> level; y <= y1 >> level; y++)
            for (var x = x0 >> level; x <= x1 >> level; x++)
                if (depth[y * width + x] <= farthest)
                    return false;

        return true;
    }

    /// <summary>Rasterizes a projected triangle's inverse depth, keeping the nearest value per pixel.</summary>
    private void Rasterize(float[] depth, Vector4 a, Vector4 b, Vector4 c)
    {
        var (x0, y0) = ToPixels(a);
        var (x1, y1) = ToPixels(b);
        var (x2, y2) = ToPixels(c);
        // Twice the signed area; both windings work, because the barycentric coefficients below
        // divide by it.
        var area = (x1 - x0) * (y2 - y0) - (y1 - y0) * (x2 - x0);
        if (MathF.Abs(area) < 1.0e-6f)
            return;

        var inverse = 1 / area;
        var inverseW0 = 1 / a.W;
        var inverseW1 = 1 / b.W;
        var inverseW2 = 1 / c.W;
        // The d*, e* terms are the plane coefficients of the barycentric weights of a and b, as
        // weight = coefficient_x·x + coefficient_y·y + constant; the weight of c is 1 minus both,
        // which gives u, v, w.
        var du = (y1 - y2) * inverse;
        var dv = (x2 - x1) * inverse;
        var dw = (x1 * y2 - y1 * x2) * inverse;
        var eu = (y2 - y0) * inverse;
        var ev = (x0 - x2) * inverse;
        var ew = (x2 * y0 - y2 * x0) * inverse;
        var u = -du - eu;
        var v = -dv - ev;
        var w = 1 - dw - ew;
        // Inverse W interpolates linearly in screen space, so depth rises by a constant step per
        // column.
        var depthStep = du * inverseW0 + eu * inverseW1 + u * inverseW2;

        var firstRow = Math.Max((int)MathF.Floor(MathF.Min(y0, MathF.Min(y1, y2))), 0);
        var lastRow = Math.Min((int)MathF.Ceiling(MathF.Max(y0, MathF.Max(y1, y2))), _height - 1);
        const float EdgeEpsilon = EdgeTolerance;

        for (var y = firstRow; y <= lastRow; y++)
        {
            var sampleY = y + .5f;
            var v0 = dv * sampleY + dw;
            var v1 = ev * sampleY + ew;
            var v2 = v * sampleY + w;
            var first = float.NegativeInfinity;
            var end = float.PositiveInfinity;
            // Each weight must be non-negative; Bound narrows [first, end] to the x range where
            // the row lies inside the triangle.
            if (!Bound(du, v0, ref first, ref end) || !Bound(eu, v1, ref first, ref end) || !Bound(u, v2, ref first, ref end))
                continue;

            // Columns are sampled at pixel centres x + .5, so the interval is shifted before
            // rounding inward.
            var firstColumn = (int)MathF.Max(MathF.Ceiling(first - .5f - EdgeEpsilon), 0);
            var lastColumn = (int)MathF.Min(MathF.Floor(end - .5f + EdgeEpsilon), _width - 1);
            if (firstColumn > lastColumn)
                continue;

            var sampleX = firstColumn + .5f;
            var baseDepth = v0 * inverseW0 + v1 * inverseW1 + v2 * inverseW2 + depthStep * sampleX;
            var row = y * _width;
            for (var x = firstColumn; x <= lastColumn; x++)
            {
                // Keeps the larger inverse depth, that is, the nearer surface.
                if (baseDepth > depth[row + x]) depth[row + x] = baseDepth;
                baseDepth += depthStep;
            }
        }
    }

    private static bool Bound(float slope, float intercept, ref float first, ref float end)
    {
        // A positive slope gives a lower bound on x and a negative slope an upper bound; a flat
        // edge with a negative value rejects the whole row.
        if (slope > 1.0e-9f) first = MathF.Max(first, -intercept / slope);
        else if (slope < -1.0e-9f) end = MathF.Min(end, -intercept / slope);
        else if (intercept < 0) return false;
        return first <= end + .002f;
    }

    /// <summary>
    /// Maps NDC x from -1..1 to 0..width and flips y so that row 0 is the top.
    /// </summary>
    private (float x, float y) ToPixels(Vector4 clip) => ((clip.X / clip.W * .5f + .5f) * _width, (.5f - clip.Y / clip.W * .5f) * _height);

    private static bool OutsideView(ReadOnlySpan<Vector4> p)
    {
        // Outcode bits for near, +X, -X, +Y and -Y; ANDing across all points leaves a bit only if
        // every point is outside that same plane. An empty span keeps all 31 bits and counts as
        // outside.
        var clip = 31;
        foreach (var point in p)
            clip &= (point.W < NearDepth ? 1 : 0) | (point.X > point.W ? 2 : 0) | (point.X < -point.W ? 4 : 0) | (point.Y > point.W ? 8 : 0) | (point.Y < -point.W ? 16 : 0);
        return clip != 0;
    }

    /// <summary>
    /// Clips a closed polygon against W &gt;= NearDepth. Each input vertex can emit up to two
    /// outputs, and the count returned is zero when every vertex is behind.
    /// </summary>
    private static int ClipNear(ReadOnlySpan<Vector4> input, Span<Vector4> output)
    {
        var count = 0;
        for (var i = 0; i < input.Length; i++)
        {
            var current = input[i];
            var next = input[(i + 1) % input.Length];
            var currentInside = current.W >= NearDepth;
            var nextInside = next.W >= NearDepth;
            if (currentInside) output[count++] = current;
            if (currentInside != nextInside)
                output[count++] = Vector4.Lerp(current, next, (NearDepth - current.W) / (next.W - current.W));
        }

        return count;
    }

    /// <summary>
    /// Rounds up when dividing: for example, a height of 180 at level 3 gives (180 + 7) &gt;&gt; 3
    /// = 23.
    /// </summary>
    private static int LevelSize(int size, int level) => Math.Max((size + (1 << level) - 1) >> level, 1);

    private static float[][] AllocateLevels(int width, int height)
    {
        var levels = new List<float[]>();
        for (var level = 0; ; level++)
        {
            var levelWidth = LevelSize(width, level);
            var levelHeight = LevelSize(height, level);
            levels.Add(new float[levelWidth * levelHeight]);
            if (levelWidth == 1 && levelHeight == 1) break;
        }

        return [.. levels];
    }

    private void BuildLevels()
    {
        for (var level = 1; level < _levels.Length; level++)
        {
            var previous = _levels[level - 1];
            var current = _levels[level];
            var previousWidth = LevelSize(_width, level - 1);
            var previousHeight = LevelSize(_height, level - 1);
            var width = LevelSize(_width, level);
            var height = LevelSize(_height, level);

            for (var y = 0; y < height; y++)
            {
                var y0 = y * 2;
                // On odd sizes, the last coarse texel reuses the edge row or column instead of
                // reading past it.
                var y1 = Math.Min(y0 + 1, previousHeight - 1);
                for (var x = 0; x < width; x++)
                {
                    var x0 = x * 2;
                    var x1 = Math.Min(x0 + 1, previousWidth - 1);
                    // Taking the min keeps the farthest depth among the four children, so a coarse
                    // texel never claims more occlusion than its finest texels.
                    current[y * width + x] = MathF.Min(
                        MathF.Min(previous[y0 * previousWidth + x0], previous[y0 * previousWidth + x1]),
                        MathF.Min(previous[y1 * previousWidth + x0], previous[y1 * previousWidth + x1]));
                }
            }
        }
    }
}
