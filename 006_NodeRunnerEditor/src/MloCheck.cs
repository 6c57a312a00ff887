using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Vérifications d'un intérieur : pièces, portails, entités et jeux d'entités.
/// </summary>
public static class MloCheck
{
    /// <summary>
    /// Le nombre maximal de pièces (hors extérieur) au-delà duquel l'intérieur est signalé.
    /// </summary>
    public const int MaxCollisionRooms = 31;

    /// <summary>
    /// Écart maximal, en mètres, d'un coin de portail hors de son plan au-delà duquel on le signale.
    /// </summary>
    public const float TwistTolerance = 0.1f;

    /// <summary>Taille, en mètres, au-delà de laquelle une pièce est signalée.</summary>
    public const float HugeRoomSize = 500f;

    /// <summary>
    /// Vérifie un intérieur et renvoie les problèmes trouvés.
    /// </summary>
    public static List<Issue> Check(Archetype interior, Func<uint, bool> modelExists)
    {
        var issues = new List<Issue>();
        var rooms  = interior.InteriorRooms;
        var portals = interior.InteriorPortals;

        var inUse   = new bool[rooms.Count];
        var toOutside = false;

        for (var i = 0; i < portals.Count; i++)
        {
            var p = portals[i];

            // A portal with an out-of-range room index is reported and skipped entirely, so it
            // neither marks rooms as used nor counts as an exterior link.
            if (!KnownRoom(p.RoomFrom) || !KnownRoom(p.RoomTo))
            {
                issues.Add(new Issue(Kind.PortalUnknownRoom, i));
                continue;
            }

            inUse[p.RoomFrom] = inUse[p.RoomTo] = true;
            // Room 0 is the exterior; any valid portal touching it satisfies the exterior-link
            // check below.
            toOutside |= p.RoomFrom == 0 || p.RoomTo == 0;

            if (p.Corners.Count != 4)
            {
                issues.Add(new Issue(Kind.PortalCorners, i, Value: p.Corners.Count));
            }
            else
            {
                var (aire, ecart) = Twist(p.Corners);

                // The area threshold is checked before twist, so a near-degenerate portal is
                // reported only as flat and never also as twisted.
                if (aire < 0.01f)
                    issues.Add(new Issue(Kind.PortalFlat, i));
                else if (ecart > TwistTolerance)
                    issues.Add(new Issue(Kind.PortalTwisted, i, Value: ecart));
            }

            // Each portal is compared only with earlier ones and stops at the first match, so a
            // pair of duplicates yields one issue on the later portal, with Value holding the
            // earlier index.
            for (var j = 0; j < i; j++)
            {
                if (!portals[j].SameAs(p) && !SameOpening(portals[j], p))
                    continue;

                issues.Add(new Issue(Kind.PortalDuplicate, i, Value: j));
                break;
            }
        }

        // La pièce 0 est l'extérieur : elle n'est pas vérifiée.
        for (var i = 1; i < rooms.Count; i++)
        {
            var room = rooms[i];
            var size = room.BoundsMax - room.BoundsMin;

            // A zero or negative extent on any axis is a bad box; only boxes that pass this test
            // are checked for being too large.
            if (size.X <= 0 || size.Y <= 0 || size.Z <= 0)
            {
                issues.Add(new Issue(Kind.RoomBadBox, i));
            }
            else if (size.X > HugeRoomSize || size.Y > HugeRoomSize || size.Z > HugeRoomSize)
            {
                issues.Add(new Issue(Kind.RoomHuge, i, Value: MathF.Max(size.X, MathF.Max(size.Y, size.Z))));
            }

            if (!inUse[i])
                issues.Add(new Issue(Kind.RoomWithoutPortal, i));
        }

        // An interior with only the exterior room has no rooms to connect, so the missing-exterior
        // check needs at least one real room.
        if (rooms.Count > 1 && !toOutside)
        {
            issues.Add(new Issue(Kind.NoExteriorPortal));
        }

        // Room 0 is not counted: 33 rooms in the list means 32 real rooms, which exceeds the limit
        // of 31.
        if (rooms.Count - 1 > MaxCollisionRooms)
        {
            issues.Add(new Issue(Kind.TooManyRooms, Value: rooms.Count - 1));
        }

        // Shared across loose and set entities, so each missing model hash is reported once for
        // the whole interior.
        var missing = new HashSet<uint>();

        foreach (var entity in interior.InteriorEntities)
            Entity(entity, inSet: false);

        var setNames = new HashSet<uint>();

        for (var s = 0; s < interior.InteriorEntitySets.Count; s++)
        {
            var set = interior.InteriorEntitySets[s];
            // A set containing only deleted entities counts as empty.
            if (!set.Entities.Any(e => !e.IsDeleted))
                issues.Add(new Issue(Kind.EntitySetEmpty, s));

            if (!setNames.Add(set.NameHash))
                issues.Add(new Issue(Kind.EntitySetDuplicate, s));

            foreach (var entity in set.Entities)
                Entity(entity, inSet: true);
        }

        return issues;

        static (float I, float O) Twist(IReadOnlyList<Vector3> c)
        {
            // Aire du quadrilatère (deux triangles de bord commun), et plus grand écart d'un coin
            // au plan passant par le centre.
            var normals = Vector3.Cross(c[1] - c[0], c[2] - c[0]) + Vector3.Cross(c[2] - c[0], c[3] - c[0]);
            var aire = normals.Length() / 2;

            // Below this area the normal cannot be normalised reliably, so twist is reported as
            // zero.
            if (aire < 1e-6f) return (aire, 0);

            var normal = Vector3.Normalize(normals);
            var twist = 0f;

            var centroid = (c[0] + c[1] + c[2] + c[3]) / 4;
            foreach (var corner in c)
                twist = MathF.Max(twist, MathF.Abs(Vector3.Dot(corner - centroid, normal)));

            return (aire, twist);
        }

        static bool SameOpening(InteriorPortal a, InteriorPortal b)
        {
            // Room pairs match in either direction, so a portal from 1 to 2 and one from 2 to 1
            // may be the same opening.
            if ((a.RoomFrom != b.RoomFrom || a.RoomTo != b.RoomTo)
                && (a.RoomFrom != b.RoomTo || a.RoomTo != b.RoomFrom))
                return false;

            return a.Corners.Count == b.Corners.Count
                && a.Corners.Count > 0
                && a.Corners.All(x => b.Corners.Any(y => Vector3.DistanceSquared(x, y) < 1e-4f));
        }

        bool KnownRoom(int r) => r >= 0 && r < rooms.Count;

        void Entity(MapEntity entity, bool inSet)
        {
            if (entity.IsDeleted)
                return;

            if (!modelExists(entity.ArchetypeHash) && missing.Add(entity.ArchetypeHash))
                issues.Add(new Issue(Kind.MissingModel, Entity: entity));

            // An entity attached to a portal is validated against the portal list only, and its
            // room index is then ignored.
            if (entity.InteriorPortal >= 0)
            {
                if (entity.InteriorPortal >= portals.Count)
                    issues.Add(new Issue(Kind.EntityUnknownRoom, entity.InteriorPortal, entity));

                return;
            }

            if (entity.InteriorRoom < 0)
            {
                // Entities in a set may have no room; only loose entities are reported for it.
                if (!inSet)
                    issues.Add(new Issue(Kind.EntityNoRoom, Entity: entity));

                return;
            }

            if (!KnownRoom(entity.InteriorRoom))
                issues.Add(new Issue(Kind.EntityUnknownRoom, entity.InteriorRoom, entity));
        }
    }

    /// <summary>Vrai si le problème est une erreur plutôt qu'un avertissement.</summary>
    public static bool IsError(Kind kind)
        => kind < Kind.MissingModel;

    /// <summary>Ce qui peut être mauvais dans un intérieur.</summary>
    public enum Kind
    {
        /// <summary>Un portail renvoie vers une pièce qui n'existe pas.</summary>
        PortalUnknownRoom,
        /// <summary>Un portail n'a pas quatre coins.</summary>
        PortalCorners,
        /// <summary>Un portail a une surface nulle.</summary>
        PortalFlat,
        /// <summary>Un portail a des coins hors de son plan.</summary>
        PortalTwisted,
        /// <summary>Une entité est rattachée à une pièce ou à un portail qui n'existe pas.</summary>
        EntityUnknownRoom,
        /// <summary>Une entité hors jeu d'entités n'est rattachée à aucune pièce.</summary>
        EntityNoRoom,
        /// <summary>Une entité utilise un modèle introuvable.</summary>
        MissingModel,
        /// <summary>Une pièce n'est reliée par aucun portail.</summary>
        RoomWithoutPortal,
        /// <summary>Aucun portail ne mène vers l'extérieur (pièce 0).</summary>
        NoExteriorPortal,
        /// <summary>Une pièce a une boîte englobante vide ou inversée.</summary>
        RoomBadBox,
        /// <summary>Une pièce dépasse <see cref="HugeRoomSize"/> dans une dimension.</summary>
        RoomHuge,
        /// <summary>Un portail recouvre le même encadrement qu'un portail précédent.</summary>
        PortalDuplicate,
        /// <summary>Un jeu d'entités ne contient aucune entité.</summary>
        EntitySetEmpty,
        /// <summary>Deux jeux d'entités portent le même nom.</summary>
        EntitySetDuplicate,
        /// <summary>L'intérieur a plus de <see cref="MaxCollisionRooms"/> pièces.</summary>
        TooManyRooms,
    }

    public sealed record Issue(Kind Kind, int Index = -1, MapEntity Entity = null, float Value = 0);
}
