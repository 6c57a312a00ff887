/*
 * Gathers the outcome of one export: the output files, the model, entity and collision-triangle
 * counts, and info, warning and error messages. The export counts as successful when no errors
 * were recorded. ToString lists errors first, then warnings, then plain info lines.
 */
using System.IO.Compression;
using System.Text;
using CodeWalker.GameFiles;

namespace WelreTo.Core.Gta.Export;

public sealed class ExportReport
{
    public string? ResourceFolder;
    public MloLayout? Layout;
    public List<string> Files = new();
    public List<string> Info = new();
    public List<string> Warnings = new();
    public List<string> Errors = new();
    public int Models, Entities, CollisionTriangles;
    public bool Ok => Errors.Count == 0;
    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var e in Errors) sb.AppendLine("ERROR: " + e);
        foreach (var w in Warnings) sb.AppendLine("Warning: " + w);
        foreach (var i in Info) sb.AppendLine(i);
        return sb.ToString();
    }
}
