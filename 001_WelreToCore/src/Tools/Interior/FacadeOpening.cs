using System.Numerics;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// A door or window on a building's outer wall.
/// </summary>
public sealed class FacadeOpening
{
	public bool Door;

	/// <summary>One point on its centreline at floor level, and the way it faces.</summary>
	public Vector3 At;
	public Vector2 Inward;

	public float Width;
	public float Sill;
	public float Top;

	public string Source;
	public float Score;

	/// <summary>Storey of the wall it opens on, counted from the ground up.</summary>
	public int Level;

	/// <summary>
	/// Defaults to true, so a new opening counts until turned off.
	/// </summary>
	public bool Use = true;

	/// <summary>
	/// Source may be unset, in which case the parentheses come out empty.
	/// </summary>
	public override string ToString() =>
		$"{(Door ? "door" : "window")} {Width:0.0} m at {At.X:0.0},{At.Y:0.0},{At.Z:0.0} ({Source})";
}
