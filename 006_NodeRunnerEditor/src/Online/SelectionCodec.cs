using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>
/// Serialises a set of map objects for the copy/paste clipboard. The object blobs come
/// first and the item section goes last.
/// </summary>
public static class SelectionCodec
{
    public const int MaxObjects = 2_000;

    /// <summary>
    /// Layout: Int32 object count, then per object an Int32 length and its bytes, then an Int32
    /// item length and the item bytes. Only the last MaxObjects entities are kept.
    /// </summary>
    public static byte[] Encode(MapLibrary library, IReadOnlyList<MapEntity> entities,
        byte[]? item = null)
    {
        // An empty selection with no item yields an empty array, which both decoders treat as
        // nothing to paste.
        if (entities.Count == 0 && (item is null || item.Length <= 0))
            return [];

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        var blobs = new List<byte[]>();
        foreach (var e in entities.TakeLast(MaxObjects))
        {
            using var w = new EditWriter(library);
            // Entities that can't be written are left out of the clipboard.
            try { w.WriteEntity(e); } catch (InvalidOperationException) { continue; }
            blobs.Add(w.ToArray());
        }

        // The count is of blobs actually written, so skipped entities never leave a gap for the
        // reader.
        bw.Write(blobs.Count);
        foreach (var b in blobs) { bw.Write(b.Length); bw.Write(b); }

        // Trailing section: the item half of the paste.
        bw.Write(item?.Length ?? 0);
        bw.Write(item ?? []);
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>Just the trailing item portion of an encoded clipboard.</summary>
    public static byte[]? DecodeItem(byte[] data)
    {
        if (data.Length < 4) return null;
        using var br = new BinaryReader(new MemoryStream(data, writable: false));
        try
        {
            int count = br.ReadInt32();
            // Skips each object blob by its length prefix without reading it.
            for (int i = 0; i < count; i++) br.BaseStream.Position += br.ReadInt32();
            int len = br.ReadInt32();
            // Item lengths outside 1..4096 are reported as no item.
            return len > 0 && len <= 4096 ? br.ReadBytes(len) : null;
        }
        catch (EndOfStreamException) { return null; }
    }

    public static List<MapEntity> Decode(byte[] data, EditContext context)
    {
        var result = new List<MapEntity>();
        if (data.Length < 4) return result;

        using var br = new BinaryReader(new MemoryStream(data, writable: false));
        try
        {
            // A larger count is capped at MaxObjects, so a damaged header can't drive an unbounded
            // loop.
            int count = Math.Min(br.ReadInt32(), MaxObjects);
            for (int i = 0; i < count; i++)
            {
                int len = br.ReadInt32();
                // Once a length is implausible the remaining offsets can't be trusted, so decoding
                // stops rather than skipping.
                if (len < 0 || len > 4096) break;   // corrupt stream
                byte[] blob = br.ReadBytes(len);
                try
                {
                    using var r = new EditReader(blob) { Context = context, FindOnly = true };
                    if (r.ReadEntity() is { IsDeleted: false } e) result.Add(e);
                }
                catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
                {
                    // One unreadable object shouldn't lose the rest of the clipboard.
                }
            }
        }
        catch (EndOfStreamException) { /* truncated stream — keep what decoded */ }
        return result;
    }
}
