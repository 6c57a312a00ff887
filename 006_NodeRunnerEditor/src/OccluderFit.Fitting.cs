/*
 * Fits occluder boxes to an entity from the collision triangles placed around it, using the
 * model's triangles when the placed collision has no walls and the archetype bounds when there is
 * neither. Fit keeps whole triangles inside the entity's box and sorts them into walls and flats.
 * It rotates them into a frame aligned with the dominant wall direction and hands them to Grid.
 * Grid rasterises walls, wall feet and flat heights onto a plan grid and marks enclosed cells by
 * counting compass rays that meet a wall. It then stacks up to three largest-rectangle boxes per
 * connected region between the wall foot and the flats above. Boxes are finally cut vertically
 * around short keep-out hulls.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Fits occluder boxes to placed collision. Walls and flats are rasterised onto a plan grid in a
/// frame aligned with the dominant wall direction; a cell is interior when walls lie on most of
/// its compass directions, and each interior region yields up to a few stacked boxes between the
/// wall foot and the roof.
/// </summary>
public static class OccluderFit
{
    /// <summary>
    /// Shared margin in metres: triangles are captured within the entity box grown by it, fitted
    /// boxes are shrunk by it, and the grid's 0.6 padding equals twice it.
    /// </summary>
    public const float Inset = 0.3f;
    public const float MinWallTop = 2.5f;
    public const float MinSide = 3.0f;
    public const float MinFloorArea = 25f;
    /// <summary>
    /// Enforced both while stacking levels and again while cutting around hulls.
    /// </summary>
    public const int MaxBoxesPerObject = 8;

    /// <summary>A cell is interior when walls lie on at least this many of its eight compass
    /// directions.</summary>
    public const int MinWallDirections = 7;
    /// <summary>
    /// A cell carries a further level only if its flat lies at least this far above the top of the
    /// box below.
    /// </summary>
    public const float MinLevelRise = 3.0f;
    public const int MaxLevels = 3;
    public const float TallInteriorShare = 0.5f;
    public const float InteriorMargin = 0.5f; // metres kept clear below and above a hull
    public const float MinPieceHeight = 3.0f; // a wall piece shorter than this occludes nothing worth the draw call
    /// <summary>
    /// Triangles whose unit normal has an absolute Z below this are walls; between this and
    /// FlatNormal they are slopes and are dropped.
    /// </summary>
    const float VerticalNormal = 0.3f;
    /// <summary>
    /// An absolute normal Z at or above this makes a flat, which supplies roof heights.
    /// </summary>
    const float FlatNormal = 0.8f;
    const float PreferredCell = 0.5f;
    /// <summary>
    /// Caps grid resolution: the cell grows beyond PreferredCell once the footprint would need more
    /// than this many cells per side.
    /// </summary>
    const int MaxCells = 400;
    const float MinRoofHeight = 2f;
    const float FootShare = 0.1f; // the foot is the 10th-percentile wall it covers
    const float RoofShare = 0.05f; // and the roof the 5th-percentile cap over the rectangle

    /// <summary>
    /// Returns null only for a missing or zero-size archetype, or when the bounds fallback box is
    /// too small; otherwise the result's source records whether boxes came from faces or the
    /// bounds, or found no closed space. Model triangles are taken as already in world space.
    /// </summary>
    public static OccluderFitResult? Fit(
        MapEntity entity,
        Archetype archetype,
        IReadOnlyList<PlacedCollision>? collisions = null,
        IReadOnlyList<Vector3>? model = null,
        IReadOnlyList<(Vector3 Min, Vector3 Max)>? keepOut = null)
    {
        if (archetype == null || archetype.BoundsMin == archetype.BoundsMax) return null;

        // This first frame follows the entity's X axis and only decides which triangles lie
        // inside; it is rebuilt below once the wall angle is known.
        var frame = new Frame(entity, archetype);
        var modelIn = model is { Count: >= 3 } ? InBox(model, Matrix4x4.Identity, frame) : null;

        var placedIn = new List<Vector3>();
        foreach (var (mesh, meshToWorld) in collisions ?? [])
            placedIn.AddRange(InBox(mesh, meshToWorld, frame));

        var (walls, flats) = Classify(placedIn, frame);
        var (modelWalls, modelFlats) = modelIn != null
            ? Classify(modelIn, frame)
            : ([], []);

        // With no placed walls and no model at all, the archetype bounds shrunk by Inset become
        // the single box.
        if (walls.Count == 0 && modelIn == null)
        {
            var box = ModelBox(frame);
            return box == null
                ? null
                : new OccluderFitResult(OccluderFitSource.Model, [box]);
        }

        // Placed collision walls take priority; model walls are used only when the placed
        // collision yields none.
        var primary = walls.Count > 0;
        if (!primary) (walls, flats) = (modelWalls, modelFlats);
        if (walls.Count == 0)
            return new OccluderFitResult(OccluderFitSource.NoClosedSpace, []);

        // Model walls, when present, choose the angle even when placed walls drive the fit. The
        // new frame also recomputes Min and Max for the new rotation, so the grid footprint
        // matches it.
        frame = new Frame(entity, archetype, WallAngle(modelWalls.Count > 0 ? modelWalls : walls, frame.Angle));
        // ToFrame rewrites the lists in place; from here on all points are in frame coordinates
        // with Z unchanged.
        ToFrame(walls, frame);
        ToFrame(flats, frame);
        List<Vector3>? modelInFrame = null;
        // The model becomes the ownership mask only when placed walls drive the fit; when the
        // model supplied the walls itself there is no mask.
        if (primary && modelIn != null)
        {
            modelInFrame = modelIn;
            ToFrame(modelInFrame, frame);
        }

        var boxes = new Grid(frame, walls, flats, modelInFrame).Boxes(keepOut ?? []);
        return new OccluderFitResult(
            boxes.Count > 0 ? OccluderFitSource.Faces : OccluderFitSource.NoClosedSpace, boxes);
    }

    static void ToFrame(List<Vector3> points, Frame frame)
    {
        for (var i = 0; i < points.Count; ++i) points[i] = frame.ToFrame(points[i]);
    }

    static OccluderBox? ModelBox(Frame frame) => frame.Box(
        frame.Min + new Vector3(Inset),
        frame.Max - new Vector3(Inset));

    /// <summary>
    /// Flattens an indexed mesh into world-space vertex triples, keeping only triangles wholly
    /// inside the entity's box.
    /// </summary>
    static List<Vector3> InBox(CollisionMesh mesh, Matrix4x4 meshToWorld, Frame frame)
    {
        var points = new List<Vector3>();
        for (var t = 0; t < mesh.TriangleCount; ++t)
            AddIfInside(points, frame,
                Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3]], meshToWorld),
                Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3 + 1]], meshToWorld),
                Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3 + 2]], meshToWorld));
        return points;
    }

    /// <summary>
    /// Same for an unindexed list of triples; one or two trailing vertices that cannot form a
    /// triangle are ignored.
    /// </summary>
    static List<Vector3> InBox(IReadOnlyList<Vector3> triangles, Matrix4x4 toWorld, Frame frame)
    {
        var points = new List<Vector3>();
        for (var t = 0; t + 2 < triangles.Count; t += 3)
            AddIfInside(points, frame,
                Vector3.Transform(triangles[t], toWorld),
                Vector3.Transform(triangles[t + 1], toWorld),
                Vector3.Transform(triangles[t + 2], toWorld));
        return points;
    }

    /// <summary>Whole triangles only — clipping would trace window frames and grids.</summary>
    static void AddIfInside(List<Vector3> points, Frame frame, Vector3 a, Vector3 b, Vector3 c)
    {
        // A triangle with any vertex outside the frame box grown by Inset is dropped; the stored
        // vertices are the world-space ones, not the frame ones.
        var min = frame.Min - new Vector3(Inset);
        var max = frame.Max + new Vector3(Inset);
        for (var i = 0; i < 3; ++i)
        {
            var p = frame.ToFrame((i == 0 ? a : i == 1 ? b : c));
            if (p.X < min.X || p.Y < min.Y || p.Z < min.Z ||
                p.X > max.X || p.Y > max.Y || p.Z > max.Z) return;
        }

        points.Add(a);
        points.Add(b);
        points.Add(c);
    }

    /// <summary>Walls — vertical faces reaching the object's real height, possibly
    /// transformed off-axis in world space — and flats, which become the footprint and the roof.</summary>
    static (List<Vector3> Walls, List<Vector3> Flats) Classify(
        List<Vector3> triangles, Frame frame)
    {
        var walls = new List<Vector3>();
        var flats = new List<Vector3>();
        for (var t = 0; t + 2 < triangles.Count; t += 3)
        {
            var a = triangles[t];
            var b = triangles[t + 1];
            var c = triangles[t + 2];
            // The cross product points along the face normal and its length is twice the area, so
            // slivers below 0.0001 are skipped before dividing by it.
            var cross = Vector3.Cross(b - a, c - a);
            var length = cross.Length();
            if (length < 0.0001f) continue;
            // This is the absolute cosine between normal and Z: 1 for a floor, 0 for a wall. A
            // face tilted 45 degrees gives about 0.71, between the thresholds, so it is treated as
            // a slope and dropped.
            var vertical = MathF.Abs(cross.Z / length);
            if (vertical >= FlatNormal)
            {
                flats.Add(a);
                flats.Add(b);
                flats.Add(c);
                continue;
            }
            if (vertical >= VerticalNormal) continue;
            // A wall is kept only when some vertex reaches MinWallTop above the bottom of the
            // frame box, so low faces are ignored; Z is the same in world and frame coordinates.
            if (MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) < frame.Min.Z + MinWallTop) continue;
            walls.Add(a);
            walls.Add(b);
            walls.Add(c);
        }
        return (walls, flats);
    }

    /// <summary>Wall normals into a 90-bin histogram of degrees modulo a quarter turn; the densest
    /// five degrees name the wall direction, snapped to the quarter turn nearest the object's
    /// own angle.</summary>
    static float WallAngle(List<Vector3> walls, float objectAngle)
    {
        var bins = new float[90];
        for (var t = 0; t < walls.Count; t += 3)
        {
            var cross = Vector3.Cross(walls[t + 1] - walls[t], walls[t + 2] - walls[t]);
            // Atan2 gives degrees in (-180, 180]; the double modulo folds that into [0, 90) so
            // walls facing any of four perpendicular directions share a bin, e.g. -100 becomes -10
            // and then 80.
            var angle = (MathF.Atan2(cross.Y, cross.X) * 180f / MathF.PI % 90f + 90f) % 90f;
            // Each face votes with the horizontal length of its unnormalised normal, so larger
            // walls weigh more; the extra modulo keeps a value rounding up to 90 in range.
            bins[(int)MathF.Floor(angle) % 90] += new Vector2(cross.X, cross.Y).Length();
        }

        var peak = 0;
        var best = -1f;
        // Sums a circular five-bin window, wrapping 89 back to 0; ties keep the first peak found
        // because the comparison is strict.
        for (var a = 0; a < 90; ++a)
        {
            var sum = 0f;
            for (var k = -2; k <= 2; ++k) sum += bins[(a + k + 90) % 90];
            if (sum > best)
            {
                best = sum;
                peak = a;
            }
        }
        var weighted = 0f;
        var total = 0f;
        // Refines the peak to the vote-weighted mean of the window's bin centres; centres are not
        // wrapped, so next to 0 the mean may fall slightly below 0, which is still a valid angle.
        for (var k = -2; k <= 2; ++k)
        {
            var value = bins[(peak + k + 90) % 90];
            weighted += (peak + k + 0.5f) * value;
            total += value;
        }
        // With no votes the centre of the peak bin is used.
        var wall = (total > 0 ? weighted / total : peak + 0.5f) * MathF.PI / 180f;
        const float step = MathF.PI / 2f;
        // Chooses, among the wall angle's quarter-turn rotations, the one nearest the object's
        // angle: a wall at 10 degrees and an object at 95 give round(85 / 90) = 1, so 100 degrees.
        return wall + MathF.Round((objectAngle - wall) / step) * step;
    }

    /// <summary>An object-local orthonormal frame: rotation about Z only, so walls stay
    /// vertical and the foot a flat rectangle.</summary>
    sealed class Frame
    {
        public readonly float Angle;
        public readonly float Cos;
        public readonly float Sin;
        /// <summary>
        /// Min and Max start inverted so the first corner sets both.
        /// </summary>
        public readonly Vector3 Min = new(float.MaxValue);
        public readonly Vector3 Max = new(float.MinValue);

        public Frame(MapEntity entity, Archetype archetype, float? angle = null)
        {
            var toWorld = entity.Transform;
            var x = Vector3.TransformNormal(Vector3.UnitX, toWorld);
            Angle = angle ?? MathF.Atan2(x.Y, x.X);
            Cos = MathF.Cos(Angle);
            Sin = MathF.Sin(Angle);
            // Takes the frame-aligned bounds of the eight archetype corners placed in the world,
            // so the box encloses the object even when the frame angle differs from its own.
            for (var i = 0; i < 8; ++i)
            {
                var local = new Vector3(
                    (i & 1) != 0 ? archetype.BoundsMax.X : archetype.BoundsMin.X,
                    (i & 2) != 0 ? archetype.BoundsMax.Y : archetype.BoundsMin.Y,
                    (i & 4) != 0 ? archetype.BoundsMax.Z : archetype.BoundsMin.Z);
                var p = ToFrame(Vector3.Transform(local, toWorld));
                Min = Vector3.Min(Min, p);
                Max = Vector3.Max(Max, p);
            }
        }

        /// <summary>
        /// Rotates by minus Angle about Z with no translation, so frame coordinates are turned
        /// world coordinates; ToWorld is the inverse in plan.
        /// </summary>
        public Vector3 ToFrame(Vector3 w) => new(
            w.X * Cos + w.Y * Sin,
            -w.X * Sin + w.Y * Cos,
            w.Z);

        public Vector2 ToWorld(Vector2 f) => new(f.X * Cos - f.Y * Sin, f.X * Sin + f.Y * Cos);

        public OccluderBox? Box(Vector3 min, Vector3 max)
        {
            var size = max - min;
            // Rejects boxes under a metre tall or half a metre across in plan; the centre is
            // turned back to world while the size stays along frame axes, matched by passing
            // Angle.
            if (size.Z < 1f || size.X < 0.5f || size.Y < 0.5f) return null;
            var centre = (min + max) / 2;
            var world = new Vector3(centre.X * Cos - centre.Y * Sin, centre.X * Sin + centre.Y * Cos, centre.Z);
            return new OccluderBox(0, world, size, Angle).Quantized();
        }
    }

    /// <summary>A plan grid in the fitted frame, starting one cell and the inset outside the
    /// footprint's corner.</summary>
    sealed class Grid
    {
        readonly Frame _frame;
        /// <summary>
        /// Edge length in metres of each square cell.
        /// </summary>
        readonly float _cell;
        readonly Vector2 _origin; // frame corner of cell (0,0)
        readonly int _width;
        readonly int _height;
        /// <summary>
        /// True where any wall triangle's plan projection was sampled.
        /// </summary>
        readonly bool[] _wall;
        readonly float[] _wallBottom; // lowest wall end over the cell
        readonly float[] _roof; // tallest flat over this cell, or NaN
        readonly bool[]? _owned; // what this entity's own walls reach, or null for a model

        public Grid(Frame frame, List<Vector3> walls, List<Vector3> flats, List<Vector3>? owner)
        {
            _frame = frame;
            // Span is the larger extent plus twice Inset; the cell grows past 0.5 m only beyond
            // 200 m of span, e.g. a 300 m extent gives 300.6 / 400, about 0.75 m.
            var span = MathF.Max(frame.Max.X - frame.Min.X, frame.Max.Y - frame.Min.Y) + 0.6f;
            _cell = MathF.Max(PreferredCell, span / MaxCells);
            _origin = new Vector2(frame.Min.X - Inset - _cell, frame.Min.Y - Inset - _cell);
            // Adds one cell beyond the padded extent on each side: a 10 m extent with 0.5 m cells
            // gives ceil(10.6 / 0.5) + 2 = 24 columns.
            _width = (int)MathF.Ceiling((frame.Max.X - frame.Min.X + 0.6f) / _cell) + 2;
            _height = (int)MathF.Ceiling((frame.Max.Y - frame.Min.Y + 0.6f) / _cell) + 2;
            _wall = new bool[_width * _height];
            _wallBottom = new float[_width * _height];
            _roof = new float[_width * _height];
            Array.Fill(_roof, float.NaN);

            for (var t = 0; t < walls.Count; t += 3)
            {
                // A cell under several wall triangles keeps the lowest of their bottoms.
                var bottom = MathF.Min(walls[t].Z, MathF.Min(walls[t + 1].Z, walls[t + 2].Z));
                Rasterize(walls[t], walls[t + 1], walls[t + 2], i =>
                {
                    _wallBottom[i] = _wall[i] ? MathF.Min(_wallBottom[i], bottom) : bottom;
                    _wall[i] = true;
                });
            }

            for (var t = 0; t < flats.Count; t += 3)
            {
                // A flat's height is the mean of its vertices, and a cell keeps the highest flat
                // over it.
                var z = (flats[t].Z + flats[t + 1].Z + flats[t + 2].Z) / 3f;
                Rasterize(flats[t], flats[t + 1], flats[t + 2],
                    i => _roof[i] = float.IsNaN(_roof[i]) ? z : MathF.Max(_roof[i], z));
            }

            if (owner != null)
            {
                // Cells the model's own walls cover or enclose, grown by one cell; interior
                // outside them belongs to other geometry.
                var covered = new bool[_wall.Length];
                // Every model triangle marks coverage, flats as well as walls.
                for (var t = 0; t + 2 < owner.Count; t += 3)
                    Rasterize(owner[t], owner[t + 1], owner[t + 2], i => covered[i] = true);
                var directions = WallDirections(covered);
                for (var i = 0; i < covered.Length; ++i) covered[i] |= directions[i] >= MinWallDirections;
                _owned = Dilate(covered, 1);
            }
        }

        /// <summary>Interior is one rule — cells enclosed by walls on most compass directions.</summary>
        public List<OccluderBox> Boxes(IReadOnlyList<(Vector3 Min, Vector3 Max)> keepOut)
        {
            // Marks cells with at least seven of eight rays meeting a wall, then closes that set:
            // a one-cell dilation followed by a one-cell erosion, written as dilating the inverse,
            // fills narrow gaps and holes without growing the outline.
            var directions = WallDirections(_wall);
            var blocked = new bool[_wall.Length];
            for (var i = 0; i < blocked.Length; ++i) blocked[i] = directions[i] >= MinWallDirections;
            var interior = Invert(Dilate(Invert(Dilate(blocked, 1)), 1));
            if (_owned != null)
                for (var i = 0; i < interior.Length; ++i) interior[i] &= _owned[i];

            // The object's height in the frame, used to judge how much of it a hull spans.
            var storey = _frame.Max.Z - _frame.Min.Z;
            var hulls = new List<(Vector3, Vector3)>();
            foreach (var (min, max) in keepOut)
            {
                // Hulls wholly above or below the object are ignored.
                if (max.Z < _frame.Min.Z || min.Z > _frame.Max.Z) continue;
                // A hull covering less than half the object's height is cut around later;
                // a taller one takes the cells under it out of the interior.
                if (MathF.Min(max.Z, _frame.Max.Z) - MathF.Max(min.Z, _frame.Min.Z) < InteriorMargin * storey)
                    hulls.Add((min, max));
                else
                    for (var i = 0; i < interior.Length; ++i)
                    {
                        // Cell centre taken to world plan; a cell within one cell of the hull's
                        // world-aligned plan bounds leaves the interior.
                        var w = _frame.ToWorld(_origin + new Vector2(i % _width + 0.5f, i / _width + 0.5f) * _cell);
                        if (w.X >= min.X - _cell && w.Y >= min.Y - _cell &&
                            w.X <= max.X + _cell && w.Y <= max.Y + _cell)
                            interior[i] = false;
                    }
            }

            var seen = new bool[_wall.Length];
            var components = new List<List<int>>();
            // Regions are four-connected and sorted largest first, so the area break below also
            // skips every later, smaller region.
            for (var i = 0; i < seen.Length; ++i)
                if (interior[i] && !seen[i]) components.Add(Fill(i, interior, seen));
            components.Sort((a, b) => b.Count.CompareTo(a.Count));

            var boxes = new List<OccluderBox>();
            foreach (var indices in components)
            {
                if (boxes.Count >= MaxBoxesPerObject) break;
                if (indices.Count * _cell * _cell < MinFloorArea) break;
                // Starts as this region and is narrowed after each level to the cells that can
                // carry another.
                var open = new bool[_wall.Length];
                foreach (var i in indices) open[i] = true;
                float? feet = null;
                for (var level = 0; level < MaxLevels && boxes.Count < MaxBoxesPerObject; ++level)
                {
                    // A level needs a rectangle at least MinSide on each side and MinFloorArea in
                    // area: 6 by 10 cells of 0.5 m is 3 by 5 m, 15 square metres, and ends the
                    // stack.
                    var (x0, y0, x1, y1) = LargestRectangle(open);
                    if (x1 < x0 || (x1 - x0 + 1) * _cell < MinSide || (y1 - y0 + 1) * _cell < MinSide ||
                        (x1 - x0 + 1) * (y1 - y0 + 1) * _cell * _cell < MinFloorArea) break;
                    // The first level stands on the wall's foot; a level above stands on the
                    // top of the one below.
                    var bottom = feet ?? (WallFoot(x0, y0, x1, y1) is { } foot
                        ? MathF.Max(foot, _frame.Min.Z)
                        : (float?)null);
                    // No wall cells near the rectangle means no foot, so the region yields no
                    // further box.
                    if (bottom is not { } under) break;
                    var top = Roof(x0, y0, x1, y1, under);
                    if (top is not { } over) break;
                    var collisionTop = MathF.Min(over, _frame.Max.Z);
                    // Less than 1.6 m between foot and capped top ends the stack.
                    if (collisionTop - under < 1.6f) break;
                    var floor = _origin + new Vector2(x0, y0) * _cell;
                    var ceiling = _origin + new Vector2(x1 + 1, y1 + 1) * _cell;
                    // Only the first level is lifted by Inset off the foot; higher levels start at
                    // the previous top, which already lost Inset.
                    var box = _frame.Box(
                        new Vector3(floor, level == 0 ? under + Inset : under),
                        new Vector3(ceiling, collisionTop - Inset));
                    if (box != null) boxes.Add(box);
                    feet = collisionTop - Inset;
                    // Only cells whose roof rises a storey above this box's top can carry
                    // the next level.
                    var below = 0;
                    for (var i = 0; i < open.Length; ++i)
                    {
                        // NaN fails the test; with a top of 4 m a cell whose flat is at 8 m stays
                        // open while one at 6 m closes. Cells outside this level's rectangle are
                        // narrowed the same way.
                        open[i] &= !float.IsNaN(_roof[i]) && _roof[i] >= collisionTop + MinLevelRise;
                        if (open[i]) ++below;
                    }
                    if (below * _cell * _cell < MinFloorArea) break;
                }
            }
            return hulls.Count == 0 ? boxes : CutAround(boxes, hulls);
        }

        /// <summary>Splits each box around the hulls it overlaps in plan: the band from half a
        /// metre below to half a metre above a hull is cut out, and pieces left under three
        /// metres high are dropped as not worth the occluder.</summary>
        static List<OccluderBox> CutAround(List<OccluderBox> boxes, List<(Vector3 Min, Vector3 Max)> interiors)
        {
            var pieces = new List<OccluderBox>();
            foreach (var box in boxes)
            {
                // A box may be rotated, so its world-aligned bounds come from its corners, and the
                // plan overlap test uses those bounds.
                var corners = box.Corners();
                var min = corners.Aggregate(Vector3.Min);
                var max = corners.Aggregate(Vector3.Max);
                var bands = new List<(float Bottom, float Top)> { (min.Z, max.Z) };
                foreach (var (hMin, hMax) in interiors)
                {
                    if (hMin.X > max.X || hMax.X < min.X || hMin.Y > max.Y || hMax.Y < min.Y) continue;
                    var cutBottom = hMin.Z - InteriorMargin;
                    var cutTop = hMax.Z + InteriorMargin;
                    // Bands untouched by the cut pass through; a cut one splits into the parts
                    // below and above it. A box spanning 0 to 10 m with a hull at 4 to 5 m is cut
                    // from 3.5 to 5.5, leaving 0 to 3.5 and 5.5 to 10; a hull at 1 to 2 m leaves
                    // only 2.5 to 10, as 0 to 0.5 is too short.
                    bands = bands.SelectMany(p =>
                    {
                        if (cutTop <= p.Bottom || cutBottom >= p.Top) return new[] { p };
                        return new[] { (p.Bottom, MathF.Min(p.Top, cutBottom)), (MathF.Max(p.Bottom, cutTop), p.Top) }
                            .Where(q => q.Item2 - q.Item1 >= MinPieceHeight).ToArray();
                    }).ToList();
                }
                foreach (var (bottom, top) in bands)
                {
                    // Stops as soon as the total reaches MaxBoxesPerObject, even mid-box.
                    if (pieces.Count >= MaxBoxesPerObject) return pieces;
                    // Each band keeps the box's plan centre, plan size and angle; only the
                    // vertical centre and height change.
                    pieces.Add((box with { Center = box.Center with { Z = (bottom + top) / 2 }, Size = box.Size with { Z = top - bottom } }).Quantized());
                }
            }
            return pieces;
        }

        /// <summary>The 10th-percentile wall bottom over the rectangle and three cells around it.</summary>
        float? WallFoot(int x0, int y0, int x1, int y1)
        {
            var bottoms = new List<float>();
            // The window is clamped to the grid.
            for (var y = Math.Max(0, y0 - 3); y <= Math.Min(_height - 1, y1 + 3); ++y)
                for (var x = Math.Max(0, x0 - 3); x <= Math.Min(_width - 1, x1 + 3); ++x)
                    if (_wall[y * _width + x]) bottoms.Add(_wallBottom[y * _width + x]);
            if (bottoms.Count == 0) return null;
            bottoms.Sort();
            // Index floor(count * 0.1): 25 wall cells give index 2, the third lowest bottom, so a
            // few stray low triangles do not drag the foot down.
            return bottoms[(int)(bottoms.Count * FootShare)];
        }

        /// <summary>At least half the cells must be capped by a flat two metres or more above
        /// the bottom; the roof is the 5th-percentile such cap.</summary>
        float? Roof(int x0, int y0, int x1, int y1, float bottom)
        {
            var tops = new List<float>();
            var covered = 0;
            for (var y = y0; y <= y1; ++y)
                for (var x = x0; x <= x1; ++x)
                {
                    ++covered;
                    var top = _roof[y * _width + x];
                    // NaN compares false, so cells with no flat count as uncapped.
                    if (top >= bottom + MinRoofHeight) tops.Add(top);
                }
            // Integer half, so a 40-cell rectangle needs 20 caps; of 40 caps the index floor(40 *
            // 0.05) = 2 picks the third lowest.
            if (tops.Count < covered / 2) return null;
            tops.Sort();
            return tops[(int)(tops.Count * RoofShare)];
        }

        /// <summary>Samples each triangle at half-cell spacing and marks every cell a sample
        /// falls in.</summary>
        void Rasterize(Vector3 a, Vector3 b, Vector3 c, Action<int> mark)
        {
            var pa = new Vector2(a.X, a.Y);
            var pb = new Vector2(b.X, b.Y);
            var pc = new Vector2(c.X, c.Y);
            var longest = MathF.Max(Vector2.Distance(pa, pb), MathF.Max(Vector2.Distance(pb, pc), Vector2.Distance(pc, pa)));
            // Steps at half a cell along the longest plan edge: a 2 m edge with 0.5 m cells gives
            // 8 steps and 45 samples. A vertical wall projects to a segment in plan, which the
            // samples still trace.
            var steps = Math.Max(1, (int)MathF.Ceiling(longest / (_cell * 0.5f)));
            var last = -1;
            for (var i = 0; i <= steps; ++i)
                for (var k = 0; k <= steps - i; ++k)
                {
                    // With i + k never above steps, the samples cover the vertices, the edges and
                    // the inside of the triangle.
                    var p = pa + (pb - pa) * ((float)i / steps) + (pc - pa) * ((float)k / steps);
                    var x = (int)((p.X - _origin.X) / _cell);
                    var y = (int)((p.Y - _origin.Y) / _cell);
                    if (x < 0 || y < 0 || x >= _width || y >= _height) continue;
                    var index = y * _width + x;
                    // Only immediate repeats are skipped; a cell can still be marked again later,
                    // which the callers tolerate because they take minima, maxima or set true.
                    if (index != last) mark(index);
                    last = index;
                }
        }

        /// <summary>How many of the eight compass rays from each cell reach a wall cell.</summary>
        byte[] WallDirections(bool[] wall)
        {
            var sums = new byte[wall.Length];
            var blocked = new bool[wall.Length];
            // For each direction the sweep visits the neighbour one step along the ray first; a
            // cell is blocked when that neighbour is a wall or itself blocked, so blocked means
            // the ray meets a wall before leaving the grid. The cell itself never counts, and
            // blocked is reused because each pass overwrites a cell before reading it.
            for (var dy = -1; dy <= 1; ++dy)
                for (var dx = -1; dx <= 1; ++dx)
                {
                    if (dx == 0 && dy == 0) continue;
                    for (var ys = 0; ys < _height; ++ys)
                    {
                        var y = dy > 0 ? _height - 1 - ys : ys;
                        for (var xs = 0; xs < _width; ++xs)
                        {
                            var x = dx > 0 ? _width - 1 - xs : xs;
                            var nx = x + dx;
                            var ny = y + dy;
                            var hit = false;
                            if (nx >= 0 && ny >= 0 && nx < _width && ny < _height)
                            {
                                var previous = ny * _width + nx;
                                hit = wall[previous] || blocked[previous];
                            }
                            blocked[y * _width + x] = hit;
                            if (hit) sums[y * _width + x]++;
                        }
                    }
                }
            return sums;
        }

        /// <summary>
        /// Square dilation by r cells, as a row pass then a column pass: a cell is set when the
        /// nearest set cell left or right, then above or below in the row result, lies within r.
        /// The 2^30 starting values mean no set cell yet and keep the differences from overflowing.
        /// </summary>
        bool[] Dilate(bool[] grid, int r)
        {
            var rows = new bool[grid.Length];
            for (var y = 0; y < _height; ++y)
            {
                var left = -(1 << 30);
                for (var x = 0; x < _width; ++x)
                {
                    if (grid[y * _width + x]) left = x;
                    rows[y * _width + x] = x - left <= r;
                }
                var right = (1 << 30) - 1;
                for (var x = _width - 1; x >= 0; --x)
                {
                    if (grid[y * _width + x]) right = x;
                    rows[y * _width + x] |= right - x <= r;
                }
            }
            var result = new bool[grid.Length];
            for (var x = 0; x < _width; ++x)
            {
                var above = -(1 << 30);
                for (var y = 0; y < _height; ++y)
                {
                    if (rows[y * _width + x]) above = y;
                    result[y * _width + x] = y - above <= r;
                }
                var below = (1 << 30) - 1;
                for (var y = _height - 1; y >= 0; --y)
                {
                    if (rows[y * _width + x]) below = y;
                    result[y * _width + x] |= below - y <= r;
                }
            }
            return result;
        }

        static bool[] Invert(bool[] grid)
        {
            var result = new bool[grid.Length];
            for (var i = 0; i < grid.Length; ++i) result[i] = !grid[i];
            return result;
        }

        /// <summary>Iterative, so a large floor plate cannot exhaust the thread stack.</summary>
        List<int> Fill(int start, bool[] open, bool[] done)
        {
            // Cells may be pushed more than once; the check on pop skips repeats and cells outside
            // the mask.
            var indices = new List<int>();
            var stack = new Stack<int>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                if (!open[index] || done[index]) continue;
                done[index] = true;
                indices.Add(index);
                var x = index % _width;
                var y = index / _width;
                if (x > 0) stack.Push(index - 1);
                if (x < _width - 1) stack.Push(index + 1);
                if (y > 0) stack.Push(index - _width);
                if (y < _height - 1) stack.Push(index + _width);
            }
            return indices;
        }

        /// <summary>O(w*h) largest rectangle of open cells via the largest-histogram stack:
        /// within a maximal rectangle the min height is constant, so popping a bar considers
        /// every width it could anchor exactly once.</summary>
        (int X0, int Y0, int X1, int Y1) LargestRectangle(bool[] mask)
        {
            // height[x] counts consecutive open cells ending at the current row in column x, so
            // each row becomes a histogram.
            var height = new int[_width];
            var stack = new Stack<int>();
            var best = 0L;
            var bestBox = (X0: 0, Y0: 0, X1: -1, Y1: -1);
            for (var y = 0; y < _height; ++y)
            {
                for (var x = 0; x < _width; ++x)
                    height[x] = mask[y * _width + x] ? height[x] + 1 : 0;
                stack.Clear();
                for (var x = 0; x <= _width; ++x)
                {
                    // x equal to _width acts as a zero-height bar that flushes the stack at the
                    // row's end.
                    var h = x < _width ? height[x] : 0;
                    while (stack.Count > 0 && height[stack.Peek()] >= h)
                    {
                        var top = stack.Pop();
                        // The stack holds strictly rising heights, so the bar beneath the popped
                        // one bounds it on the left and x on the right. With heights 2, 3, 1, at x
                        // = 2 the 3 pops with area 3, then the 2 with area 4 over columns 0 and 1.
                        var left = stack.Count > 0 ? stack.Peek() + 1 : 0;
                        var area = (long)height[top] * (x - left);
                        if (area > best)
                        {
                            best = area;
                            bestBox = (left, y - height[top] + 1, x - 1, y);
                        }
                    }
                    stack.Push(x);
                }
            }
            // Stays at (0, 0, -1, -1) when no cell is open, which Boxes detects through x1 < x0.
            return bestBox;
        }
    }
}
