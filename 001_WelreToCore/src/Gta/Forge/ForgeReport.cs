/*
 * Holds a bone record with its skeleton-space position, and a report that gathers file entries and
 * messages, counting as successful only while no error is recorded.
 */
using System.Numerics;

namespace WelreTo.Core.Gta.Forge;

/// <summary>A skeleton bone plus its resolved skeleton-space position.</summary>
public sealed record ForgeBone(string Name, int Tag, int Index, int Parent, Vector3 Position);

public sealed class ForgeReport
{
    public bool Ok => Errors.Count == 0;
    public string? Folder;
    public List<string> Files = new();
    public List<string> Info = new();
    public List<string> Warnings = new();
    public List<string> Errors = new();

    /// <summary>
    /// Errors come first with an "ERROR: " prefix, then warnings with "Warning: ", then info lines
    /// unprefixed, all joined by newlines.
    /// </summary>
    public override string ToString() => string.Join("\n",
        Errors.Select(e => "ERROR: " + e).Concat(Warnings.Select(w => "Warning: " + w)).Concat(Info));
}
