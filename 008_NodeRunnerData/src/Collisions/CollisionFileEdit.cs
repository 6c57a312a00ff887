namespace NodeRunner.Data.Collisions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;
using NodeRunner.Data.Models;
using IntList = System.Collections.Generic.List<int>;

/// <summary>
/// One picture's records and the ordered edits that amend them — <see cref="Removed"/>,
/// <see cref="Materials"/> and <see cref="Flags"/> key the file's polygon numbers, and
/// <see cref="Moves"/>, <see cref="Openings"/> and <see cref="Added"/> are applied in that
/// order over those records (<see cref="Apply"/>): moves first, then cuts on the moved
/// geometry, then additions.
/// </summary>
public sealed class CollisionFileEdit
{
    /// <summary>Polygon numbers taken out of the picture.</summary>
    public HashSet<int> Removed { get; init; } = [];

    /// <summary>Material overrides by polygon number, added triangles included.</summary>
    public Dictionary<int, byte> Materials { get; init; } = [];

    /// <summary>Flag overrides by polygon number, whole word, added triangles included.</summary>
    public Dictionary<int, ushort> Flags { get; init; } = [];

    /// <summary>Whole-polygon movements, by node picture numbers (<see cref="CollisionMove"/>).</summary>
    public List<CollisionMove> Moves { get; init; } = [];

    /// <summary>Openings cut out of the surface, by node picture number (<see cref="CollisionOpening"/>).</summary>
    public List<CollisionOpening> Openings { get; init; } = [];

    /// <summary>Entirely new triangles (moved with it when it moves) and their material and flags.</summary>
    public List<CollisionTriangle> Added { get; init; } = [];

    /// <summary>
    /// The added triangles' polygon numbers start here, clear of the picture's own numbers;
    /// removals, overrides and moves address them by these numbers.
    /// </summary>
    public const int AddedBase = 0x40000000;

    /// <summary>
    /// The added triangles this platform's own content puts on the map now: numbered from
    /// <see cref="AddedBase"/> in store order, gaps kept, removals skipped, moves applied —
    /// <see cref="Apply"/>'s order. Both the application below and the map show this list, so
    /// their geometry cannot drift apart.
    /// </summary>
    public IEnumerable<PlacedTriangle> AddedNow()
    {
        // The index in the stored list fixes the number, so a removed entry keeps its slot and
        // later numbers do not shift.
        for (var i = 0; i < Added.Count; i++)
        {
            // The third stored triangle, for example, is always 0x40000002, whatever was removed
            // before it.
            var number = AddedBase + i;
            if (Removed.Contains(number)) continue;
            var t = Added[i];
            var a = t.A; var b = t.B; var c = t.C;
            foreach (var move in Moves)
            {
                // Every move that lists this number applies, in list order, so two moves compose.
                if (Array.IndexOf(move.Polygons, number) < 0) continue;
                var matrix = move.Transform;
                a = Vector3.Transform(a, matrix); b = Vector3.Transform(b, matrix); c = Vector3.Transform(c, matrix);
            }
            // Overrides win over the stored material and flags, as they do for the picture's own
            // polygons.
            yield return new PlacedTriangle(number, a, b, c,
                Materials.GetValueOrDefault(number, t.Material),
                Flags.GetValueOrDefault(number, t.Flags));
        }
    }

    /// <summary>
    /// Not stored; it is worked out from the collections.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Removed.Count == 0 && Materials.Count == 0 && Flags.Count == 0
        && Moves.Count == 0 && Openings.Count == 0 && Added.Count == 0;

    /// <summary>
    /// Snapshot for the editor's undo: the collections are copied, so later edits to this one
    /// do not reach it.
    /// </summary>
    public CollisionFileEdit Copy() => new()
    {
        Removed = [.. Removed],
        Materials = new Dictionary<int, byte>(Materials),
        Flags = new Dictionary<int, ushort>(Flags),
        Moves = [.. Moves],
        Openings = [.. Openings],
        Added = [.. Added],
    };

    /// <summary>
    /// This platform's triangles, moved where <see cref="Moves"/> say, cut where <see cref="Openings"/>
    /// say, with the additions appended after (one mesh to load and draw). <see cref="IsEmpty"/> returns
    /// <paramref name="mesh"/> as it is.
    /// </summary>
    public CollisionMesh Apply(CollisionMesh mesh, bool withMoves = true)
    {
        // Moves and cuts amend the picture's own polygons: additions come after.
        var changed = ApplyChanges(mesh, withMoves);
        // Each cut sees the mesh left by the one before, so openings that overlap interact in list
        // order.
        foreach (var opening in Openings)
            changed = Cut(changed, opening.Value);
        // Added triangles go on last, so cuts never touch them and they keep their numbers.
        return Append(changed, [.. AddedNow()]);
    }

    private static CollisionMesh Append(CollisionMesh mesh, List<PlacedTriangle> added)
    {
        // Nothing to add: the same mesh object comes back.
        if (added.Count == 0) return mesh;
        var vertices = mesh.Vertices.ToList();
        var indices = mesh.Indices.ToList();
        var materials = mesh.Materials.ToList();
        // Flags are gathered per triangle through FlagsOf so that existing triangles keep theirs
        // in the rebuilt list.
        var flags = Enumerable.Range(0, mesh.TriangleCount).Select(mesh.FlagsOf).ToList();
        // Without one number per triangle, existing triangles get -1 so the added triangles'
        // numbers still line up with their own triangles.
        var polygons = mesh.Polygons.Count == mesh.TriangleCount
            ? mesh.Polygons.ToList()
            : Enumerable.Repeat(-1, mesh.TriangleCount).ToList();
        var min = mesh.BoundsMin;
        var max = mesh.BoundsMax;
        foreach (var triangle in added)
        {
            ReadOnlySpan<Vector3> corners = [triangle.A, triangle.B, triangle.C];
            foreach (var corner in corners)
            {
                // Each corner gets a vertex of its own, with no sharing, so three vertices per
                // added triangle.
                indices.Add(vertices.Count);
                vertices.Add(corner);
                min = Vector3.Min(min, corner);
                max = Vector3.Max(max, corner);
            }
            materials.Add(triangle.Material);
            flags.Add(triangle.Flags);
            polygons.Add(triangle.Number);
        }
        return new()
        {
            // Bounds widen to the additions (they can lie outside the picture's box).
            BoundsMin = min,
            BoundsMax = max,
            Vertices = vertices,
            Indices = indices,
            Materials = materials,
            Polygons = polygons,
            Flags = flags,
        };
    }

    /// <summary>
    /// One opening out of the actual surface (<see cref="WallOpening.Cut"/>): the triangles it
    /// removes are dropped, and the new vertices, weighted from their source triangle's corners,
    /// are appended with the new triangles, which take that triangle's material and flags and
    /// no polygon number.
    /// </summary>
    private static CollisionMesh Cut(CollisionMesh mesh, Opening opening)
    {
        var cut = WallOpening.Cut(mesh.Vertices, mesh.Indices, opening);
        // No cut leaves the mesh object unchanged.
        if (cut.IsEmpty) return mesh;
        var removed = cut.Removed.ToHashSet();
        var vertices = mesh.Vertices.ToList();
        // Capacities are estimates only; the lists still grow as needed.
        var indices = new IntList(mesh.Indices.Count + cut.Indices.Count);
        var materials = new List<byte>(mesh.Materials.Count + cut.Indices.Count / 3);
        var polygons = new IntList(mesh.Polygons.Count + cut.Indices.Count / 3);
        var flags = new List<ushort>(mesh.TriangleCount + cut.Indices.Count / 3);
        // The numbers are carried only when every triangle has one; otherwise the result has none.
        var stored = mesh.Polygons.Count == mesh.TriangleCount;
        for (var t = 0; t < mesh.TriangleCount; t++)
        {
            if (removed.Contains(t)) continue;
            indices.AddRange([mesh.Indices[t * 3], mesh.Indices[t * 3 + 1], mesh.Indices[t * 3 + 2]]);
            materials.Add(mesh.Materials[t]);
            flags.Add(mesh.FlagsOf(t));
            if (stored) polygons.Add(mesh.Polygons[t]);
        }
        // Cut vertices are indexed from zero, so they are shifted past the existing vertices.
        var first = vertices.Count;
        // Each new vertex is its source triangle's corners weighted by w; weights 0.5, 0.5, 0 give
        // the midpoint of the first edge.
        foreach (var (t, w) in cut.Vertices)
            vertices.Add(mesh.Vertices[mesh.Indices[t * 3]] * w.X
                       + mesh.Vertices[mesh.Indices[t * 3 + 1]] * w.Y
                       + mesh.Vertices[mesh.Indices[t * 3 + 2]] * w.Z);
        // The k + 2 bound drops a trailing partial triangle.
        for (var k = 0; k + 2 < cut.Indices.Count; k += 3)
        {
            indices.AddRange([first + cut.Indices[k], first + cut.Indices[k + 1], first + cut.Indices[k + 2]]);
            // A new triangle takes material and flags from the source of its first vertex only.
            materials.Add(mesh.Materials[cut.Vertices[cut.Indices[k]].Triangle]);
            flags.Add(mesh.FlagsOf(cut.Vertices[cut.Indices[k]].Triangle));
            // Cut pieces carry -1, so later removals and overrides by number cannot reach them.
            if (stored) polygons.Add(-1);
        }
        // Cut vertices lie on existing triangles, so the bounds stay as they were.
        return new()
        {
            BoundsMin = mesh.BoundsMin,
            BoundsMax = mesh.BoundsMax,
            Vertices = vertices,
            Indices = indices,
            Materials = materials,
            Polygons = polygons,
            Flags = flags,
        };
    }

    /// <summary>
    /// The same shape with remove/material/flag edits and moves applied. Nothing is rewritten and
    /// no file touched. Without such edits, or without a polygon number per triangle, returns
    /// <paramref name="mesh"/> as it is.
    /// </summary>
    private CollisionMesh ApplyChanges(CollisionMesh mesh, bool withMoves)
    {
        var moves = withMoves && Moves.Count > 0;
        // Edits key on polygon numbers, so a mesh without one per triangle is returned untouched.
        if ((Removed.Count == 0 && Materials.Count == 0 && Flags.Count == 0 && !moves) || mesh.Polygons.Count != mesh.TriangleCount)
            return mesh;
        // Removed triangles' vertices stay in the vertex list; only their indices are dropped.
        var vertices = moves ? CollisionMove.MoveVertices(mesh.Vertices, mesh.Indices, mesh.Polygons, Moves) : mesh.Vertices;
        var indices = new IntList(mesh.Indices.Count);
        var materials = new List<byte>(mesh.TriangleCount);
        var polygons = new IntList(mesh.TriangleCount);
        var flags = new List<ushort>(mesh.TriangleCount);
        for (var t = 0; t < mesh.TriangleCount; t++)
        {
            var polygon = mesh.Polygons[t];
            // A triangle numbered -1 is never removed or overridden.
            if (polygon >= 0 && Removed.Contains(polygon)) continue;
            indices.Add(mesh.Indices[t * 3]);
            indices.Add(mesh.Indices[t * 3 + 1]);
            indices.Add(mesh.Indices[t * 3 + 2]);
            materials.Add(polygon >= 0 && Materials.TryGetValue(polygon, out var material) ? material : mesh.Materials[t]);
            flags.Add(polygon >= 0 && Flags.TryGetValue(polygon, out var flag) ? flag : mesh.FlagsOf(t));
            polygons.Add(polygon);
        }
        var min = mesh.BoundsMin;
        var max = mesh.BoundsMax;
        // Bounds only grow here, so they also still include the vertices of removed triangles and
        // the old positions of moved ones.
        if (moves)
            foreach (var vertex in vertices)
            {
                min = Vector3.Min(min, vertex);
                max = Vector3.Max(max, vertex);
            }
        return new()
        {
            BoundsMin = min,
            BoundsMax = max,
            Vertices = vertices,
            Indices = indices,
            Materials = materials,
            Polygons = polygons,
            Flags = flags,
        };
    }
}
