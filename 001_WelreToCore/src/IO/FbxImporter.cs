/*
 * Reads an FBX file into a tree of named nodes with typed property lists, using the binary reader
 * when the header magic matches and a tokenizer-based ASCII reader otherwise. Import then indexes
 * the Objects section by id and rebuilds model parenting and material and texture links from the
 * Connections section. For each link from a mesh geometry to a model, it folds the geometric
 * offset, the model's world matrix and a global axis-and-unit matrix into one transform. BuildMesh
 * walks the polygon index list with that transform to make faces with UVs, colours and material
 * slots, while MatIndex and TextureFile add materials and textures to the shared ImportResult.
 * ModelImporter.Finish runs last, with axis conversion and scaling turned off because both are
 * already applied to the vertices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.IO;

/// <summary>
/// Imports FBX scenes (binary and ASCII) as static meshes. The FBX node tree is parsed
/// natively, then every mesh geometry attached to a model is baked into world space and
/// turned into a PolyMesh with UVs, colours and per-face materials.
/// </summary>
public static class FbxImporter
{
    /// <summary>
    /// Binary files start with an 18-byte ASCII magic, and their records begin at byte 27, so
    /// anything 27 bytes or shorter, or without the magic, is decoded as UTF-8 text and tokenized
    /// as ASCII FBX.
    /// </summary>
    public static FbxImporter.Node Parse(byte[] data)
    {
        if (data.Length > 27 && System.Text.Encoding.ASCII.GetString(data, 0, "Kaydara FBX Binary".Length) == "Kaydara FBX Binary")
        {
            return FbxImporter.ParseBinary(data);
        }
        return FbxImporter.ParseAscii(System.Text.Encoding.UTF8.GetString(data));
    }

    /// <summary>
    /// Generic FBX record shared by both readers. Props hold long, bool, double, string, byte[],
    /// double[] or long[] values, in file order, and Children hold nested records in file order.
    /// </summary>
    public sealed class Node
    {
        public string Name;
        public readonly List<object> Props = new List<object>();
        public readonly List<FbxImporter.Node> Children = new List<FbxImporter.Node>();

        /// <summary>
        /// Returns the first child with the given name, or null when there is none, so callers
        /// chain it with ?. or ?? to cope with absent sections.
        /// </summary>
        public FbxImporter.Node Child(string n)
        {
            return this.Children.FirstOrDefault((FbxImporter.Node c) => c.Name == n);
        }

        /// <summary>
        /// Lazily yields every child with the given name; BuildMesh takes only the first of each
        /// layer kind from it.
        /// </summary>
        public System.Collections.Generic.IEnumerable<FbxImporter.Node> All(string n)
        {
            return this.Children.Where(delegate(FbxImporter.Node c)
            {
                return c.Name == n;
            });
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// Entry from the Objects section keyed by its numeric id. Kind is the record name (Model,
    /// Geometry, Material, Texture, Video, Deformer), SubKind its third property, and Parent stays
    /// 0 unless a Model-to-Model connection sets it.
    /// </summary>
    private sealed class Obj
    {
        public long Id;
        public string Name;
        public string Kind;
        public string SubKind;
        public FbxImporter.Node N;
        public long Parent;
        public readonly List<long> Children = new List<long>();
    }

    /// <summary>
    /// Added to the result at most once, however many meshes have a Skin deformer connected to
    /// their geometry.
    /// </summary>
    private const string SkinWarning = "Skinned mesh imported in its bind pose (the skeleton is not imported yet).";

    /// <summary>
    /// The version number sits at byte offset 23; from 7500 on, record headers use 64-bit fields,
    /// and every nested ReadNode call receives the same flag.
    /// </summary>
    private static FbxImporter.Node ParseBinary(byte[] d)
    {
        bool wide = System.BitConverter.ToUInt32(d, 23) >= 7500u;
        FbxImporter.Node root = new FbxImporter.Node
        {
            Name = ""
        };
        // Top-level records follow the 27-byte header and end at a null record (end offset 0) or
        // at the end of the data.
        int pos = 27;
        while (pos < d.Length)
        {
            FbxImporter.Node child = FbxImporter.ReadNode(d, ref pos, wide);
            if (child == null)
            {
                break;
            }
            root.Children.Add(child);
        }

        return root;
    }

    /// <summary>
    /// Record header is end offset, property count and property-list byte length, as three 32-bit
    /// or three 64-bit fields. The list length is not read because properties are parsed one by
    /// one.
    /// </summary>
    private static FbxImporter.Node ReadNode(byte[] d, ref int pos, bool wide)
    {
        long endOff;
        long nProps;
        if (wide)
        {
            endOff = System.BitConverter.ToInt64(d, pos);
            nProps = System.BitConverter.ToInt64(d, pos + 8);
            pos += 24;
        }
        else
        {
            endOff = (long)System.BitConverter.ToUInt32(d, pos);
            nProps = (long)System.BitConverter.ToUInt32(d, pos + 4);
            pos += 12;
        }
        // The name length byte is read before the null-record check; when the record is null, the
        // caller either stops or resets pos to the parent's end offset, so the extra byte is
        // harmless.
        int nameLen = (int)d[pos++];
        // An all-zero end offset marks the null record that ends a list of siblings.
        if (endOff == 0L)
        {
            return null;
        }
        // The end offset is absolute within the file and must lie between the current position and
        // the end of the data, otherwise the child loop and the final jump could run out of
        // bounds.
        if (endOff < pos || endOff > d.Length)
        {
            throw new System.IO.InvalidDataException("FBX: node record out of range.");
        }
        FbxImporter.Node node = new FbxImporter.Node
        {
            Name = System.Text.Encoding.ASCII.GetString(d, pos, nameLen)
        };
        pos += nameLen;
        for (long i = 0L; i < nProps; i += 1L)
        {
            node.Props.Add(FbxImporter.ReadProp(d, ref pos));
        }
        // Children fill the space between the properties and the end offset; a nested null record
        // ends the list early.
        while (pos < endOff)
        {
            FbxImporter.Node child = FbxImporter.ReadNode(d, ref pos, wide);
            if (child == null)
            {
                break;
            }
            node.Children.Add(child);
        }
        // Jumping to the end offset skips the trailing null record and any bytes not consumed, so
        // the next sibling is read from the right place.
        pos = (int)endOff;
        return node;
    }

    private static object ReadProp(byte[] d, ref int pos)
    {
        char c = (char)d[pos++];
        switch (c)
        {
            case 'Y':
            {
                short value = System.BitConverter.ToInt16(d, pos);
                pos += 2;
                return (long)value;
            }
            case 'C':
            {
                byte b = d[pos];
                pos++;
                return b != 0;
            }
            case 'I':
            {
                int value = System.BitConverter.ToInt32(d, pos);
                pos += 4;
                return (long)value;
            }
            case 'F':
            {
                float value = System.BitConverter.ToSingle(d, pos);
                pos += 4;
                return (double)value;
            }
            case 'D':
            {
                double value = System.BitConverter.ToDouble(d, pos);
                pos += 8;
                return value;
            }
            case 'L':
            {
                long value = System.BitConverter.ToInt64(d, pos);
                pos += 8;
                return value;
            }
            case 'S':
            {
                int len = System.BitConverter.ToInt32(d, pos);
                pos += 4;
                if (len < 0 || len > d.Length - pos)
                {
                    throw new System.IO.InvalidDataException("FBX: string property out of range.");
                }
                string value = System.Text.Encoding.UTF8.GetString(d, pos, len);
                pos += len;
                return value;
            }
            case 'R':
            {
                int len = System.BitConverter.ToInt32(d, pos);
                pos += 4;
                if (len < 0 || len > d.Length - pos)
                {
                    throw new System.IO.InvalidDataException("FBX: raw property out of range.");
                }
                byte[] raw = new byte[len];
                System.Buffer.BlockCopy(d, pos, raw, 0, len);
                pos += len;
                return raw;
            }
            // Array header is element count, encoding and byte length on disk. The element size
            // gives the unpacked byte count: for example, 'i' with count 4 needs 16 bytes.
            case 'b':
            case 'd':
            case 'f':
            case 'i':
            case 'l':
            {
                int count = System.BitConverter.ToInt32(d, pos);
                int encoding = System.BitConverter.ToInt32(d, pos + 4);
                int compLen = System.BitConverter.ToInt32(d, pos + 8);
                pos += 12;
                int elemSize = ((c == 'd' || c == 'l') ? 8 : ((c != 'b') ? 4 : 1));
                if (count < 0 || compLen < 0 || compLen > d.Length - pos)
                {
                    throw new System.IO.InvalidDataException("FBX: array property out of range.");
                }
                long size = (long)count * elemSize;
                // The long product is checked against the largest array length so that the later
                // cast of size to int and the allocation cannot overflow.
                if (size > System.Array.MaxLength)
                {
                    throw new System.IO.InvalidDataException("FBX: array property too large.");
                }
                byte[] buf;
                // Encoding 1 means a zlib stream. Inflation stops once size bytes are produced or
                // the stream ends, so a stream that ends early leaves the rest of buf zero-filled
                // rather than failing.
                if (encoding == 1)
                {
                    using ZLibStream zLibStream = new ZLibStream(new System.IO.MemoryStream(d, pos, compLen), System.IO.Compression.CompressionMode.Decompress);
                    using System.IO.MemoryStream inflated = new System.IO.MemoryStream();
                    byte[] chunk = new byte[81920];
                    while (inflated.Length < size)
                    {
                        int n = zLibStream.Read(chunk, 0, (int)Math.Min(chunk.Length, size - inflated.Length));
                        if (n <= 0)
                        {
                            break;
                        }
                        inflated.Write(chunk, 0, n);
                    }
                    buf = new byte[size];
                    System.Buffer.BlockCopy(inflated.GetBuffer(), 0, buf, 0, (int)inflated.Length);
                }
                else
                {
                    // Uncompressed data must hold all count × elemSize bytes inside the file.
                    if (size > d.Length - pos)
                    {
                        throw new System.IO.InvalidDataException("FBX: array property out of range.");
                    }
                    buf = new byte[size];
                    System.Buffer.BlockCopy(d, pos, buf, 0, buf.Length);
                }
                // In both encodings pos moves by the stored byte length, which for raw arrays is
                // expected to equal the unpacked size.
                pos += compLen;
                // Turns the unpacked bytes into the widened array types; 'b' arrays become one
                // long per byte.
                switch (c)
                {
                    case 'f':
                        {
                            double[] values = new double[count];
                            for (int j = 0; j < count; j++)
                            {
                                values[j] = System.BitConverter.ToSingle(buf, j * 4);
                            }
                            return values;
                        }
                    case 'd':
                        {
                            double[] values = new double[count];
                            System.Buffer.BlockCopy(buf, 0, values, 0, count * 8);
                            return values;
                        }
                    case 'l':
                        {
                            long[] values = new long[count];
                            System.Buffer.BlockCopy(buf, 0, values, 0, count * 8);
                            return values;
                        }
                    case 'i':
                        {
                            long[] values = new long[count];
                            for (int j = 0; j < count; j++)
                            {
                                values[j] = (long)System.BitConverter.ToInt32(buf, j * 4);
                            }
                            return values;
                        }
                    default:
                        {
                            long[] values = new long[count];
                            for (int j = 0; j < count; j++)
                            {
                                values[j] = (long)buf[j];
                            }
                            return values;
                        }
                }
            }
            default:
                throw new System.IO.InvalidDataException($"FBX: unknown property type '{c}'.");
        }
    }

    /// <summary>
    /// Tokenizer that produces kinds 'n' (name ending in a colon), 'v' (bare value), 's' (quoted
    /// string), '\n', and the punctuation characters as their own kind. Newlines are kept because
    /// the tree builder uses them to tell where a property list ends.
    /// </summary>
    private static FbxImporter.Node ParseAscii(string s)
    {
        List<(char, string)> tokens = new List<(char, string)>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            // Semicolons start comments that run to the end of the line; the newline itself is
            // then emitted as a token on the next pass.
            if (c == ';')
            {
                while (i < s.Length && s[i] != '\n')
                {
                    i++;
                }
                continue;
            }
            if (c == '\n')
            {
                tokens.Add(('\n', null));
                i++;
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            // Quoted strings have no escape handling; an unclosed quote takes the rest of the
            // text.
            if (c == '"')
            {
                int close = s.IndexOf('"', i + 1);
                if (close < 0)
                {
                    close = s.Length;
                }
                tokens.Add(('s', s.Substring(i + 1, close - (i + 1))));
                i = close + 1;
                continue;
            }
            if (c == '{' || c == '}' || c == ',' || c == '*')
            {
                tokens.Add((c, null));
                i++;
                continue;
            }
            // A bare word stops at whitespace, quotes, braces, commas and semicolons, so
            // "Vertices:" becomes a name token and "1.5" a value token.
            int end = i;
            while (end < s.Length && !char.IsWhiteSpace(s[end]) && s[end] != '"' && s[end] != '{' && s[end] != '}' && s[end] != ',' && s[end] != ';')
            {
                end++;
            }
            string word = s.Substring(i, end - i);
            if (word.EndsWith(':'))
            {
                tokens.Add(('n', word.Substring(0, word.Length - 1)));
            }
            else
            {
                tokens.Add(('v', word));
            }
            i = end;
        }
        int p = 0;
        FbxImporter.Node root = new FbxImporter.Node
        {
            Name = ""
        };
        FbxImporter.ParseAsciiChildren(tokens, ref p, root, top: true);
        return root;
    }

    /// <summary>
    /// Invariant culture keeps decimal points and exponents parsing the same whatever the machine's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds child nodes from the token list, consuming tokens through the shared p. A closing
    /// brace returns from a nested level, while at the top level a stray brace is skipped. Tokens
    /// before the first name on a line are ignored.
    /// </summary>
    private static void ParseAsciiChildren(List<(char k, string v)> tok, ref int p, FbxImporter.Node parent, bool top)
    {
        while (p < tok.Count)
        {
            var (kind, _) = tok[p];
            if (kind == '\n' || kind == ',')
            {
                p++;
            }
            else if (kind == '}')
            {
                p++;
                if (!top)
                {
                    return;
                }
            }
            else
            {
                if (kind != 'n')
                {
                    p++;
                    continue;
                }
                p++;
                FbxImporter.Node nd = new FbxImporter.Node
                {
                    Name = tok[p - 1].v
                };
                parent.Children.Add(nd);
                // Collects a node's properties until a line break not preceded by a comma, a brace
                // or the next name. A trailing comma therefore continues the list onto the next
                // line.
                while (p < tok.Count)
                {
                    var (next, _) = tok[p];
                    if (next == '\n')
                    {
                        if (p + 1 >= tok.Count || tok[p - 1].k != ',')
                        {
                            break;
                        }
                        p++;
                    }
                    else
                    {
                        if (next == '{' || next == '}' || next == 'n')
                        {
                            break;
                        }
                        if (next == ',')
                        {
                            p++;
                            continue;
                        }
                        // A "*count { a: ... }" array skips the star and the count, then keeps
                        // every numeric value token up to the closing brace as one double[]
                        // property; the name token "a" inside is skipped.
                        if (next == '*')
                        {
                            p += 2;
                            while (p < tok.Count && tok[p].k != '{')
                            {
                                p++;
                            }
                            p++;
                            List<double> values = new List<double>();
                            while (p < tok.Count && tok[p].k != '}')
                            {
                                if (tok[p].k == 'v' && double.TryParse(tok[p].v, System.Globalization.NumberStyles.Float, FbxImporter.Inv, out var val))
                                {
                                    values.Add(val);
                                }
                                p++;
                            }
                            p++;
                            nd.Props.Add(values.ToArray());
                            continue;
                        }
                        if (next == 's')
                        {
                            nd.Props.Add(tok[p].v);
                        }
                        else if (next == 'v')
                        {
                            // Bare values are tried as integers first, so "3" becomes long 3 and
                            // "3.0" double 3.0; words such as Y or T stay strings.
                            if (long.TryParse(tok[p].v, System.Globalization.NumberStyles.Integer, FbxImporter.Inv, out var whole))
                            {
                                nd.Props.Add(whole);
                            }
                            else if (double.TryParse(tok[p].v, System.Globalization.NumberStyles.Float, FbxImporter.Inv, out var real))
                            {
                                nd.Props.Add(real);
                            }
                            else
                            {
                                nd.Props.Add(tok[p].v);
                            }
                        }
                        p++;
                    }
                }
                // A brace after the properties opens the node's children.
                if (p < tok.Count && tok[p].k == '{')
                {
                    p++;
                    FbxImporter.ParseAsciiChildren(tok, ref p, nd, top: false);
                    // A block with no properties whose only child is "a" is an array written
                    // without the star form, so its values are moved into one double[] property to
                    // match the other array forms.
                    if (nd.Props.Count == 0 && nd.Children.Count == 1 && nd.Children[0].Name == "a")
                    {
                        double[] arr = nd.Children[0].Props.Select(FbxImporter.ToDouble).ToArray();
                        nd.Props.Add(arr);
                        nd.Children.Clear();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts a widened scalar property to double; strings are parsed with the invariant culture,
    /// and anything else, including unparsable text, yields 0.
    /// </summary>
    private static double ToDouble(object o)
    {
        if (o is double result)
        {
            return result;
        }
        if (o is long whole)
        {
            return whole;
        }
        if (o is bool flag)
        {
            return flag ? 1 : 0;
        }
        if (o is string s)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Float, FbxImporter.Inv, out var parsed) ? parsed : 0.0;
        }
        return 0.0;
    }

    /// <summary>
    /// Converts a scalar property to long, truncating doubles toward zero; strings and any other
    /// type give 0.
    /// </summary>
    private static long ToLong(object o)
    {
        if (o is long result)
        {
            return result;
        }
        if (o is double real)
        {
            return (long)real;
        }
        if (o is bool flag)
        {
            return flag ? 1 : 0;
        }
        return 0L;
    }

    /// <summary>
    /// Returns a node's values as doubles whatever form they were read in: an array property as is
    /// or converted, or else every scalar property converted in order. A null or empty node yields
    /// an empty array, so callers can test Length.
    /// </summary>
    private static double[] Doubles(FbxImporter.Node n)
    {
        if (n != null)
        {
            int count = n.Props.Count;
            if (count > 0)
            {
                object obj = n.Props[0];
                if (!(obj is double[] result))
                {
                    if (obj is long[] source)
                    {
                        return source.Select((long x) => (double)x).ToArray();
                    }
                    return n.Props.Select(FbxImporter.ToDouble).ToArray();
                }
                return result;
            }
        }
        return System.Array.Empty<double>();
    }

    /// <summary>
    /// Long-valued counterpart of Doubles, truncating double values, for index lists.
    /// </summary>
    private static long[] Longs(FbxImporter.Node n)
    {
        if (n != null)
        {
            int count = n.Props.Count;
            if (count > 0)
            {
                object obj = n.Props[0];
                if (!(obj is long[] result))
                {
                    if (obj is double[] source)
                    {
                        return source.Select(delegate(double x)
                        {
                            return (long)x;
                        }).ToArray();
                    }
                    return n.Props.Select(FbxImporter.ToLong).ToArray();
                }
                return result;
            }
        }
        return System.Array.Empty<long>();
    }

    /// <summary>
    /// Returns the i-th property as text, formatting non-string values, or null when the node is
    /// absent or has too few properties.
    /// </summary>
    private static string Str(FbxImporter.Node n, int i = 0)
    {
        if (n == null || n.Props.Count <= i)
        {
            return null;
        }
        return (n.Props[i] as string) ?? n.Props[i]?.ToString();
    }

    /// <summary>
    /// Maps each property name to its value list. Properties70 entries carry name, type, label and
    /// flags before the values, so four are skipped; Properties60 entries have no label, so three
    /// are skipped. When a name repeats, the later entry replaces the earlier one.
    /// </summary>
    private static Dictionary<string, object[]> P70(FbxImporter.Node owner)
    {
        Dictionary<string, object[]> dictionary = new Dictionary<string, object[]>();
        FbxImporter.Node node = owner?.Child("Properties70") ?? owner?.Child("Properties60");
        if (node == null)
        {
            return dictionary;
        }
        bool isP70 = node.Name == "Properties70";
        foreach (FbxImporter.Node child in node.Children)
        {
            if (child.Props.Count == 0)
            {
                continue;
            }
            if (child.Props[0] is string key)
            {
                int skip = (isP70 ? 4 : 3);
                dictionary[key] = child.Props.Skip(skip).ToArray();
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Reads a three-component property, falling back to def when it is missing or has fewer than
    /// three values.
    /// </summary>
    private static Vector3 Vec(Dictionary<string, object[]> p, string k, Vector3 def)
    {
        if (!p.TryGetValue(k, out var value) || value.Length < 3)
        {
            return def;
        }
        return new Vector3((float)FbxImporter.ToDouble(value[0]), (float)FbxImporter.ToDouble(value[1]), (float)FbxImporter.ToDouble(value[2]));
    }

    private static double Num(Dictionary<string, object[]> p, string k, double def)
    {
        if (!p.TryGetValue(k, out var value) || value.Length < 1)
        {
            return def;
        }
        return FbxImporter.ToDouble(value[0]);
    }

    /// <summary>
    /// Strips a NUL-separated suffix and then an ASCII-style class prefix: "Model::Cube" becomes
    /// "Cube".
    /// </summary>
    private static string CleanName(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        int zero = s.IndexOf('\0');
        if (zero >= 0)
        {
            s = s.Substring(0, zero);
        }
        int sep = s.IndexOf("::", System.StringComparison.Ordinal);
        if (sep >= 0)
        {
            s = s.Substring(sep + 2);
        }
        return s;
    }

    public static ImportResult Import(string path, ImportOptions opt)
    {
        FbxImporter.Node top = FbxImporter.Parse(System.IO.File.ReadAllBytes(path));
        ImportResult res = new ImportResult();
        string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        string model = ModelImporter.SafeName(System.IO.Path.GetFileNameWithoutExtension(path), "model");
        // Embedded textures are written to the given folder or, by default, to "<fbx
        // name>_textures" beside the FBX; the same folder is also searched for missing files.
        string texDir = opt.TextureFolder ?? System.IO.Path.Combine(dir, model + "_textures");
        // Axis settings follow FBX conventions: 0, 1 and 2 pick X, Y and Z, and the sign picks the
        // direction. The defaults describe a Y-up file with front along Z and coordinate axis X.
        Dictionary<string, object[]> gs = FbxImporter.P70(top.Child("GlobalSettings"));
        double unitScale = FbxImporter.Num(gs, "UnitScaleFactor", 1.0);
        int upAxis = (int)FbxImporter.Num(gs, "UpAxis", 1.0);
        int upSign = (int)FbxImporter.Num(gs, "UpAxisSign", 1.0);
        int frontAxis = (int)FbxImporter.Num(gs, "FrontAxis", 2.0);
        int frontSign = (int)FbxImporter.Num(gs, "FrontAxisSign", 1.0);
        int coordAxis = (int)FbxImporter.Num(gs, "CoordAxis", 0.0);
        int coordSign = (int)FbxImporter.Num(gs, "CoordAxisSign", 1.0);
        Vector3 up = Axis(upAxis, upSign);
        Vector3 coord = Axis(coordAxis, coordSign);
        Vector3 front = Axis(frontAxis, frontSign);
        Matrix4x4 axes = Matrix4x4.Identity;
        // Rows are the file's coordinate, negated front and up axes, so the matrix maps output
        // axes to file axes and its inverse maps file vectors into a Z-up output. With the
        // defaults, file Y goes to Z and file Z goes to −Y. If two settings name the same axis the
        // inverse fails and identity is kept.
        if (Matrix4x4.Invert(new Matrix4x4(coord.X, coord.Y, coord.Z, 0f, 0f - front.X, 0f - front.Y, 0f - front.Z, 0f, up.X, up.Y, up.Z, 0f, 0f, 0f, 0f, 1f), out var inverted))
        {
            axes = inverted;
        }
        // A determinant of −1 means the file's axis set has the other handedness, so output X is
        // mirrored to bring it back to a proper rotation.
        if (Math.Abs(axes.GetDeterminant() + 1f) < 0.001)
        {
            axes *= Matrix4x4.CreateScale(-1f, 1f, 1f);
        }
        // Unit scale is in centimetres, so a file with UnitScaleFactor 1 is scaled by 0.01 and one
        // with 100 by 1, times the user's scale. The scale is uniform, so its place relative to
        // the axis matrix does not change the result.
        Matrix4x4 mEnv = Matrix4x4.CreateScale((float)(unitScale / 100.0 * (double)opt.Scale)) * axes;
        Dictionary<long, FbxImporter.Obj> objs = new Dictionary<long, FbxImporter.Obj>();
        FbxImporter.Node objects = top.Child("Objects");
        if (objects == null)
        {
            throw new System.IO.InvalidDataException("FBX: no Objects section.");
        }
        foreach (FbxImporter.Node child in objects.Children)
        {
            if (child.Props.Count == 0)
            {
                continue;
            }
            // Objects whose first property is not a non-zero long id are skipped and cannot take
            // part in connections.
            object first = child.Props[0];
            long id = 0L;
            if (first is long firstId)
            {
                id = firstId;
            }
            if (id != 0L)
            {
                objs[id] = new FbxImporter.Obj
                {
                    Id = id,
                    N = child,
                    Kind = child.Name,
                    Name = FbxImporter.CleanName(FbxImporter.Str(child, 1)),
                    SubKind = FbxImporter.Str(child, 2)
                };
            }
        }
        // Each connection is recorded as (child, parent, property). Only OP connections that have
        // a fourth value get a property name, and every other connection, including a three-value
        // OP, has null, so later queries treat it like an OO link.
        List<(long child, long parent, string prop)> links = new List<(long, long, string)>();
        foreach (FbxImporter.Node connection in top.Child("Connections")?.Children ?? new List<FbxImporter.Node>())
        {
            if (connection.Props.Count < 3)
            {
                continue;
            }
            string kind = connection.Props[0] as string;
            long childId = FbxImporter.ToLong(connection.Props[1]);
            long parentId = FbxImporter.ToLong(connection.Props[2]);
            links.Add((childId, parentId, (kind == "OP" && connection.Props.Count > 3) ? (connection.Props[3] as string) : null));
            // Only Model-to-Model OO links set up the transform hierarchy; geometry, material and
            // texture links are used through the links list.
            if (objs.TryGetValue(childId, out var childObj) && kind == "OO" && objs.TryGetValue(parentId, out var parentObj) && childObj.Kind == "Model" && parentObj.Kind == "Model")
            {
                childObj.Parent = parentId;
                parentObj.Children.Add(childId);
            }
        }
        Dictionary<long, int> matSlot = new Dictionary<long, int>();
        Dictionary<long, Matrix4x4> world = new Dictionary<long, Matrix4x4>();

        // Memoised world matrix: local matrix times the parent's world matrix, following the
        // row-vector convention, so child transforms apply before parent ones. A parent id that is
        // not a known object ends the chain.
        Matrix4x4 WorldOf(long id)
        {
            if (world.TryGetValue(id, out var m))
            {
                return m;
            }
            FbxImporter.Obj o = objs[id];
            m = FbxImporter.LocalMatrix(o);
            if (o.Parent != 0L && objs.ContainsKey(o.Parent))
            {
                m *= WorldOf(o.Parent);
            }
            return world[id] = m;
        }

        int polyId = 0;
        foreach (var conn in from x in links
                             where x.prop == null
                             select x)
        {
            // Each null-property link from a Mesh geometry to a Model becomes one imported mesh. A
            // geometry linked to several models is baked once per model.
            long gId = conn.child;
            if (!objs.TryGetValue(gId, out FbxImporter.Obj geo) || geo.Kind != "Geometry" || geo.SubKind != "Mesh")
            {
                continue;
            }
            long mId = conn.parent;
            if (!objs.TryGetValue(mId, out FbxImporter.Obj mdl) || mdl.Kind != "Model")
            {
                continue;
            }
            // The model's materials in connection order; the geometry's material layer indexes
            // into this list, so its order matters.
            List<long> mats = (from x in links
                               where x.parent == mId && x.prop == null && objs.TryGetValue(x.child, out var mm) && mm.Kind == "Material"
                               select x.child).ToList();
            Dictionary<string, object[]> mp = FbxImporter.P70(mdl.N);
            // Geometric scaling, rotation (XYZ order) and translation affect only this geometry
            // and are not inherited by child models. They are applied before the model's world
            // matrix and the global axis-and-unit matrix.
            Matrix4x4 m4 = Matrix4x4.CreateScale(FbxImporter.Vec(mp, "GeometricScaling", Vector3.One)) * FbxImporter.Euler(FbxImporter.Vec(mp, "GeometricRotation", Vector3.Zero), 0) * Matrix4x4.CreateTranslation(FbxImporter.Vec(mp, "GeometricTranslation", Vector3.Zero)) * WorldOf(mId) * mEnv;
            // Creates, at most once per material id across all meshes (matSlot is shared), a
            // material entry in res.Materials and returns its index. Diffuse colour comes from
            // DiffuseColor, then Diffuse, then 0.75 grey.
            int MatIndex(long matId)
            {
                if (matSlot.TryGetValue(matId, out var slot))
                {
                    return slot;
                }
                FbxImporter.Obj mat = objs[matId];
                Dictionary<string, object[]> props = FbxImporter.P70(mat.N);
                Vector3 col = FbxImporter.Vec(props, "DiffuseColor", FbxImporter.Vec(props, "Diffuse", new Vector3(0.75f)));
                // The fallback name counts only entries in matSlot, not the default materials
                // BuildMesh may add.
                GtaMaterial gtaMaterial = GtaMaterial.CreateDefault(0, ModelImporter.SafeName(mat.Name, $"{model}_mat{matSlot.Count}"), col);
                gtaMaterial.ViewportColour = col;
                // Textures reach a material through OP links whose property name is the channel,
                // such as DiffuseColor or NormalMap.
                foreach (var texLink in links.Where(delegate((long child, long parent, string prop) x)
                         {
                             if (x.parent == matId)
                             {
                                 return x.prop != null;
                             }
                             return false;
                         }))
                {
                    long tId = texLink.child;
                    string channel = texLink.prop;
                    if (!objs.TryGetValue(tId, out FbxImporter.Obj t) || t.Kind != "Texture")
                    {
                        continue;
                    }
                    string file = FbxImporter.TextureFile(t, objs, links, dir, texDir, res, opt);
                    if (file == null)
                    {
                        continue;
                    }
                    // Channels are matched by case-insensitive substrings, and the first texture
                    // found for a slot is kept.
                    string lower = channel.ToLowerInvariant();
                    if (lower.Contains("diffuse") || lower.Contains("basecolor") || lower == "maya|basecolor")
                    {
                        gtaMaterial.DiffuseTexture = gtaMaterial.DiffuseTexture ?? file;
                    }
                    else if (lower.Contains("normal") || lower.Contains("bump"))
                    {
                        gtaMaterial.BumpTexture = gtaMaterial.BumpTexture ?? file;
                    }
                    else if (lower.Contains("specular") || lower.Contains("reflection"))
                    {
                        gtaMaterial.SpecTexture = gtaMaterial.SpecTexture ?? file;
                    }
                }
                // Shader follows the texture slots: neither bump nor specular gives "default",
                // specular only "spec", bump only "normal", both "normal_spec".
                gtaMaterial.Shader = ((gtaMaterial.BumpTexture == null) ? ((gtaMaterial.SpecTexture == null) ? "default" : "spec") : ((gtaMaterial.SpecTexture == null) ? "normal" : "normal_spec"));
                res.Materials.Add(gtaMaterial);
                return matSlot[matId] = res.Materials.Count - 1;
            }
            // Meshes that yield no faces are dropped silently, and the skin warning is checked
            // only for meshes that are kept.
            PolyMesh pm = FbxImporter.BuildMesh(geo.N, mats, MatIndex, m4, res);
            if (pm != null && pm.Faces.Count != 0)
            {
                if (links.Any((x) => x.parent == gId && objs.TryGetValue(x.child, out var dx) && dx.Kind == "Deformer" && dx.SubKind == "Skin") && !res.Warnings.Contains(FbxImporter.SkinWarning))
                {
                    res.Warnings.Add(FbxImporter.SkinWarning);
                }
                res.Meshes.Add(new ImportedMesh
                {
                    Name = ModelImporter.SafeName(mdl.Name, $"{model}_{++polyId:00}"),
                    Mesh = pm
                });
            }
        }
        // Any file whose links produce no faces ends up here, including one with no mesh geometry
        // at all.
        if (res.Meshes.Count == 0)
        {
            res.Warnings.Add("No mesh found in the FBX (only bones, cameras or lights?).");
        }
        // Axis conversion and scaling are already baked into the vertices through mEnv, so Finish
        // gets them disabled while weld, smoothing and merge settings are passed through.
        ImportOptions finOpt = new ImportOptions
        {
            YUpToZUp = false,
            Scale = 1f,
            WeldVertices = opt.WeldVertices,
            AutoSmoothAngle = opt.AutoSmoothAngle,
            MergeIntoOne = opt.MergeIntoOne
        };
        ModelImporter.Finish(res, finOpt);
        return res;
        // Unit vector for an FBX axis setting: 0 is X, 1 is Y, any other value Z, and a negative
        // sign flips it, so Axis(1, -1) is (0, -1, 0).
        static Vector3 Axis(int ca, int ch)
        {
            Vector3 axis;
            switch (ca)
            {
                case 0:
                    axis = Vector3.UnitX;
                    break;
                case 1:
                    axis = Vector3.UnitY;
                    break;
                default:
                    axis = Vector3.UnitZ;
                    break;
            }
            return axis * (float)((ch < 0) ? (-1) : 1);
        }
    }

    /// <summary>
    /// Local transform from Lcl Scaling, Lcl Rotation in the node's RotationOrder, PreRotation, the
    /// inverse of PostRotation and Lcl Translation, applied in that order to a row vector. Pre- and
    /// post-rotations always use XYZ order.
    /// </summary>
    private static Matrix4x4 LocalMatrix(FbxImporter.Obj o)
    {
        Dictionary<string, object[]> p = FbxImporter.P70(o.N);
        Vector3 t = FbxImporter.Vec(p, "Lcl Translation", Vector3.Zero);
        Vector3 r = FbxImporter.Vec(p, "Lcl Rotation", Vector3.Zero);
        Vector3 scale = FbxImporter.Vec(p, "Lcl Scaling", Vector3.One);
        Vector3 preRotation = FbxImporter.Vec(p, "PreRotation", Vector3.Zero);
        Vector3 postRotation = FbxImporter.Vec(p, "PostRotation", Vector3.Zero);
        int order = (int)FbxImporter.Num(p, "RotationOrder", 0.0);
        Matrix4x4 rot = FbxImporter.Euler(r, order);
        Matrix4x4 pre = FbxImporter.Euler(preRotation, 0);
        // A failed inversion leaves inv as the zero matrix; post-rotations are pure rotations,
        // which always invert.
        Matrix4x4.Invert(FbxImporter.Euler(postRotation, 0), out var inv);
        return Matrix4x4.CreateScale(scale) * inv * rot * pre * Matrix4x4.CreateTranslation(t);
    }

    /// <summary>
    /// Angles are in degrees. With row vectors, rx * ry * rz rotates about X first, then Y, then Z.
    /// Orders 1–5 give XZY, YZX, YXZ, ZXY and ZYX, and every other value falls back to XYZ.
    /// </summary>
    private static Matrix4x4 Euler(Vector3 deg, int order)
    {
        Matrix4x4 rx = Matrix4x4.CreateRotationX(deg.X * MathF.PI / 180f);
        Matrix4x4 ry = Matrix4x4.CreateRotationY(deg.Y * MathF.PI / 180f);
        Matrix4x4 rz = Matrix4x4.CreateRotationZ(deg.Z * MathF.PI / 180f);
        return order switch
        {
            1 => rx * rz * ry,
            2 => ry * rz * rx,
            3 => ry * rx * rz,
            4 => rz * rx * ry,
            5 => rz * ry * rx,
            _ => rx * ry * rz,
        };
    }

    /// <summary>
    /// Returns null unless there are at least three control points (nine coordinates) and three
    /// polygon indices. Control points are transformed into output space once, and faces then index
    /// them.
    /// </summary>
    private static PolyMesh BuildMesh(FbxImporter.Node g, List<long> mats, Func<long, int> matIndex, Matrix4x4 m4, ImportResult res)
    {
        double[] verts = FbxImporter.Doubles(g.Child("Vertices"));
        long[] polyIdx = FbxImporter.Longs(g.Child("PolygonVertexIndex"));
        if (verts.Length < 9 || polyIdx.Length < 3)
        {
            return null;
        }
        PolyMesh polyMesh = new PolyMesh();
        for (int i = 0; i + 2 < verts.Length; i += 3)
        {
            polyMesh.AddVertex(Vector3.Transform(new Vector3((float)verts[i], (float)verts[i + 1], (float)verts[i + 2]), m4));
        }
        // A negative determinant mirrors the geometry, so each face's corner order is reversed
        // below to keep its facing.
        bool rev = m4.GetDeterminant() < 0f;
        // Only the first UV, colour and material layer is read; extra layers are ignored.
        FbxImporter.Node uvLayer = g.All("LayerElementUV").FirstOrDefault();
        double[] uv = FbxImporter.Doubles(uvLayer?.Child("UV"));
        long[] uvIdx = FbxImporter.Longs(uvLayer?.Child("UVIndex"));
        string uvMap = FbxImporter.Str(uvLayer?.Child("MappingInformationType"), 0) ?? "";
        string uvRef = FbxImporter.Str(uvLayer?.Child("ReferenceInformationType"), 0) ?? "";
        FbxImporter.Node colLayer = g.All("LayerElementColor").FirstOrDefault();
        double[] cols = FbxImporter.Doubles(colLayer?.Child("Colors"));
        long[] colIdx = FbxImporter.Longs(colLayer?.Child("ColorIndex"));
        string colMap = FbxImporter.Str(colLayer?.Child("MappingInformationType"), 0) ?? "";
        string colRef = FbxImporter.Str(colLayer?.Child("ReferenceInformationType"), 0) ?? "";
        FbxImporter.Node matLayer = g.All("LayerElementMaterial").FirstOrDefault();
        long[] matArr = FbxImporter.Longs(matLayer?.Child("Materials"));
        // Without a material layer the mapping defaults to AllSame, so every polygon uses the
        // model's first material.
        string matMap = FbxImporter.Str(matLayer?.Child("MappingInformationType"), 0) ?? "AllSame";
        int defaultMat = -1;
        // Resolves a layer element index for one corner. ByPolygonVertex uses the corner's
        // position in PolygonVertexIndex, control-point mappings use the vertex index, ByPolygon
        // uses the polygon counter, and any other mapping gives 0. With IndexToDirect the result
        // goes through the index array: corner 5 with UVIndex[5] = 2 reads UV pair 2. An index
        // past that array gives −1, which callers treat as missing.
        int LayerIndex(string map, string refType, long[] idx, int cornerIndex, int ctrlPoint, int poly)
        {
            int index = map switch
            {
                "ByPolygonVertex" => cornerIndex,
                "ByVertice" => ctrlPoint,
                "ByVertex" => ctrlPoint,
                "ByControlPoint" => ctrlPoint,
                "ByPolygon" => poly,
                _ => 0,
            };
            if (refType == "IndexToDirect" || refType == "Index")
            {
                index = ((index < idx.Length) ? ((int)idx[index]) : (-1));
            }
            return index;
        }
        List<int> corners = new List<int>();
        List<Vector2> uvs = new List<Vector2>();
        List<Vector4> colours = new List<Vector4>();
        int poly = 0;
        for (int j = 0; j < polyIdx.Length; j++)
        {
            // The last corner of each polygon is stored as its bitwise complement, so −3 marks
            // vertex 2 and closes the polygon.
            long raw = polyIdx[j];
            bool last = raw < 0;
            int vi = (int)(last ? (~raw) : raw);
            // A corner referring to a vertex that does not exist discards the corners gathered so
            // far; if it also closes the polygon, the polygon counter still advances.
            if (vi < 0 || vi >= polyMesh.Verts.Count)
            {
                corners.Clear();
                uvs.Clear();
                colours.Clear();
                if (last)
                {
                    poly++;
                }
                continue;
            }
            corners.Add(vi);
            Vector2 cornerUv = default(Vector2);
            if (uv.Length != 0)
            {
                int ui = LayerIndex(uvMap, uvRef, uvIdx, j, vi, poly);
                if (ui >= 0 && ui * 2 + 1 < uv.Length)
                {
                    // V is flipped (1 − v) because FBX UVs have their origin at the bottom left.
                    cornerUv = new Vector2((float)uv[ui * 2], 1f - (float)uv[ui * 2 + 1]);
                }
            }
            uvs.Add(cornerUv);
            Vector4 colour = PolyMesh.DefaultColour;
            if (cols.Length != 0)
            {
                int ci = LayerIndex(colMap, colRef, colIdx, j, vi, poly);
                // Colours are stored as RGBA quadruples; a missing or out-of-range entry keeps
                // PolyMesh.DefaultColour.
                if (ci >= 0 && ci * 4 + 3 < cols.Length)
                {
                    colour = new Vector4((float)cols[ci * 4], (float)cols[ci * 4 + 1], (float)cols[ci * 4 + 2], (float)cols[ci * 4 + 3]);
                }
            }
            colours.Add(colour);
            if (!last)
            {
                continue;
            }
            // Polygons with fewer than three distinct vertices are skipped, but the counter still
            // advances so ByPolygon lookups stay aligned with the file.
            if (corners.Count >= 3 && corners.Distinct().Count() >= 3)
            {
                int mat = MaterialSlot(poly);
                if (mat < 0)
                {
                    mat = DefaultMaterial();
                }
                int[] ids = corners.ToArray();
                Vector2[] faceUv = uvs.ToArray();
                Vector4[] faceCol = colours.ToArray();
                // Indices, UVs and colours are reversed together so every corner keeps its own
                // attributes.
                if (rev)
                {
                    Array.Reverse(ids);
                    Array.Reverse(faceUv);
                    Array.Reverse(faceCol);
                }
                polyMesh.Faces.Add(new Face(ids, mat, 1u)
                {
                    UV = faceUv,
                    Col = faceCol
                });
            }
            corners.Clear();
            uvs.Clear();
            colours.Clear();
            poly++;
        }
        polyMesh.CleanFaces();
        return polyMesh;
        // Created lazily at most once per BuildMesh call, so each mesh that needs a fallback adds
        // its own "fbx_default" entry to res.Materials.
        int DefaultMaterial()
        {
            if (defaultMat >= 0)
            {
                return defaultMat;
            }
            res.Materials.Add(GtaMaterial.CreateDefault(0, "fbx_default", new Vector3(0.75f)));
            return defaultMat = res.Materials.Count - 1;
        }
        // Picks the model-local material slot for a polygon: the first layer entry for AllSame,
        // the polygon's own entry otherwise, 0 when there is none. The slot is clamped to the
        // model's material list, so slot 5 with two materials gives the second. Returns −1 when
        // the model has no materials.
        int MaterialSlot(int polyIndex)
        {
            long slot = ((matArr.Length == 0) ? 0 : ((!(matMap == "AllSame")) ? ((polyIndex < matArr.Length) ? matArr[polyIndex] : 0) : matArr[0]));
            if (mats.Count == 0)
            {
                return -1;
            }
            return matIndex(mats[(int)Math.Clamp(slot, 0L, mats.Count - 1)]);
        }
    }

    /// <summary>
    /// Resolves a texture object to a file path, or returns null. Each name from RelativeFilename,
    /// then FileName or Filename, is tried as written (relative to the FBX folder), then by file
    /// name beside the FBX, then in the texture folder. If none exists, embedded Video content is
    /// written out instead.
    /// </summary>
    private static string TextureFile(FbxImporter.Obj tex, Dictionary<long, FbxImporter.Obj> objs, List<(long child, long parent, string prop)> links, string dir, string texDir, ImportResult res, ImportOptions opt)
    {
        string relName = FbxImporter.Str(tex.N.Child("RelativeFilename"));
        string fileName = FbxImporter.Str(tex.N.Child("FileName")) ?? FbxImporter.Str(tex.N.Child("Filename"));
        string[] candidates = new string[] { relName, fileName };
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }
            // Backslashes are turned into the platform separator so that Windows-style paths
            // stored in the file resolve on other systems.
            string local = candidate.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            string full = (System.IO.Path.IsPathRooted(local) ? local : System.IO.Path.Combine(dir, local));
            if (System.IO.File.Exists(full))
            {
                return System.IO.Path.GetFullPath(full);
            }
            string besideFbx = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(local));
            if (System.IO.File.Exists(besideFbx))
            {
                return besideFbx;
            }
            string inTexDir = System.IO.Path.Combine(texDir, System.IO.Path.GetFileName(local));
            if (System.IO.File.Exists(inTexDir))
            {
                return inTexDir;
            }
        }
        foreach (var link in links.Where(delegate((long child, long parent, string prop) x)
                 {
                     return x.parent == tex.Id;
                 }))
        {
            var (childId, _, _) = link;
            // Embedded image data sits in the Content property of a Video object connected to the
            // texture; empty content is passed over.
            if (objs.TryGetValue(childId, out FbxImporter.Obj video) && !(video.Kind != "Video"))
            {
                FbxImporter.Node content = video.N.Child("Content");
                if (content != null && content.Props.Count > 0 && content.Props[0] is byte[] bytes && bytes.Length != 0)
                {
                    // The output file takes the first non-blank of the texture's names, the
                    // video's name and "texture.png", and gets ".png" appended when it has no
                    // extension.
                    string name = System.IO.Path.GetFileName(new[] { relName, fileName, video.Name, "texture.png" }.First((string s) => !string.IsNullOrWhiteSpace(s)).Replace('\\', '/'));
                    if (string.IsNullOrWhiteSpace(System.IO.Path.GetExtension(name)))
                    {
                        name += ".png";
                    }
                    System.IO.Directory.CreateDirectory(texDir);
                    string target = System.IO.Path.Combine(texDir, name);
                    // With SkipExistingTextures an existing file is left untouched, but its path
                    // is still recorded and returned so the material can use it.
                    if (!opt.SkipExistingTextures || !System.IO.File.Exists(target))
                    {
                        System.IO.File.WriteAllBytes(target, bytes);
                    }
                    res.TexturesWritten.Add(target);
                    return target;
                }
            }
        }
        // Warns only when the texture named a file; a texture with no name and no embedded data is
        // dropped silently.
        string fallback = System.IO.Path.GetFileName(candidates.FirstOrDefault((string s) => !string.IsNullOrWhiteSpace(s), "").Replace('\\', '/'));
        if (fallback.Length > 0)
        {
            res.Warnings.Add("Texture " + fallback + " not found next to the FBX.");
        }
        return null;
    }
}
