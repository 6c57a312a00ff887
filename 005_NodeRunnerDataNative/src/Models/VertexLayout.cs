using System;
using System.IO;
using System.Numerics;

namespace NodeRunner.Data.Native.Models;

/// <summary>
/// Description binaire des sommets d'une géométrie, telle que RAGE l'utilise.
///
/// Le jeu connaît son propre format de sommet ; un fichier .mesh se borne à
/// donner, pour chaque attribut prévu par un masque de 16 bits, le type de sa
/// composante. La position des attributs dans le fichier suit l'ordre du
/// masque, pas celui où ils apparaissent dans la structure.
/// </summary>
internal readonly record struct VertexLayout(uint Flags, ulong Types)
{
    /// <summary>
    /// The shift binds tighter than the mask, so this reads bit `component` of Flags. For example,
    /// Flags 0b1001 has components 0 and 3.
    /// </summary>
    public bool Has(int component) => (Flags >> component & 1) != 0;

    /// <summary>Type d'un attribut donné, déplacé hors du masque.</summary>
    public int Type(int component) => (int)(Types >> component * 4 & 0xF);

    /// <summary>
    /// This counts every set bit of the 32-bit Flags. Stride and Has look only at bits 0 to 15.
    /// </summary>
    public int Count => Convert.ToInt32(BitOperations.PopCount(Flags));

    public int Stride
    {
        get
        {
            int total = 0;
            // A present component whose type Size does not list throws InvalidDataException. For
            // example, types 6 and 8 give a stride of 12 + 4 = 16.
            for (int i = 0; i < 16; i++)
            {
                if (Has(i))
                {
                    total += Size(Type(i));
                }
            }

            return total;
        }
    }

    /// <summary>Taille d'une composante, en octets.</summary>
    public static int Size(int type) => type switch
    {
        1 or 2 or 8 or 9 or 10 => 4,
        3 or 5 => 8,
        6 => 12,
        7 => 16,
        _ => throw new InvalidDataException($"Type de composante de sommet {type} non pris en charge."),
    };

    /// <summary>Nombre de valeurs d'une composante de ce type.</summary>
    public static int Values(int type) => type switch
    {
        2 => 1,
        1 or 5 => 2,
        6 => 3,
        _ => 4,
    };
}
