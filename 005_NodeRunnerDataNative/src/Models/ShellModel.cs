using System.Numerics;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Native.Models;

// Creates a new shell geometry from the given faces, grafted onto a copy of a source model. The
// source model's own triangles are hidden. The faces are appended to the source's most-used
// vertical geometry and its most-used upward-facing geometry.
public static class ShellModel
{
    public readonly record struct Face(
        bool Floor, Vector3[] Corners, Vector2[] TexCoords, Vector3 Normal, Vector3 Across);

    public static (ResourceHeader Header, byte[] Data)? Build(ResourceHeader header, byte[] source,
        uint modelHash, IReadOnlyList<Face> faces, out string? error)
    {
        error = null;
        var geometries = DrawableReader.StoredGeometries(source, header, ".ydr", modelHash);
        if (geometries.Count == 0) { error = "Le modèle source n'a aucune partie lisible."; return null; }

        // Only the top level is drawn, and only geometries with readable vertices.
        int top = geometries.Min(g => g.Level);
        var parts = geometries.Where(g => g.Level == top && g.Vertices != null
            && g.VertexAt >= 0 && g.VertexCount > 0).ToList();
        if (parts.Count == 0)
        { error = "Les sommets de ce modèle sont dans un format que NodeRunner ne sait pas encore modifier."; return null; }

        // Floor faces need the geometry with the most near-vertical triangle area, non-floor faces
        // the one with the most upward-facing area. If no triangle qualifies, both fall back to
        // the first drawable part.
        var floorGeo = MostUsed(parts, upright: true) ?? parts[0];
        var wallGeo = MostUsed(parts, upright: false) ?? floorGeo;

        var data = (byte[])source.Clone();

        // Hide the source geometry's own triangles first, so the shell replaces the model outright
        // instead of stacking on top of it.
        DrawablePatch.HideTriangles(data,
            geometries.SelectMany(g => Enumerable.Range(0, g.Indices.Length / 3).Select(t => (g.IndicesAt, t))));

        var additions = new List<DrawableAppend.Addition>();
        // Non-floor faces go onto the most vertical geometry, floor faces onto the most
        // upward-facing one; each group is built in its own geometry's vertex layout.
        foreach (var (geometry, part) in new[] { (floorGeo, faces.Where(f => !f.Floor).ToList()),
                                                 (wallGeo, faces.Where(f => f.Floor).ToList()) })
        {
            if (part.Count == 0) continue;
            var vertices = new List<DrawableReader.VertexValues>();
            var indices = new List<ushort>();
            foreach (var face in part)
            {
                var basev = vertices.Count;
                // Each face is a quad of exactly four corners and four texture coordinates, split
                // into two triangles (0,1,2) and (0,2,3). The indices are ushort, so one group
                // holds at most 16384 faces before basev wraps.
                for (int c = 0; c < 4; c++)
                    vertices.Add(new DrawableReader.VertexValues(face.Corners[c], face.Normal,
                        face.TexCoords[c], Vector4.One, new Vector4(face.Across, 1f)));
                indices.AddRange(new[] { (ushort)basev, (ushort)(basev + 1), (ushort)(basev + 2),
                                         (ushort)basev, (ushort)(basev + 2), (ushort)(basev + 3) });
            }
            var existing = additions.FirstOrDefault(a => a.Geometry == geometry);
            if (existing != null)
            {
                // Both groups can land on one geometry: build this group on its own, then join the
                // two streams end to end.
                additions.Remove(existing);
                var more = DrawableAppend.Make(data, geometry, vertices, indices.ToArray());
                // If the second group cannot be built, the existing addition has already been
                // removed, so neither group is added for this geometry.
                if (more != null)
                {
                    // The first stream's vertex count is its byte length over the stride. For
                    // example, 960 bytes at stride 48 gives offset 20, so the second stream's
                    // index 0 becomes 20.
                    int offset = existing.Vertices!.Length / geometry.Stride;
                    additions.Add(existing with
                    {
                        Vertices = [.. existing.Vertices, .. more.Vertices!],
                        Indices = [.. existing.Indices, .. more.Indices!.Select(i => (ushort)(i + offset))],
                    });
                }
            }
            else
            {
                var shell = DrawableAppend.Make(data, geometry, vertices, indices.ToArray());
                if (shell == null) { error = "Les sommets de ce modèle sont dans un format que NodeRunner ne sait pas encore modifier."; return null; }
                additions.Add(shell);
            }
        }

        try
        {
            // The system length is read from the original header before Apply returns the new one.
            int systemLength = DrawableAppend.SystemLength(header);
            var (newHeader, result) = DrawableAppend.Apply(header, data, systemLength, geometries, additions);
            var whole = faces.SelectMany(f => f.Corners).ToList();
            // The bounds grow by every face corner, including faces that went to another geometry.
            foreach (var addition in additions) DrawableAppend.Grow(result, addition.Geometry, whole);
            return (newHeader, result);
        }
        catch (InvalidDataException ex) { error = ex.Message; return null; }
    }

    private static DrawableReader.StoredGeometry? MostUsed(List<DrawableReader.StoredGeometry> geometries, bool upright)
    {
        DrawableReader.StoredGeometry? best = null;
        var bestArea = 0f;
        foreach (var geometry in geometries)
        {
            var area = 0f;
            // A trailing partial triangle is ignored.
            for (int t = 0; t * 3 + 2 < geometry.Indices.Length; t++)
            {
                var a = geometry.Positions[geometry.Indices[t * 3]];
                var normal = Vector3.Cross(geometry.Positions[geometry.Indices[t * 3 + 1]] - a,
                    geometry.Positions[geometry.Indices[t * 3 + 2]] - a);
                var length = normal.Length();
                // Degenerate triangles give no usable normal, so they are skipped instead of
                // dividing by zero.
                if (length < 1e-8f) continue;
                var z = normal.Z / length;
                // The cross product's length is twice the triangle's area. Upright means |z| below
                // 0.2 of the unit normal, and upward means z above 0.8. Downward faces never
                // count.
                if ((upright && MathF.Abs(z) < 0.2f) || (!upright && z > 0.8f)) area += length * 0.5f;
            }
            // A strict comparison keeps the earliest geometry on ties and returns null when every
            // area is zero.
            if (area > bestArea) { bestArea = area; best = geometry; }
        }
        return best;
    }
}
