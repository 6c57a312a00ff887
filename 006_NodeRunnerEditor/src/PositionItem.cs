using System.Numerics;

namespace NodeRunner.Editor;

/// <summary>One entry of a levelloadingnullobjects or restarts list.</summary>
public readonly record struct PositionItem(string Name, Vector3 Position, float Heading);
