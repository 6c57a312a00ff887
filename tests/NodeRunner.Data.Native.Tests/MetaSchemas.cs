using System.Buffers.Binary;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Tests;

/// <summary>
/// Structure descriptions written by hand, the way a game file describes its own: the tests have
/// no game files to take a schema from.
/// </summary>
internal static class MetaSchemas
{
    public const byte UInt = 0x15, Float = 0x21, Vector = 0x33, Quaternion = 0x34, Hash = 0x4A, ArrayOf = 0x52, Pointer = 0x07,
        SInt = 0x14, UByte = 0x11, Bytes = 0x50;

    /// <summary>A field; an empty name is the item description of the array that follows it.</summary>
    public readonly record struct Field(string Name, int Offset, byte Type, short RefIndex = -1, uint RefKey = 0);

    public static MetaDocument.StructureInfo Structure(string name, int size, params Field[] fields)
    {
        var info = new byte[32];
        // Structure names hash case and all, as the game's own descriptions do.
        BinaryPrimitives.WriteUInt32LittleEndian(info, MetaXml.LiteralHash(name));
        BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(24), size);
        var entries = new byte[fields.Length * 16];
        for (var i = 0; i < fields.Length; i++)
        {
            var e = entries.AsSpan(i * 16);
            BinaryPrimitives.WriteUInt32LittleEndian(e, fields[i].Name.Length == 0 ? 0x100 : Joaat.Hash(fields[i].Name));
            BinaryPrimitives.WriteInt32LittleEndian(e[4..], fields[i].Offset);
            e[8] = fields[i].Type;
            BinaryPrimitives.WriteInt16LittleEndian(e[10..], fields[i].RefIndex);
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], fields[i].RefKey);
        }
        return new(info, entries);
    }

    public static MetaSchema Schema(params MetaDocument.StructureInfo[] structures)
    {
        var document = new MetaDocument();
        document.Structures.AddRange(structures);
        var schema = new MetaSchema();
        schema.Add(document);
        return schema;
    }

    /// <summary>A map with entities, the entity fields at the offsets the map reader takes.</summary>
    public static MetaSchema Map() => Schema(
        Structure("CMapData", 512,
            new("name", 8, Hash), new("parent", 12, Hash), new("flags", 16, UInt),
            new("streamingExtentsMin", 32, Vector), new("streamingExtentsMax", 48, Vector),
            new("entitiesExtentsMin", 64, Vector), new("entitiesExtentsMax", 80, Vector),
            new("", 0, Pointer), new("entities", 96, ArrayOf, 7)),
        Structure("CEntityDef", 128,
            new("archetypeName", 8, Hash), new("flags", 12, UInt), new("guid", 16, UInt),
            new("position", 32, Vector), new("rotation", 48, Quaternion), new("scaleXY", 64, Float),
            new("scaleZ", 68, Float), new("parentIndex", 72, SInt), new("lodDist", 76, Float),
            new("childLodDist", 80, Float), new("numChildren", 88, UInt)));

    /// <summary>Map types with base archetypes, at the offsets the types reader takes.</summary>
    public static MetaSchema Types() => Schema(
        Structure("CMapTypes", 80, new("", 0, Pointer), new("archetypes", 0x18, ArrayOf, 0), new("name", 0x28, Hash)),
        Structure("CBaseArchetypeDef", 144,
            new("lodDist", 0x08, Float), new("flags", 0x0C, UInt), new("bbMin", 0x20, Vector), new("bbMax", 0x30, Vector),
            new("bsCentre", 0x40, Vector), new("bsRadius", 0x50, Float), new("name", 0x58, Hash),
            new("textureDictionary", 0x5C, Hash), new("assetType", 0x6C, SInt), new("assetName", 0x70, Hash)));

    /// <summary>A scenario region with its own points and type names.</summary>
    public static MetaSchema Scenarios() => Schema(
        Structure("CScenarioPointRegion", 376, new("", 0, 0x05, -1, MetaXml.LiteralHash("CScenarioPoint")),
            new("myPoints", 24, ArrayOf, 0), new("", 0, Hash), new("typeNames", 280, ArrayOf, 2)),
        Structure("CScenarioPoint", 64, new("iType", 0x15, UByte), new("iProbability", 0x19, UByte),
            new("flags", 0x24, UInt), new("vPositionAndDirection", 0x30, Quaternion)));

    /// <summary>A map root with the occlusion box array, and the box itself.</summary>
    public static MetaSchema Occluders() => Schema(
        Structure("CMapData", 512, new("name", 8, Hash), new("", 0, 0x05, -1, MetaXml.LiteralHash("BoxOccluder")),
            new("boxOccluders", 0x80, ArrayOf, 1)),
        Structure("BoxOccluder", 16, new Field("iCenterX", 0, 0x12)));

    /// <summary>Map types holding an interior with its entities and rooms.</summary>
    public static MetaSchema Interiors()
    {
        var entity = Map().Structure(MetaXml.LiteralHash("CEntityDef"))!;
        return Schema(
            Structure("CMapTypes", 80, new("", 0, Pointer), new("archetypes", 0x18, ArrayOf, 0), new("name", 0x28, Hash)),
            Structure("CMloArchetypeDef", 240, new("lodDist", 8, Float), new("name", 88, Hash),
                new("", 0, Pointer), new("entities", 152, ArrayOf, 2),
                new("", 0, 0x05, -1, MetaXml.LiteralHash("CMloRoomDef")), new("rooms", 168, ArrayOf, 4)),
            Structure("CMloRoomDef", 112, new("name", 8, 0x44), new("bbMin", 0x20, Vector), new("bbMax", 0x30, Vector),
                new("flags", 0x4C, UInt), new("", 0, UInt), new("attachedObjects", 0x60, ArrayOf, 4)),
            entity);
    }
}
