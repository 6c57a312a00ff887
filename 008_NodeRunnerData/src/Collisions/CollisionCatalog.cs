using System.Numerics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Collisions;

/// <summary>
/// The content's collision files (.ybn) with their world boxes, found by place and kind: plain
/// names are pedestrians and objects, <c>hi@</c> names vehicles, <c>ma@</c> names the third kind.
/// </summary>
public sealed class CollisionCatalog
{
    private readonly ICollisionReader _reader;
    private readonly List<CollisionFile> _files;

    private CollisionCatalog(ICollisionReader reader, List<CollisionFile> files, List<string> errors)
    {
        _reader = reader;
        _files = files;
        Errors = errors;
    }

    /// <summary>Every collision file indexed.</summary>
    public IReadOnlyList<CollisionFile> Files => _files;

    /// <summary>The files whose box could not be read.</summary>
    public IReadOnlyList<string> Errors { get; }

    /// <summary>
    /// Indexes every collision file of the content. Boxes come from the map cache files
    /// (<c>*_cache*.dat</c>) where they list the file, else from the file itself; a file named
    /// like an interior's object type belongs to that interior.
    /// </summary>
    public static CollisionCatalog Create(GameContent content, ICollisionReader reader, IMapCacheReader cacheReader,
        IReadOnlySet<uint> interiorArchetypes)
    {
        var errors = new List<string>();
        var boxes = new Dictionary<uint, CollisionBox>();
        foreach (var path in content.EnumerateAllVersions(".dat")
                     .Where(p => Path.GetFileName(p.Replace('\\', '/')).Contains("_cache", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                if (content.ReadFile(path) is { } data)
                    foreach (var box in cacheReader.ReadCollisionBoxes(data))
                        boxes[box.NameHash] = box;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                errors.Add(Path.GetFileName(path) + " : " + ex.Message);
            }
        }

        var files = new List<CollisionFile>();
        foreach (var path in content.EnumerateFiles(".ybn"))
        {
            var name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')).ToLowerInvariant();
            var hash = Joaat.Hash(name);
            (Vector3 Min, Vector3 Max)? bounds = boxes.TryGetValue(hash, out var cached) ? (cached.Min, cached.Max) : null;
            try
            {
                bounds ??= reader.ReadBox(path);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                errors.Add(Path.GetFileName(path) + " : " + ex.Message);
            }
            if (bounds is not var (min, max)) continue;

            var kind = name.StartsWith("hi@") ? CollisionKind.Vehicle
                : name.StartsWith("ma@") ? CollisionKind.Other
                : CollisionKind.Standard;
            var bare = name.Contains('@') ? name[(name.IndexOf('@') + 1)..] : name;
            files.Add(new CollisionFile(path, name, min, max, kind) { IsInterior = interiorArchetypes.Contains(Joaat.Hash(bare)) });
        }
        return new CollisionCatalog(reader, files, errors);
    }

    /// <summary>The files of this kind whose box meets the box from min to max.</summary>
    public IEnumerable<CollisionFile> FilesIn(Vector3 min, Vector3 max, CollisionKind kind) =>
        _files.Where(f => f.Kind == kind
                          && f.BoundsMin.X <= max.X && f.BoundsMax.X >= min.X
                          && f.BoundsMin.Y <= max.Y && f.BoundsMax.Y >= min.Y
                          && f.BoundsMin.Z <= max.Z && f.BoundsMax.Z >= min.Z).ToList();

    /// <summary>The file's mesh as it is stored, or null when it holds none.</summary>
    public CollisionMesh? Read(CollisionFile file) => _reader.Read(file.Path);
}
