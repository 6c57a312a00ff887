/*
 * Works out which collision faces to cut when map entities are removed or moved. VolumeOf turns an
 * entity's archetype bounds and inverted transform into a cut volume. Plan gathers those volumes
 * per collision file found near each entity, reads each file once, and builds one FlatSurfaces per
 * collision kind over the combined XY extent. It then selects polygons and copies their triangles
 * into CollisionFileCut records. Follow runs the same pipeline for moved entities on edited meshes
 * and records each cut with its before-to-after transform. InvalidDataException read failures go
 * into the caller's errors list instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeRunner.Editor;

/// <summary>The collision a cut asset is hiding, picked out of the shared files rather than cut alone.</summary>
public sealed record CollisionFileCut(
	NodeRunner.Data.Collisions.CollisionFile File,
	IReadOnlySet<int> Polygons,
	IReadOnlyList<System.Numerics.Vector3> Triangles)
{
	/// <summary>
	/// Only the file name is kept; directories are dropped, and Plan sorts on this.
	/// </summary>
	public string FileName => System.IO.Path.GetFileName(this.File.Path);

	/// <summary>
	/// Triangles holds three vertices per triangle, so 12 vectors give 4 triangles.
	/// </summary>
	public int TriangleCount => this.Triangles.Count / 3;
}

/// <summary>The cut-and-remove planning for removed and moved entities.</summary>
public static class CollisionRemoval
{
	/// <summary>An archetype shorter than this once scaled counts as ground, and is only cut when ground removal is asked for.</summary>
	public const float MinHeight = 3f;

	/// <summary>
	/// Every CollisionKind value, so each file lookup queries all kinds.
	/// </summary>
	private static readonly NodeRunner.Data.Collisions.CollisionKind[] Kinds = System.Enum.GetValues<NodeRunner.Data.Collisions.CollisionKind>();

	/// <summary>The cut a removed entity's collision mesh is shaped to, or none when it has no mesh of its own.</summary>
	public static NodeRunner.Data.Collisions.CutVolume? VolumeOf
		(NodeRunner.Data.Maps.MapEntity entity,
		 NodeRunner.Data.Maps.Archetype archetype,
		 bool removeGround = false)
	{
		// A missing archetype or zero-size bounds (min equal to max) gives no volume.
		if (archetype == null || archetype.BoundsMin == archetype.BoundsMax) return null;
		// Only Z scale matters: bounds Z 0..2 scaled 1.2 give 2.4, below 3, so the entity is tight
		// ground, and the volume carries that flag.
		var tight = (archetype.BoundsMax.Z - archetype.BoundsMin.Z) * entity.Scale.Z < MinHeight;
		if (tight && !removeGround) return null;
		// The volume holds the world-to-local matrix, so a singular transform such as zero scale
		// yields nothing.
		if (!System.Numerics.Matrix4x4.Invert(entity.Transform, out var toLocal)) return null;
		return new NodeRunner.Data.Collisions.CutVolume(toLocal, archetype.BoundsMin, archetype.BoundsMax, tight);
	}

	/// <summary>
	/// The cuts a placement tool's moves leave behind, each carrying the transform from where it was to where it is.
	/// </summary>
	/// <remarks>
	/// Each moved entity's collision is cut out of the files around where it stood, and the cut is recorded with the
	/// change of transform, so the faces follow the move.
	/// </remarks>
	public static List<(string File, NodeRunner.Data.Collisions.CollisionMove Move)> Follow
		(NodeRunner.Data.Collisions.CollisionCatalog catalog,
		 NodeRunner.Data.Collisions.CollisionEdits edits,
		 IEnumerable<(NodeRunner.Data.Maps.MapEntity Entity, NodeRunner.Data.Maps.Archetype? Archetype, Placement Before, Placement After)> moved,
		 List<string> errors)
	{
		var volumes = new List<(NodeRunner.Data.Collisions.CutVolume Volume, System.Numerics.Matrix4x4 Change, System.Numerics.Vector3 Box, System.Numerics.Vector3 Top)>();
		foreach (var (entity, archetype, before, after) in moved)
		{
			// Interior entities are never followed.
			if (entity.Interior != null || entity.IsInterior) continue;
			if (archetype == null || archetype.BoundsMin == archetype.BoundsMax) continue;
			// Unlike VolumeOf, short entities are always skipped here, measured with the scale
			// before the move.
			if ((archetype.BoundsMax.Z - archetype.BoundsMin.Z) * before.Scale.Z < MinHeight) continue;
			if (!System.Numerics.Matrix4x4.Invert(before.Transform, out var toLocal)) continue;
			// With System.Numerics row vectors, a point times toLocal then after.Transform goes
			// from its old world spot through local space to its new one.
			var change = toLocal * after.Transform;
			// An unmoved entity needs no cut.
			if (change.IsIdentity) continue;

			// The world box comes from where the entity stood, since its collision is still there.
			var (box, top) = Box(archetype.BoundsMin, archetype.BoundsMax, before.Transform);
			volumes.Add((new NodeRunner.Data.Collisions.CutVolume(toLocal, archetype.BoundsMin, archetype.BoundsMax, false), change, box, top));
		}
		if (volumes.Count == 0) return [];

		var files = new HashSet<NodeRunner.Data.Collisions.CollisionFile>();
		var low = new System.Numerics.Vector2(float.MaxValue);
		var high = new System.Numerics.Vector2(float.MinValue);
		foreach (var move in volumes)
		{
			low = System.Numerics.Vector2.Min(low, new System.Numerics.Vector2(move.Box.X, move.Box.Y));
			high = System.Numerics.Vector2.Max(high, new System.Numerics.Vector2(move.Top.X, move.Top.Y));
			// The search box is padded 0.3 on every side, and the HashSet stops a file near
			// several entities from being read twice.
			foreach (var kind in Kinds) files.UnionWith(catalog.FilesIn(move.Box - new System.Numerics.Vector3(0.3f), move.Top + new System.Numerics.Vector3(0.3f), kind));
		}

		var meshes = new Dictionary<NodeRunner.Data.Collisions.CollisionFile, NodeRunner.Data.Collisions.CollisionMesh>();
		// Interior files are left out, and pending edits are applied first so cuts see the
		// already-edited faces.
		foreach (var file in files.Where(f => !f.IsInterior))
		{
			try { if (catalog.Read(file) is { } mesh) meshes[file] = edits.Apply(file.Path, mesh); }
			catch (System.IO.InvalidDataException ex) { errors.Add(System.IO.Path.GetFileName(file.Path) + " : " + ex.Message); }
		}

		var surfaces = new Dictionary<NodeRunner.Data.Collisions.CollisionKind, NodeRunner.Data.Collisions.FlatSurfaces>();
		foreach (var (file, mesh) in meshes)
		{
			// Each kind gets one FlatSurfaces fed every mesh of that kind within the combined
			// low..high extent, and Select uses it below.
			if (!surfaces.TryGetValue(file.Kind, out var flat)) surfaces[file.Kind] = flat = new NodeRunner.Data.Collisions.FlatSurfaces();
			flat.Add(mesh, System.Numerics.Matrix4x4.Identity, low, high);
		}

		var moves = new List<(string, NodeRunner.Data.Collisions.CollisionMove)>();
		// Ordering by path, ignoring case, keeps the output order stable.
		foreach (var (file, mesh) in meshes.OrderBy(m => m.Key.Path, System.StringComparer.OrdinalIgnoreCase))
		{
			var faces = new HashSet<int>();
			foreach (var (volume, change, _, _) in volumes)
			{
				var cut = NodeRunner.Data.Collisions.CollisionCut.Select(mesh, System.Numerics.Matrix4x4.Identity, [volume], surfaces[file.Kind]);
				// Faces already taken by an earlier volume in this file are dropped, so each face
				// follows only the first entity that selects it.
				cut.ExceptWith(faces);
				if (cut.Count == 0) continue;
				faces.UnionWith(cut);
				moves.Add((file.Path, NodeRunner.Data.Collisions.CollisionMove.Of(cut, change)));
			}
		}
		return moves;
	}

	/// <summary>
	/// Bit 0 of the corner index picks X, bit 1 picks Y and bit 2 picks Z: corner 5 (binary 101) is
	/// max.X, min.Y, max.Z.
	/// </summary>
	private static (System.Numerics.Vector3 Box, System.Numerics.Vector3 Top) Box(System.Numerics.Vector3 min, System.Numerics.Vector3 max, System.Numerics.Matrix4x4 transform)
	{
		var low = new System.Numerics.Vector3(float.MaxValue);
		var high = new System.Numerics.Vector3(float.MinValue);
		for (var corner = 0; corner < 8; corner++)
		{
			var world = System.Numerics.Vector3.Transform(new System.Numerics.Vector3((corner & 1) == 0 ? min.X : max.X, (corner & 2) == 0 ? min.Y : max.Y, (corner & 4) == 0 ? min.Z : max.Z), transform);
			low = System.Numerics.Vector3.Min(low, world);
			high = System.Numerics.Vector3.Max(high, world);
		}
		return (low, high);
	}

	/// <summary>
	/// Everything cutting <paramref name="removed" /> from the world would change, without changing anything.
	/// </summary>
	public static List<CollisionFileCut> Plan
		(NodeRunner.Data.Collisions.CollisionCatalog catalog,
		 IEnumerable<(NodeRunner.Data.Maps.MapEntity Entity, NodeRunner.Data.Maps.Archetype? Archetype)> removed,
		 List<string> errors,
		 bool removeGround = false)
	{
		// Volumes are keyed by file, so one file gathers the cuts of every entity near it.
		var volumes = new Dictionary<NodeRunner.Data.Collisions.CollisionFile, List<NodeRunner.Data.Collisions.CutVolume>>();
		var low = new System.Numerics.Vector2(float.MaxValue);
		var high = new System.Numerics.Vector2(float.MinValue);
		foreach (var (entity, archetype) in removed)
		{
			var volume = VolumeOf(entity, archetype, removeGround);
			if (volume is not { } v) continue;
			// An entity is skipped when GroundSnap.WorldBox yields no box; that box is used
			// unpadded, unlike Follow's.
			if (GroundSnap.WorldBox(entity, archetype) is not (var min, var max)) continue;

			low = System.Numerics.Vector2.Min(low, new System.Numerics.Vector2(min.X, min.Y));
			high = System.Numerics.Vector2.Max(high, new System.Numerics.Vector2(max.X, max.Y));
			foreach (var kind in Kinds)
				foreach (var file in catalog.FilesIn(min, max, kind))
				{
					if (!volumes.TryGetValue(file, out var cuts)) volumes[file] = cuts = [];
					cuts.Add(v);
				}
		}

		var meshes = new Dictionary<NodeRunner.Data.Collisions.CollisionFile, NodeRunner.Data.Collisions.CollisionMesh>();
		foreach (var file in volumes.Keys)
		{
			// Meshes are read as stored, with no edits applied.
			try { if (catalog.Read(file) is { } mesh) meshes[file] = mesh; }
			catch (System.IO.InvalidDataException ex) { errors.Add(System.IO.Path.GetFileName(file.Path) + " : " + ex.Message); }
		}

		var surfaces = new Dictionary<NodeRunner.Data.Collisions.CollisionKind, NodeRunner.Data.Collisions.FlatSurfaces>();
		foreach (var (file, mesh) in meshes)
		{
			if (!surfaces.TryGetValue(file.Kind, out var flat)) surfaces[file.Kind] = flat = new NodeRunner.Data.Collisions.FlatSurfaces();
			flat.Add(mesh, System.Numerics.Matrix4x4.Identity, low, high);
		}

		var plan = new List<CollisionFileCut>();
		foreach (var (file, mesh) in meshes)
		{
			// All of a file's volumes are passed at once.
			var selected = NodeRunner.Data.Collisions.CollisionCut.Select(mesh, System.Numerics.Matrix4x4.Identity, volumes[file], surfaces[file.Kind]);
			if (selected.Count == 0) continue;

			var kept = new List<System.Numerics.Vector3>();
			for (var source = 0; source < mesh.TriangleCount; source++)
			{
				// Polygons gives each triangle's polygon id, so a triangle is kept when its
				// polygon was selected, with its three corners taken from Indices.
				if (!selected.Contains(mesh.Polygons[source])) continue;
				for (var corner = 0; corner < 3; corner++) kept.Add(mesh.Vertices[mesh.Indices[source * 3 + corner]]);
			}
			plan.Add(new CollisionFileCut(file, selected, kept));
		}
		// Sorted by bare file name, not the full path.
		plan.Sort((a, b) => System.StringComparer.OrdinalIgnoreCase.Compare(a.FileName, b.FileName));
		return plan;
	}
}
