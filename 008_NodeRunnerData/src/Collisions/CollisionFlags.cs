/*
 * Defines sixteen ushort single-bit masks, one for each bit from 0 to 15, that are ORed together
 * to form a triangle's flag word. `All` pairs each mask with its editor label in bit order, so a
 * list of checkboxes can test or toggle `flags & Bit` for each entry.
 */
using System.Collections.Generic;

namespace NodeRunner.Data.Collisions
{
    /// <summary>
    /// Drapeaux de triangle de collision GTA V (CollisionFlags).
    /// </summary>
    public static class CollisionFlags
    {
        /// <summary>
        /// Bit 0 has the value 1; each following constant doubles it.
        /// </summary>
        public const ushort Stairs = 1 << 0;
        public const ushort NotClimbable = 1 << 1;
        public const ushort SeeThrough = 1 << 2;
        public const ushort ShootThrough = 1 << 3;
        public const ushort NotCover = 1 << 4;
        public const ushort WalkablePath = 1 << 5;
        public const ushort NoCameraCollision = 1 << 6;
        public const ushort ShootThroughEffects = 1 << 7;
        public const ushort NoDecal = 1 << 8;
        public const ushort NoNavMesh = 1 << 9;
        public const ushort NoRagdoll = 1 << 10;
        public const ushort VehicleWheel = 1 << 11;
        public const ushort NoParticles = 1 << 12;
        public const ushort TooSteepForPlayer = 1 << 13;
        public const ushort NoNetworkSpawn = 1 << 14;
        /// <summary>
        /// 1 &lt;&lt; 15 is the int 32768 (0x8000), the top bit of a ushort, so it still fits in
        /// the constant; one more shift would not.
        /// </summary>
        public const ushort NoCameraCollisionAllowClipping = 1 << 15;

        /// <summary>Tous les drapeaux dans l'ordre des bits, pour l'editeur.</summary>
        public static IReadOnlyList<(ushort Bit, string Name)> All { get; } =
        [
            (Stairs, "STAIRS"),
            (NotClimbable, "NOT_CLIMBABLE"),
            (SeeThrough, "SEE_THROUGH"),
            (ShootThrough, "SHOOT_THROUGH"),
            (NotCover, "NOT_COVER"),
            (WalkablePath, "WALKABLE_PATH"),
            (NoCameraCollision, "NO_CAM_COLLISION"),
            (ShootThroughEffects, "SHOOT_THROUGH_FX"),
            (NoDecal, "NO_DECAL"),
            (NoNavMesh, "NO_NAVMESH"),
            (NoRagdoll, "NO_RAGDOLL"),
            (VehicleWheel, "VEHICLE_WHEEL"),
            (NoParticles, "NO_PTFX"),
            (TooSteepForPlayer, "TOO_STEEP_FOR_PLAYER"),
            (NoNetworkSpawn, "NO_NETWORK_SPAWN"),
            (NoCameraCollisionAllowClipping, "NO_CAM_COLLISION_ALLOW_CLIPPING"),
        ];
    }
}
