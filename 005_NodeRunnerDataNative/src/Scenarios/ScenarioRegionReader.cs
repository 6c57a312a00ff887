/*
 * Reads a scenario region resource into a ScenarioRegion. Read finds the root region block and
 * loads its six hash lists, then decodes each 64-byte point, resolving the point's small indices
 * against those lists. PointOffsets lists the region's own points first and then each cluster's
 * points in cluster order. ClusterSizes gives the per-cluster counts in that same order, so the
 * flat point list can be split back using OwnPointCount and ClusterSizes. Every helper takes the
 * block offset that Region returns, so Region has to be called first.
 */
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Data.Native.Scenarios;

/// <summary>A scenario region file: its own points and its clusters'.</summary>
public sealed class ScenarioRegionReader : IScenarioRegionReader
{
    private const uint RegionStructure = 0x58FCEA50;
    internal const uint PointStructure = 0xF48F9112;
    private const uint ClusterStructure = 0x2CB8CAB0;
    private const int RegionSize = 376;
    internal const int PointSize = 64;
    internal const int ClusterSize = 80;
    private const int ArrayFieldSize = 16;

    // Field offsets in CScenarioPointRegion.
    internal const int RegionMyPoints = 24;
    internal const int RegionClusters = 264;
    internal const int RegionChainNodes = 96;
    internal const int RegionChainEdges = 112;
    internal const int RegionChains = 128;
    internal const int RegionGrid = 184;
    internal const int RegionGridCells = 248;
    internal const int RegionTypeNames = 280;
    private const int RegionPedModelSets = 296;
    private const int RegionVehicleModelSets = 312;
    private const int RegionGroupNames = 328;
    private const int RegionInteriorNames = 344;
    private const int RegionRequiredMaps = 360;

    internal const int ClusterMyPoints = 16;

    // Field offsets in CScenarioPoint.
    internal const int PointType = 0x15;
    private const int PointModelSet = 0x16;
    private const int PointInterior = 0x17;
    private const int PointRequiredMap = 0x18;
    internal const int PointAvailability = 0x1A;
    internal const int PointRadius = 0x1D;
    internal const int PointTimeTillPedLeaves = 0x1E;
    private const int PointGroup = 0x20;
    internal const int PointProbability = 0x19;
    internal const int PointStartHour = 0x1B;
    internal const int PointEndHour = 0x1C;
    internal const int PointFlags = 0x24;
    internal const int PointPositionAndDirection = 0x30;

    public ScenarioRegion Read(ReadOnlySpan<byte> data, string name)
    {
        var meta = new MetaResource(data);
        // Region throws unless the root block is a CScenarioPointRegion of the expected size. Its
        // result is the start offset to which every Region* field offset is added.
        int region = Region(meta);
        // Each list is an array of uint hashes, and a point stores only an index into one of them.
        var names = new LookUps(
            ReadTypeNames(meta, region + RegionTypeNames),
            ReadTypeNames(meta, region + RegionPedModelSets),
            ReadTypeNames(meta, region + RegionVehicleModelSets),
            ReadTypeNames(meta, region + RegionGroupNames),
            ReadTypeNames(meta, region + RegionInteriorNames),
            ReadTypeNames(meta, region + RegionRequiredMaps));

        var points = new List<ScenarioPoint>();

        foreach (int o in PointOffsets(meta, region))
        {
            var point = ReadPoint(meta.Data, o, names);
            // Source keeps the point's raw 64 bytes, and FilePosition snapshots the decoded
            // position as it was read.
            point.Source = meta.Data.Bytes(o, PointSize).ToArray();
            point.FromFile = true;
            point.FilePosition = point.Position;
            points.Add(point);
        }

        var clusterSizes = ClusterSizes(meta, region);

        // Points holds the own points first, followed by each cluster's points. For example, 3 own
        // points and clusters of 2 and 4 give 9 points: 0–2 are own, 3–4 belong to cluster 0 and
        // 5–8 to cluster 1.
        return new ScenarioRegion
        {
            Name = name,
            Points = points,
            TypeHashes = names.Types,
            OwnPointCount = meta.ReadArray(region + RegionMyPoints, PointSize).Count,
            ClusterSizes = clusterSizes
        };
    }

    internal static int Region(MetaResource meta)
    {
        int root = meta.RootBlock;
        // A negative RootBlock means the resource has no root block.
        if (root < 0 || meta.BlockStructure(root) != RegionStructure)
            throw new InvalidDataException("Ce fichier n'est pas une région de scénarios.");
        meta.RequireStructure(RegionStructure, RegionSize, "CScenarioPointRegion");
        return meta.BlockStart(root);
    }

    /// <summary>Every point the region file names, its own first, then the clusters'.</summary>
    internal static List<int> PointOffsets(MetaResource meta, int region)
    {
        var offsets = new List<int>();
        AddPoints(meta, region + RegionMyPoints, offsets);

        // Each cluster is an 80-byte record, and its point array field sits ClusterMyPoints bytes
        // into it. The cluster structure is checked only when there is at least one cluster.
        var (clusters, count) = meta.ReadArray(region + RegionClusters, ClusterSize);
        if (count > 0)
        {
            meta.RequireStructure(ClusterStructure, ClusterSize, "CScenarioPointCluster");
            for (int c = 0; c < count; c++) AddPoints(meta, clusters + c * ClusterSize + ClusterMyPoints, offsets);
        }

        return offsets;
    }

    private static void AddPoints(MetaResource meta, int arrayField, List<int> offsets)
    {
        var (array, count) = meta.ReadArray(arrayField, PointSize);
        // An empty array returns early, so the point structure is required only when points exist.
        if (count == 0) return;
        meta.RequireStructure(PointStructure, PointSize, "CScenarioPoint");
        for (int i = 0; i < count; i++) offsets.Add(array + i * PointSize);
    }

    /// <summary>How many of each cluster's own points the file has, in cluster order — the order
    /// PointOffsets lists them.</summary>
    internal static List<int> ClusterSizes(MetaResource meta, int region)
    {
        var (clusters, count) = meta.ReadArray(region + RegionClusters, ClusterSize);
        var sizes = new List<int>(count);
        for (int c = 0; c < count; c++)
            sizes.Add(meta.ReadArray(clusters + c * ClusterSize + ClusterMyPoints, PointSize).Count);
        return sizes;
    }

    /// <summary>The region's type-name list, which is the index space every point's type refers to.</summary>
    internal static (int Array, int Count) TypeList(MetaResource meta, int region)
        => meta.ReadArray(region + RegionTypeNames, 4);

    private static uint[] ReadTypeNames(MetaResource meta, int fieldOffset)
    {
        // Element size 4: each entry is one big uint hash read through meta.Data.UInt32.
        var (array, count) = meta.ReadArray(fieldOffset, 4);
        var names = new uint[count];
        for (int i = 0; i < count; i++) names[i] = meta.Data.UInt32(array + i * 4);
        return names;
    }

    /// <summary>
    /// An out-of-range index yields 0 rather than throwing. With 3 names, an index of 5 gives 0.
    /// </summary>
    private static uint At(uint[] names, int index) => index < names.Length ? names[index] : 0;

    private static ScenarioPoint ReadPoint(ResourceData data, int o, LookUps names)
    {
        // Four floats start here: X, Y, Z, then the heading.
        int at = o + PointPositionAndDirection;
        // The same model-set byte indexes both the ped list and the vehicle list.
        int modelSet = data.Byte(o + PointModelSet);

        // The group index is read as 16 bits, while the type, interior and required-map indices
        // are single bytes.
        return new ScenarioPoint
        {
            Position = new(Float(data, at), Float(data, at + 4), Float(data, at + 8)),
            Heading = Float(data, at + 12),
            TypeHash = At(names.Types, data.Byte(o + PointType)),
            PedModelSetHash = At(names.PedModelSets, modelSet),
            VehicleModelSetHash = At(names.VehicleModelSets, modelSet),
            GroupHash = At(names.Groups, data.UInt16(o + PointGroup)),
            InteriorHash = At(names.Interiors, data.Byte(o + PointInterior)),
            RequiredMapHash = At(names.RequiredMaps, data.Byte(o + PointRequiredMap)),
            Radius = data.Byte(o + PointRadius),
            TimeTillPedLeaves = data.Byte(o + PointTimeTillPedLeaves),
            Availability = data.Byte(o + PointAvailability),
            Probability = data.Byte(o + PointProbability),
            StartHour = data.Byte(o + PointStartHour),
            EndHour = data.Byte(o + PointEndHour),
            Flags = data.UInt32(o + PointFlags)
        };
    }

    /// <summary>
    /// Reinterprets the 32 bits as a float, so byte order is whatever data.UInt32 uses.
    /// </summary>
    private static float Float(ResourceData data, int offset) => BitConverter.UInt32BitsToSingle(data.UInt32(offset));

    private sealed record LookUps(uint[] Types, uint[] PedModelSets, uint[] VehicleModelSets, uint[] Groups,
        uint[] Interiors, uint[] RequiredMaps);
}
