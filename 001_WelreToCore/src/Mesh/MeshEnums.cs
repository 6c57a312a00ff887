namespace WelreTo.Core.Mesh;

/// <summary>The editing level: whole objects (no sub-object level) or the parts of a mesh (faces
/// picked one by one, or all the faces of a material).</summary>
public enum SubObject
{
    Object, Vertex, Edge, Border, Polygon, Element, Material,
    None = Object, Objects = Object, Face = Polygon, Poly = Polygon,
}

/// <summary>The sculpt brush in use (see <see cref="Sculpt"/>); Draw raises the surface, Grab is
/// dragged by the editor's sculpt session.</summary>
public enum SculptBrush { Draw, Inflate, Smooth, Relax, Flatten, Pinch, Grab, Raise = Draw }

/// <summary>Which faces <see cref="Surfaces.Region"/> picks: the connected region within the angle, or
/// every face of a normal class.</summary>
public enum SurfaceScope { Element, Whole, Walls, Floor, Ceiling }

/// <summary>How a shape's line is turned into faces (see <see cref="ShapeBuilder"/>). A bare line has
/// none; a pipe is the round section, a frame the door-frame casing.</summary>
public enum ShapeRender
{
    None, Rectangular, Round, DoorFrame, Extrude, Lathe, Sweep,
    Line = None, Pipe = Round, Frame = DoorFrame,
}
