/*
 * Reads a types resource into a MapTypes value holding its archetypes and the file's name hash.
 * Read checks the root block and the base archetype size, then walks the archetype pointer array
 * and skips structures it does not know. Interior archetypes first go through ReadInterior. It
 * reads rooms and portals and records which room or portal lists each entity index among its
 * attached objects. It then reads the entities with those indices, along with the entity sets.
 * ReadArchetype finally reads the fields that every kind shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Maps;

namespace NodeRunner.Data.Native.Maps;

/// <summary>Reads .ytyp data: the archetypes a map's entities reference. <c>CMapTypes</c> is the root block; its archetypes sit at <c>+24</c>.</summary>
public sealed class YtypReader : IMapTypesReader
{
    internal const uint MapTypesStructure = 0xD98BB561;

    private const uint BaseArchetypeStructure = 0x82D6FC83;
    private const uint TimeArchetypeStructure = 0x76B0C56C;
    internal const uint InteriorArchetypeStructure = 0x10506455;

    private const int BaseArchetypeSize = 144;
    /// <summary>
    /// A base archetype structure declared at this size selects the old layout. In that layout
    /// ReadArchetype derives the asset type and asset name instead of reading them.
    /// </summary>
    private const int OldBaseArchetypeSize = 128;
    private const int InteriorArchetypeSize = 240;

    internal const int TypesArchetypes = 0x18;
    internal const int TypesName = 0x28;

    private const int ArchLodDistance = 0x08;
    private const int ArchFlags = 0x0C;
    private const int ArchBoundsMin = 0x20;
    private const int ArchBoundsMax = 0x30;
    private const int ArchSphereCenter = 0x40;
    private const int ArchSphereRadius = 0x50;
    internal const int ArchName = 0x58;
    private const int ArchTextureDictionary = 0x5C;
    private const int ArchDrawableDictionary = 0x64;
    private const int ArchPhysicsDictionary = 0x68;
    private const int ArchAssetType = 0x6C;
    internal const int ArchAssetName = 0x70;

    internal const int InteriorEntities = 0x98;
    internal const int InteriorRooms = 0xA8;
    internal const int InteriorPortals = 0xB8;
    internal const int InteriorEntitySets = 0xC8;

    internal const uint RoomStructure = 0x0B1811F1;
    internal const uint PortalStructure = 0x995072CA;

    internal const int RoomSize = 0x70;
    internal const int PortalSize = 0x40;

    internal const int RoomName = 0x08;
    internal const int RoomBoundsMin = 0x20;
    internal const int RoomBoundsMax = 0x30;
    internal const int RoomTimecycle = 0x44;
    internal const int RoomSecondaryTimecycle = 0x48;
    internal const int RoomFlags = 0x4C;
    internal const int RoomPortalCount = 0x50;
    internal const int RoomFloorId = 0x54;
    internal const int RoomExteriorVisibilityDepth = 0x58;
    internal const int RoomAttachedObjects = 0x60;

    internal const int PortalRoomFrom = 0x08;
    internal const int PortalRoomTo = 0x0C;
    internal const int PortalFlags = 0x10;
    internal const int PortalMirrorPriority = 0x14;
    internal const int PortalOpacity = 0x18;
    internal const int PortalAudioOcclusion = 0x1C;
    internal const int PortalCorners = 0x20;
    internal const int PortalAttachedObjects = 0x30;

    internal const uint EntitySetStructure = 0xD6A799F9;
    internal const int EntitySetSize = 0x30;
    internal const int EntitySetName = 0x08;
    internal const int EntitySetLocations = 0x10;
    internal const int EntitySetEntities = 0x20;

    /// <summary>
    /// Interior-only lists handed to ReadArchetype. None is one shared instance whose empty lists
    /// every non-interior archetype receives.
    /// </summary>
    private sealed record InteriorContent(
        List<MapEntity> Entities, List<InteriorRoom> Rooms, List<InteriorPortal> Portals, List<InteriorEntitySet> EntitySets)
    {
        public static readonly InteriorContent None = new([], [], [], []);
    }

    public MapTypes Read(ReadOnlySpan<byte> data)
    {
        var meta = new MetaResource(data);

        int root = meta.RootBlock;
        // A negative root index, or a root block of any other structure, means the data is not a
        // types file.
        if (root < 0 || meta.BlockStructure(root) != MapTypesStructure)
        {
            throw new InvalidDataException("Ce fichier n'est pas un fichier de types (.ytyp).");
        }
        int start = meta.BlockStart(root);

        // A declared size of -1 is accepted as well as 144 and 128, and any other size is
        // rejected. Only 128 turns on the old layout, so -1 is read with the current offsets.
        int baseSize = meta.StructureSize(BaseArchetypeStructure);
        if (baseSize != -1 && baseSize != BaseArchetypeSize && baseSize != OldBaseArchetypeSize)
        {
            throw new InvalidDataException($"Structure CBaseArchetypeDef inattendue (taille {baseSize}).");
        }
        bool oldLayout = baseSize == OldBaseArchetypeSize;

        var archetypes = new List<Archetype>();

        // Each entry gives the archetype's offset and structure hash, and the hash alone picks the
        // kind.
        foreach ((int offset, uint structure) in meta.ReadPointerArray(start + TypesArchetypes))
        {
            ArchetypeKind? kind = structure switch
            {
                TimeArchetypeStructure => ArchetypeKind.Time,
                InteriorArchetypeStructure => ArchetypeKind.Interior,
                BaseArchetypeStructure => ArchetypeKind.Base,
                _ => null,
            };
            if (kind is null)
            {
                continue;
            }

            // Interior content is read before the archetype so it can be passed in whole.
            var interior = kind == ArchetypeKind.Interior ? ReadInterior(meta, offset) : InteriorContent.None;

            // The old layout applies to base archetypes only; time and interior archetypes always
            // read their asset fields.
            archetypes.Add(ReadArchetype(meta, offset, kind.Value, oldLayout && kind == ArchetypeKind.Base, interior));
        }

        return new MapTypes
        {
            NameHash = meta.Data.UInt32(start + TypesName),
            Archetypes = archetypes,
        };
    }

    /// <summary>
    /// The entity pointer array is read first so its length can size the two owner maps. Rooms and
    /// portals then fill those maps. The entities are built last, so each gets its room and portal
    /// index, or -1 where none lists it.
    /// </summary>
    private static InteriorContent ReadInterior(MetaResource meta, int o)
    {
        meta.RequireStructure(InteriorArchetypeStructure, InteriorArchetypeSize, "CMloArchetypeDef");
        var data = meta.Data;

        var entries = meta.ReadPointerArray(o + InteriorEntities);
        int[] roomOfEntity = new int[entries.Count];
        int[] portalOfEntity = new int[entries.Count];
        Array.Fill(roomOfEntity, -1);
        Array.Fill(portalOfEntity, -1);

        var rooms = new List<InteriorRoom>();
        var (roomStart, roomCount) = meta.ReadArray(o + InteriorRooms, RoomSize);
        // The room structure is checked only when at least one room is present.
        if (roomCount > 0)
        {
            meta.RequireStructure(RoomStructure, RoomSize, "CMloRoomDef");
        }
        for (int index = 0; index < roomCount; index++)
        {
            // Rooms are packed 0x70 bytes apart, so room 2 starts at roomStart + 224.
            int room = roomStart + index * RoomSize;
            rooms.Add(new InteriorRoom(meta.Vector3(room + RoomBoundsMin), meta.Vector3(room + RoomBoundsMax))
            {
                Name = meta.String(room + RoomName),
                Flags = data.UInt32(room + RoomFlags),
                ExteriorVisibilityDepth = (int)data.UInt32(room + RoomExteriorVisibilityDepth),
                TimecycleHash = data.UInt32(room + RoomTimecycle),
                SecondaryTimecycleHash = data.UInt32(room + RoomSecondaryTimecycle),
                FloorId = (int)data.UInt32(room + RoomFloorId),
                SourceIndex = index,
            });
            AttachObjects(meta, room + RoomAttachedObjects, roomOfEntity, index);
        }

        var portals = new List<InteriorPortal>();
        var (portalStart, portalCount) = meta.ReadArray(o + InteriorPortals, PortalSize);
        if (portalCount > 0)
        {
            meta.RequireStructure(PortalStructure, PortalSize, "CMloPortalDef");
        }
        for (int index = 0; index < portalCount; index++)
        {
            int portal = portalStart + index * PortalSize;
            // Corners are 16-byte elements, and each is read as a Vector3 from its start.
            var (cornerStart, cornerCount) = meta.ReadArray(portal + PortalCorners, 16);
            var corners = new Vector3[cornerCount];
            for (int corner = 0; corner < cornerCount; corner++)
            {
                corners[corner] = meta.Vector3(cornerStart + corner * 16);
            }
            portals.Add(new InteriorPortal((int)data.UInt32(portal + PortalRoomFrom), (int)data.UInt32(portal + PortalRoomTo),
                data.UInt32(portal + PortalFlags))
            {
                Corners = corners,
                MirrorPriority = (int)data.UInt32(portal + PortalMirrorPriority),
                Opacity = (int)data.UInt32(portal + PortalOpacity),
                AudioOcclusionHash = data.UInt32(portal + PortalAudioOcclusion),
                SourceIndex = index,
            });
            // Portals fill a separate map from rooms, so one entity can carry both a room and a
            // portal index.
            AttachObjects(meta, portal + PortalAttachedObjects, portalOfEntity, index);
        }

        var entities = new List<MapEntity>();
        for (int entry = 0; entry < entries.Count; entry++)
        {
            (int offset, uint structure) = entries[entry];
            // Only entries of the structure later checked as CEntityDef become entities. The loop
            // index still counts skipped entries, so roomOfEntity and portalOfEntity stay aligned
            // with positions in the pointer array.
            if (structure == 0xCE501483)
            {
                entities.Add(YmapReader.ReadEntity(meta, offset, isInterior: false, roomOfEntity[entry], portalOfEntity[entry], -1));
            }
        }
        if (entities.Count > 0)
        {
            // The entity structure is checked after reading, with a size of 128, and only when at
            // least one entity was read.
            meta.RequireStructure(0xCE501483, OldBaseArchetypeSize, "CEntityDef");
        }

        return new InteriorContent(entities, rooms, portals, ReadEntitySets(meta, o));
    }

    /// <summary>
    /// Each entity set holds a name hash, a pointer array of entities and a parallel array of
    /// 4-byte locations, matched to entities by position.
    /// </summary>
    private static List<InteriorEntitySet> ReadEntitySets(MetaResource meta, int o)
    {
        var sets = new List<InteriorEntitySet>();
        var (start, count) = meta.ReadArray(o + InteriorEntitySets, EntitySetSize);
        if (count > 0)
        {
            meta.RequireStructure(EntitySetStructure, EntitySetSize, "CMloEntitySet");
        }

        for (int index = 0; index < count; index++)
        {
            int set = start + index * EntitySetSize;
            var (locationStart, locationCount) = meta.ReadArray(set + EntitySetLocations, 4);
            var entities = new List<MapEntity>();
            var references = meta.ReadPointerArray(set + EntitySetEntities);
            for (int entry = 0; entry < references.Count; entry++)
            {
                (int offset, uint structure) = references[entry];
                if (structure == 0xCE501483)
                {
                    // The location at the same position is passed where ReadInterior passes the
                    // room index. With 2 locations, entry 3 gets -1.
                    int location = entry < locationCount ? (int)meta.Data.UInt32(locationStart + entry * 4) : -1;
                    entities.Add(YmapReader.ReadEntity(meta, offset, isInterior: false, location, -1, -1));
                }
            }

            if (entities.Count > 0)
            {
                meta.RequireStructure(0xCE501483, OldBaseArchetypeSize, "CEntityDef");
            }
            sets.Add(new InteriorEntitySet(meta.Data.UInt32(set + EntitySetName), entities));
        }

        return sets;
    }

    /// <summary>
    /// Reads the 4-byte entity indices at arrayField and records owner as their owner; indices at
    /// or past owners.Length are ignored. When two owners list the same entity, the later one wins:
    /// if rooms 0 and 1 both list entity 5, roomOfEntity[5] ends as 1.
    /// </summary>
    private static void AttachObjects(MetaResource meta, int arrayField, int[] owners, int owner)
    {
        var (start, count) = meta.ReadArray(arrayField, 4);
        for (int index = 0; index < count; index++)
        {
            uint value = meta.Data.UInt32(start + index * 4);
            if (value < owners.Length)
            {
                owners[value] = owner;
            }
        }
    }

    private static Archetype ReadArchetype(MetaResource meta, int o, ArchetypeKind kind, bool oldLayout, InteriorContent interior)
    {
        var data = meta.Data;
        uint nameHash = data.UInt32(o + ArchName);
        // Kept in a local because the old-layout asset type also depends on it.
        uint drawableDict = data.UInt32(o + ArchDrawableDictionary);

        // In the old layout the asset type is 3 when a drawable dictionary hash is set and 2
        // otherwise, and the asset name hash is the archetype's own name hash. Time archetypes
        // read their time flags from offset 144, directly after the current base structure; other
        // kinds get 0.
        return new Archetype
        {
            NameHash = nameHash,
            Kind = kind,
            LodDistance = meta.Float(o + ArchLodDistance),
            Flags = data.UInt32(o + ArchFlags),
            BoundsMin = meta.Vector3(o + ArchBoundsMin),
            BoundsMax = meta.Vector3(o + ArchBoundsMax),
            SphereCenter = meta.Vector3(o + ArchSphereCenter),
            SphereRadius = meta.Float(o + ArchSphereRadius),
            TextureDictionaryHash = data.UInt32(o + ArchTextureDictionary),
            DrawableDictionaryHash = drawableDict,
            PhysicsDictionaryHash = data.UInt32(o + ArchPhysicsDictionary),
            AssetType = (ArchetypeAssetType)(oldLayout ? (drawableDict != 0 ? 3 : 2) : (int)data.UInt32(o + ArchAssetType)),
            AssetNameHash = oldLayout ? nameHash : data.UInt32(o + ArchAssetName),
            TimeFlags = kind == ArchetypeKind.Time ? data.UInt32(o + BaseArchetypeSize) : 0,
            InteriorEntities = interior.Entities,
            InteriorRooms = interior.Rooms,
            InteriorPortals = interior.Portals,
            InteriorEntitySets = interior.EntitySets,
        };
    }
}
