using System.Collections.Generic;
using System.Numerics;

namespace NodeRunner.Data.Collisions
{
    /// <summary>
    /// Geometrie de collision d'un fichier .ycd : triangles indexes plus,
    /// pour chaque triangle, le materiau physique (MaterialIndex GTA V —
    /// l'id-materiau de l'editeur).
    /// </summary>
    public sealed class CollisionMesh
    {
        public required Vector3 BoundsMin { get; init; }

        public required Vector3 BoundsMax { get; init; }

        /// <summary>Sommets dans l'espace monde.</summary>
        public required IReadOnlyList<Vector3> Vertices { get; init; }

        /// <summary>Trois indices de sommet par triangle.</summary>
        public required IReadOnlyList<int> Indices { get; init; }

        /// <summary>Materiau par triangle.</summary>
        public required IReadOnlyList<byte> Materials { get; init; }

        /// <summary>Drapeaux GTA V par triangle; vide si non renseigne.</summary>
        public IReadOnlyList<ushort> Flags { get; init; } = [];


        /// <summary>
        /// Meshes built without flags have an empty Flags list; every triangle then reads as 0.
        /// </summary>
        public ushort FlagsOf(int triangle) =>
            triangle < Flags.Count ? Flags[triangle] : (ushort)0;

        /// <summary>
        /// Indice d'origine de chaque triangle (-1 pour ceux construits sans
        /// indice d'origine).
        /// </summary>
        public IReadOnlyList<int> Polygons { get; init; } = [];

        /// <summary>
        /// Assumes Indices holds whole triangles; any leftover one or two indices are ignored.
        /// </summary>
        public int TriangleCount => Indices.Count / 3;
    }

    /// <summary>
    /// Lecteur du format .ycd; null si le fichier ne contient pas de mesh
    /// exploitable.
    /// </summary>
    public interface ICollisionReader
    {
        CollisionMesh? Read(string path);

        /// <summary>
        /// Boite englobante d'un fichier de collision (.ycd) dans l'espace
        /// monde.
        /// </summary>
        (Vector3 Min, Vector3 Max)? ReadBox(string path)
        {
            var mesh = Read(path);
            return mesh is null ? null : (mesh.BoundsMin, mesh.BoundsMax);
        }
    }
}
