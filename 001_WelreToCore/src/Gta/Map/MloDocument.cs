using System.Numerics;
using CodeWalker.GameFiles;

namespace WelreTo.Core.Gta.Map;

/// <summary>An interior opened standalone: its <c>.ytyp</c> and the parsed archetype, with edits written
/// back in place.</summary>
public sealed class MloDocument
{
    public string Name = "";
    public uint ArchetypeHash;
    public string? ArchetypeName;
    public YtypFile Ytyp = null!;
    public MloArchetype Mlo = null!;

    public readonly List<MloEntity> Entities = new();

    /// <summary>Rooms as authored <c>[Label, min, max]</c> boxes.</summary>
    public readonly List<(string Label, Vector3 Min, Vector3 Max)> Rooms = new();

    public bool Modified;

    private static Vector3 V(SharpDX.Vector3 v) => new(v.X, v.Y, v.Z);
    private static SharpDX.Vector3 S(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>Parse one interior out of a YTYP byte stream.</summary>
    public static MloDocument Load(byte[] ytyp, string name, uint archetypeHash, Func<uint, string?>? names = null)
    {
        YtypFile file = new()
        {
            RpfFileEntry = new RpfResourceFileEntry { Name = Path.GetFileName(name) },
        };
        file.Load(ytyp);
        MloArchetype mlo = (file.AllArchetypes ?? [])
            .OfType<MloArchetype>()
            .FirstOrDefault(a => a.Hash.Hash == archetypeHash)
            ?? throw new InvalidDataException($"No interior 0x{archetypeHash:X8} in {name}.");

        // Name is the lower-cased file name without extension, so it stays stable for the GUIDs
        // made in Save.
        MloDocument d = new()
        {
            Name = Path.GetFileNameWithoutExtension(name).ToLowerInvariant(),
            ArchetypeHash = archetypeHash,
            Ytyp = file,
            Mlo = mlo,
            ArchetypeName = names?.Invoke(archetypeHash) ?? JenkIndex.TryGetString(archetypeHash),
        };

        foreach (MCMloRoomDef r in mlo.rooms ?? [])
            d.Rooms.Add((r.RoomName ?? "room", V(r.BBMin), V(r.BBMax)));

        // Invert room.AttachedObjects into entity→room once; an entity may be attached to none.
        MCEntityDef[] defs = mlo.entities ?? [];
        // Each entity index maps to the first room listing it; TryAdd ignores later rooms that
        // list the same entity.
        Dictionary<int, int> room = [];
        MCMloRoomDef[] rs = mlo.rooms ?? [];
        for (int ri = 0; ri < rs.Length; ri++)
            foreach (uint o in rs[ri].AttachedObjects ?? [])
                room.TryAdd((int)o, ri);

        for (int i = 0; i < defs.Length; i++)
        {
            CEntityDef ed = defs[i]._Data;
            uint hash = ed.archetypeName.Hash;
            string? nm = names?.Invoke(hash);
            // An empty name from the caller's lookup counts as unknown, so the hash index is tried
            // next.
            if (string.IsNullOrEmpty(nm))
            {
                string? known = JenkIndex.TryGetString(hash);
                nm = string.IsNullOrEmpty(known) ? null : known;
            }
            var q = new System.Numerics.Quaternion(ed.rotation.X, ed.rotation.Y, ed.rotation.Z, ed.rotation.W);
            // A zero or near-zero quaternion becomes identity, not a NaN from normalising.
            // Otherwise the stored rotation is conjugated, so Position and Rotation hold the
            // inverse of the file's value.
            q = q.IsIdentity || q.LengthSquared() < 1e-8f ? System.Numerics.Quaternion.Identity
              : System.Numerics.Quaternion.Conjugate(System.Numerics.Quaternion.Normalize(q));

            d.Entities.Add(new MloEntity
            {
                ArchetypeHash = hash,
                Archetype = nm,
                Position = V(ed.position),
                Rotation = q,
                Scale = new Vector3(ed.scaleXY, ed.scaleXY, ed.scaleZ),
                LodDist = ed.lodDist,
                Flags = ed.flags,
                Room = room.TryGetValue(i, out int r) ? r : 0,
                Def = defs[i],
            });
        }
        return d;
    }

    /// <summary>The room an arbitrary point belongs to.
    /// Never index 0 when another room exists — 0 is the "no room" sentinel.</summary>
    public int RoomAt(Vector3 p)
    {
        // Starts at 1 because 0 is the sentinel. Boxes are inclusive, and the first matching room
        // wins where boxes overlap.
        for (int i = 1; i < Rooms.Count; i++)
        {
            (_, Vector3 lo, Vector3 hi) = Rooms[i];
            if (p.X >= lo.X && p.X <= hi.X && p.Y >= lo.Y && p.Y <= hi.Y && p.Z >= lo.Z && p.Z <= hi.Z)
                return i;
        }
        // A point outside every box still goes to room 1 when it exists, so new props never land
        // in the sentinel room.
        return Rooms.Count > 1 ? 1 : 0;
    }

    /// <summary>Adds a new prop in the room containing its position.</summary>
    public MloEntity Add(string archetype, Vector3 position, System.Numerics.Quaternion rotation, Vector3 scale)
    {
        // Lower-casing before hashing keeps the hash equal to the one found for the same name in
        // any case.
        archetype = archetype.ToLowerInvariant();
        MloEntity e = new()
        {
            Archetype = archetype,
            ArchetypeHash = MapDocument.Hash(archetype),
            Position = position,
            Rotation = System.Numerics.Quaternion.Normalize(rotation),
            Scale = scale,
            Room = RoomAt(position),
        };
        Entities.Add(e);
        Modified = true;
        return e;
    }

    public void Remove(MloEntity e)
    {
        if (Entities.Remove(e))
            Modified = true;
    }

    /// <summary>Fold staged edits back into <see cref="Mlo"/> and produce the YTYP bytes.</summary>
    public byte[] Save()
    {
        // Keyed by reference, so an entity whose Def came from this Mlo finds its old index; a Def
        // from an earlier Save is not there.
        Dictionary<MCEntityDef, int> oldOf = [];
        MCEntityDef[] old = Mlo.entities ?? [];
        for (int i = 0; i < old.Length; i++)
            oldOf[old[i]] = i;

        List<MCEntityDef> kept = [];
        Dictionary<int, int> newOfOld = [];   // old def index → new def index, for renumbering portal attachments
        foreach (MloEntity e in Entities)
        {
            CEntityDef d;
            if (e.Def != null)
            {
                // An existing def keeps its untouched fields, such as guid and lodLevel; only the
                // fields below are overwritten.
                d = e.Def._Data;
            }
            else
            {
                d = new CEntityDef
                {
                    flags = e.Flags,
                    // A fresh GUID per placement, so a copied prop does not share its source's.
                    guid = MapDocument.Hash($"{Name}_{e.Archetype}_{e.Position.X:0.00}_{e.Position.Y:0.00}_{Environment.TickCount64}"),
                    parentIndex = -1,
                    childLodDist = 0,
                    lodLevel = rage__eLodType.LODTYPES_DEPTH_ORPHANHD,
                    numChildren = 0,
                    priorityLevel = rage__ePriorityLevel.PRI_REQUIRED,
                    ambientOcclusionMultiplier = 0xff,
                    artificialAmbientOcclusion = 0xff,
                    tintValue = 0,
                };
            }
            d.archetypeName = new MetaHash(e.ArchetypeHash);
            d.position = S(e.Position);
            // Stored conjugated, mirroring the conjugate taken in Load.
            System.Numerics.Quaternion qc = System.Numerics.Quaternion.Conjugate(System.Numerics.Quaternion.Normalize(e.Rotation));
            d.rotation = new SharpDX.Vector4(qc.X, qc.Y, qc.Z, qc.W);
            // Only X is used for scaleXY, so differing X and Y scales are lost.
            d.scaleXY = e.Scale.X;
            d.scaleZ = e.Scale.Z;
            d.lodDist = e.LodDist;
            d.flags = e.Flags;

            MCEntityDef nd = new(ref d, Mlo);
            if (e.Def != null && oldOf.TryGetValue(e.Def, out int oi))
            {
                // Extensions carry over only for defs from the loaded set; new props get none.
                nd.Extensions = e.Def.Extensions;
                newOfOld[oi] = kept.Count;
            }
            // Rebinding e.Def makes the next Save treat this prop as existing.
            e.Def = nd;
            kept.Add(nd);
        }
        Mlo.entities = kept.ToArray();

        // Room → entity indices follow the list above; rooms whose members were all deleted are emptied,
        // never dropped.
        MCMloRoomDef[] rooms = Mlo.rooms ?? [];
        // Room membership comes from each entity's Room field, not from the old attachment lists.
        // An entity whose Room is not below rooms.Length ends up in no room.
        for (int r = 0; r < rooms.Length; r++)
        {
            List<uint> members = [];
            for (int i = 0; i < Entities.Count; i++)
                if (Entities[i].Room == r)
                    members.Add((uint)i);
            // Indices here are positions in Entities, which match the new entities array built
            // above.
            rooms[r].AttachedObjects = members.ToArray();
        }

        // Portal attachments reference def indices; one to a deleted prop is dropped, the rest renumbered.
        foreach (MCMloPortalDef portal in Mlo.portals ?? [])
            if (portal.AttachedObjects != null)
                portal.AttachedObjects = portal.AttachedObjects
                    .Where(i => newOfOld.ContainsKey((int)i))
                    .Select(i => (uint)newOfOld[(int)i])
                    .ToArray();

        // Modified is cleared only after Ytyp.Save returns, so a throwing save leaves it set.
        byte[] data = Ytyp.Save();
        Modified = false;
        return data;
    }
}
