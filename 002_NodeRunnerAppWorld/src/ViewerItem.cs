using System.Globalization;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;

namespace NodeRunner.App.World;

/// <summary>Un item affichable par le viewer et sa localisation.</summary>
internal sealed record ViewerItem(string Name, ViewerKind Kind, ModelLocation Location)
{
    /// <summary>Pack parent quand l'item en a un.</summary>
    public string? Pack { get; init; }

    /// <summary>Libellé affiché avec l'item.</summary>
    public string? Label { get; init; }

    /// <summary>Fichiers du ped, quand l'item en est un.</summary>
    public PedFiles? Ped { get; init; }

    /// <summary>L'item porte son propre squelette.</summary>
    public bool OwnBones { get; init; }

    /// <summary>
    /// Hash d'archétype : la valeur hexadécimale d'un nom « 0x… », sinon le hash Joaat du nom.
    /// </summary>
    public uint ArchetypeHash => Name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        && uint.TryParse(Name.AsSpan(2), NumberStyles.HexNumber, null, out uint raw)
            ? raw
            : Joaat.Hash(Name);
}

/// <summary>Fichiers d'un ped.</summary>
internal sealed record PedFiles(
    string Dictionary,
    string Skeleton,
    IReadOnlyList<string> Parts,
    IReadOnlyList<string> Textures,
    int? Variant)
{
    /// <summary>Tenue : par composant, le couple (stade, item).</summary>
    public IReadOnlyDictionary<int, (int Stade, int Item)>? Outfit { get; init; }
}
