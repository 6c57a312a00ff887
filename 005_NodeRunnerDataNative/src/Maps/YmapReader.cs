/*
 * Turns a RAGE .ymap meta resource into a MapData. Read first checks that the root block is a
 * CMapData structure. It then reads header fields at fixed offsets from that block's start and
 * hands each array (entities, car generators, timecycle modifiers, distant lights and LOD lights)
 * to a helper. The helpers get a start offset and element count from MetaResource.ReadArray and
 * step through records by a fixed stride. EntityOffsets and ReadEntity are internal and take
 * optional room, portal and source indices, so other readers can reuse them.
 */
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Resources;
using System.Numerics;

namespace NodeRunner.Data.Native.Maps;

/// <summary>Lecteur léger des cartes monde RAGE (<c>.ymap</c>).</summary>
public sealed class YmapReader : IMapDataReader
{
    /// <summary>
    /// Structure hashes identify block kinds. Read compares the root block against
    /// MapDataStructure, and EntityOffsets keeps only pointer entries whose structure is one of the
    /// two entity kinds.
    /// </summary>
    internal const uint MapDataStructure = 0xD3593FA6; // CMapData
    internal const uint EntityStructure = 0xCE501483;  // CEntityDef
    internal const uint InteriorInstanceStructure = 0x09CC28BE; // CMloInstanceDef
    internal const uint CarGeneratorStructure = 0x6EE83BDF; // CCarGen
    /// <summary>
    /// Sizes serve as record strides when stepping through arrays and are passed to
    /// RequireStructure with the matching structure hash.
    /// </summary>
    private const int MapDataSize = 512;
    internal const int EntitySize = 128;
    internal const int InteriorInstanceSize = 160;

    /// <summary>
    /// Map* offsets are relative to the start of the CMapData block returned by BlockStart.
    /// </summary>
    private const int MapName = 8;
    private const int MapParent = 12;
    private const int MapFlags = 16;
    private const int MapContentFlags = 20;
    internal const int MapStreamingMin = 32;
    internal const int MapStreamingMax = 48;
    internal const int MapEntitiesMin = 64;
    internal const int MapEntitiesMax = 80;
    internal const int MapEntities = 96;
    internal const int MapTimecycleModifiers = 224;
    internal const uint TimecycleStructure = 0x674F9350; // CTimeCycleModifier
    internal const int MapCarGenerators = 240;
    internal const int MapLodLights = 256;
    internal const int MapDistantLights = 392;
    /// <summary>
    /// Lod* and Distant* offsets lie inside the LOD-light and distant-light sub-structures.
    /// ReadLodLights and ReadDistantLights use literal offsets with the same values, so changing a
    /// constant here does not move those reads.
    /// </summary>
    internal const int LodDirection = 8;
    internal const int LodFalloff = 24;
    internal const int LodFalloffExponent = 40;
    internal const int LodTimeAndStateFlags = 56;
    internal const int LodHash = 72;
    internal const int LodConeInner = 88;
    internal const int LodConeOuter = 104;
    internal const int LodCorona = 120;
    internal const int DistantPosition = 8;
    internal const int DistantRgbi = 24;
    internal const int DistantStreetLights = 40;
    internal const int DistantCategory = 42;
    /// <summary>
    /// Entity offsets are applied to both CEntityDef and CMloInstanceDef records, because
    /// ReadEntity reads both kinds through the same offsets.
    /// </summary>
    internal const int EntityArchetype = 8;
    private const int EntityFlags = 12;
    private const int EntityGuid = 16;
    internal const int EntityPosition = 32;
    internal const int EntityRotation = 48;
    internal const int EntityScaleXy = 64;
    internal const int EntityScaleZ = 68;
    internal const int EntityParentIndex = 72;
    private const int EntityLodDistance = 76;
    private const int EntityChildLodDistance = 80;
    private const int EntityLodLevel = 84;
    internal const int EntityChildCount = 88;
    /// <summary>
    /// CarColor1 begins four consecutive 32-bit colour fields at 52, 56, 60 and 64.
    /// </summary>
    internal const int CarGeneratorSize = 80;
    internal const int CarPosition = 16;
    internal const int CarOrientX = 32;
    internal const int CarOrientY = 36;
    internal const int CarPerpendicularLength = 40;
    internal const int CarModel = 44;
    internal const int CarFlags = 48;
    internal const int CarColor1 = 52;
    internal const int CarPopGroup = 68;
    internal const int CarLivery = 72;
    internal const int TimecycleSize = 64;
    internal const int TimecycleName = 8;
    internal const int TimecycleMin = 16;
    internal const int TimecycleMax = 32;
    internal const int TimecyclePercentage = 48;
    internal const int TimecycleRange = 52;
    internal const int TimecycleStartHour = 56;
    internal const int TimecycleEndHour = 60;

    public MapData Read(ReadOnlySpan<byte> data)
    {
        var meta = new MetaResource(data);
        var root = meta.RootBlock;
        // A negative root means the resource has no root block. Checking the root's structure
        // first makes any other meta file throw InvalidDataException before an offset is read.
        if (root < 0 || meta.BlockStructure(root) != MapDataStructure)
            throw new InvalidDataException("Ce fichier n'est pas un fichier de carte (.ymap).");
        meta.RequireStructure(MapDataStructure, MapDataSize, "CMapData");
        var map = meta.BlockStart(root);

        var entities = new List<MapEntity>();
        // sourceIndex is the list count before each add, so it counts only kept entries. For
        // pointers [entity, other kind, interior], the sources are 0 and 1.
        foreach (var (o, kind) in EntityOffsets(meta, map))
            entities.Add(ReadEntity(meta, o, kind == InteriorInstanceStructure, sourceIndex: entities.Count));
        // Entity structure checks run only for kinds that actually occur, so a map holding only
        // interior instances never checks CEntityDef.
        if (entities.Any(static e => !e.IsInterior))
            meta.RequireStructure(EntityStructure, EntitySize, "CEntityDef");
        if (entities.Any(static e => e.IsInterior))
            meta.RequireStructure(InteriorInstanceStructure, InteriorInstanceSize, "CMloInstanceDef");

        // DistantStreetLights is read as a UInt16 at offset 40 of the distant-light block, the
        // same value as the DistantStreetLights constant.
        var d = meta.Data;
        return new MapData
        {
            NameHash = d.UInt32(map + MapName),
            ParentHash = d.UInt32(map + MapParent),
            Flags = d.UInt32(map + MapFlags),
            ContentFlags = d.UInt32(map + MapContentFlags),
            StreamingExtentsMin = meta.Vector3(map + MapStreamingMin),
            StreamingExtentsMax = meta.Vector3(map + MapStreamingMax),
            EntitiesExtentsMin = meta.Vector3(map + MapEntitiesMin),
            EntitiesExtentsMax = meta.Vector3(map + MapEntitiesMax),
            Entities = entities,
            CarGenerators = ReadCarGenerators(meta, map),
            TimecycleModifiers = ReadTimecycleModifiers(meta, map),
            DistantLights = ReadDistantLights(meta, map),
            DistantStreetLights = (int)d.UInt16(map + MapDistantLights + 40),
            DistantCategory = (int)d.UInt16(map + MapDistantLights + DistantCategory),
            LodLights = ReadLodLights(meta, map)
        };
    }

    /// <summary>
    /// Positions (three floats, 12 bytes) and colours (4 bytes) are parallel arrays. Only the
    /// shorter length is used, so 10 positions with 8 colours give 8 lights.
    /// </summary>
    private static DistantLodLight[] ReadDistantLights(MetaResource meta, int map)
    {
        var (positions, positionCount) = meta.ReadArray(map + MapDistantLights + 8, 12);
        var (colors, colorCount) = meta.ReadArray(map + MapDistantLights + 24, 4);
        var count = Math.Min(positionCount, colorCount);
        var lights = new DistantLodLight[count];
        for (var i = 0; i < count; i++)
            lights[i] = new DistantLodLight(meta.Vector3(positions + i * 12), meta.Data.UInt32(colors + i * 4));
        return lights;
    }

    /// <summary>
    /// Eight parallel arrays are read, and the light count is the smallest of their lengths. The
    /// inner angle, outer angle and corona arrays hold one byte per light.
    /// </summary>
    private static LodLight[] ReadLodLights(MetaResource meta, int map)
    {
        var root = map + MapLodLights;
        var (positions, positionCount) = meta.ReadArray(root + 8, 12);
        // When there are no positions, the other seven arrays are not read at all.
        if (positionCount == 0) return [];
        var (directions, directionCount) = meta.ReadArray(root + 24, 4);
        var (falloffs, falloffCount) = meta.ReadArray(root + 40, 4);
        var (timeState, timeStateCount) = meta.ReadArray(root + 56, 4);
        var (hashes, hashCount) = meta.ReadArray(root + 72, 4);
        var (innerAngles, innerAngleCount) = meta.ReadArray(root + 88, 1);
        var (outerAngles, outerAngleCount) = meta.ReadArray(root + 104, 1);
        var (corona, coronaCount) = meta.ReadArray(root + 120, 1);
        foreach (var count in new[] { directionCount, falloffCount, timeStateCount, hashCount, innerAngleCount, outerAngleCount, coronaCount })
            positionCount = Math.Min(positionCount, count);
        var d = meta.Data;
        var lights = new LodLight[positionCount];
        for (var i = 0; i < positionCount; i++)
            lights[i] = new LodLight(
                meta.Vector3(positions + i * 12), meta.Float(directions + i * 4), meta.Float(falloffs + i * 4),
                d.UInt32(timeState + i * 4), d.UInt32(hashes + i * 4), d.Byte(innerAngles + i),
                d.Byte(outerAngles + i), d.Byte(corona + i));
        return lights;
    }

    private static List<TimecycleModifier> ReadTimecycleModifiers(MetaResource meta, int map)
    {
        var (items, count) = meta.ReadArray(map + MapTimecycleModifiers, TimecycleSize);
        var modifiers = new List<TimecycleModifier>(count);
        // Returning before RequireStructure means a map with no modifiers is never checked for the
        // CTimeCycleModifier structure.
        if (count == 0) return modifiers;
        meta.RequireStructure(TimecycleStructure, TimecycleSize, "CTimeCycleModifier");
        var d = meta.Data;
        for (var i = 0; i < count; i++)
        {
            // Record i starts at items + i * 64; for example, i = 2 reads from items + 128.
            var o = items + i * TimecycleSize;
            modifiers.Add(new TimecycleModifier
            {
                NameHash = d.UInt32(o + TimecycleName),
                BoundsMin = meta.Vector3(o + TimecycleMin),
                BoundsMax = meta.Vector3(o + TimecycleMax),
                Percentage = meta.Float(o + TimecyclePercentage),
                Range = meta.Float(o + TimecycleRange),
                StartHour = d.UInt32(o + TimecycleStartHour),
                EndHour = d.UInt32(o + TimecycleEndHour),
                SourceIndex = i
            });
        }
        return modifiers;
    }

    private static List<CarGenerator> ReadCarGenerators(MetaResource meta, int map)
    {
        // The empty case returns before RequireStructure, as for timecycle modifiers. SourceIndex
        // is the record's position in the array.
        var (items, count) = meta.ReadArray(map + MapCarGenerators, CarGeneratorSize);
        var generators = new List<CarGenerator>(count);
        if (count == 0) return generators;
        meta.RequireStructure(CarGeneratorStructure, CarGeneratorSize, "CCarGen");
        var d = meta.Data;
        for (var i = 0; i < count; i++)
        {
            var o = items + i * CarGeneratorSize;
            generators.Add(new CarGenerator
            {
                Position = meta.Vector3(o + CarPosition),
                Orientation = new Vector2(meta.Float(o + CarOrientX), meta.Float(o + CarOrientY)),
                Width = meta.Float(o + CarPerpendicularLength),
                CarModel = d.UInt32(o + CarModel),
                Flags = d.UInt32(o + CarFlags),
                Color1 = (int)d.UInt32(o + CarColor1),
                Color2 = (int)d.UInt32(o + CarColor1 + 4),
                Color3 = (int)d.UInt32(o + CarColor1 + 8),
                Color4 = (int)d.UInt32(o + CarColor1 + 12),
                PopGroup = d.UInt32(o + CarPopGroup),
                Livery = (sbyte)d.Byte(o + CarLivery),
                SourceIndex = i
            });
        }
        return generators;
    }

    /// <summary>
    /// ReadPointerArray yields each pointer's target offset and structure hash. Entries of any
    /// other structure are dropped, so both the offset and the kind reach Read.
    /// </summary>
    internal static IEnumerable<(int Offset, uint Kind)> EntityOffsets(MetaResource meta, int map)
        => meta.ReadPointerArray(map + MapEntities).Where(static e => e.Structure is InteriorInstanceStructure or EntityStructure);

    /// <summary>
    /// Reads one entity record at offset o. room and portal stay -1 for entities outside an
    /// interior, and sourceIndex stays -1 when the caller gives none.
    /// </summary>
    internal static MapEntity ReadEntity(
        MetaResource meta, int o, bool isInterior, int room = -1, int portal = -1, int sourceIndex = -1)
    {
        var d = meta.Data;
        // One stored XY scale fills both X and Y. An XY value of 2 with a Z value of 0.5 gives
        // Scale (2, 2, 0.5).
        var xyScale = meta.Float(o + EntityScaleXy);
        var rotation = meta.Vector3(o + EntityRotation);
        return new MapEntity
        {
            ArchetypeHash = d.UInt32(o + EntityArchetype),
            Flags = d.UInt32(o + EntityFlags),
            Guid = d.UInt32(o + EntityGuid),
            Position = meta.Vector3(o + EntityPosition),
            StoredRotation = new Quaternion(rotation, meta.Float(o + EntityRotation + 12)),
            Scale = new Vector3(xyScale, xyScale, meta.Float(o + EntityScaleZ)),
            ParentIndex = (int)d.UInt32(o + EntityParentIndex),
            LodDistance = meta.Float(o + EntityLodDistance),
            ChildLodDistance = meta.Float(o + EntityChildLodDistance),
            LodLevel = (LodLevel)(int)d.UInt32(o + EntityLodLevel),
            ChildCount = (int)d.UInt32(o + EntityChildCount),
            IsInterior = isInterior,
            InteriorRoom = room,
            InteriorPortal = portal,
            SourceIndex = sourceIndex
        };
    }
}
