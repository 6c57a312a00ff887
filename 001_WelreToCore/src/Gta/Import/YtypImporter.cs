using System.Numerics;
using CodeWalker.GameFiles;
using SH = SharpDX;

namespace WelreTo.Core.Gta.Import;

/// <summary>Reads the MLO archetypes of a GTA .ytyp into import structures.</summary>
public static class YtypImporter
{
    /// <summary>True when the ybn's overall bounding box sits inside the MLO's room area (with a small margin).
    /// A general containment check: a combined collision covers the whole map, an interior does not.</summary>
    private static bool InsideRooms(string ybn, MloImport m)
    {
        // The first room is left out of the room area; with no other rooms nothing counts as
        // inside.
        var rooms = m.Rooms.Skip(1).ToList();
        if (rooms.Count == 0) return false;
        // Any failure to read or parse the file counts as outside.
        try
        {
            // Files over 8,000,000 bytes count as outside without being parsed.
            if (new FileInfo(ybn).Length > 8_000_000) return false;
            var y = new YbnFile();
            y.Load(File.ReadAllBytes(ybn));
            if (y.Bounds == null) return false;
            var min = new Vector3(y.Bounds.BoxMin.X, y.Bounds.BoxMin.Y, y.Bounds.BoxMin.Z);
            var max = new Vector3(y.Bounds.BoxMax.X, y.Bounds.BoxMax.Y, y.Bounds.BoxMax.Z);
            // Each side grows by 2 units: rooms spanning x 0 to 10 accept collision from -2 to 12.
            var roomMin = rooms.Select(r => r.Min).Aggregate(Vector3.Min) - new Vector3(2f);
            var roomMax = rooms.Select(r => r.Max).Aggregate(Vector3.Max) + new Vector3(2f);
            return min.X >= roomMin.X && min.Y >= roomMin.Y && min.Z >= roomMin.Z &&
                   max.X <= roomMax.X && max.Y <= roomMax.Y && max.Z <= roomMax.Z;
        }
        catch { return false; }
    }

    public static List<MloImport> Read(string ytypPath)
    {
        var ytyp = new YtypFile();
        ytyp.Load(File.ReadAllBytes(ytypPath));

        var dir = Path.GetDirectoryName(Path.GetFullPath(ytypPath))!;
        var roots = new List<string> { dir };
        // The map root is usually the parent (e.g. D:\gta-mods), so also offer its sibling folders — that's
        // where a finishing asset pack (ydr/yft + its collision ybn) conventionally lives, under its own name.
        var parent = Path.GetDirectoryName(dir);
        if (parent != null) roots.AddRange(Directory.GetDirectories(parent));
        var byHash = new Dictionary<uint, string>();
        var ybns = new List<string>();
        // The ytyp's own folder comes back among its parent's subfolders, and Distinct drops the
        // repeat. Only the top-level files of each folder are scanned.
        foreach (var root in roots.Distinct())
            foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                // Keyed by the hash of the lower-cased file name so it matches archetype name
                // hashes. TryAdd keeps the first hit, so files beside the ytyp win over sibling
                // folders.
                if (ext is ".ydr" or ".yft") byHash.TryAdd(JenkHash.GenHash(name), file);
                else if (ext == ".ybn") ybns.Add(file);
            }

        var list = new List<MloImport>();
        foreach (var arch in ytyp.AllArchetypes ?? Array.Empty<Archetype>())
        {
            if (arch is not MloArchetype mlo) continue;

            var name = arch.Name;
            // An unnamed or hash-only MLO takes the ytyp's file name, with a suffix from the count
            // of MLOs already added: the second one in a.ytyp becomes a_2.
            if (string.IsNullOrEmpty(name) || name.All(char.IsDigit) || name.StartsWith("0x")) name = Path.GetFileNameWithoutExtension(ytypPath) + (list.Count > 0 ? "_" + (list.Count + 1) : "");
            var m = new MloImport { Name = name };

            foreach (var r in mlo.rooms ?? Array.Empty<MCMloRoomDef>())
                m.Rooms.Add(new MloImport.Room(r.RoomName ?? "room", V(r.BBMin), V(r.BBMax),
                    r.Data.timecycleName.Hash, r.Data.flags));

            foreach (var p in mlo.portals ?? Array.Empty<MCMloPortalDef>())
                m.Portals.Add(new MloImport.Portal(
                    (p.Corners ?? Array.Empty<SH.Vector4>()).Select(c => new Vector3(c.X, c.Y, c.Z)).ToArray(),
                    p.Data.flags, (int)p.Data.roomFrom, (int)p.Data.roomTo));

            void add(MCEntityDef e, string? set)
            {
                var d = e.Data;
                var hash = d.archetypeName.Hash;
                byHash.TryGetValue(hash, out var ydr);
                var q = d.rotation;
                // MLO entities carry the conjugate: the ipl / game transform is its inverse.
                var rot = new Quaternion(q.X, q.Y, q.Z, q.W);
                // Non-identity rotations are normalized first, so the conjugate is the true
                // inverse.
                rot = rot.IsIdentity ? Quaternion.Identity : Quaternion.Conjugate(Quaternion.Normalize(rot));
                m.Entities.Add(new MloImport.Entity(
                    ydr != null ? Path.GetFileNameWithoutExtension(ydr) : (e.Name ?? d.archetypeName.Hex),
                    ydr, V(d.position), rot, new Vector3(d.scaleXY, d.scaleXY, d.scaleZ),
                    set, d.flags, hash));
                if (ydr == null) m.Warnings.Add("Model " + (e.Name ?? d.archetypeName.Hex) + " not found next to the .ytyp (placeholder box).");
            }
            // Base entities carry no set name; entity-set members carry their set's name.
            foreach (var e in mlo.entities ?? Array.Empty<MCEntityDef>()) add(e, null);
            foreach (var set in mlo.entitySets ?? Array.Empty<MCMloEntitySet>())
                foreach (var e in set.Entities ?? Array.Empty<MCEntityDef>()) add(e, set.Name ?? set.Data.name.ToString());

            // An MLO's collision is usually a sibling .ybn named after the .ytyp; without one, take those lying inside the rooms.
            var own = ybns.Where(c => Path.GetFileNameWithoutExtension(c).StartsWith(Path.GetFileNameWithoutExtension(ytypPath), StringComparison.OrdinalIgnoreCase)).ToList();
            // Every MLO of this ytyp gets the same list. Without a name match, only the first 30
            // collision files are tested, and each one is loaded from disk.
            m.Collisions.AddRange(own.Count > 0 ? own :
                ybns.Take(30).Where(c => InsideRooms(c, m)));   // interior geometry only, not whole-map or offshore collision

            list.Add(m);
        }
        return list;
    }

    private static Vector3 V(SH.Vector3 v) => new(v.X, v.Y, v.Z);
}
