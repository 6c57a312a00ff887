using System.IO.Compression;
using NodeRunner.Data;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using AssetType = NodeRunner.Data.Maps.ArchetypeAssetType;

namespace NodeRunner.Editor;

/// <summary>
/// The library of prop packs: folders holding .ytyp files and the files their props use.
/// </summary>
public static class PropLibrary
{
    /// <summary>
    /// Adds a pack to the library: a folder, or an extracted .zip.
    /// </summary>
    /// <returns>The folder the pack went into.</returns>
    /// <param name="source">The pack's folder or .zip.</param>
    /// <param name="library">The library folder.</param>
    public static string AddPack(string source, string library)
    {
        // Trailing separators are trimmed first so the pack name is the folder's own name and not
        // empty.
        source = Path.GetFullPath(source.TrimEnd('\\', '/'));
        var target = Path.Combine(library, PackName(source));
        // Copying a folder into itself or into its own child would never end, and the replace step
        // below would delete the source.
        if (IsInside(source, library) || IsInside(library, source))
            throw new IOException(Localization.Loc.L("ce dossier fait déjà partie de la bibliothèque"));
        // Everything is prepared beside the target first, so a failed copy or extract never
        // touches the pack already in the library.
        var staging = target + ".tmp";
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        if (Directory.Exists(source))
            CopyFolder(source, staging);
        else if (Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            ZipFile.ExtractToDirectory(source, staging);
        else throw new IOException(Localization.Loc.L("seuls les dossiers et les archives .zip sont pris en charge (décompresse d'abord un .rar ou un .7z)"));
        // An archive unpacked with its root folder in it: the pack is that folder.
        var root = staging;
        // Steps down through folders holding no files and exactly one subfolder, so
        // "pack.zip/pack/props" lands as the pack's content.
        while (Directory.GetFiles(root).Length == 0 &&
               Directory.GetDirectories(root) is [var only]) root = only;
        // It has to carry at least one prop file, or the library lists nothing.
        if (!Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Any(IsLibraryFile))
        {
            // The staging folder is removed before throwing so a rejected pack leaves nothing
            // behind.
            Directory.Delete(staging, recursive: true);
            throw new IOException(Localization.Loc.L("aucun fichier .ytyp, .ydr, .ydd, .yft, .ytd ou .ybn dans ce pack"));
        }
        // Into the library, replacing a pack it already had.
        Directory.CreateDirectory(library);
        string? oldTarget = null;
        if (Directory.Exists(target))
        {
            // The old pack is moved aside rather than deleted, so it can be put back if the move
            // below fails.
            oldTarget = target + ".old";
            if (Directory.Exists(oldTarget)) Directory.Delete(oldTarget, recursive: true);
            Directory.Move(target, oldTarget);
        }
        try
        {
            Directory.Move(root, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without this the pack this one replaced would just be gone.
            if (oldTarget is not null) Directory.Move(oldTarget, target);
            throw;
        }
        if (oldTarget is not null)
        {
            // The new pack is already in place, so a leftover ".old" folder is tolerated rather
            // than failing the add.
            try { Directory.Delete(oldTarget, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // When root was a subfolder, its empty parents are still left in staging.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        return target;
    }
    /// <summary>
    /// Whether a folder looks like a pack of props: one carrying a .ytyp, and no map.
    /// </summary>
    /// <returns>Whether it does.</returns>
    /// <param name="source">The folder or the zip.</param>
    public static bool LooksLikePack(string source)
    {
        try
        {
            IEnumerable<string> names;
            // Enumeration is lazy, so errors while walking the folder surface inside the loop and
            // are caught below.
            if (Directory.Exists(source)) names = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories);
            else if (File.Exists(source) && Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(source);
                // The names are copied into a list because the archive is closed when this block
                // ends.
                names = zip.Entries.Select(e => e.FullName).ToList();
            }
            else return false;
            bool ytyp = false;
            foreach (var name in names)
            {
                var extension = Path.GetExtension(name).ToLowerInvariant();
                // Any map file rules the source out, whatever else it holds.
                if (extension == ".ymap") return false;
                ytyp |= extension == ".ytyp";
            }
            return ytyp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return false; }
    }
    /// <summary>The folder a pack of this name would take.</summary>
    /// <returns>The name.</returns>
    /// <param name="source">A folder or a .zip.</param>
    public static string PackName(string source)
        => Path.GetFileNameWithoutExtension(Path.GetFullPath(source.TrimEnd('\\', '/')));
    /// <summary>Whether a pack of this name already lives in the library.</summary>
    /// <returns>Whether it does.</returns>
    /// <param name="source">A folder or a .zip.</param>
    /// <param name="library">The library folder.</param>
    public static bool HasPack(string source, string library)
        => Directory.Exists(Path.Combine(library, PackName(source)));
    static bool IsLibraryFile(string path) => Path.GetExtension(path).ToLowerInvariant() is
        ".ytyp" or ".ydr" or ".ydd" or ".yft" or ".ytd" or ".ybn";
    static bool IsInside(string path, string folder)
    {
        // A separator is appended to both sides so "C:\lib" is not taken as inside "C:\library".
        var parent = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
        return (Path.GetFullPath(path).TrimEnd('\\') + '\\').StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }
    static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // File.Copy throws if the destination exists, which cannot happen here because staging
            // was deleted beforehand.
            File.Copy(file, destination);
        }
    }
    /// <summary>
    /// The library files a set of archetypes needs, those of interior entities included.
    /// </summary>
    /// <param name="archetypes">The archetypes placed.</param>
    /// <param name="archetypeOf">Each archetype by its hash.</param>
    /// <param name="fileOf">The file an archetype was declared in, if one was found.</param>
    /// <param name="modelOf">The .ydr or .yft an archetype is drawn from, if any.</param>
    /// <param name="libraryFiles">The distributable files of every pack.</param>
    public static List<string> Dependencies(IEnumerable<uint> archetypes,
        Func<uint, Archetype?> archetypeOf, Func<uint, string?> fileOf,
        Func<Archetype, string?> modelOf, IEnumerable<string> libraryFiles)
    {
        // Files are keyed by extension and by the hash of their lowercase name, matching how
        // archetypes refer to assets; the first file found for a key wins.
        var byHash = new Dictionary<(string Extension, uint Hash), string>();
        foreach (var path in libraryFiles)
            byHash.TryAdd((Path.GetExtension(path).ToLowerInvariant(),
                Joaat.Hash(Path.GetFileNameWithoutExtension(path).ToLowerInvariant())), path);
        var needed = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A breadth-first walk: interior archetypes queue more archetypes, and visited stops
        // cycles and repeats.
        var queue = new Queue<uint>(archetypes);
        var visited = new HashSet<uint>();
        while (queue.TryDequeue(out uint hash))
        {
            if (!visited.Add(hash)) continue;
            var archetype = archetypeOf(hash);
            if (archetype is null) continue;
            // Only a prop declared in the library brings its files along.
            if (fileOf(hash) is string source && GameContent.IsLibraryFile(source))
            {
                Needed(source);
                var model = modelOf(archetype);
                Needed(model);
                // Without a known model file, both the drawable and the fragment named by the
                // asset hash are taken if present.
                if (model is null)
                {
                    Resource(".ydr", archetype.AssetNameHash);
                    Resource(".yft", archetype.AssetNameHash);
                }
                if (archetype.AssetType == AssetType.Fragment || model?.EndsWith(".yft", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // A fragment's high-detail model is its name with "_hi" appended.
                    var name = model is null ? "" : Path.GetFileNameWithoutExtension(model);
                    Resource(".yft", Joaat.Hash(name.ToLowerInvariant() + "_hi"));
                }
                Resource(".ydd", archetype.DrawableDictionaryHash);
                Resource(".ytd", archetype.TextureDictionaryHash);
                Resource(".ybn", archetype.PhysicsDictionaryHash);
            }
            // An interior's entities bring their own archetypes.
            foreach (var e in archetype.InteriorEntities.Concat(archetype.InteriorEntitySets.SelectMany(s => s.Entities)))
                queue.Enqueue(e.ArchetypeHash);
        }
        return needed;
        void Needed(string? path)
        {
            // seen compares paths ignoring case, so each file is listed once, in the order first
            // reached.
            if (path is not null && GameContent.IsLibraryFile(path) && seen.Add(path)) needed.Add(path);
        }
        void Resource(string extension, uint assetName)
        {
            // A zero hash means no such asset and is never looked up.
            if (assetName != 0 && byHash.TryGetValue((extension, assetName), out var path)) Needed(path);
        }
    }
}
