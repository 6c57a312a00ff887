namespace WelreTo.Core.Gta.Map;

/// <summary>Decides which map sets stay listed for editing: prologue sets are dropped, plain sets are
/// collapsed to one per hash, and of the flagged sets those not hidden behind a listed counterpart are
/// kept together with their parent chain.</summary>
public static class ScriptedMaps
{
    /// <summary>Name words mapped to the words of the counterpart they are a variant of; an empty word
    /// stands for the name without it.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Alternatives = new()
    {
        ["open"] = ["closed"], ["end"] = ["start"], ["fake"] = ["real"], ["broken"] = ["closed", ""], ["swap"] = [""],
        ["up"] = [""], ["dixon"] = ["forsale"], ["madonna"] = ["forsale"], ["solomun"] = ["forsale"], ["taleofus"] = ["forsale"],
        ["original"] = ["shared", "mansion"], ["generic"] = ["private"],
    };

    /// <summary>Name words that always hide a set.</summary>
    private static readonly System.Collections.Generic.HashSet<string> SceneOnly = new() { "cutscene", "replay" };

    /// <summary>Which of the given maps are kept. Only room maps outside the prologue count; hashless ones
    /// are always kept, other plain ones once per hash, and flagged ones when listed and not hidden, along
    /// with the flagged parents they reference.</summary>
    public static bool[] Kept(string[] names, (uint Hash, uint Parent, uint Flags, bool Short, bool Room)[] maps)
    {
        int n = names.Length;
        bool[] keep = new bool[n];

        // One copy per hash; a copy whose hash matches its own name wins.
        System.Collections.Generic.Dictionary<uint, int> unique = new();
        System.Collections.Generic.List<int> casinoSets = new();
        for (int i = 0; i < n; i++)
        {
            // Non-room maps and prologue maps are never kept, not even when hashless.
            if (!maps[i].Room || NeverInFreeRoam(names[i]))
            {
                continue;
            }

            // Bit 0 of Flags sends a set down the flagged path, whatever its hash.
            if ((maps[i].Flags & 1) != 0)
            {
                casinoSets.Add(i);
            }
            else if (maps[i].Hash == 0)
            {
                // hashless: always kept
                keep[i] = true;
            }
            else if (!unique.TryGetValue(maps[i].Hash, out int keptFor) || (SameSet(i) && !SameSet(keptFor)))
            {
                unique[maps[i].Hash] = i;
            }
        }

        foreach (int i in unique.Values)
        {
            keep[i] = true;
        }

        // Flagged sets that no other flagged set names as its parent are listed, once per name; the
        // visible ones and the parents they reference are kept.
        uint[] parents = casinoSets.Select(i => maps[i].Parent).ToHashSet().ToArray();
        int[] listed = casinoSets.Where(i => !parents.Contains(maps[i].Hash)).GroupBy(i => names[i]).Select(g => g.First()).ToArray();
        HashSet<string> listedNames = listed.Select(i => names[i]).ToHashSet();
        Dictionary<uint, int> byHash = new();
        foreach (int i in casinoSets)
        {
            // When flagged hashes collide, the first one becomes the parent target.
            byHash.TryAdd(maps[i].Hash, i);
        }
        Queue<int> queue = new(listed.Where(i => !Hidden(names[i], listedNames, maps[i].Short)));
        // Parents already kept as plain sets are not walked into.
        HashSet<uint> known = unique.Keys.ToHashSet();
        while (queue.TryDequeue(out int i))
        {
            keep[i] = true;
            known.Add(maps[i].Hash);
            uint p = maps[i].Parent;
            // A zero parent means no parent. Hashes in known, and indices already kept, stop the
            // walk, so parent cycles end.
            if (p != 0 && !known.Contains(p) && byHash.TryGetValue(p, out int pi) && !keep[pi])
            {
                queue.Enqueue(pi);
            }
        }
        return keep;

        bool SameSet(int i) => maps[i].Hash == CodeWalker.GameFiles.JenkHash.GenHash(names[i]);
    }

    public static bool NeverInFreeRoam(string name) => name.StartsWith("prologue", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a listed set is hidden: a shadow or proxy mesh, a short-LOD set, a scene-only set,
    /// or a variant whose counterpart is also listed.</summary>
    /// <param name="names">Every listed name, to find counterparts.</param>
    public static bool Hidden(string name, HashSet<string> names, bool shortLod)
    {
        // This is a plain substring test, so these words match anywhere in the name, even inside
        // other words.
        if (name.Contains("shadowsunmesh") || name.Contains("shadowmesh") || name.Contains("proxy"))
        {
            return true;
        }

        if (shortLod)
        {
            return true;
        }

        string[] parts = name.Split('_');
        for (int i = 0; i < parts.Length; i++)
        {
            if (SceneOnly.Contains(parts[i]))
            {
                return true;
            }
            // The first word is never taken as a variant, so the head is never empty.
            if (i == 0 || !Alternatives.TryGetValue(parts[i], out string[]? alts))
            {
                continue;
            }

            string head = string.Join('_', parts, 0, i);
            string tail = string.Concat(parts.Skip(i + 1).Select(w => "_" + w));
            foreach (string a in alts)
            {
                string body = a.Length == 0 ? head : head + "_" + a;
                // Counterparts are tried both without and with the remaining words. Example:
                // a_b_open_c is hidden if a_b_closed or a_b_closed_c is listed.
                if (names.Contains(body) || (tail.Length > 0 && names.Contains(body + tail)))
                {
                    return true;
                }
            }
            // An "original" variant is also hidden when the shared mansion set one level up is listed.
            if (parts[i] == "original" && i >= 2 && names.Contains(string.Join('_', parts, 0, i - 1) + "_mansion_shared"))
            {
                return true;
            }
        }
        return false;
    }

}
