/*
 * Formats placements as paste-ready text in one of three syntaxes, with Lua used for any format
 * not otherwise matched. Position renders one point and adds the heading as a fourth component
 * when one is given. List reuses Position for C# and Lua rows, writes JSON rows itself, and then
 * wraps the rows in an array or table.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace NodeRunner.Editor;

/// <summary>
/// Turns a placement into text you can give back to a server, as Lua, C# or JSON.
/// </summary>
public static class PositionText
{
    public static string FormatName(CopyFormat format) => format switch
    {
        CopyFormat.Json => "JSON",
        CopyFormat.CSharp => "C#",
        _ => "Lua",
    };
    /// <summary>
    /// A heading selects the four-component form: (1.234, 5, -2) with heading 90 in Lua gives
    /// "vector4(1.23, 5.00, -2.00, 90.00)".
    /// </summary>
    public static string Position(Vector3 p, float? heading, CopyFormat format) => format switch
    {
        CopyFormat.Json => heading is { } h
            ? Invariant($"{{\"x\": {p.X:0.00}, \"y\": {p.Y:0.00}, \"z\": {p.Z:0.00}, \"heading\": {h:0.00}}}")
            : Invariant($"{{\"x\": {p.X:0.00}, \"y\": {p.Y:0.00}, \"z\": {p.Z:0.00}}}"),
        CopyFormat.CSharp => heading is { } h
            ? Invariant($"new Vector4({p.X:0.00}f, {p.Y:0.00}f, {p.Z:0.00}f, {h:0.00}f)")
            : Invariant($"new Vector3({p.X:0.00}f, {p.Y:0.00}f, {p.Z:0.00}f)"),
        _ => heading is { } h
            ? Invariant($"vector4({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00}, {h:0.00})")
            : Invariant($"vector3({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00})"),
    };
    public static string List(IEnumerable<PositionItem> items, CopyFormat format)
    {
        // JSON rows always carry the heading field. C# and Lua rows end with their own comma,
        // while JSON separators come from the join below.
        var lines = items.Select(i => format switch
        {
            CopyFormat.Json =>
                Invariant($"  {{\"model\": \"{i.Name}\", \"x\": {i.Position.X:0.00}, \"y\": {i.Position.Y:0.00}, \"z\": {i.Position.Z:0.00}, \"heading\": {i.Heading:0.00}}}"),
            CopyFormat.CSharp =>
                "    " + Position(i.Position, i.Heading, format) + ", // " + i.Name,
            _ =>
                $"    {{ model = '{i.Name}', coords = {Position(i.Position, i.Heading, format)} }},",
        }).ToList();
        var text = new StringBuilder();
        switch (format)
        {
            case CopyFormat.Json:
                // Joining with commas leaves none after the last row, as JSON needs.
                text.Append("[\n").AppendJoin(",\n", lines).Append("\n]");
                break;
            case CopyFormat.CSharp:
                text.Append("new[]\n{\n").AppendJoin("\n", lines).Append("\n}");
                break;
            default:
                text.Append("{\n").AppendJoin("\n", lines).Append("\n}");
                break;
        }
        return text.ToString();
    }
    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator on systems that use a comma.
    /// </summary>
    static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
