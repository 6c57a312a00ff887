using System.Numerics;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>Définition d'un modèle de GTA IV.</summary>
public sealed record Gta4ModelDef(
    string Name,
    uint Hash,
    string TextureDictionary,
    string AnimationDictionary,
    float DrawDistance,
    uint Flags,
    Vector3 BoxMin,
    Vector3 BoxMax,
    Vector3 SphereCenter,
    float SphereRadius,
    string? DrawableDictionary,
    bool IsTimed,
    uint TimeFlags = 0);

/// <summary>Objet placé d'une interior GTA IV.</summary>
public readonly record struct Gta4InteriorObject(
    uint ModelHash,
    Vector3 Position,
    Quaternion Rotation,
    int Lod,
    uint Flags);

/// <summary>Pièce d'une interior GTA IV.</summary>
public sealed record Gta4InteriorRoom(
    string Name,
    Vector3 BoxMin,
    Vector3 BoxMax,
    uint TimecycleHash,
    int[] Objects);

/// <summary>Portail d'une interior GTA IV.</summary>
public sealed record Gta4InteriorPortal(
    int RoomFrom,
    int RoomTo,
    Vector3[] Corners,
    int[] Objects);
