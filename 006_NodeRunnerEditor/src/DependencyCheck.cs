/*
 * Checks a map resource's files and its Lua manifest, and reports each problem as an Issue with a
 * Kind, a file name and an optional hash or number. Check first indexes the shipped files by the
 * Joaat hash of their lowercased stem plus their extension. It then resolves every YMT archetype's
 * model and texture dictionary, and every interior and map entity's archetype, first against that
 * index and the resource's own archetypes, then against the GameFiles lookups. CheckManifest works
 * only on the manifest text and the file list, and IsError splits the kinds into errors and
 * warnings by their order in the enum.
 */
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// What a FiveM resource needs, measured against what it ships.
/// </summary>
public static class DependencyCheck
{
    /// <summary>Streamed files above this size are reported.</summary>
    public const long OversizedBytes = 16L * 1024 * 1024;

    /// <summary>Streamed-asset formats besides the ones map import knows.</summary>
    private static readonly HashSet<string> OtherStreamed =
        [".gfx", ".rpf", ".ypdb", ".yld", ".yed", ".ypt", ".yvr", ".ywr", ".yfd", ".ysc", ".awc"];

    /// <summary>
    /// Every kind declared before MissingTextures in the enum counts as an error, which is seven
    /// kinds from DuplicateFile through MissingDataFile, so reordering the enum changes which
    /// issues count as errors.
    /// </summary>
    public static bool IsError(Kind kind) => (int)kind < (int)Kind.MissingTextures;

    /// <summary>Every dependency problem a map resource is reported with.</summary>
    public static List<Issue> Check(
        IReadOnlyList<string> files,
        IReadOnlyList<(string Name, MapTypes Types)> types,
        IReadOnlyList<(string Name, MapData Data)> maps,
        IReadOnlyList<string> unreadable,
        GameFiles game,
        Func<string, long?> memory)
    {
        var issues = new List<Issue>();

        // Files are grouped by bare file name regardless of case, so "a/Rock.ydr" and "b/rock.YDR"
        // make one DuplicateFile issue with Value 2.
        foreach (var group in files.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(new Issue(Kind.DuplicateFile, group.Key, Value: group.Count()));

        foreach (var path in unreadable)
            issues.Add(new Issue(Kind.Unreadable, Path.GetFileName(path)));

        // Things the resource ships, by name stem and extension.
        var own = new HashSet<(uint Hash, string Extension)>();
        // Each key is the hash of the lowercased stem with the lowercased extension, so
        // "stream/Chair.YDR" is stored as (hash of "chair", ".ydr").
        foreach (var path in files)
        {
            var file = Path.GetFileName(path);
            var extension = Path.GetExtension(file).ToLowerInvariant();
            own.Add((Joaat.Hash(Path.GetFileNameWithoutExtension(file).ToLowerInvariant()), extension));

            // A file that is not a streamed format is reported as NotStreamed and skips the size
            // check.
            if (!MappingImport.IsStreamed(file) && !OtherStreamed.Contains(extension))
            {
                issues.Add(new Issue(Kind.NotStreamed, file));
                continue;
            }

            var bytes = memory(path);
            // A null size from the memory callback fails the pattern, so that file is never
            // reported as oversized.
            if (bytes is > OversizedBytes)
                issues.Add(new Issue(Kind.Oversized, file, Value: bytes.Value));
        }

        // What a YMT resolves to: a shipped archetype and the game's own.
        var archetypes = new HashSet<uint>(types.SelectMany(t => t.Types.Archetypes).Select(a => a.NameHash));

        // Shipped needs both the hash and the extension to match a file the resource carries.
        bool Shipped(uint hash, string extension) => own.Contains((hash, extension));
        // Ship accepts an archetype name defined by any shipped YMT or known to the game.
        bool Ship(uint hash) => archetypes.Contains(hash) || game.Archetype(hash);

        foreach (var (name, mapTypes) in types)
        {
            var file = Path.GetFileName(name);
            foreach (var archetype in mapTypes.Archetypes)
            {
                // Asset types other than the three listed count as resolved and have no model to
                // look up.
                bool resolved = archetype.AssetType switch
                {
                    ArchetypeAssetType.Drawable => Shipped(archetype.AssetNameHash, ".ydr") || game.Drawable(archetype.AssetNameHash),
                    ArchetypeAssetType.DrawableDictionary => Shipped(archetype.DrawableDictionaryHash, ".ydd") || game.DrawableDictionary(archetype.DrawableDictionaryHash),
                    ArchetypeAssetType.Fragment => Shipped(archetype.AssetNameHash, ".yft") || game.Fragment(archetype.AssetNameHash),
                    _ => true,
                };
                // The texture dictionary is checked only once the model has resolved, and never
                // for interiors, a zero hash, or a dictionary that shares the archetype's name or
                // asset name.
                if (!resolved)
                    issues.Add(new Issue(Kind.MissingModel, file, archetype.NameHash));
                else if (archetype.Kind != ArchetypeKind.Interior
                      && archetype.TextureDictionaryHash != 0
                      && archetype.TextureDictionaryHash != archetype.NameHash
                      && archetype.TextureDictionaryHash != archetype.AssetNameHash
                      && !Shipped(archetype.TextureDictionaryHash, ".ytd")
                      && !game.TextureDictionary(archetype.TextureDictionaryHash))
                    issues.Add(new Issue(Kind.MissingTextures, file, archetype.TextureDictionaryHash, archetype.NameHash));

                // Each interior's entities are checked once per distinct archetype hash, so a name
                // that is used many times gives only one issue per interior.
                if (archetype.Kind == ArchetypeKind.Interior)
                    foreach (uint hash in archetype.AllInteriorEntities.Select(e => e.ArchetypeHash).Distinct().Where(h => !Ship(h)))
                        issues.Add(new Issue(Kind.UnknownArchetype, file, hash));
            }
        }

        // Map entities are deduplicated per map file, so the same unknown archetype can still be
        // reported once for each map that places it.
        foreach (var (name, data) in maps)
            foreach (uint hash in data.Entities.Select(e => e.ArchetypeHash).Distinct().Where(h => !Ship(h)))
                issues.Add(new Issue(Kind.UnknownArchetype, Path.GetFileName(name), hash));

        // Models nothing instantiates; vanilla names answer for themselves.
        // A `_hi` fragment belongs to its base model and is not reported.
        var assetNames = new HashSet<uint>(types.SelectMany(t => t.Types.Archetypes).Select(a => a.AssetNameHash));
        // This second pass looks only at .ydr and .yft files and reports those that neither a
        // shipped archetype's asset name nor a game archetype of the same hash accounts for.
        foreach (var path in files)
        {
            var file = Path.GetFileName(path);
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension is not (".ydr" or ".yft"))
                continue;
            var stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            if (extension == ".yft" && stem.EndsWith("_hi"))
                continue;
            uint hash = Joaat.Hash(stem);
            if (!assetNames.Contains(hash) && !game.Archetype(hash))
                issues.Add(new Issue(Kind.ModelWithoutArchetype, file, hash));
        }

        return issues;
    }

    /// <summary>
    /// The manifest's own checks: the Lua declares the manifest version,
    /// lists only files the resource ships, and marks itself a map when it
    /// streams any.
    /// </summary>
    public static List<Issue> CheckManifest(string? manifestName, string? lua, IReadOnlyCollection<string> files, bool streamsMaps)
    {
        // A declared path matches a file, a folder holding one, or a numbered `.rel` file.
        bool Present(string pattern) => files.Any(item =>
            ResourceExtras.Matches(pattern, item)
            || item.StartsWith(pattern.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)
            || (item.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
                && System.Text.RegularExpressions.Regex.IsMatch(item[pattern.Length..], @"^\d+\.rel$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)));

        // The Present helper above also accepts "stream/" for "stream/x.ydr" and "audio/sfx_" for
        // "audio/sfx_12.rel".
        var issues = new List<Issue>();
        // Without a manifest no other check can run, so this single issue is returned at once.
        if (manifestName is null || lua is null)
        {
            issues.Add(new Issue(Kind.NoManifest, "fxmanifest.lua"));
            return issues;
        }
        // The fx_version line is demanded of every manifest except "__resource.lua" and must start
        // a line, allowing only whitespace before it.
        if (!manifestName.Equals("__resource.lua", StringComparison.OrdinalIgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(lua, @"^\s*fx_version", System.Text.RegularExpressions.RegexOptions.Multiline))
            issues.Add(new Issue(Kind.NoFxVersion, manifestName));

        var manifest = ResourceExtras.Parse(lua);
        // DLC_ITYP_REQUEST entries are not looked up as files, and a path declared more than once
        // is reported at most once.
        foreach (var (type, path) in manifest.DataFiles.Where(d => !d.Category.Equals("DLC_ITYP_REQUEST", StringComparison.OrdinalIgnoreCase)).DistinctBy(d => d.Path, StringComparer.OrdinalIgnoreCase))
            if (!Present(path))
                issues.Add(new Issue(Kind.MissingDataFile, path));
        // Paths beginning with '@' are not checked against the resource's files.
        foreach (var path in manifest.Files.Concat(manifest.Scripts).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!path.StartsWith('@') && !Present(path))
                issues.Add(new Issue(Kind.MissingListedFile, path));
        // The this_is_a_map marker is required only when streamsMaps is true, and like fx_version
        // it must start a line.
        if (streamsMaps && !System.Text.RegularExpressions.Regex.IsMatch(lua, @"^\s*this_is_a_map", System.Text.RegularExpressions.RegexOptions.Multiline))
            issues.Add(new Issue(Kind.NotAMap, manifestName));

        return issues;
    }

    /// <summary>
    /// The declaration order is significant because IsError compares kinds by their numeric value.
    /// </summary>
    public enum Kind
    {
        DuplicateFile, Unreadable, MissingModel, UnknownArchetype,
        NoManifest, NoFxVersion, MissingDataFile, MissingTextures,
        ModelWithoutArchetype, Oversized, NotStreamed, MissingListedFile, NotAMap,
    }

    /// <summary>One problem found, with the file it concerns.</summary>
    public sealed record Issue(Kind Kind, string File, uint Hash = 0, long Value = 0);

    /// <summary>Whether the installed game defines an asset, by hash.</summary>
    public sealed record GameFiles(Func<uint, bool> Archetype, Func<uint, bool> Drawable, Func<uint, bool> DrawableDictionary, Func<uint, bool> Fragment, Func<uint, bool> TextureDictionary);
}
