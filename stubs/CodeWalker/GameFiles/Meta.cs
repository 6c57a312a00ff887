// Stand-in for CodeWalker's map and type metadata (CodeWalker.GameFiles): .ymap, .ytyp, .ymt
// and the structures inside them, with only the members WelreTo.Core uses. Maps and types are
// read and written in YmapFile and YtypFile; a .ymt's texture-parent table is read through
// NodeRunner.Data.Native's GtxdReader.
using NodeRunner.Data.Native.Textures;
using SharpDX;

namespace CodeWalker.GameFiles;

public enum rage__eLodType : uint { LODTYPES_DEPTH_HD = 0, LODTYPES_DEPTH_LOD = 1, LODTYPES_DEPTH_SLOD1 = 2, LODTYPES_DEPTH_SLOD2 = 3, LODTYPES_DEPTH_SLOD3 = 4, LODTYPES_DEPTH_ORPHANHD = 5, LODTYPES_DEPTH_SLOD4 = 6 }
public enum rage__ePriorityLevel : uint { PRI_REQUIRED = 0, PRI_OPTIONAL_HIGH = 1, PRI_OPTIONAL_MEDIUM = 2, PRI_OPTIONAL_LOW = 3 }
public enum rage__fwArchetypeDef__eAssetType : uint { ASSET_TYPE_UNINITIALIZED = 0, ASSET_TYPE_FRAGMENT = 1, ASSET_TYPE_DRAWABLE = 2, ASSET_TYPE_DRAWABLEDICTIONARY = 3, ASSET_TYPE_ASSETLESS = 4 }

public struct MetaVECTOR3 { public float x, y, z; }

public struct CMapData
{
    public MetaHash name, parent;
    public uint flags, contentFlags;
    public Vector3 streamingExtentsMin, streamingExtentsMax, entitiesExtentsMin, entitiesExtentsMax;
}

public struct CEntityDef
{
    public MetaHash archetypeName;
    public uint flags, guid;
    public Vector3 position;
    public Vector4 rotation;
    public float scaleXY, scaleZ;
    public int parentIndex;
    public float lodDist, childLodDist;
    public rage__eLodType lodLevel;
    public uint numChildren;
    public rage__ePriorityLevel priorityLevel;
    public byte ambientOcclusionMultiplier, artificialAmbientOcclusion;
    public uint tintValue;
}

/// <summary>One placement of a map.</summary>
public class YmapEntityDef
{
    public YmapFile? Ymap;
    public int Index;
    public CEntityDef _CEntityDef;
    public CEntityDef CEntityDef => _CEntityDef;
    public Vector3 Position;
    /// <summary>The placement's rotation; a map stores its conjugate unless the entity is an interior.</summary>
    public Quaternion Orientation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    public YmapEntityDef? MloParent;
    public bool IsMlo;

    public YmapEntityDef(YmapFile? ymap, int index, ref CEntityDef def)
    {
        Ymap = ymap; Index = index; _CEntityDef = def;
        Position = def.position;
        var q = new Quaternion(def.rotation.X, def.rotation.Y, def.rotation.Z, def.rotation.W);
        Orientation = IsMlo ? q : Quaternion.Conjugate(q);
        Scale = new Vector3(def.scaleXY, def.scaleXY, def.scaleZ);
    }
}

public struct CCarGen
{
    public Vector3 position;
    public float orientX, orientY, perpendicularLength;
    public MetaHash carModel, popGroup;
    public uint flags;
    public int bodyColorRemap1, bodyColorRemap2, bodyColorRemap3, bodyColorRemap4;
    public sbyte livery;
}

public class YmapCarGen
{
    public YmapFile? Ymap;
    public CCarGen _CCarGen;
    public Vector3 Position;
    public Quaternion Orientation = Quaternion.Identity;
    public YmapCarGen(YmapFile? ymap, CCarGen gen) { Ymap = ymap; _CCarGen = gen; Position = gen.position; CalcOrientation(); }

    /// <summary>The rotation about Z that the generator's direction vector points along.</summary>
    public void CalcOrientation()
        => Orientation = Quaternion.RotationAxis(Vector3.UnitZ, MathF.Atan2(_CCarGen.orientY, _CCarGen.orientX));
}

public struct BoxOccluder
{
    public short iCenterX, iCenterY, iCenterZ, iCosZ, iLength, iWidth, iHeight, iSinZ;
}

/// <summary>A box occluder; the box stores centre and size in quarter units.</summary>
public class YmapBoxOccluder
{
    public YmapFile? Ymap;
    public BoxOccluder _Box;
    Vector3 position, size;
    Quaternion orientation = Quaternion.Identity;

    /// <summary>
    /// Orientation stays identity here, whatever iCosZ and iSinZ hold. This is unlike CodeWalker,
    /// whose constructor turns those two values into a rotation about Z. In this stub, only the
    /// Orientation setter links the rotation to iCosZ and iSinZ.
    /// </summary>
    public YmapBoxOccluder(YmapFile? ymap, BoxOccluder box)
    {
        Ymap = ymap; _Box = box;
        position = new Vector3(box.iCenterX, box.iCenterY, box.iCenterZ) / 4f;
        size = new Vector3(box.iLength, box.iWidth, box.iHeight) / 4f;
    }

    static short Q4(float v) => (short)Math.Clamp(MathF.Round(v * 4f), short.MinValue, short.MaxValue);

    public Vector3 Position
    {
        get => position;
        set { position = value; _Box.iCenterX = Q4(value.X); _Box.iCenterY = Q4(value.Y); _Box.iCenterZ = Q4(value.Z); }
    }

    public Quaternion Orientation
    {
        get => orientation;
        set
        {
            orientation = value;
            var dir = Vector3.Transform(Vector3.UnitX, value);
            float a = MathF.Atan2(dir.Y, dir.X);
            _Box.iCosZ = (short)MathF.Round(MathF.Cos(a) * short.MaxValue);
            _Box.iSinZ = (short)MathF.Round(MathF.Sin(a) * short.MaxValue);
        }
    }

    public void SetSize(Vector3 s) { size = s; _Box.iLength = Q4(s.X); _Box.iWidth = Q4(s.Y); _Box.iHeight = Q4(s.Z); }
}

public struct OccludeModel { public uint flags; }

public class YmapOccludeModelTriangle
{
    public YmapOccludeModel Model;
    public Vector3 Corner1, Corner2, Corner3;
    public int Index;
    public YmapOccludeModelTriangle(YmapOccludeModel model, Vector3 v1, Vector3 v2, Vector3 v3, int index)
    { Model = model; Corner1 = v1; Corner2 = v2; Corner3 = v3; Index = index; }
}

/// <summary>An occluder mesh: shared vertices and byte indices, rebuilt whenever its triangles are set.</summary>
public class YmapOccludeModel
{
    public YmapFile? Ymap;
    public OccludeModel _OccludeModel;
    public Vector3[]? Vertices;
    public byte[]? Indices;
    YmapOccludeModelTriangle[] triangles = Array.Empty<YmapOccludeModelTriangle>();

    public YmapOccludeModel(YmapFile? ymap, OccludeModel model) { Ymap = ymap; _OccludeModel = model; }

    public YmapOccludeModelTriangle[] Triangles
    {
        get => triangles;
        set
        {
            triangles = value ?? Array.Empty<YmapOccludeModelTriangle>();
            var verts = new List<Vector3>();
            var idx = new List<byte>();
            foreach (var t in triangles)
                foreach (var c in new[] { t.Corner1, t.Corner2, t.Corner3 })
                {
                    int i = verts.IndexOf(c);
                    if (i < 0) { i = verts.Count; verts.Add(c); }
                    idx.Add((byte)i);
                }
            Vertices = verts.ToArray();
            Indices = idx.ToArray();
        }
    }
}

public class YmapDistantLODLights
{
    public MetaVECTOR3[]? positions;
    public uint[]? colours;
}

public class YmapLODLights
{
    public MetaVECTOR3[]? direction;
    public float[] falloff = Array.Empty<float>();
    public float[]? falloffExponent;
    public uint[]? timeAndStateFlags;
    public uint[]? hash;
    public byte[]? coneInnerAngle, coneOuterAngleOrCapExt, coronaIntensity;
}

// ---- types (.ytyp) ----

public struct CBaseArchetypeDef
{
    public float lodDist;
    public uint flags;
    public Vector3 bbMin, bbMax;
    public MetaHash name, textureDictionary, clipDictionary, drawableDictionary, physicsDictionary, assetName;
    public rage__fwArchetypeDef__eAssetType assetType;
}

public class Archetype
{
    public CBaseArchetypeDef _BaseArchetypeDef;
    public string? Name, AssetName;
    public MetaHash Hash;
    public MetaHash TextureDict => _BaseArchetypeDef.textureDictionary;
    public MetaHash DrawableDict => _BaseArchetypeDef.drawableDictionary;
    public Vector3 BBMin => _BaseArchetypeDef.bbMin;
    public Vector3 BBMax => _BaseArchetypeDef.bbMax;
    public float LodDist => _BaseArchetypeDef.lodDist;
}

public class TimeArchetype : Archetype { public uint TimeFlags; }

public class MCEntityDef
{
    public CEntityDef _Data;
    public CEntityDef Data => _Data;
    public MloArchetype? Archetype;
    public object[]? Extensions;
    public string? Name => string.IsNullOrEmpty(JenkIndex.TryGetString(_Data.archetypeName.Hash)) ? null : JenkIndex.TryGetString(_Data.archetypeName.Hash);
    public MCEntityDef(ref CEntityDef d, MloArchetype? arch) { _Data = d; Archetype = arch; }
}

public struct CMloEntitySet { public MetaHash name; }

public class MCMloEntitySet
{
    public CMloEntitySet Data;
    public string? Name;
    /// <summary>The room of each entity of the set, in the same order.</summary>
    public uint[]? Locations;
    public MCEntityDef[]? Entities;
}

public struct CMloRoomDef { public uint flags; public MetaHash timecycleName; }

public class MCMloRoomDef
{
    public CMloRoomDef Data;
    public string? RoomName;
    public Vector3 BBMin, BBMax;
    public uint[]? AttachedObjects;
}

public struct CMloPortalDef { public uint roomFrom, roomTo, flags; }

public class MCMloPortalDef
{
    public CMloPortalDef Data;
    public Vector4[]? Corners;
    public uint[]? AttachedObjects;
}

public class MloArchetype : Archetype
{
    public MCEntityDef[]? entities;
    public MCMloEntitySet[]? entitySets;
    public MCMloRoomDef[]? rooms;
    public MCMloPortalDef[]? portals;
}

/// <summary>A .ymt metadata file; the texture-parent table is the part WelreTo reads.</summary>
public class YmtFile : GameFile
{
    public Dictionary<string, string>? CMapParentTxds;

    /// <summary>Reads the child -> parent texture dictionary links; the first link of a child is kept.</summary>
    public override void Load(byte[] data)
    {
        CMapParentTxds = new();
        foreach (var link in new GtxdReader().ReadParents(data)) CMapParentTxds.TryAdd(link.Child, link.Parent);
        Loaded = true;
    }
}
