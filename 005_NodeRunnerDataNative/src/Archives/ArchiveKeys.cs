namespace NodeRunner.Data.Native.Archives;

/// <summary>
/// The keys an <see cref="IArchiveKeySource"/> reads from the game: the AES key of the archives
/// marked <see cref="ArchiveEncryption.Aes"/>, and the key of the audio banks. Either is null when
/// the game did not give it; this project holds no key of its own.
/// </summary>
public sealed record ArchiveKeys(byte[]? AesKey, byte[]? AudioKey)
{
    /// <summary>No key at all: only archives without encryption can be read.</summary>
    public static readonly ArchiveKeys None = new(null, null);
}
