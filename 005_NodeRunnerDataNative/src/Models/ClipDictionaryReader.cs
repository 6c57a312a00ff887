/*
 * Decodes animation clips from a paged resource into AnimationClip objects keyed by name hash.
 * Read walks hash buckets of linked entries and passes each clip pointer to ReadClip, which
 * gathers one or more animation references. Each referenced animation is decoded only once by
 * ReadAnimation, through a cache keyed by pointer that all clips share. ReadAnimation splits the
 * frames into blocks, one per compressed sequence, and the nested Sequence struct unpacks each
 * sequence's channel table, bit-packed per-frame values and delta-coded curves into per-track
 * Vector4 frames.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Models;

/// <summary>
/// Lit un dictionnaire d'animations (fichier .ycd).
///
///   +40 : pointeur vers la liste des entrées de clip
///   +48 : nombre d'entrées
///   chaque entrée : +0 hash, +8 pointeur vers le clip, +16 pointeur vers l'entrée suivante.
/// Clip : +16 type (1 = une animation, 2 = plusieurs animations), +24 pointeur vers le nom du
/// clip, +80 animation (type 1) ou tableau de 24 octets / compte en +88 (type 2).
///
/// Animation (96 o) : +20 nombre de frames (uint16), +22 nombre de frames par séquence, +24 durée
/// (float), +64 pointeur vers la liste des séquences et +72 leur nombre (uint16), +80 pointeur vers
/// le tableau des pistes (4 octets : uint16 os, puis le type en +3) et +88 leur nombre.
/// </summary>
public sealed class ClipDictionaryReader : IAnimationReader
{
    private readonly IGameFileSystem _files;

    public ClipDictionaryReader(IGameFileSystem files) => _files = files;

    /// <summary>
    /// A missing file gives an empty dictionary, but a file that has no resource header throws. Any
    /// other exception raised while decoding is rewrapped as InvalidDataException, so callers only
    /// need to catch that one type.
    /// </summary>
    public IReadOnlyDictionary<uint, AnimationClip> ReadClips(string path)
    {
        var content = _files.ReadFile(path);
        if (content == null)
            return new Dictionary<uint, AnimationClip>();

        var header = _files.GetResourceHeader(path)
            ?? throw new InvalidDataException(path + " n'est pas une ressource.");
        try
        {
            return Read(content, header);
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            throw new InvalidDataException(e.Message, e);
        }
    }

    public static Dictionary<uint, AnimationClip> Read(ReadOnlySpan<byte> data, ResourceHeader header)
    {
        var res = new ResourceData(data, ResourcePages.Size(header.SystemFlags));
        var clips = new Dictionary<uint, AnimationClip>();
        // All clips in the file share this cache, keyed by the stored animation pointer, so an
        // animation that several clips reference is decoded once.
        var animations = new Dictionary<ulong, AnimationData>();

        var count = res.UInt16(0x30);
        // The table at 0x28 holds one 8-byte head pointer per bucket. Each bucket is a singly
        // linked chain of 32-byte entries.
        var entries = res.ResolveArray(res.UInt64(0x28), count, 8, "clips");
        for (var e = 0; e < count; e++)
        {
            var pointer = res.UInt64(entries + e * 8);
            // The step cap ends a chain after 65536 entries, even when its links loop back on
            // themselves.
            for (var steps = 0; pointer != 0 && steps < 0x10000; steps++)
            {
                var entry = res.ResolveArray(pointer, 1, 32, "entrée de clip");
                var hash = res.UInt32(entry + 0x00);
                var clip = ReadClip(res, res.UInt64(entry + 0x08), hash, animations);
                if (clip != null)
                    clips.TryAdd(hash, clip);
                pointer = res.UInt64(entry + 0x10);
            }
        }
        return clips;
    }

    private static AnimationClip? ReadClip(ResourceData res, ulong pointer, uint hash,
        Dictionary<ulong, AnimationData> animations)
    {
        if (pointer == 0)
            return null;
        var view = res.ResolveArray(pointer, 1, 0x70, "clip");
        var name = res.Text(res.UInt64(view + 0x18), "nom du clip");

        var type = res.UInt32(view + 0x10);
        var refs = new List<(ulong Pointer, float Start, float End, float Rate)>();
        // Type 1 inlines one reference: the animation pointer at 0x50, then start, end and rate.
        // Type 2 points at 0x50 to 24-byte records, counted by a uint16 at 0x58, each with start,
        // end and rate at +0, +4 and +8 and the pointer at +0x10. Any other type yields no clip.
        switch (type)
        {
            case 1:
                refs.Add((res.UInt64(view + 0x50), F32(res, view + 0x58), F32(res, view + 0x5C), F32(res, view + 0x60)));
                break;
            case 2:
                {
                    var animCount = res.UInt16(view + 0x58);
                    var list = res.ResolveArray(res.UInt64(view + 0x50), animCount, 0x18, "animations du clip");
                    for (var i = 0; i < animCount; i++)
                    {
                        var item = list + i * 0x18;
                        refs.Add((res.UInt64(item + 0x10), F32(res, item + 0x0), F32(res, item + 0x4), F32(res, item + 0x8)));
                    }
                    break;
                }
            default:
                return null;
        }

        var parts = new List<ClipPart>();
        foreach (var (animPointer, start, end, rate) in refs)
        {
            // Null pointers are skipped. Failed decodes are also cached as null, so a bad
            // animation is read once and then ignored for every clip that uses it.
            if (animPointer == 0)
                continue;
            if (!animations.TryGetValue(animPointer, out var animation))
                animations[animPointer] = animation = ReadAnimation(res, animPointer);
            if (animation != null)
                parts.Add(new ClipPart(animation, start, end, rate));
        }
        if (parts.Count == 0)
            return null;

        return new AnimationClip { NameHash = hash, Name = name, Parts = parts };
    }

    private static AnimationData? ReadAnimation(ResourceData res, ulong pointer)
    {
        var view = res.ResolveArray(pointer, 1, 96, "animation");
        var frameCount = res.UInt16(view + 0x14);
        var maxParts = res.UInt16(view + 0x16);
        var duration = F32(res, view + 0x18);
        var sequenceCount = res.UInt16(view + 0x48);
        var trackCount = res.UInt16(view + 0x58);
        // If any count is zero, nothing can be placed, so the animation counts as absent instead
        // of producing empty tracks.
        if (frameCount == 0 || maxParts == 0 || sequenceCount == 0 || trackCount == 0)
            return null;

        var sequences = res.ResolveArray(res.UInt64(view + 0x40), sequenceCount, 8, "séquences de l'animation");
        var drivers = res.ResolveArray(res.UInt64(view + 0x50), trackCount, 4, "pistes de l'animation");

        var frames = new Vector4[trackCount][];
        for (var t = 0; t < trackCount; t++)
            frames[t] = new Vector4[frameCount];

        // Sequence i starts at frame i * maxParts. For example, with 70 frames and 30 frames per
        // sequence, the sequences cover frames 0-29, 30-59 and 60-69, and the break ignores any
        // later sequence.
        for (var i = 0; i < sequenceCount; i++)
        {
            var offset = i * maxParts;
            if (offset >= frameCount)
                break;
            var sequencePointer = res.UInt64(sequences + i * 8);
            if (sequencePointer == 0)
                continue;
            // A sequence starts with a 32-byte header: data size at +4, frame offset at +12, frame
            // count at +22, frame length at +24 and chunk size byte at +30. The range is then
            // resolved again at full length, and the body after the header is sliced out.
            var seq = res.ResolveArray(sequencePointer, 1, 32, "séquence");
            var dataSize = (int)res.UInt32(seq + 4);
            var sequence = new Sequence(
                res.Bytes(res.ResolveArray(sequencePointer, 1, 32 + dataSize, "séquence"), 32 + dataSize).Slice(32),
                (int)res.UInt32(seq + 12), res.UInt16(seq + 22), res.UInt16(seq + 24), res.Byte(seq + 30));
            var decoded = sequence.Decode(trackCount);
            for (var t = 0; t < trackCount; t++)
            {
                var track = decoded[t];
                if (track == null || track.Length == 0)
                    continue;
                // A track shorter than its block is stretched by repeating its last value. For
                // example, a length-1 track fills all 30 frames of a block, but only the 10 left
                // in the last block of a 70-frame animation.
                var available = Math.Min(Math.Max(track.Length, maxParts), frameCount - offset);
                for (var j = 0; j < available; j++)
                    frames[t][offset + j] = track[Math.Min(j, track.Length - 1)];
            }
        }

        var tracks = new AnimationTrack[trackCount];
        for (var t = 0; t < trackCount; t++)
        {
            // Driver records are 4 bytes: a uint16 bone tag at +0 and a kind byte at +3. Any
            // frames that no sequence filled stay as zero vectors.
            tracks[t] = new AnimationTrack
            {
                BoneTag = res.UInt16(drivers + t * 4),
                Kind = res.Byte(drivers + t * 4 + 3),
                Frames = frames[t],
            };
        }
        return new AnimationData { FrameCount = frameCount, Duration = duration, Tracks = tracks };
    }

    private static float F32(ResourceData res, int offset) =>
        BitConverter.UInt32BitsToSingle(res.UInt32(offset));

    // ------------------------------------------------------------------
    // Table des canaux d'une séquence.
    // ------------------------------------------------------------------
    private enum ChannelType
    {
        /// <summary>
        /// Member order is the on-disk order: Decode casts the loop index 0 to 8 directly to this
        /// type, so reordering or inserting members breaks parsing.
        /// </summary>
        StaticQuaternion,
        StaticVector3,
        StaticFloat,
        RawFloat,
        QuantizeFloat,
        IndirectQuantizeFloat,
        LinearFloat,
        CachedQuaternion1,
        CachedQuaternion2,
    }

    /// <summary>La table de canaux d'une séquence en cours de lecture.</summary>
    private readonly ref struct Sequence(
        ReadOnlySpan<byte> data, int frameOffset, int frameCount, int frameLength, int chunkSize)
    {
        /// <summary>
        /// Track and Slot come from one tagged uint16: the track index is in the upper bits and the
        /// component slot (0-3) in the low two bits. Static holds constants, Table holds the
        /// dequantized lookup and Values holds one float per frame.
        /// </summary>
        private sealed class Channel
        {
            public ChannelType Type;
            public int Track, Slot;
            public int Bits;
            public float Quantum, Offset;
            public Vector4 Static;
            public float[]? Table;
            public float[]? Values;
        }

        /// <summary>
        /// The span begins right after the 32-byte sequence header. Frame records begin at byte
        /// _frameOffset, and each is _frameLength bytes long.
        /// </summary>
        private readonly int _frameOffset = frameOffset, _frameCount = frameCount;
        private readonly int _frameLength = frameLength, _chunkSize = chunkSize;
        private readonly ReadOnlySpan<byte> _data = data;

        public Vector4[][] Decode(int trackCount)
        {
            // The channel table comes after the frame records: nine uint16 counts, one per
            // ChannelType, followed by the tags at +18. Parameters are read separately, in order,
            // from the start of the span through scanOffset.
            var pointer = _frameOffset + _frameLength * _frameCount;
            var scan = pointer + 18;
            var scanOffset = 0;
            var channels = new List<Channel>();

            // Les canaux sont regroupés par type, dans l'ordre du ChannelType.
            for (var type = 0; type < 9; type++)
            {
                var count = U16(pointer + type * 2);
                for (var j = 0; j < count; j++)
                {
                    var tagged = U16(scan);
                    scan += 2;
                    var channel = new Channel { Type = (ChannelType)type, Track = tagged >> 2, Slot = tagged & 3 };
                    scanOffset = ReadParameters(channel, scanOffset);
                    channels.Add(channel);
                }
                // Each type's tag list is padded to a multiple of four tags. For example, 5 tags
                // are followed by 3 unused ones (6 bytes), while 0 or 4 tags get no padding.
                scan += (4 - count % 4) % 4 * 2;
            }

            for (var frame = 0; frame < _frameCount; frame++)
            {
                // Within a frame record, channels appear in table order. Only raw, quantized and
                // indirect channels use bits here.
                var bit = (_frameOffset + (long)_frameLength * frame) * 8;
                foreach (var channel in channels)
                {
                    switch (channel.Type)
                    {
                        case ChannelType.RawFloat:
                            channel.Values![frame] = BitConverter.UInt32BitsToSingle(Bits(bit, 32));
                            bit += 32;
                            break;
                        case ChannelType.QuantizeFloat:
                            // For example, 8 bits with raw value 200, quantum 0.01 and offset -1
                            // give 1.0.
                            channel.Values![frame] = Bits(bit, channel.Bits) * channel.Quantum + channel.Offset;
                            bit += channel.Bits;
                            break;
                        case ChannelType.IndirectQuantizeFloat:
                            {
                                var index = Bits(bit, channel.Bits);
                                var table = channel.Table!;
                                // The index is clamped to the last table entry. An empty table
                                // falls back to the channel offset.
                                channel.Values![frame] = table.Length == 0
                                    ? channel.Offset
                                    : table[(int)Math.Min(index, (uint)(table.Length - 1))];
                                bit += channel.Bits;
                                break;
                            }
                    }
                }
            }

            var result = new Vector4[trackCount][];
            // Channels whose track index is trackCount or higher are discarded. Tracks with no
            // channels stay null, and ReadAnimation skips them.
            foreach (var group in channels.GroupBy(c => c.Track))
            {
                if (group.Key >= trackCount)
                    continue;
                result[group.Key] = Combine(group.OrderBy(c => c.Slot).ToList());
            }
            return result;
        }

        /// <summary>Assemble les canaux d'un os (quaternion, vecteur ou valeurs isolées).</summary>
        private Vector4[] Combine(List<Channel> channels)
        {
            var frames = new Vector4[_frameCount];
            // CachedQuaternion2 channels carry no values and are removed. The slot of the first
            // CachedQuaternion1 channel marks which quaternion component was left out and must be
            // rebuilt.
            channels.RemoveAll(c => c.Type == ChannelType.CachedQuaternion2);
            var first = channels.Find(c => c.Type == ChannelType.CachedQuaternion1);
            Span<float> components = stackalloc float[4];
            for (var frame = 0; frame < _frameCount; frame++)
            {
                components.Clear();
                var n = 0;
                foreach (var channel in channels)
                {
                    // Components are filled in slot order, up to four. A static quaternion
                    // supplies four at once and a static vector three; every other channel
                    // supplies one per frame, and StaticFloat supplies its constant.
                    if (channel == first || n >= 4)
                        continue;
                    switch (channel.Type)
                    {
                        case ChannelType.StaticQuaternion:
                        case ChannelType.StaticVector3:
                            var count = channel.Type == ChannelType.StaticQuaternion ? 4 : 3;
                            for (var j = 0; j < count && n < 4; j++)
                                components[n++] = channel.Static[j];
                            break;
                        default:
                            components[n++] = channel.Values?[frame] ?? channel.Static.X;
                            break;
                    }
                }
                if (first != null)
                {
                    // Quaternion compressé sur trois composantes : le composant mis en cache est
                    // déduit de la normalité du quaternion (valeur absolue).
                    var restored = MathF.Sqrt(Math.Max(1.0f - (components[0] * components[0] + components[1] * components[1] + components[2] * components[2]), 0.0f));
                    // The collected components shift up to open a gap at the cached slot. For
                    // example, slot 1 turns [a, b, c, 0] into [a, r, b, c], where r is the
                    // restored value.
                    var slot = first.Slot;
                    for (var k = 3; k > slot; k--)
                        components[k] = components[k - 1];
                    components[slot] = restored;
                }
                frames[frame] = new Vector4(components[0], components[1], components[2], components[3]);
            }
            return frames;
        }

        /// <summary>Lit les paramètres d'un canal et place le curseur de lecture des valeurs.</summary>
        private int ReadParameters(Channel channel, int position)
        {
            // Returns the position just past this channel's parameters, which is where the next
            // channel's parameters start.
            switch (channel.Type)
            {
                case ChannelType.StaticQuaternion:
                    var xyz = new Vector3(F(position), F(position + 4), F(position + 8));
                    // Only x, y and z are stored. w is rebuilt as sqrt(1 - |xyz|²), clamped at
                    // zero to absorb rounding.
                    channel.Static = new Vector4(xyz, MathF.Sqrt(Math.Max(1.0f - xyz.LengthSquared(), 0.0f)));
                    return position + 12;
                case ChannelType.StaticVector3:
                    channel.Static = new Vector4(F(position), F(position + 4), F(position + 8), 0);
                    return position + 12;
                case ChannelType.StaticFloat:
                    channel.Static = new Vector4(F(position), 0, 0, 0);
                    return position + 4;
                case ChannelType.RawFloat:
                    channel.Values = new float[_frameCount];
                    return position;
                case ChannelType.QuantizeFloat:
                    channel.Bits = I32(position);
                    channel.Quantum = F(position + 4);
                    channel.Offset = F(position + 8);
                    channel.Values = new float[_frameCount];
                    return position + 12;
                case ChannelType.IndirectQuantizeFloat:
                    channel.Bits = I32(position);
                    // The entry count is capped by what fits in the table and by 2^bits, with bits
                    // capped at 24. For example, 3 words of 8-bit entries give 12 entries, cut to
                    // 8 when bits is 3. The return value skips the 20 fixed bytes plus the table,
                    // which is measured in words.
                    var indexBits = I32(position + 4);
                    var tableSize = I32(position + 8);
                    channel.Quantum = F(position + 12);
                    channel.Offset = F(position + 16);
                    var entries = indexBits <= 0 ? 0 : (int)Math.Min(tableSize * 32L / indexBits, 1 << Math.Min(channel.Bits, 24));
                    channel.Table = new float[entries];
                    var tablePosition = (position + 20) * 8L;
                    for (var i = 0; i < entries; i++)
                    {
                        channel.Table[i] = Bits(tablePosition, indexBits) * channel.Quantum + channel.Offset;
                        tablePosition += indexBits;
                    }
                    channel.Values = new float[_frameCount];
                    return position + 20 + tableSize * 4;
                case ChannelType.LinearFloat:
                    {
                        // totalSize counts the whole channel block in 4-byte words from its first
                        // parameter.
                        var totalSize = I32(position);
                        var counts = I32(position + 4);
                        channel.Values = Linear(position, counts, F(position + 8), F(position + 12));
                        return position + totalSize * 4;
                    }
                default:
                    return position;
            }
        }

        /// <summary>Décode un canal linéaire (golomb + bits significatifs).</summary>
        private float[] Linear(int position, int counts, float quantum, float offset)
        {
            // counts packs three bit widths. The low byte is the width of each chunk's start
            // offset in the delta stream, the next byte the width of each chunk's first value, and
            // the third byte the width of each delta's low bits.
            var lengthBits = counts & 0xFF;
            var chunkBits = (counts >> 8) & 0xFF;
            var bitsBits = (counts >> 16) & 0xFF;
            var values = new float[_frameCount];
            var chunk = _chunkSize == 0 ? 64 : _chunkSize;
            var chunkCount = (_frameCount + chunk - 1) / chunk;
            // The bit layout starts at byte position + 16: first the chunk offsets, then the chunk
            // first values, then the delta stream that the offsets point into. A chunk size of
            // zero means 64 frames per chunk.
            var inChunk = (position + 16) * 8L;
            var inBits = inChunk + chunkCount * (long)(lengthBits + chunkBits);
            var availableBits = _data.Length * 8L;
            for (var c = 0; c < chunkCount; c++)
            {
                var firstBits = inBits + Bits(inChunk + c * (long)lengthBits, lengthBits);
                var firstValue = (int)Bits(inChunk + chunkCount * (long)lengthBits + c * (long)chunkBits, chunkBits);
                var accumulated = 0;
                for (var j = 0; j < chunk; j++)
                {
                    var index = c * chunk + j;
                    if (index >= _frameCount)
                        break;
                    // Each delta is added to a running step, and the step is added to the value.
                    // For example, first value 10 followed by deltas +1 and 0 gives 10, 11, 12.
                    // The last frame of a chunk reads no delta.
                    values[index] = firstValue * quantum + offset;
                    if (j + 1 >= chunk)
                        break;
                    var significant = (int)Bits(firstBits, bitsBits);
                    firstBits += bitsBits;

                    // golomb : le quotient en unaire, le reste en binaire.
                    var quotient = 0;
                    // The zero run stops at the end of the data, so a stream without a terminating
                    // 1 bit cannot loop forever.
                    while (firstBits < availableBits && Bits(firstBits, 1) == 0)
                    {
                        firstBits++;
                        quotient++;
                    }
                    firstBits++;
                    // For example, low bits 01 with quotient 1 give 1 | 1 << 2 = 5.
                    significant |= quotient << bitsBits;

                    // signe
                    if (significant != 0)
                    {
                        // A sign bit follows only nonzero deltas, and a 1 means negative.
                        if (Bits(firstBits, 1) == 1)
                            significant = -significant;
                        firstBits++;
                    }
                    accumulated += significant;
                    firstValue += accumulated;
                }
            }
            return values;
        }

        /// <summary>Lecture des bits, bit de poids faible en premier.</summary>
        private uint Bits(long bit, int n)
        {
            // Bits past the end of the data read as zero. Five bytes are gathered so that a value
            // of up to 32 bits, starting at any bit offset within its first byte, still fits after
            // the shift.
            if (n <= 0 || bit < 0)
                return 0;
            var index = (int)(bit >> 3);
            ulong value = 0;
            for (var i = 0; i < 5 && index + i < _data.Length; i++)
                value |= (ulong)_data[index + i] << (8 * i);
            value >>= (int)(bit & 7);
            return (uint)((long)value & (n >= 32 ? 0xFFFFFFFFL : (1L << n) - 1));
        }

        private int U16(int offset)
        {
            if (offset + 2 > _data.Length)
                throw new InvalidDataException("Séquence d'animation tronquée.");
            return BinaryPrimitives.ReadUInt16LittleEndian(_data[offset..]);
        }

        private int I32(int offset)
        {
            if (offset + 4 > _data.Length)
                throw new InvalidDataException("Séquence d'animation tronquée.");
            return BinaryPrimitives.ReadInt32LittleEndian(_data[offset..]);
        }

        private float F(int offset) => BitConverter.Int32BitsToSingle(I32(offset));
    }
}
