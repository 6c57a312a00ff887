/*
 * Builds an XML document as text in a StringBuilder, starting with an XML declaration and
 * indenting one space per open element. Open and Close must be paired by the caller, since Close
 * only decrements the depth and writes the tag it is given. The typed helpers write self-closing
 * elements with value or x/y/z/w attributes, all numbers in invariant culture. ToString returns
 * the text built so far.
 */
using System.Numerics;
using System.Security;
using System.Text;

namespace WelreTo.Core.Gta.Export;

/// <summary>
/// Tiny indented XML builder for the CodeWalker metadata text formats.
/// </summary>
public sealed class Xw
{
    private int depth;
    private readonly StringBuilder sb = new StringBuilder();

    public Xw()
    {
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
    }

    private static readonly System.Globalization.CultureInfo ci =
        System.Globalization.CultureInfo.InvariantCulture;

    public static string F(float v)
    {
        // NaN and infinity are written as 0 so the output stays parseable.
        if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
        // Round-trip format in invariant culture: always '.' as decimal separator and no precision
        // lost.
        return v.ToString("R", ci);
    }

    private void Indent() { sb.Append(' ', depth); }

    public Xw Open(string tag, string? attrs = null)
    {
        Indent();
        sb.Append('<').Append(tag);
        // Attribute text is appended as given, without escaping.
        if (attrs != null) sb.Append(' ').Append(attrs);
        sb.Append(">\n");
        depth++;
        return this;
    }

    public Xw Close(string tag)
    {
        depth--;
        Indent();
        sb.Append("</").Append(tag).Append(">\n");
        return this;
    }

    public Xw Empty(string tag, string? attrs = null)
    {
        Indent();
        sb.Append('<').Append(tag);
        if (attrs != null) sb.Append(' ').Append(attrs);
        sb.Append(" />\n");
        return this;
    }

    public Xw Text(string tag, string text)
    {
        // A null or empty value becomes a self-closing element rather than an empty pair.
        if (string.IsNullOrEmpty(text)) return Empty(tag);
        Indent();
        sb.Append('<').Append(tag).Append('>')
          .Append(SecurityElement.Escape(text))
          .Append("</").Append(tag).Append(">\n");
        return this;
    }

    public Xw Value(string tag, float v) =>
        Empty(tag, "value=\"" + F(v) + "\"");

    public Xw Value(string tag, int v) =>
        Empty(tag, "value=\"" + v.ToString(ci) + "\"");

    public Xw Value(string tag, uint v) =>
        Empty(tag, "value=\"" + v.ToString(ci) + "\"");

    public Xw Vec(string tag, Vector3 v) =>
        Empty(tag, $"x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\"");

    public Xw Vec(string tag, Vector4 v) =>
        Empty(tag, $"x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\" w=\"{F(v.W)}\"");

    public Xw Quat(string tag, Quaternion q) =>
        Empty(tag, $"x=\"{F(q.X)}\" y=\"{F(q.Y)}\" z=\"{F(q.Z)}\" w=\"{F(q.W)}\"");

    /// <summary>Emit a block of raw, pre-formatted lines.</summary>
    public Xw Lines(string tag, IEnumerable<string> lines)
    {
        Open(tag);
        foreach (var l in lines)
        {
            // Raw lines get the inner element's indentation because Open has already raised the
            // depth.
            Indent();
            sb.Append(l).Append('\n');
        }
        return Close(tag);
    }

    /// <summary>Append a chunk verbatim (already indented by the caller).</summary>
    public Xw Raw(string xml)
    {
        sb.Append(xml);
        // Guarantees the next element starts on its own line.
        if (!xml.EndsWith("\n")) sb.Append('\n');
        return this;
    }

    public override string ToString() => sb.ToString();
}
