/*
 * Loads the map's distant lights from every ymap whose name mentions distant lights or LOD lights.
 * Files are read in parallel into per-file slots. A second, ordered pass then joins each
 * distant-lights tile to the LOD-lights block whose parent hash equals the tile's name hash. The
 * result is three parallel arrays: a matched block supplies per-lamp reach, hours, corona and
 * cone, and every other lamp gets defaults.
 */
using System.Numerics;
using System.Text.Json;
using CodeWalker.GameFiles;
using CodeWalker.Utils;

namespace WelreTo.Core.Gta.Map;

/// <summary>
/// The map's distant street lights: a position and a colour for each.
/// </summary>
public sealed class DistantLights
{
    /// <summary>
    /// After Load, Positions and Colours share the Lamps index, so index i in each array describes
    /// the same light.
    /// </summary>
    public Vector3[] Positions = Array.Empty<Vector3>();
    public uint[] Colours = Array.Empty<uint>();

    /// <summary>One entry per <see cref="Positions"/>, in order. The cone is stored as cosines and the
    /// "no cone" value is -2, which no direction's dot product can reach.
    /// </summary>
    public Lamp[] Lamps = Array.Empty<Lamp>();

    /// <summary>
    /// Counts the files that gave a distant-lights block, including any whose tile key is later
    /// skipped as a duplicate; the parallel workers increment it atomically.
    /// </summary>
    public int Files;

    /// <summary>Lamps that have detail from a LOD lights file.</summary>
    public int Detailed;

    /// <summary>
    /// Fallback hour mask, in the same layout as the low 24 bits of a lamp's time flags; used when
    /// a lamp has no detail or its hours field is zero.
    /// </summary>
    public const uint NightHours = 15728703;

    public struct Lamp
    {
        /// <summary>
        /// Reach is falloff clamped to 1..60; Corona runs from 0.5 (intensity 0) to 2.5 (intensity
        /// 255).
        /// </summary>
        public float Reach, Corona;
        public float CosOuter, CosInner;
        public Vector3 Direction;
        public uint Hours;
    }

    public static DistantLights Load(MapWorldIndex idx)
    {
        // Both kinds of file are taken because a single ymap may carry a distant-lights block, a
        // LOD-lights block, or both.
        var maps = idx.Ymaps.Where(y => y.Name.Contains("distantlights", StringComparison.OrdinalIgnoreCase) ||
                                        y.Name.Contains("lodlights", StringComparison.OrdinalIgnoreCase)).ToList();
        // One slot per file, so the parallel workers write without locking; a slot stays null when
        // that file gave nothing.
        var dist = new (uint Key, List<Vector3> Pos, List<uint> Col)?[maps.Count];
        var lods = new (uint Parent, YmapLODLights L)?[maps.Count];
        int files = 0;
        // Exceptions are swallowed per file, so a file that fails to read only leaves its own
        // slots null.
        System.Threading.Tasks.Parallel.For(0, maps.Count, i =>
        {
            try
            {
                var f = RpfFile.GetFile<YmapFile>((RpfEntry)maps[i].Entry);
                if (f == null) return;
                var d = f.DistantLODLights;
                if (d?.positions != null && d.colours != null)
                {
                    var pos = new List<Vector3>(d.positions.Length);
                    var col = new List<uint>(d.positions.Length);
                    // Stops at the shorter of the two arrays, so the positions and colours lists
                    // always have equal length.
                    for (int k = 0; k < d.positions.Length && k < d.colours.Length; k++)
                    {
                        var p = d.positions[k];
                        pos.Add(new Vector3(p.x, p.y, p.z));
                        col.Add(d.colours[k]);
                    }
                    // The tile key is the hash of the lowercased file name without its extension;
                    // it is matched against LOD-lights parent hashes below.
                    dist[i] = (JenkHash.GenHash(Path.GetFileNameWithoutExtension(maps[i].Name).ToLowerInvariant()), pos, col);
                    System.Threading.Interlocked.Increment(ref files);
                }
                // Only blocks with falloff are kept, since Detail indexes falloff for every lamp
                // it builds.
                if (f.LODLights?.falloff != null)
                    lods[i] = (f._CMapData.parent.Hash, f.LODLights);
            }
            catch { }
        });

        var byParent = new Dictionary<uint, YmapLODLights>();
        foreach (var l in lods)
            if (l is { } e && e.Parent != 0) byParent.TryAdd(e.Parent, e.L);

        var res = new DistantLights { Files = files };
        var pos2 = new List<Vector3>();
        var col2 = new List<uint>();
        var lamps = new List<Lamp>();
        var seen = new HashSet<uint>();
        // Walks the slots in file order, so the output order does not depend on the parallel
        // scheduling; a repeated tile key keeps only its first tile.
        foreach (var tile in dist)
        {
            if (tile is not { } t || !seen.Add(t.Key)) continue;
            byParent.TryGetValue(t.Key, out var lod);
            for (int i = 0; i < t.Pos.Count; i++)
            {
                pos2.Add(t.Pos[i]);
                col2.Add(t.Col[i]);
                // For example, a tile with 10 lights whose LOD block has 8 falloff entries gives
                // detailed lamps for 0..7, while lamps 8 and 9 get night hours, no cone and corona
                // 0.5.
                lamps.Add(lod != null && i < lod.falloff.Length ? Detail(lod, i) : new Lamp { Hours = NightHours, CosOuter = -2, CosInner = -2, Corona = 0.5f });
                if (lod != null && i < lod.falloff.Length) res.Detailed++;
            }
        }
        res.Positions = pos2.ToArray();
        res.Colours = col2.ToArray();
        res.Lamps = lamps.ToArray();
        return res;
    }

    static Lamp Detail(YmapLODLights l, int k)
    {
        // Missing flags read as 0, which leaves the hours at 0 and so falls back to NightHours
        // below.
        uint flags = l.timeAndStateFlags != null && k < l.timeAndStateFlags.Length ? l.timeAndStateFlags[k] : 0u;
        var lamp = new Lamp
        {
            Reach = Math.Clamp(l.falloff[k], 1f, 60f),
            Hours = flags & 0x00FFFFFF,
            CosOuter = -2,
            CosInner = -2,
            Corona = 0.5f + (l.coronaIntensity != null && k < l.coronaIntensity.Length ? l.coronaIntensity[k] : 0) / 255f * 2f,
        };
        if (lamp.Hours == 0) lamp.Hours = NightHours;

        // A cone is built only when the three-bit field at bit 26 equals 2 and a direction exists.
        // Byte angles map 0..255 onto 0..180 degrees. Outer is capped at 89 degrees and inner at
        // 90% of outer. Example: byte 51 gives 36 degrees, so inner is capped at 32.4.
        if (((flags >> 26) & 0x7) == 2 && l.direction != null && k < l.direction.Length)
        {
            var d = new Vector3(l.direction[k].x, l.direction[k].y, l.direction[k].z);
            float outer = MathF.Min((l.coneOuterAngleOrCapExt?[k] ?? 0) * 180f / 255f, 89f);
            float inner = MathF.Min((l.coneInnerAngle?[k] ?? 0) * 180f / 255f, outer * 0.9f);
            // A near-zero direction or an outer angle under 1 degree keeps the -2 "no cone"
            // values.
            if (d.LengthSquared() > 1e-6f && outer >= 1f)
            {
                lamp.Direction = Vector3.Normalize(d);
                lamp.CosOuter = MathF.Cos(outer * MathF.PI / 180);
                lamp.CosInner = MathF.Cos(inner * MathF.PI / 180);
            }
        }
        return lamp;
    }
}
