using System.Numerics;

namespace WelreTo.Editor;

public sealed class Camera
{
    /// <summary>Uses a reversed-Z projection — the 3D pipeline should write with a Greater depth comparison.</summary>
    public bool ReverseZ;
    /// <summary>
    /// The last element is a nested tuple because ValueTuple equality nests past seven items; every
    /// input to ViewProj must appear here or the cache goes stale.
    /// </summary>
    private (Vector3, float, float, float, float, bool, float, (float, float, float, bool)) vpKey;
    private Matrix4x4 vpCache;
    /// <summary>
    /// Needed because the default key is all-zero and could equal a real camera state before the
    /// first computation.
    /// </summary>
    private bool vpValid;
    public Vector3 Target = new(0, 0, 1);
    public float Distance = 18;
    public float Yaw = -2.2f;      // look direction: (cos pitch * cos yaw, …, sin pitch)
    public float Pitch = 0.45f;
    public float Fov = 45 * MathF.PI / 180;
    public float OrthoHeight = 14;
    public float Near = 0.05f, Far = 20000f;
    public bool Ortho;
    public ViewKind Kind;

    /// <summary>
    /// Negated, so Forward points from the eye toward Target; Eye then sits Distance back along the
    /// orbit direction.
    /// </summary>
    public Vector3 Forward { get { float cp = MathF.Cos(Pitch); return -new Vector3(cp * MathF.Cos(Yaw), cp * MathF.Sin(Yaw), MathF.Sin(Pitch)); } }
    public Vector3 Eye => Target - Forward * Distance;
    /// <summary>Where the eye is; setting it moves the whole camera there, keeping its look direction and distance.</summary>
    public Vector3 Position { get => Eye; set => Target = value + Forward * Distance; }
    /// <summary>Camera up vector: world-Z in normal pitch; in top/bottom views, world-forward so yaw rolls the screen.</summary>
    public Vector3 Up
    {
        get
        {
            // 1.5607 is about π/2 − 0.01. Past it the look direction is nearly parallel to Z and
            // Cross(Forward, UnitZ) would degenerate.
            if (MathF.Abs(Pitch) > 1.5607f) // within ~0.6° of straight up/down: follow yaw
                return Pitch > 0 ? new Vector3(-MathF.Cos(Yaw), -MathF.Sin(Yaw), 0)
                                 : new Vector3(MathF.Cos(Yaw), MathF.Sin(Yaw), 0);
            return Vector3.UnitZ; // stable blender-style up
        }
    }
    public Vector3 Right => Vector3.Normalize(Vector3.Cross(Forward, Up));
    public Vector3 CamUp => Vector3.Normalize(Vector3.Cross(Right, Forward));

    public Matrix4x4 View => Matrix4x4.CreateLookAt(Eye, Target, Up);

    /// <summary>Clip range. Near close in (0.05) for mapping edits; far out to 20 km so a map or waterworks shot isn't clipped.</summary>
    public Matrix4x4 Projection(float aspect)
    {
        var p = Ortho
            ? Matrix4x4.CreateOrthographic(OrthoHeight * aspect, OrthoHeight, -Far * 0.5f, Far * 0.5f)
            : Matrix4x4.CreatePerspectiveFieldOfView(Fov, MathF.Max(aspect, 1e-3f), Near, Far);
        return ReverseZ ? WelreTo.Rendering.DepthMode.Reverse(p) : p; // reversed-Z so the floating horizon stays through long views
    }

    public Matrix4x4 ViewProj(float aspect)
    {
        var key = (Target, Distance, Yaw, Pitch, Fov, Ortho, OrthoHeight, (Near, Far, aspect, ReverseZ));
        if (!vpKey.Equals(key) || !vpValid) { vpCache = View * Projection(aspect); vpKey = key; vpValid = true; }
        return vpCache;
    }

    /// <summary>Project a world point to viewport pixels with a given view-projection; returns false when it's behind the camera.</summary>
    public static bool Project(in Matrix4x4 m, Vector3 p, float w, float h, out Vector2 screen)
    {
        float cx = p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.M41;
        float cy = p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.M42;
        float cw = p.X * m.M14 + p.Y * m.M24 + p.Z * m.M34 + m.M44;
        // The threshold also rejects points on the eye plane, avoiding a divide by near-zero w.
        if (cw <= 1e-5f) { screen = default; return false; }     // behind the camera
        float invW = 1f / cw;
        // NDC y is up but pixel y is down, hence 0.5 − y/2. For example, NDC (0,0) on an 800×600
        // viewport maps to (400,300).
        screen = new Vector2((cx * invW * 0.5f + 0.5f) * w, (0.5f - cy * invW * 0.5f) * h);
        return true;
    }

    /// <summary>World size of one screen pixel at a given distance.</summary>
    public float PixelSize(float viewportHeight, float atDistance = -1f)
    {
        if (Ortho) return OrthoHeight / Math.Max(viewportHeight, 1);
        float d = atDistance > 0 ? atDistance : Distance;
        // Example: at distance 18 with a 45° field of view and 600 px height, a pixel is 2·18·tan
        // 22.5° / 600 ≈ 0.0249 units.
        return 2f * d * MathF.Tan(Fov / 2) / Math.Max(viewportHeight, 1);
    }

    public void SetView(ViewKind k)
    {
        Kind = k;
        Ortho = k != ViewKind.Perspective && k != ViewKind.User;
        // Sizing OrthoHeight to about the perspective extent keeps the scene roughly the same size
        // on screen when switching to orthographic.
        if (Ortho) OrthoHeight = MathF.Max(OrthoHeight, Distance * 0.8f);
        switch (k)
        {
            // The 0.0001 margin keeps Pitch off exactly ±π/2, where Forward would have no
            // horizontal part to carry yaw.
            case ViewKind.Top: Yaw = -MathF.PI / 2; Pitch = MathF.PI / 2 - 0.0001f; break;
            case ViewKind.Bottom: Yaw = MathF.PI / 2; Pitch = -(MathF.PI / 2 - 0.0001f); break;
            case ViewKind.Front: Yaw = -MathF.PI / 2; Pitch = 0; break;
            case ViewKind.Back: Yaw = MathF.PI / 2; Pitch = 0; break;
            case ViewKind.Left: Yaw = MathF.PI; Pitch = 0; break;
            case ViewKind.Right: Yaw = 0; Pitch = 0; break;
            case ViewKind.Perspective: Yaw = -2.2f; Pitch = 0.45f; break;
        }
    }

    public void Orbit(float dx, float dy)
    {
        Yaw -= dx * 0.006f;
        Pitch = Math.Clamp(Pitch + dy * 0.006f, -MathF.PI / 2 + 0.0001f, MathF.PI / 2 - 0.0001f);
        // Orbiting leaves ortho, and Distance is raised to at least OrthoHeight so the view does
        // not jump inside the subject.
        if (Ortho) { Ortho = false; Distance = MathF.Max(Distance, OrthoHeight); }
        Kind = ViewKind.Perspective;
    }

    public void Pan(float dx, float dy, float viewportHeight)
    {
        float px = PixelSize(viewportHeight);
        Target += (-Right * dx + CamUp * dy) * px;
    }

    public void Zoom(float steps)
    {
        // Each step scales by 0.88, so +1 zooms in 12% and −1 zooms out about 13.6%; zero steps
        // leaves the view unchanged.
        float f = MathF.Pow(0.88f, steps);
        if (Ortho) OrthoHeight = Math.Clamp(OrthoHeight * f, 0.05f, 50000f);
        else Distance = Math.Clamp(Distance * f, 0.05f, 50000f);
    }

    /// <summary>Fit a world-space bounding box into view.</summary>
    public void Frame(Vector3 min, Vector3 max)
    {
        Target = (min + max) * 0.5f;
        // The 0.25 floor gives a point or an empty box a usable framing distance instead of zero.
        float radius = MathF.Max((max - min).Length() * 0.5f, 0.25f);
        // Dividing by sin(fov/2) keeps the bounding sphere inside the vertical field of view, with
        // a 5% margin.
        Distance = radius / MathF.Sin(Fov / 2) * 1.05f;
        OrthoHeight = radius * 2.3f;
    }

    /// <summary>Ray from eye through a viewport pixel.</summary>
    public WelreTo.Core.Scenes.Ray ScreenRay(float x, float y, float w, float h)
    {
        Matrix4x4.Invert(ViewProj(w / h), out var inv);
        float nx = x / w * 2 - 1, ny = 1 - y / h * 2;
        // With reversed Z the near plane sits at NDC depth 1 and the far plane at 0, so the two
        // are swapped here.
        float znear = ReverseZ ? 1f : 0f;        // NDC depth of the near plane
        var far4 = Vector4.Transform(new Vector4(nx, ny, 1 - znear, 1), inv);
        var near4 = Vector4.Transform(new Vector4(nx, ny, znear, 1), inv);
        var farp = new Vector3(far4.X, far4.Y, far4.Z) / far4.W;
        var nearp = new Vector3(near4.X, near4.Y, near4.Z) / near4.W;
        return new WelreTo.Core.Scenes.Ray(nearp, Vector3.Normalize(farp - nearp));
    }

    /// <summary>Project a world point to viewport pixels; returns false when it's behind the camera.</summary>
    public bool Project(Vector3 p, float w, float h, out Vector2 screen, out float depth)
    {
        var clip = Vector4.Transform(new Vector4(p, 1f), ViewProj(w / h));
        screen = default; depth = clip.W;
        if (clip.W <= 1e-5f) return false;     // behind the camera
        screen = new Vector2((clip.X / clip.W * 0.5f + 0.5f) * w, (0.5f - clip.Y / clip.W * 0.5f) * h);
        return true;
    }

    public string Label => Kind switch { ViewKind.Perspective => "Perspective", ViewKind.User => "Orthographic", _ => Kind.ToString() };

    /// <summary>
    /// MemberwiseClone copies the cache too; clearing vpValid makes the clone recompute its matrix
    /// on first use.
    /// </summary>
    public Camera Clone() { var c = (Camera)MemberwiseClone(); c.vpValid = false; return c; }
}
