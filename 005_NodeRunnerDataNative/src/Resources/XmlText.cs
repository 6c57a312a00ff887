/*
 * Builds an XML document as one string: it starts with the declaration, and each element goes on
 * its own line, indented one space per open element. Open and Close must be called in matching,
 * nested pairs, because they shift the shared depth that Line uses for indentation. Values and
 * text pass through Escape, and numbers use the invariant culture.
 */
using System.Globalization;
using System.Numerics;
using System.Security;
using System.Text;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Escritor de texto XML sangrado, línea a línea.
/// </summary>
internal sealed class XmlText
{
  private readonly StringBuilder _text = new("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
  private int _depth;

  public override string ToString() => _text.ToString();

  private StringBuilder Line() => _text.Append(' ', _depth);

  public void Open(string name, string attributes = null)
  {
    Line().Append('<').Append(name);
    if (attributes != null)
      _text.Append(' ').Append(attributes);
    _text.Append(">\r\n");
    // The depth rises only after the opening tag is written, so the tag sits at its parent's
    // indent and its children sit one space deeper.
    _depth++;
  }

  public void Close(string name)
  {
    // The depth drops before writing, so the closing tag lines up with its opening tag.
    _depth--;
    Line().Append("</").Append(name).Append(">\r\n");
  }

  /// <summary>Un elemento vacío, como <c>&lt;item /&gt;</c>.</summary>
  public void Empty(string name, string attributes = null)
  {
    Line().Append('<').Append(name);
    if (attributes != null)
      _text.Append(' ').Append(attributes);
    _text.Append(" />\r\n");
  }

  /// <summary>Un valor escalar, como <c>&lt;baseLodDistance value="179" /&gt;</c>.</summary>
  public void Value(string name, string value) => Empty(name, "value=\"" + Escape(value) + "\"");

  public void Value(string name, long value) => Value(name, value.ToString(CultureInfo.InvariantCulture));

  public void Value(string name, float value) => Value(name, Number(value));

  public void Value(string name, bool value) => Value(name, value ? "true" : "false");

  public void Text(string name, string text)
  {
    // Null or empty text gives a self-closing element rather than an empty pair.
    if (string.IsNullOrEmpty(text))
    {
      Empty(name);
      return;
    }

    Line().Append('<').Append(name).Append('>').Append(Escape(text)).Append("</").Append(name).Append(">\r\n");
  }

  public void Vector(string name, Vector3 v) =>
      Empty(name, $"x=\"{Number(v.X)}\" y=\"{Number(v.Y)}\" z=\"{Number(v.Z)}\"");

  public void Vector(string name, Vector4 v) =>
      Empty(name, $"x=\"{Number(v.X)}\" y=\"{Number(v.Y)}\" z=\"{Number(v.Z)}\" w=\"{Number(v.W)}\"");

  public void Vector(string name, Vector2 v) =>
      Empty(name, $"x=\"{Number(v.X)}\" y=\"{Number(v.Y)}\"");

  /// <summary>Una línea por elemento de <paramref name="lines"/>, dentro de un elemento.</summary>
  public void Lines(string name, string attributes, IEnumerable<string> lines)
  {
    Open(name, attributes);
    // Lines are written as given, without escaping, one space deeper than the wrapper.
    foreach (string line in lines)
      Line().Append(line).Append("\r\n");
    Close(name);
  }

  /// <summary>Un campo de valores en bruto: una línea por bloque de <paramref name="rowSize"/> valores.</summary>
  public void RawArray(string name, IReadOnlyList<string> values, int rowSize)
  {
    if (values.Count == 0)
    {
      Empty(name);
      return;
    }

    // With rowSize 4, three values give "<name>a b c</name>". Ten values give three inner rows of
    // 4, 4 and 2.
    if (values.Count <= rowSize)
    {
      Line().Append('<').Append(name).Append('>').Append(string.Join(" ", values)).Append("</").Append(name).Append(">\r\n");
      return;
    }

    Lines(name, null, values.Chunk(rowSize).Select((row) => string.Join(" ", row)));
  }

  /// <summary>Valores sueltos (<c>RawString</c>): solo las líneas, sin envoltorio.</summary>
  public void Rows(IReadOnlyList<string> values, int rowSize)
  {
    // This writes no wrapper element, so the rows take the current depth.
    foreach (string[] row in values.Chunk(rowSize))
      Line().Append(string.Join(" ", row)).Append("\r\n");
  }

  /// <summary>
  /// The invariant culture keeps the '.' separator, giving "0.25" and never "0,25".
  /// </summary>
  public static string Number(float value) => value.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// SecurityElement.Escape returns null for null input, which becomes "".
  /// </summary>
  public static string Escape(string text) => SecurityElement.Escape(text) ?? "";
}
