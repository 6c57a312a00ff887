using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

/// <summary>The sizes the Create menu builds its primitives with (metres, segment counts); the
/// toolbar and the API's "params" set them by field name.</summary>
public sealed class CreateParams
{
    public float Width = 2f, Length = 2f, Height = 2f;
    public float Radius = 1f, Radius2 = 0.5f;
    public int WSegs = 1, LSegs = 1, HSegs = 1;
    public int Sides = 24, Segments = 24, Steps = 12;
    public float RoomWidth = 6f, RoomLength = 5f, RoomHeight = 3f;
    public float WallThickness = 0.2f;
    public float DoorWidth = 1f, DoorHeight = 2.1f;
    public float StairWidth = 1.2f, StairRise = 0.18f, StairRun = 0.28f;
    /// <summary>A panel's size along X, Y and Z when not zero (it wins over Width, Length and Height).</summary>
    public Vector3 Scale;
    /// <summary>A shelf panel's sticks: along it, and on its top and bottom edges.</summary>
    public int NumSticks, BillyTopSticks, BillyBottomSticks;
    /// <summary>The panel stands on z = 0 instead of being centred on it.</summary>
    public bool BaseAtZero;
}

public sealed partial class EditorApp
{
    /// <summary>The mesh, default name and GTA type of a primitive of <paramref name="k"/>, sized
    /// from <see cref="Params"/>.</summary>
    private (PolyMesh Mesh, string Name, GtaObjectType Type) BuildPrimitive(CreateKind k)
    {
        var p = Params;
        int mat = selectedMaterial;
        return k switch
        {
            CreateKind.Box => (Primitives.Box(p.Width, p.Length, p.Height, p.WSegs, p.LSegs, p.HSegs, mat), "Box", GtaObjectType.Mesh),
            CreateKind.Sphere => (Primitives.Sphere(p.Radius, p.Segments, true, mat), "Sphere", GtaObjectType.Mesh),
            CreateKind.Cylinder => (Primitives.Cylinder(p.Radius, p.Height, p.Sides, p.HSegs, true, mat), "Cylinder", GtaObjectType.Mesh),
            CreateKind.Cone => (Primitives.Cone(p.Radius, 0f, p.Height, p.Sides, true, mat, p.HSegs), "Cone", GtaObjectType.Mesh),
            CreateKind.Tube => (Tube(p, mat), "Tube", GtaObjectType.Mesh),
            CreateKind.Plane => (Primitives.Plane(p.Width, p.Length, p.WSegs, p.LSegs, mat), "Plane", GtaObjectType.Mesh),
            CreateKind.Tufted => (Tufted(p, mat), "Tufted Cushion", GtaObjectType.Mesh),
            CreateKind.Hpanel => (Panel(p, mat), "Panel", GtaObjectType.Mesh),
            CreateKind.Room => (Primitives.Room(p.RoomWidth, p.RoomLength, p.RoomHeight, mat), "Room", GtaObjectType.MloRoom),
            CreateKind.Wall => (Primitives.Box(p.Width, p.WallThickness, p.RoomHeight, p.WSegs, 1, p.HSegs, mat), "Wall", GtaObjectType.Mesh),
            CreateKind.Stairs => (Stairs(p, mat), "Stairs", GtaObjectType.Mesh),
            CreateKind.Door => (Primitives.Door(p.DoorWidth, p.DoorHeight, 0.05f, mat), "Door", GtaObjectType.Mesh),
            CreateKind.Portal => (Primitives.Plane(p.DoorWidth, p.DoorHeight, 1, 1, mat), "Portal", GtaObjectType.Portal),
            CreateKind.CollisionBox => (Primitives.Box(p.Width, p.Length, p.Height, 1, 1, 1, mat), "Collision", GtaObjectType.CollisionBox),
            CreateKind.Empty => (new PolyMesh(), "Empty", GtaObjectType.Group),
            _ => throw new ArgumentOutOfRangeException(nameof(k), k, "not a primitive"),
        };
    }

    /// <summary>A tube: an outer cylinder with a smaller one cut through it, built as a cone of
    /// radius <see cref="CreateParams.Radius"/> joined with an inverted inner wall.</summary>
    private static PolyMesh Tube(CreateParams p, int mat)
    {
        var outer = Primitives.Cylinder(p.Radius, p.Height, p.Sides, p.HSegs, false, mat);
        var inner = Primitives.Cylinder(MathF.Min(p.Radius2, p.Radius * 0.95f), p.Height, p.Sides, p.HSegs, false, mat);
        MeshOps.FlipAll(inner);
        return Joined(new[] { outer, inner });
    }

    /// <summary>A cushion: a box whose top is split finely and pulled down at a grid of buttons.</summary>
    private static PolyMesh Tufted(CreateParams p, int mat)
    {
        int n = Math.Max(4, p.WSegs * 4);
        var m = Primitives.Box(p.Width, p.Length, MathF.Max(0.05f, p.Height * 0.15f), n, n, 1, mat);
        float top = m.Verts.Max(v => v.Z);
        for (int i = 0; i < m.Verts.Count; i++)
        {
            var v = m.Verts[i];
            if (v.Z < top - 1e-4f) continue;
            float u = v.X / p.Width * 4f, w = v.Y / p.Length * 4f;
            float dip = MathF.Pow(MathF.Abs(MathF.Cos(u * MathF.PI)) * MathF.Abs(MathF.Cos(w * MathF.PI)), 8f);
            m.Verts[i] = v - new Vector3(0, 0, dip * p.Height * 0.06f);
        }
        return m;
    }

    /// <summary>A flat panel of <see cref="CreateParams.Scale"/> (or the width, a 5 cm thickness and
    /// the height), with its sticks as thin boxes along it, standing on z = 0 when asked.</summary>
    private static PolyMesh Panel(CreateParams p, int mat)
    {
        var size = p.Scale != Vector3.Zero ? p.Scale : new Vector3(p.Width, 0.05f, p.Height);
        var parts = new List<PolyMesh> { Primitives.Box(size.X, size.Y, size.Z, p.WSegs, 1, p.HSegs, mat) };
        int sticks = p.NumSticks + p.BillyTopSticks + p.BillyBottomSticks;
        for (int i = 0; i < sticks; i++)
        {
            var s = Primitives.Box(0.02f, size.Y * 1.2f, 0.02f, 1, 1, 1, mat);
            float x = -size.X * 0.5f + size.X * (i + 1) / (sticks + 1);
            float z = i < p.NumSticks ? 0f : i < p.NumSticks + p.BillyTopSticks ? size.Z * 0.5f : -size.Z * 0.5f;
            for (int v = 0; v < s.Verts.Count; v++) s.Verts[v] += new Vector3(x, 0, z);
            parts.Add(s);
        }
        var m = Joined(parts);
        if (p.BaseAtZero)
        {
            float lo = m.Verts.Min(v => v.Z);
            for (int v = 0; v < m.Verts.Count; v++) m.Verts[v] -= new Vector3(0, 0, lo);
        }
        return m;
    }

    /// <summary>A straight flight of stairs, one box per step.</summary>
    private static PolyMesh Stairs(CreateParams p, int mat)
    {
        int steps = Math.Max(1, p.Steps);
        var parts = new List<PolyMesh>();
        for (int i = 0; i < steps; i++)
        {
            var b = Primitives.Box(p.StairWidth, p.StairRun, p.StairRise * (i + 1), 1, 1, 1, mat);
            for (int v = 0; v < b.Verts.Count; v++) b.Verts[v] += new Vector3(0, i * p.StairRun, 0);
            parts.Add(b);
        }
        return Joined(parts);
    }

    /// <summary>One mesh holding all the parts' vertices and faces.</summary>
    private static PolyMesh Joined(IEnumerable<PolyMesh> parts)
    {
        var m = new PolyMesh();
        foreach (var part in parts)
        {
            int off = m.Verts.Count;
            m.Verts.AddRange(part.Verts);
            foreach (var f in part.Faces)
            {
                var c = f.Clone();
                c.V = c.V.Select(i => i + off).ToArray();
                m.Faces.Add(c);
            }
        }
        return m;
    }

    /// <summary>Adds a primitive of <paramref name="k"/> at the 3D cursor as one undo step and
    /// selects it.</summary>
    private void AddPrimitive(CreateKind k)
    {
        if (k is CreateKind.ShapeRectangle or CreateKind.ShapeCircle or CreateKind.ShapeArc) { CreateShapeKind(k); return; }
        if (k == CreateKind.None) return;
        var (mesh, name, type) = BuildPrimitive(k);
        var o = AddObject(name, mesh, Cursor3D, type);
        if (o == null) return;
        lastAdd = (k, o.Id);
        lastAddVersion = o.Version;
        adjustOpen = true;
    }

    /// <summary>A shape of the kind the Create menu names (rectangle, circle or arc).</summary>
    public SceneObject CreateShapeKind(CreateKind k) => CreateShapeKind(k - CreateKind.ShapeRectangle + 1);
}
