#pragma warning disable IDE0072
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using System.Text;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Construit un fichier de ressource : arrange des blocs sur des pages, relocalise les pointeurs,
/// puis compresse.
/// </summary>
internal sealed class ResourceBuilder
{
  /// <summary>
  /// Addresses are the segment base plus the block's byte position within its segment, so the high
  /// nibble of a pointer tells the reader which segment it targets.
  /// </summary>
  public const ulong SystemBase = 0x50000000;   // segment 5, corps
  public const ulong GraphicsBase = 0x60000000; // segment 6, graphique
  private const int MinPageSize = 0x2000;       // 8 Ko
  private const int MaxUnitSize = 0x1000000;    // 16 Mo
  /// <summary>
  /// Layout doubles the page size until units fit in this count; with 16 MB units, 2047 units is
  /// the ceiling on segment size.
  /// </summary>
  private const int MaxUnits = 0x7FF;           // le flag de taille de page compte les unités sur 11 bits
  /// <summary>
  /// Kept free on every page during system layout; the pointer-table block starts at this size and
  /// only grows.
  /// </summary>
  private const int PageMargin = 0x10;

  private readonly List<Block> _blocks = [];

  /// <summary>Ajoute un bloc ; il sera arrangé sur une page au moment du <see cref="Build"/>.</summary>
  public Block Add(int size, bool graphics = false)
    => Add(new byte[size], graphics);

  /// <summary>Ajoute un bloc. <paramref name="graphics"/> le met dans le segment graphique.</summary>
  public Block Add(byte[] data, bool graphics = false)
  {
    Block block = new(data, graphics);
    _blocks.Add(block);
    return block;
  }

  /// <summary>
  /// Un bloc dont le contenu dépend de son adresse une fois placé : les pointeurs d'une table embarquent
  /// l'adresse des blocs auxquels ils pointent, qui ne peut être connue qu'après l'arrangement. Le corps
  /// est produit au <see cref="Build"/>, d'après l'adresse qu'a le bloc dans le fichier de la ressource.
  /// </summary>
  public Block AddRelocated(int size, Func<ulong, byte[]> build)
  {
    Block block = Add(size);
    block.Relocate = build;
    return block;
  }

  /// <summary>Ajoute un texte terminé par un zéro et renvoie son bloc.</summary>
  public Block String(string text)
  {
    byte[] bytes = new byte[Encoding.ASCII.GetByteCount(text) + 1];
    Encoding.ASCII.GetBytes(text.AsSpan(), bytes);
    return Add(bytes);
  }

  /// <summary>Inscrit dans <paramref name="from"/>, a l'octet <paramref name="at"/>, l'adresse de <paramref name="to"/>.</summary>
  public void Pointer(Block from, int at, Block to, int offset = 0)
  {
    if (to != null)
      from.Pointers.Add((at, to, offset));
  }

  /// <summary>
  /// Les quatre bits hauts de <paramref name="version"/> vont dans les flags du segment système,
  /// les quatre bits bas dans ceux du segment graphique.
  /// </summary>
  public byte[] Build(int version)
  {
    // The first non-graphics block added becomes the root and is always placed first, at system
    // offset 0.
    Block root = _blocks.FirstOrDefault((b) => !b.Graphics)
                ?? throw new InvalidOperationException("Ressource sans bloc racine.");

    List<Block> system = _blocks.Where((b) => !b.Graphics).ToList();
    List<Block> graphics = _blocks.Where((b) => b.Graphics).ToList();

    // Un bloc supplémentaire porte le nombre d'entrées des tables de tailles de page ; le bloc racine
    // pointe vers lui à l'octet 8, une fois la disposition des blocs connue.
    Block pointers = new(new byte[PageMargin], false);
    // Added only to the local list, so it takes part in layout but is never added to _blocks; it
    // is appended explicitly when writing.
    system.Add(pointers);

    (int SystemPageSize, int SystemPages) system_layout;
    (int GraphicsPageSize, int GraphicsPages) graphics_layout;
    // Growing the pointer table can push blocks onto more pages, which can grow the table again;
    // the loop ends once the header fits.
    while (true)
    {
      system_layout = Layout(system, root, PageMargin);
      graphics_layout = graphics.Count == 0 ? (0, 0) : Layout(graphics, null, 0);

      // Eight bytes per table entry after the 16-byte margin; e.g. 5 system and 3 graphics entries
      // need 16 + 64 = 80 bytes.
      int header = PageMargin + 8 * (Chunks(system_layout) + Chunks(graphics_layout));
      if (header <= pointers.Data.Length)
        break;
      // La table des tailles de page occupe désormais davantage d'octets que la
      // marge prévue. Décaler l'arrangement des blocs à chaque page l'augmenterait
      // encore : plusieurs passes peuvent donc être nécessaires avant de stabiliser
      // cet aménagement du fichier.
      pointers.Data = new byte[header];
    }

    pointers.U8(8, Chunks(system_layout));
    pointers.U8(9, Chunks(graphics_layout));
    // Recorded only now, so the pointer exists only after the layout loop has settled the table
    // size.
    Pointer(root, 8, pointers);

    int graphicsStart = system_layout.SystemPageSize * system_layout.SystemPages;
    byte[] file = new byte[graphicsStart + graphics_layout.GraphicsPageSize * graphics_layout.GraphicsPages];

    // Relocation runs after all positions are final, since a relocated body may embed any block's
    // address.
    foreach (Block block in _blocks.Append(pointers))
    {
      ulong address = Address(block);
      if (block.Relocate != null)
      {
        byte[] data = block.Relocate(address);
        // The layout reserved the original size; a longer body would overwrite its neighbour.
        if (data.Length != block.Data.Length)
          throw new InvalidOperationException("La taille d'un bloc a changé une fois placé.");
        block.Data = data;
      }

      foreach ((int at, Block to, int offset) in block.Pointers)
        block.U64(at, Address(to) + (ulong)offset);
      block.Data.CopyTo(file.AsSpan((block.Graphics ? graphicsStart : 0) + block.Position));
    }

    // The version's high nibble goes in the top four bits of the system flags, its low nibble in
    // the graphics flags.
    uint systemFlags = ((uint)((version >> 4) & 0xF) << 28) | Flags(system_layout);
    // An empty graphics segment keeps only the version bits, with no page bits.
    uint graphicsFlags = ((uint)(version & 0xF) << 28) | (graphics_layout.GraphicsPages == 0 ? 0 : Flags(graphics_layout));

    return ResourceFile.Write(new ResourceHeader(version, systemFlags, graphicsFlags), file);
  }

  private static ulong Address(Block block)
    => (block.Graphics ? GraphicsBase : SystemBase) + (ulong)block.Position;

  /// <summary>
  /// Plus petite taille de page (puissance de deux, à partir de 8 Ko) où tous les blocs
  /// tiennent et où le nombre d'unités reste représentable (<c>2047</c> au plus).
  /// </summary>
  private static (int PageSize, int Pages) Layout(List<Block> blocks, Block root, int margin)
  {
    // The page must hold the largest block plus the margin, otherwise that block could never be
    // placed.
    int longest = blocks.Max((b) => b.Data.Length) + margin;
    int pageSize = MinPageSize;
    while (pageSize < longest)
      pageSize *= 2;

    // Largest first makes first-fit fill pages more tightly; the root is then forced to the front
    // so it lands at offset 0 of page 0.
    List<Block> placing = blocks.Where((b) => b != root).OrderByDescending((b) => b.Data.Length).ToList();
    if (root != null)
      placing.Insert(0, root);

    while (true)
    {
      // Octets déjà occupés sur chaque page.
      List<int> fill = [];

      foreach (Block block in placing)
      {
        // Rounded up to 16, e.g. 17 bytes take 32, so every following block starts 16-aligned.
        int size = (block.Data.Length + 15) & ~15; // aligné sur 16
        // First fit: the earliest page with room for the block plus the margin; otherwise a new
        // page is opened.
        int page = fill.FindIndex((used) => pageSize - used >= size + margin);
        if (page < 0)
        {
          page = fill.Count;
          fill.Add(0);
        }

        block.Position = page * pageSize + fill[page];
        fill[page] += size;
      }

      // Too many units at this page size means retrying with pages twice as large, which needs
      // fewer pages.
      if (Units((pageSize, fill.Count)) <= MaxUnits)
        return (pageSize, fill.Count);

      pageSize *= 2;
      // Past 256 MB pages the layout is abandoned rather than doubling forever.
      if (pageSize > 0x10000000)
        throw new InvalidDataException("Ressource trop grande.");
    }
  }

  private static int UnitSize((int PageSize, int Pages) pages)
    => Math.Min(pages.PageSize, MaxUnitSize);

  private static int Units((int PageSize, int Pages) pages)
    => pages.Pages * (pages.PageSize / UnitSize(pages));

  private static uint Flags((int PageSize, int Pages) pages)
    => MetaDocument.PageFlags(Units(pages), UnitSize(pages));

  /// <summary>Nombre d'entrées de la table des tailles de page d'un segment.</summary>
  private static int Chunks((int PageSize, int Pages) pages)
  {
    if (pages.Pages == 0)
      return 0;

    int units = Units(pages);
    // One entry per full group of 16 units plus one per set bit of the remainder; e.g. 37 units
    // give 2 + 3 = 5 entries.
    return (units >> 4) + System.Numerics.BitOperations.PopCount((uint)(units & 15));
  }

  /// <summary>Un bloc à arranger sur une page.</summary>
  internal sealed class Block
  {
    public readonly bool Graphics;
    internal readonly List<(int At, Block To, int Offset)> Pointers = [];
    internal int Position;
    internal Func<ulong, byte[]> Relocate;

    internal Block(byte[] data, bool graphics)
    {
      Data = data;
      Graphics = graphics;
    }

    public byte[] Data;

    /// <summary>
    /// Writers are little-endian and throw if the offset runs past Data.
    /// </summary>
    public void U8(int o, int v) => Data[o] = (byte)v;

    public void U16(int o, int v) => BinaryPrimitives.WriteUInt16LittleEndian(Data.AsSpan(o), (ushort)v);

    public void U32(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Data.AsSpan(o), v);

    public void U64(int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Data.AsSpan(o), v);

    public void F32(int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(Data.AsSpan(o), v);

    public void Vec3(int o, Vector3 v)
    {
      F32(o, v.X);
      F32(o + 4, v.Y);
      F32(o + 8, v.Z);
    }

    public void Vec4(int o, Vector4 v)
    {
      F32(o, v.X);
      F32(o + 4, v.Y);
      F32(o + 8, v.Z);
      F32(o + 12, v.W);
    }
  }
}
