/*
 * Builds a display-ready scene from a classic map and its file system, and Build is the single
 * entry point. It reads collision bounds and measures any missing ones from `.dff` files, then
 * turns each model definition into an archetype. Next it links each placement to its LOD parent
 * and gives it a LOD level, and writes one MapData per map file. Finally it floods interior-tagged
 * placements into rooms. Placements are numbered globally in map.Files order, and Build,
 * LodParents and LodLevels all rely on that same numbering.
 */
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Classic;

/// Assemble a classic map, ready for display: its placements, definitions, collision bounds and
/// models as a <see cref="MapLibrary"/>, with interior placements grouped into rooms.
public sealed class ClassicScene {
    /// The distance that links placements into one room, and the largest footprint kept as one
    /// of a room's part boxes.
    private const float RoomLink = 1.5f * 40;
    /// <summary>
    /// A placement is kept as one of a room's part boxes only if both the X and Y sizes of its
    /// world box are at most this.
    /// </summary>
    private const float RoomPartSize = 25 * 6;
    /// <summary>
    /// Padding added on every side of each kept part box, so a 10-unit box grows to 14.
    /// </summary>
    private const float RoomPartMargin = 2;
    /// <summary>
    /// Flag set on an entity whose LOD parent lies in a different map file.
    /// </summary>
    private const uint LodInParentMap = 8;
    /// <summary>
    /// Largest distance allowed between a placement and the LOD placement it is paired with, when
    /// parents are found by proximity.
    /// </summary>
    private const float LodSearchDistance = 100;
    /// <summary>
    /// Lower bound on the draw distance of any entity above HD level when `small` is false.
    /// </summary>
    private const float LodReach = 3000;
    private const float SmallMapLodReach = 100 * 60;
    private const float StandInNearDistance = 100;
    /// <summary>
    /// Interior number whose placements are never grouped into rooms.
    /// </summary>
    private const int EverywhereArea = 13;

    /// <summary>
    /// Holds the archetypes together with one MapData per map file, each keyed by the hash of its
    /// path.
    /// </summary>
    public required MapLibrary Library { get; init; }
    public required ModelCatalog Models { get; init; }
    /// Where each texture dictionary lives, and which dictionary each one falls back to.
    public required TextureCatalog Textures { get; init; }
    public required ClassicDefinitions Definitions { get; init; }
    public required HashNames Names { get; init; }
    /// The collision file each model's bounds were read from.
    public required IReadOnlyDictionary<string, string> CollisionFiles { get; init; }
    /// Number of placed models whose bounds came from neither a collision file nor their `.dff`.
    public int MissingBounds { get; private init; }

    /// Assemble the scene of a map whose models, textures and collisions come from a file system.
    public static ClassicScene Build(ClassicMap map, ClassicFileSystem files) {
        // Every `.dff`, those inside gta3.img and gta_int.img after the rest.
        var dffs = files.EnumerateFiles(".dff")
            .OrderBy(f => f.StartsWith(@"models\gta3.img\", StringComparison.OrdinalIgnoreCase)
                || f.StartsWith(@"models\gta_int.img\", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ToList();
        // Because OrderBy is stable, loose files keep their order and come first, ahead of the
        // archive entries.
        var models = ModelCatalog.FromFiles(dffs, [], []);
        var placed = map.Files.SelectMany(f => f.Instances)
            .Select(i => i.ModelId).ToHashSet();
        var collisionFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // ReadBounds also fills collisionFiles and reports how many placed models got no bounds at
        // all.
        var bounds = ReadBounds(map, files, dffs, placed, collisionFiles, out var missing);
        var archetypes = map.Definitions.Models.Values
            .Select(d => ToArchetype(d, bounds.GetValueOrDefault(d.Name))).ToList();
        // Scaled by each entity's largest scale component, these radii drive file extents and room
        // spheres; if two archetypes share a hash, the later one wins.
        var radii = new Dictionary<uint, float>();
        foreach (var a in archetypes)
            radii[a.NameHash] = a.SphereRadius;
        var lod = LodParents(map);
        var levels = LodLevels(lod);
        // Where each file's placements start among all of them, and the file owning each one.
        var maps = new Dictionary<ClassicMapFile, int>();
        var total = 0;
        foreach (var f in map.Files) { maps[f] = total; total += f.Instances.Length; }
        // For example, files with 3 and 5 placements start at 0 and 3, so owner[4] is the second
        // file.
        var owner = new ClassicMapFile[total];
        foreach (var f in map.Files)
            Array.Fill(owner, f, maps[f], f.Instances.Length);
        // Maps other than San Andreas draw their LODs farther out.
        var small = map.Game != Installation.ClassicGame.SanAndreas;
        float lodReach = small ? SmallMapLodReach : LodReach;
        var built = new List<(MapData Map, string Name)>(map.Files.Count);
        var inRooms = new List<(int Owner, MapEntity Entity)>();
        var k = 0;
        foreach (var file in map.Files) {
            var entities = new List<MapEntity>(file.Instances.Length);
            var lodded = false;
            foreach (var instance in file.Instances) {
                // This global index must follow the same file and placement order that LodParents
                // used, or lod[index] and levels[index] would describe some other placement.
                var index = k++;
                var definition = map.Definitions.Find(instance.ModelId);
                var parentIndex = lod[index];
                var parent = parentIndex >= 0 ? owner[parentIndex] : null;
                // Marks the file as depending on another file, which later decides whether
                // ParentHash is set.
                lodded |= parent is not null && !ReferenceEquals(parent, file);
                var (level, childCount) = levels[index];
                float childLod = 0;
                // On the smaller maps an orphan island LOD or other LOD model is drawn as a LOD
                // with a child reach of its own.
                if (small && level == LodLevel.OrphanHd && definition is not null) {
                    if (definition.Name.StartsWith("IslandLOD", StringComparison.OrdinalIgnoreCase))
                        childLod = lodReach;
                    else if (ClassicDefinitions.IsLodName(definition.Name))
                        childLod = StandInNearDistance;
                    if (childLod > 0) level = LodLevel.Lod;
                }
                var entity = new MapEntity {
                    ArchetypeHash = definition is null ? 0 : Joaat.Hash(definition.Name),
                    Position = instance.Position,
                    StoredRotation = Quaternion.Conjugate(instance.Rotation),
                    Scale = instance.Scale,
                    ParentIndex = parent is null ? -1 : parentIndex - maps[parent],
                    Flags = parent is not null && !ReferenceEquals(parent, file)
                        ? LodInParentMap : 0,
                    LodDistance = level == LodLevel.Hd || level == LodLevel.OrphanHd
                        ? definition?.DrawDistance ?? 0 : Math.Max(definition?.DrawDistance ?? 0, lodReach),
                    LodLevel = level,
                    ChildCount = childCount,
                    ChildLodDistance = childLod,
                };
                entities.Add(entity);
                // Only interior numbers from 1 to 255, excluding EverywhereArea, are collected for
                // grouping into rooms.
                if (instance.Interior is > 0 and < 256 && instance.Interior != EverywhereArea)
                    inRooms.Add((instance.Interior, entity));
            }
            // Extents are computed from all of the file's entities; an empty file gets a zero box.
            var (emin, emax) = Extents(entities, radii);
            built.Add((new MapData {
                NameHash = Joaat.Hash(file.Path),
                ParentHash = lodded && file.LodFile is { } parentFile
                    && !ReferenceEquals(parentFile, file) ? Joaat.Hash(parentFile.Path) : 0,
                Entities = entities,
                EntitiesExtentsMin = emin,
                EntitiesExtentsMax = emax,
            }, file.Path));
        }
        var boxes = new Dictionary<uint, (Vector3 Min, Vector3 Max)>();
        foreach (var a in archetypes)
            boxes[a.NameHash] = (a.BoundsMin, a.BoundsMax);
        // Rooms keeps references to the same MapEntity objects, and InteriorOf is keyed by those
        // references.
        var interiorList = Rooms(inRooms, radii, boxes, map.Definitions);
        var interiorOf = new Dictionary<MapEntity, ClassicInterior>();
        foreach (var room in interiorList)
            foreach (var entity in room.Entities) interiorOf[entity] = room;
        return new ClassicScene {
            Interiors = interiorList,
            InteriorOf = interiorOf,
            Library = MapLibrary.FromMaps(archetypes, built),
            Models = models,
            Textures = TextureCatalogOf(files, map.Definitions),
            Definitions = map.Definitions,
            Names = NamesOf(map.Definitions),
            CollisionFiles = collisionFiles,
            MissingBounds = missing,
        };
    }

    public IReadOnlyList<ClassicInterior> Interiors { get; private init; } = [];

    public IReadOnlyDictionary<MapEntity, ClassicInterior> InteriorOf { get; private init; }
        = new Dictionary<MapEntity, ClassicInterior>();

    /// Group the interior-keyed entities into rooms: placements within <see cref="RoomLink"/> of a
    /// member join its room, and each member's world box, if small enough, becomes a part box.
    private static List<ClassicInterior> Rooms(List<(int Owner, MapEntity Entity)> inRooms,
        Dictionary<uint, float> radii, Dictionary<uint, (Vector3 Min, Vector3 Max)> boxes,
        ClassicDefinitions definitions) {
        var names = new Dictionary<uint, string>();
        foreach (var definition in definitions.Models.Values)
            names.TryAdd(Joaat.Hash(definition.Name), definition.Name);
        var rooms = new List<ClassicInterior>();
        // Rooms are built separately for each interior number, so one room never mixes placements
        // of different numbers.
        foreach (var group in inRooms.GroupBy(r => r.Owner)) {
            var pending = group.Select(r => r.Entity).ToList();
            while (pending.Count > 0) {
                // Flood fill: start from the last pending entity, and pull in every pending entity
                // within RoomLink of any member. Links chain, so members at 0, 50 and 100 form one
                // room even though the ends are 100 apart.
                var members = new List<MapEntity> { pending[^1] };
                pending.RemoveAt(pending.Count - 1);
                for (var m = 0; m < members.Count; m++) {
                    var position = members[m].Position;
                    for (var i = pending.Count - 1; i >= 0; i--)
                        if (Vector3.DistanceSquared(pending[i].Position, position) <= RoomLink * RoomLink) {
                            members.Add(pending[i]);
                            pending.RemoveAt(i);
                        }
                }
                // The room's sphere is taken from the box around every member's scaled bounding
                // sphere; its center is the box middle and its radius is half the box diagonal.
                var min = new Vector3(float.MaxValue);
                var max = new Vector3(float.MinValue);
                foreach (var e in members) {
                    var reach = new Vector3(radii.GetValueOrDefault(e.ArchetypeHash) * float.Max(e.Scale.X, float.Max(e.Scale.Y, e.Scale.Z)));
                    min = Vector3.Min(min, e.Position - reach);
                    max = Vector3.Max(max, e.Position + reach);
                }
                var byModel = new List<(Vector3 Min, Vector3 Max)>();
                foreach (var e in members) {
                    var (low, high) = boxes.GetValueOrDefault(e.ArchetypeHash);
                    var wmin = new Vector3(float.MaxValue);
                    var wmax = new Vector3(float.MinValue);
                    // Each of the 8 corners of the model box, chosen by the bits of c, is
                    // transformed into world space, and the min and max of those corners give an
                    // axis-aligned world box.
                    var tr  = e.Transform;
                    for (var c = 0; c < 8; c++) {
                        var pp = Vector3.Transform(new(
                            (c & 1) == 0 ? low.X : high.X,
                            (c & 2) == 0 ? low.Y : high.Y,
                            (c & 4) == 0 ? low.Z : high.Z), tr);
                        wmin = Vector3.Min(wmin, pp);
                        wmax = Vector3.Max(wmax, pp);
                    }
                    var size = wmax - wmin;
                    // A box with no X extent (such as the zero box of a model with no known
                    // bounds) is skipped, and so is any box wider than RoomPartSize in X or Y.
                    if (size.X <= 0 || float.Max(size.X, size.Y) > RoomPartSize) continue;
                    var margin = new Vector3(RoomPartMargin);
                    byModel.Add((wmin - margin, wmax + margin));
                }
                // The member with the largest scaled radius names the room; when its hash has no
                // known name, the hash is written in hex.
                var seed = members.MaxBy(e => radii.GetValueOrDefault(e.ArchetypeHash)
                    * float.Max(e.Scale.X, float.Max(e.Scale.Y, e.Scale.Z)))!;
                // Members are sorted by model name, ignoring case; a member whose name is unknown
                // compares as null and sorts first.
                members.Sort((a, b) => string.Compare(names.GetValueOrDefault(a.ArchetypeHash),
                    names.GetValueOrDefault(b.ArchetypeHash), StringComparison.OrdinalIgnoreCase));
                rooms.Add(new ClassicInterior(group.Key,
                    names.GetValueOrDefault(seed.ArchetypeHash)
                        ?? $"0x{seed.ArchetypeHash:X8}",
                    (min + max) / 2, Vector3.Distance(min, max) / 2, seed, members) {
                    Boxes = byModel,
                });
            }
        }
        // Final order is by interior number, then by room name ignoring case.
        rooms.Sort((a, b) => a.Number == b.Number
            ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            : a.Number.CompareTo(b.Number));
        return rooms;
    }

    private static Dictionary<string, ClassicBounds> ReadBounds(ClassicMap map,
        ClassicFileSystem files, List<string> dffs, HashSet<int> placed,
        Dictionary<string, string> collisionFiles, out int missing) {
        var bounds = new Dictionary<string, ClassicBounds>(StringComparer.OrdinalIgnoreCase);
        // Files found on disk and those the map lists are read once each; when two files describe
        // the same model, the later file's bounds and file name win.
        foreach (var file in files.EnumerateFiles(".col").Concat(map.CollisionFiles).Distinct(StringComparer.OrdinalIgnoreCase)) {
            var data = files.ReadFile(file);
            if (data is null) continue;
            foreach (var b in ClassicCollisions.ReadBounds(data)) {
                bounds[b.Model] = b;
                collisionFiles[b.Model] = file;
            }
        }

        // Later paths overwrite earlier ones, so a name that exists both loose and in the archives
        // resolves to the archive entry.
        var dffByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dff in dffs)
            dffByName[Path.GetFileNameWithoutExtension(dff)] = dff;
        // Placed models that have a definition but no collision bounds; each of them is measured
        // from its `.dff`.
        var pending = placed.Select(id => map.Definitions.Find(id)).OfType<ClassicModelDef>()
            .Where(d => !bounds.ContainsKey(d.Name)).ToList();
        var measured = new System.Collections.Concurrent.ConcurrentBag<ClassicBounds>();
        // Uses half the processors, between 1 and 4: 16 cores give 4 threads, and 2 cores give 1.
        var options = new ParallelOptions {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
        };
        Parallel.ForEach(pending, options, definition => {
            if (!dffByName.TryGetValue(definition.Name, out var source)
                || files.ReadFile(source) is not { } data) return;
            try {
                if (ClassicModels.ReadClump(data, Joaat.Hash(definition.Name)) is { } model) {
                    var center = (model.BoundsMin + model.BoundsMax) / 2;
                    measured.Add(new ClassicBounds(definition.Name,
                        model.BoundsMin, model.BoundsMax, center,
                        Vector3.Distance(model.BoundsMin, model.BoundsMax) / 2));
                }
            } catch (Exception ex) when (ex is InvalidDataException or ArgumentException
                or IndexOutOfRangeException) {
            }
        });
        foreach (var b in measured) bounds[b.Model] = b;
        // Counts pending models with no `.dff`, an unreadable file, a failed parse or no model
        // returned.
        missing = pending.Count - measured.Count;
        return bounds;
    }

    /// <summary>
    /// Timed definitions become time archetypes with an hour mask; the model and texture dictionary
    /// names are stored only as hashes.
    /// </summary>
    private static Archetype ToArchetype(ClassicModelDef model, ClassicBounds bounds) => new() {
        NameHash = Joaat.Hash(model.Name),
        Kind = model.IsTimed ? ArchetypeKind.Time : ArchetypeKind.Base,
        TimeFlags = model.IsTimed ? Hours(model.TimeOn, model.TimeOff) : 0,
        BoundsMin = bounds.Min,
        BoundsMax = bounds.Max,
        SphereCenter = bounds.Center,
        SphereRadius = bounds.Radius,
        LodDistance = model.DrawDistance,
        TextureDictionaryHash = Joaat.Hash(model.TextureDictionary),
        AssetType = ArchetypeAssetType.Drawable,
        AssetNameHash = Joaat.Hash(model.Name),
    };

    /// A timed object's hour mask: bit `h` is set for each hour from `timeOn` up to, not
    /// including, `timeOff` — or for all 24 hours when the two are equal.
    public static uint Hours(int on, int off) {
        // Values are clamped to 0..24 and 24 wraps to 0, so Hours(24, 24) compares 0 with 0 and
        // returns all 24 bits.
        on = Math.Clamp(on, 0, 24) % 24;
        off = Math.Clamp(off, 0, 24) % 24;
        if (on == off) return 0xFF_FFFF;
        uint value = 0;
        // Walks forward and wraps at midnight: Hours(22, 2) sets bits 22, 23, 0 and 1, giving
        // 0xC00003.
        for (var hour = on; hour != off; hour = (hour + 1) % 24) value |= 1u << hour;
        return value;
    }

    /// Each placement's LOD parent as an index across the whole data set, or -1.
    private static int[] LodParents(ClassicMap map) {
        var start = new Dictionary<ClassicMapFile, int>();
        var total = 0;
        foreach (var file in map.Files) {
            start[file] = total;
            total += file.Instances.Length;
        }
        // Indices use the same global numbering as Build: each file's start plus the placement's
        // position within the file.
        var parents = new int[total];
        Array.Fill(parents, -1);
        foreach (var file in map.Files) {
            var first = start[file];
            if (map.Game == Installation.ClassicGame.SanAndreas) {
                // San Andreas names the parent's index in the file's LOD file; an entry
                // pointing at itself is ignored.
                var lodFile = file.LodFile;
                // A file without a LOD file gets no parents in this branch.
                if (lodFile is null) continue;
                for (var i = 0; i < file.Instances.Length; i++) {
                    var parent = file.Instances[i].Lod;
                    if (parent < 0 || parent >= lodFile.Instances.Length) continue;
                    // An index outside the LOD file's placements is dropped, and so is a placement
                    // naming itself as its own parent in its own file.
                    if (!ReferenceEquals(lodFile, file) || parent != i)
                        parents[first + i] = start[lodFile] + parent;
                }
            } else {
                // The other games pair a placement with the nearest placement of its LOD model
                // in the same file, if that lies within the search distance.
                var groups = new Dictionary<int, List<int>>();
                // Placements of LOD-named models in this file, grouped by model id.
                for (var i = 0; i < file.Instances.Length; i++) {
                    var model = map.Definitions.Find(file.Instances[i].ModelId);
                    if (model is null || !ClassicDefinitions.IsLodName(model.Name)) continue;
                    if (!groups.TryGetValue(model.Id, out var group))
                        groups[model.Id] = group = [];
                    group.Add(i);
                }
                for (var i = 0; i < file.Instances.Length; i++) {
                    var model = map.Definitions.Find(file.Instances[i].ModelId);
                    if (model is null) continue;
                    var lod = map.Definitions.LodModelOf(model);
                    if (lod is null || !groups.TryGetValue(lod.Id, out var candidates)) continue;
                    var position = file.Instances[i].Position;
                    // The nearest placement of the matching LOD model is chosen, and it is linked
                    // only if it lies within LodSearchDistance; parents found this way always lie
                    // in the same file.
                    var parent = candidates.MinBy(
                        c => Vector3.DistanceSquared(file.Instances[c].Position, position));
                    if (Vector3.Distance(file.Instances[parent].Position, position) <= LodSearchDistance)
                        parents[first + i] = first + parent;
                }
            }
        }
        return parents;
    }

    /// Each placement's LOD level, from the most parent steps any leaf below it takes to reach
    /// it, and its number of children.
    private static (LodLevel Level, int Children)[] LodLevels(int[] parents) {
        var total = parents.Length;
        var children = new int[total];
        // Counts direct children; a placement with none is treated as a leaf.
        foreach (var parent in parents)
            if (parent >= 0) children[parent]++;
        var depth = new int[total];
        // Each leaf climbs its parent chain and raises every ancestor's depth to its step count. A
        // placement reached in 1 step from some leaf and in 2 from another ends at depth 2. The
        // cap of 8 steps stops the climb on a parent cycle.
        for (var leaf = 0; leaf < total; leaf++) {
            if (children[leaf] > 0) continue;
            var steps = 0;
            for (var level = parents[leaf]; level >= 0 && steps < 8; level = parents[level])
                depth[level] = Math.Max(depth[level], ++steps);
        }
        var levels = new (LodLevel, int)[total];
        for (var i = 0; i < total; i++) {
            // Depth 0 means no leaf climbs into this placement: it is HD when it has a parent, and
            // an orphan when it has none. Depth 4 and beyond all map to Slod3.
            var level = depth[i] switch {
                0 when parents[i] >= 0 => LodLevel.Hd,
                0 => LodLevel.OrphanHd,
                1 => LodLevel.Lod,
                2 => LodLevel.Slod1,
                3 => LodLevel.Slod2,
                _ => LodLevel.Slod3,
            };
            levels[i] = (level, children[i]);
        }
        return levels;
    }

    /// The box around every placement's scaled bounding sphere.
    private static (Vector3 Min, Vector3 Max) Extents(List<MapEntity> entities,
        Dictionary<uint, float> radii) {
        // Returns a zero box for an empty list rather than the min and max starting values.
        if (entities.Count == 0) return (Vector3.Zero, Vector3.Zero);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var entity in entities) {
            // The sphere radius is scaled by the largest scale component, so radius 10 with scale
            // (1, 2, 1) reaches 20 in every direction.
            var reach = new Vector3(radii.GetValueOrDefault(entity.ArchetypeHash)
                * float.Max(entity.Scale.X, float.Max(entity.Scale.Y, entity.Scale.Z)));
            min = Vector3.Min(min, entity.Position - reach);
            max = Vector3.Max(max, entity.Position + reach);
        }
        return (min, max);
    }

    /// Every model and texture dictionary name the definitions mention, placed or not.
    private static HashNames NamesOf(ClassicDefinitions definitions) {
        // Collects both model names and texture dictionary names, so their hashes can be turned
        // back into names later.
        var names = new HashNames();
        foreach (var model in definitions.Models.Values) {
            names.Add(model.Name);
            names.Add(model.TextureDictionary);
        }
        return names;
    }

    /// Every `.txd` the file system holds, then those in the game folder's `models` and
    /// `models/generic` folders, with each dictionary's parent.
    private static TextureCatalog TextureCatalogOf(ClassicFileSystem files,
        ClassicDefinitions definitions) {
        // Keys are hashes of file names without extension, so two files with the same name keep
        // only the last path seen.
        var own = new Dictionary<uint, string>();
        foreach (var path in files.EnumerateFiles(".txd"))
            own[Joaat.Hash(Path.GetFileNameWithoutExtension(path))] = path;
        // Dictionaries from these folders overwrite file-system entries with the same name and are
        // stored as paths relative to the game folder.
        if (files.Folder is { } root) foreach (var folder in new[] { "models", Path.Combine("models", "generic") }) {
            var see = Path.Combine(root, folder);
            if (!Directory.Exists(see)) continue;
            foreach (var path in Directory.EnumerateFiles(see, "*.txd"))
                own[Joaat.Hash(Path.GetFileNameWithoutExtension(path))] = Path.GetRelativePath(root, path);
        }
        // Each dictionary's declared parent, by hash.
        var parents = definitions.TextureParents.ToDictionary(
            p => Joaat.Hash(p.Key), p => Joaat.Hash(p.Value));
        // A vehicle's dictionary with no parent of its own falls back to the first shared
        // vehicle dictionary present.
        var fallback = new[] { "vehicle", "wheels", "misc" }
            .Select(n => Joaat.Hash(n)).FirstOrDefault(own.ContainsKey);
        // When none of the three shared dictionaries exists, fallback is 0 and no vehicle gets
        // one; TryAdd leaves any declared parent in place.
        if (fallback != 0) foreach (var vehicle in definitions.Vehicles)
            parents.TryAdd(Joaat.Hash(vehicle.TextureDictionary), fallback);
        return new(own, parents);
    }
}
