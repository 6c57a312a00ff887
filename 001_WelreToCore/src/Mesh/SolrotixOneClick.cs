namespace WelreTo.Core.Mesh;

/// <summary>
/// The one-click normals clean-up of a model (<see cref="MeshOps.SolrotixOneClick"/>: weld,
/// triangle pairs to quads, auto smooth by angle), with the counts it reports and the summary file
/// it leaves beside the model's materials.
/// </summary>
public static class SolrotixOneClick
{
    /// <summary>What one conversion did, and the mesh's size after it.</summary>
    public readonly record struct Summary(int VerticesMerged, int QuadsCreated, int Vertices, int Faces);

    /// <summary>Converts <paramref name="m"/> in place; faces sharing an edge at less than
    /// <paramref name="angle"/> degrees come out smooth.</summary>
    public static Summary Convert(PolyMesh m, float angle = 42f)
    {
        var (welded, quads) = MeshOps.SolrotixOneClick(m, angle);
        return new Summary(welded, quads, m.Verts.Count, m.Faces.Count);
    }

    /// <summary>Writes "&lt;name&gt;_oneclick.txt" into <paramref name="dir"/> (created when
    /// missing; an empty folder is the working folder) and returns its path.</summary>
    public static string WriteSummary(string dir, string name, float angle, Summary s)
    {
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(dir, safe + "_oneclick.txt");
        File.WriteAllText(path,
            $"Solrotix One Click: {name}\n" +
            $"auto smooth angle: {angle:0.#} deg\n" +
            $"vertices merged: {s.VerticesMerged}\n" +
            $"quads created: {s.QuadsCreated}\n" +
            $"result: {s.Vertices} vertices, {s.Faces} faces\n");
        return path;
    }
}
