/*
 * Parses an RBF byte stream into a tree of RbfElement nodes, reading little-endian records one
 * after another after the 4-byte magic. Each record starts with a name index, and an index equal
 * to the number of names read so far defines a new name inline. Type 0x00 opens an element that
 * becomes current while the previous one is pushed on a stack. A 0xFF 0xFF pair closes the current
 * element, and 0xFD 0xFF attaches raw bytes to it. Other types add a leaf child holding a bool,
 * uint, float, Vector3 or string.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace NodeRunner.Data.Native.Resources;

/// <summary>Rockstar Binary File.</summary>
internal static class RbfDocument
{
    public const uint Magic = 0x3046_4252; // RBF0

    public static bool IsRbf(ReadOnlySpan<byte> data)
        => data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) == Magic;

    public static RbfElement Parse(ReadOnlySpan<byte> data)
    {
        if (!IsRbf(data))
        {
            throw new InvalidDataException("Ce n'est pas un fichier RBF.");
        }

        List<string> names = [];
        Stack<RbfElement> stack = [];
        RbfElement? root = null;
        int position = 4;
        // Running out of data before the outermost element closes throws after the loop.
        while (position < data.Length)
        {
            byte id = ReadByte(data, ref position);
            if (id == 0xFF)
            {
                Expect(ReadByte(data, ref position), 0xFF);
                if (root is null)
                {
                    throw new InvalidDataException("RBF : fermeture sans élément ouvert.");
                }

                // Closing with an empty stack means the outermost element is done; any bytes after
                // it are ignored.
                if (stack.Count == 0)
                {
                    return root;
                }

                root = stack.Pop();
                continue;
            }

            if (id == 0xFD)
            {
                // The byte payload replaces any bytes already set on the current element.
                Expect(ReadByte(data, ref position), 0xFF);
                int length = ReadInt32(data, ref position);
                ReadOnlySpan<byte> bytes = ReadBytes(data, ref position, length);
                (root ?? throw new InvalidDataException("RBF : données hors élément."))
                    .Bytes = bytes.ToArray();
                continue;
            }

            // The type byte comes before any inline name definition, so the layout is index, type,
            // then the name length and text.
            byte type = ReadByte(data, ref position);
            // With no names read yet, index 0 defines name 0 and a later index 0 reuses it. Index
            // 2 while only one name exists throws.
            if (id == names.Count)
            {
                int count = ReadInt16(data, ref position);
                names.Add(Encoding.ASCII.GetString(ReadBytes(data, ref position, count)));
            }
            else if (id > names.Count)
            {
                throw new InvalidDataException($"RBF : nom inconnu (index {id}).");
            }

            RbfElement element = new(names[id]);
            switch (type)
            {
                case 0x00:
                    // The six bytes after an open marker are skipped without being read.
                    position += 6;
                    if (root is not null)
                    {
                        root.Children.Add(element);
                        stack.Push(root);
                    }

                    root = element;
                    continue;

                case 0x10:
                    element.Value = BinaryPrimitives.ReadUInt32LittleEndian(ReadBytes(data, ref position, 4));
                    break;

                // Boolean records carry no payload bytes.
                case 0x20:
                    element.Value = true;
                    break;

                case 0x30:
                    element.Value = false;
                    break;

                case 0x40:
                    element.Value = BinaryPrimitives.ReadSingleLittleEndian(ReadBytes(data, ref position, 4));
                    break;

                case 0x50:
                    ReadOnlySpan<byte> vector = ReadBytes(data, ref position, 12);
                    element.Value = new Vector3(
                        BinaryPrimitives.ReadSingleLittleEndian(vector),
                        BinaryPrimitives.ReadSingleLittleEndian(vector[4..]),
                        BinaryPrimitives.ReadSingleLittleEndian(vector[8..]));
                    break;

                case 0x60:
                    // The length is read as signed, so a negative value fails in ReadBytes.
                    int textLength = ReadInt16(data, ref position);
                    element.Value = Encoding.ASCII.GetString(ReadBytes(data, ref position, textLength));
                    break;

                default:
                    throw new InvalidDataException($"RBF : type de donnée inconnu 0x{type:X2}.");
            }

            (root ?? throw new InvalidDataException("RBF : valeur hors élément.")).Children.Add(element);
        }

        throw new InvalidDataException("RBF : fin de fichier inattendue.");
    }

    private static void Expect(byte value, byte expected)
    {
        if (value != expected)
        {
            throw new InvalidDataException($"RBF : 0x{expected:X2} attendu, 0x{value:X2} trouvé.");
        }
    }

    private static byte ReadByte(ReadOnlySpan<byte> data, ref int position)
        => ReadBytes(data, ref position, 1)[0];

    private static short ReadInt16(ReadOnlySpan<byte> data, ref int position)
        => BinaryPrimitives.ReadInt16LittleEndian(ReadBytes(data, ref position, 2));

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int position)
        => BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(data, ref position, 4));

    /// <summary>
    /// Checks bounds before slicing. The result is a view into the input, which is why Parse copies
    /// raw payloads with ToArray.
    /// </summary>
    private static ReadOnlySpan<byte> ReadBytes(ReadOnlySpan<byte> data, ref int position, int count)
    {
        if (count < 0 || position + count > data.Length)
        {
            throw new InvalidDataException("RBF : fin de fichier inattendue.");
        }

        ReadOnlySpan<byte> result = data.Slice(position, count);
        position += count;
        return result;
    }
}

/// <summary>Un élément d'un fichier RBF.</summary>
internal sealed class RbfElement(string name)
{
    public string Name { get; } = name;

    public List<RbfElement> Children { get; } = [];

    public byte[]? Bytes { get; set; }

    public object? Value { get; set; }

    /// <summary>Le texte d'un élément qui porte directement ses données.</summary>
    public string? Text => Bytes is null ? Value as string : Encoding.ASCII.GetString(Bytes).TrimEnd('\0');

    /// <summary>
    /// Returns the first child whose name matches ignoring case, or null when none does.
    /// </summary>
    public RbfElement? Child(string name)
        => Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
