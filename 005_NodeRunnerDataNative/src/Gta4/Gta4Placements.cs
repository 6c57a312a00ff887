using System.Buffers.Binary;
using System.Numerics;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// Placement d'un objet dans le monde de GTA IV: référence au modèle par son nom hashé, position en mètres
/// et orientation monde (quaternion).
/// </summary>
public readonly record struct Gta4Instance(uint ModelHash, Vector3 Position, Quaternion Orientation, uint Flags, int LodParent, float LodDistance);

/// <summary>
/// Lit les fichiers de placement <c>.wpl</c> de GTA IV.
/// </summary>
public static class Gta4Placements
{
    /// <summary>Version supportée.</summary>
    public const int Version = 3;

    private const int HeaderSize = 68;
    private const int InstanceSize = 48;

    /// <summary>
    /// Décode la liste des instances d'un fichier de placement.
    /// </summary>
    /// <exception cref="InvalidDataException">le fichier n'est pas un placement valide.</exception>
    public static Gta4Instance[] Read(ReadOnlySpan<byte> data)
    {
        // Any version other than 3 is rejected, because the header and entry sizes below match
        // that layout only.
        if (data.Length < HeaderSize || BinaryPrimitives.ReadInt32LittleEndian(data) != Version)
            throw new InvalidDataException("pas un fichier de placement .wpl de GTA IV (version 3)");

        var count = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        // The check uses long so that a count near int.MaxValue cannot wrap and pass; after it,
        // every entry slice lies inside data.
        if (count < 0 || HeaderSize + (long)count * InstanceSize > data.Length)
            throw new InvalidDataException("fichier de placement .wpl invalide");

        var result = new Gta4Instance[count];
        for (var i = 0; i < count; ++i)
        {
            var entry = data.Slice(HeaderSize + i * InstanceSize, InstanceSize);
            var position = new Vector3(Float(entry), Float(entry[4..]), Float(entry[8..]));
            var orientation = new Quaternion(Float(entry[12..]), Float(entry[16..]), Float(entry[20..]), Float(entry[24..]));
            // le quaternion stocké est l'inverse de l'orientation monde: corrigée ici pour un cap utilisable comme tel
            orientation = orientation.LengthSquared() > 1e-6f ? Quaternion.Normalize(Quaternion.Conjugate(orientation)) : Quaternion.Identity;

            result[i] = new Gta4Instance(
                BinaryPrimitives.ReadUInt32LittleEndian(entry[28..]),
                position,
                orientation,
                BinaryPrimitives.ReadUInt32LittleEndian(entry[32..]),
                BinaryPrimitives.ReadInt32LittleEndian(entry[36..]),
                Float(entry[44..]));
        }

        return result;
    }

    private static float Float(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadSingleLittleEndian(s);
}
