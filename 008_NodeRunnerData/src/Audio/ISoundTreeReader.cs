using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Audio;

/// <summary>Decodes the sound event trees from whatever container holds them.</summary>
public interface ISoundTreeReader
{
    /// <summary>
    /// Yields each sound's id with its decoded node.
    /// </summary>
    IEnumerable<(uint Id, SoundNode Node)> Read(byte[] data);
}
