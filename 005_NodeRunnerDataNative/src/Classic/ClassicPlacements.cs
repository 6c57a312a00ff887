using System.Buffers.Binary;
using System.Numerics;
using NodeRunner.Data.Installation;

namespace NodeRunner.Data.Native.Classic;

/// <summary>▌1┌ Instance : placement d'un modèle du jeu (IPL binaire ou texte).</summary>
public readonly record struct ClassicInstance(int ModelId, string? ModelName, int Interior,
    Vector3 Position, Quaternion Rotation, Vector3 Scale, int Lod);

/// <summary>▌1┌ Instances de la carte (IPL)
/// Ce fichier lit les instances d'un IPL. Le format binaire porte le magic "bnry" ;
/// le format texte est ses inst/end. Sept floats par instance en binaire : position
/// puis orientation.</summary>
public static partial class ClassicPlacements
{
    public const uint BinaryMagic = 0x79726E62; // "bnry"

    private const int BinaryHeaderSize = 76;
    private const int BinaryInstanceSize = 40;

    public static bool IsBinary(ReadOnlySpan<byte> data)
        => data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) == BinaryMagic;

    /// <summary>▌1┌ IPL binaire
    /// ⇒ Ce fichier lit l'en-tête (76 octets) puis les instances de 40 octets :
    /// position en trois floats, orientation en quaternion, identifiant de modèle, id
    /// d'intérieur, LOD.</summary>
    public static ClassicInstance[] ReadBinary(ReadOnlySpan<byte> data)
    {
        // The header is 76 bytes, so a file holding only the magic is refused before the count and
        // offset are read.
        if (data.Length < BinaryHeaderSize || !IsBinary(data))
            throw new InvalidDataException(@"pas un fichier de placement binaire (bnry)");

        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4));
        int offset = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(28));
        // Computed in long so that a large count times 40 cannot overflow; for example 3 instances
        // at offset 76 need at least 196 bytes.
        if (count < 0 || offset < 0 || (long)offset + (long)count * (long)BinaryInstanceSize > data.Length)
            throw new InvalidDataException(@"fichier de placement binaire invalide");

        var result = new ClassicInstance[count];
        for (int i = 0; i < count; i++)
        {
            // Each record is 40 bytes: position at 0, quaternion x, y, z, w at 12, model id at 28,
            // interior at 32, LOD at 36.
            var s = data.Slice(offset + i * BinaryInstanceSize, BinaryInstanceSize);
            var position = new Vector3(Float(s), Float(s.Slice(4)), Float(s.Slice(8)));
            var rotation = Rotation(Float(s.Slice(12)), Float(s.Slice(16)), Float(s.Slice(20)),
                Float(s.Slice(24)));
            result[i] = new ClassicInstance(BinaryPrimitives.ReadInt32LittleEndian(s.Slice(28)),
                null, BinaryPrimitives.ReadInt32LittleEndian(s.Slice(32)), position, rotation,
                Vector3.One, BinaryPrimitives.ReadInt32LittleEndian(s.Slice(36)));
        }
        return result;
    }

    /// <summary>▌1┌ IPL texte
    /// ⇒ Les sections autres que inst sont ignorées sans interrompre la lecture du
    /// fichier. Chaque ligne d'instance illisible est comptée dans le compteur de
    /// mauvaises lignes, sans masquer les autres instances exploitables.</summary>
    public static ClassicInstance[] ReadText(string text, ClassicGame game, out int bad)
    {
        bad = 0;
        var list = new List<ClassicInstance>();
        string section = "";
        foreach (var raw in text.AsSpan().EnumerateLines())
        {
            var line = raw.Trim();
            int hash = line.IndexOf('#');
            // Text after '#' is a comment, so a line that becomes empty is skipped like a blank
            // line.
            if (hash >= 0) line = line[..hash].TrimEnd();
            if (line.IsEmpty) continue;

            // Entête de section sans virgule ni séparateur interne : "inst", "end"…
            if (line.IndexOf(',') < 0 && line.IndexOfAny(' ', '\t') < 0)
            {
                section = line.Equals("end", StringComparison.OrdinalIgnoreCase)
                    ? "" : line.ToString().ToLowerInvariant();
                continue;
            }
            if (section != "inst") continue;

            var fields = ClassicDefinitions.Split(line.ToString());
            var instance = ReadInstance(fields, game);
            // A line that cannot be read is counted in bad and skipped, so the remaining instances
            // are still returned.
            if (instance is { } found) list.Add(found); else bad++;
        }
        return [.. list];
    }

    // ── ▌1┌ Helpers
    private static Quaternion Rotation(float x, float y, float z, float w)
    {
        // Inversion du sens de rotation + normalisation.
        var q = new Quaternion(x, y, z, w);
        // A near-zero quaternion cannot be normalised, so it becomes the identity instead of
        // producing NaN values.
        return q.LengthSquared() > 0.000001f ? Quaternion.Normalize(Quaternion.Conjugate(q))
                                             : Quaternion.Identity;
    }
    private static float Float(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadSingleLittleEndian(s);
}
