namespace NodeRunner.Editor;

/// <summary>Source of the space an occluder is fitted to.</summary>
public enum OccluderFitSource
{
    /// <summary>The <c>model</c> asset name.</summary>
    Model,
    /// <summary>An explicit <c>walls</c> list.</summary>
    Walls,
    /// <summary>Neither: no closed space to fit to.</summary>
    NoClosedSpace,
    /// <summary>Boxes fitted to the closed space the walls and flats enclose.</summary>
    Faces,
}
