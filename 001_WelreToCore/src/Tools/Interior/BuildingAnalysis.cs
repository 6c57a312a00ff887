/*
 * Derives an interior layout from a building's triangles in one static pass, Analyse, which
 * rotates every vertex into a frame aligned with the dominant wall directions and then works on a
 * boolean grid of square cells in that frame. The ground level, the footprint and each upper
 * storey come from horizontal slices and coverage rasters of that grid. Doors and windows come
 * from material names, wall gaps and optional map door positions, and are then scored and
 * deduplicated. FitRect places the main rectangle and an optional annex, and Cover uses the
 * per-storey grids to drop storeys that barely overlap that rectangle. OpeningAt builds an opening
 * from a picked world point in the same frame, so Analyse must have filled Inside first.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// Reads a building's layout from its triangles: the facade orientation, the ground
/// level, the footprint, the floor level of every storey, the doors and windows on the
/// facade and the largest rectangle inside the footprint that holds the room.
/// </summary>
public sealed class BuildingAnalysis
{
    /// <summary>
    /// Openings kept after scoring and deduplication, highest score first; storeys dropped at the
    /// end of Analyse take their openings with them.
    /// </summary>
    public readonly List<FacadeOpening> Openings = new();
    /// <summary>
    /// Readable remarks gathered during the analysis, such as an empty mesh, an open facade,
    /// dropped floors or a missing door.
    /// </summary>
    public readonly List<string> Notes = new();

    // Shader-name keywords that mark doors and glazing.
    public static readonly Regex DoorWords = new(
        @"door|gardoor|shutter|rollup|roller_|entrance|_ent_|frontdr|shopfront", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Door names count only on the ground storey, and they also move the ground level in Analyse.
    /// Glass is also recognised from a texture name containing "glass", which is tested separately
    /// from this pattern.
    /// </summary>
    public static readonly Regex GlassWords = new(
        @"glass|window|windw|_win_|_wind_|winds|vitre", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Angle is in radians; rotating world XY by -Angle makes the main walls run along the local
    /// axes.
    /// </summary>
    public float Angle;                 // local = Rotation(-Angle) * world
    /// <summary>
    /// Absolute world height of the ground floor; the local Z from ToLocal is measured from it.
    /// </summary>
    public float GroundZ;
    public Vector2 RectMin, RectMax;    // the room, in local coordinates
    /// <summary>
    /// Footprint area in square metres (inside cells times Cell squared) and the area of the local
    /// bounding box of all vertices.
    /// </summary>
    public float InsideArea, BoxArea;
    /// <summary>
    /// Ground-storey footprint grid; cell (x, y) starts at GridMin + (x, y) * Cell in local
    /// coordinates and spans one Cell along each axis.
    /// </summary>
    public bool[,] Inside;
    public Vector2 GridMin;
    /// <summary>
    /// Cell edge in metres: 0.2 unless the grid would exceed about four million cells, in which
    /// case Analyse enlarges it.
    /// </summary>
    public float Cell;
    /// <summary>
    /// True when FitRect kept the rectangle through the cell behind the entrance instead of the
    /// largest one.
    /// </summary>
    public bool EntranceInRect;
    /// <summary>
    /// Secondary rectangle beside the main one, in local coordinates; both corners are zero when
    /// FitRect finds none.
    /// </summary>
    public Vector2 AnnexMin, AnnexMax;
    /// <summary>
    /// Only the X extent is tested; a zeroed annex gives 0 and so reads as absent.
    /// </summary>
    public bool HasAnnex => AnnexMax.X - AnnexMin.X > 0.1f;
    // Floor level of the floor `level` (0 is the ground floor), and coverage at a storey.
    public readonly List<float> Levels = new() { 0f };
    /// <summary>
    /// One footprint grid per storey found by Analyse, indexed like Levels, whose entries are
    /// offsets above GroundZ with entry k equal to k storey heights.
    /// </summary>
    private bool[][,] levelInside;
    public bool[,] LevelInside(int level)
    {
        // Null for a level past the stored grids, or before Analyse has filled them.
        return levelInside != null && level < levelInside.Length ? levelInside[level] : null;
    }
    public Vector2 Size => RectMax - RectMin;
    /// <summary>
    /// World position of the RectMin corner at ground height.
    /// </summary>
    public Vector3 Corner { get { var c = ToWorld(new Vector3(RectMin, 0)); c.Z = GroundZ; return c; } }

    /// <summary>
    /// Rotates XY by -Angle and makes Z relative to GroundZ; ToWorld is its inverse, and the Dir
    /// methods apply the same rotations without the Z shift.
    /// </summary>
    public Vector3 ToLocal(Vector3 w) { var m = Matrix3x2.CreateRotation(-Angle); return new Vector3(Vector2.Transform(new Vector2(w.X, w.Y), m), w.Z - GroundZ); }
    public Vector3 ToWorld(Vector3 l) { var m = Matrix3x2.CreateRotation(Angle); return new Vector3(Vector2.Transform(new Vector2(l.X, l.Y), m), l.Z + GroundZ); }
    public Vector2 DirToWorld(Vector2 d) { return Vector2.Transform(d, Matrix3x2.CreateRotation(Angle)); }
    public Vector2 DirToLocal(Vector2 d) { return Vector2.Transform(d, Matrix3x2.CreateRotation(-Angle)); }

    /// <param name="entranceHint">World position of the door, when the attached props
    /// place it.</param>
    /// <param name="ground">Ground level, when it is known; otherwise it is read from
    /// the mesh.</param>
    public static BuildingAnalysis Analyse(IReadOnlyList<Vector3> tris, Func<int, (string shd, string tex)> material,
        float? ground = null, IEnumerable<Vector3> mapDoors = null, Vector3? entranceHint = null)
    {
        // Cell starts at 0.2 m. An empty mesh returns with every other field at its default, so
        // Inside stays null and both FitRect and OpeningAt do nothing.
        var r = new BuildingAnalysis { Cell = 0.2f };
        // Vertices come in consecutive triples, one triangle each; a trailing partial triple is
        // ignored.
        int T = tris.Count / 3;
        if (T == 0) { r.Notes.Add("no geometry"); return r; }

        // Orientation from the wall faces only: roofs and floors don't orient a box.
        double[] hist = new double[90];
        // Vertical extent of the whole mesh: zmin seeds the roof test and the fallback ground, and
        // zmax bounds the storey search.
        float zmin = float.MaxValue, zmax = float.MinValue;
        for (int t = 0; t < T; t++)
        {
            var a = tris[t * 3]; var b = tris[t * 3 + 1]; var c = tris[t * 3 + 2];
            zmin = MathF.Min(zmin, MathF.Min(a.Z, MathF.Min(b.Z, c.Z)));
            zmax = MathF.Max(zmax, MathF.Max(a.Z, MathF.Max(b.Z, c.Z)));
            // al is the triangle area, so dividing the cross product by twice that area gives the
            // unit normal.
            var n = Vector3.Cross(b - a, c - a); float al = n.Length() * 0.5f;
            if (al < 1e-4f) continue;
            n /= al * 2;
            // Faces whose unit normal rises more than 0.25 (about 14.5°) out of the horizontal are
            // skipped.
            if (MathF.Abs(n.Z) > 0.25f) continue;
            float ang = MathF.Atan2(n.Y, n.X) * 180f / MathF.PI;
            // Folds the facing direction modulo 90° so a wall and the walls perpendicular to it
            // share a bucket. The double modulo keeps negative angles in range: -30.4° floors to
            // -31, C# gives -31 % 90 = -31, and adding 90 yields bucket 59.
            int bucket = (((int)MathF.Floor(ang) % 90) + 90) % 90;
            // Each face votes with its area, so many small triangles don't outweigh one large
            // wall.
            hist[bucket] += al;
        }
        int best = 0; double bv = -1;
        for (int i = 0; i < 90; i++)
        {
            // Smoothed score in which the bucket counts twice and each neighbour once, wrapping
            // from 89 back to 0 so a direction near 0° is not split across the ends.
            double v = hist[i] * 2 + hist[(i + 1) % 90] + hist[(i + 89) % 90];
            if (v > bv) { bv = v; best = i; }
        }
        // Area-weighted mean of the best bucket and its neighbours, folded into (-45, 45].
        double wsum = hist[(best + 89) % 90] + hist[best] + hist[(best + 1) % 90];
        // Each bucket stands for its centre angle i + 0.5. The neighbour below bucket 0 is treated
        // as -0.5° and the one above 89 as 90.5°, so the mean stays continuous across the wrap.
        double wmean = wsum > 0 ? (hist[(best + 89) % 90] * (best - 1 + 0.5) + hist[best] * (best + 0.5) + hist[(best + 1) % 90] * (best + 1 + 0.5)) / wsum : best + 0.5;
        // Example: a mean of 60.2° becomes -29.8°, the same set of wall directions expressed as
        // the smaller rotation.
        float deg = (float)wmean; if (deg > 45f) deg -= 90f;
        r.Angle = deg * MathF.PI / 180f;

        // Local copy of every vertex, with XY rotated into the wall-aligned frame and Z kept as
        // the world height, unlike ToLocal; gz and the level heights below are therefore absolute.
        var loc = new Vector3[tris.Count];
        var rot = Matrix3x2.CreateRotation(-r.Angle);
        Vector2 mn = new(float.MaxValue), mx = new(float.MinValue);
        for (int i = 0; i < tris.Count; i++)
        {
            var l = Vector2.Transform(new Vector2(tris[i].X, tris[i].Y), rot);
            loc[i] = new Vector3(l, tris[i].Z);
            mn = Vector2.Min(mn, l); mx = Vector2.Max(mx, l);
        }
        // BoxArea uses all vertices, roofs and props included, not just the footprint.
        r.BoxArea = (mx.X - mn.X) * (mx.Y - mn.Y);

        // The grid reaches 1.5 m beyond the box on every side, so the flood fill from the grid
        // edge can pass around the building.
        r.GridMin = mn - new Vector2(1.5f);
        // Example: a 12 m by 8 m box at 0.2 m gives W = ceil(15 / 0.2) + 1 = 76 and H = ceil(11 /
        // 0.2) + 1 = 56.
        int W = (int)MathF.Ceiling((mx.X - mn.X + 3) / r.Cell) + 1;
        int H = (int)MathF.Ceiling((mx.Y - mn.Y + 3) / r.Cell) + 1;
        // Above four million cells, the cell grows until the padded box area divided by the cell
        // area equals four million; the +1 columns can leave the count slightly over. Example: a
        // 500 m by 400 m box pads to 503 by 403 m, giving Cell ≈ 0.225 m.
        if ((long)W * H > 4_000_000) { r.Cell = MathF.Sqrt(((mx.X - mn.X + 3) * (mx.Y - mn.Y + 3)) / 4e6f); W = (int)MathF.Ceiling((mx.X - mn.X + 3) / r.Cell) + 1; H = (int)MathF.Ceiling((mx.Y - mn.Y + 3) / r.Cell) + 1; }

        // Ground: the low end of the wall faces near the outline of what the roof covers.
        bool[,] under = null, wallInside = null, islObs = null, reach = null;
        float gz;
        // A supplied ground is taken as an absolute height; it skips both the mesh-based estimate
        // and the door correction below.
        if (ground.HasValue) gz = ground.Value;
        else
        {
            // Cells under near-horizontal faces that reach 2.5 m above the lowest vertex, taken as
            // roof or upper floors.
            var cov = Covered(loc, zmin + 2.5f, r.GridMin, r.Cell, W, H);
            var stay = new bool[W, H];
            // Only wall faces within about 1.2 m of the covered outline vote.
            if (Count(cov) * r.Cell * r.Cell > 10)
            {
                // dison holds each covered cell's distance to uncovered ground, and disoff holds
                // each uncovered cell's distance to cover. A band about six cells wide (1.2 m at
                // 0.2 m cells) on both sides of the outline is kept; when cover is 10 m² or less,
                // every cell is kept.
                var dison = Distance(cov, W, H);
                var disoff = Distance(cov, W, H, invert: true);
                int thick = Math.Max(1, (int)MathF.Round(1.2f / r.Cell));
                for (int a = 0; a < W; a++) for (int b = 0; b < H; b++)
                    stay[a, b] = cov[a, b] ? dison[a, b] <= thick : disoff[a, b] <= thick;
            }
            else for (int a = 0; a < W; a++) for (int b = 0; b < H; b++) stay[a, b] = true;

            var b2 = new List<(float z, float a)>();
            for (int t = 0; t < T; t++)
            {
                var a0 = loc[t * 3]; var b0 = loc[t * 3 + 1]; var c0 = loc[t * 3 + 2];
                var nn = Vector3.Cross(b0 - a0, c0 - a0);
                float al = nn.Length() * 0.5f;
                // Faces under 0.02 m² are ignored, and so are faces whose unit normal has a
                // vertical part above 0.30; nn.Z divided by twice the area is that vertical part.
                if (al < 0.02f) continue;
                if (MathF.Abs(nn.Z) / (al * 2) > 0.30f) continue;
                var ce = (a0 + b0 + c0) / 3;
                int cx0 = (int)((ce.X - r.GridMin.X) / r.Cell), cy0 = (int)((ce.Y - r.GridMin.Y) / r.Cell);
                // The centroid's cell must lie inside the grid and in the band kept above.
                if (cx0 < 0 || cy0 < 0 || cx0 >= W || cy0 >= H || !stay[cx0, cy0]) continue;
                // Each vote is the triangle's lowest vertex height, weighted by its area.
                b2.Add((MathF.Min(a0.Z, MathF.Min(b0.Z, c0.Z)), al));
            }
            // When no wall face qualifies, the lowest vertex of the mesh is taken as the ground.
            if (b2.Count == 0) gz = zmin;
            else
            {
                // The level below which 4 % of that wall area starts.
                b2.Sort((p, q) => p.z.CompareTo(q.z));
                float step = b2.Sum(b => b.a), acc = 0;
                gz = b2[0].z;
                // Example: with 500 m² of wall area, the first face whose running total reaches 20
                // m² sets gz, so a few low stray faces below the walls don't pull the ground down.
                foreach (var (z, a) in b2) { acc += a; if (acc >= step * 0.04f) { gz = z; break; } }
            }
        }
        // Footprint: a slice 1.1 m above the ground.
        (under, wallInside, islObs, reach) = Slice(loc, gz + 1.1f, r.GridMin, r.Cell, W, H);
        // Tall door faces starting near the ground set the floor level; the new slice is
        // kept unless it loses much of the footprint.
        if (!ground.HasValue && under != null)
        {
            // Lowest bottom among door-named faces that are at least 1.8 m tall, roughly vertical,
            // and start between 0.6 m below and 5 m above the estimate.
            float doorZ = float.MaxValue;
            for (int t = 0; t < T; t++)
            {
                var (shd, tex) = material(t);
                if (string.IsNullOrEmpty(shd) || !DoorWords.IsMatch(shd)) continue;
                var a0 = loc[t * 3]; var b0 = loc[t * 3 + 1]; var c0 = loc[t * 3 + 2];
                float lo = MathF.Min(a0.Z, MathF.Min(b0.Z, c0.Z));
                if (MathF.Max(a0.Z, MathF.Max(b0.Z, c0.Z)) - lo < 1.8f) continue;       // shorter than a door
                if (lo < gz - 0.6f || lo > gz + 5) continue;                             // too far from the ground level
                var nn = Vector3.Cross(b0 - a0, c0 - a0);
                if (nn.Length() < 1e-5f) continue;
                if (MathF.Abs(Vector3.Normalize(nn).Z) > 0.35f) continue;                // not a vertical face
                doorZ = MathF.Min(doorZ, lo);
            }
            // A door bottom within 0.1 m of the estimate changes nothing. Otherwise gz moves to
            // the door bottom whether or not the new slice replaces the old arrays.
            if (doorZ < float.MaxValue && MathF.Abs(doorZ - gz) > 0.1f)
            {
                gz = doorZ;
                var (a2, b2, cc2, d2) = Slice(loc, gz + 1.1f, r.GridMin, r.Cell, W, H);
                // under takes the enclosed cells, wallInside the cells the slice cuts, islObs the
                // cells reached from the grid edge and reach the obstacle cells, in the order
                // Slice returns them. The new slice is kept when it has at least 70 % of the old
                // inside cells, for example 700 of 1000.
                if (Count(a2) >= Count(under) * 0.7f) { under = a2; wallInside = b2; islObs = cc2; reach = d2; }
            }
        }
        // From here on gz is final, and every height test below is relative to it.
        r.GroundZ = gz;

        // Open facades: where the slice finds much less footprint than the roof covers,
        // the footprint is the largest covered area off the wall ring.
        var coverRoof = Covered(loc, gz + 2.2f, r.GridMin, r.Cell, W, H);
        int covN = Count(coverRoof);
        // Example: if the roof covers 2000 cells but the slice encloses only 800, which is below
        // 45 % (900), the roof outline minus the cut cells is tried instead.
        if (covN > 0 && Count(under) < covN * 0.45f)
        {
            var bare = new bool[W, H];
            for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) bare[x, y] = coverRoof[x, y] && (wallInside == null || !wallInside[x, y]);
            // Only the largest 4-connected patch is kept, and it must reach 6 m² to be used.
            bare = Largest(bare, W, H);
            if (Count(bare) * r.Cell * r.Cell >= 6)
            {
                under = bare;
                islObs = new bool[W, H];
                // The replaced arrays keep their roles: the outside is every cell that is neither
                // floor nor cut, and the obstacles become the cut cells, or none when there are
                // none.
                for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) islObs[x, y] = !under[x, y] && (wallInside == null || !wallInside[x, y]);
                reach = wallInside ?? new bool[W, H];
                r.Notes.Add("open facade: the floor is read from the roof");
            }
        }

        r.Inside = under;
        if (under == null) return r;
        // InsideArea is in m²; for example, 1000 cells at 0.2 m make 40 m².
        r.InsideArea = Count(under) * r.Cell * r.Cell;

        // Glazed wall faces, for the storey height.
        var glazed = new List<(float z0, float z1, float a)>();
        for (int t = 0; t < T; t++)
        {
            var (shd, tex) = material(t);
            // Null names become empty, so the texture and pattern tests never see null.
            shd ??= ""; tex ??= "";
            if (tex.Contains("glass", StringComparison.OrdinalIgnoreCase) || GlassWords.IsMatch(shd))
            {
                var a0 = loc[t * 3]; var b0 = loc[t * 3 + 1]; var c0 = loc[t * 3 + 2];
                var nn = Vector3.Cross(b0 - a0, c0 - a0);
                float area = nn.Length() * 0.5f;
                if (area < 0.02f) continue;
                // Faces under 0.02 m², or tilted so that the unit normal's vertical part exceeds
                // 0.35, are left out. Each kept face stores its absolute bottom, top and area.
                if (MathF.Abs(nn.Z) / (area * 2) > 0.35f) continue;
                glazed.Add((MathF.Min(a0.Z, MathF.Min(b0.Z, c0.Z)), MathF.Max(a0.Z, MathF.Max(b0.Z, c0.Z)), area));
            }
        }
        // A height of 0 means a single level, and no upper storey is searched for.
        float storey = StoreyHeight(glazed, gz, zmax);

        // Upper storeys, while windows and a large enough slice show them.
        var levelsData = new List<(bool[,] inside, bool[,] islandOb)> { (under, islObs) };
        // At most three storeys above the ground floor are tried, and the search stops at the
        // first one that fails.
        if (storey > 0)
            for (int k = 1; k <= 3; k++)
            {
                // Candidate floor k sits k storey heights above ground. It fails if there is less
                // than 2.2 m of room below the mesh top, if no glazed face starts within its
                // window band, or if its slice is under 6 m².
                float lz = gz + k * storey;
                if (lz + 2.2f > zmax) break;
                if (!glazed.Any(w => w.z0 > lz + 0.15f && w.z0 < lz + storey - 0.4f)) break;
                // Sliced 1.1 m above the candidate floor, the same height used for the ground
                // footprint.
                var (ins, _, obs, _) = Slice(loc, lz + 1.1f, r.GridMin, r.Cell, W, H);
                if (ins == null || Count(ins) * r.Cell * r.Cell < 6) break;
                // Levels holds the offset, not the absolute height; levelsData keeps the footprint
                // and the outside grid of each level at the same index.
                r.Levels.Add(k * storey);
                levelsData.Add((ins, obs));
            }
        // Stored for LevelInside and Cover; the outside grids stay local to this method.
        r.levelInside = levelsData.Select(l => l.inside).ToArray();

        // ---- openings
        var olist = new List<FacadeOpening>();
        for (int lv = 0; lv < levelsData.Count; lv++)
        {
            var (ins, obs) = levelsData[lv];
            // Absolute floor height of this storey.
            float l0 = gz + r.Levels[lv];

            // Door and window faces of this storey that lie on the outline.
            var cands = new List<(int side, float a0, float a1, float lo, float hi, float d, string src, bool door)>();
            for (int t = 0; t < T; t++)
            {
                var a0 = loc[t * 3]; var b0 = loc[t * 3 + 1]; var c0 = loc[t * 3 + 2];
                float lo = MathF.Min(a0.Z, MathF.Min(b0.Z, c0.Z)), hi = MathF.Max(a0.Z, MathF.Max(b0.Z, c0.Z));
                // A face must reach at least 0.2 m above the floor and start no higher than 4.5 m
                // above it, or no higher than 0.2 m below the next storey when that is closer.
                // Example: with a 3.2 m storey the cut-off is 3.0 m.
                if (hi < l0 + 0.2f || lo > l0 + MathF.Min(4.5f, lv + 1 < r.Levels.Count ? r.Levels[lv + 1] - r.Levels[lv] - 0.2f : 4.5f)) continue;
                var (shd, tex) = material(t);
                shd ??= ""; tex ??= "";
                // Door names count only on the ground storey; above it, a door-named face is kept
                // only if it also looks like glass.
                bool door = lv == 0 && DoorWords.IsMatch(shd);
                bool glass = tex.Contains("glass", StringComparison.OrdinalIgnoreCase) || GlassWords.IsMatch(shd);
                if (!door && !glass) continue;
                var n = Vector3.Cross(b0 - a0, c0 - a0); float al = n.Length();
                // n becomes the unit normal here, since al is twice the area.
                if (al < 1e-5f) continue; n /= al;
                if (MathF.Abs(n.Z) > 0.35f) continue;             // a sloping sill on a roof is not a wall
                var ce = (a0 + b0 + c0) / 3;
                int side; float d, u0, u1;
                // The dominant horizontal axis of the normal picks the side: 0 and 1 are walls
                // across X (outward -X or +X), and 2 and 3 are walls across Y. d is the centroid's
                // coordinate across the wall, and u0..u1 is the face's extent along it.
                if (MathF.Abs(n.X) > MathF.Abs(n.Y)) { side = n.X > 0 ? 1 : 0; d = ce.X; u0 = MathF.Min(a0.Y, MathF.Min(b0.Y, c0.Y)); u1 = MathF.Max(a0.Y, MathF.Max(b0.Y, c0.Y)); }
                else { side = n.Y > 0 ? 3 : 2; d = ce.Y; u0 = MathF.Min(a0.X, MathF.Min(b0.X, c0.X)); u1 = MathF.Max(a0.X, MathF.Max(b0.X, c0.X)); }
                // Faces may be wound either way: try the other side of the outline too.
                if (!OnOutline(r, ins, obs, new Vector2(ce.X, ce.Y), side)) { side ^= 1; if (!OnOutline(r, ins, obs, new Vector2(ce.X, ce.Y), side)) continue; }
                // Heights are clipped to the storey, from its floor up to 4.5 m above it, and the
                // source text records what matched.
                cands.Add((side, u0, u1, MathF.Max(lo, l0), MathF.Min(hi, l0 + 4.5f), d, door ? "door texture" : (tex.Contains("glass", StringComparison.OrdinalIgnoreCase) ? "glass" : "window texture"), door));
            }
            // Jamb triangles and pane+rail fragments of one aperture, joined as facing
            // ranges of the same wall.
            bool[] used = new bool[cands.Count];
            // Greedy merging: starting from an unused candidate, any unused one on the same side,
            // within 0.6 m across the wall and with along-wall and height ranges within 0.25 m, is
            // absorbed. The scan repeats until nothing more joins.
            for (int i = 0; i < cands.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var c = cands[i];
                bool dr = c.door; string ss = c.src;
                bool grow = true;
                // The merged opening is a door if any part was door-named, and it then takes a
                // door part's source.
                while (grow) { grow = false; for (int j = 0; j < cands.Count; j++) { if (used[j]) continue; var o = cands[j]; if (o.side != c.side || MathF.Abs(o.d - c.d) > 0.6f) continue; if (o.a0 > c.a1 + 0.25f || o.a1 < c.a0 - 0.25f || o.lo > c.hi + 0.25f || o.hi < c.lo - 0.25f) continue; used[j] = true; grow = true; c = (c.side, MathF.Min(c.a0, o.a0), MathF.Max(c.a1, o.a1), MathF.Min(c.lo, o.lo), MathF.Max(c.hi, o.hi), c.d, ss, dr || o.door); if (o.door) { dr = true; ss = o.src; } } }
                float w = c.a1 - c.a0, lo2 = c.lo - l0, hi2 = c.hi - l0;
                // Merged openings narrower or shorter than 0.5 m are dropped.
                if (w < 0.5f || hi2 - lo2 < 0.5f) continue;
                // Full height means starting within 0.35 m of the floor and being at least 1.8 m
                // tall and 0.7 m wide. Anything else is a window whose sill must lie between 0.3
                // and 3.2 m.
                bool full = lo2 < 0.35f && hi2 - lo2 >= 1.8f && w >= 0.7f;
                if (full && lv > 0) continue;                  // no full-height openings above the ground floor
                if (!full && (lo2 < 0.3f || lo2 > 3.2f)) continue;
                // A full-height run wider than 4.5 m with no door part is cut to a 2 m opening at
                // its centre.
                if (full && !dr && w > 4.5f) { w = 2.0f; float center = (c.a0 + c.a1) / 2; c.a0 = center - 1f; c.a1 = center + 1f; }
                if (full) w = MathF.Min(w, 4.5f);
                else if (w > 8f) w = 8f;                       // cap a wide run of windows
                float u = (c.a0 + c.a1) / 2;
                // Full-height openings become doors whether they are door-named or glazed. The
                // score is 3 for a door-named full opening, 2 for a glazed one and 1 for a window,
                // plus 0.1 per metre of width up to 3 m; for example, a 1.4 m window scores 1.14.
                // The sill is 0 for full openings, and tops are capped at 3.5 or 4 m.
                var op = Make(r, c.side, c.d, u, w, full ? 0 : lo2, MathF.Min(hi2, full ? 3.5f : 4f), full, ss, (full ? (dr ? 3f : 2f) : 1f) + MathF.Min(w, 3f) * 0.1f, r.Levels[lv]);
                // Make leaves Level unset, so the caller assigns it.
                op.Level = lv;
                olist.Add(op);
            }
        }

        // Wall gaps found in the ground slice are added unless a door opening already lies within
        // 1.5 m horizontally.
        foreach (var gap in Gaps(r, under, islObs, wallInside, reach))
            if (!olist.Any(o => o.Door && Vector2.Distance(new Vector2(o.At.X, o.At.Y), new Vector2(gap.At.X, gap.At.Y)) < 1.5f)) olist.Add(gap);

        // Doors from the map: a door found nearby scores higher, else one is added on
        // the nearest wall.
        if (mapDoors != null)
            foreach (var w in mapDoors)
            {
                var l = Vector2.Transform(new Vector2(w.X, w.Y), rot);
                // Map doors more than 2.5 m above or below the ground level, or more than 1.5 m
                // from the footprint outline, are ignored.
                if (MathF.Abs(w.Z - gz) > 2.5f) continue;
                var (side, d, u, near) = NearestWall(r, under, l);
                if (near > 1.5f) continue;
                // Every door opening within 1.2 m gains 2 points. If none is that close, a 1.2 m
                // by 2.3 m door scoring 3.5 is placed on the nearest outline edge.
                if (olist.Any(o => o.Door && Vector2.Distance(new Vector2(o.At.X, o.At.Y), new Vector2(w.X, w.Y)) < 1.2f))
                    foreach (var o in olist.Where(o => o.Door && Vector2.Distance(new Vector2(o.At.X, o.At.Y), new Vector2(w.X, w.Y)) < 1.2f)) o.Score += 2;
                else olist.Add(Make(r, side, d, u, 1.2f, 0, 2.3f, true, "map door", 3.5f, 0));
            }

        // Sorting first lets the duplicate filter keep the higher-scored opening of each pair.
        olist = olist.OrderByDescending(o => o.Score).ToList();
        // Same opening found more than once: keep the best scored.
        var merge = new List<FacadeOpening>();
        foreach (var o in olist)
            if (!merge.Any(k => k.Door == o.Door && k.Level == o.Level && Vector3.Distance(k.At, o.At) < MathF.Max(0.8f, MathF.Min(k.Width, o.Width) * 0.5f))) merge.Add(o);
        r.Openings.AddRange(merge);
        // With a hint, the door nearest to it is the entrance; otherwise the top-scored door is.
        // With no door at all, the entrance is null and FitRect uses the largest rectangle.
        var eh = entranceHint.HasValue
            ? r.Openings.Where(o => o.Door).OrderBy(o => Vector3.Distance(o.At, entranceHint.Value)).FirstOrDefault()
            : r.Openings.Where(o => o.Door).OrderByDescending(o => o.Score).FirstOrDefault();
        var entrance = eh;
        r.FitRect(entrance);

        // Upper floors that stand over less than half of the room are dropped, together
        // with their openings.
        for (int lv = r.Levels.Count - 1; lv >= 1; lv--)
        {
            // Working from the top down, a failing storey removes itself and every storey above
            // it; Cover is measured against the rectangle FitRect has just set.
            float c = r.Cover(lv);
            if (c < 0.5f)
            {
                r.Notes.Add($"floor {lv} stands over {c * 100:0} % of the rooms: left out");
                r.Levels.RemoveRange(lv, r.Levels.Count - lv);
                r.Openings.RemoveAll(o => o.Level >= lv);
            }
        }
        // Levels[1] equals the storey height, since entry k is k storey heights.
        if (r.Levels.Count > 1) r.Notes.Add($"{r.Levels.Count} floors, {r.Levels[1]:0.0} m apart (read from the windows)");
        if (r.Openings.Count(o => o.Door) == 0) r.Notes.Add("no door found: pick the entrance on the facade");
        return r;
    }

    /// <summary>Fit RectMin/RectMax inside the footprint. The rectangle holding the cell
    /// behind the picked door is taken when it is large enough; otherwise the largest
    /// rectangle is.</summary>
    public void FitRect(FacadeOpening entrance, float margin = 0.35f)
    {
        // Before Analyse has found a footprint, this returns at once and the rectangle and annex
        // keep their values.
        if (Inside == null) return;
        int W = Inside.GetLength(0), H = Inside.GetLength(1);
        // Inset in cells, at least one: the default 0.35 m margin at 0.2 m cells gives ceil(1.75)
        // = 2.
        int k = Math.Max(1, (int)MathF.Ceiling(margin / Cell));
        var walls = new bool[W, H];
        var dist = Distance(Inside, W, H);
        // walls marks footprint cells more than k 8-neighbour steps from any non-footprint cell or
        // from the grid rim, so every rectangle keeps the margin from the walls.
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) walls[x, y] = dist[x, y] > k;

        (int a, int b, int c, int d)? ent = null, whole = null, room = null;
        if (entrance != null)
        {
            var l = ToLocal(entrance.At);
            var inward = DirToLocal(entrance.Inward);
            // Probe point margin + 1 m (1.35 m by default) inside the door, along its inward
            // direction.
            var probe = new Vector2(l.X, l.Y) + inward * (margin + 1);
            int px = (int)((probe.X - GridMin.X) / Cell), py = (int)((probe.Y - GridMin.Y) / Cell);
            // The probe counts only when it falls on an inset cell; otherwise the entrance is
            // ignored.
            if (px >= 0 && py >= 0 && px < W && py < H && walls[px, py]) ent = (px, py, px, py);
        }
        whole = MaxRect(walls, W, H, null);
        room = ent.HasValue ? MaxRect(walls, W, H, ent) : null;
        // The entrance rectangle wins when it holds at least 45 % of the largest one, or at least
        // 24 m². At 0.2 m cells, 24 m² is 600 cells, so 400 cells against 1000 (40 %, 16 m²) falls
        // back to the largest.
        EntranceInRect = room.HasValue && (Area(room) >= Area(whole) * 0.45f || Area(room) * Cell * Cell >= 24);
        if (!EntranceInRect) room = whole;
        if (!room.HasValue) return;
        (int x0, int y0, int x1, int y1) = room.Value;
        RectMin = GridMin + new Vector2(x0, y0) * Cell;
        // Indices are inclusive, so the far corner lies one cell past x1 and y1.
        RectMax = GridMin + new Vector2(x1 + 1, y1 + 1) * Cell;

        // The annex is reset on each call, so a previous fit never leaves one behind.
        AnnexMax = AnnexMin = Vector2.Zero;
        // The largest rectangle outside the main one, kept as an annex when it lies
        // within 1.8 m of it and shares at least 1.4 m of its side.
        var rest = new bool[W, H];
        // Cells next to the main rectangle are excluded as well, so any annex stays at least one
        // cell apart and is separated from the main rectangle along at least one axis.
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++)
                rest[x, y] = walls[x, y] && (x < x0 - 1 || x > x1 + 1 || y < y0 - 1 || y > y1 + 1);
        // Only the single largest outside rectangle is tested; when it fails, the annex stays
        // empty.
        var better = MaxRect(rest, W, H, null);
        if (better.HasValue)
        {
            (int a, int b, int c, int d) = better.Value;
            var p = GridMin + new Vector2(a, b) * Cell;
            var q = GridMin + new Vector2(c + 1, d + 1) * Cell;
            float overlap = MathF.Min(q.X, RectMax.X) - MathF.Max(p.X, RectMin.X);
            float overlapY = MathF.Min(q.Y, RectMax.Y) - MathF.Max(p.Y, RectMin.Y);
            // gapX and gapY are the clear distances between the two rectangles along each axis,
            // negative when their ranges overlap; overlap and overlapY are the shared lengths.
            float gapX = MathF.Max(p.X - RectMax.X, RectMin.X - q.X);
            float gapY = MathF.Max(p.Y - RectMax.Y, RectMin.Y - q.Y);
            // Adjacent means separated along one axis by at most 1.8 m while sharing at least 1.4
            // m along the other.
            bool side = (gapX is <= 1.8f and >= 0 && overlapY >= 1.4f) || (gapY is <= 1.8f and >= 0 && overlap >= 1.4f);
            var sz = q - p;
            // Deep enough to hold a room: a narrow strip is not an annex.
            if (side && sz.X * sz.Y >= 8f && MathF.Min(sz.X, sz.Y) >= 2.2f)
            {
                AnnexMin = p; AnnexMax = q;
                return;
            }
        }
    }

    /// <summary>Share of the main rectangle that level `level` stands over.</summary>
    public float Cover(int level) { return CoverOf(level, RectMin, RectMax); }
    /// <summary>
    /// Samples the centre of each Cell-sized step across the rectangle against the storey's grid
    /// and returns the covered share, or 0 for a missing grid or an empty rectangle. Example: a 4 m
    /// by 3 m rectangle at 0.2 m gives about 300 samples; if 120 are covered the result is 0.4,
    /// below the 0.5 Analyse needs to keep a floor.
    /// </summary>
    public float CoverOf(int level, Vector2 rmin, Vector2 rmax)
    {
        if (levelInside == null || level >= levelInside.Length || levelInside[level] == null) return 0;
        var g = levelInside[level];
        int W = g.GetLength(0), H = g.GetLength(1);
        int n = 0, on = 0;
        for (float x = rmin.X + Cell / 2; x < rmax.X; x += Cell)
            for (float y = rmin.Y + Cell / 2; y < rmax.Y; y += Cell)
            {
                int a = (int)((x - GridMin.X) / Cell), b = (int)((y - GridMin.Y) / Cell);
                n++;
                // Samples outside the grid count toward the total but never as covered.
                if (a < 0 || b < 0 || a >= W || b >= H || !g[a, b]) continue;
                on++;
            }
        return n > 0 ? (float)on / n : 0;
    }

    // ---- internals

    /// <summary>Storey height from the window levels: the sill of the upper windows
    /// minus that of the ground-floor ones, clipped to a plausible range; 0 for a
    /// one-level building.</summary>
    private static float StoreyHeight(List<(float z0, float z1, float a)> win, float gz, float zmax)
    {
        // Upper windows start more than 2.6 m above ground, end no higher than the mesh top, and
        // are over 0.3 m tall; heights here are absolute.
        var up = win.Where(w => w.z0 > gz + 2.6f && w.z1 < zmax + 0.01f && w.z1 - w.z0 > 0.3f).OrderBy(w => w.z0).ToList();
        // Below 0.4 m² of such glazing, no second storey is assumed.
        if (up.Sum(w => w.a) < 0.4f) return 0;
        // The first window over 0.15 m² sets the upper sill, or the lowest one when there are
        // fewer than three or when none qualifies.
        float floor = up.Where(w => w.a > 0.15f || up.Count < 3).DefaultIfEmpty(up[0]).First().z0;
        // Upper sill relative to ground: the area-weighted median bottom of the windows starting
        // within 0.8 m of the chosen first one.
        float top = WeightedMin(up.Where(w => w.z0 < floor + 0.8f).ToList()) - gz;
        // Ground-floor windows; a 0.9 m sill when there are too few.
        var lower = win.Where(w => w.z0 > gz + 0.3f && w.z0 < gz + 2.4f).ToList();
        float base0 = lower.Sum(w => w.a) > 0.2f ? WeightedMin(lower) - gz : 0.9f;
        float e = top - base0;
        // A spacing outside 2.6–4.8 m is replaced by the upper sill minus a 0.9 m sill, kept
        // within 2.8–4.2 m. Example: sills at 0.9 and 4.1 m give 3.2, while an upper sill at 6.5 m
        // gives 5.6, which is replaced by clamp(5.6) = 4.2.
        if (e < 2.6f || e > 4.8f) e = Math.Clamp(top - 0.9f, 2.8f, 4.2f);
        return e;
    }

    /// <summary>
    /// Area-weighted median of the bottom heights: the first z0, in ascending order, at which the
    /// running area reaches half the total. Example: 0.2 m² at 1.0, 0.5 m² at 1.1 and 0.3 m² at 1.4
    /// give 1.1.
    /// </summary>
    internal static float WeightedMin(List<(float z0, float z1, float a)> l)
    {
        float sum = l.Sum(w => w.a);
        float acc = 0;
        foreach (var w in l.OrderBy(w => w.z0)) { acc += w.a; if (acc >= sum / 2) return w.z0; }
        return l[0].z0;
    }

    /// <summary>
    /// Builds an opening at a picked world point on the nearest outline edge of the ground
    /// footprint. It returns null when the point is more than 1.5 m from that edge or before
    /// Analyse has run, and the opening is not added to Openings.
    /// </summary>
    public FacadeOpening OpeningAt(Vector3 world, bool door)
    {
        if (Inside == null) return null;
        var l = ToLocal(world);
        var (side, d, u, dist) = NearestWall(this, Inside, new Vector2(l.X, l.Y));
        if (dist > 1.5f) return null;
        int lv = 0;                                            // a door is at the ground level
        // A window belongs to the highest storey whose floor lies at least 0.3 m below the point.
        if (!door) for (int k = 1; k < Levels.Count; k++) if (l.Z >= Levels[k] + 0.3f) lv = k;
        // The picked point is taken as about 0.7 m above the sill; for example, a click 1.8 m
        // above its floor gives a 1.1 m sill and a 2.5 m top.
        float sill = door ? 0 : Math.Clamp(l.Z - Levels[lv] - 0.7f, 0.4f, 2.5f);
        // Doors are 1.2 m wide and 2.4 m tall, windows 1.4 m wide and 1.4 m tall, and the score is
        // a fixed 5.
        var o = Make(this, side, d, u, door ? 1.2f : 1.4f, sill, door ? 2.4f : sill + 1.4f, door, "picked", 5f, Levels[lv]);
        o.Level = lv;
        return o;
    }

    /// <summary>
    /// Turns a wall position given in local terms into a world opening. For sides 0 and 1, d is the
    /// X of the wall line and u the Y along it; for sides 2 and 3 it is the reverse. The inward
    /// direction points across the wall into the building, At sits at sill height above the storey
    /// floor, and Level is left at its default.
    /// </summary>
    private static FacadeOpening Make(BuildingAnalysis a, int side, float d, float u, float width, float sill, float top, bool door, string src, float score, float levelZ = 0)
    {
        var c = side < 2 ? new Vector2(d, u) : new Vector2(u, d);
        var inward = side == 0 ? new Vector2(1, 0) : side == 1 ? new Vector2(-1, 0) : side == 2 ? new Vector2(0, 1) : new Vector2(0, -1);
        var at = a.ToWorld(new Vector3(c, levelZ + sill));
        return new FacadeOpening { Door = door, At = at, Inward = a.DirToWorld(inward), Width = width, Sill = sill, Top = top, Source = src, Score = score };
    }

    /// <summary>Is p on the outline facing `side`: a step outward from it reaches the
    /// outside and a step inward reaches the inside.</summary>
    private static bool OnOutline(BuildingAnalysis a, bool[,] inside, bool[,] outside, Vector2 p, int side)
    {
        int W = inside.GetLength(0), H = inside.GetLength(1);
        var along = side == 0 ? -Vector2.UnitX : side == 1 ? Vector2.UnitX : side == 2 ? -Vector2.UnitY : Vector2.UnitY;
        bool oin = false, oout = false;
        // Samples from 0.1 m to about 1.5 m in Cell steps both ways along the side's outward axis;
        // it needs an outside hit going outward and an inside hit going inward.
        for (float s = 0.1f; s <= 1.6f; s += a.Cell)
        {
            var q = p + along * s; var r0 = p - along * s;
            int qx = (int)((q.X - a.GridMin.X) / a.Cell), qy = (int)((q.Y - a.GridMin.Y) / a.Cell);
            int rx = (int)((r0.X - a.GridMin.X) / a.Cell), ry = (int)((r0.Y - a.GridMin.Y) / a.Cell);
            if (qx >= 0 && qy >= 0 && qx < W && qy < H && outside[qx, qy] && !inside[qx, qy]) oout = true;
            if (rx >= 0 && ry >= 0 && rx < W && ry < H && inside[rx, ry]) oin = true;
        }
        return oin && oout;
    }

    /// <summary>
    /// Brute force over every footprint cell: each cell side facing a non-footprint cell or the
    /// grid rim is a boundary edge, measured at its midpoint. It returns the side of the closest
    /// edge, its wall-line coordinate, the query point's coordinate along the wall and the
    /// distance; with an empty footprint the distance stays float.MaxValue.
    /// </summary>
    private static (int side, float d, float u, float dist) NearestWall(BuildingAnalysis a, bool[,] inside, Vector2 p)
    {
        int W = inside.GetLength(0), H = inside.GetLength(1);
        float best = float.MaxValue;
        (int side, float d, float u, float dist) w = (0, p.X, p.Y, float.MaxValue);
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++)
            {
                if (!inside[x, y]) continue;
                for (int s = 0; s < 4; s++)
                {
                    int nx = x + (s == 0 ? -1 : s == 1 ? 1 : 0), ny = y + (s == 2 ? -1 : s == 3 ? 1 : 0);
                    if (nx < 0 || ny < 0 || nx >= W || ny >= H || !inside[nx, ny])
                    {
                        var t = a.GridMin + new Vector2(x + 0.5f, y + 0.5f) * a.Cell + (s == 0 ? new Vector2(-a.Cell / 2, 0) : s == 1 ? new Vector2(a.Cell / 2, 0) : s == 2 ? new Vector2(0, -a.Cell / 2) : new Vector2(0, a.Cell / 2));
                        float dd = Vector2.Distance(t, p);
                        // u keeps the query point's own position along the wall rather than the
                        // edge midpoint, so the opening lands where the point projects onto the
                        // wall.
                        if (dd < best) { best = dd; w = (s, s < 2 ? t.X : t.Y, s < 2 ? p.Y : p.X, dd); }
                    }
                }
            }
        return w;
    }

    /// <summary>
    /// Finds 4-connected blobs of obstacle cells that the slice did not cut and that touch both the
    /// floor and the outside; each blob becomes a 2.4 m door on its outer face. The parameters are
    /// the floor, the outside, the cut cells and the obstacle cells, and results are produced
    /// lazily as the caller iterates.
    /// </summary>
    private static IEnumerable<FacadeOpening> Gaps(BuildingAnalysis a, bool[,] inside, bool[,] outside, bool[,] walls, bool[,] closed)
    {
        int W = inside.GetLength(0), H = inside.GetLength(1);
        var seen = new bool[W, H];
        // The outermost row and column of the grid are never used as seeds.
        for (int x0 = 1; x0 < W - 1; x0++) for (int y0 = 1; y0 < H - 1; y0++)
            {
                if (seen[x0, y0] || !closed[x0, y0] || walls[x0, y0]) continue;
                var blob = new List<(int x, int y)>();
                var q = new Queue<(int, int)>(); q.Enqueue((x0, y0)); seen[x0, y0] = true;
                var touch = new int[4]; bool holds = false;
                while (q.Count > 0)
                {
                    var (x, y) = q.Dequeue(); blob.Add((x, y));
                    for (int s = 0; s < 4; s++)
                    {
                        int nx = x + (s == 0 ? -1 : s == 1 ? 1 : 0), ny = y + (s == 2 ? -1 : s == 3 ? 1 : 0);
                        if (nx < 0 || ny < 0 || nx >= W || ny >= H) continue;
                        if (outside[nx, ny]) touch[s]++;
                        if (inside[nx, ny]) holds = true;
                        if (!seen[nx, ny] && closed[nx, ny] && !walls[nx, ny]) { seen[nx, ny] = true; q.Enqueue((nx, ny)); }
                    }
                }
                // A blob that touches no floor cell, or no outside cell, yields no opening.
                if (!holds || touch.Max() == 0) continue;
                // The side where the blob touches the outside most: 0 west, 1 east, 2 south, 3 north
                int side = Array.IndexOf(touch, touch.Max());
                float axis = side < 2 ? blob.Min(c => c.y) : blob.Min(c => c.x), along = side < 2 ? blob.Max(c => c.y) : blob.Max(c => c.x);
                // Width is the blob's extent along the chosen facade. For example, cells y = 10 to
                // 14 give 5 cells, which is 1.0 m at 0.2 m cells, and a centre of da = (10 + 14 +
                // 1) / 2 = 12.5 cells from GridMin.
                float width = (along - axis + 1) * a.Cell;
                if (width < 0.7f || width > 5f) continue;
                float line;
                // The facade line is the blob's outer cell edge on that side, in cell units.
                switch (side) { case 0: line = blob.Min(c => c.x); break; case 1: line = blob.Max(c => c.x) + 1; break; case 2: line = blob.Min(c => c.y); break; default: line = blob.Max(c => c.y) + 1; break; }
                // centre of the gap on the facade line
                float da = (axis + along + 1) / 2f;
                var p = a.GridMin + (side < 2 ? new Vector2(line, da) : new Vector2(da, line)) * a.Cell;
                // Width is capped at 3.5 m. The score of 2.5 is above any glazed full opening (at
                // most 2.3) and below any door-named one (at least 3.07).
                yield return Make(a, side, side < 2 ? p.X : p.Y, side < 2 ? p.Y : p.X, MathF.Min(width, 3.5f), 0, 2.4f, true, "gap in the wall", 2.5f);
            }
    }

    /// <summary>Cells covered by a near-horizontal triangle that reaches above z.</summary>
    private static bool[,] Covered(Vector3[] loc, float z, Vector2 gmin, float cell, int W, int H)
    {
        // Twice the signed area of triangle abc in XY.
        float Cr(Vector2 a, Vector2 b, Vector2 c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        var g = new bool[W, H];
        for (int t = 0; t + 2 < loc.Length; t += 3)
        {
            var a = loc[t]; var b = loc[t + 1]; var c = loc[t + 2];
            // Faces lying entirely below z are skipped; a face that reaches above z covers its
            // cells even if its lowest point is lower.
            if (MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) < z) continue;
            var n = Vector3.Cross(b - a, c - a); float al = n.Length();
            if (al < 1e-5f) continue;
            // Only faces whose unit normal has a |Z| of at least 0.5, sloping at most 60°, count
            // as cover.
            if (MathF.Abs(n.Z / al) < 0.5f) continue;
            float x0 = MathF.Min(a.X, MathF.Min(b.X, c.X)), x1 = MathF.Max(a.X, MathF.Max(b.X, c.X));
            float y0 = MathF.Min(a.Y, MathF.Min(b.Y, c.Y)), y1 = MathF.Max(a.Y, MathF.Max(b.Y, c.Y));
            int ix0 = Math.Max(0, (int)((x0 - gmin.X) / cell)), ix1 = Math.Min(W - 1, (int)((x1 - gmin.X) / cell));
            int iy0 = Math.Max(0, (int)((y0 - gmin.Y) / cell)), iy1 = Math.Min(H - 1, (int)((y1 - gmin.Y) / cell));
            var av = new Vector2(a.X, a.Y); var bv = new Vector2(b.X, b.Y); var cv = new Vector2(c.X, c.Y);
            float dd = Cr(av, bv, cv);
            if (MathF.Abs(dd) < 1e-6f) continue;
            for (int x = ix0; x <= ix1; x++) for (int y = iy0; y <= iy1; y++)
                {
                    var p = gmin + new Vector2(x + 0.5f, y + 0.5f) * cell;
                    // Barycentric coordinates of the cell centre. Dividing by the signed area
                    // makes the test independent of winding, and the -0.01 tolerance keeps centres
                    // that lie on shared edges.
                    float u = Cr(bv, cv, p) / dd, v = Cr(cv, av, p) / dd, w = Cr(av, bv, p) / dd;
                    if (u >= -0.01f && v >= -0.01f && w >= -0.01f) g[x, y] = true;
                }
        }
        return g;
    }

    /// <summary>Keep only the biggest blob.</summary>
    private static bool[,] Largest(bool[,] g, int W, int H)
    {
        // Labels 4-connected blobs by breadth-first search and keeps the one with the most cells;
        // on a tie the first one found wins, and an all-false grid returns all false.
        var lab = new int[W, H]; int next = 0, best = 0, bestn = 0;
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++)
            {
                if (!g[x, y] || lab[x, y] != 0) continue;
                next++; int n = 0;
                var q = new Queue<(int, int)>(); q.Enqueue((x, y)); lab[x, y] = next;
                while (q.Count > 0)
                {
                    var (cx, cy) = q.Dequeue(); n++;
                    foreach (var (nx, ny) in new[] { (cx + 1, cy), (cx - 1, cy), (cx, cy + 1), (cx, cy - 1) })
                    {
                        if (nx < 0 || ny < 0 || nx >= W || ny >= H || !g[nx, ny] || lab[nx, ny] != 0) continue;
                        lab[nx, ny] = next; q.Enqueue((nx, ny));
                    }
                }
                if (n > bestn) { bestn = n; best = next; }
            }
        var o = new bool[W, H];
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) o[x, y] = lab[x, y] == best && best > 0;
        return o;
    }

    private static int Count(bool[,] g)
    {
        // A null grid counts as empty.
        if (g == null) return 0;
        int n = 0; foreach (var v in g) if (v) n++; return n;
    }

    /// <summary>Horizontal slice through the mesh at level z. Returns the enclosed
    /// inside, the ring of cells the slice cuts, the cells reachable from the grid edge
    /// and the obstacles (the ring plus enclosed pockets of its thickened band).</summary>
    private static (bool[,] Inside, bool[,] Ceil, bool[,] Outside, bool[,] Walls) Slice(Vector3[] loc, float z, Vector2 gmin, float cell, int W, int H)
    {
        var ceil = new bool[W, H];
        for (int t = 0; t + 2 < loc.Length; t += 3)
        {
            var a = loc[t]; var b = loc[t + 1]; var c = loc[t + 2];
            var pts = new List<Vector2>(2);
            void Edge(Vector3 p, Vector3 q)
            {
                // Adds the point where edge pq crosses height z, ignoring flat edges. A vertex
                // lying exactly at z is reported by both edges that meet there, and only the first
                // two points are used.
                if ((p.Z - z) * (q.Z - z) > 0 || p.Z == q.Z) return;
                float k = (z - p.Z) / (q.Z - p.Z);
                pts.Add(new Vector2(p.X + (q.X - p.X) * k, p.Y + (q.Y - p.Y) * k));
            }
            Edge(a, b); Edge(b, c); Edge(c, a);
            if (pts.Count < 2) continue;
            var p0 = pts[0]; var p1 = pts[1];
            float len = Vector2.Distance(p0, p1);
            // Steps of half a cell, dense enough to mark the cells along the segment.
            int steps = Math.Max(1, (int)(len / (cell * 0.5f)));
            for (int s = 0; s <= steps; s++)
            {
                var q = Vector2.Lerp(p0, p1, (float)s / steps);
                int x = (int)((q.X - gmin.X) / cell), y = (int)((q.Y - gmin.Y) / cell);
                if (x >= 0 && y >= 0 && x < W && y < H) ceil[x, y] = true;
            }
        }
        // Thicken the ring by about 1 m; the ring and whatever lies deeper than that
        // inside the thickened band block the flood from the grid edge, and what the
        // flood doesn't reach is inside.
        int thick = Math.Max(1, (int)MathF.Round(1.0f / cell));
        var dsRaw = Distance(ceil, W, H, invert: true);
        bool[,] reach = new bool[W, H];
        // reach marks every cell within thick cells of the cut ring, on either side of it.
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) reach[x, y] = dsRaw[x, y] <= thick;
        var dsReach = Distance(reach, W, H);
        var obs = new bool[W, H];
        // Obstacles are the ring plus band cells deeper than thick from the band's edge, with the
        // grid rim also counting as an edge.
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) obs[x, y] = ceil[x, y] || dsReach[x, y] > thick;
        var free = Flood(obs, W, H, 0);
        var islandOb = new bool[W, H];
        // Enclosed cells are those neither reachable from the grid edge nor obstacles.
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) islandOb[x, y] = !free[x, y] && !obs[x, y];
        // An enclosed area under 6 m² is discarded, leaving an all-false grid.
        if (Count(islandOb) * cell * cell < 6) islandOb = new bool[W, H];
        // Returned in the order: enclosed, cut ring, reachable, obstacles.
        return (islandOb, ceil, free, obs);
    }

    /// <summary>Cells reachable from the grid edge without crossing a wall; grow
    /// inflates the walls first.</summary>
    private static bool[,] Flood(bool[,] walls, int W, int H, int grow)
    {
        // With grow, the blocking set becomes every cell within grow 8-neighbour steps of a wall.
        var block = walls;
        if (grow > 0)
        {
            var dist = Distance(walls, W, H, invert: true);
            block = new bool[W, H];
            for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) block[x, y] = dist[x, y] <= grow;
        }
        var seen = new bool[W, H];
        var q = new Queue<(int, int)>();
        void Push(int x, int y) { if (x < 0 || y < 0 || x >= W || y >= H || seen[x, y] || block[x, y]) return; seen[x, y] = true; q.Enqueue((x, y)); }
        // Seeds every unblocked border cell, then spreads through 4-connected unblocked
        // neighbours.
        for (int x = 0; x < W; x++) { Push(x, 0); Push(x, H - 1); }
        for (int y = 0; y < H; y++) { Push(0, y); Push(W - 1, y); }
        while (q.Count > 0)
        {
            var (x, y) = q.Dequeue();
            Push(x + 1, y); Push(x - 1, y); Push(x, y + 1); Push(x, y - 1);
        }
        return seen;
    }

    /// <summary>8-neighbour distance to the nearest FALSE cell, the grid rim counting
    /// as 1 away. invert: distance to the nearest TRUE cell.</summary>
    private static int[,] Distance(bool[,] g, int W, int H, bool invert = false)
    {
        // Multi-source breadth-first search in which diagonal steps also cost 1, so results are
        // Chebyshev distances in cells; cells with no source stay at int.MaxValue.
        var dist = new int[W, H];
        var q = new Queue<(int, int)>();
        for (int x = 0; x < W; x++) for (int y = 0; y < H; y++)
                if (invert ? g[x, y] : !g[x, y]) { dist[x, y] = 0; q.Enqueue((x, y)); }
                else dist[x, y] = int.MaxValue;
        if (!invert)
        {
            // Without invert, border cells that are TRUE start at 1, as if a FALSE cell lay just
            // outside the grid. Example: a 5-cell-wide band of TRUE with FALSE on both sides gives
            // 1, 2, 3, 2, 1 across.
            for (int x = 0; x < W; x++) foreach (int y in new[] { 0, H - 1 }) if (dist[x, y] != 0) { dist[x, y] = 1; q.Enqueue((x, y)); }
            for (int y = 0; y < H; y++) foreach (int x in new[] { 0, W - 1 }) if (dist[x, y] != 0) { dist[x, y] = 1; q.Enqueue((x, y)); }
        }
        while (q.Count > 0)
        {
            var (cx, cy) = q.Dequeue();
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
                {
                    int x = cx + dx, y = cy + dy;
                    if (x < 0 || y < 0 || x >= W || y >= H) continue;
                    if (dist[x, y] > dist[cx, cy] + 1)
                    {
                        dist[x, y] = dist[cx, cy] + 1;
                        q.Enqueue((x, y));
                    }
                }
        }
        return dist;
    }

    /// <summary>Largest all-open rectangle in index coordinates (x0,y0,x1,y1 inclusive);
    /// when given, only rectangles containing the `must` cell count.</summary>
    private static (int x0, int y0, int x1, int y1)? MaxRect(bool[,] ok, int W, int H, (int a, int b, int c, int d)? must)
    {
        // h[x] counts the consecutive open cells ending at row y in column x, so each row forms a
        // histogram, and the stack finds the widest span for each bar height.
        var h = new int[W];
        long bestArea = 0;
        (int x0, int y0, int x1, int y1)? best = null;
        var st = new Stack<int>();
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++) h[x] = ok[x, y] ? h[x] + 1 : 0;
            st.Clear();
            // one column further right than the grid, to empty the stack
            for (int x = 0; x <= W; x++)
            {
                int cur = x < W ? h[x] : 0;
                // A popped bar spans from just right of the bar below it on the stack to x - 1,
                // and its top row is y - bh + 1.
                while (st.Count > 0 && h[st.Peek()] >= cur)
                {
                    int idx = st.Pop();
                    int bh = h[idx];
                    if (bh == 0) continue;
                    int left = st.Count > 0 ? st.Peek() + 1 : 0;
                    int right = x - 1;
                    long area = (long)bh * (right - left + 1);
                    if (area > bestArea)
                    {
                        var r = (x0: left, y0: y - bh + 1, x1: right, y1: y);
                        // With must, a larger candidate that misses the cell is skipped, so the
                        // result is the largest of the stack's candidates that contains the cell,
                        // or null when none does.
                        if (must.HasValue && !(must.Value.a >= r.x0 && must.Value.a <= r.x1 && must.Value.b >= r.y0 && must.Value.b <= r.y1)) continue;
                        bestArea = area;
                        best = r;
                    }
                }
                st.Push(x);
            }
        }
        return best;
    }

    /// <summary>Area of a scored rectangle for comparisons (0 on null).</summary>
    internal static long Area((int x0, int y0, int x1, int y1)? q)
    {
        // Cell count of inclusive index bounds; for example, (2, 3, 5, 4) is 4 by 2 = 8 cells.
        if (!q.HasValue) return 0;
        var r = q.Value;
        return (long)(r.x1 - r.x0 + 1) * (r.y1 - r.y0 + 1);
    }
}
