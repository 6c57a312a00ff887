using System.Numerics;
using WelreTo.Rendering;

namespace WelreTo.Editor;

/// <summary>One 3D view: its rectangle in window pixels, its camera and how it shades.</summary>
public sealed class Viewport
{
    public Camera Camera = new();
    public float X, Y, W, H;
    public ShadingMode Shading;
    public bool EdgedFaces;
    public bool WireframeOnly;

    public Viewport(ViewKind kind) => Camera.SetView(kind);

    public float Aspect => W / MathF.Max(H, 1);
    public Vector2 Size => new(W, H);

    public bool Contains(Vector2 screen) => screen.X >= X && screen.Y >= Y && screen.X < X + W && screen.Y < Y + H;

    /// <summary>A window point in this viewport's own pixels.</summary>
    public Vector2 Local(Vector2 screen) => screen - new Vector2(X, Y);

    /// <summary>A point in this viewport's own pixels back in window pixels.</summary>
    public Vector2 ToScreen(Vector2 local) => local + new Vector2(X, Y);

    /// <summary>A world point in this viewport's own pixels; false when it is behind the camera.</summary>
    public bool Project(Vector3 world, out Vector2 local) => Camera.Project(world, W, H, out local, out _);
}
