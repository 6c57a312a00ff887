using System.Numerics;
using System.Text.RegularExpressions;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.NavMeshes;

/// <summary>
/// Maps NavMesh tile keys to .ynv paths and reads tiles on demand. Decoded tiles are not cached at
/// this layer; the caller decides which tiles stay resident.
/// </summary>
public sealed partial class NavMeshCatalog
{
    /// <summary>World size of one tile (metres).</summary>
    public const float TileSize = 150.0f;
    /// <summary>Index step between neighbouring tiles; the tile at the world origin has index 120.</summary>
    private const int IndexStep = 3;
    /// <summary>
    /// Tile index = floor(world / TileSize) * IndexStep + IndexAtOrigin, so x = 160 gives
    /// floor(1.07) * 3 + 120 = 123, and x = -10 gives -1 * 3 + 120 = 117.
    /// </summary>
    private const int IndexAtOrigin = 120;

    private readonly IGameFileSystem _files;
    private readonly INavMeshReader _reader;
    private readonly Dictionary<NavMeshTileKey, string> _paths = new();

    private NavMeshCatalog(IGameFileSystem files, INavMeshReader reader)
    {
        _files = files;
        _reader = reader;
    }

    /// <summary>Creates a catalog over every .ynv in the file system outside the DLC packs.</summary>
    public static NavMeshCatalog Create(IGameFileSystem files, INavMeshReader reader)
        => Create(files, reader, files.EnumerateFiles(".ynv").Where(p => !p.Contains("dlcpacks", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Indexes the given .ynv paths by tile. A path under update replaces a non-update path for the
    /// same tile; otherwise the first path for a tile wins.
    /// Load-order overrides must be filtered out by the caller.
    /// </summary>
    public static NavMeshCatalog Create(IGameFileSystem files, INavMeshReader reader, IEnumerable<string> paths)
    {
        var catalog = new NavMeshCatalog(files, reader);
        foreach (var path in paths)
        {
            // Only the file name is matched, so the directory plays no part in the key; names that
            // do not match the navmesh[X][Y].ynv pattern are skipped.
            var match = TileFileName().Match(Path.GetFileName(path));
            if (!match.Success) continue;
            // The regex admits only digits, so int.Parse throws only when a number is too large
            // for an int.
            var key = new NavMeshTileKey(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
            // A later path replaces an earlier one only when it is an update path and the existing
            // one is not; among paths of the same kind the first one seen wins.
            if (!catalog._paths.TryGetValue(key, out var existing) || (IsUpdatePath(path) && !IsUpdatePath(existing)))
                catalog._paths[key] = path;
        }
        return catalog;
    }

    /// <summary>
    /// This checks the start of the path string, so a path only counts as an update path when
    /// "update" is its first segment.
    /// </summary>
    private static bool IsUpdatePath(string path) => path.StartsWith("update", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"^navmesh\[(\d+)\]\[(\d+)\]\.ynv$", RegexOptions.IgnoreCase)]
    private static partial Regex TileFileName();

    /// <summary>Number of tiles available.</summary>
    public int TileCount => _paths.Count;

    /// <summary>Whether the world has a tile at the given key.</summary>
    public bool Contains(NavMeshTileKey key) => _paths.ContainsKey(key);

    /// <summary>Decodes a tile from disk, or returns null when the tile is absent or its file is empty.</summary>
    public NavMeshTile? ReadTile(NavMeshTileKey key)
    {
        if (!_paths.TryGetValue(key, out var path)) return null;
        var bytes = _files.ReadFile(path);
        // A null or zero-length read gives null, the same result as a missing tile, so the reader
        // never receives empty input.
        return bytes is { Length: > 0 } ? _reader.Read(bytes) : null;
    }

    /// <summary>The tile containing a world XY position.</summary>
    public static NavMeshTileKey TileAt(Vector2 position)
        => new((int)MathF.Floor(position.X / TileSize) * IndexStep + IndexAtOrigin,
               (int)MathF.Floor(position.Y / TileSize) * IndexStep + IndexAtOrigin);

    /// <summary>World XY center of a tile.</summary>
    public static Vector2 TileCenter(NavMeshTileKey key)
        => new(((key.X - IndexAtOrigin) / IndexStep + 0.5f) * TileSize,
               ((key.Y - IndexAtOrigin) / IndexStep + 0.5f) * TileSize);

    /// <summary>
    /// Existing tiles whose center lies within <paramref name="radius"/> plus a tile margin of a position,
    /// nearest first.
    /// </summary>
    public IEnumerable<NavMeshTileKey> TilesAround(Vector2 position, float radius)
    {
        // One extra ring catches tiles whose center lies just beyond the radius.
        int rings = (int)MathF.Ceiling(radius / TileSize) + 1;
        var center = TileAt(position);
        var ranked = new List<(NavMeshTileKey Key, float Distance)>();
        for (int dy = -rings; dy <= rings; dy++)
        {
            for (int dx = -rings; dx <= rings; dx++)
            {
                // Neighbours are IndexStep apart, so the ring offsets are scaled to stay on the
                // same index grid that TileAt produces.
                var key = new NavMeshTileKey(center.X + dx * IndexStep, center.Y + dy * IndexStep);
                float distance = Vector2.Distance(TileCenter(key), position);
                // The 106.5 margin is slightly more than half a tile's diagonal (about 106.07 for
                // 150 m), so a tile that reaches into the radius still counts even when its center
                // lies outside it.
                if (distance <= radius + 106.5f && _paths.ContainsKey(key)) ranked.Add((key, distance));
            }
        }
        // OrderBy is a stable sort, so tiles at equal distance keep the row-major scan order.
        return ranked.OrderBy(t => t.Distance).Select(t => t.Key);
    }
}
