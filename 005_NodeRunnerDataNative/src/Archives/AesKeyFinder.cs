using System.Buffers.Binary;
using System.Security.Cryptography;

namespace NodeRunner.Data.Native.Archives;

/// <summary>
/// Finds a game's 32-byte AES key in its own executable, by fingerprints of the key rather than
/// the key itself.
/// </summary>
public static class AesKeyFinder
{
    private const int KeyLength = 32;

    /// <summary>
    /// Looks at every 32 bytes of the executable: those whose quick fingerprint
    /// (<see cref="QuickFingerprint"/>) matches are checked against the SHA-256 one. Null when no
    /// run of bytes matches both.
    /// </summary>
    public static byte[]? Find(ReadOnlySpan<byte> exe, ulong quickFingerprint, byte[] sha256Fingerprint)
    {
        Span<byte> hash = stackalloc byte[32];
        for (var i = 0; i + KeyLength <= exe.Length; i++)
        {
            var candidate = exe.Slice(i, KeyLength);
            if (QuickFingerprint(candidate) != quickFingerprint) continue;
            SHA256.HashData(candidate, hash);
            if (hash.SequenceEqual(sha256Fingerprint)) return candidate.ToArray();
        }
        return null;
    }

    /// <summary>The four little-endian 64-bit words of the key, added with wrap-around.</summary>
    public static ulong QuickFingerprint(ReadOnlySpan<byte> key)
    {
        ulong sum = 0;
        for (var i = 0; i < KeyLength; i += 8)
            sum += BinaryPrimitives.ReadUInt64LittleEndian(key[i..]);
        return sum;
    }
}
