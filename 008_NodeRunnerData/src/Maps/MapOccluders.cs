using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>Occluder hulls for one map: the quantized boxes and the mesh models</summary>
public sealed record MapOccluders(
	IReadOnlyList<OccluderBox> Boxes,
	IReadOnlyList<OccluderModel> Models)
{
	public static readonly MapOccluders Empty = new(Array.Empty<OccluderBox>(), Array.Empty<OccluderModel>());

	public bool IsEmpty => this.Boxes.Count == 0 && this.Models.Count == 0;
}

/// <summary>An occluder box. <see cref="Quantized"/> rounds positions and dimensions to multiples of
/// <see cref="PositionUnit"/> and the angle through its sine and cosine scaled by <see cref="AngleUnit"/></summary>
///
/// <param name="Center">World space center position</param>
/// <param name="Size">Side lengths along the box's own axes before the angle rotates it</param>
/// <param name="Angle">Rotation about the z axis, radians</param>
/// <param name="Index">Index of the node that has the box</param>
public sealed record OccluderBox(int Index, Vector3 Center, Vector3 Size, float Angle)
{
	/// <summary>The quantization step of the positions and dimensions, in world units</summary>
	public const float PositionUnit = 0.25f;

	/// <summary>The quantization denominator of the angle: the sine and cosine of the angle, times this, are kept rounded off</summary>
	public const float AngleUnit = 16384f;

	/// <summary>This box rounded off to the quantization units, each dimension kept at least one unit wide,
	/// and the angle normalized to (-pi, pi] through its rounded sine and cosine</summary>
	public OccluderBox Quantized () {
		static Vector3 RoundVector (Vector3 v)
			=> new(
				Round(v.X),
				Round(v.Y),
				Round(v.Z));

		// Rounding the scaled sine and cosine before Atan2 snaps the angle to a grid of 1/16384
		// steps; Atan2 returns the result in (-pi, pi].
		float angle = MathF.Atan2(MathF.Round(MathF.Sin(this.Angle) * AngleUnit), MathF.Round(MathF.Cos(this.Angle) * AngleUnit));

		// Size is clamped to at least one unit so a box never collapses to zero thickness after
		// rounding.
		return this with {

			Center = RoundVector(this.Center),
			Size = Vector3.Max(RoundVector(this.Size), new(PositionUnit)),
			Angle = angle,
		};

		// With a unit of 0.25, 1.13 rounds to 1.25 and 0.1 rounds to 0, which the size clamp then
		// raises to 0.25.
		static float Round (float v) => MathF.Round(v / PositionUnit) * PositionUnit;
	}

	/// <summary>The eight corners in world space, ordered so that bit <c>0</c> picks the positive side along the
	/// box's <c>x</c> axis, bit <c>1</c> along its <c>y</c> axis and bit <c>2</c> along <c>z</c></summary>
	public Vector3 [] Corners () {
		// The box axes are the rotated unit x and its perpendicular, so Size.X lies along the
		// angle.
		Vector3 x = new(MathF.Cos(this.Angle), MathF.Sin(this.Angle), 0);
		Vector3 y = new(-x.Y, x.X, 0);
		Vector3 [] corners = new Vector3 [8];

		// Index bits choose the sign on each axis: corner 5 (binary 101) is +x, -y, +z.
		for (int i = 0; i < 8; i++)
			corners [i] = this.Center
				+ x * ((i & 1) != 0 ? 0.5f : -0.5f) * this.Size.X
				+ y * ((i & 2) != 0 ? 0.5f : -0.5f) * this.Size.Y
				+ Vector3.UnitZ * ((i & 4) != 0 ? 0.5f : -0.5f) * this.Size.Z;

		return corners;
	}

	/// <summary>A twelve-triangle list of the box's six faces, two triangles per face</summary>
	public Vector3 [] Triangles () {
		Vector3 [] c = this.Corners();

		// Each face lists its corners in a fixed winding, and the index order must match the bit
		// layout of Corners.
		return new int [] {

			0, 1, 3, 0, 3, 2,
			4, 6, 7, 4, 7, 5,
			0, 4, 5, 0, 5, 1,
			2, 3, 7, 2, 7, 6,
			0, 2, 6, 0, 6, 4,
			1, 5, 7, 1, 7, 3,
		}.Select(i => c [i]).ToArray();
	}
}

/// <summary>One occluder mesh</summary>
///
/// <param name="Index">Index of the node that has the model</param>
/// <param name="Vertices">Vertex positions in world units</param>
/// <param name="Indices">Triangle list indices into <see cref="Vertices"/></param>
public sealed record OccluderModel(int Index, IReadOnlyList<Vector3> Vertices, IReadOnlyList<byte> Indices)
{
	/// <summary>Number of triangles in the mesh</summary>
	public int TriangleCount => this.Indices.Count / 3;
}
