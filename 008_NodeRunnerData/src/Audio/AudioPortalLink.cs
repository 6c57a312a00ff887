/*
 * Links one interior proxy's portal and room to a destination proxy's room, with the entities in
 * that portal.
 */
using System.Collections.Generic;

namespace NodeRunner.Data.Audio;

public sealed record AudioPortalLink(uint InteriorProxyHash, int PortalIndex, int RoomIndex,
    uint DestInteriorProxyHash, int DestRoomIndex, IReadOnlyList<AudioPortalEntity> Entities);
