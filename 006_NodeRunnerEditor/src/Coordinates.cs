using System;
using System.Text.RegularExpressions;

namespace NodeRunner.Editor;

/// <summary>
/// Numbers pasted out of an exporter, stripped of the handful of wrappers it writes them in.
/// </summary>
/// <remarks>
/// Accepts <c>(55.307, -0.627, 4.914)</c>, <c>X=1820.0 Y=340.0 Z=512.0</c>, <c>(55, 165)</c>,
/// <c>Vector3(384.6f, 77.6f, 58.42578f)</c> and <c>{"x": ..., "y": ...}</c>.
/// </remarks>
public readonly partial record struct Coordinates(float X, float Y, float? Z, float? Heading)
{
	public static Coordinates? TryParse(string text)
	{
		// Wrappers are replaced by spaces, so "X=1820.0 Y=340.0 Z=512.0" splits into 1820.0, 340.0
		// and 512.0.
		var parts = Wrappers().Replace(text.Trim(), " ").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		// Two numbers give X and Y, a third gives Z and a fourth gives Heading. Any other count is
		// rejected.
		if (parts.Length is < 2 or > 4) return null;

		var numbers = new float[parts.Length];
		for (var i = 0; i < parts.Length; i++)
		{
			var part = parts[i];
			// A trailing f, as in 384.6f, is dropped so that the number parses.
			if (part.EndsWith('f')) part = part[..^1];
			// Parsing uses the invariant culture, so a comma never serves as a decimal point;
			// commas are separators. NaN and infinity are rejected.
			if (!float.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numbers[i])
				|| !float.IsFinite(numbers[i])) return null;
		}
		return new Coordinates(numbers[0], numbers[1], numbers.Length > 2 ? numbers[2] : null, numbers.Length > 3 ? numbers[3] : null);
	}

	/// <param name="fallbackZ">Where Z comes from when the paste did not carry one.</param>
	public System.Numerics.Vector3 ToVector3(float fallbackZ) => new(this.X, this.Y, Z ?? fallbackZ);

	/// <summary>
	/// The flat-ground direction the Heading names, for the preview's arrow.
	/// </summary>
	/// <remarks>
	/// Degrees, counter-clockwise from north as <c>+Y</c> is: heading 90 points along <c>-X</c>.
	/// </remarks>
	public System.Numerics.Vector2? HeadingDirection
		=> Heading is { } heading
			? new System.Numerics.Vector2(-System.MathF.Sin(heading * System.MathF.PI / 180), System.MathF.Cos(heading * System.MathF.PI / 180))
			: null;

	/// <summary>A component keyword, a bracket, a brace, an equals sign or a colon, which can only be text around the numbers rather than one of them.</summary>
	[GeneratedRegex(@"\b(?:vector[234]|vec[234]?)\b|""?\b(?:[xyzhw]|heading)""?\s*[=:]|[(){}\[\]=:]", RegexOptions.IgnoreCase)]
	private static partial Regex Wrappers();
}
