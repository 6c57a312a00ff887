namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// An interior read from an <c>mlo</c> section: its objects, rooms and portals.
/// </summary>
public sealed record Gta4InteriorDef(
    string Name,
    uint Hash,
    Gta4InteriorObject[] Objects,
    Gta4InteriorRoom[] Rooms,
    Gta4InteriorPortal[] Portals);
