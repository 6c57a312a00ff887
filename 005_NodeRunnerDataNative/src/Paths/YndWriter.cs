/*
 * Serialises a path node area into a paged resource. A 112-byte root block records pointers and
 * counts for the node, link, junction-reference, junction-data and height blocks, all added to one
 * ResourceBuilder. Nodes are written in order and each writes its own range of links. Nodes that
 * carry junctions then get junction records, and their height arrays are concatenated into one
 * byte block.
 */
using System.IO;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Paths;

namespace NodeRunner.Data.Native.Paths;

/// <summary>Écrit un .yNd.</summary>
public sealed class YndWriter : IPathNodeWriter
{
    private const uint RootType = 1080165328u;

    /// <summary>
    /// LinkCount is stored in the upper five bits of a byte, so 31 is the largest count that fits.
    /// </summary>
    private const int MaxLinksPerNode = 31;

    /// <summary>linkLength(node, link) donne la longueur du lien.</summary>
    public byte[] Write(PathNodeArea area, Func<PathNode, PathLink, int> linkLength, int version)
    {
        var resource = new ResourceBuilder();
        var root = resource.Add(112);
        root.U32(0x00, RootType);
        root.U32(0x04, 1);
        root.U32(0x48, 1);

        var nodes = area.Nodes;
        var links = area.Links;
        // Every block keeps at least 16 bytes, even when it holds no records.
        var nodesBlock = resource.Add(Math.Max(nodes.Count * 40, 16));
        var linksBlock = resource.Add(Math.Max(links.Count * 8, 16));
        resource.Pointer(root, 0x10, nodesBlock);
        root.U32(0x18, (uint)nodes.Count);
        root.U32(0x1C, (uint)area.VehicleNodeCount);
        root.U32(0x20, (uint)area.PedestrianNodeCount);
        resource.Pointer(root, 0x28, linksBlock);
        root.U32(0x30, (uint)links.Count);

        var junctions = new List<(int Index, PathJunction Junction)>();
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            if (node.LinkCount > MaxLinksPerNode)
                throw new InvalidDataException($"nœud n° {i} : plus de {MaxLinksPerNode} liens");
            if (node.Junction is { } junction)
                junctions.Add((i, junction));

            var o = i * 40;
            nodesBlock.U16(o + 0x10, node.Id.AreaId);
            nodesBlock.U16(o + 0x12, node.Id.NodeId);
            nodesBlock.U32(o + 0x14, node.StreetNameHash);
            nodesBlock.U16(o + 0x1A, node.FirstLink);
            // X and Y are stored in quarter units and Z in 1/32 units. For example, X = 100.3
            // gives 401 and Z = 10.5 gives 336.
            nodesBlock.U16(o + 0x1C, Fixed(node.Position.X / 0.25f));
            nodesBlock.U16(o + 0x1E, Fixed(node.Position.Y / 0.25f));
            nodesBlock.U8(o + 0x20, node.Flags0);
            nodesBlock.U8(o + 0x21, node.Flags1);
            nodesBlock.U16(o + 0x22, Fixed(node.Position.Z / (1.0f / 32f)));
            nodesBlock.U8(o + 0x24, node.Flags2);
            // For example, 3 links with an extra value of 5 pack as 3 << 3 | 5 = 0x1D.
            nodesBlock.U8(o + 0x25, (byte)((node.LinkCount << 3) | (node.LinkCountExtra & 0x07)));
            nodesBlock.U8(o + 0x26, node.Flags3);
            nodesBlock.U8(o + 0x27, node.Flags4);

            // Links are written at their own list index, so a link outside every node's range
            // stays zeroed. The length returned by the callback is clamped to one byte.
            for (var l = 0; l < node.LinkCount; l++)
            {
                var linkIndex = node.FirstLink + l;
                if (linkIndex >= links.Count) throw new InvalidDataException($"nœud n° {i} : lien hors de la liste");
                var link = links[linkIndex];
                var o2 = linkIndex * 8;
                linksBlock.U16(o2 + 0x00, link.Target.AreaId);
                linksBlock.U16(o2 + 0x02, link.Target.NodeId);
                linksBlock.U8(o2 + 0x04, link.Flags0);
                linksBlock.U8(o2 + 0x05, link.Flags1);
                linksBlock.U8(o2 + 0x06, link.Flags2);
                linksBlock.U8(o2 + 0x07, (byte)Math.Clamp(linkLength(node, link), 0, 255));
            }
        }

        var junctionsBlock = resource.Add(Math.Max(junctions.Count * 8, 16));
        resource.Pointer(root, 0x50, junctionsBlock);
        root.U16(0x58, junctions.Count);
        root.U16(0x5A, junctions.Count);
        root.U32(0x60, (uint)junctions.Count);
        if (junctions.Count > 0)
        {
            var totalHeights = junctions.Sum(j => j.Junction.Heights.Length);
            // Height offsets are stored in 16 bits, so all heights together are limited to 65535
            // bytes.
            if (totalHeights > ushort.MaxValue)
                throw new InvalidDataException("hauteurs des carrefours trop grandes");
            // A 12-byte record copies 8 header bytes, then stores a uint16 height offset, the
            // width and the depth. For example, junctions with 6 and 4 heights get offsets 0 and
            // 6, for a total of 10.
            var data = resource.Add(junctions.Count * 12);
            var heights = totalHeights > 0 ? resource.Add(totalHeights) : null;
            resource.Pointer(root, 0x38, data);
            resource.Pointer(root, 0x40, heights);
            root.U32(0x64, (uint)totalHeights);

            var offset = 0;
            for (var i = 0; i < junctions.Count; i++)
            {
                var (nodeIndex, junction) = junctions[i];
                var o = i * 12;
                junction.Header.AsSpan(0, 8).CopyTo(data.Data.AsSpan(o));
                data.U16(o + 0x08, offset);
                data.U8(o + 0x0A, junction.Width);
                data.U8(o + 0x0B, junction.Depth);
                if (heights != null)
                    junction.Heights.CopyTo(heights.Data, offset);
                offset += junction.Heights.Length;

                // Each 8-byte reference ties the area id and the node index to the junction's
                // position in the data block.
                var o1 = i * 8;
                junctionsBlock.U16(o1, area.AreaId);
                junctionsBlock.U16(o1 + 2, nodeIndex);
                junctionsBlock.U16(o1 + 4, i);
            }
        }

        return resource.Build(version);
    }

    /// <summary>
    /// Rounds the value and clamps it to the signed 16-bit range. For example, a scaled X of 36000
    /// becomes 32767.
    /// </summary>
    private static int Fixed(float value) => (short)Math.Clamp(MathF.Round(value), short.MinValue, short.MaxValue);
}
