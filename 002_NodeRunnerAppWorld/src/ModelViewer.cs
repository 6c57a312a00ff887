using System.Diagnostics;
using System.Numerics;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using NodeRunner.Render;
using Vortice.Direct3D11;

namespace NodeRunner.App.World;

/// <summary>
/// Orbit-camera renderer of one model. The render target lives here so the model window can
/// show the image with <c>ImGui.Image</c>; the 3D pass itself is drawn by
/// <see cref="ModelRenderer"/>, lit by <see cref="SceneLighting.Studio"/>.
/// </summary>
internal sealed class ModelViewer : IDisposable
{
    // Start at a three-quarter view.
    private const float DefaultYaw = -0.93f;
    private const float DefaultPitch = -0.32f;

    private readonly Camera _camera = new()
    {
        FieldOfView = 45f * (MathF.PI / 180f),
    };

    private RenderTarget? _target;

    /// <summary>
    /// A separate target the scene is drawn into for captures, at the capture's scale, kept
    /// between captures.
    /// </summary>
    private RenderTarget? _capture;
    private nint _imageId;
    private readonly PreviewModel _model = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Vector3 _center;
    private float _radius = 1f;
    private double _lastTime;
    private readonly Dictionary<GpuTexture, nint> _thumbnails = new();
    private int _thumbnailsVersion = -1;

    /// <summary>An orbit capture waiting for the next frame: output path, scale, transparency.
    /// </summary>
    private (string Path, int Scale, bool Transparent)? _captureRequest;

    /// <summary>Result of the last capture: the saved path, or an error message with
    /// <c>IsError</c> set.</summary>
    public (string Message, bool IsError)? CaptureResult { get; set; }

    public float Yaw { get; set; } = DefaultYaw;

    /// <summary>A reload just switched this on: keep the camera instead of re-framing.</summary>
    private bool _keepView;
    public float Distance { get; set; } = 10f;

    /// <summary>
    /// Zoom range for the orbit, as multiples of the model's radius — so the same limits feel
    /// right for a small and for a large model.
    /// </summary>
    public float MinDistance => _radius * 0.1f;
    public float MaxDistance => _radius * 12f;

    /// <summary>Bounding-sphere radius of the model — the unit the orbit speeds scale by.</summary>
    public float Radius => _radius;
    public float FieldOfViewDegrees { get; set; } = 45f;
    public float Pitch
    {
        get => _camera.Pitch;
        set => _camera.Pitch = value;
    }

    public Vector3 Pan { get; set; }
    public ViewerShading Shading { get; set; }
    public bool Edges { get; set; }

    /// <summary>
    /// Draw the model's bounding box with the rest of the scene.
    /// </summary>
    public bool ShowBounds { get; set; }
    public bool ShowGround { get; set; } = true;

    /// <summary>Meshes to leave out of the model being viewed. The renderer skips them while the
    /// model stays loaded, and an empty set shows it whole again.</summary>
    public HashSet<int> HiddenMeshes { get; } = new();

    /// <summary>
    /// Line segments drawn over the model, without the depth test.
    /// </summary>
    public List<(Vector3 Start, Vector3 End)> OverlayEdges { get; } = new();

    /// <summary>A mesh tinted in the view — the one the Model Editor has selected. -1 is none.
    /// </summary>
    public int HighlightedMesh { get; set; } = -1;
    public bool AutoRotate { get; set; }

    /// <summary>Background of the rendered viewport.</summary>
    public int Background { get; set; }

    public static readonly (string Name, Vector4 Color)[] Backgrounds =
    [
        ("Sombre", new Vector4(0.16f, 0.17f, 0.19f, 1)),
        ("Gris", new Vector4(0.38f, 0.39f, 0.41f, 1)),
        ("Clair", new Vector4(0.82f, 0.83f, 0.85f, 1)),
        ("Noir", new Vector4(0.02f, 0.02f, 0.02f, 1)),
        ("Vert (incrustation)", new Vector4(0f, 0.69f, 0.25f, 1)),
    ];

    /// <summary>The body colors a vehicle model is drawn with.</summary>
    public Vector3[]? PaintColors { get; set; }

    /// <summary>Models drawn around the viewed one and where they belong — greyed and untextured,
    /// as context, and left out of captures.</summary>
    public IReadOnlyList<(GpuModel Model, Matrix4x4 World)>? Surroundings { get; set; }

    private static readonly Vector3 SurroundingsTint = new(0.55f);

    /// <summary>The skinning palette a model with a skeleton is currently drawn in; without one
    /// the renderer falls back to the bind pose.
    /// </summary>
    public Matrix4x4[]? BonePose { get; set; }
    public Vector3 Forward { get { _camera.Yaw = Yaw; return _camera.Forward; } }
    public Vector3 Right { get { _camera.Yaw = Yaw; return _camera.Right; } }

    /// <summary>Translate the eye by a world-space offset — the fly camera's pan.</summary>
    public void Fly(Vector3 move) => Pan += move;

    /// <summary>
    /// Turn the fly camera, keeping the point it looks at where it is — the orbit and the fly
    /// camera share one yaw and pitch, and only the eye moves.
    /// </summary>
    public void Look(float yaw, float pitch)
    {
        var before = Forward;
        Yaw += yaw;
        Pitch += pitch;
        // Moving the eye by the change in forward, times the distance, keeps the orbit target
        // fixed: the target is eye plus forward times distance, and only forward changed.
        Pan += (Forward - before) * Distance;
    }

    /// <summary>
    /// The ambient floor passed with the studio lighting. The colour is forwarded on every draw,
    /// so changing it takes effect without any cache to flush.
    /// </summary>
    public Vector3 ClassicAmbient { get; set; }

    /// <summary>The light follows the camera; off, it comes from <see cref="LightAngle"/>.</summary>
    public bool LightFollowsCamera { get; set; } = true;
    public float LightAngle { get; set; } = 0.6f;
    public float LightHeight { get; set; } = 0.8f;

    public bool ShowLod { get; set; }
    public bool ShowsLod => ShowLod && _model.Lod is not null;
    public int TriangleCount => ShowsLod ? _model.LodTriangleCount : _model.TriangleCount;
    public int FullTriangleCount => _model.TriangleCount;
    public int MeshCount => _model.MeshCount;
    public int TextureCount => _model.TextureCount;
    public int MissingTextureCount => MissingTextures.Count;
    public IReadOnlyList<string> MissingTextures => _model.MissingTextures;
    public Vector3 Size => _model.BoundsMax - _model.BoundsMin;
    public ViewerItem? Item => _model.Item;
    public bool IsLoading => _model.IsLoading;
    public string? Error => _model.Error;

    /// <summary>The loaded model itself, for the windows that work from its geometry — the
    /// Model Editor's tree and attachments.</summary>
    public PreviewModel Model => _model;
    public Vector2 RequestedSize { get; set; }

    /// <summary>Projection × view of the last frame drawn on screen.
    /// </summary>
    public Matrix4x4 LastViewProjection { get; private set; }

    /// <summary>Offset applied to the model for its draw — moved so its centre sits at the world
    /// origin, less the pan.</summary>
    public Vector3 ModelOffset { get; private set; }
    public nint ImageId => _imageId;

    /// <summary>Open a model from the node it belongs to, lazily: the file is read and its
    /// textures uploaded on the next frame the viewport is drawn.</summary>
    public void Open(ViewerItem item, IModelReader reader, TextureCatalog textures, ITextureReader textureReader)
    {
        if (item != _model.Item)
        {
            HiddenMeshes.Clear();
            HighlightedMesh = -1;
        }
        _model.Open(item, reader, textures, textureReader);
    }

    /// <summary>Open the current model again, so the viewport shows what is on disk. The point
    /// of view stays put.</summary>
    public void Reload(ViewerItem item, IModelReader reader, TextureCatalog textures, ITextureReader textureReader)
    {
        _keepView = true;
        _model.Reload(item, reader, textures, textureReader);
    }

    public void ResetView()
    {
        Yaw = DefaultYaw;
        Pitch = DefaultPitch;
        Pan = Vector3.Zero;
        Distance = FitDistance();
    }

    public void SetView(float yaw, float pitch)
    {
        Yaw = yaw;
        Pitch = pitch;
        Pan = Vector3.Zero;
        Distance = FitDistance();
    }

    /// <summary>The distance at which the model's bounding sphere fills the frustum.</summary>
    private float FitDistance() => _radius / MathF.Sin(_camera.FieldOfView * 0.5f) * 0.85f;

    /// <summary>Drag pan: the model follows the pointer at its own depth.</summary>
    public void PanBy(Vector2 delta, float imageHeight)
    {
        // World units per pixel at the target's depth: 2·d·tan(fov/2)/height. With d = 10, fov 45°
        // and 600 pixels, that is about 0.0138. The height is floored at 1 so a collapsed image
        // can't divide by zero.
        var perPixel = 2f * Distance * MathF.Tan(_camera.FieldOfView * 0.5f) / Math.Max(1f, imageHeight);
        _camera.Yaw = Yaw;
        var right = _camera.Right;
        // Up across the view: cross(right, forward) is up in a left-handed basis.
        Pan += (-right * delta.X + Vector3.Cross(right, _camera.Forward) * delta.Y) * perPixel;
    }

    /// <summary>Put the whole model in view again.</summary>
    public void Frame()
    {
        Pan = Vector3.Zero;
        Distance = FitDistance();
    }

    /// <summary>Ask the next frame's render pass to save what it drew — same view, at a chosen
    /// scale, optionally without the background behind it.</summary>
    public void RequestCapture(string path, int scale, bool transparent) =>
        _captureRequest = (path, scale, transparent);

    /// <summary>Read a texture's thumbnail SRV, registered lazily when the model is drawn.
    /// </summary>
    public nint Thumbnail(GpuTexture texture) => _thumbnails.GetValueOrDefault(texture);

    /// <summary>
    /// Draw the model into the viewport's target, shown through <see cref="ImageId"/>.
    /// </summary>
    public void Render(
        ModelRenderer renderer,
        TextureIds imgui,
        ID3D11Device device,
        ID3D11DeviceContext context,
        ColorRenderer? lines)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // The step is capped at a tenth of a second, so a frame after a stall or a long pause
        // doesn't spin the auto-rotation by a large jump.
        var delta = (float)Math.Min(0.1, now - _lastTime);
        _lastTime = now;

        // Update reports a newly loaded model, so the centre, the radius and the framing are
        // computed only then, and the zoom limits follow the new radius.
        if (_model.Update(renderer))
        {
            _center = (_model.BoundsMin + _model.BoundsMax) * 0.5f;
            // A flat sprite has no extent; the floor keeps the radius from reaching zero.
            _radius = Math.Max(0.05f, Size.Length() * 0.5f);
            // A reload keeps the current point of view.
            if (_keepView) _keepView = false;
            else ResetView();
        }
        UpdateThumbnails(imgui);
        int w = (int)RequestedSize.X, h = (int)RequestedSize.Y;
        if (w < 2 || h < 2) return;
        if (AutoRotate) Yaw += delta * 0.45f;

        _target ??= new RenderTarget(device, context);
        var background = Backgrounds[Math.Clamp(Background, 0, Backgrounds.Length - 1)].Color;
        // Begin reports a recreated target, and a zero id means the view was never registered.
        // Either way the old id must be released before the new view is registered.
        if (_target.Begin(w, h, background) || _imageId == 0)
        {
            // The image is the render target's view — recreated on resize, so the id is refreshed.
            if (_imageId != 0) imgui.UnregisterTexture(_imageId);
            _imageId = imgui.RegisterTexture(_target.View);
        }

        if (ShowLod) _model.RequestLod();
        var model = ShowsLod ? _model.Lod : _model.Model;
        // Nothing is drawn and no capture runs while the model or its LOD is still loading. A
        // pending capture request stays queued until a frame draws.
        if (model is null) return;
        DrawScene(renderer, lines, model, (float)w / h);

        if (_captureRequest is { } request)
        {
            // The request is cleared before the capture runs, so a failing capture doesn't repeat
            // every frame.
            _captureRequest = null;
            Capture(renderer, device, context, lines, model, w, h, background, request);
        }
    }

    private void DrawScene(ModelRenderer renderer, ColorRenderer? lines, GpuModel model, float aspect, bool capture = false)
    {
        _camera.FieldOfView = Math.Clamp(FieldOfViewDegrees, 10, 100) * (MathF.PI / 180f);
        _camera.Yaw = Yaw;
        // The near plane scales with the distance and has a floor of 0.01, which keeps depth
        // precision for both small and large models.
        _camera.NearPlane = Math.Max(0.01f, Distance * 0.02f);
        // Backed off along the look direction, so the target stays put while the distance moves.
        _camera.Position = -_camera.Forward * Distance;
        var viewProjection = _camera.ViewProjection(aspect);
        var offset = -_center - Pan;
        var world = Matrix4x4.CreateTranslation(offset);

        // Reprojection works on the model as it was drawn, not as an export frames it.
        if (!capture)
        {
            LastViewProjection = viewProjection;
            ModelOffset = offset;
        }

        // The light either follows the camera or comes from a fixed angle.
        var direction = LightFollowsCamera
            ? -_camera.Forward + _camera.Right * -0.4f + Vector3.UnitZ * LightHeight
            : new Vector3(MathF.Cos(LightAngle), MathF.Sin(LightAngle), LightHeight);
        // The level's lighting and shadows are saved here and put back in the finally block,
        // because the renderer is shared with the level view.
        var levelLighting = renderer.Lighting;
        // The renderer's shadow maps belong to a level, so the viewed model casts none.
        var levelShadows = renderer.Shadows;
        renderer.Shadows = null;
        renderer.Lighting = SceneLighting.Studio(direction, _camera.Forward, _camera.Right) with { ClassicAmbient = ClassicAmbient };
        renderer.CameraPosition = _camera.Position;
        renderer.VehiclePaint = PaintColors;
        // Mesh indices refer to the full model, so hiding is turned off while the LOD is shown.
        renderer.HiddenMeshes = HiddenMeshes.Count > 0 && !ShowsLod ? HiddenMeshes : null;
        renderer.HighlightedMesh = HighlightedMesh;
        renderer.BonePose = BonePose;
        try
        {
            renderer.Wireframe = Shading == ViewerShading.Wireframe;
            renderer.Untextured = Shading == ViewerShading.Clay;
            renderer.Begin(ModelPass.Solid);
            renderer.Draw(model, world, viewProjection, Vector3.One);
            if (Surroundings is { Count: > 0 } nearby && !capture)
            {
                // The surroundings, greyed and untextured — as context, not as what was asked for.
                var clay = renderer.Untextured;
                renderer.Untextured = true;
                renderer.BonePose = null;
                foreach (var (other, placement) in nearby)
                    renderer.Draw(other, placement * world, viewProjection, SurroundingsTint);
                renderer.Untextured = clay;
                renderer.BonePose = BonePose;
            }
            // The opaque pass runs before the blended pass, so translucent parts blend over depth
            // that has already been written.
            renderer.Begin(ModelPass.Translucent);
            renderer.Draw(model, world, viewProjection, Vector3.One);
            // Edges add nothing in wireframe shading, which already draws the lines.
            if (Edges && Shading != ViewerShading.Wireframe)
            {
                // Dark wireframe lines over the shaded model.
                renderer.Wireframe = true;
                renderer.Untextured = true;
                renderer.VehiclePaint = null;
                renderer.Begin(ModelPass.Solid);
                renderer.Draw(model, world, viewProjection, new Vector3(0.06f));
            }
        }
        finally { renderer.Wireframe = false; renderer.Untextured = false; renderer.VehiclePaint = null; renderer.HiddenMeshes = null; renderer.HighlightedMesh = -1; renderer.BonePose = null; renderer.Lighting = levelLighting; renderer.Shadows = levelShadows; }
        if (lines is null) return;

        var min = _model.BoundsMin + offset;
        var max = _model.BoundsMax + offset;

        // The ground is given the unshifted bounds plus the offset, because it snaps its centre to
        // the grid step in model space.
        if (ShowGround) AddGround(lines, _model.BoundsMin, _model.BoundsMax, offset);
        if (ShowBounds) lines.AddBox(min, max, Matrix4x4.Identity, new Vector4(1, 0.75f, 0.2f, 0.9f));

        // Depth-tested, so the grid and the bounds go behind the model.
        lines.Flush(viewProjection, _camera.Position, 0f, onTop: false);
        // The overlay over the top, never behind the model.
        if (OverlayEdges.Count > 0 && !capture)
        {
            foreach (var (start, end) in OverlayEdges)
                lines.AddLine(start + offset, end + offset, OverlayColor);
            lines.Flush(viewProjection, _camera.Position, 0f, onTop: true);
        }
    }

    private static readonly Vector4 OverlayColor = new(1f, 0.3f, 0.25f, 0.95f);

    /// <summary>
    /// A flat grid under the model, its step scaled to the model's size, centred below it and
    /// with every fifth line brighter.
    /// </summary>
    private void AddGround(ColorRenderer lines, Vector3 min, Vector3 max, Vector3 offset)
    {
        // Step size by radius: above 12 the step is 5, above 4 it is 1, otherwise 0.25. A radius
        // of 2 gives a half-extent of ceil(3.2/0.25)·0.25 = 3.25, which makes 13 lines each side.
        var step = _radius > 12f ? 5f : _radius > 4f ? 1f : 0.25f;
        var half = MathF.Ceiling(_radius * 1.6f / step) * step;
        var middle = (min + max) * 0.5f;
        var x = MathF.Round(middle.X / step) * step + offset.X;
        var y = MathF.Round(middle.Y / step) * step + offset.Y;
        // The grid lies at the model's lowest Z, so Z is taken as up.
        var z = min.Z + offset.Z;
        var count = (int)(half / step);
        for (int i = -count; i <= count; i++)
        {
            // The centre line is the brightest, and every fifth line is brighter than the rest.
            // The modulo also holds for negative i.
            var alpha = i == 0 ? 0.35f : i % 5 == 0 ? 0.2f : 0.09f;
            var color = new Vector4(1, 1, 1, alpha);
            lines.AddLine(new Vector3(x + i * step, y - half, z), new Vector3(x + i * step, y + half, z), color);
            lines.AddLine(new Vector3(x - half, y + i * step, z), new Vector3(x + half, y + i * step, z), color);
        }
    }

    private void Capture(
        ModelRenderer renderer,
        ID3D11Device device,
        ID3D11DeviceContext context,
        ColorRenderer? lines,
        GpuModel model,
        int width,
        int height,
        Vector4 background,
        (string Path, int Scale, bool Transparent) request)
    {
        try
        {
            // The scale is limited to 4, the image to 8192 pixels a side.
            var scale = Math.Clamp(request.Scale, 1, 4);
            // The size is clamped after scaling. A 3000-pixel view at scale 4 gives 8192, not
            // 12000, so the aspect ratio can drift.
            var w = Math.Min(width * scale, 8192);
            var h = Math.Min(height * scale, 8192);
            _capture ??= new RenderTarget(device, context);
            // A transparent capture keeps the background colour but sets its alpha to 0.
            _capture.Begin(w, h, request.Transparent ? background with { W = 0 } : background);
            // The ground is part of the preview, not of what was asked: a transparent capture
            // keeps it out of the image.
            var ground = ShowGround;
            if (request.Transparent) ShowGround = false;
            DrawScene(renderer, lines, model, (float)w / h, capture: true);
            // ShowGround is restored straight after the draw, before the readback, which can
            // throw.
            ShowGround = ground;

            // The readback happens here; the file is written off the render thread.
            var pixels = _capture.ReadPixels();
            var path = request.Path;
            Task.Run(() =>
            {
                try
                {
                    SavePng(pixels, w, h, path);
                    // CaptureResult is set from a pool thread, so a reader may see it a frame or
                    // more later.
                    CaptureResult = (path, false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or System.Runtime.InteropServices.ExternalException or ArgumentException)
                {
                    CaptureResult = (ex.Message, true);
                }
            });
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or OutOfMemoryException)
        {
            // A GPU failure is reported like a failed write.
            CaptureResult = (ex.Message, true);
        }
    }

    private static void SavePng(byte[] pixels, int width, int height, string path) =>
        throw new NotSupportedException("image capture");

    /// <summary>Thumbnails exist once the model has its textures; register each at most once
    /// per model version.</summary>
    private void UpdateThumbnails(TextureIds imgui)
    {
        // Thumbnails are rebuilt only when the model's version changes. The old ids are
        // unregistered first so none are left registered.
        if (_thumbnailsVersion == _model.Version) return;
        _thumbnailsVersion = _model.Version;
        foreach (var id in _thumbnails.Values) imgui.UnregisterTexture(id);
        _thumbnails.Clear();
        foreach (var texture in _model.Textures)
            _thumbnails[texture.Texture] = imgui.RegisterTexture(texture.Texture);
    }

    public void Dispose()
    {
        // The model is released first, then the two render targets. Setting them to null lets a
        // later frame recreate them.
        _model.Dispose();
        _target?.Dispose();
        _target = null;
        _capture?.Dispose();
        _capture = null;
    }
}
