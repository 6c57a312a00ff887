using System.Globalization;
using System.Xml.Linq;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Editor;

/// <summary>
/// Reads and writes the <c>_manifest.ymf</c> a map pack needs for its own map and
/// type definitions to reach the game.
///
/// Entries are merged into an existing manifest one at a time rather than replacing
/// it. <see cref="Build"/> writes a pack's manifest; a pack that ships no types gets none.
/// </summary>
public static class PackManifest
{
    public const string FileName = "_manifest.ymf";

    /// <summary>
    /// The manifest for a pack, or <c>null</c> when it ships no types.
    ///
    /// Map entries are only written for maps that depend on one of the pack's own
    /// type files.
    /// </summary>
    public static XElement Build(
        IReadOnlyList<MapFile> maps,
        IReadOnlyList<TypeFile> newTypes,
        Func<uint, string> typeFileOf)
    {
        // With no new type files nothing in the pack can depend on them, so no manifest is written
        // at all.
        if (newTypes.Count == 0) return null;

        // Case-insensitive, so a map naming a type file in a different case still counts as
        // depending on it.
        var typeFiles = newTypes.Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var imapDependencies = new List<XElement>();
        // Sorted by name so the same pack always produces the same manifest, whatever order the
        // maps arrive in.
        foreach (var map in maps.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
        {
            var needed = TypeFiles(map.Archetypes, typeFileOf, null);
            // Maps that only use types from elsewhere are left out; a map needing only "base" when
            // the pack ships "mine" gets no entry.
            if (!needed.Any(typeFiles.Contains)) continue;

            imapDependencies.Add(Item("imapName", map.Name, map.HasInterior, needed));
        }

        var itypDependencies = new List<XElement>();
        var interiors = new List<XElement>();
        foreach (var types in newTypes.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (types.Interiors.Count == 0) continue;

            // A type file's interiors may use archetypes from that same file; passing its own name
            // excludes it from its own dependency list.
            itypDependencies.Add(Item("itypName", types.Name, true,
                TypeFiles(types.Interiors.SelectMany(i => i.Archetypes), typeFileOf, types.Name)));
            foreach (var interior in types.Interiors)
            {
                // Interior names are written as hash_XXXXXXXX, for example 0x1A2B hash becomes
                // "hash_00001A2B", and Merge later reads these back by hash.
                var handle = HashName(interior.Name);
                interiors.Add(new XElement("Item",
                    new XElement("Name", handle),
                    new XElement("Bounds", new XElement("Item", handle))));
            }
        }

        // New types without interiors, used by none of the pack's maps, still yield no manifest.
        if (imapDependencies.Count == 0 && itypDependencies.Count == 0) return null;

        return new XElement("CPackFileMetaData",
            new XElement("MapDataGroups"),
            new XElement("HDTxdBindingArray"),
            new XElement("imapDependencies"),
            new XElement("imapDependencies_2", imapDependencies),
            new XElement("itypDependencies_2", itypDependencies),
            new XElement("Interiors", interiors));
    }

    /// <summary>The name a hash is written as when no readable name is known.</summary>
    public static string HashName(uint hash) => $"hash_{hash:X8}";

    /// <summary>
    /// Merges what a pack needs into an existing manifest in place, rather than
    /// overwriting it wholesale. Returns whether anything changed.
    ///
    /// Names are compared by their JOAAT hash, so a <c>hash_</c> name matches its
    /// readable form.
    /// </summary>
    public static bool Merge(XElement existing, XElement added)
    {
        var changed = false;

        // Entries are merged by name rather than replaced.
        foreach (var (section, key, dependencies) in new[]
        {
            ("imapDependencies_2", "imapName", "itypDepArray"),
            ("itypDependencies_2", "itypName", "itypDepArray"),
            ("Interiors", "Name", "Bounds")
        })
        {
            var items = added.Element(section);
            if (items == null || !items.HasElements) continue;

            var target = existing.Element(section);
            if (target == null) existing.Add(target = new XElement(section));

            foreach (var item in items.Elements("Item"))
            {
                // Key turns both hash_ names and readable names into one hash, so "hash_…" and its
                // readable name merge into one entry instead of duplicating it.
                var name = Key((string)item.Element(key));
                var entry = target.Elements("Item")
                    .FirstOrDefault(i => Key((string)i.Element(key)) == name);
                if (entry == null)
                {
                    // Copied so the added manifest's element is not moved out of its own tree.
                    target.Add(new XElement(item));
                    changed = true;
                    continue;
                }

                var edits = entry.Element(dependencies);
                if (edits == null) entry.Add(edits = new XElement(dependencies));
                // Dependencies are also compared by hash, so a dependency already present under
                // either spelling is not added twice.
                var existingEdits = edits.Elements("Item").Select(i => Key(i.Value)).ToHashSet();
                foreach (var edit in item.Element(dependencies)?.Elements("Item")
                         ?? Enumerable.Empty<XElement>())
                    if (existingEdits.Add(Key(edit.Value)))
                    {
                        edits.Add(new XElement(edit));
                        changed = true;
                    }

                // Flags are only filled in where the existing entry has none set.
                var flags = item.Element("manifestFlags");
                var flagsTarget = entry.Element("manifestFlags");
                // An existing entry's flags are never overwritten once set; a missing
                // manifestFlags element is not created.
                if (flags is { Value.Length: > 0 } && flagsTarget is not null &&
                    flagsTarget.Value.Trim() is "" or "0")
                {
                    flagsTarget.Value = flags.Value;
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// A null name maps to 0. Readable names are trimmed and lower-cased before hashing, so case
    /// and surrounding spaces do not change the key.
    /// </summary>
    private static uint Key(string name) =>
        name is null
            ? 0u
            : name.StartsWith("hash_", StringComparison.OrdinalIgnoreCase)
              && uint.TryParse(name.AsSpan(5), NumberStyles.HexNumber, null, out var hash)
                ? hash
                : Joaat.Hash(name.Trim().ToLowerInvariant());

    private static List<string> TypeFiles(
        IEnumerable<uint> archetypes,
        Func<uint, string> typeFileOf,
        string exclude)
    {
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var archetype in archetypes)
        {
            var file = typeFileOf(archetype);
            // Archetypes with no known type file, null or empty, are skipped.
            if (file is not { Length: > 0 }) continue;
            if (string.Equals(file, exclude, StringComparison.OrdinalIgnoreCase)) continue;
            // Keeps first-seen order while dropping repeats in any case.
            if (seen.Add(file)) files.Add(file);
        }

        return files;
    }

    /// <summary>
    /// Names are lower-cased; an empty manifestFlags marks a non-interior entry, which Merge treats
    /// as unset.
    /// </summary>
    private static XElement Item(string nameField, string name, bool interior, List<string> types) =>
        new("Item",
            new XElement(nameField, name.ToLowerInvariant()),
            new XElement("manifestFlags", interior ? "INTERIOR_DATA" : ""),
            new XElement("itypDepArray",
                types.Select(t => new XElement("Item", t.ToLowerInvariant()))));

    /// <summary>The element names a manifest is made of.</summary>
    public static readonly string[] FieldNames =
    [
        "CPackFileMetaData", "MapDataGroups", "HDTxdBindingArray",
        "imapDependencies", "imapDependencies_2", "itypDependencies_2",
        "Interiors", "imapName", "itypName", "manifestFlags",
        "itypDepArray", "Name", "Bounds",
        "packFileName", "Flags", "WeatherTypes", "HoursOnOff", "assetType", "targetAsset", "HDTxd"
    ];

    public sealed record MapFile(string Name, IReadOnlyList<uint> Archetypes, bool HasInterior);
    public sealed record TypeFile(string Name, IReadOnlyList<Interior> Interiors);
    public sealed record Interior(uint Name, IReadOnlyList<uint> Archetypes);
}
