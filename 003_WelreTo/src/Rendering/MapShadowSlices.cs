using System.Numerics;

namespace WelreTo.Rendering;

/// <summary>
/// Sun shadow cascades that follow the camera. Slice 0 is the near
/// slice and is checked every frame. The two far slices swap the
/// order they are checked in every frame, and at most one stale far
/// slice is redrawn per frame. A slice is redrawn whenever the camera
/// leaves its bounds or its bounds have grown far too loose.
/// </summary>
public sealed class MapShadowSlices
{
    public const int Count = 3;

    private static readonly float[] SplitShares = { 0.07f, 0.27f, 1f };

    // Padding on a slice's radius, so that small camera moves stay
    // inside the bounds it was drawn with.
    const float Margin = 1.15f;

    public readonly Matrix4x4[] Cascades = new Matrix4x4[Count];
    public readonly float[] Splits = new float[Count];
    public readonly float[] TexelSizes = new float[Count];
    public readonly Vector3[] Centres = new Vector3[Count];
    public readonly float[] Radii = new float[Count];
    public Vector3 CameraForward { get; private set; }

    public int Size { get; }
    private readonly bool[] stale = { true, true, true };
    private readonly bool[] draw = new bool[Count];
    private Vector3 sun;
    private int frame;

    public MapShadowSlices(int size) => Size = size;

    /// Whether slice i must be drawn this frame by Update.
    public bool MustDraw(int i) => draw[i];

    public void Invalidate() => Array.Fill(stale, true);
    public void Unfinished(int i) => stale[i] = true;

    /// Recomputes the slices for the camera and the sun. A changed
    /// sun marks every slice stale; castersChanged marks slice 0
    /// stale, and the far slices too when farCastersChanged is set.
    public void Update(Vector3 eye, Vector3 forward, Vector3 right, float fovY,
        float nearPlane, float aspect, Vector3 sunDirection, float distance,
        bool castersChanged, bool farCastersChanged = true)
    {
        forward = Vector3.Normalize(forward);
        CameraForward = forward;
        float tanY = MathF.Tan(fovY * 0.5f);
        float tanX = tanY * aspect;

        Vector3 sun = Vector3.Normalize(sunDirection);
        if (sun != this.sun)
            Invalidate();
        else if (castersChanged)
        {
            stale[0] = true;
            if (farCastersChanged)
                for (int i = 1; i < Count; i++) stale[i] = true;
        }
        this.sun = sun;
        frame++;

        // LookAt needs an up vector that is not parallel to the sun, so a near-vertical sun
        // switches to UnitY.
        Vector3 up = MathF.Abs(sun.Z) > 0.99f ? Vector3.UnitY : Vector3.UnitZ;
        Matrix4x4 sunSpace = Matrix4x4.CreateLookAt(Vector3.Zero, -sun, up);
        Matrix4x4.Invert(sunSpace, out Matrix4x4 toWorld);

        int spreadLeft = 1;
        float cascadeNear = nearPlane;
        for (int i = 0; i < Count; i++)
        {
            // Slice 0 is handled first on every frame; the two far slots alternate order by frame
            // parity, so on odd frames slot 2 comes before slot 1, and the far slot checked first
            // gets the single stale redraw.
            int slot = i == 0 ? 0 : 1 + (i - 1 + frame) % 2;
            // Each split stays at least one unit past nearPlane, even when distance is zero.
            float split = MathF.Max(distance * SplitShares[slot], cascadeNear + 1.0f);
            Splits[slot] = split;

            float side = 1f + tanX * tanX + tanY * tanY;
            // Bounding radius of the frustum out to split: with tanX = tanY = 1 and split = 100,
            // reach is 100 * sqrt(3) + 1, about 174.
            float reach = split * MathF.Sqrt(side) + 1f;
            Vector3 e = eye;
            // A slice is always redrawn when it has never been drawn, when the camera's reach
            // leaves its bounds, or when its radius exceeds 1.3 times the padded reach. Staleness
            // alone redraws slice 0 at once, but a far slice only while spreadLeft is unspent.
            bool draw = (Radii[slot] <= 0f
                || Vector3.Distance(e, Centres[slot]) + reach > Radii[slot]
                || Radii[slot] > reach * Margin * 1.3f)
                || (stale[slot] && (slot == 0 || spreadLeft-- > 0));
            this.draw[slot] = draw;
            if (!draw) continue;
            stale[slot] = false;

            // The radius is rounded up to a whole unit; with reach 174 it becomes ceil(200.1) =
            // 201, giving texel = 402 / Size.
            float radius = MathF.Ceiling(reach * Margin);
            float texel = 2f * radius / Size;
            TexelSizes[slot] = texel;
            Vector3 camSun = Vector3.Transform(e, sunSpace);
            // The centre is snapped to whole texels in sun space, so shadow edges stay still while
            // the camera moves.
            camSun.X = MathF.Round(camSun.X / texel) * texel;
            camSun.Y = MathF.Round(camSun.Y / texel) * texel;
            Vector3 centre = Vector3.Transform(camSun, toWorld);
            Centres[slot] = centre;
            Radii[slot] = radius;

            Matrix4x4 view = Matrix4x4.CreateLookAt(centre + sun * radius, centre, up);
            Matrix4x4 proj = Matrix4x4.CreateOrthographic(2f * radius, 2f * radius, 0f, 2f * radius);
            Cascades[slot] = view * proj;
        }
    }
}
