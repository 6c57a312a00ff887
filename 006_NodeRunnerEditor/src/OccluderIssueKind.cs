using System.Runtime.CompilerServices;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Kind of an occluder finding.</summary>
public enum OccluderIssueKind
{
    /// <summary>
    /// Kinds of problems an occluder check can report about one occluder.
    /// </summary>
    InsideInterior,
    OutsideBuildings,
    AcrossPath,
    TooSmall,
    Duplicate,
}
