/*
 * Indexes occlusion .ymt files by the unsigned number in their file name, and reads their bytes on
 * demand. Load builds the hash-to-path map once. PathOf and Count then query that map, and Files
 * reads each mapped file lazily through the shared GameContent.
 */
using System.Collections.Generic;
using System.IO;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Audio;

public sealed class AudioOcclusionCatalog
{
    private readonly GameContent _content;
    private readonly IAudioOcclusionReader _reader;
    private readonly Dictionary<uint, string> _paths;
    private readonly Dictionary<uint, (AudioOcclusion Document, string Path)> _read = new();

    private AudioOcclusionCatalog(GameContent content, IAudioOcclusionReader reader, Dictionary<uint, string> paths)
    {
        _content = content;
        _reader = reader;
        _paths = paths;
    }

    public int Count
        => _paths.Count;

    public static AudioOcclusionCatalog Load(GameContent content, IAudioOcclusionReader reader)
    {
        var paths = new Dictionary<uint, string>();
        foreach (var path in content.EnumerateFiles(".ymt", includeAearc: true))
        {
            // Only names that parse as a decimal uint are kept, so "12345.ymt" maps under key
            // 12345; a later path with the same number replaces the earlier one.
            if (uint.TryParse(Path.GetFileNameWithoutExtension(path), out var hash)) paths[hash] = path;
        }
        return new AudioOcclusionCatalog(content, reader, paths);
    }

    public string? PathOf(uint proxyHash)
        => _paths.GetValueOrDefault(proxyHash);

    /// <summary>Each occlusion file's bytes.</summary>
    public IEnumerable<byte[]> Files()
    {
        foreach (var path in _paths.Values)
        {
            byte[]? bytes = null;
            try { bytes = _content.ReadFile(path); }
            catch (InvalidDataException) { }
            catch (IOException) { }
            // Files that throw either exception type are skipped, so one bad file doesn't end the
            // enumeration.
            if (bytes is not null) yield return bytes;
        }
    }
}
