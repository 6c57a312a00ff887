using System.Buffers.Binary;
using System.IO.Compression;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Archives;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Contenedor de las ressources: cabecera <c>RSC7</c> (versión y flags de página) y después contenido comprimido con DEFLATE.
/// </summary>
public static class ResourceFile
{
  private const uint Magic = 0x37435352; // 'R','S','C','7'
  private const int HeaderSize = 16;

  /// <summary>
  /// Tope de lo que inflamos: sin tope, un archivo dañado puede forzar reservas enormes que agotan la RAM.
  /// </summary>
  public const int MaxInflatedSize = 1024 * 1024 * 1024;

  /// <summary>Empaqueta un contenido ya arreglado en una ressource (el proceso inverso).</summary>
  public static byte[] Write(ResourceHeader header, ReadOnlySpan<byte> content)
  {
    using MemoryStream output = new();
    Span<byte> fixedHeader = stackalloc byte[HeaderSize];
    BinaryPrimitives.WriteUInt32LittleEndian(fixedHeader, Magic);
    BinaryPrimitives.WriteInt32LittleEndian(fixedHeader[4..], header.Version);
    BinaryPrimitives.WriteUInt32LittleEndian(fixedHeader[8..], header.SystemFlags);
    BinaryPrimitives.WriteUInt32LittleEndian(fixedHeader[12..], header.GraphicsFlags);

    output.Write(fixedHeader);

    // leaveOpen keeps output alive; disposing the deflater first flushes its last block before
    // ToArray.
    using (DeflateStream deflate = new(output, CompressionLevel.SmallestSize, true))
      deflate.Write(content);

    return output.ToArray();
  }

  public static ResourceHeader ReadHeader(ReadOnlySpan<byte> file)
  {
    if (file.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(file) != Magic)
      throw new InvalidDataException("Ce fichier n'est pas une ressource RSC7 (fichier chiffré par FiveM ?).");

    return new(
        BinaryPrimitives.ReadInt32LittleEndian(file[4..]),
        BinaryPrimitives.ReadUInt32LittleEndian(file[8..]),
        BinaryPrimitives.ReadUInt32LittleEndian(file[12..]));
  }

  /// <summary>Taille en mémoire : la plus grande des deux pages.</summary>
  public static long MemorySize(ResourceHeader header)
    => Math.Max(ResourcePages.Size(header.SystemFlags), ResourcePages.Size(header.GraphicsFlags));

  /// <summary>Décompresse les pages principale et graphique.</summary>
  public static (ResourceHeader Header, byte[] Content) Read(ReadOnlySpan<byte> file)
  {
    ResourceHeader header = ReadHeader(file);
    // The declared page sizes only set the starting capacity; the real length is whatever
    // inflates.
    byte[] content = Inflate(file[HeaderSize..].ToArray(), ResourcePages.Size(header.SystemFlags) + ResourcePages.Size(header.GraphicsFlags));
    return (header, content);
  }

  internal static byte[] Inflate(byte[] data, int expectedLength)
  {
    using MemoryStream input = new(data, false);
    using DeflateStream deflate = new(input, CompressionMode.Decompress);
    using MemoryStream output = new(Math.Clamp(expectedLength, 0, 32 * 1024 * 1024));

    byte[] buffer = new byte[80 * 1024];
    int read;
    while ((read = deflate.Read(buffer)) > 0)
    {
      // Checked before each write, so output never grows beyond MaxInflatedSize even for a
      // compression bomb.
      if (output.Length + read > MaxInflatedSize)
        throw new InvalidDataException("Fichier trop grand une fois décompressé (fichier abîmé ?).");

      output.Write(buffer, 0, read);
    }

    // Returns the internal buffer without copying only when it is exactly full; otherwise a
    // trimmed copy.
    return output.Length == output.Capacity ? output.GetBuffer() : output.ToArray();
  }
}
