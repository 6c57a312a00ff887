namespace NodeRunner.Data.Audio;

public sealed partial class SoundTree
{
    /// <summary>The track ids of a bank, read once through the track id source and kept.</summary>
    private HashSet<uint> Tracks(string path)
    {
        lock (_tracks)
        {
            if (!_tracks.TryGetValue(path, out var ids))
                _tracks[path] = ids = _trackIds is null ? [] : [.. _trackIds(path)];
            return ids;
        }
    }
}
