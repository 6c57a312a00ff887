namespace NodeRunner.Data.Native.Archives;

/// <summary>Chiffrement d'une archive.</summary>
public enum ArchiveEncryption
{
    /// <summary>
    /// None is the only kind that RpfWriter produces.
    /// </summary>
    None,
    Aes,
    Ng,
}
