using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NodeRunner.App.World;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Models;

namespace Landenor.MapEngine;

/// <summary>
/// The character viewer the host embeds: a model viewer fed the game's ped catalog
/// and driven by one animation clip, rendered to an image the host composites.
/// </summary>
public sealed class CharacterViewer : IDisposable
{
    private readonly MapEngineHost _host;
    private readonly ModelViewer _viewer = new();
    private readonly TextureIds _registry = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Clip lists per animation file name, ignoring case; each holds its loading task, so a file is
    /// read once, and a failed read stays cached as an empty list.
    /// </summary>
    private readonly Dictionary<string, Task<List<AnimationClip>>> _clips = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ped-name task for the catalog held in _namesFor; a new catalog object starts a fresh task.
    /// </summary>
    private Task<IReadOnlyList<string>?>? _names;
    private object? _namesFor;
    private Task<List<(string Name, string Path)>?>? _files;
    private AnimationClip? _clip;
    private double _clipStart;
    private System.Numerics.Matrix4x4[]? _pose;
    private string? _turnedFor;

    public CharacterViewer(MapEngineHost host) => _host = host;

    /// <summary>Name of the character shown, or null before the first one.</summary>
    public string? Shown { get; private set; }
    /// <summary>The shown character's chosen outfit; 0 is its default.</summary>
    public int Outfit { get; private set; }
    public bool IsLoading => _viewer.IsLoading;
    public string? Error => _viewer.Error;

    public string? PlayingFile { get; private set; }
    public string? PlayingClip { get; private set; }
    public float ClipDuration => _clip?.Duration ?? 0;
    public float ClipTime =>
        _clip is { Duration: > 0 } ? (float)((_clock.Elapsed.TotalSeconds - _clipStart) % _clip.Duration) : 0;

    public float Yaw { get => _viewer.Yaw; set => _viewer.Yaw = value; }
    public float Pitch { get => _viewer.Pitch; set => _viewer.Pitch = value; }
    public float Distance { get => _viewer.Distance; set => _viewer.Distance = Math.Clamp(value, _viewer.MinDistance, _viewer.MaxDistance); }
    public int Background { get => _viewer.Background; set => _viewer.Background = value; }
    public bool AutoRotate { get => _viewer.AutoRotate; set => _viewer.AutoRotate = value; }
    public Vector3 Size => _viewer.Size;
    public int TriangleCount => _viewer.TriangleCount;

    /// <summary>The game's ped names, or null while the catalog loads.</summary>
    public IReadOnlyList<string>? PedNames()
    {
        var models = _host.Loader.Models;
        if (models is null)
            return null;
        // Compared by reference, so loading another installation (a new Models object) reruns the
        // name query.
        if (!ReferenceEquals(models, _namesFor))
        {
            _namesFor = models;
            _names = Task.Run<IReadOnlyList<string>?>(models.PedNames);
        }

        // Faulted or unfinished tasks both read as null, so callers poll each frame until names
        // arrive.
        return _names is { IsCompletedSuccessfully: true } t ? t.Result : null;
    }

    /// <summary>True when the named character has outfit variations.</summary>
    public bool HasOutfits(string name) => _host.Loader.Models is { } m && ViewerCatalog.HasOutfits(m, name);

    /// <summary>
    /// Shows the named character wearing outfit <paramref name="outfit"/> (0 -- its
    /// default). Switching outfits reloads the model in place, so the camera and playing
    /// clip stay put; another character stops the clip and opens fresh.
    /// </summary>
    public void Show(string name, int outfit = 0)
    {
        var models = _host.Loader.Models;
        if (models is null)
            return;
        // Same name keeps the clip and camera; any other name stops the clip before the new model
        // opens.
        var same = Shown == name;
        if (!same)
            Stop();
        Shown = name;
        Outfit = outfit;

        // Outfit 0 is passed as null, meaning the catalog's default look.
        var item = ViewerCatalog.Ped(models, name, outfit != 0 ? outfit : null);
        if (same)
            _viewer.Reload(item, _host.Loader.ModelReader, _host.Loader.Textures, _host.Loader.TextureReader);
        else
            _viewer.Open(item, _host.Loader.ModelReader, _host.Loader.Textures, _host.Loader.TextureReader);
    }

    /// <summary>
    /// Every animation file (.ycd Clip Dictionary) in the installation, once per name, sorted.
    /// Walked off the calling thread; null until the walk is done.
    /// </summary>
    public IReadOnlyList<string>? AnimationFiles()
    {
        var content = _host.Loader.Content;
        if (content is null)
            return null;
        // Started once and never reset; a later installation keeps the first walk's list.
        // Duplicate names keep the first path the walk returns.
        _files ??= Task.Run(() => content.EnumerateFiles(".ycd")
            .Select(p => (Name: Path.GetFileNameWithoutExtension(p.Replace('\\', '/')), Path: p))
            .DistinctBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList());

        // A new list is built on every call while the walk result is ready.
        return _files is { IsCompletedSuccessfully: true } t
            ? t.Result.Select(f => f.Name).ToList()
            : null;
    }

    /// <summary>The named file's clips, as short names; null while it loads, empty if unknown.</summary>
    public IReadOnlyList<string>? Clips(string file) => ClipsOf(file)?.Select(ClipName).ToList();

    private List<AnimationClip>? ClipsOf(string file)
    {
        var content = _host.Loader.Content;
        if (content is null || _files is not { IsCompletedSuccessfully: true } files)
            return null;
        if (!_clips.TryGetValue(file, out var task))
        {
            // Default tuple has a null Path, so an unknown name gives an empty list rather than
            // null.
            var path = files.Result.FirstOrDefault(f => string.Equals(f.Name, file, StringComparison.OrdinalIgnoreCase)).Path;
            if (path is null)
                return [];
            _clips[file] = task = Task.Run(() =>
            {
                try
                {
                    var bytes = content.ReadFile(path);
                    var header = content.GetResourceHeader(path);
                    // Missing bytes or header give an empty list instead of an exception.
                    return bytes is not null && header is { } h
                        ? ClipDictionaryReader.Read(bytes, h).Values.OrderBy(ClipName, StringComparer.OrdinalIgnoreCase).ToList()
                        : [];
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    return [];
                }
            });
        }

        return task.IsCompletedSuccessfully ? task.Result : null;
    }

    private static string ClipName(AnimationClip clip)
    {
        var name = clip.Name;
        // Unnamed clips show their hash as eight hex digits, e.g. 0x0000ABCD; named ones drop
        // folders and extension.
        return name is null
            ? $"0x{clip.NameHash:X8}"
            : Path.GetFileNameWithoutExtension(name.Replace('\\', '/').Split('/')[^1]);
    }

    /// <summary>Starts the named clip of the named file; false while either is still loading.</summary>
    public bool Play(string file, string clip)
    {
        var clips = ClipsOf(file);
        // Compared case-sensitively against ClipName, so callers pass names as Clips returned
        // them.
        var picked = clips?.FirstOrDefault(x => ClipName(x) == clip);
        if (picked is null)
            return false;
        _clip = picked;
        PlayingFile = file;
        PlayingClip = clip;
        // Playback time is measured from here, so replaying the same clip restarts it at 0.
        _clipStart = _clock.Elapsed.TotalSeconds;
        return true;
    }

    public void Stop()
    {
        _clip = null;
        PlayingFile = PlayingClip = null;
    }

    public void ResetView()
    {
        _viewer.ResetView();
        // Matches the half turn Render adds after loading, so reset faces the same way.
        _viewer.Yaw += MathF.PI;
    }

    /// <summary>
    /// Draws one frame and returns the image the host composites --
    /// <paramref name="width"/> and <paramref name="height"/> are the size it is drawn at.
    /// </summary>
    public nint Render(int width, int height)
    {
        _viewer.RequestedSize = new Vector2(width, height);
        if (_clip is { } clip && _viewer.Model.Data?.Skeleton is { } skeleton)
        {
            // Pose buffer is reused across frames and reallocated only when the bone count
            // changes.
            if (_pose is null || _pose.Length != skeleton.Count)
                _pose = new Matrix4x4[skeleton.Count];
            // ClipTime wraps by duration, e.g. 7.5 s into a 3 s clip poses at 1.5 s.
            SkeletonAnimator.Pose(skeleton, clip, ClipTime, _pose);
            _viewer.BonePose = _pose;
        }
        else
            _viewer.BonePose = null;

        _viewer.Render(_host.Renderer, _registry, _host.Device, _host.Context, null);
        // Turn the orbit half a turn once per character shown, once it has loaded.
        if (!IsLoading && _viewer.Item is not null && Shown is not null && _turnedFor != Shown)
        {
            _turnedFor = Shown;
            _viewer.Yaw += MathF.PI;
        }

        return _viewer.ImageId;
    }

    public void Dispose() => _viewer.Dispose();
}
