using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Collisions;

/// <summary>
/// <para>Mesh de collision géométrique, voir CollisionMesh.</para>
/// Les ressources .ybn, et la collision enfouie des .ydr et .yft.
/// </summary>
public sealed class YbnReader : ICollisionReader, ICollisionWriter
{
	private const int DrawableBounds = 200;
	private const int FragmentPhysics = 240;
	private const int PhysicsFirstLod = 16;
	private const int PhysicsLodBounds = 232;
	private const int DrawableSize = 208;
	private const int FragmentSize = 304;
	private const int PhysicsGroupSize = 48;
	private const int PhysicsLodSize = 304;
	private const int BoundsSize = 112;

	private readonly IGameFileSystem _files;

	public YbnReader(IGameFileSystem files) => _files = files;

	public CollisionMesh? Read(string path)
	{
		byte[]? data = _files.ReadFile(path);
		return data is null ? null : Read(data);
	}

	/// <summary>
	/// Mesh d'un .ybn à partir de ses données.
	/// </summary>
	public static CollisionMesh? Read(byte[] data)
	{
		var bounds = new BoundsFile(data);
		var builder = new CollisionMeshBuilder();
		int triIndex = 0;
		// The walk starts at offset 0 with no transform, and triIndex numbers triangles across all
		// child bounds.
		bounds.Add(builder, 0, Matrix4x4.Identity, ref triIndex);
		return builder.Build();
	}

	/// <summary>
	/// Bounds des collisions embarquées dans les ressources. 
	/// .ydr : collision Bounds de la drawable à 200, 
	/// .yft : physics embarqué, bounds du premier lod.
	/// </summary>
	public static CollisionMesh? ReadEmbedded(byte[] data, string extension)
	{
		try
		{
			var bounds = new BoundsFile(data);
			// The .yft path follows three pointers in turn; any negative offset along the way
			// yields -1 and so no mesh.
			int start = extension.ToLowerInvariant() switch
			{
				".ydr" => bounds.Follow(0, DrawableSize, DrawableBounds, BoundsSize),
				".yft" => bounds.Follow(0, FragmentSize, FragmentPhysics, PhysicsGroupSize) is var first && first >= 0
					? bounds.Follow(first, PhysicsGroupSize, PhysicsFirstLod, PhysicsLodSize) is var lod && lod >= 0
						? bounds.Follow(lod, PhysicsLodSize, PhysicsLodBounds, BoundsSize) : -1 : -1,
				_ => -1
			};

			if (start < 0)
				return null;

			var builder = new CollisionMeshBuilder();
			int triIndex = 0;
			bounds.Add(builder, start, Matrix4x4.Identity, ref triIndex);
			return builder.Build();
		}
		catch (InvalidDataException)
		{
			return null;
		}
	}

	/// <summary>
	/// Boîte à la racine d'un .ybn ; si elle n'est pas valide, 
	/// on tombe alors sur CollisionMesh.
	/// </summary>
	public (Vector3 Min, Vector3 Max)? ReadBox(string path)
	{
		byte[]? data = _files.ReadFile(path);
		if (data is null)
			return null;

		var (min, max) = new BoundsFile(data).RootBox();
		// Summing the six coordinates catches any NaN or infinity in one test; an inverted or
		// non-finite root box falls back to the bounds of the full mesh.
		if (float.IsFinite(min.X + min.Y + min.Z + max.X + max.Y + max.Z) && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z)
			return (min, max);

		CollisionMesh? mesh = Read(data);
		return mesh is null ? null : (mesh.BoundsMin, mesh.BoundsMax);
	}

	/// <summary>
	/// Le mesh du .ybn déplacé par un ou plusieurs repères, sur une copie des données.
	/// </summary>
	public CollisionMesh? ReadMoved(string path, IReadOnlyList<CollisionMove> moves)
	{
		byte[]? original = _files.ReadFile(path);
		if (original is null)
			return null;

		// Move writes into the buffer, so it works on a copy and the file's bytes stay untouched.
		var data = (byte[])original.Clone();
		new BoundsFile(data).Move(moves);
		return Read(data);
	}

	/// <summary>
	/// Le .ybn sans ces triangles (indices de CollisionMesh.Triangles).
	/// </summary>
	public byte[]? RemovePolygons(string path, IReadOnlySet<int> polygons)
	{
		byte[]? data = _files.ReadFile(path);
		if (data is null)
			return null;

		// Writing needs the resource header; a file without one is rejected rather than written
		// raw.
		ResourceHeader? header = _files.GetResourceHeader(path) 
			?? throw new InvalidDataException($"{path} n'est pas une ressource.");

		return ResourceFile.Write(header.Value, RemovePolygons(data, polygons));
	}

	/// <summary>Le .ybn sans ces triangles, sur une copie des données.</summary>
	public static byte[] RemovePolygons(byte[] data, IReadOnlySet<int> polygons)
	{
		var result = (byte[])data.Clone();
		var bounds = new BoundsFile(result);
		int triIndex = 0;
		bounds.Remove(0, polygons, ref triIndex);
		return result;
	}

	/// <summary>
	/// Les matériaux, les déplacements, les retraits, les ouvertures et les triangles ajoutés ensemble dans le .ybn. 
	/// Le déplacement va avant les retraits.
	/// </summary>
	public byte[]? Edit(string path, IReadOnlySet<int> removed, IReadOnlyDictionary<int, byte> materials, IReadOnlyList<CollisionMove> moves, IReadOnlyList<Opening>? openings = null, IReadOnlyDictionary<int, ushort>? flags = null, IReadOnlyList<PlacedTriangle>? added = null)
	{
		byte[]? data = _files.ReadFile(path);
		if (data is null)
			return null;

		ResourceHeader header = _files.GetResourceHeader(path)
			?? throw new InvalidDataException($"{path} n'est pas une ressource.");

		(byte[] result, uint systemFlags) = Edit(data, header.SystemFlags, removed, materials, moves, openings, flags, added);
		return ResourceFile.Write(header with { SystemFlags = systemFlags }, result);
	}

	/// <summary>Les édits sur une copie des données ; renvoie les données, agrandies à la taille des pages, et leurs flags.</summary>
	public static (byte[] Data, uint SystemFlags) Edit(byte[] data, uint systemFlags, IReadOnlySet<int> removed, IReadOnlyDictionary<int, byte> materials, IReadOnlyList<CollisionMove>? moves = null, IReadOnlyList<Opening>? openings = null, IReadOnlyDictionary<int, ushort>? flags = null, IReadOnlyList<PlacedTriangle>? added = null)
	{
		byte[] result = (byte[])data.Clone();
		// A missing flags map counts as empty, so materials alone can still trigger the material
		// pass.
		flags ??= new Dictionary<int, ushort>();
		if (materials.Count > 0 || flags.Count > 0)
		{
			var bounds = new BoundsFile(result);
			int triIndex = 0;
			bounds.SetMaterials(0, materials, flags, ref triIndex);
			// Material and flag changes may append data, so result is replaced by the grown copy.
			result = bounds.WithAppended();
		}

		// Moves run before removals on the same buffer, so the triangle indices in removed must
		// count triangles in the order Read walks them.
		if (removed.Count > 0 || (moves is not null && moves.Count > 0))
		{
			var bounds = new BoundsFile(result);
			bounds.Move(moves ?? []);
			int triIndex = 0;
			bounds.Remove(0, removed, ref triIndex);
		}

		// Each opening re-parses the current result, because the previous step may have appended
		// data and replaced the array.
		foreach (Opening opening in openings ?? [])
		{
			var bounds = new BoundsFile(result);
			HashSet<int> triangles = bounds.PlanOpening(opening);
			// An opening that touches no triangle leaves the data as it is.
			if (triangles.Count is 0)
				continue;

			// The planned opening is appended first, and the triangles it replaces are then
			// removed from a fresh parse of the enlarged data.
			result = bounds.WithAppended();
			int triIndex = 0;
			new BoundsFile(result).Remove(0, triangles, ref triIndex);
		}

		if (added is { Count: > 0 })
			result = BoundsFile.AddTriangles(result, added);

		int size = ResourcePages.Size(systemFlags);
		// Data that still fits is padded up to the original page size and keeps the original flags
		// unchanged.
		if (result.Length <= size)
		{
			if (result.Length < size)
				Array.Resize(ref result, size);
			return (result, systemFlags);
		}

		// Edited data that outgrows the original pages gets the smallest power-of-two capacity of
		// at least 8192 bytes, e.g. 20000 bytes grows 8192 → 16384 → 32768.
		int capacity = 8192;
		while (capacity < result.Length)
			capacity *= 2;

		Array.Resize(ref result, capacity);
		// The top four bits of the old flags are kept and the page bits are rebuilt for one page
		// of the new capacity.
		return (result, systemFlags & 0xF000_0000u | MetaDocument.PageFlags(1, capacity));
	}
}
