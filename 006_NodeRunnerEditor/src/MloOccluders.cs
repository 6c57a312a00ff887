using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;
using System.Numerics;

namespace NodeRunner.Editor;

/// <summary>
/// Fits occluder boxes to the outer walls of an interior, from its rooms, the
/// portals that lead out of it and the near-vertical triangles of its collision.
/// </summary>
public static class MloOccluders
{
    // Each side of a room is sampled in one-metre cells, at most this many along an axis.
    private const float Cell = 1f;
    private const int MaxCells = 64;

    // How far past a side a cell is tested for a neighbouring room.
    private const float Probe = 0.6f;

    // Rays start this far inside the room, and walls are looked for this far either side of a side.
    private const float Search = 2f;

    // The deepest a wall is taken to run behind its nearest face.
    private const float MaxWallThickness = 1.5f;

    // Cells whose wall lies further than this from the median face are dropped.
    private const float SamePlane = 0.5f;

    // Clearance kept between a box and the faces of its wall.
    private const float Gap = 0.05f;

    // The thickest box fitted into a wall.
    private const float MaxBoxThickness = 0.5f;

    // Kept clear round an exit portal, and how far from a side its corners may lie.
    private const float PortalMargin = 0.3f;
    private const float PortalDistance = 2f;

    // Steeper than this off vertical and it is floor or ceiling, not the room's wall.
    private const float VerticalNormal = 0.3f;

    private sealed record Room(int Index, Vector3 Min, Vector3 Max);

    private readonly record struct Wall(Vector3 A, Vector3 B, Vector3 C, bool Glass);

    /// <summary>The narrowest occluder kept.</summary>
    public const float MinWidth = 1f;

    /// <summary>The lowest occluder kept.</summary>
    public const float MinHeight = 1.5f;

    /// <summary>The most boxes fitted for one interior.</summary>
    public const int MaxBoxes = 64;

    /// <summary>
    /// Boxes along each side of every room that no other room lies behind, kept clear
    /// of exit portals and fitted into the collision's walls, in world space.
    /// </summary>
    public static List<OccluderBox> Fit(
        MapEntity interior,
        Archetype archetype,
        CollisionMesh? collision,
        CollisionMaterials? materials = null)
    {
        // Room 0 is skipped by index, along with rooms of zero size and the room named "limbo" in
        // any case; portals into room 0 are the exits.
        var rooms = archetype.InteriorRooms
            .Select((r, i) => new Room(i, r.BoundsMin, r.BoundsMax))
            .Where(r => r.Index > 0
                        && r.Min != r.Max
                        && !archetype.InteriorRooms[r.Index].Name.Equals("limbo", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only portals with one end in room 0 and at least three corners are exits; any others are
        // ignored.
        var openings = archetype.InteriorPortals
            .Where(p => (p.RoomFrom == 0 || p.RoomTo == 0) && p.Corners.Count >= 3)
            .ToList();

        // Near-vertical triangles of the collision, without water.
        List<Wall> walls = collision == null ? [] : VerticalTriangles(collision, materials ?? CollisionMaterials.Empty);

        var transform = interior.Transform;
        // Yaw of the interior's transform, read from its first row; each box adds its own turn to
        // it, so any pitch or roll in the transform is not carried into the box's yaw.
        float yaw = MathF.Atan2(transform.M12, transform.M11);

        var boxes = new List<OccluderBox>();

        foreach (var room in rooms)
        foreach (int side in Enumerable.Range(0, 4))
        foreach (var (center, size, turn) in SideWalls(room, side, rooms, openings, walls, collision != null))
        {
            // The centre is moved into world space, but the size is not scaled by the transform.
            boxes.Add(new OccluderBox(0, Vector3.Transform(center, transform), size, yaw + turn));

            // Stops at MaxBoxes boxes, so rooms and sides later in the loop
            // get nothing once it is reached.
            if (boxes.Count >= MaxBoxes)
                return boxes;
        }

        return boxes;
    }

    /// <summary>
    /// The occluders along one side of a room, in the interior's own space, with
    /// the yaw that turns each onto the side.
    /// </summary>
    private static IEnumerable<(Vector3 Center, Vector3 Size, float Yaw)> SideWalls(
        Room room,
        int side,
        List<Room> rooms,
        List<InteriorPortal> openings,
        List<Wall> walls,
        bool hasCollision)
    {
        // The axis the side faces, the axis it runs along, and its outward normal.
        int axis = side / 2;
        int along = 1 - axis;
        float direction = side % 2 == 0 ? -1f : 1f;

        Vector3 normal = Axis(axis) * direction;
        Vector3 uAxis = Axis(along);
        // The side's plane is the room's min face for even sides and its max face for odd ones:
        // side 0 is -X, 1 is +X, 2 is -Y, 3 is +Y.
        float plane = Get(direction < 0 ? room.Min : room.Max, axis);

        float u0 = Get(room.Min, along), u1 = Get(room.Max, along);
        float z0 = room.Min.Z, z1 = room.Max.Z;

        // A point on the side's plane, by its place along the side and its height,
        // moved along the normal.
        Vector3 Point(float u, float z, float offset) =>
            Set(uAxis * u + Vector3.UnitZ * z, axis, plane) + normal * offset;

        // A portal with a corner this far off the plane opens somewhere else.
        bool Away(Vector3 c) => MathF.Abs(Get(c, axis) - plane) > PortalDistance;
        float U(Vector3 c) => Get(c, along);
        float Z(Vector3 c) => c.Z;

        // Whole cells, at most MaxCells along either axis.
        int uCells = Math.Clamp((int)MathF.Round((u1 - u0) / Cell), 1, MaxCells);
        // Cells stretch to fit the room exactly: a 5.4 m side gives 5 cells of 1.08 m, and a 0.3 m
        // side still gives one cell of 0.3 m.
        int vCells = Math.Clamp((int)MathF.Round((z1 - z0) / Cell), 1, MaxCells);
        float uStep = (u1 - u0) / uCells;
        float vStep = (z1 - z0) / vCells;

        var blocked = new bool[uCells, vCells];
        bool any = false;

        for (int i = 0; i < uCells; i++)
        for (int j = 0; j < vCells; j++)
        {
            // The probe is 0.6 m out from the side's plane, so a neighbour sharing the face or
            // lying up to 0.6 m away counts as behind it.
            Vector3 behind = Point(u0 + (i + 0.5f) * uStep, z0 + (j + 0.5f) * vStep, Probe);

            // Blocked when no other room lies just behind the cell.
            blocked[i, j] = !rooms.Any(r => r != room && Inside(r, behind));
            any |= blocked[i, j];
        }

        // Every cell of this side leads into another room.
        if (!any)
            yield break;

        foreach (var portal in openings)
        {
            // A portal with any corner more than 2 m off the plane belongs to another side.
            if (portal.Corners.Any(Away))
                continue;

            float umin = portal.Corners.Min(U) - PortalMargin;
            float umax = portal.Corners.Max(U) + PortalMargin;
            float zmin = portal.Corners.Min(Z) - PortalMargin;
            float zmax = portal.Corners.Max(Z) + PortalMargin;

            // A portal no wider than its margins leaves the side closed.
            if (umax - umin <= 2 * PortalMargin + Gap) continue;

            // Cells overlapping the exit stay open.
            for (int i = 0; i < uCells; i++)
            for (int j = 0; j < vCells; j++)
            {
                // Overlap is strict: a cell that only touches the widened portal bounds at an edge
                // stays blocked.
                if (u0 + (i + 1) * uStep <= umin || u0 + i * uStep >= umax
                    || z0 + (j + 1) * vStep <= zmin || z0 + j * vStep >= zmax)
                    continue;

                blocked[i, j] = false;
            }
        }

        // The box's front and back, measured outwards from the side's plane.
        float front = 0f;
        float back = 0f;

        if (hasCollision)
        {
            // The nearest wall face behind each cell, and how deep the wall runs there.
            var near = new float?[uCells, vCells];
            var far = new float[uCells, vCells];

            // Walls within the search distance of the side's plane.
            var bounding = walls.Where(t => Near(t, axis, plane)).ToList();

            for (int i = 0; i < uCells; i++)
            for (int j = 0; j < vCells; j++)
            {
                if (!blocked[i, j])
                    continue;

                // The ray starts 2 m inside the room and runs outwards, so distances are shifted
                // back by Search to measure from the plane; a hit up to 4 m along is kept, i.e.
                // from 2 m inside to 2 m outside.
                Vector3 from = Point(u0 + (i + 0.5f) * uStep, z0 + (j + 0.5f) * vStep, -Search);

                float nearest = float.MaxValue;
                float furthest = float.MinValue;
                bool through = false;

                foreach (var t in bounding)
                {
                    if (Hit(from, normal, t) is not float d || d > 2 * Search)
                        continue;

                    // A ray that meets glass sees through the side.
                    through |= t.Glass;
                    nearest = MathF.Min(nearest, d);
                    furthest = MathF.Max(furthest, d);
                }

                // Any glass hit opens the cell, even when an opaque face lies nearer.
                if (nearest == float.MaxValue || through)
                {
                    // No wall behind this cell, or one that can be seen through.
                    blocked[i, j] = false;
                    continue;
                }

                near[i, j] = nearest - Search;
                // Depth is capped at 1.5 m behind the nearest face: hits at 2.1 and 4.0 along the
                // ray give near 0.1 and far 1.6.
                far[i, j] = MathF.Min(furthest, nearest + MaxWallThickness) - Search;
            }

            var gaps = near.Cast<float?>().OfType<float>().ToList();
            // Every cell open after the ray test means no box on this side.
            if (gaps.Count == 0) yield break;

            // The wall's face, at the median distance of the cells.
            front = Median(gaps);

            // Cells whose wall stands off that face are dropped; the rest give the wall's depth.
            var tops = new List<float>();

            for (int i = 0; i < uCells; i++)
            for (int j = 0; j < vCells; j++)
            {
                if (near[i, j] is not float n) continue;

                // Cells more than 0.5 m off the median face are opened, so the box sits in one
                // plane.
                if (MathF.Abs(n - front) > SamePlane)
                {
                    blocked[i, j] = false;
                    continue;
                }

                tops.Add(far[i, j]);
            }

            // Back is never in front of the face, so the wall's depth is never negative.
            back = MathF.Max(front, Median(tops));
        }

        // Inside the wall and clear of its faces, or a thin box centred on it where
        // the wall is too thin for that.
        if (back - front >= 0.35f)
        {
            front += Gap;
            back = MathF.Min(back - Gap, front + MaxBoxThickness);
        }
        else
        {
            // Thinner walls, and sides without collision, where front and back are both 0, get a
            // 0.25 m box centred on the wall.
            float mid = (front + back) / 2f;
            front = mid - 0.125f;
            back = mid + 0.125f;
        }

        // Whole cells, each occluder a run of them across the side.
        foreach (var (i0, j0, i1, j1) in Rectangles(blocked))
        {
            float width = (i1 - i0) * uStep;
            float height = (j1 - j0) * vStep;

            // Rectangles under 1 m wide or 1.5 m tall are dropped, after merging, so small runs of
            // cells give nothing.
            if (width < MinWidth || height < MinHeight)
                continue;

            Vector3 center = Point(u0 + (i0 + i1) * 0.5f * uStep, z0 + (j0 + j1) * 0.5f * vStep,
                (front + back) / 2f);

            // Boxes on X-facing sides turn a quarter turn so their width runs along Y.
            float turn = axis == 0 ? MathF.PI / 2f : 0f;
            yield return (center, new Vector3(width, back - front, height), turn);
        }
    }

    /// <summary>
    /// The rectangles the occupied cells break into. Each is widened along the first
    /// axis, then grown along the second while every cell under it is occupied and
    /// not yet taken by another rectangle.
    /// </summary>
    private static IEnumerable<(int I0, int J0, int I1, int J1)> Rectangles(bool[,] cells)
    {
        int width = cells.GetLength(0);
        int height = cells.GetLength(1);
        var used = new bool[width, height];

        // Rows are scanned lowest first, so each rectangle starts at its lowest, leftmost free
        // cell.
        for (int j = 0; j < height; j++)
        for (int i = 0; i < width; i++)
        {
            if (!cells[i, j] || used[i, j])
                continue;

            int i1 = i;
            // Takes the longest run along the first axis from this cell in the current row, never
            // through a taken cell.
            while (i1 < width && cells[i1, j] && !used[i1, j])
                i1++;

            int j1 = j + 1;
            // A row is added only if every cell across the run is occupied and free, so rectangles
            // never overlap.
            while (j1 < height && Enumerable.Range(i, i1 - i).All(k => cells[k, j1] && !used[k, j1]))
                j1++;

            for (int u = i; u < i1; u++)
            for (int v = j; v < j1; v++)
                used[u, v] = true;

            yield return (i, j, i1, j1);
        }
    }

    /// <summary>
    /// The collision's near-vertical triangles. Floors, ceilings and water are
    /// skipped, and triangles of glass are marked as such.
    /// </summary>
    private static List<Wall> VerticalTriangles(CollisionMesh mesh, CollisionMaterials materials)
    {
        var walls = new List<Wall>();

        // Only whole triangles are read; one or two trailing indices are ignored.
        for (int i = 0; i + 2 < mesh.Indices.Count; i += 3)
        {
            var a = mesh.Vertices[mesh.Indices[i]];
            var b = mesh.Vertices[mesh.Indices[i + 1]];
            var c = mesh.Vertices[mesh.Indices[i + 2]];

            var n = Vector3.Cross(b - a, c - a);
            float length = n.Length();

            // Degenerate triangles are skipped; otherwise those whose normal has a vertical share
            // of 0.3 or more are floor or ceiling.
            if (length <= 1e-6f || MathF.Abs(n.Z) / length >= VerticalNormal)
                continue;

            // Triangles past the end of the material list are treated as concrete.
            var kind = i / 3 < mesh.Materials.Count
                ? materials.Surface(mesh.Materials[i / 3])
                : CollisionSurface.Building;

            if (kind == CollisionSurface.Water)
                continue;

            walls.Add(new Wall(a, b, c, kind == CollisionSurface.Glass));
        }

        return walls;
    }

    /// <summary>Whether a triangle reaches within the search distance of the side's plane.</summary>
    private static bool Near(Wall t, int axis, float plane)
    {
        float low = MathF.Min(Get(t.A, axis), MathF.Min(Get(t.B, axis), Get(t.C, axis)));
        float high = MathF.Max(Get(t.A, axis), MathF.Max(Get(t.B, axis), Get(t.C, axis)));

        return high >= plane - Search && low <= plane + Search;
    }

    /// <summary>Möller–Trumbore: the distance along the ray to the triangle, or null if it misses.</summary>
    private static float? Hit(Vector3 origin, Vector3 direction, Wall t)
    {
        var edge1 = t.B - t.A;
        var edge2 = t.C - t.A;

        var h = Vector3.Cross(direction, edge2);
        float det = Vector3.Dot(edge1, h);

        // A ray parallel to the triangle's plane never hits it.
        if (MathF.Abs(det) < 1e-8f)
            return null;

        float inv = 1f / det;
        var s = origin - t.A;
        float u = Vector3.Dot(s, h) * inv;

        if (u < 0f || u > 1f)
            return null;

        var q = Vector3.Cross(s, edge1);
        float v = Vector3.Dot(direction, q) * inv;

        if (v < 0f || u + v > 1f)
            return null;

        float d = Vector3.Dot(edge2, q) * inv;

        // Hits behind the origin are dropped; either winding counts, as det may be negative.
        return d >= 0f ? d : null;
    }

    /// <summary>Inside a room or on its boundary.</summary>
    private static bool Inside(Room r, Vector3 p) =>
        p.X >= r.Min.X && p.X <= r.Max.X &&
        p.Y >= r.Min.Y && p.Y <= r.Max.Y &&
        p.Z >= r.Min.Z && p.Z <= r.Max.Z;

    /// <summary>
    /// Sorts the list in place and takes the upper middle value for an even count; the list must
    /// not be empty.
    /// </summary>
    private static float Median(List<float> values)
    {
        values.Sort();
        return values[values.Count / 2];
    }

    private static Vector3 Axis(int axis) => axis == 0 ? Vector3.UnitX : Vector3.UnitY;
    /// <summary>
    /// Only X and Y are handled: any axis other than 0 is Y.
    /// </summary>
    private static float Get(Vector3 v, int axis) => axis == 0 ? v.X : v.Y;
    private static Vector3 Set(Vector3 v, int axis, float value) =>
        axis == 0 ? v with { X = value } : v with { Y = value };
}
