namespace NodeRunner.Data.Audio
{
    using System.Collections.Generic;
    using System.Linq;

    using NodeRunner.Data.Hashing;
    using NodeRunner.Data.Maps;

    /// <summary>
    /// Derives an interior's audio occlusion from its metadata tables: every room becomes a zone key hashed with the RAGE hash, and each portal binds to the door and portal entities attached to it.
    /// Room 0 is the outside; each portal touching a room takes the next link id of that room.
    /// </summary>
    public static class AudioOcclusionBuilder
    {
        /// <summary>
        /// Gets the zone key of room 0, the outside.
        /// </summary>
        public static readonly uint OutsideRoomKey = Joaat.Hash("outside");
        public const int AllPairsDepth = 3;
        public const int MaxDepth = 5;

        // Occlusion a door entity adds to its portal.
        public const float DoorOcclusion = 0.7f;
        private const uint MirrorPortal = 4u;
        private const uint DynamicArchetype = 131072u;
        private const uint DoorArchetype = 1u << 26;

        /// <summary>
        /// Gets the zone key of a room: index 0 is the shared outside key, every other room hashes its name under the proxy hash.
        /// </summary>
        public static uint RoomKey(uint proxyHash, InteriorRoom room, int index)
            => index == 0 ? OutsideRoomKey : proxyHash ^ Joaat.Hash(room.Name);

        /// <summary>
        /// Gets the key of the path node leading from one room to another at the given depth.
        /// </summary>
        public static uint PathKey(uint fromRoomKey, uint toRoomKey, int depth)
            => fromRoomKey - toRoomKey + (uint)depth;

        /// <summary>
        /// Builds the interior's portal links and the path nodes between its rooms.
        /// </summary>
        public static AudioOcclusion Build(Archetype interior, uint proxyHash, System.Func<uint, Archetype?> types)
        {
            var rooms = interior.InteriorRooms;
            var portals = interior.InteriorPortals;
            // Deleted entities and those with a negative portal index are not attached to any
            // portal.
            var attached = interior.InteriorEntities
                .Where(e => !e.IsDeleted && e.InteriorPortal >= 0)
                .GroupBy(e => e.InteriorPortal)
                .ToDictionary(g => g.Key, g => g.ToList());
            var links = new List<AudioPortalLink>();
            for (var r = 0; r < rooms.Count; r++)
            {
                var id = 0;
                for (var p = 0; p < portals.Count; p++)
                {
                    var portal = portals[p];
                    if (portal.RoomFrom != r && portal.RoomTo != r)
                    {
                        continue;
                    }

                    // A portal is stored with its two rooms, so whichever end is not the current
                    // room is the destination.
                    var dest = portal.RoomFrom == r ? portal.RoomTo : portal.RoomFrom;

                    // Mirror portals and portals leading back into the same or a missing room get no link.
                    if ((portal.Flags & MirrorPortal) == 0 && dest != r && dest >= 0 && dest < rooms.Count)
                    {
                        links.Add(new AudioPortalLink(proxyHash, id, r, proxyHash, dest, Entities(attached.GetValueOrDefault(p), types)));
                    }

                    // The id advances even when no link is added, so a link's id is the portal's
                    // position among all portals touching its room, and skipped portals leave gaps
                    // in the ids.
                    ++id;
                }
            }

            return new AudioOcclusion(links, Paths(rooms, links, proxyHash));
        }

        private static List<AudioPortalEntity> Entities(List<MapEntity> attached, System.Func<uint, Archetype?> types)
        {
            var result = new List<AudioPortalEntity>();
            // A portal with no attached entities has no group and arrives here as null.
            foreach (var entity in attached ?? new List<MapEntity>())
            {
                var archetype = types(entity.ArchetypeHash);
                // Only archetypes that resolve and carry the dynamic flag are kept.
                if (archetype is null || (archetype.Flags & DynamicArchetype) == 0)
                {
                    continue;
                }

                var door = (archetype.Flags & DoorArchetype) != 0;
                // Only a door adds occlusion, and every other kept entity adds 0.
                result.Add(new AudioPortalEntity(1, door ? DoorOcclusion : 0f, entity.ArchetypeHash, door, archetype.AssetType == ArchetypeAssetType.Fragment));
            }

            return result;
        }

        /// <summary>
        /// Builds the path nodes between every pair of rooms up to <see cref="AllPairsDepth"/>, and for pairs farther apart the shortest path up to <see cref="MaxDepth"/>.
        /// Reachability prunes chains that never arrive, and nodes are ordered so every node follows the nodes it refers to.
        /// </summary>
        private static List<AudioPathNode> Paths(IReadOnlyList<InteriorRoom> rooms, List<AudioPortalLink> links, uint proxyHash)
        {
            var keys = new uint[rooms.Count];
            for (var r = 0; r < rooms.Count; r++)
            {
                keys[r] = RoomKey(proxyHash, rooms[r], r);
            }

            var byRoom = new List<int>[rooms.Count];
            for (var r = 0; r < rooms.Count; r++)
            {
                byRoom[r] = new List<int>();
            }

            for (var l = 0; l < links.Count; l++)
            {
                // Links are grouped by source room and keep the order they were added in.
                byRoom[links[l].RoomIndex].Add(l);
            }

            var reachable = new Dictionary<(int From, int To, int Depth), bool>();

            bool Reaches(int from, int to, int depth)
            {
                // A depth below 1 has no steps left, so depth 1 only matches a direct link.
                if (depth < 1)
                {
                    return false;
                }

                if (reachable.TryGetValue((from, to, depth), out var known))
                {
                    return known;
                }

                var result = false;
                foreach (var link in byRoom[from])
                {
                    var dest = links[link].DestRoomIndex;
                    // Room 0, the outside, can end a path but is never walked through, so no chain
                    // passes through the outside into another room.
                    if (dest == to || (dest != 0 && Reaches(dest, to, depth - 1)))
                    {
                        result = true;
                        break;
                    }
                }

                // Misses are cached too, so unreachable triples are not searched again.
                reachable[(from, to, depth)] = result;
                return result;
            }

            var nodes = new Dictionary<(int From, int To, int Depth), List<AudioPathChild>>();

            void Collect(int from, int to, int depth)
            {
                // A triple already collected or unable to arrive gets no node, which keeps dead
                // chains out of the output.
                if (nodes.ContainsKey((from, to, depth)) || !Reaches(from, to, depth))
                {
                    return;
                }

                var children = new List<AudioPathChild>();
                foreach (var link in byRoom[from])
                {
                    var dest = links[link].DestRoomIndex;
                    if (dest == to)
                    {
                        children.Add(new AudioPathChild(0, link));
                    }
                    else if (dest != 0 && Reaches(dest, to, depth - 1))
                    {
                        // The child names the node one step shallower from its destination room. A
                        // child key of 0 at line 167 means the link reaches the target directly.
                        children.Add(new AudioPathChild(PathKey(keys[dest], keys[to], depth - 1), link));
                    }
                }

                nodes[(from, to, depth)] = children;
                foreach (var link in byRoom[from])
                {
                    var dest = links[link].DestRoomIndex;
                    if (dest != to && dest != 0)
                    {
                        Collect(dest, to, depth - 1);
                    }
                }
            }

            for (var depth = 1; depth <= AllPairsDepth; ++depth)
            {
                for (var from = 0; from < rooms.Count; ++from)
                {
                    for (var to = 0; to < rooms.Count; ++to)
                    {
                        if (from != to)
                        {
                            Collect(from, to, depth);
                        }
                    }
                }
            }

            for (var from = 0; from < rooms.Count; ++from)
            {
                for (var to = 0; to < rooms.Count; ++to)
                {
                    // Pairs already joined within AllPairsDepth are covered by the first pass, so
                    // only farther pairs are searched here.
                    if (from == to || Reaches(from, to, AllPairsDepth))
                    {
                        continue;
                    }

                    for (var depth = AllPairsDepth + 1; depth <= MaxDepth; ++depth)
                    {
                        // Depths are tried in rising order, so only the shortest reaching depth up
                        // to MaxDepth gets a node.
                        if (Reaches(from, to, depth))
                        {
                            Collect(from, to, depth);
                            break;
                        }
                    }
                }
            }

            var byKey = new Dictionary<uint, List<AudioPathChild>>();
            foreach (var ((from, to, depth), children) in nodes)
            {
                // Different pairs can give the same path key because the key is a wrapping
                // difference plus the depth. Only the first node enumerated under a key is kept.
                byKey.TryAdd(PathKey(keys[from], keys[to], depth), children);
            }

            var levels = new Dictionary<uint, int>();

            int Level(uint key)
            {
                if (levels.TryGetValue(key, out var known))
                {
                    return known;
                }

                // A node's level is one more than its deepest child, and direct links count as 0.
                // A node with only direct links is level 1, and a node whose child is level 1 is
                // level 2. Sorting by level puts every node after the nodes it refers to.
                var level = 1 + byKey[key].Max(c => c.ParentKey == 0 ? 0 : Level(c.ParentKey));
                levels[key] = level;
                return level;
            }

            return byKey
                .OrderBy(n => Level(n.Key))
                .ThenBy(n => n.Key)
                .Select(n => new AudioPathNode(n.Key, n.Value))
                .ToList();
        }
    }
}
