/*
 * Pairs a fit source with the occluder boxes produced for it.
 */
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

public sealed record OccluderFitResult(OccluderFitSource Source, IReadOnlyList<OccluderBox> Boxes);
