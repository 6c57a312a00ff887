using System;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NodeRunner.Render;

/// <summary>
/// <para>Directional sun shadows: a texture array with one depth layer per cascade. Every
/// cascade's frustum is a square in light space, centred on the camera slice it covers and
/// sized to contain it. A cascade is refitted when its stored fit no longer contains its slice,
/// or when it is stale (the sun or the casters changed) and the frame still has room for it.</para>
///
/// <para>The nearest cascade is always rebuilt when stale; of the other two at most one is
/// rebuilt per frame, and they take turns being first in line.</para>
/// </summary>
public sealed class ShadowMaps : System.IDisposable
{
    /// <summary>How many cascades split the view frustum.</summary>
    public const int CascadeCount = 3;

    /// <summary>Each cascade's side, in texels, unless the caller asks for another.</summary>
    public const int DefaultSize = 2048;

    /// <summary>
    /// Where the split distances fall, as shares of the shadow distance.
    /// </summary>
    private static readonly float[] SplitShares = [0.07f, 0.27f, 1f];

    private const float Margin = 1.15f;             // guard band per cascade, as a fraction of its radius

    private readonly ID3D11DeviceContext _context;

    /// <summary>The array: the opaque geometry draws into each layer, the lit pixels sample it.</summary>
    private readonly ID3D11Texture2D _texture;
    private readonly ID3D11DepthStencilView[] _depthViews = new ID3D11DepthStencilView[CascadeCount];

    private readonly Vector3[] _centres = new Vector3[CascadeCount];  // in light space
    private readonly float[] _radii = new float[CascadeCount];        // the stored cascade is that radius square
    private readonly bool[] _stale = [true, true, true];
    private readonly bool[] _draw = new bool[CascadeCount];           // whether this frame's cascade is drawn
    private Vector3 _sun;
    private int _frame;

    /// <summary>Each cascade's view × orthographic, for the cascade the fragment falls in.</summary>
    public Matrix4x4[] Cascades { get; } = new Matrix4x4[CascadeCount];

    /// <summary>The view-space distance at the far end of each cascade.</summary>
    public float[] Splits { get; } = new float[CascadeCount];

    /// <summary>Each cascade's world-space texel size.</summary>
    public float[] TexelSizes { get; } = new float[CascadeCount];

    /// <summary>The forward vector the cascades were split along this frame.</summary>
    public Vector3 CameraForward { get; private set; }

    /// <summary>Whether this cascade was refitted this frame and must be drawn.</summary>
    public bool MustDraw(int cascade) => _draw[cascade];

    /// <summary>Each cascade's side, in texels.</summary>
    public int Size { get; }

    internal ID3D11ShaderResourceView View { get; }
    internal ID3D11SamplerState Sampler { get; }

    public ShadowMaps(ID3D11Device device, ID3D11DeviceContext context, int size = DefaultSize)
    {
        _context = context;
        // Anything outside 512 to 8192 texels per side is clamped to that range.
        Size = System.Math.Clamp(size, 512, 8192);

        // The typeless format lets the same memory be bound as D32 depth for writing and as R32
        // float for sampling.
        _texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Size,
            Height = (uint)Size,
            MipLevels = 1,
            ArraySize = CascadeCount,
            Format = Format.R32_Typeless,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource
        });
        for (int i = 0; i < CascadeCount; i++)
        {
            // Each view targets one array slice, so a cascade is drawn into its own layer only.
            _depthViews[i] = device.CreateDepthStencilView(_texture,
                new DepthStencilViewDescription(_texture, DepthStencilViewDimension.Texture2DArray, Format.D32_Float,
                    0, (uint)i, 1));
        }
        // The shader view spans all layers, so the lit pass picks a cascade by array index.
        View = device.CreateShaderResourceView(_texture,
            new ShaderResourceViewDescription(_texture, ShaderResourceViewDimension.Texture2DArray, Format.R32_Float,
                0, 1, 0, CascadeCount));

        // Hardware PCF: depth comparisons filtered bilinearly in one instruction, and a white
        // border so the ground outside the light's frustum is lit rather than shadowed.
        Sampler = device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.ComparisonMinMagLinearMipPoint,
            AddressU = TextureAddressMode.Border,
            AddressV = TextureAddressMode.Border,
            AddressW = TextureAddressMode.Clamp,
            BorderColor = new Color4(1f, 1f, 1f, 1f),
            ComparisonFunc = ComparisonFunction.LessEqual,
            MaxLOD = float.MaxValue
        });
    }

    /// <summary>Marks every cascade for rebuilding — the caster set changed, so their contents did too.</summary>
    public void Invalidate() => System.Array.Fill(_stale, true);

    /// <param name="nearMoving">
    /// The player is moving this frame, so its shadow moves too: the two nearest cascades are
    /// marked for rebuilding.
    /// </param>
    public void Update(Camera camera, float aspectRatio, Vector3 sunDirection, float distance,
        bool castersChanged = true, bool nearMoving = false)
    {
        Vector3 forward = Vector3.Normalize(camera.Forward);
        Vector3 right = camera.Right;
        Vector3 up = Vector3.Cross(right, forward);
        CameraForward = forward;

        float halfV = MathF.Tan(camera.FieldOfView * 0.5f);
        float halfH = halfV * aspectRatio;

        Vector3 sun = Vector3.Normalize(sunDirection);
        // A new sun direction invalidates every cascade, because their contents depend on the
        // light angle. This comparison must run before _sun is overwritten.
        if (sun != _sun || castersChanged) Invalidate();
        if (nearMoving) _stale[0] = _stale[1] = true;
        _sun = sun;
        _frame++;

        // A stable light frame: translation is fitted per cascade, the orientation is shared.
        Vector3 rollRef = MathF.Abs(sun.Z) > 0.99f ? Vector3.UnitY : Vector3.UnitZ;
        Matrix4x4 lightView = Matrix4x4.CreateLookAt(Vector3.Zero, -sun, rollRef);
        Matrix4x4.Invert(lightView, out Matrix4x4 lightViewInv);

        int rebuildsLeft = 1;   // stale cascades past the nearest: at most one rebuild a frame
        float near = camera.NearPlane;
        for (int c = 0; c < CascadeCount; c++)
        {
            // The nearest cascade comes first; the other two swap order every frame, so the
            // single rebuild a frame allows alternates between them.
            int slot = c == 0 ? 0 : 1 + ((c - 1 + _frame) % 2);

            // The split never falls closer than one unit past the near plane, so a short shadow
            // distance cannot give a cascade zero or negative depth.
            float a = MathF.Max(distance * SplitShares[slot], near + 1f);
            Splits[slot] = a;
            float lam = 1f + halfH * halfH + halfV * halfV;
            // The slice's bounding-sphere centre lies at lam·(a+near)/2 along forward, clamped to
            // the far end once the far corners dominate. With halfV = halfH = 1 and near = 1, a =
            // 10, lam is 3 and the centre would be 16.5, so it is held at 10.
            Vector3 mid = forward * MathF.Min(a, lam * (a + near) * 0.5f);
            // The radius covers both the far and the near corner of the slice, plus one unit so
            // that rounding cannot let the slice poke out.
            float radius = System.Math.Max(Vector3.Distance(mid, forward * a + right * (a * halfH) + up * (a * halfV)),
                                           Vector3.Distance(mid, forward * near + right * (near * halfH) + up * (near * halfV))) + 1f;
            Vector3 target = camera.Position + mid;

            // Refit when the stored fit no longer contains the slice or has grown far too large
            // for it; otherwise rebuild a stale cascade while the frame's budget allows.
            bool fits = _radii[slot] > 0 &&
                Vector3.Distance(target, _centres[slot]) + radius <= _radii[slot] &&
                _radii[slot] <= radius * Margin * 1.3f;
            // The nearest cascade always rebuilds when stale. Any other stale cascade takes the
            // single budget slot, and the post-decrement only spends that slot when the cascade
            // actually refits. A cascade that no longer fits refits regardless of the budget.
            bool refit = !fits || _stale[slot] && (slot == 0 || rebuildsLeft-- > 0);
            // A cascade that keeps its previous fit keeps its old contents and matrix, and it is
            // not redrawn.
            _draw[slot] = refit;
            if (!refit) continue;

            _stale[slot] = false;
            // The radius is rounded up to a whole unit. The texel size then changes only when the
            // radius crosses an integer, which keeps snapping steady between refits.
            float r = MathF.Ceiling(radius * Margin);
            // A 2048 texel map with r = 50 gives 100 / 2048, or about 0.049 world units per texel.
            float texel = 2f * r / Size;
            TexelSizes[slot] = texel;

            // Snap the centre in light space to whole texels so the shadow edges don't swim
            // as the camera moves.
            var origin = Vector3.Transform(target, lightView);
            // Snapping only touches X and Y in light space. Z runs along the light and does not
            // shift texels.
            origin.X = MathF.Round(origin.X / texel) * texel;
            origin.Y = MathF.Round(origin.Y / texel) * texel;
            var snapped = Vector3.Transform(origin, lightViewInv);
            _centres[slot] = snapped;
            _radii[slot] = r;

            // A square frustum, as deep as it is wide, looking along the light at the snapped centre.
            var view = Matrix4x4.CreateLookAt(snapped + sun * r, snapped, rollRef);
            // The eye sits r toward the sun from the centre, so a depth range of 0 to 2r spans a
            // cube of side 2r around the snapped centre.
            var proj = Matrix4x4.CreateOrthographic(2f * r, 2f * r, 0f, 2f * r);
            Cascades[slot] = view * proj;
        }
    }

    public void BeginCascade(int cascade)
    {
        // Only a depth view is bound, with no colour target, because the shadow pass writes depth
        // alone.
        _context.OMSetRenderTargets(System.ReadOnlySpan<ID3D11RenderTargetView>.Empty, _depthViews[cascade]);
        _context.RSSetViewport(new Viewport(0, 0, Size, Size));
        // The clear to 1 matches the LessEqual comparison, so anything cleared reads as lit.
        _context.ClearDepthStencilView(_depthViews[cascade], DepthStencilClearFlags.Depth, 1f, 0);
    }

    public void Dispose()
    {
        Sampler.Dispose();
        View.Dispose();
        foreach (var view in _depthViews) view.Dispose();
        _texture.Dispose();
    }
}
