using System.Security.Cryptography;

namespace NodeRunner.Data.Native.Archives;

/// <summary>
/// Decrypts an archive's table or one of its entries in place, by the kind of encryption its
/// header gives.
/// </summary>
internal static class ArchiveCipher
{
    /// <summary>
    /// None leaves the data as it is. Aes runs one AES-ECB pass over the whole 16-byte blocks; the
    /// bytes past the last one stay as they are. The name and length select the key of the NG
    /// kind, which this build cannot decrypt.
    /// </summary>
    public static void Decrypt(ArchiveEncryption encryption, ArchiveKeys keys, Span<byte> data, string name, uint length)
    {
        switch (encryption)
        {
            case ArchiveEncryption.None:
                return;
            case ArchiveEncryption.Aes:
                var key = keys.AesKey ?? throw new InvalidDataException($"{name} : clé AES du jeu introuvable.");
                var body = data[..(data.Length & ~15)];
                if (body.IsEmpty) return;
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.DecryptEcb(body, body, PaddingMode.None);
                }
                return;
            default:
                throw new InvalidDataException($"{name} : chiffrement NG non pris en charge.");
        }
    }
}
