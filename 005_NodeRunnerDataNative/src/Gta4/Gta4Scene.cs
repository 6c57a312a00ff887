/*
 * Turns a loaded GTA IV map and its archive filesystem into one scene: archetypes from the model
 * and interior definitions, map data with a LOD level for each entity, and catalogs of models and
 * textures. Build drives everything. It first indexes the scene's asset files, then computes LOD
 * levels for all instances of all map files in one global order. It then builds each map file's
 * entities and takes those levels in that same order. Interiors become assetless archetypes that
 * hold their objects, rooms and portals, with bounds from InteriorBox, which Extents also uses to
 * pad interior placements.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using Gta4MapEntity = NodeRunner.Data.Maps.MapEntity;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// A GTA IV world as a scene:
///
///  - the definitions are kept as read (<see cref="Gta4Definitions" />);
///
///  - drawables (.wdr), drawable dictionaries (.wdd), fragments (.wft) and
///    texture dictionaries (.wtd) are indexed from the whole filesystem, the
///    base game first, then the episode folder;
///
///  - the archetype carries its asset type (<see cref="ArchetypeAssetType" />):
///    a drawable dictionary when the definition names one, otherwise a
///    fragment when only a .wft of that name exists, else a drawable.
///
/// Assets are keyed by their name without the extension.
/// </summary>
public sealed class Gta4Scene
{
    // Entity flag: the entity's map file has a separate LOD file.
    private const uint LodInParentMap = 1u << 3;

    /// <summary>A room larger than this on any axis is treated as degenerate
    /// and left out of the interior bounds.</summary>
    private const float LargestRoom = 2000f;

    public required MapLibrary Library { get; init; }
    public required ModelCatalog Models { get; init; }
    public required TextureCatalog Textures { get; init; }
    public required Gta4Definitions Definitions { get; init; }
    public required HashNames Names { get; init; }

    public static Gta4Scene Build(Gta4Map map, Gta4FileSystem files, Gta4Episode episode)
    {
        string folder = Gta4Map.EpisodeFolder(episode);
        // A scene file lives under the base game's pc folder or, when the episode has a folder,
        // under that folder's pc subfolder; an empty folder name admits only the base game. Both
        // comparisons ignore case.
        bool IsSceneFile(string path) => path.StartsWith(@"pc\", System.StringComparison.OrdinalIgnoreCase)
                                      || (folder.Length > 0 && path.StartsWith(folder + @"\pc\", System.StringComparison.OrdinalIgnoreCase));
        // OrderBy is stable, so base game paths come first in their enumeration order, then
        // episode paths; TextureCatalogOf relies on this order.
        List<string> SceneFiles(string extension) => files.EnumerateFiles(extension).Where(IsSceneFile)
            .OrderBy(p => p.StartsWith(@"pc\", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();

        List<string> drwFiles = SceneFiles(".wdr");
        List<string> wftFiles = SceneFiles(".wft");
        // Hash sets of the bare file names let the archetype step test by model hash whether a
        // .wdr or .wft exists.
        HashSet<uint> drawableNames = drwFiles.Select(p => Joaat.Hash(Path.GetFileNameWithoutExtension(p))).ToHashSet();
        HashSet<uint> fragmentNames = wftFiles.Select(p => Joaat.Hash(Path.GetFileNameWithoutExtension(p))).ToHashSet();

        // A model is a fragment only when it names no drawable dictionary, no .wdr carries its
        // name and a .wft does; a model with both a .wdr and a .wft stays a drawable.
        List<Archetype> archetypes = [.. map.Definitions.Models.Values.Select(m => ToArchetype(m,
                m.DrawableDictionary is null && !drawableNames.Contains(m.Hash) && fragmentNames.Contains(m.Hash))),
            .. map.Definitions.Interiors.Values.Select(i => ToArchetype(i, map.Definitions))];

        (LodLevel Level, int ChildCount)[] lodLevels = LodLevels(map);
        List<(MapData Map, string Path)> maps = new(map.Files.Count);
        // ordinal walks instances in the same file-then-instance order that LodLevels used, so
        // lodLevels[ordinal] belongs to the current instance; changing either loop order would
        // pair entities with the wrong levels.
        int ordinal = 0;
        foreach (Gta4MapFile file in map.Files)
        {
            // A file whose LOD file is itself is a LOD map: its entities get no flag and its map
            // data names no parent.
            bool isLod = ReferenceEquals(file.LodFile, file);
            List<Gta4MapEntity> entities = new(file.Instances.Length);
            foreach (Gta4Instance instance in file.Instances)
            {
                (LodLevel level, int childCount) = lodLevels[ordinal++];
                // The stored rotation is the conjugate of the instance orientation, and
                // ParentIndex stays the raw index into the LOD file. A non-positive LOD distance
                // is stored as zero. The flag is set on the entities of every file that is not its
                // own LOD file, including files with no LOD file.
                entities.Add(new Gta4MapEntity
                {
                    ArchetypeHash = instance.ModelHash,
                    Position = instance.Position,
                    StoredRotation = System.Numerics.Quaternion.Conjugate(instance.Orientation),
                    IsInterior = map.Definitions.Interiors.ContainsKey(instance.ModelHash),
                    ParentIndex = instance.LodParent,
                    Flags = isLod ? 0u : LodInParentMap,
                    LodDistance = instance.LodDistance > 0f ? instance.LodDistance : 0f,
                    LodLevel = level, ChildCount = childCount
                });
            }
            (Vector3 mn, Vector3 mx) = Extents(entities, map.Definitions);
            // ParentHash uses the same path hashing as NameHash, so a child map points at its LOD
            // map's name; 0 means no parent.
            maps.Add((new MapData { NameHash = Joaat.Hash(file.Path), ParentHash = isLod || file.LodFile is null ? 0u : Joaat.Hash(file.LodFile.Path),
                Entities = entities, EntitiesExtentsMin = mn, EntitiesExtentsMax = mx }, file.Path));
        }

        return new Gta4Scene
        {
            Library = MapLibrary.FromMaps(archetypes, maps),
            Models = ModelCatalog.FromFiles(drwFiles, SceneFiles(".wdd"), wftFiles),
            Textures = TextureCatalogOf(SceneFiles(".wtd"), map.Definitions),
            Definitions = map.Definitions,
            Names = NamesOf(map.Definitions)
        };
    }

    /// <summary>The extents of a map file's placements, each entity grown by
    /// the bounding sphere radius of its model or interior.</summary>
    private static (Vector3, Vector3) Extents(List<Gta4MapEntity> entities, Gta4Definitions definitions)
    {
        // An empty file gets zero extents instead of the inverted sentinels set up below.
        if (entities.Count == 0)
        {
            return (Vector3.Zero, Vector3.Zero);
        }

        Vector3 minimum = new(float.MaxValue);
        Vector3 maximum = new(float.MinValue);
        foreach (Gta4MapEntity entity in entities)
        {
            // A model definition wins over an interior of the same hash, and an unknown hash adds
            // no padding. Example: an entity at (10, 0, 0) with radius 5 spans (5, -5, -5) to (15,
            // 5, 5).
            float radius = definitions.Find(entity.ArchetypeHash) is { } model ? model.SphereRadius
                : definitions.Interiors.GetValueOrDefault(entity.ArchetypeHash) is { } interior ? InteriorBox(interior, definitions).Radius : 0f;
            minimum = Vector3.Min(minimum, entity.Position - new Vector3(radius));
            maximum = Vector3.Max(maximum, entity.Position + new Vector3(radius));
        }

        return (minimum, maximum);
    }

    /// <summary>Every name the definitions declare: model names, their texture
    /// dictionaries and interior names.</summary>
    private static HashNames NamesOf(Gta4Definitions definitions)
    {
        // Texture dictionary names go in as well, since archetypes keep them only as hashes.
        HashNames names = new();
        foreach (Gta4ModelDef model in definitions.Models.Values)
        {
            names.Add(model.Name);
            names.Add(model.TextureDictionary);
        }

        foreach (Gta4InteriorDef interior in definitions.Interiors.Values)
        {
            names.Add(interior.Name);
        }

        return names;
    }

    /// <summary>Texture dictionaries by the hash of their file name, with the
    /// parent links the definitions declare.</summary>
    private static TextureCatalog TextureCatalogOf(List<string> files, Gta4Definitions definitions)
    {
        // Keyed by the hash of the bare file name; a later path with the same name overwrites an
        // earlier one, so an episode dictionary replaces the base game's.
        Dictionary<uint, string> dictionaryOfTexture = new();
        foreach (string path in files)
        {
            dictionaryOfTexture[Joaat.Hash(Path.GetFileNameWithoutExtension(path))] = path;
        }

        // Child and parent names are hashed like the file names above, so the links match the
        // catalog's keys.
        Dictionary<uint, uint> parentOf = definitions.TextureParents.ToDictionary(p => Joaat.Hash(p.Key), p => Joaat.Hash(p.Value));
        return new TextureCatalog(dictionaryOfTexture, parentOf);
    }

    /// <summary>
    /// AssetNameHash is the model's own hash for all three asset types; DrawableDictionaryHash is 0
    /// when the model names no dictionary.
    /// </summary>
    private static Archetype ToArchetype(Gta4ModelDef model, bool fragment) => new()
    {
        NameHash = model.Hash,
        Kind = model.IsTimed ? ArchetypeKind.Time : ArchetypeKind.Base,
        TimeFlags = model.TimeFlags,
        BoundsMin = model.BoxMin,
        BoundsMax = model.BoxMax,
        SphereCenter = model.SphereCenter,
        SphereRadius = model.SphereRadius,
        LodDistance = model.DrawDistance,
        TextureDictionaryHash = Joaat.Hash(model.TextureDictionary),
        AssetType = model.DrawableDictionary is not null ? ArchetypeAssetType.DrawableDictionary
            : fragment ? ArchetypeAssetType.Fragment : ArchetypeAssetType.Drawable,
        AssetNameHash = model.Hash,
        DrawableDictionaryHash = model.DrawableDictionary is null ? 0u : Joaat.Hash(model.DrawableDictionary)
    };

    /// <summary>An interior archetype: its objects with their room and portal,
    /// its rooms and its portals.</summary>
    private static Archetype ToArchetype(Gta4InteriorDef interior, Gta4Definitions definitions)
    {
        // Room and portal of each object, -1 when no room or portal lists it. An index past the
        // object count is ignored, and an object listed twice keeps the last room or portal that
        // names it.
        int[] roomOf = new int[interior.Objects.Length];
        int[] portalOf = new int[interior.Objects.Length];
        Array.Fill(roomOf, -1);
        Array.Fill(portalOf, -1);
        for (int room = 0; room < interior.Rooms.Length; room++)
        {
            foreach (int index in interior.Rooms[room].Objects)
            {
                if (index < roomOf.Length)
                {
                    roomOf[index] = room;
                }
            }
        }

        for (int portal = 0; portal < interior.Portals.Length; portal++)
        {
            foreach (int index in interior.Portals[portal].Objects)
            {
                if (index < portalOf.Length)
                {
                    portalOf[index] = portal;
                }
            }
        }

        // An object's child LOD distance is the switch distance of the level below it.
        float[] switchDistances = [0f, SwitchDistance(interior, 0, definitions), SwitchDistance(interior, 1, definitions)];
        // Object Lod is clamped to 0..2 to pick a switch distance. Example: a LOD 1 object gets
        // the switch distance of the LOD 0 objects, LOD 2 and above get that of LOD 1, and LOD 0
        // or below gets 0. A near-zero rotation becomes identity before conjugation.
        List<MapEntity> objects = interior.Objects.Select((o, i) => new MapEntity
        {
            // The archetype hash, not the drawable dictionary's.
            ArchetypeHash = o.ModelHash,
            Position = o.Position,
            StoredRotation = Quaternion.Conjugate(Normalized(o.Rotation)),
            LodLevel = o.Lod switch { <= 0 => LodLevel.OrphanHd, 1 => LodLevel.Lod, _ => LodLevel.Slod1 },
            ChildLodDistance = switchDistances[Math.Clamp(o.Lod, 0, 2)],
            InteriorRoom = roomOf[i],
            InteriorPortal = portalOf[i]
        }).ToList();
        (Vector3 boxMin, Vector3 boxMax, Vector3 center, float radius) = InteriorBox(interior, definitions);
        // Interior archetypes carry no asset; each room and portal keeps its index in the
        // definition as SourceIndex.
        return new Archetype
        {
            NameHash = interior.Hash, Kind = ArchetypeKind.Interior,
            BoundsMin = boxMin, BoundsMax = boxMax, SphereCenter = center, SphereRadius = radius,
            AssetType = ArchetypeAssetType.Assetless, InteriorEntities = objects,
            InteriorRooms = [.. interior.Rooms.Select((r, i) => new InteriorRoom(r.BoxMin, r.BoxMax) { Name = r.Name, TimecycleHash = r.TimecycleHash, SourceIndex = i })],
            InteriorPortals = [.. interior.Portals.Select((p, i) => new InteriorPortal(p.RoomFrom, p.RoomTo, 0) { Corners = p.Corners, SourceIndex = i })]
        };
    }

    private static float SwitchDistance(Gta4InteriorDef interior, int lod, Gta4Definitions definitions)
    {
        // Only objects at this LOD whose model definition is found take part.
        List<Gta4ModelDef> children = interior.Objects.Where(o => o.Lod == lod).Select(o => definitions.Find(o.ModelHash)).OfType<Gta4ModelDef>().ToList();
        if (children.Count == 0)
        {
            return 0f;
        }

        // Only models at least half as large as the biggest count, so small models cannot set the
        // distance. Example: radii 10, 4 and 6 with draw distances 100, 300 and 150 give a
        // threshold of 5 and a result of 150.
        float biggest = children.Max(m => m.SphereRadius);
        return children.Where(m => m.SphereRadius >= biggest / 2f).Max(m => m.DrawDistance);
    }

    /// <summary>The interior's bounds: the union of its rooms (the first room
    /// skipped, degenerate ones ignored), else of its objects' spheres.</summary>
    public static (Vector3 Min, Vector3 Max, Vector3 Center, float Radius) InteriorBox(Gta4InteriorDef interior, Gta4Definitions definitions)
    {
        Vector3 minimum = new(float.MaxValue);
        Vector3 maximum = new(float.MinValue);
        foreach (Gta4InteriorRoom room in interior.Rooms.Skip(1))
        {
            Vector3 size = room.BoxMax - room.BoxMin;
            if (MathF.Max(size.X, MathF.Max(size.Y, size.Z)) > LargestRoom)
            {
                continue; // degenerate room
            }

            minimum = Vector3.Min(minimum, room.BoxMin);
            maximum = Vector3.Max(maximum, room.BoxMax);
        }

        // Still inverted means no room contributed, so the objects' bounding spheres are used
        // instead; objects with no known model count as points.
        if (minimum.X > maximum.X)
        {
            foreach (Gta4InteriorObject o in interior.Objects)
            {
                float radius = definitions.Find(o.ModelHash)?.SphereRadius ?? 0f;
                minimum = Vector3.Min(minimum, o.Position - new Vector3(radius));
                maximum = Vector3.Max(maximum, o.Position + new Vector3(radius));
            }
        }

        // With neither rooms nor objects the result is all zeros. Otherwise the sphere encloses
        // the box: min (0, 0, 0) and max (6, 8, 0) give center (3, 4, 0) and radius 5.
        return minimum.X > maximum.X ? (Vector3.Zero, Vector3.Zero, Vector3.Zero, 0f)
            : (minimum, maximum, (minimum + maximum) / 2f, Vector3.Distance(minimum, maximum) / 2f);
    }

    /// <summary>
    /// A quaternion with squared length at most 1e-6 becomes identity, because normalizing it would
    /// divide by nearly zero.
    /// </summary>
    private static Quaternion Normalized(Quaternion q) => q.LengthSquared() > 1e-6f ? Quaternion.Normalize(q) : Quaternion.Identity;

    /// <summary>The LOD level and child count of every instance of the map, in
    /// file order. Parent links point into the instance's LOD file; each chain
    /// is walked at most eight steps deep.</summary>
    private static (LodLevel Level, int ChildCount)[] LodLevels(Gta4Map map)
    {
        const int MaxChain = 8;
        // Global ordinal of each file's first instance, so an index within a LOD file maps to one
        // slot in the flat arrays.
        Dictionary<Gta4MapFile, int> firstOrdinal = [];
        int total = 0;
        foreach (Gta4MapFile file in map.Files)
        {
            firstOrdinal[file] = total;
            total += file.Instances.Length;
        }

        int[] lodParent = new int[total];
        int[] children = new int[total];
        int ordinal = 0;
        foreach (Gta4MapFile file in map.Files)
        {
            foreach (Gta4Instance instance in file.Instances)
            {
                Gta4MapFile? lod = file.LodFile;
                // A parent counts only when the file has a LOD file and the index lies within that
                // file's instances; otherwise it is -1.
                int parent = lod != null && instance.LodParent >= 0 && instance.LodParent < lod.Instances.Length
                    ? firstOrdinal[lod] + instance.LodParent : -1;
                // The index expression has already incremented ordinal, so ordinal - 1 is the
                // current instance.
                lodParent[ordinal++] = parent == ordinal - 1 ? -1 : parent; // an instance naming ITSELF is no child
                if (lodParent[ordinal - 1] >= 0)
                {
                    children[lodParent[ordinal - 1]]++;
                }
            }
        }

        // Levels are pushed upward from each leaf, an instance that no other names as parent, and
        // each ancestor keeps its longest path to a leaf. Example: leaf A with parent B, whose
        // parent is C, gives B level 1 and C level 2.
        int[] level = new int[total];
        for (int i = 0; i < total; i++)
        {
            if (children[i] > 0)
            {
                continue;
            }

            int depth = 0;
            // The eight-step cap also ends the walk on a cyclic chain.
            for (int j = lodParent[i]; j >= 0 && depth < MaxChain; depth++)
            {
                level[j] = Math.Max(level[j], depth + 1);
                j = lodParent[j];
            }
        }

        (LodLevel Level, int ChildCount)[] result = new (LodLevel, int)[total];
        for (int i = 0; i < total; i++)
        {
            int depth = level[i];
            // Depth 0 splits on whether the instance has a parent; depths of four or more all map
            // to Slod3.
            LodLevel level2 = depth switch { 0 => lodParent[i] >= 0 ? LodLevel.Hd : LodLevel.OrphanHd, 1 => LodLevel.Lod, 2 => LodLevel.Slod1, 3 => LodLevel.Slod2, _ => LodLevel.Slod3 };
            result[i] = (level2, children[i]);
        }

        return result;
    }
}
