/*
 * Groups an occlusion document's portal links with its path nodes in one immutable record.
 */
using System.Collections.Generic;

namespace NodeRunner.Data.Audio;

public sealed record AudioOcclusion(IReadOnlyList<AudioPortalLink> Links, IReadOnlyList<AudioPathNode> Paths);
