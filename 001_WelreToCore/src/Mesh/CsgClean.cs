using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// Cleanup pass for CSG results. Boolean output is triangulated with vertices shared between
/// neighbours, which leaves flat areas split into many small faces.
///
/// This pass merges coplanar connected faces (same material, same plane) and rebuilds each
/// patch from its outer border only: as merged axis-aligned quads where the border allows it,
/// otherwise as polygons traced along the border.
///
/// Only ever applied when the result is still a closed valid mesh and the volume is unchanged,
/// otherwise the unmodified result is kept.
/// </summary>
public static class CsgClean
{
	// World units.
	const float Eps = 1e-5f;

	// Most cut lines per axis beyond the ones forced by straight-through border vertices.
	const int MaxCuts = 14;

	/// <summary>
	/// Removes vertices shared by exactly two polygons that lie on the straight line between the
	/// same two neighbours in both, so dropping them changes no geometry.
	/// </summary>
	public static void DissolveCollinear(PolyMesh m) => DissolveCollinear(m, null);

	static void DissolveCollinear(PolyMesh m, Dictionary<Face, int>? region)
	{
		// After removing a vertex its neighbour can become removable too, so repeat until
		// nothing moves.
		for(int round = 0; round < 8; round++)
		{
			var vertIndex = new Dictionary<int, List<int>>();
			for(int f = 0;f < m.Faces.Count;f++)
			{
				var v = m.Faces[f].V;
				for(int k = 0;k < v.Length;k++)
				{
					if(!vertIndex.TryGetValue(v[k], out var list)) vertIndex[v[k]] = list = new List<int>(2);
					if(!list.Contains(f)) list.Add(f);
				}
			}

			var changed = false;
			var removed = new HashSet<int>();
			foreach(var (v, list) in vertIndex)
			{
				if(list.Count != 2) continue;
				// A face already edited this round has stale neighbour data in vertIndex, so it
				// waits for the next round.
				if(list.Any(removed.Contains)) continue;

				// Faces of a kept region are never touched.
				if(region != null && list.Any(f => region.GetValueOrDefault(m.Faces[f]) == Kept)) continue;

				// Both faces must keep v on the SAME two neighbours, otherwise one of them was
				// contributing geometry at this vertex and deleting it changes the mesh.
				(int, int)? nb = null;
				var ok = true;
				foreach(var f in list)
				{
					var face = m.Faces[f];
					// A triangle would drop to two vertices.
					if(face.V.Length <= 3) { ok = false; break; }
					var i = Array.IndexOf(face.V, v);
					var a = face.V[(i + face.V.Length - 1) % face.V.Length];
					var b = face.V[(i + 1) % face.V.Length];
					var key = a < b ? (a, b) : (b, a);
					if(!nb.HasValue) nb = key;
					else if(nb.Value != key) { ok = false; break; }
				}
				if(!ok || !nb.HasValue) continue;

				// Collinear only. Removing a real corner would change the outline.
				var p = m.Verts[nb.Value.Item1];
				var q = m.Verts[nb.Value.Item2];
				var seg = q - p;
				var len2 = seg.LengthSquared();
				if(len2 < 1e-12f) continue;
				var t = Vector3.Dot(m.Verts[v] - p, seg) / len2;
				// Strictly between the neighbours; a vertex beyond either end is a real corner.
				if(t <= 0f || t >= 1f) continue;
				if(Vector3.DistanceSquared(p + seg * t, m.Verts[v]) > 1e-10f) continue;

				foreach(var f in list)
				{
					var face = m.Faces[f];
					var i = Array.IndexOf(face.V, v);
					face.V = face.V.Where((_, k) => k != i).ToArray();
					face.UV = face.UV.Where((_, k) => k != i).ToArray();
					face.Col = face.Col.Where((_, k) => k != i).ToArray();
					if(face.Col1 != null) face.Col1 = face.Col1.Where((_, k) => k != i).ToArray();
					removed.Add(f);
				}
				changed = true;
			}
			if(!changed) break;
		}
	}

	static bool RebuildFlatAreas(PolyMesh m, Dictionary<Face, int>? region)
	{
		var n = m.Faces.Count;
		var normals = new Vector3[n];
		var offsets = new float[n];
		for(int i = 0;i < n;i++)
		{
			normals[i] = m.FaceNormal(i);
			offsets[i] = Vector3.Dot(normals[i], m.Verts[m.Faces[i].V[0]]);
		}

		// Union-find over faces that are coplanar AND connected. The plane test alone would fuse
		// the two corners of an L-shaped part into one region and fill the notch back in.
		var parent = Enumerable.Range(0, n).ToArray();
		int Find(int x) { while(parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }

		var edges = new Dictionary<EdgeKey, List<int>>();
		for(int f = 0;f < n;f++)
		{
			var face = m.Faces[f];
			for(int k = 0;k < face.V.Length;k++)
			{
				var key = EdgeKey.Make(face.V[k], face.V[(k + 1) % face.V.Length]);
				if(!edges.TryGetValue(key, out var list)) edges[key] = list = new List<int>(2);
				list.Add(f);
			}
		}
		foreach(var list in edges.Values)
		{
			// Edges used by one or by more than two faces never join regions.
			if(list.Count != 2) continue;
			var a = list[0];
			var b = list[1];

			// Never across a region boundary, and never into a kept region.
			if(region != null)
			{
				var ra = region.GetValueOrDefault(m.Faces[a]);
				var rb = region.GetValueOrDefault(m.Faces[b]);
				if(ra == Kept || rb == Kept || ra != rb) continue;
			}

			if(m.Faces[a].MatId != m.Faces[b].MatId) continue;
			// Normals must agree within about 0.26 degrees and plane offsets within 1e-4 for two
			// faces to join.
			if(Vector3.Dot(normals[a], normals[b]) <= 0.99999f) continue;
			if(MathF.Abs(offsets[a] - offsets[b]) >= 1e-4f) continue;
			parent[Find(a)] = Find(b);
		}

		var groups = Enumerable.Range(0, n)
			.GroupBy(Find)
			.Select(g => g.ToList())
			.ToList();

		// Vertex weld key on a 1e-4 grid, so rebuilt patches reuse the mesh's existing vertices.
		(long, long, long) Key(Vector3 p) => ((long)MathF.Round(p.X / 1e-4f), (long)MathF.Round(p.Y / 1e-4f), (long)MathF.Round(p.Z / 1e-4f));
		var replaced = new HashSet<int>();
		var added = new List<Face>();
		var any = false;
		// Index the existing vertices so a rebuilt patch stitches onto the rest of the surface
		// instead of opening seams.
		var vertKey = new Dictionary<(long, long, long), int>();
		// TryAdd keeps the first vertex for each grid key, so duplicates already in the mesh map
		// to the lowest index.
		for(int v = 0;v < m.Verts.Count;v++) vertKey.TryAdd(Key(m.Verts[v]), v);

		foreach(var patch in groups)
		{
			// A lone quad, or a lone face of a kept region, is left as it is.
			if(patch.Count == 1 && (m.Faces[patch[0]].V.Length <= 4 || (region != null && region.GetValueOrDefault(m.Faces[patch[0]]) == Kept))) continue;

			var rebuilt = Rebuild(m, patch, normals[patch[0]], vertKey, Key);
			if(rebuilt == null) continue;
			// A rebuild that produced exactly what was there is not a change.
			if(rebuilt.Count == patch.Count && patch.All(i => m.Faces[i].V.Length == 4)) continue;
			foreach(var i in patch) replaced.Add(i);
			if(region != null)
			{
				var rg = region.GetValueOrDefault(m.Faces[patch[0]]);
				foreach(var f in rebuilt) region[f] = rg;
			}
			added.AddRange(rebuilt);
			any = true;
		}
		if(!any) return false;

		var next = new List<Face>(m.Faces.Count - replaced.Count + added.Count);
		for(int i = 0;i < m.Faces.Count;i++) if(!replaced.Contains(i)) next.Add(m.Faces[i]);
		next.AddRange(added);
		m.Faces = next;
		return true;
	}

	static List<Face>? Rebuild(PolyMesh m, List<int> faces, Vector3 n, Dictionary<(long, long, long), int> vertKey, Func<Vector3, (long, long, long)> key)
	{
		// Plane basis.
		var V = MathF.Abs(n.Z) < .9f ? Vector3.UnitZ - n * n.Z : Vector3.UnitY - n * n.Y;
		if(V.LengthSquared() < 1e-8f) return null;
		V = Vector3.Normalize(V);
		var U = Vector3.Normalize(Vector3.Cross(V, n));
		// O is an existing vertex, so the patch's plane coordinates stay small and float error
		// near it stays low.
		var O = m.Verts[m.Faces[faces[0]].V[0]];
		Vector2 To(Vector3 p) => new(Vector3.Dot(p - O, U), Vector3.Dot(p - O, V));
		Vector3 From(Vector2 p) => O + U * p.X + V * p.Y;

		// Boundary = edges used by exactly one face.
		var use = new Dictionary<EdgeKey, int>();
		foreach(var f in faces)
		{
			var face = m.Faces[f];
			for(int i = 0; i < face.V.Length; i++)
			{
				var k = EdgeKey.Make(face.V[i], face.V[(i + 1) % face.V.Length]);
				use[k] = use.TryGetValue(k, out var c) ? c + 1 : 1;
			}
		}
		var border0 = new List<(Vector2 a, Vector2 b)>();
		foreach(var f in faces)
		{
			var face = m.Faces[f];
			for(int i = 0;i < face.V.Length;i++)
			{
				var a = face.V[i];
				var b = face.V[(i + 1) % face.V.Length];
				// Interior edges are shared by two faces of the patch and counted twice; only
				// count 1 belongs to the outline.
				if(use[EdgeKey.Make(a, b)] != 1) continue;
				border0.Add((To(m.Verts[a]), To(m.Verts[b])));
			}
		}
		if(border0.Count < 3) return null;

		// An outline with any slanted edge can't be covered by axis-aligned boxes; it is rebuilt
		// as polygons instead.
		foreach(var (a, b) in border0)
		{
			// An edge counts as axis-aligned when either coordinate differs by at most Eps.
			if(MathF.Abs(a.X - b.X) <= Eps || MathF.Abs(a.Y - b.Y) <= Eps) continue;
			return Bridged(m, faces, n, O, U, V, border0, To, vertKey, key);
		}

		// ---------------------------------------------------------------- partition
		// Cut lines run through every corner of the outline. A cell is inside when a ray from its
		// centre crosses the vertical border edges an odd number of times; inside cells then merge
		// into larger quads.
		var xs = Distinct(border0.SelectMany(e => new[] { e.a.X, e.b.X }));
		var ys = Distinct(border0.SelectMany(e => new[] { e.a.Y, e.b.Y }));

		// Border vertices where the border runs straight on are shared with neighbouring faces;
		// their coordinates stay cut lines so the seam stays closed.
		(long, long) K2(Vector2 v) => ((long)MathF.Round(v.X / Eps), (long)MathF.Round(v.Y / Eps));
		var validXAt = new List<float>();
		var validYAt = new List<float>();
		var grid = new Dictionary<(long, long), List<bool>>();
		foreach(var (a, b) in border0)
		{
			var vy = MathF.Abs(a.X - b.X) <= Eps; // edge runs along Y
			foreach(var p in new[] { a, b })
			{
				var k = K2(p);
				if(!grid.TryGetValue(k, out var list)) grid[k] = list = new List<bool>(2);
				list.Add(vy);
			}
		}
		foreach(var (a, b) in border0)
		{
			foreach(var p in new[] { a, b })
			{
				var types = grid[K2(p)];
				// A point seen by exactly two border edges of the same direction is a
				// straight-through vertex; a corner has one of each direction and is not forced.
				if(types.Count != 2 || types[0] != types[1]) continue;
				if(types[0]) validYAt.Add(p.Y);
				else validXAt.Add(p.X);
			}
		}
		validXAt = Distinct(validXAt);
		validYAt = Distinct(validYAt);

		// Too many cut lines: leave the patch as it is.
		if(xs.Count - validXAt.Count > MaxCuts || ys.Count - validYAt.Count > MaxCuts || (long)xs.Count * ys.Count > 40000) return null;
		var upright = border0.Where(e => MathF.Abs(e.a.X - e.b.X) <= Eps).ToList();

		var cells = new List<Quad>();
		for(int i = 0;i + 1 < xs.Count;i++) for(int j = 0;j + 1 < ys.Count;j++)
		{
			var cx = (xs[i] + xs[i + 1]) * .5f;
			var cy = (ys[j] + ys[j + 1]) * .5f;
			var crossing = 0;
			foreach(var (a, b) in upright)
				if(a.X < cx && a.Y > cy != b.Y > cy) crossing++;
			if((crossing & 1) == 1) cells.Add(new Quad { Xa = xs[i], Xb = xs[i + 1], Ya = ys[j], Yb = ys[j + 1] });
		}
		if(cells.Count == 0) return null;
		cells = MergeCells(cells, validXAt, validYAt);

		// The cells must cover exactly the outline's area, otherwise the patch is left alone.
		var borderArea = 0f;
		foreach(var (a, b) in border0) borderArea += (a.X * b.Y - b.X * a.Y);
		borderArea = MathF.Abs(borderArea) * .5f;
		var cellArea = cells.Sum(c => (c.Xb - c.Xa) * (c.Yb - c.Ya));
		// The shoelace area of the border (holes run the other way and subtract) must match the
		// summed cell area within 0.1% or at least 0.001 units.
		if(MathF.Abs(borderArea - cellArea) > 1e-3f * MathF.Max(1f, borderArea)) return null;

		var fit = FitUv(m, faces, To);
		var proto = m.Faces[faces[0]];
		var col0 = proto.Col[0];

		// Emit each merged cell as one quad, reusing welded vertices where they exist.
		var outCells = new List<Face>();
		foreach(var cell in cells)
		{
			var pts2 = new[] { (cell.Xa, cell.Ya), (cell.Xb, cell.Ya), (cell.Xb, cell.Yb), (cell.Xa, cell.Yb) };
			var idx = pts2.Select(p => {
				var pos = From(new Vector2(p.Item1, p.Item2));
				var K = key(pos);
				if(vertKey.TryGetValue(K, out var v)) return v;
				v = m.AddVertex(pos);
				vertKey[K] = v;
				return v;
			}).ToArray();

			var cell2 = new Face(idx, proto.MatId, proto.Smooth)
			{
				UV = pts2.Select(p => fit(p.Item1, p.Item2)).ToArray(),
				Col = Enumerable.Repeat(col0, 4).ToArray(),
				Col1 = proto.Col1 != null ? Enumerable.Repeat(proto.Col1![0], 4).ToArray() : null
			};
			// Keep the original outward winding.
			if(Vector3.Dot(Vector3.Cross(m.Verts[idx[1]] - m.Verts[idx[0]], m.Verts[idx[2]] - m.Verts[idx[0]]), n) < 0)
			{
				Array.Reverse(cell2.V);
				Array.Reverse(cell2.UV);
			}
			outCells.Add(cell2);
		}
		return outCells;
	}

	/// <summary>
	/// Merges the cells rows first, and again with the axes swapped, and keeps whichever result
	/// covers the patch in fewer boxes.
	/// </summary>
	static List<Quad> MergeCells(List<Quad> cells, List<float> forcedX, List<float> forcedY)
	{
		static Quad T(Quad q) => new() { Xa = q.Ya, Xb = q.Yb, Ya = q.Xa, Yb = q.Xb };
		var a = MergeRowsFirst(cells, forcedX, forcedY);
		var b = MergeRowsFirst(cells.Select(T).ToList(), forcedY, forcedX).Select(T).ToList();
		// Ties keep the swapped result b; only a strictly larger b falls back to the rows-first
		// result.
		return b.Count > a.Count ? a : b;
	}

	static List<Quad> MergeRowsFirst(List<Quad> cells, List<float> forcedX, List<float> forcedY)
	{
		bool CutX(float x) => forcedX.Any(l => Near(l, x));
		bool CutY(float y) => forcedY.Any(m => Near(m, y));

		var merged = new List<Quad>();
		// Rows are keyed on Ya rounded to Eps, so cells only join sideways when their bottoms
		// agree within the grid; the second pass then groups by identical X span before stacking
		// vertically.
		foreach(var g in cells.GroupBy(c => MathF.Round(c.Ya / Eps)))
		{
			var row = g.OrderBy(c => c.Xa).ToList();
			Quad? cur = null;
			foreach(var cell in row)
			{
				// A forced cut line has to stay a boundary.
				if(cur != null && Near(cur.Xb, cell.Xa) && !CutX(cell.Xa)) cur.Xb = cell.Xb;
				else merged.Add(cur = new Quad { Xa = cell.Xa, Xb = cell.Xb, Ya = cell.Ya, Yb = cell.Yb });
			}
		}
		var rows = new List<Quad>();
		foreach(var g in merged.GroupBy(c => (MathF.Round(c.Xa / Eps), MathF.Round(c.Xb / Eps))))
		{
			var col = g.OrderBy(c => c.Ya).ToList();
			Quad? cur = null;
			foreach(var cell in col)
			{
				if(cur != null && Near(cur.Yb, cell.Ya) && !CutY(cell.Ya)) cur.Yb = cell.Yb;
				else rows.Add(cur = new Quad { Xa = cell.Xa, Xb = cell.Xb, Ya = cell.Ya, Yb = cell.Yb });
			}
		}
		return rows;
	}

	/// <summary>
	/// Rebuilds a patch with a slanted border as polygons. The border loops are traced, each hole
	/// is joined to the surrounding border by horizontal cuts from its leftmost and rightmost
	/// corners, and the loops of the resulting edge set become the new faces.
	/// </summary>
	static List<Face>? Bridged(PolyMesh m, List<int> faces, Vector3 n, Vector3 O, Vector3 U, Vector3 V, List<(Vector2 a, Vector2 b)> border0, Func<Vector3, Vector2> to2, Dictionary<(long, long, long), int> vertKey, Func<Vector3, (long, long, long)> key)
	{
		var pts = new List<Vector2>();
		var at = new Dictionary<(long, long), int>();
		int Id(Vector2 p) { var k2 = GridKey(p); if(at.TryGetValue(k2, out var i)) return i; pts.Add(p); at[k2] = pts.Count - 1; return pts.Count - 1; }

		var half = border0.Select(e => (Id(e.a), Id(e.b))).Where(e => e.Item1 != e.Item2).ToList();
		var next = new Dictionary<int, int>();
		foreach(var (a, b) in half)
		{
			// Two boundary edges out of one vertex means a pinch point; loop extraction below would
			// silently overwrite next[] and drop an edge. Leave those patches untouched.
			if(next.ContainsKey(a)) return null;
			next[a] = b;
		}

		var seen = new HashSet<int>();
		var loops = new List<List<int>>();
		foreach(var (s, _) in half)
		{
			if(seen.Contains(s)) continue;
			var loop = new List<int>();
			var v = s;
			while(seen.Add(v))
			{
				loop.Add(v);
				// An open chain (a vertex with no outgoing boundary edge) means the border is not
				// a set of closed loops, so the patch is left alone.
				if(!next.TryGetValue(v, out v)) return null;
			}
			if(v != s) return null;
			loops.Add(loop);
		}

		// Outer = counter-clockwise, holes run clockwise.
		float Area(List<int> l)
		{
			float s = 0;
			for(int i = 0;i < l.Count;i++)
			{
				var p = pts[l[i]];
				var q = pts[l[(i + 1) % l.Count]];
				s += p.X * q.Y - q.X * p.Y;
			}
			return s * .5f;
		}
		var outer = loops.Where(l => Area(l) > 0).ToList();
		var holes = loops.Where(l => Area(l) < 0).ToList();
		// Exactly one counter-clockwise loop is required; two separate outer loops in one patch
		// are not handled and the patch is skipped.
		if(outer.Count != 1) return null;

		var totalArea = Area(outer[0]) + holes.Sum(Area);
		if(totalArea <= 0) return null;

		var edges = new List<(int a, int b)>(half);

		void Split(int e, int p)
		{
			var (a, b) = edges[e];
			edges[e] = (a, p);
			edges.Add((p, b));
		}

		// Shoots a horizontal ray from a vertex and joins it to the nearest edge it hits, in both
		// directions.
		bool Bridge(int from, int dir)
		{
			var o = pts[from];
			var best = float.MaxValue;
			var hit = -1;
			var hitX = 0f;
			for(int i = 0;i < edges.Count;i++)
			{
				var (a, b) = edges[i];
				// Edges touching the start vertex are skipped so the ray doesn't hit the hole's
				// own adjacent edges at distance zero.
				if(a == from || b == from) continue;
				var pa = pts[a];
				var pb = pts[b];
				// Half-open straddle test: an endpoint exactly at o.Y counts on the lower side, so
				// a ray through a shared vertex hits only one of its two edges.
				if(pa.Y > o.Y == pb.Y > o.Y) continue;
				var x = pa.X + (o.Y - pa.Y) / (pb.Y - pa.Y) * (pb.X - pa.X);
				var d = (x - o.X) * dir;
				if(d > Eps && d < best) { best = d; hit = i; hitX = x; }
			}
			if(hit < 0) return false;

			var q = new Vector2(hitX, o.Y);
			var (ha, hb) = edges[hit];
			// A hit within 1e-4 of an existing endpoint reuses that vertex instead of splitting,
			// which avoids a near-zero-length edge.
			var target = Vector2.Distance(q, pts[ha]) <= 1e-4f ? ha : Vector2.Distance(q, pts[hb]) <= 1e-4f ? hb : -1;
			if(target < 0)
			{
				target = Id(q);
				Split(hit, target);
			}
			edges.Add((from, target));
			// The bridge is added in both directions so each side of the cut belongs to a
			// different face loop when traced.
			edges.Add((target, from));
			return true;
		}

		foreach(var hole in holes)
		{
			// Bridging from both the leftmost and rightmost corner cuts the hole's ring into two
			// pieces; one bridge alone would leave a single face wrapping around the hole.
			var left = hole.OrderBy(i => pts[i].X).ThenBy(i => pts[i].Y).First();
			var right = hole.OrderByDescending(i => pts[i].X).ThenByDescending(i => pts[i].Y).First();
			if(!Bridge(left, -1) || !Bridge(right, 1)) return null;
		}

		// Trace the faces of the bridged edge set, always taking the sharpest turn at each vertex.
		var outgoing = edges.Select((e, i) => (e, i))
			.GroupBy(x => x.e.a)
			.ToDictionary(g => g.Key, g => g.Select(x => x.i).ToList());
		var used = new bool[edges.Count];
		var faceLoops = new List<List<int>>();
		for(int start = 0;start < edges.Count;start++)
		{
			if(used[start]) continue;
			var loop = new List<int>();
			var edge = start;
			var steps = 0;
			while(!used[edge])
			{
				used[edge] = true;
				var (tail, head) = edges[edge];
				loop.Add(tail);
				// The step cap guards against an endless trace when edges form an unexpected
				// cycle.
				if(!outgoing.TryGetValue(head, out var outs) || ++steps > 100000) return null;
				var back = pts[tail] - pts[head];
				var inAngle = MathF.Atan2(back.Y, back.X);
				var chosen = -1;
				var bestTurn = -1f;
				foreach(var c in outs)
				{
					var d = pts[edges[c].b] - pts[head];
					var turn = MathF.Atan2(d.Y, d.X) - inAngle;
					while(turn < 0f) turn += MathF.Tau;
					while(turn >= MathF.Tau) turn -= MathF.Tau;
					// Going straight back along the incoming edge gets turn 0, the lowest rank, so
					// a dead end is only taken when nothing else leaves the vertex.
					if(edges[c].b == tail) turn = 0f;
					if(turn > bestTurn) { bestTurn = turn; chosen = c; }
				}
				edge = chosen;
			}
			if(edge != start || loop.Count < 3) return null;
			faceLoops.Add(loop);
		}

		var rebuiltArea = faceLoops.Sum(Area);
		// Every traced face must run counter-clockwise and together they must match outer area
		// minus holes, within 0.1%; otherwise the trace went wrong and the patch is left alone.
		if(faceLoops.Any(pl => Area(pl) <= 0) || MathF.Abs(rebuiltArea - totalArea) > 0.001f * MathF.Max(1f, totalArea))
			return null;

		var fit = FitUv(m, faces, to2);
		var proto = m.Faces[faces[0]];
		var outFaces = new List<Face>();
		foreach(var pl in faceLoops)
		{
			var idxs = pl.Select(i => {
				var p3 = O + U * pts[i].X + V * pts[i].Y;
				var K2 = key(p3);
				if(vertKey.TryGetValue(K2, out var v)) return v;
				v = m.AddVertex(p3);
				vertKey[K2] = v;
				return v;
			}).ToArray();
			var f = new Face(idxs, proto.MatId, proto.Smooth)
			{
				UV = pl.Select(i => fit(pts[i].X, pts[i].Y)).ToArray(),
				Col = Enumerable.Repeat(proto.Col[0], idxs.Length).ToArray(),
				Col1 = proto.Col1 != null ? Enumerable.Repeat(proto.Col1[0], idxs.Length).ToArray() : null
			};
			if(Vector3.Dot(m.FaceNormal(f), n) < 0) { Array.Reverse(f.V); Array.Reverse(f.UV); }
			outFaces.Add(f);
		}
		return outFaces;
	}

	static List<float> Distinct(IEnumerable<float> values)
	{
		var sorted = values.OrderBy(v => v).ToList();
		var list = new List<float>();
		foreach(var v in sorted)
			if(list.Count == 0 || v - list[^1] > Eps)
				list.Add(v);
		return list;
	}

	/// <summary>
	/// Least-squares affine fit (u = a·x + b·y + c, likewise v) of the patch's UVs over the plane
	/// coordinates of its vertices.
	/// </summary>
	static Func<float, float, Vector2> FitUv(PolyMesh m, List<int> faces, Func<Vector3, Vector2> to2)
	{
		double sxx = 0, sxy = 0, sx = 0, syy = 0, sy = 0, n = 0;
		var bu = new double[3];
		var bv = new double[3];
		foreach(var f in faces)
		{
			var face = m.Faces[f];
			for(int i = 0;i < face.V.Length;i++)
			{
				var p2 = to2(m.Verts[face.V[i]]);
				double x = p2.X, y = p2.Y;
				var uv = face.UV[i];
				sxx += x * x; sxy += x * y; sx += x; syy += y * y; sy += y; n += 1;
				bu[0] += x * uv.X; bu[1] += y * uv.X; bu[2] += uv.X;
				bv[0] += x * uv.Y; bv[1] += y * uv.Y; bv[2] += uv.Y;
			}
		}
		var M = new double[,] { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, n } };
		var cu = Solve3(M, bu);
		var cv = Solve3(M, bv);
		if(cu == null || cv == null)
		{
			var u0 = m.Faces[faces[0]].UV[0];
			// A degenerate system (near-collinear points) has no fit. Fall back to the first
			// face's first UV.
			return (x, y) => u0;
		}
		var cu2 = cu; var cv2 = cv;
		return (x, y) => new Vector2((float)(cu2[0] * x + cu2[1] * y + cu2[2]), (float)(cv2[0] * x + cv2[1] * y + cv2[2]));
	}

	/// <summary>
	/// Solves a 3x3 system by Gaussian elimination with partial pivoting. Returns null when a
	/// pivot falls below 1e-12, so a degenerate fit doesn't blow up into huge coefficients.
	/// </summary>
	static double[] Solve3(double[,] a, double[] b)
	{
		var m = new double[3, 4];
		for(int i = 0;i < 3;i++) { for(int j = 0;j < 3;j++) m[i, j] = a[i, j]; m[i, 3] = b[i]; }
		for(int col = 0;col < 3;col++)
		{
			var pivot = col;
			for(int r = col + 1;r < 3;r++) if(Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
			// A pivot below 1e-12 gives up; the null reaches FitUv, which falls back to a constant
			// UV.
			if(Math.Abs(m[pivot, col]) < 1e-12) return null!;
			for(int c = 0;c < 4;c++) (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
			for(int r = 0;r < 3;r++)
			{
				if(r == col) continue;
				var factor = m[r, col] / m[col, col];
				for(int c = 0;c < 4;c++) m[r, c] -= factor * m[col, c];
			}
		}
		return new[] { m[0, 3] / m[0, 0], m[1, 3] / m[1, 1], m[2, 3] / m[2, 2] };
	}

	/// <summary>Exposed so the pipeline can sanity check the cleaned mesh.</summary>
	public static float Volume(PolyMesh m)
	{
		double sum = 0;
		foreach(var f in m.Faces)
			foreach(var (a, b, c) in Triangulator.Triangulate(m, f))
				sum += Vector3.Dot(m.Verts[f.V[a]], Vector3.Cross(m.Verts[f.V[b]], m.Verts[f.V[c]]));
		return (float)(sum / 6.0);
	}

	internal static bool Near(float a, float b) => MathF.Abs(a - b) <= Eps;

	internal static (long, long) GridKey(Vector2 p) => ((long)MathF.Round(p.X / Eps), (long)MathF.Round(p.Y / Eps));

	// ------------------------------------------------------------------

	/// <summary>One cell of the boundary-aligned grid, later merged into a larger quad.</summary>
	sealed class Quad
	{
		public float Xa, Xb, Ya, Yb;
	}

	public const int Kept = int.MinValue;

	public static PolyMesh Clean(PolyMesh m) => Clean(m, null);

	public static PolyMesh Clean(PolyMesh m, IDictionary<Face, int>? region)
	{
		// Only closed manifold input is touched, so the same check on the result compares like
		// with like.
		if(m.Faces.Count == 0 || !m.IsClosedManifold(out _)) return m;
		var before = Volume(m);
		var best = m;

		try
		{
			var clone = m.Clone();

			// A mapping onto the clone's own face objects.
			Dictionary<Face, int>? cloneRegion = null;
			if(region != null)
			{
				cloneRegion = new Dictionary<Face, int>(ReferenceEqualityComparer.Instance);
				// The clone's face list lines up by index with the original, so region labels
				// carry over by position.
				for(int i = 0;i < m.Faces.Count;i++) if(region.TryGetValue(m.Faces[i], out var g)) cloneRegion[clone.Faces[i]] = g;
			}

			// Repeat the rebuild until it changes nothing.
			DissolveCollinear(clone, cloneRegion);
			for(int round = 0;round < 3;round++)
			{
				var rebuilt = RebuildFlatAreas(clone, cloneRegion);
				// Rebuilt patches can place vertices mid-edge of a neighbour, so T-junctions are
				// fixed after each round before the manifold check.
				Csg.FixTJunctions(clone, 1e-4f);
				if(!rebuilt) break;
			}
			clone.RemoveUnusedVertices();

			// Volume must agree within 0.1% (or 0.001 absolute for small meshes); otherwise the
			// original is returned.
			if(clone.IsClosedManifold(out _) && MathF.Abs(Volume(clone) - before) <= 1e-3f * MathF.Max(1, MathF.Abs(before))) best = clone;
		}
		catch { }

		return best;
	}
}
