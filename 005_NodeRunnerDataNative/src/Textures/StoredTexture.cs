using NodeRunner.Data.Hashing;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Textures;

/// <summary>Emplacement des pixels d'une texture dans les octets d'un conteneur.</summary>
public sealed record StoredTexture(
    string Name, int Width, int Height, int MipLevels,
    TextureFormat Format, int DataAt, int Length, bool Packed)
{
    /// <summary>Hash <c>joaat</c> du nom de la texture.</summary>
    public uint NameHash { get; } = Joaat.Hash(Name);

    /// <summary>Extrait les pixels de la texture sous forme de <see cref="TextureData"/>.</summary>
    public TextureData Read(byte[] content) => new()
    {
        NameHash  = NameHash,
        Name      = Name,
        Width     = Width,
        Height    = Height,
        MipLevels = MipLevels,
        Format    = Format,
        Data      = content.AsSpan(DataAt, Length).ToArray(),
    };

    /// <summary>
    /// Écrit les pixels d'un même format avec la présente taille dans les octets, puis
    /// renvoie ceux d'avant — pour restaurer l'annulation sans copier la pile des originaux.
    /// </summary>
    public byte[] Write(byte[] content, ReadOnlySpan<byte> pixels)
    {
        // The old bytes are copied before overwriting so Restore can put them back for undo.
        var before = content.AsSpan(DataAt, Length).ToArray();
        // Pixels longer than the stored slot are cut to fit; shorter ones leave the tail of the
        // old data in place.
        pixels[..Math.Min(pixels.Length, Length)].CopyTo(content.AsSpan(DataAt));
        return before;
    }

    /// <summary>Remet les octets d'avant <see cref="Write"/> à leur place.</summary>
    public void Restore(byte[] content, byte[] before) => before.CopyTo(content.AsSpan(DataAt));
}
