/*
 * Keyed path node holding a read-only list of its child entries.
 */
using System.Collections.Generic;

namespace NodeRunner.Data.Audio;

public sealed record AudioPathNode(uint Key, IReadOnlyList<AudioPathChild> Children);
