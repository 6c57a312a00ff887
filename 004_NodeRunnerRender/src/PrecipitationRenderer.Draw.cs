/*
 * Each frame, Draw turns the weather, wind, camera and lighting into one constant buffer and
 * issues a single instanced draw of four-vertex strips with no vertex buffer, so the shader places
 * every particle from its instance index alone. The particle box follows the camera: _moved
 * accumulates the fall in box sizes, wrapped into [0, 1), and the camera position is subtracted so
 * particles stay put in the world while the box wraps around the viewer. The constructor compiles
 * both shaders and builds fixed pipeline states, which Dispose releases.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Blend = Vortice.Direct3D11.Blend;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;

namespace NodeRunner.Render;

/// <summary>
/// Draws falling precipitation:
/// raindrops or snowflakes falling through a box of space wrapped around the camera;
/// they're thin streaks for rain and small camera-facing flakes for snow that sway as they fall,
/// their colour from the
/// way lit they are (the <see cref="SceneLighting"/>), fading as they near the camera.
/// </summary>
public sealed partial class PrecipitationRenderer: IDisposable {

    /// <summary>
    /// Doubles keep the small per-frame step and large camera coordinates accurate until they are
    /// wrapped into [0, 1); only the wrapped result is narrowed to float.
    /// </summary>
    private readonly record struct Vector3D(
      double X,
      double Y,
      double Z) {
        public Vector3D(
          Vector3 v) :
          this(v.X, v.Y, v.Z) {
        }

        public static Vector3D operator +(
          Vector3D a,
          Vector3D b) =>
          new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3D operator -(
          Vector3D a,
          Vector3D b) =>
          new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3D operator *(
          Vector3D a,
          double s) =>
          new Vector3D(a.X * s, a.Y * s, a.Z * s);

        public static Vector3D operator /(
          Vector3D a,
          double s) =>
          new Vector3D(a.X / s, a.Y / s, a.Z / s);

        // Into [0, 1).
        public Vector3D Wrapped() =>
          new Vector3D(
            X - Math.Floor(X),
            Y - Math.Floor(Y),
            Z - Math.Floor(Z));

        // To the GPU's precision.
        public Vector3 ToVector3() =>
          new Vector3((float)X, (float)Y, (float)Z);

    }

    private readonly ID3D11DeviceContext _context;

    private readonly ID3D11VertexShader _vertexShader;

    private readonly ID3D11PixelShader _pixelShader;

    private readonly Buffer _constantBuffer;

    private readonly ID3D11BlendState _blend;

    private readonly ID3D11DepthStencilState _testDepth;

    private readonly ID3D11RasterizerState _rasterizerState;

    private readonly Stopwatch _clock;

    /// <summary>
    /// Clock time of the previous Draw call, in seconds.
    /// </summary>
    private double _last;

    /// <summary>
    /// Accumulated fall offset in box sizes, each axis kept in [0, 1).
    /// </summary>
    private Vector3D _moved;

    /// <summary>
    /// Box size (m), instances at full amount, fall speed (m/s), share of the sky's wind, width (m)
    /// and opacity.
    /// </summary>
    private static readonly Kind Rain =
      new Kind(30f, 16000, 9f, 0.35f, 0.006f, 0.32f);

    private static readonly Kind Snow =
      new Kind(24f, 30000, 1.1f, 0.25f, 0.03f, 0.9f);

    /// <summary>
    /// Field order must match the shader's cbuffer: one 64-byte matrix plus six 16-byte vectors
    /// makes 160 bytes, a multiple of 16 as constant buffers require.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Constants {

        public Matrix4x4 ViewProjection;

        public Vector4 Right;

        public Vector4 Up;

        public Vector4 Shift;

        public Vector4 Fall;

        public Vector4 Color;

        public Vector4 Size;

    }

    private readonly record struct Kind(
      float Box,
      int Count,
      float Speed,
      float WindShare,
      float Width,
      float Opacity);

    public unsafe PrecipitationRenderer(
      ID3D11Device device,
      ID3D11DeviceContext context) {
        _clock = Stopwatch.StartNew();

        _context = context;

        _vertexShader =
          device.CreateVertexShader(
            Compiler.Compile(ShaderSource, "VS", "precipitation", "vs_5_0").Span);
        _pixelShader =
          device.CreatePixelShader(
            Compiler.Compile(ShaderSource, "PS", "precipitation", "ps_5_0").Span);
        // Dynamic with CPU write access so Draw can replace the whole contents every frame through
        // WriteDiscard.
        _constantBuffer =
          device.CreateBuffer(
            new BufferDescription(
              (uint)sizeof(Constants),
              BindFlags.ConstantBuffer,
              ResourceUsage.Dynamic,
              CpuAccessFlags.Write));
        var blend =
          new BlendDescription();

        // Colour is blended over the scene by source alpha; the target's alpha is left as it was
        // (source factor zero, destination one).
        blend.RenderTarget[0] =
          new RenderTargetBlendDescription {
              BlendEnable = true,
              SourceBlend = Blend.SourceAlpha,
              DestinationBlend = Blend.InverseSourceAlpha,
              BlendOperation = BlendOperation.Add,
              SourceBlendAlpha = Blend.Zero,
              DestinationBlendAlpha = Blend.One,
              BlendOperationAlpha = BlendOperation.Add,
              RenderTargetWriteMask = ColorWriteEnable.All
            };
        _blend =
          device.CreateBlendState(blend);
        // Tests depth without writing it, so particles are hidden by scenery but never hide each
        // other; the comparison follows the models' depth mode, as their translucent state does.
        _testDepth =
          device.CreateDepthStencilState(
            new DepthStencilDescription {
                DepthEnable = true,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ModelRenderer.StandardDepth ? ComparisonFunction.LessEqual : ComparisonFunction.GreaterEqual
              });
        // No culling, since the quads' winding depends on corner order and may face either way.
        _rasterizerState =
          device.CreateRasterizerState(
            new RasterizerDescription {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
                DepthClipEnable = true
              });
    }

    /// <summary>
    /// Draws the precipitation, if there is any.
    /// </summary>
    public unsafe void Draw(
      Weather weather,
      CloudWeather sky,
      SceneLighting lighting,
      Camera camera,
      Matrix4x4 viewProjection,
      int height,
      float amount) {
        var time =
          _clock.Elapsed.TotalSeconds;

        // Clamped so a stall cannot jump the particles: a 0.5 s gap moves them as far as 0.1 s
        // would.
        var delta =
          (float)Math.Clamp(time - _last, 0.0, 0.1);

        // Updated before the early return, so when precipitation resumes the first delta covers
        // one frame, not the dry spell.
        _last = time;
        var snowing =
          weather is Weather.Snow;
        if (weather is not (Weather.Rain or Weather.Snow or Weather.Thunder)
          || amount <= 0f)
          return;
        var kind =
          snowing ? Snow : Rain;
        var thunder =
          weather is Weather.Thunder ? 1.4f : 1f;
        // Wind blows along a fixed horizontal direction; thunder strengthens it by 1.4 and also
        // speeds rain, but snow's fall speed is never scaled.
        var wind =
          Vector3.Normalize(new Vector3(1f, 0.35f, 0f)) * (sky.Wind * kind.WindShare * thunder);
        var fall =
          new Vector3(0f, 0f, -kind.Speed * (snowing ? 1f : thunder))
          + wind;
        // For rain at 9 m/s down, a 0.016 s frame and a 30 m box, Z moves by 9 × 0.016 / 30 =
        // 0.0048 box sizes before wrapping.
        _moved =
          (_moved + new Vector3D(fall) * (delta / kind.Box)).Wrapped();
        // Subtracting the camera position in box units leaves particles fixed in the world when
        // the camera moves, while their wrapped positions stay inside the box around it.
        var shift =
          (_moved - new Vector3D(camera.Position) / kind.Box).Wrapped();
        // The forward axis points along the camera, its right axis lies on the scene's horizon.
        var forward =
          Vector3.Normalize(camera.Forward);
        var right =
          Vector3.Cross(forward, Vector3.UnitZ);

        // Looking straight up or down makes the cross product vanish, so X is used as the right
        // axis.
        right =
          right.LengthSquared() < 1e-6f ? Vector3.UnitX : Vector3.Normalize(right);
        var up =
          Vector3.Cross(right, forward);
        var color =
          lighting.SkyAmbient * (snowing ? 1.1f : 0.9f) + lighting.SunColor * 0.4f;
        // Size of one pixel at 1 m distance: a 60° field of view over 1000 rows gives 2 × tan(30°)
        // / 1000 ≈ 0.00115 m; Max guards a zero height.
        var pixel =
          2f * MathF.Tan(camera.FieldOfView / 2f) / Math.Max(height, 1);
        // The camera translation is folded into the matrix because the shader builds
        // camera-relative positions; time wraps at an hour to keep float precision for the sway,
        // and streak length is 0.035 s of fall, 0.315 m for rain at 9 m/s.
        var constants =
          new Constants {
              ViewProjection = Matrix4x4.CreateTranslation(camera.Position) * viewProjection,
              Right = new Vector4(right, snowing ? 1f : 0f),
              Up = new Vector4(up, (float)(time % 3600.0)),
              Shift = new Vector4(shift.ToVector3(), kind.Box),
              Fall = new Vector4(Vector3.Normalize(fall), fall.Length() * 0.035f),
              Color = new Vector4(color, kind.Opacity),
              Size = new Vector4(kind.Width, pixel, 0f, 0f)
            };

        MappedSubresource data =
          _context.Map(_constantBuffer, 0, MapMode.WriteDiscard);

        Unsafe.Write(data.DataPointer.ToPointer(), constants);
        _context.Unmap(_constantBuffer, 0);
        // No input layout or vertex buffer: the shader works from vertex and instance IDs. The
        // geometry shader is cleared so one bound by other drawing cannot run here.
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        _context.VSSetShader(_vertexShader);
        _context.GSSetShader((ID3D11GeometryShader)null);
        _context.PSSetShader(_pixelShader);
        _context.VSSetConstantBuffer(0, _constantBuffer);
        _context.PSSetConstantBuffer(0, _constantBuffer);
        _context.OMSetBlendState(_blend, new Color4(0f, 0f, 0f, 0f), 0xffffffffu);
        _context.OMSetDepthStencilState(_testDepth);
        _context.RSSetState(_rasterizerState);
        // Thundery rain at amount 0.5 gives 16000 × 1.4 × 0.5 = 11200 instances; amounts above 1
        // are capped.
        var count =
          (int)(kind.Count * thunder * Math.Clamp(amount, 0f, 1f));

        // Four vertices form one quad as a triangle strip per instance.
        _context.DrawInstanced(4, (uint)count, 0, 0);
    }

    /// <summary>
    /// Releases only the objects this class created; the device context was passed in and is left
    /// alone.
    /// </summary>
    public void Dispose() {
        _rasterizerState.Dispose();
        _testDepth.Dispose();
        _blend.Dispose();
        _constantBuffer.Dispose();
        _pixelShader.Dispose();
        _vertexShader.Dispose();
    }

}
