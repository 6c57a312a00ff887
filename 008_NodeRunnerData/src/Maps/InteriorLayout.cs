/*
 * Bundles three read-only lists: rooms, portals, and entities each paired with a depth and
 * sequence.
 */
using System.Collections.Generic;

namespace NodeRunner.Data.Maps;

public sealed record InteriorLayout(
	IReadOnlyList<InteriorRoom> Rooms,
	IReadOnlyList<InteriorPortal> Portals,
	IReadOnlyList<(MapEntity Entity, int Depth, int Sequence)> Places);
