using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.FileSystem;

/// <summary>
/// Index of the content's files of one extension by the hash of their name without extension.
/// </summary>
public static class GameFileIndex
{
    /// <summary>Every version is visited in load order, so the last one of a name wins.</summary>
    public static Dictionary<uint, string> Build(GameContent content, string extension)
    {
        var index = new Dictionary<uint, string>();
        foreach (var path in content.EnumerateAllVersions(extension))
            index[Joaat.Hash(Path.GetFileNameWithoutExtension(path.Replace('\\', '/')).ToLowerInvariant())] = path;
        return index;
    }
}
