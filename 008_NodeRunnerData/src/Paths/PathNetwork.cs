using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Paths;

/// <summary>
/// Le réseau routier chargé depuis un jeu GTA V.
/// </summary>
public sealed partial class PathNetwork
{
	/// <summary>
	/// Nombre maximum de liens par nœud.
	/// </summary>
	public const int MaxLinksPerNode = 31;

	private readonly PathNodeArea[] _areas = new PathNodeArea[1024];

	private readonly string[] _paths = new string[1024];

	private readonly HashSet<int> _changed = new HashSet<int>();

	private readonly HashSet<int> _saved = new HashSet<int>();

	public List<string> Errors { get; } = new List<string>();

	/// <summary>
	/// Ajoute un nœud dans la zone qui contient la position, après les nœuds de véhicules ou à la fin pour les piétons.
	/// Renvoie le nœud et les zones contenant avant/après pour pouvoir annuler l'action. Null si la position est hors de la carte.
	/// </summary>
	public (PathNode Node, PathAreasState Before, PathAreasState After)? AddNode(Vector3 position, bool pedestrian, PathNodeValues values, uint streetName)
	{
		var areaId = PathNodeArea.AreaIdAt(new Vector2(position.X, position.Y));
		if (areaId < 0)
		{
			return null;
		}
		var area = _areas[areaId] ??= new PathNodeArea { AreaId = areaId, Nodes = Array.Empty<PathNode>(), Links = Array.Empty<PathLink>() };
		// Vehicle nodes come before pedestrian nodes in an area, so a vehicle node goes at
		// VehicleNodeCount and a pedestrian node at the end.
		var index = pedestrian ? area.Nodes.Count : area.VehicleNodeCount;
		var touched = Areas.Where(a => a == area || a.Links.Any(l => l.Target.AreaId == areaId)).ToList();
		var before = Capture(touched);
		// Inserting before existing nodes shifts their indices by one, so every link in this area
		// or a neighbour that targets index or above must point one further. Appending at the end
		// needs no shift.
		if (index < area.Nodes.Count)
		{
			foreach (var other in touched)
			{
				RebuildLinks(other,
					link => link.Target.AreaId == areaId && link.Target.NodeId >= index
						? link with { Target = new PathNodeId((ushort)areaId, (ushort)(link.Target.NodeId + 1)) }
						: link);
			}
		}
		var node = new PathNode
		{
			Id = new PathNodeId((ushort)areaId, (ushort)index),
			Position = position,
			GamePosition = position,
			IsAdded = true,
			IsPedestrian = pedestrian,
			StreetNameHash = streetName,
			Values = values with { Flags2 = (byte)(values.Flags2 & ~0x04) }
		};
		var nodes = area.Nodes.ToList();
		nodes.Insert(index, node);
		area.Nodes = nodes;
		if (pedestrian)
		{
			area.PedestrianNodeCount++;
		}
		else
		{
			area.VehicleNodeCount++;
		}
		// Ids are rewritten from the insertion point on, after links were already shifted, so the
		// targets and the ids agree again.
		for (var i = index; i < nodes.Count; i++)
		{
			nodes[i].Id = new PathNodeId((ushort)areaId, (ushort)i);
		}
		// The new node has LinkCount 0, so renumbering gives it the same FirstLink as the node
		// after it and leaves the link list untouched.
		RenumberLinks(area);
		return (node, before, Done(touched));
	}

	/// <summary>
	/// Ajoute un lien entre a et b dans les deux sens.
	/// Renvoie les zones contenant avant/après pour pouvoir annuler l'action. Null si le lien existe déjà ou si un des nœuds n'est plus valide.
	/// </summary>
	public (PathAreasState Before, PathAreasState After)? AddLink(PathNode a, PathNode b, int lanesForward, int lanesBackward)
	{
		// A stale node (one whose id now resolves to another object) or a node already at
		// MaxLinksPerNode links is refused, and so is a link present in either direction.
		if (a == b || GetArea(a.Id.AreaId) is not { } areaA || GetArea(b.Id.AreaId) is not { } areaB
			|| GetNode(a.Id) != a || GetNode(b.Id) != b || a.LinkCount >= MaxLinksPerNode || b.LinkCount >= MaxLinksPerNode
			|| areaA.LinksOf(a).Any(l => l.Target == b.Id) || areaB.LinksOf(b).Any(l => l.Target == a.Id))
		{
			return null;
		}
		// The stored length is a byte, so the distance is rounded and held to 1..255; for example
		// 0.3 becomes 1 and 300 becomes 255.
		var length = Math.Clamp((int)MathF.Round(Vector3.Distance(a.GamePosition, b.GamePosition)), 1, 255);
		var touched = new PathNodeArea[] { areaA, areaB }.Distinct().ToList();
		var before = Capture(touched);
		InsertLink(areaA, a, new PathLink(b.Id, 0, 0, Lanes(lanesForward, lanesBackward), (byte)length));
		// The reverse link swaps the counts, so b sees a's backward lanes as its forward lanes.
		InsertLink(areaB, b, new PathLink(a.Id, 0, 0, Lanes(lanesBackward, lanesForward), (byte)length));
		return (before, Done(touched));
	}

	/// <summary>
	/// Change le nombre de lignes des deux sens d'un lien.
	/// Renvoie les zones contenant avant/après pour pouvoir annuler l'action. Null si le lien est invalide ou n'est pas modifié.
	/// </summary>
	public (PathAreasState Before, PathAreasState After)? SetLinkLanes(PathNode a, PathNode b, int lanesForward, int lanesBackward)
	{
		if (GetArea(a.Id.AreaId) is not { } areaA || GetArea(b.Id.AreaId) is not { } areaB
			|| GetNode(a.Id) != a || GetNode(b.Id) != b)
		{
			return null;
		}
		var linksA = areaA.LinksOf(a).Where(l => l.Target == b.Id).ToList();
		var linksB = areaB.LinksOf(b).Where(l => l.Target == a.Id).ToList();
		// Nothing is captured when neither direction exists or when every matching link already
		// has these lane counts, so no empty undo step is made.
		if (linksA.Count == 0 && linksB.Count == 0
			|| (linksA.All(l => WithLanes(l, lanesForward, lanesBackward) == l)
				&& linksB.All(l => WithLanes(l, lanesBackward, lanesForward) == l)))
		{
			return null;
		}
		var touched = new PathNodeArea[] { areaA, areaB }.Distinct().ToList();
		var before = Capture(touched);
		RebuildLinks(areaA, link => link.Target == b.Id ? WithLanes(link, lanesForward, lanesBackward) : link, a);
		RebuildLinks(areaB, link => link.Target == a.Id ? WithLanes(link, lanesBackward, lanesForward) : link, b);
		return (before, Done(touched));
		static PathLink WithLanes(PathLink link, int forward, int backward)
			=> link with { Flags2 = (byte)((link.Flags2 & 0x3) | Lanes(forward, backward)) };
	}

	/// <summary>
	/// Each count is held to 0..7; forward goes in bits 5-7, backward in bits 2-4. For example
	/// forward 2 and backward 1 give 0x44.
	/// </summary>
	private static byte Lanes(int forward, int backward)
		=> (byte)((Math.Clamp(forward, 0, 7) << 5) | (Math.Clamp(backward, 0, 7) << 2));

	private static void InsertLink(PathNodeArea area, PathNode node, PathLink link)
	{
		var links = area.Links.ToList();
		// The link goes at the end of the node's own slice, and renumbering then moves FirstLink
		// for every later node.
		links.Insert(node.FirstLink + node.LinkCount, link);
		area.Links = links;
		node.LinkCount++;
		RenumberLinks(area);
	}

	private static void RenumberLinks(PathNodeArea area)
	{
		var start = 0;
		foreach (var node in area.Nodes)
		{
			node.FirstLink = start;
			start += node.LinkCount;
		}
	}

	public IEnumerable<PathNodeArea> Areas => _areas.OfType<PathNodeArea>();
	public int NodeCount => Areas.Sum(a => a.Nodes.Count);
	public int LinkCount => Areas.Sum(a => a.Links.Count);

	/// <summary>Incrémenté à chaque modification.</summary>
	public int Revision { get; private set; }

	/// <summary>Zones modifiées.</summary>
	public IReadOnlySet<int> ChangedAreas => _changed;

	/// <summary>Zones enregistrées sur le disque.</summary>
	public IReadOnlySet<int> SavedAreas => _saved;

	public void MarkSaved(int areaId) => _saved.Add(areaId);

	public string? FilePath(int areaId)
		=> areaId is >= 0 and < 1024 ? _paths[areaId] : null;

	/// <summary>nodes{id}.ynd.</summary>
	public static string FileName(int areaId) => $"nodes{areaId}.ynd";

	/// <summary>
	/// Déplace un nœud et marque comme modifiées sa zone et les zones voisines qui y mènent.
	/// </summary>
	public void MoveNode(PathNode node, Vector3 position)
	{
		node.Position = position;
		Revision++;
		_changed.Add(node.Id.AreaId);
		foreach (var id in AreasLinkingTo(node.Id))
		{
			_changed.Add(id);
		}
	}

	public void SetValues(PathNode node, PathNodeValues values)
	{
		node.Values = values;
		Revision++;
		_changed.Add(node.Id.AreaId);
	}

	private IEnumerable<int> AreasLinkingTo(PathNodeId id)
	{
		// Areas form a 32 by 32 grid; the node's area and its eight neighbours are checked, and
		// cells off the grid are skipped.
		var x = id.AreaId % 32;
		var y = id.AreaId / 32;
		for (var dy = -1; dy <= 1; dy++)
		{
			for (var dx = -1; dx <= 1; dx++)
			{
				var cx = x + dx;
				var cy = y + dy;
				if (cx < 0 || cy < 0 || cx >= 32 || cy >= 32)
				{
					continue;
				}
				if (_areas[cy * 32 + cx] is { } candidate
					&& candidate.Links.Any(l => l.Target == id))
				{
					yield return candidate.AreaId;
				}
			}
		}
	}

	/// <summary>
	/// Longueur d'un lien recalculée si ses nœuds ont été déplacés, à partir de leur position de jeu et de la longueur du lien.
	/// </summary>
	public int LinkLength(PathNode from, PathLink link)
	{
		var to = GetNode(link.Target);
		if (to == null || (from.Position == from.GamePosition && to.Position == to.GamePosition))
		{
			return link.Length;
		}
		var gameDistance = Vector3.Distance(from.GamePosition, to.GamePosition);
		var distance = Vector3.Distance(from.Position, to.Position);
		// When the nodes were moved, the stored length is scaled by the moved distance over the
		// game distance. For example, a stored length of 10, a game distance of 8 and a moved
		// distance of 12 give 15. Below 0.5 in game distance or at stored length 0, the raw moved
		// distance is used.
		return Math.Clamp((int)MathF.Round(gameDistance > 0.5f && link.Length > 0 ? link.Length * distance / gameDistance : distance), 1, 255);
	}

	/// <summary>
	/// Recharge les zones enregistrées sur le disque pour que les nœuds aient les
	/// indices qu'ils auront à l'enregistrement. Les originaux ne sont pas touchés.
	/// </summary>
	public PathNetwork WithSavedAreas(IGameFileSystem files, IPathNodeReader reader, IReadOnlyDictionary<int, byte[]> saved, List<string> errors)
	{
		var copy = new PathNetwork();
		// The area objects are shared with this network; only areas that get reread are replaced
		// in the copy.
		Array.Copy(_areas, copy._areas, _areas.Length);
		Array.Copy(_paths, copy._paths, _paths.Length);
		copy.Errors.AddRange(Errors);
		foreach (var areaId in _changed.Concat(_saved).Concat(saved.Keys).Distinct())
		{
			try
			{
				var path = FilePath(areaId);
				var file = path == null ? null : files.ReadFile(path);
				// The game file is read first so an area left unsaved returns to its on-disk
				// state. With no file or an empty one the area becomes null.
				copy._areas[areaId] = file is { Length: > 0 } ? reader.Read(file, areaId) : null;
				if (!saved.TryGetValue(areaId, out var bytes))
				{
					continue;
				}
				copy._areas[areaId] = reader.Read(bytes, areaId);
				copy._saved.Add(areaId);
			}
			catch (Exception e) when (e is InvalidDataException or IOException)
			{
				errors.Add(FileName(areaId) + " : " + e.Message);
			}
		}
		return copy;
	}

	internal void SetArea(PathNodeArea area, string? path = null)
	{
		_areas[area.AreaId] = area;
		if (path != null)
		{
			_paths[area.AreaId] = path;
		}
	}

	public PathNodeArea? GetArea(int areaId)
		=> areaId is >= 0 and < 1024 ? _areas[areaId] : null;

	public PathNode? GetNode(PathNodeId id)
	{
		if (GetArea(id.AreaId) is not { } area)
		{
			return null;
		}
		// The fast path uses NodeId as the list index and falls back to a search when ids are out
		// of step with positions.
		return id.NodeId < area.Nodes.Count && area.Nodes[id.NodeId].Id == id
			? area.Nodes[id.NodeId]
			: area.Nodes.FirstOrDefault(n => n.Id == id);
	}

	/// <summary>Charge tous les fichiers nodes**.ynd du jeu. Les fichiers update remplacent les originaux.</summary>
	public static PathNetwork Load(IGameFileSystem files, IPathNodeReader reader, IProgress<string>? progress = null)
	{
		var network = new PathNetwork();
		var candidates = new Dictionary<int, string>();
		foreach (var file in files.EnumerateFiles(".ynd"))
		{
			if (NodesFileName().Match(Path.GetFileName(file)) is not { Success: true } match)
			{
				continue;
			}
			var id = int.Parse(match.Groups[1].Value);
			// Ids of 1024 and up are skipped. A file under "update" replaces an earlier one that
			// is not, and never the other way round.
			if (id >= 1024
				|| candidates.TryGetValue(id, out var previous) && (!IsUpdatePath(file) || IsUpdatePath(previous)))
			{
				continue;
			}
			candidates[id] = file;
		}
		var count = 0;
		foreach (var (areaId, path) in candidates)
		{
			if (++count % 50 == 0)
			{
				progress?.Report($"Lecture des pathnodes : {count} / {candidates.Count} fichiers");
			}
			try
			{
				var bytes = files.ReadFile(path);
				if (bytes is not { Length: > 0 })
				{
					continue;
				}
				var area = reader.Read(bytes, areaId);
				network._paths[areaId] = path;
				// An area with no nodes keeps its path but is not stored, so GetArea returns null
				// for it.
				if (area.Nodes.Count > 0)
				{
					network._areas[areaId] = area;
				}
			}
			catch (Exception e) when (e is InvalidDataException or IOException)
			{
				network.Errors.Add($"{path} : {e.Message}");
			}
		}
		return network;
	}

	private static bool IsUpdatePath(string path) => path.StartsWith("update", StringComparison.OrdinalIgnoreCase);

	[GeneratedRegex(@"^nodes(\d+)\.ynd$", RegexOptions.IgnoreCase)]
	private static partial Regex NodesFileName();

	/// <summary>
	/// Supprime un nœud et les liens qui y mènent. Les indices des liens sont recalculés
	/// pour que les nœuds ne gardent pas de référence vers un autre nœud.
	/// Renvoie les zones contenant avant/après pour pouvoir annuler l'action.
	/// </summary>
	public (PathAreasState Before, PathAreasState After)? DeleteNode(PathNode node)
	{
		var id = node.Id;
		if (GetArea(id.AreaId) is not { } area || GetNode(id) != node)
		{
			return null;
		}
		var touched = Areas.Where(a => a == area || a.Links.Any(l => l.Target.AreaId == id.AreaId)).ToList();
		var before = Capture(touched);
		// The node is removed by reference, and every later node then drops one index.
		var nodes = area.Nodes.Where(n => n != node).ToList();
		area.Nodes = nodes;
		if (node.IsPedestrian)
		{
			area.PedestrianNodeCount--;
		}
		else
		{
			area.VehicleNodeCount--;
		}
		foreach (var other in touched)
		{
			// Links to the deleted node are dropped, and links to higher indices in the same area
			// move down one, in this area and in every neighbour that links into it.
			RebuildLinks(other, link => link.Target == id
				? null
				: link.Target.AreaId == id.AreaId && link.Target.NodeId > id.NodeId
					? link with { Target = new PathNodeId(id.AreaId, (ushort)(link.Target.NodeId - 1)) }
					: link);
		}
		// Ids are renumbered only after the links are rebuilt, because the link rewrite compares
		// against the old id.
		for (var i = 0; i < nodes.Count; i++)
		{
			nodes[i].Id = new PathNodeId(id.AreaId, (ushort)i);
		}
		return (before, Done(touched));
	}

	/// <summary>
	/// Supprime un lien dans les deux sens.
	/// Renvoie les zones contenant avant/après pour pouvoir annuler l'action. Null si le lien n'existe pas.
	/// </summary>
	public (PathAreasState Before, PathAreasState After)? DeleteLink(PathNode a, PathNode b)
	{
		// The link is removed if it exists in at least one direction, so a one-way link can also
		// be deleted.
		if (GetArea(a.Id.AreaId) is not { } areaA || GetArea(b.Id.AreaId) is not { } areaB
			|| (!areaA.LinksOf(a).Any(l => l.Target == b.Id) && !areaB.LinksOf(b).Any(l => l.Target == a.Id)))
		{
			return null;
		}
		var touched = new PathNodeArea[] { areaA, areaB }.Distinct().ToList();
		var before = Capture(touched);
		RebuildLinks(areaA, link => link.Target == b.Id ? null : link, a);
		RebuildLinks(areaB, link => link.Target == a.Id ? null : link, b);
		return (before, Done(touched));
	}

	/// <summary>Remet les zones dans l'état capturé par AddNode, DeleteNode, AddLink ou DeleteLink.</summary>
	public void Restore(PathAreasState state)
	{
		foreach (var snapshot in state.Areas)
		{
			var area = snapshot.Area;
			area.Nodes = new ReadOnlyResize<PathNode>(snapshot.Nodes.ToArray());
			area.Links = new ReadOnlyResize<PathLink>(snapshot.Links.ToArray());
			area.VehicleNodeCount = snapshot.Vehicles;
			area.PedestrianNodeCount = snapshot.Pedestrians;
			// Ids and link ranges are stored apart because node objects are shared between
			// snapshots and are changed in place by later edits.
			for (var i = 0; i < snapshot.Nodes.Length; i++)
			{
				(snapshot.Nodes[i].Id, snapshot.Nodes[i].FirstLink, snapshot.Nodes[i].LinkCount) = snapshot.Numbers[i];
			}
			_changed.Add(area.AreaId);
		}
		Revision++;
	}

	private PathAreasState Done(List<PathNodeArea> touched)
	{
		foreach (var a in touched)
		{
			_changed.Add(a.AreaId);
		}
		Revision++;
		return Capture(touched);
	}

	private static PathAreasState Capture(IEnumerable<PathNodeArea> areas)
	{
		var state = new PathAreasState();
		foreach (var area in areas)
		{
			// The arrays are copies, but the nodes in them are the live objects, so only Numbers
			// keeps their Id, FirstLink and LinkCount.
			state.Areas.Add(new PathAreasState.AreaState(area, area.Nodes.ToArray(), area.Links.ToArray(), area.VehicleNodeCount,
				area.PedestrianNodeCount, area.Nodes.Select(n => (n.Id, n.FirstLink, n.LinkCount)).ToArray()));
		}
		return state;
	}

	/// <summary>
	/// Reconstruit les liens d'une zone. FirstLink et LinkCount de chaque nœud pointent encore
	/// vers les positions dans la liste d'origine : avec only, seuls les liens du nœud sont transformés.
	/// </summary>
	private static void RebuildLinks(PathNodeArea area, Func<PathLink, PathLink?> change, PathNode? only = null)
	{
		// FirstLink and LinkCount still index the old link list here, so each node's slice is read
		// from old and rewritten to the new list, and a change returning null drops that link.
		// With only set, other nodes keep their links unchanged.
		var old = area.Links;
		var links = new List<PathLink>(old.Count);
		foreach (var node in area.Nodes)
		{
			var first = links.Count;
			for (var i = 0; i < node.LinkCount; i++)
			{
				var index = node.FirstLink + i;
				// A slice that runs past the old list is cut short instead of throwing.
				if (index >= old.Count)
				{
					continue;
				}
				if ((only == null || only == node ? change(old[index]) : old[index]) is { } link)
				{
					links.Add(link);
				}
			}
			node.FirstLink = first;
			node.LinkCount = links.Count - first;
		}
		area.Links = links;
	}
}
