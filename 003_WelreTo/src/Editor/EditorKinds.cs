namespace WelreTo.Editor;

/// <summary>The transform tool the viewport's left drag runs.</summary>
public enum Tool
{
    Select,
    Move,
    Rotate,
    Scale,
    None,
}

/// <summary>The part of the transform gizmo under the mouse or being dragged: one axis, one
/// plane (two axes), the screen-facing ring, or nothing.</summary>
public enum GizmoHandle
{
    None,
    X,
    Y,
    Z,
    XY,
    YZ,
    ZX,
    View,
}

/// <summary>The modal operation a key started and the mouse drives until a click or Enter
/// ends it (Esc or a right click cancels).</summary>
public enum ModalKind
{
    None,
    Translate,
    Rotate,
    Scale,
    Extrude,
    Inset,
    Chamfer,
    LoopCut,
    Knife,
    QuickSlice,
    Cut,
    Connect,
    TargetWeld,
    Line,
    Wall,
    Opening,
    WeightPaint,
    FfdPoints,
    FfdLattice,
}

/// <summary>What the Create menu adds. None creates nothing; every other value gets a menu item
/// and a command.</summary>
public enum CreateKind
{
    None,
    Box,
    Sphere,
    Cylinder,
    Cone,
    Tube,
    Plane,
    Tufted,
    Hpanel,
    Room,
    Wall,
    Stairs,
    Door,
    Portal,
    CollisionBox,
    Empty,
    ShapeRectangle,
    ShapeCircle,
    ShapeArc,
}

/// <summary>What a texture-library item does when it is used.</summary>
public enum LibraryAction
{
    Browse,
    Assign,
    Fill,
    Stamp,
    CubeProj,
    RoomSlot,
    TerrainLayer,
}

/// <summary>The paint tool of texture painting.</summary>
public enum PaintTool
{
    Brush,
    Paint = Brush,
    Eraser,
    Smudge,
    Clone,
    Fill,
    Decal,
    VertexColour,
}

/// <summary>The window messages the scripted self-tests post to the editor's window.</summary>
internal static class WM
{
    public const int MOUSEMOVE = 0x0200;
    public const int LBUTTONDOWN = 0x0201;
    public const int LBUTTONUP = 0x0202;
    public const int RBUTTONDOWN = 0x0204;
    public const int RBUTTONUP = 0x0205;
}
