/*
 * Edits a drawable resource's raw bytes in place, either hiding triangles or moving vertices, and
 * records the bytes it overwrites so the matching Restore overload can undo the change. Hiding
 * rewrites 16-bit little-endian index triples into degenerate ones. Moving transforms vertex
 * records in each geometry's vertex buffers and widens the stored bounding boxes and sphere radius
 * to cover the moved positions. The overload that takes a header works on a clone and serializes
 * it with ResourceFile.Write, so the caller's array stays unchanged.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Models
{
	public static class DrawablePatch
	{
		// Returns the indices that were overwritten, so that Restore can put them back.
		public static List<(int At, ushort Second, ushort Third)> HideTriangles(
			byte[] content, IEnumerable<(int TriangleStart, int SkippedTriangle)> triangles)
		{
			List<(int, ushort, ushort)> before = [];

			foreach ((int start, int skipped) in triangles)
			{
				// Each triangle is three ushort indices, or 6 bytes. For example, start 100 and
				// skipped 3 give at 118, so bytes 118 to 123 must lie inside content.
				int at = start + (skipped * 6);
				if (start < 0 || skipped < 0 || at + 6 > content.Length)
					throw new ArgumentOutOfRangeException(nameof(triangles));

				Span<byte> triangle = content.AsSpan(at);
				// Only the second and third indices are saved, because the first index is kept and
				// copied over them.
				before.Add((at, BinaryPrimitives.ReadUInt16LittleEndian(triangle[2..]),
					BinaryPrimitives.ReadUInt16LittleEndian(triangle[4..])));

				// All three indices the same: a degenerate triangle that draws nothing.
				ushort kept = BinaryPrimitives.ReadUInt16LittleEndian(triangle);
				BinaryPrimitives.WriteUInt16LittleEndian(triangle[2..], kept);
				BinaryPrimitives.WriteUInt16LittleEndian(triangle[4..], kept);
			}

			return before;
		}

		public static void Restore(byte[] content, IEnumerable<(int At, ushort Second, ushort Third)> before)
		{
			foreach ((int at, ushort second, ushort third) in before)
			{
				// Only the second and third indices are written back, since the first was never
				// changed. There is no bounds check, so entries must come from HideTriangles on
				// this same array.
				BinaryPrimitives.WriteUInt16LittleEndian(content.AsSpan(at + 2), second);
				BinaryPrimitives.WriteUInt16LittleEndian(content.AsSpan(at + 4), third);
			}
		}

		// Moves the given vertices of each geometry and grows its bounding boxes and sphere
		// to contain the moved positions. Returns the bytes that were changed, so that
		// Restore can put them back, or null if a geometry cannot be moved.
		public static List<(int At, byte[] Content)>? MoveVertices(byte[] content,
			IEnumerable<(DrawableReader.StoredGeometry Geometry, IReadOnlyCollection<int> Vertices)> parts, Matrix4x4 move)
		{
			List<(DrawableReader.StoredGeometry, IReadOnlyCollection<int>)> list = parts.ToList();
			// All geometries are checked before any write, so a null returned here leaves content
			// untouched.
			if (list.Any(p => p.Item1.Vertices == null))
				return null;

			List<(int, byte[])> before = [];
			HashSet<int> saved = [];
			// Save records an offset only the first time it is seen, so the stored bytes are the
			// original ones even if a vertex or box is touched again. Spans that fall outside
			// content are not saved.
			void Save(int at, int length)
			{
				if (at >= 0 && at + length <= content.Length && saved.Add(at))
					before.Add((at, content.AsSpan(at, length).ToArray()));
			}

			foreach ((DrawableReader.StoredGeometry geometry, IReadOnlyCollection<int> vertices) in list)
			{
				DrawableReader.StoredVertices v = geometry.Vertices!;

				// Apply the move in the bone's space: into it, move, and back.
				if (!Matrix4x4.Invert(v.Bone, out Matrix4x4 back))
				{
					// Changes already made to earlier geometries are undone first, so a null
					// result means content is back to its state before the call.
					Restore(content, before);
					return null;
				}
				// System.Numerics uses row vectors, so a vertex goes through Bone first, then
				// move, then the inverse of Bone.
				Matrix4x4 transform = v.Bone * move * back;

				// A geometry can have up to two vertex buffers, and a negative offset means that
				// buffer is absent.
				foreach (int start in new[] { v.At, v.SecondAt })
				{
					if (start < 0)
						continue;
					Span<byte> block = content.AsSpan(start, v.Count * v.Stride);
					foreach (int i in vertices)
					{
						if (i < 0 || i >= v.Count)
							continue;
						Save(start + (i * v.Stride), v.Stride);
						v.Transform(block, i, transform);
					}
				}

				// The bounds are grown from geometry.Positions transformed by move alone, not by
				// the bone-space transform applied to the buffers.
				List<Vector3> moved = vertices.Where(v => v >= 0 && v < geometry.Positions.Length)
					.Select(v => Vector3.Transform(geometry.Positions[v], move)).ToList();
				foreach (int box in geometry.Boxes)
				{
					// A box is 32 bytes: the minimum corner's three floats at offset 0 and the
					// maximum corner's at offset 16. The floats at +12 and +28 are left as they
					// are.
					Save(box, 32);
					Grow(content, box, moved);
				}
				if (geometry.SphereAt >= 0)
				{
					Save(geometry.SphereAt, 16);
					// The sphere is 16 bytes, with the center's three floats followed by the
					// radius at +12. Only the radius grows and the center stays fixed. For
					// example, center (0,0,0) with radius 1 and a moved point (3,0,0) gives radius
					// 3.
					GrowSphere(content, geometry.SphereAt, moved);
				}
			}

			return before;
		}

		public static void Restore(byte[] content, List<(int At, byte[] Content)> before)
		{
			// Newest first, in case a span was saved after another span overlapping it
			// was already changed.
			for (int i = before.Count - 1; i >= 0; i--)
				before[i].Content.CopyTo(content, before[i].At);
		}

		private static Vector3 Vector(byte[] content, int at)
		{
			Span<byte> bytes = content.AsSpan(at);
			return new Vector3(BinaryPrimitives.ReadSingleLittleEndian(bytes),
				BinaryPrimitives.ReadSingleLittleEndian(bytes[4..]),
				BinaryPrimitives.ReadSingleLittleEndian(bytes[8..]));
		}

		private static void WriteVector(byte[] content, int at, Vector3 v)
		{
			Span<byte> bytes = content.AsSpan(at);
			BinaryPrimitives.WriteSingleLittleEndian(bytes, v.X);
			BinaryPrimitives.WriteSingleLittleEndian(bytes[4..], v.Y);
			BinaryPrimitives.WriteSingleLittleEndian(bytes[8..], v.Z);
		}

		private static void Grow(byte[] content, int at, List<Vector3> points)
		{
			if (at < 0 || at + 32 > content.Length || points.Count == 0)
				return;
			Vector3 low = Vector(content, at);
			Vector3 high = Vector(content, at + 16);
			foreach (Vector3 point in points)
			{
				low = Vector3.Min(low, point);
				high = Vector3.Max(high, point);
			}
			WriteVector(content, at, low);
			WriteVector(content, at + 16, high);
		}

		private static void GrowSphere(byte[] content, int at, List<Vector3> points)
		{
			if (at < 0 || at + 16 > content.Length || points.Count == 0)
				return;
			Vector3 center = Vector(content, at);
			float radius = BinaryPrimitives.ReadSingleLittleEndian(content.AsSpan(at + 12));
			foreach (Vector3 point in points)
				radius = MathF.Max(radius, Vector3.Distance(center, point));
			BinaryPrimitives.WriteSingleLittleEndian(content.AsSpan(at + 12), radius);
		}

		public static byte[] HideTriangles(ResourceHeader header, byte[] content,
			IEnumerable<(int TriangleStart, int SkippedTriangle)> triangles)
		{
			// Hiding is done on a clone, so the caller's content is not modified and the returned
			// undo list is discarded.
			byte[] copy = (byte[])content.Clone();
			HideTriangles(copy, triangles);
			return ResourceFile.Write(header, copy);
		}
	}
}
