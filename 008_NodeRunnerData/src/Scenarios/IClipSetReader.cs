using System.Collections.Generic;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Decodes a clip set table resource into a dictionary of clip sets keyed by id.
/// </summary>
public interface IClipSetReader
{
    /// <summary>
    /// Ids are the dictionary keys, so each id maps to at most one clip set.
    /// </summary>
    IReadOnlyDictionary<uint, ClipSet> Read(byte[] data);
}
