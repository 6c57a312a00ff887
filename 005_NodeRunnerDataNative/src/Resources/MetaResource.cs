/*
 * Read-only view over Meta bytes that resolves the structure info and block info tables once, then
 * gives loaders checked access into blocks. Loaders verify expected structure sizes with
 * RequireStructure. They follow array fields (a ulong pointer followed by a ushort count) with
 * ReadArray, ReadPointerArray and String, and read values with Float and Vector3. Every pointer
 * uses the block-plus-one / offset encoding and is checked against the block's length.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Lecture du format Meta depuis des pages de ressource : descriptions de structures.
/// </summary>
internal readonly ref struct MetaResource
{
    private const int RootBlockIndexOffset = 28;
    private const int StructureInfosPointerOffset = 32;
    private const int DataBlocksPointerOffset = 48;
    private const int StructureInfosCountOffset = 72;
    private const int DataBlocksCountOffset = 76;
    private const int HeaderSize = 112;
    private const int StructureInfoSize = 32;
    private const int DataBlockInfoSize = 16;
    /// <summary>
    /// Cached table positions and counts, so each lookup does not re-resolve the header pointers.
    /// </summary>
    private readonly int _structureInfosOffset;
    private readonly int _structureInfosCount;
    private readonly int _dataBlocksOffset;
    private readonly int _dataBlocksCount;
    public ResourceData Data { get; }

    public MetaResource(ReadOnlySpan<byte> data)
    {
        Data = new ResourceData(data, -1);
        if (Data.Length < HeaderSize)
        {
            throw new InvalidDataException("Fichier Meta trop court.");
        }

        _structureInfosCount = Data.UInt16(StructureInfosCountOffset);
        _dataBlocksCount = Data.UInt16(DataBlocksCountOffset);
        _structureInfosOffset = Data.ResolveArray(Data.UInt64(StructureInfosPointerOffset),
            _structureInfosCount, StructureInfoSize, "les structures");
        _dataBlocksOffset = Data.ResolveArray(Data.UInt64(DataBlocksPointerOffset),
            _dataBlocksCount, DataBlockInfoSize, "les blocs");
    }

    /// <summary>Bloc racine du document.</summary>
    public int RootBlock => (int)Data.UInt32(RootBlockIndexOffset) - 1;

    /// <summary>Hash de la structure d'un bloc.</summary>
    public uint BlockStructure(int block) => Data.UInt32(BlockInfo(block));
    /// <summary>
    /// The range check in BlockInfo covers every block accessor.
    /// </summary>
    public int BlockLength(int block) => (int)Data.UInt32(BlockInfo(block) + 4);

    public int BlockStart(int block)
    {
        var length = BlockLength(block);
        // Uses a length of at least 1 so an empty block still resolves to a position.
        return Data.ResolveArray(Data.UInt64(BlockInfo(block) + 8), Math.Max(length, 1), 1,
            $"le bloc {block + 1}");
    }

    /// <summary>Taille d'une structure telle que décrite (ou -1 si inconnue).</summary>
    public int StructureSize(uint structureHash)
    {
        // Linear search; the first description with the hash wins.
        for (var index = 0; index < _structureInfosCount; index++)
        {
            var position = _structureInfosOffset + index * StructureInfoSize;
            // Le hash de nom est le premier champ de la description de structure.
            if (Data.UInt32(position) == structureHash)
            {
                return (int)Data.UInt32(position + 24);
            }
        }

        return -1;
    }

    /// <summary>Vérifie la taille de structure attendue par le loader.</summary>
    public void RequireStructure(uint structureHash, int expectedSize, string what)
    {
        var size = StructureSize(structureHash);
        // A missing structure gives -1 and so fails any positive expected size.
        if (size != expectedSize)
        {
            throw new InvalidDataException(
                $"Structure {what} inattendue (taille {size}, attendue {expectedSize}).");
        }
    }

    /// <summary>
    /// Tableau décrit par son champ : position dans la ressource et nombre d'éléments.
    /// </summary>
    public (int Offset, int Count) ReadArray(int fieldOffset, int itemSize)
    {
        var pointer = Data.UInt64(fieldOffset);
        // Array field layout: ulong pointer, then a ushort count at +8.
        var count = Data.UInt16(fieldOffset + 8);
        // An empty or null array returns offset -1, which callers only use with a count of 0.
        if (count == 0 || pointer == 0UL)
        {
            return (-1, 0);
        }
        // Same decoding as MetaDocument.DecodePointer.
        var block = (int)(pointer & 0xFFF) - 1;
        var position = (int)((pointer >> 12) & 0xFFFFF);
        if (block < 0 || block >= _dataBlocksCount)
        {
            throw new InvalidDataException($"Pointeur Meta vers un bloc inexistant ({block + 1}).");
        }

        // Example: position 0x20, 4 items of 8 bytes need a block of at least 0x40 bytes.
        if (position + count * itemSize > BlockLength(block))
        {
            throw new InvalidDataException($"Tableau Meta hors de son bloc ({count} éléments).");
        }

        return (BlockStart(block) + position, count);
    }

    /// <summary>Tableau de pointeurs typés : position et structure décrivant la cible.</summary>
    public List<(int Offset, uint Structure)> ReadPointerArray(int fieldOffset)
    {
        var (offset, count) = ReadArray(fieldOffset, 8);
        var pointers = new List<(int, uint)>(count);
        for (var index = 0; index < count; index++)
        {
            var pointer = Data.UInt64(offset + index * 8);
            var block = (int)(pointer & 0xFFF) - 1;
            var position = (int)((pointer >> 12) & 0xFFFFF);
            // Null entries are skipped, so the list can be shorter than the array's count.
            if (block < 0)
            {
                continue;
            }

            // Only checks that the target starts inside its block; a block index past the table is
            // rejected by BlockInfo.
            if (position >= BlockLength(block))
            {
                throw new InvalidDataException($"Pointeur Meta hors de son bloc ({block + 1}).");
            }

            pointers.Add((BlockStart(block) + position, BlockStructure(block)));
        }

        return pointers;
    }

    public string String(int fieldOffset)
    {
        var (offset, count) = ReadArray(fieldOffset, 1);
        if (count == 0)
        {
            return "";
        }

        // Each byte becomes one char; reading stops at the first zero or after count bytes.
        var buffer = new char[count];
        var length = 0;
        for (; length < count; length++)
        {
            var value = Data.Byte(offset + length);
            if (value == 0)
            {
                break;
            }

            buffer[length] = (char)value;
        }
        return new string(buffer, 0, length);
    }

    public float Float(int offset) => BitConverter.UInt32BitsToSingle(Data.UInt32(offset));
    /// <summary>
    /// Three consecutive floats, 12 bytes.
    /// </summary>
    public Vector3 Vector3(int offset) => new(Float(offset), Float(offset + 4),
        Float(offset + 8));

    private int BlockInfo(int block)
    {
        if (block < 0 || block >= _dataBlocksCount)
        {
            throw new InvalidDataException($"Bloc Meta inexistant ({block + 1}).");
        }

        return _dataBlocksOffset + block * DataBlockInfoSize;
    }
}
