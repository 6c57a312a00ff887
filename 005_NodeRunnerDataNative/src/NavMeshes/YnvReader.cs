/*
 * Decodes a navigation mesh tile from a resource. It reads the bounds from the header and the
 * sector tree, then reads three segmented lists (vertices, indices and polygons) through one
 * helper that walks each list's parts in order. Vertex positions are stored quantized and are
 * expanded into the bounds.
 */
using System.IO;
using System.Numerics;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.NavMeshes;

namespace NodeRunner.Data.Native.NavMeshes;

/// <summary>Lit un .ynv.</summary>
public sealed class YnvReader : INavMeshReader
{
    private const int HeaderSize = 0x170;
    private const int ContentFlagsOffset = 0x10;
    private const int BoundsSizeOffset = 0x60;
    private const int VerticesListOffset = 0x70;
    private const int IndicesListOffset = 0x80;
    private const int PolygonsListOffset = 0x0118;
    private const int SectorTreeOffset = 0x0120;
    private const int AreaIdOffset = 0x0140;
    private const uint VehicleMeshFlag = 0x04;

    private const int VertexSize = 6;
    private const int IndexSize = 2;
    private const int PolygonSize = 48;
    private const int ListPartSize = 16;

    /// <exception cref="InvalidDataException">Données non valides.</exception>
    public NavMeshTile Read(ReadOnlySpan<byte> data)
    {
        var res = new ResourceData(data);
        if (res.Length < HeaderSize)
            throw new InvalidDataException("Fichier .ynv trop court.");

        var size = ReadVector3(res, BoundsSizeOffset);
        // The minimum corner is the first vector of the sector tree. The size at 0x60 is added to
        // it to get the maximum corner.
        var sectorTree = res.ResolveArray(res.UInt64(SectorTreeOffset), 1, 0x20, "l'arbre de secteurs");
        var min = ReadVector3(res, sectorTree);

        var vertices = new List<Vector3>();
        ReadList(res, VerticesListOffset, VertexSize, "les sommets", (res, off) =>
        {
            // Each axis is a uint16 fraction of the bounds: 0 maps to the minimum and 65535 to the
            // maximum. For example, 32768 on an axis of size 100 lands about 50.0 past the
            // minimum.
            var q = new Vector3(res.UInt16(off), res.UInt16(off + 2), res.UInt16(off + 4)) / 65535f;
            vertices.Add(min + q * size);
        });

        var indices = new List<ushort>();
        ReadList(res, IndicesListOffset, IndexSize, "les indices", (res, off) => indices.Add(res.UInt16(off)));

        var polygons = new List<NavMeshPolygon>();
        ReadList(res, PolygonsListOffset, PolygonSize, "les polygones", (res, off) =>
        {
            polygons.Add(new NavMeshPolygon(
                res.UInt16(off + 0x04), res.UInt16(off + 0x02) >> 5,
                res.UInt16(off + 0x00), res.UInt32(off + 0x24), res.UInt32(off + 0x28)));
        });

        return new NavMeshTile
        {
            AreaId = (int)res.UInt32(AreaIdOffset),
            BoundsMin = min,
            BoundsMax = min + size,
            Vertices = vertices,
            Indices = indices,
            Polygons = polygons,
            IsVehicleMesh = (res.UInt32(ContentFlagsOffset) & VehicleMeshFlag) != 0,
        };
    }

    private delegate void ItemReader(ResourceData data, int offset);

    /// <summary>
    /// A list header points at 0x10 to 16-byte parts and stores their count at 0x20. Each part
    /// holds an item pointer at +0 and a uint32 count at +8. A null list pointer leaves the list
    /// empty.
    /// </summary>
    private static void ReadList(ResourceData res, int pointerOffset, int itemSize, string what, ItemReader read)
    {
        var pointer = res.UInt64(pointerOffset);
        if (pointer == 0)
            return;
        var view = res.ResolveArray(pointer, 1, PolygonSize, what);
        var partCount = (int)res.UInt32(view + 0x20);
        var parts = res.ResolveArray(res.UInt64(view + 0x10), partCount, ListPartSize, what);
        for (var p = 0; p < partCount; p++)
        {
            var part = parts + p * ListPartSize;
            var count = (int)res.UInt32(part + 0x8);
            var items = res.ResolveArray(res.UInt64(part), count, itemSize, what);
            for (var i = 0; i < count; i++)
                read(res, items + i * itemSize);
        }
    }

    /// <summary>
    /// Reinterprets three consecutive 32-bit words as floats.
    /// </summary>
    private static Vector3 ReadVector3(ResourceData res, int offset) =>
        new(
            BitConverter.UInt32BitsToSingle(res.UInt32(offset)),
            BitConverter.UInt32BitsToSingle(res.UInt32(offset + 4)),
            BitConverter.UInt32BitsToSingle(res.UInt32(offset + 8)));
}
