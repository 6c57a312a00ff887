using System.Numerics;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Paths;

namespace NodeRunner.Data.Native.Paths;

/// <summary>
/// Lee los datos de un área <c>.ynd</c>, el grafo de nodos.
/// Todas las coordenadas salen en metros y ya cuantificadas: 0,25 m planos y
/// 0,03125 m en altura.
/// </summary>
public sealed class YndReader : IPathNodeReader
{
  internal const int HeaderSize = 112;
  internal const int NodeSize = 40;
  internal const int LinkSize = 8;
  internal const int JunctionSize = 12;
  internal const int JunctionRefSize = 8;
  internal const float XyScale = 0.25f;
  internal const float ZScale = 0.03125f;

  public PathNodeArea Read(ReadOnlySpan<byte> data, int areaId)
  {
    ResourceData resource = new(data);
    // Every fixed header field below lies inside these 112 bytes, so the header reads cannot run
    // past the data.
    if (resource.Length < HeaderSize)
      throw new InvalidDataException("Fichier .ynd trop court.");

    // Los punteros y recuentos del comienzo de la ressource.
    ulong nodesPointer = resource.UInt64(16);
    uint nodeCount = resource.UInt32(24);
    uint vehicleNodeCount = resource.UInt32(28);
    uint pedestrianNodeCount = resource.UInt32(32);
    // pos 40: puntero de la tabla de enlaces; pos 48: recuento de enlaces.
    ulong linksPointer = resource.UInt64(0x28);
    uint linkCount = resource.UInt32(0x30);

    // Counts are unsigned; a count too large for the data throws here before any array is
    // allocated.
    int nodesStart = resource.ResolveArray(nodesPointer, nodeCount, NodeSize, "les nœuds");
    int linksStart = resource.ResolveArray(linksPointer, linkCount, LinkSize, "les liens");

    // Enlaces, en el mismo orden que los almacena el archivo.
    PathLink[] links = new PathLink[linkCount];
    for (int i = 0; i < links.Length; i++)
    {
      int off = linksStart + (i * LinkSize);
      links[i] = new PathLink(
          new PathNodeId(resource.UInt16(off), resource.UInt16(off + 2)),
          resource.Byte(off + 4),
          resource.Byte(off + 5),
          resource.Byte(off + 6),
          resource.Byte(off + 7));
    }

    // Cruces, indexados por el nodo al que pertenecen.
    Dictionary<int, PathJunction> junctions = ReadJunctions(resource);

    // Nodos, en el orden del archivo.
    PathNode[] nodes = new PathNode[nodeCount];
    for (int i = 0; i < nodes.Length; i++)
    {
      int off = nodesStart + (i * NodeSize);
      byte countByte = resource.Byte(off + 37);

      Vector3 position = new(
          resource.Int16(off + 28) * XyScale,
          resource.Int16(off + 30) * XyScale,
          resource.Int16(off + 34) * ZScale);

      nodes[i] = new PathNode
      {
        Id = new PathNodeId(resource.UInt16(off + 16), resource.UInt16(off + 18)),
        StreetNameHash = resource.UInt32(off + 20),
        FirstLink = (int)resource.UInt16(off + 26),
        Position = position,
        GamePosition = position,
        Flags0 = resource.Byte(off + 32),
        Flags1 = resource.Byte(off + 33),
        Flags2 = resource.Byte(off + 36),
        LinkCount = countByte >> 3,              // 5 bits altos
        LinkCountExtra = (byte)(countByte & 0x07), // 3 bits bajos
        Flags3 = resource.Byte(off + 38),
        Flags4 = resource.Byte(off + 39),
        IsPedestrian = (uint)i >= vehicleNodeCount,
        Junction = junctions.GetValueOrDefault(i),
      };
    }

    return new PathNodeArea
    {
      AreaId = areaId,
      Nodes = nodes,
      Links = links,
      VehicleNodeCount = (int)vehicleNodeCount,
      PedestrianNodeCount = (int)pedestrianNodeCount,
    };
  }

  /// <summary>
  /// Cruces: la tabla de referencias asocia cada nodo con
  /// un cruce de la tabla global.
  /// </summary>
  private static Dictionary<int, PathJunction> ReadJunctions(ResourceData res)
  {
    Dictionary<int, PathJunction> result = [];

    int refCount = res.UInt16(0x58);
    uint junctionCount = res.UInt32(0x60);
    uint heightmapCount = res.UInt32(0x64);
    // Without references no junction is reachable, so the junction and height tables are never
    // resolved.
    if (refCount == 0)
      return result;

    int refsStart = res.ResolveArray(res.UInt64(0x50), refCount, JunctionRefSize, "les références de carrefour");
    int junctionsStart = res.ResolveArray(res.UInt64(0x38), junctionCount, JunctionSize, "les carrefours");
    // With no heights the start stays 0; it is used only when sizeX * sizeY is non-zero, and then
    // the bound check has already thrown.
    int heightmapStart = heightmapCount == 0 ? 0 : res.ResolveArray(res.UInt64(0x40), heightmapCount, 1, "les hauteurs des carrefours");

    for (int i = 0; i < refCount; i++)
    {
      int refOff = refsStart + (i * JunctionRefSize);
      int junctionIndex = res.UInt16(refOff + 4);
      // Checked explicitly because an index past the table would still fall inside the file and
      // read the wrong bytes.
      if (junctionIndex >= junctionCount)
        throw new InvalidDataException($"Carrefour n° {junctionIndex} absent.");

      int off = junctionsStart + (junctionIndex * JunctionSize);
      byte sizeX = res.Byte(off + 10);
      byte sizeY = res.Byte(off + 11);
      int heightOffset = res.UInt16(off + 8);
      // The height grid is sizeX by sizeY bytes from heightOffset; e.g. 4 × 5 at offset 30 needs
      // at least 50 height bytes.
      if (heightOffset + (sizeX * sizeY) > heightmapCount)
        throw new InvalidDataException($"Hauteurs du carrefour n° {junctionIndex} hors du fichier.");

      // Keyed by the node index stored in the reference; a repeated node keeps its last junction.
      result[res.UInt16(refOff + 2)] = new PathJunction(
          res.Bytes(off, 8).ToArray(), // los 8 primeros bytes, sin descifrar
          sizeX,
          sizeY,
          sizeX * sizeY == 0 ? [] : res.Bytes(heightmapStart + heightOffset, sizeX * sizeY).ToArray());
    }

    return result;
  }
}
