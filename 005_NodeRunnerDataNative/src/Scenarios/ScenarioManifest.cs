using System.Buffers.Binary;
using System.Numerics;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Native.Scenarios;

/// <summary>sp_manifest.ymt — the scenario regions' directory, with the box each region is known by.</summary>
public static class ScenarioManifest
{
    public const string FileName = "sp_manifest.ymt";

    /// <summary>Where the game keeps it: update.rpf first, then the base archive.</summary>
    public static readonly string[] GamePaths = [@"update\update.rpf\x64\levels\gta5\" + FileName, @"x64a.rpf\levels\gta5\" + FileName];

    private const uint DataSection = 0x5053494E;   // "PSIN"
    private const uint MapSection = 0x504D4150;    // "PMAP"
    private const uint RegionDefStructure = 0x4A9FA5CC;
    private const int RegionDefSize = 64;
    private const int BoxMin = 16;
    private const int BoxMax = 32;

    /// <summary>The hash the manifest keys a region by: that of its platform path.</summary>
    public static uint RegionHash(string region) => Joaat.Hash("platform:/levels/gta5/scenario/" + region);

    /// <summary>A copy of the file with every known region's box able to take the given box, or null when
    /// nothing of it falls outside either corner.</summary>
    public static byte[]? Grow(ReadOnlySpan<byte> manifest, IEnumerable<(string Hash, Vector3 Minimum, Vector3 Maximum)> bounds,
        List<string>? missing = null)
    {
        if (manifest.Length < 8 || BinaryPrimitives.ReadUInt32BigEndian(manifest) != DataSection)
            throw new InvalidDataException("sp_manifest.ymt : ce n'est pas un fichier PSO.");

        var data = manifest.ToArray();
        var defs = RegionDefs(data);
        bool changed = false;

        foreach (var (hash, minimum, maximum) in bounds)
        {
            // Regions absent from the manifest are reported, not added; the file keeps its layout.
            if (!defs.TryGetValue(RegionHash(hash), out int d)) { missing?.Add(hash); continue; }

            var low = ReadVector(data, d + BoxMin);
            var high = ReadVector(data, d + BoxMax);
            // Boxes only ever grow: each corner takes the outer of the old and the requested value
            // per axis.
            var newLow = Vector3.Min(low, minimum);
            var newHigh = Vector3.Max(high, maximum);

            // An unchanged box leaves changed false, so a file needing no edit yields null and is
            // not rewritten.
            if (newLow == low && newHigh == high) continue;

            WriteVector(data, d + BoxMin, newLow);
            WriteVector(data, d + BoxMax, newHigh);
            changed = true;
        }

        return changed ? data : null;
    }

    /// <summary>Every region definition in the file, by its region name's hash, to where the definition
    /// starts. Found through the PMAP section, which lists the blocks that hold them.</summary>
    private static Dictionary<uint, int> RegionDefs(byte[] data)
    {
        // Every section's size follows its four-byte magic, so the sections are walked one by one.
        int root = -1;

        // The step reads the size before the check below runs; that check breaks out first when
        // the size is under 8 or runs past the end, so the loop never stalls or leaves the file.
        for (int s = 0; s + 8 <= data.Length; s += Sz4(data, s + 4))
        {
            if (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(s)) == MapSection) root = s;
            if (Sz4(data, s + 4) < 8 || s + Sz4(data, s + 4) > data.Length) break;
        }

        if (root < 0) throw new InvalidDataException("sp_manifest.ymt : section PMAP absente.");

        var defs = new Dictionary<uint, int>();
        // The block count is a signed 16-bit value at offset 12 of PMAP; the 16-byte entries
        // follow at offset 16.
        int blocks = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(root + 12));

        for (int i = 0; i < blocks; i++)
        {
            int b = root + 16 + i * 16;

            // Only blocks of the region-definition structure are scanned; others are skipped.
            if (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(b)) != RegionDefStructure) continue;

            int offset = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(b + 4));
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(b + 12));

            // The whole block must lie inside the file before its 64-byte definitions are read.
            if (offset < 0 || offset + length > data.Length) throw new InvalidDataException("sp_manifest.ymt : bloc hors du fichier.");

            for (int d = offset; d + RegionDefSize <= offset + length; d += RegionDefSize)
                defs.TryAdd(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(d)), d);
        }

        return defs;

        static int Sz4(byte[] b, int at) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at));
    }

    private static Vector3 ReadVector(byte[] data, int at) => new(
        BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at)),
        BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at + 4)),
        BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at + 8)));

    private static void WriteVector(byte[] data, int at, Vector3 v)
    {
        BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(at), v.X);
        BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(at + 4), v.Y);
        BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(at + 8), v.Z);
    }
}
