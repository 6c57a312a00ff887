/*
 * Builds the text of map metadata documents: a ytyp with plain archetypes and an optional interior
 * archetype with its rooms, portals and entity sets, a ymf manifest, a ymap of loose entities and
 * a ymap that places one interior instance. Each public method creates a new x, makes balanced
 * Open/Close calls in a fixed element order and returns x.ToString(), so no state is shared
 * between calls. The private helpers (ArchetypeCommon, Entity, MapHeader, MapFooter) write only
 * child elements, so each must be called after the matching Open and before its Close. Jenkins
 * supplies the interior instance guid.
 */
using System.Globalization;
using System.Numerics;

namespace WelreTo.Core.Gta.Export;

public static class MetaXml
{
    /// <summary>
    /// One-at-a-time hash over the lowercased text, so "Prop" and "prop" give the same value; uint
    /// arithmetic wraps on overflow instead of throwing.
    /// </summary>
    public static uint Jenkins(string s)
    {
        uint h = 0;
        // A null input hashes like an empty string rather than throwing.
        string lower = (s ?? "").ToLowerInvariant();
        // The (byte) cast keeps only the low eight bits of each char, so characters above U+00FF
        // share values with lower ones.
        for (int i = 0; i < lower.Length; i++) { h += (byte)lower[i]; h += h << 10; h ^= h >> 6; }
        // Final mixing step, run once after all characters.
        h += h << 3; h ^= h >> 11; h += h << 15;
        return h;
    }

    /// <summary>
    /// Writes the fields shared by plain and interior archetypes, in the order the callers'
    /// documents expect; the drawable dictionary and extensions are always left empty.
    /// </summary>
    private static void ArchetypeCommon(Xw x, float lodDist, uint flags, Vector3 mn, Vector3 mx, float hdDist,
        string name, string txd, string physics, string assetType, string clips = "")
    {
        x.Value("lodDist", lodDist);
        x.Value("flags", flags);
        x.Value("specialAttribute", 0);
        // The sphere is derived from the box: centre is the midpoint, e.g. mn (0,0,0) and mx
        // (2,2,1) give centre (1,1,0.5).
        x.Vec("bbMin", mn); x.Vec("bbMax", mx); x.Vec("bsCentre", (mn + mx) * 0.5f);
        // The radius is half the box diagonal; for the same box the diagonal is 3, so the radius
        // is 1.5.
        x.Value("bsRadius", (mx - mn).Length() * 0.5f);
        x.Value("hdTextureDist", hdDist);
        x.Text("name", name); x.Text("textureDictionary", txd); x.Text("clipDictionary", clips);
        x.Empty("drawableDictionary", null); x.Text("physicsDictionary", physics);
        x.Text("assetType", assetType); x.Text("assetName", name);
        x.Empty("extensions", null);
    }

    /// <summary>
    /// Entities are written at the coordinates stored in their definition, with no parent
    /// (parentIndex -1). The rotation is written as the conjugate of the normalized quaternion.
    /// </summary>
    private static void Entity(Xw x, EntityDef e, bool mloChild)
    {
        x.Open("Item", "type=\"CEntityDef\"");
        x.Text("archetypeName", e.Archetype);
        x.Value("flags", e.Flags); x.Value("guid", e.Guid);
        x.Vec("position", e.Position);
        Quaternion q = Quaternion.Normalize(e.Rotation);
        // IsIdentity is an exact comparison, so only a rotation that normalizes to exactly
        // identity takes the first branch.
        q = q.IsIdentity ? Quaternion.Identity : Quaternion.Conjugate(q);
        x.Quat("rotation", q);
        x.Value("scaleXY", e.ScaleXY); x.Value("scaleZ", e.ScaleZ);
        // Every entity is written as an orphan with no children, which matches numChildren 0 and
        // the ORPHANHD lod level below.
        x.Value("parentIndex", -1);
        x.Value("lodDist", e.LodDist);
        x.Value("childLodDist", 0f);
        x.Text("lodLevel", "LODTYPES_DEPTH_ORPHANHD");
        x.Value("numChildren", 0);
        x.Text("priorityLevel", "PRI_REQUIRED");
        x.Empty("extensions", null);
        x.Value("ambientOcclusionMultiplier", 255);
        x.Value("artificialAmbientOcclusion", 255);
        x.Value("tintValue", 0);
        x.Close("Item");
    }

    /// <summary>
    /// Plain archetypes come first, in enumeration order, each with an empty physics dictionary;
    /// the interior archetype is appended only when both mloName and layout are given.
    /// </summary>
    public static string Ytyp(string name, IEnumerable<ArchetypeDef> archetypes,
        string? mloName = null, List<EntityDef>? mloEntities = null, MloLayout? layout = null,
        List<EntityDef>? setEntities = null)
    {
        Xw x = new();
        x.Open("CMapTypes", null);
        x.Empty("extensions", null);
        x.Open("archetypes");

        foreach (ArchetypeDef a in archetypes)
        {
            x.Open("Item", "type=\"CBaseArchetypeDef\"");
            ArchetypeCommon(x, a.LodDist, a.Flags, a.Min, a.Max, a.HdTextureDist,
                a.Name, a.TextureDictionary, "", a.AssetType, a.ClipDictionary);
            x.Close("Item");
        }

        if (mloName != null && layout != null)
        {
            // CMloArchetypeDef: the interior itself + portals + rooms.
            x.Open("Item", "type=\"CMloArchetypeDef\"");
            // The interior's bounds are taken from the first room, so layout.Rooms must hold at
            // least one room or this throws; the physics dictionary is named after the interior.
            ArchetypeCommon(x, 200, 0, layout.Rooms[0].Min, layout.Rooms[0].Max, 100,
                mloName, "", mloName, "ASSET_TYPE_ASSETLESS");
            x.Value("mloFlags", 0);

            x.Open("entities");
            // A null entity list writes an empty entities element.
            foreach (EntityDef e in mloEntities ?? new()) Entity(x, e, true);
            x.Close("entities");

            x.Open("rooms", "itemType=\"CMloRoomDef\"");
            foreach (MloRoom r in layout.Rooms)
            {
                x.Open("Item");
                x.Text("name", r.Name);
                x.Vec("bbMin", r.Min); x.Vec("bbMax", r.Max);
                x.Value("blend", 1f);
                // Rooms without their own timecycle fall back to int_gasstation.
                x.Text("timecycleName", string.IsNullOrWhiteSpace(r.Timecycle) ? "int_gasstation" : r.Timecycle);
                x.Empty("secondaryTimecycleName");
                // A room with Flags 0 is written with 96 instead; any non-zero value is kept as
                // is.
                x.Value("flags", r.Flags != 0 ? r.Flags : 96u);
                x.Value("portalCount", r.PortalCount);
                x.Value("floorId", 0);
                x.Value("exteriorVisibiltyDepth", -1);
                // Room entity indices are written ten per line, e.g. 23 indices give lines of 10,
                // 10 and 3.
                if (r.Entities.Count == 0) x.Empty("attachedObjects");
                else x.Lines("attachedObjects", Chunk(r.Entities, 10));
                x.Close("Item");
            }
            x.Close("rooms");

            x.Open("portals", "itemType=\"CMloPortalDef\"");
            foreach (MloPortal p in layout.Portals)
            {
                x.Open("Item");
                x.Value("roomFrom", p.RoomFrom); x.Value("roomTo", p.RoomTo);
                // Without explicit flags, a portal touching room 0 (the exterior) gets 8192.
                x.Value("flags", p.Flags != 0 ? p.Flags :
                    p.RoomTo == 0 || p.RoomFrom == 0 ? 8192u : 0u);
                x.Value("mirrorPriority", 0);
                x.Value("opacity", 0);
                x.Value("audioOcclusion", 0);
                x.Open("corners");
                // Each corner is written as four comma-separated numbers, the last always 0.
                foreach (Vector3 c in p.Corners) x.Text("Item", $"{Xw.F(c.X)}, {Xw.F(c.Y)}, {Xw.F(c.Z)}, 0");
                x.Close("corners");
                if (p.AttachedEntities.Count == 0) x.Empty("attachedObjects");
                else x.Lines("attachedObjects", Chunk(p.AttachedEntities, 10));
                x.Close("Item");
            }
            x.Close("portals");

            // GroupBy keeps groups in order of each set's first appearance, and entities within a
            // group keep their input order.
            List<IGrouping<string, EntityDef>> sets = (setEntities ?? new()).GroupBy(e => e.EntitySet).ToList();
            if (sets.Count == 0) x.Empty("entitySets", "itemType=\"CMloEntitySet\"");
            else
            {
                x.Open("entitySets", "itemType=\"CMloEntitySet\"");
                foreach (IGrouping<string, EntityDef> s in sets)
                {
                    x.Open("Item");
                    x.Text("name", s.Key);
                    // One location per entity, in the same order as the entities written below, so
                    // the n-th location belongs to the n-th entity of the set.
                    x.Lines("locations", s.Select(e => e.Room.ToString(CultureInfo.InvariantCulture)));
                    x.Open("entities");
                    foreach (EntityDef e in s) Entity(x, e, true);
                    x.Close("entities");
                    x.Close("Item");
                }
                x.Close("entitySets");
            }
            x.Empty("timeCycleModifiers", "itemType=\"CMloTimeCycleModifier\"");

            x.Close("Item");
        }
        x.Close("archetypes");
        // The map types name is written after the archetypes list closes, not before it.
        x.Text("name", name);

        x.Empty("dependencies");
        x.Empty("compositeEntityTypes", "itemType=\"CCompositeEntityType\"");
        x.Close("CMapTypes");
        return x.ToString();
    }

    /// <summary>ymf: binds the interior's ymap, ytyp and bounds files together.</summary>
    public static string ManifestYmf(string mloName, string miloYmap, IEnumerable<string> boundsFiles)
    {
        Xw x = new();
        x.Open("CPackFileMetaData", null);
        x.Empty("MapDataGroups", "itemType=\"CMapDataGroup\"");
        x.Empty("HDTxdBindingArray", "itemType=\"CHDTxdAssetBinding\"");
        x.Empty("imapDependencies", "itemType=\"CImapDependency\"");
        // The interior ymap is declared as depending on the interior's ytyp, and the ytyp entry
        // below has no further dependencies.
        x.Open("imapDependencies_2", "itemType=\"CImapDependencies\"");
        x.Open("Item");
        x.Text("imapName", miloYmap);
        x.Text("manifestFlags", "INTERIOR_DATA");
        x.Open("itypDepArray"); x.Text("Item", mloName); x.Close("itypDepArray");
        x.Close("Item");
        x.Close("imapDependencies_2");
        x.Open("itypDependencies_2", "itemType=\"CItypDependencies\"");
        x.Open("Item");
        x.Text("itypName", mloName);
        x.Text("manifestFlags", "INTERIOR_DATA");
        x.Empty("itypDepArray");
        x.Close("Item");
        x.Close("itypDependencies_2");
        x.Open("Interiors", "itemType=\"CInteriorBoundsFiles\"");
        x.Open("Item");
        x.Text("Name", mloName);
        x.Open("Bounds");
        // Bounds files are listed in the given order; an empty sequence yields an empty Bounds
        // element.
        foreach (string b in boundsFiles) x.Text("Item", b);
        x.Close("Bounds");
        x.Close("Item");
        x.Close("Interiors");
        x.Close("CPackFileMetaData");
        return x.ToString();
    }

    private static IEnumerable<string> Chunk(List<int> v, int n)
    {
        // Each slice is joined with single spaces; an empty list yields nothing.
        for (int i = 0; i < v.Count; i += n) yield return string.Join(" ", v.Skip(i).Take(n));
    }

    /// <summary>
    /// The streaming box is the entity box widened by maxLod on every axis, e.g. entities from
    /// (0,0,0) to (10,10,5) with maxLod 100 stream from (-100,-100,-100) to (110,110,105).
    /// </summary>
    private static void MapHeader(Xw x, string name, uint contentFlags, Vector3 eMin, Vector3 eMax, float maxLod)
    {
        x.Text("name", name);
        x.Empty("parent");
        x.Value("flags", 0);
        x.Value("contentFlags", contentFlags);
        x.Vec("streamingExtentsMin", eMin - new Vector3(maxLod));
        x.Vec("streamingExtentsMax", eMax + new Vector3(maxLod));
        x.Vec("entitiesExtentsMin", eMin);
        x.Vec("entitiesExtentsMax", eMax);
    }

    /// <summary>
    /// The CMapData sections after the entities, written in order as empty lists:
    /// containerLods, boxOccluders, occludeModels, physicsDictionaries, instancedData,
    /// timeCycleModifiers, carGenerators, LODLightsSOA, DistantLODLightsSOA, then the block.
    /// </summary>
    private static void MapFooter(Xw x, string name)
    {
        x.Empty("containerLods", "itemType=\"rage__fwContainerLodDef\"");
        x.Empty("boxOccluders", "itemType=\"BoxOccluder\"");
        x.Empty("occludeModels", "itemType=\"OccludeModel\"");
        x.Empty("physicsDictionaries");
        x.Open("instancedData");
        x.Empty("ImapLink");
        x.Empty("PropInstanceList", "itemType=\"rage__fwPropInstanceListDef\"");
        x.Empty("GrassInstanceList", "itemType=\"rage__fwGrassInstanceListDef\"");
        x.Close("instancedData");
        x.Empty("timeCycleModifiers", "itemType=\"CTimeCycleModifier\"");
        x.Empty("carGenerators", "itemType=\"CCarGen\"");
        x.Open("LODLightsSOA");
        x.Empty("direction", "itemType=\"FloatXYZ\"");
        foreach (string f in new[] { "falloff", "falloffExponent", "timeAndStateFlags", "hash",
            "coneInnerAngle", "coneOuterAngleOrCapExt", "coronaIntensity" })
            x.Empty(f);
        x.Close("LODLightsSOA");
        x.Open("DistantLODLightsSOA");
        x.Empty("position", "itemType=\"FloatXYZ\"");
        x.Empty("RGBI");
        x.Value("numStreetLights", 0);
        x.Value("category", 0);
        x.Close("DistantLODLightsSOA");
        x.Open("block");
        x.Value("version", 0);
        x.Value("flags", 0);
        x.Text("name", name);
        x.Text("exportedBy", "Landenor");
        x.Empty("owner");
        // Uses the local clock at call time, so two exports of the same input differ in this
        // field.
        x.Text("time", DateTime.Now.ToString("dd MMMM yyyy HH:mm", CultureInfo.InvariantCulture));
        x.Close("block");
    }

    public static string YmapEntities(string name, List<EntityDef> entities)
    {
        Xw x = new();
        x.Open("CMapData", null);
        // Bounds start at the extreme float values so the first entity's box replaces them.
        Vector3 eMin = new(float.MaxValue), eMax = new(float.MinValue);
        float maxLod = 0;
        foreach (EntityDef e in entities) { eMin = Vector3.Min(eMin, e.Min); eMax = Vector3.Max(eMax, e.Max); maxLod = MathF.Max(maxLod, e.LodDist); }
        // With no entities the extremes would be written unchanged, so both corners are set to the
        // origin instead.
        if (entities.Count == 0) eMin = eMax = Vector3.Zero;
        // The largest entity LodDist pads the streaming extents in MapHeader.
        MapHeader(x, name, 1, eMin, eMax, maxLod);
        x.Open("entities", null);
        foreach (EntityDef e in entities) Entity(x, e, false);
        x.Close("entities");
        MapFooter(x, name);
        x.Close("CMapData");
        return x.ToString();
    }

    /// <summary>
    /// The interior instance itself (CMloInstanceDef), with optional default entity sets.
    /// </summary>
    public static string YmapMlo(string name, string mloArchetype, Vector3 position, Quaternion rotation,
        int exitPortals, Vector3 worldMin, Vector3 worldMax, IEnumerable<string>? defaultSets = null)
    {
        Xw x = new();
        x.Open("CMapData", null);
        // The caller-supplied world box is padded by 100, while the instance itself is written
        // below with lodDist 200.
        MapHeader(x, name, 9, worldMin, worldMax, 100);
        x.Open("entities", null);
        x.Open("Item", "type=\"CMloInstanceDef\"");
        x.Text("archetypeName", mloArchetype);
        x.Value("flags", 1572865u);
        // The guid is derived from the ymap name, so re-exporting under the same name gives the
        // same guid.
        x.Value("guid", Jenkins(name));
        x.Vec("position", position);
        // Unlike Entity, the normalized rotation is written as is, without the conjugate.
        x.Quat("rotation", Quaternion.Normalize(rotation));
        x.Value("scaleXY", 1f); x.Value("scaleZ", 1f);
        x.Value("parentIndex", -1);
        x.Value("lodDist", 200f);
        x.Value("childLodDist", 0f);
        x.Text("lodLevel", "LODTYPES_DEPTH_HD");
        x.Value("numChildren", 0);
        x.Text("priorityLevel", "PRI_REQUIRED");
        x.Empty("extensions");
        x.Value("ambientOcclusionMultiplier", 255);
        x.Value("artificialAmbientOcclusion", 255);
        x.Value("tintValue", 0);
        x.Value("groupId", 0);
        x.Value("floorId", 0);
        // Null, empty and whitespace-only set names are dropped; the remaining names are trimmed
        // when written.
        List<string> defaults = (defaultSets ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (defaults.Count == 0) x.Empty("defaultEntitySets");
        else { x.Open("defaultEntitySets"); foreach (string n in defaults) x.Text("Item", n.Trim()); x.Close("defaultEntitySets"); }
        x.Value("numExitPortals", exitPortals);
        x.Value("MLOInstflags", 0);
        x.Close("Item");
        x.Close("entities");
        MapFooter(x, name);
        x.Close("CMapData");
        return x.ToString();
    }
}
