using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Maps;

/// <summary>
/// <c>doortuning</c> data: door tunings by name, plus a map from a model's hash to the
/// tuning that applies to it.
///
/// Every copy of the file in the install is read through <c>EnumerateAllVersions</c>, so a
/// difference between copies is merged rather than one copy silently winning.
/// </summary>
public sealed class DoorTunings
{
    private readonly Dictionary<string, DoorTuning> _byName;
    private readonly Dictionary<uint, string> _byModel;

    private DoorTunings(Dictionary<string, DoorTuning> byName, Dictionary<uint, string> byModel,
        IReadOnlyList<string> errors)
    {
        _byName = byName;
        _byModel = byModel;
        Errors = errors;
    }

    /// <summary>Files that existed but couldn't be read.</summary>
    public IReadOnlyList<string> Errors { get; }

    public int ModelCount => _byModel.Count;

    /// <summary>Every tuning, ordered by name.</summary>
    public IEnumerable<DoorTuning> All => _byName.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase);

    public DoorTuning? Named(string name) => _byName.GetValueOrDefault(name);
    public DoorTuning? OfModel(uint modelHash) => _byModel.TryGetValue(modelHash, out var name) ? _byName.GetValueOrDefault(name) : null;

    /// <summary>All <c>doortuning.ymt</c> and <c>doortuning.meta</c> files in the content.
    /// Where the same name is defined more than once, the copy read later wins; loose
    /// files are read last.</summary>
    public static DoorTunings Load(GameContent content, IDoorTuningReader reader)
    {
        var paths = new List<string>();
        paths.AddRange(content.EnumerateAllVersions(".ymt")
                              .Where(p => Path.GetFileNameWithoutExtension(p).Equals("doortuning", StringComparison.OrdinalIgnoreCase)));
        paths.AddRange(content.EnumerateAllVersions(".meta")
                              .Where(p => Path.GetFileNameWithoutExtension(p).Equals("doortuning", StringComparison.OrdinalIgnoreCase)));
        // Only packed copies are filtered here; loose files are appended after this list whatever
        // their extension.
        var ymts = paths.Where(p => !LooksLikeLooseFile(p)).ToList();
        // When any packed .ymt exists, packed .meta copies are dropped entirely, not merged
        // underneath.
        if (ymts.Any(IsYmt))
            ymts = ymts.Where(IsYmt).ToList();

        // Packed copies first (only the .ymt ones when there are any), then the loose
        // files, so a loose override lands on top.
        var ordered = ymts.Concat(paths.Where(LooksLikeLooseFile)).ToList();
        // Names compare case-insensitively, so two copies differing only in case replace each
        // other.
        var byName = new Dictionary<string, DoorTuning>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the hash of the doort name, not the name itself; a later copy that maps the
        // same doort overwrites the earlier model.
        var byModel = new Dictionary<uint, string>();
        var errors = new List<string>();
        foreach (var path in ordered)
        {
            try
            {
                byte[]? bytes = content.ReadFile(path);
                // A path that reads back as null is skipped silently and is not counted as an
                // error.
                if (bytes is null) continue;
                var (tunings, models) = reader.Read(bytes);
                foreach (var tuning in tunings)
                    byName[tuning.Name] = tuning;
                // A model may point at a tuning name no copy defines; OfModel then returns null.
                foreach (var (doort, model) in models)
                    byModel[Joaat.Hash(doort)] = model;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                // One unreadable copy shouldn't take the others down with it, and
                // shouldn't look like "no door data" either.
                errors.Add($"{Path.GetFileName(path)} : {ex.Message}");
            }
        }
        return new DoorTunings(byName, byModel, errors);
    }

    /// <summary>
    /// Shared instance; its dictionaries are never mutated after construction, so one copy serves
    /// every caller.
    /// </summary>
    public static readonly DoorTunings Empty = new(
        new Dictionary<string, DoorTuning>(StringComparer.OrdinalIgnoreCase), new Dictionary<uint, string>(), Array.Empty<string>());

    internal static bool LooksLikeLooseFile(string p) => GameContent.IsLooseFile(p);
    private static bool IsYmt(string p) => p.EndsWith(".ymt", StringComparison.OrdinalIgnoreCase);
}
