#pragma warning disable IDE0072
using System.Buffers.Binary;
using System.Text;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Lector little-endian del contenido descomprimido de una ressource; resuelve sus punteros
/// de los segmentos sistema y gráfico.
/// </summary>
internal readonly ref struct ResourceData(ReadOnlySpan<byte> data, int graphicsStart = -1)
{
  private const ulong SystemBase = 0x50000000;   // segmento 5
  private const ulong GraphicsBase = 0x60000000; // segmento 6
  private const ulong SegmentMask = 0xF0000000;

  private readonly ReadOnlySpan<byte> _data = data;
  private readonly int _graphicsStart = graphicsStart;

  public bool Enhanced { get; init; }

  public int Length => _data.Length;

  public byte Byte(int offset) => Slice(offset, 1)[0];

  public ushort UInt16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(Slice(offset, 2));

  public short Int16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(Slice(offset, 2));

  public uint UInt32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(Slice(offset, 4));

  public ulong UInt64(int offset) => BinaryPrimitives.ReadUInt64LittleEndian(Slice(offset, 8));

  public ReadOnlySpan<byte> Bytes(int offset, int length) => Slice(offset, length);

  /// <summary>El texto cuya dirección es <paramref name="pointer"/>; null si el puntero es nulo.</summary>
  public string Text(ulong pointer, string what)
  {
    if (pointer == 0)
      return null;

    int start = ResolveArray(pointer, 1, 1, what);
    // The search runs to the end of the whole buffer, so a string may extend past the one byte
    // checked by ResolveArray.
    int end = _data[start..].IndexOf((byte)0);
    if (end < 0)
      throw new InvalidDataException($"{what} : texte sans fin.");

    return Encoding.ASCII.GetString(_data.Slice(start, end));
  }

  /// <summary>
  /// Desplazamiento en el archivo del bloque apuntado por <paramref name="pointer"/>, que
  /// debe contener <paramref name="count"/> elementos de tamaño <paramref name="itemSize"/>.
  /// </summary>
  public int ResolveArray(ulong pointer, long count, int itemSize, string what)
  {
    // An empty array resolves to -1 without checking the pointer, so a null pointer with zero
    // count is accepted.
    if (count == 0)
      return -1;

    (ulong Base, long Start) segment = (pointer & SegmentMask) switch
    {
      SystemBase => (SystemBase, (long)(pointer - SystemBase)),
      GraphicsBase when _graphicsStart >= 0 => (GraphicsBase, _graphicsStart + (long)(pointer - GraphicsBase)),
      _ => throw new InvalidDataException($"Pointeur invalide pour {what} : 0x{pointer:X}."),
    };
    long start = segment.Start;

    // Computed in long so a large count times itemSize cannot overflow before the bounds check.
    long end = start + (count * itemSize);
    if (start < 0 || end > _data.Length)
      throw new InvalidDataException($"{what} dépasse la fin du fichier ({count} éléments à 0x{start:X}).");

    return (int)start;
  }

  private ReadOnlySpan<byte> Slice(int offset, int length)
  {
    // Every typed read goes through this check, so corrupt offsets throw InvalidDataException
    // rather than reading out of range.
    if (offset < 0 || offset + length > _data.Length)
      throw new InvalidDataException($"Lecture hors du fichier à la position 0x{offset:X}.");

    return _data.Slice(offset, length);
  }
}
