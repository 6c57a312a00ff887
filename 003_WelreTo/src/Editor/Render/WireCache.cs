using System.Collections.Generic;
using System.Numerics;
using SharpDX.Direct3D11;
using WelreTo.Core.Mesh;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Editor;

/// <summary>
/// The wireframe of each object as a vertex buffer of line segments, kept on the graphics card
/// until the object's mesh changes (its version or whether the cage or the evaluated mesh is
/// drawn) or the object is gone.
/// </summary>
internal sealed class WireCache : IDisposable
{
    private readonly Dictionary<int, (bool Editing, int Version, Buffer Buffer, int Edges)> items = new();

    /// <summary>The object's wire buffer and its edge count, built from <paramref name="source"/>
    /// when missing or out of date.</summary>
    public (Buffer Buffer, int Edges) Get(Device device, int id, bool editing, int version, Func<(List<Vector3> Verts, EdgeKey[] Edges)> source)
    {
        if (items.TryGetValue(id, out var e) && e.Editing == editing && e.Version == version) return (e.Buffer, e.Edges);
        e.Buffer?.Dispose();
        var (verts, edges) = source();
        var pts = new Vector3[Math.Max(2, edges.Length * 2)];
        for (int i = 0; i < edges.Length; i++) { pts[i * 2] = verts[edges[i].A]; pts[i * 2 + 1] = verts[edges[i].B]; }
        var buf = Buffer.Create(device, BindFlags.VertexBuffer, pts);
        items[id] = (editing, version, buf, edges.Length);
        return (buf, edges.Length);
    }

    /// <summary>Some points of an object moved: its buffer is rebuilt on the next draw.</summary>
    public void HintPointsMoved(int id, int oldVersion, int newVersion, int[] moved, List<Vector3> verts)
    {
        if (items.TryGetValue(id, out var e) && e.Version == oldVersion) { e.Buffer?.Dispose(); items.Remove(id); }
    }

    /// <summary>Drops the buffers of objects no longer in the scene.</summary>
    public void Collect(HashSet<int> live)
    {
        foreach (int id in items.Keys.Where(k => !live.Contains(k)).ToList()) { items[id].Buffer?.Dispose(); items.Remove(id); }
    }

    public void Dispose()
    {
        foreach (var e in items.Values) e.Buffer?.Dispose();
        items.Clear();
    }
}
