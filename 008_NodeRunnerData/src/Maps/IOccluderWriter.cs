namespace NodeRunner.Data.Maps;

public interface IOccluderWriter
{
    /// <summary>A copy of the file with the chosen occluder boxes and their chosen polygons dropped.</summary>
    MapFileContent RemoveOccluders(ReadOnlySpan<byte> map, IReadOnlySet<int> boxes, IReadOnlyDictionary<int, IReadOnlySet<int>> triangles);

    /// <summary>A copy of the file whose occluder storage is exactly these boxes in this order.</summary>
    MapFileContent WriteOccluders(ReadOnlySpan<byte> map, IReadOnlyList<OccluderBox> boxes, IReadOnlyDictionary<int, IReadOnlySet<int>> triangles);

    /// <summary>A complete file holding exactly these occluders, built from the template.</summary>
    MapFileContent BuildOccluders(ReadOnlySpan<byte> template, string name, IReadOnlyList<OccluderBox> boxes);
}
