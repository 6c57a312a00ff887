using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeRunner.Data.Maps;

/// <summary>Selecting which of a map's instance variants are hidden by default, from the variant names and the
/// entities of the maps</summary>
public static class ScriptedMapVariants
{
	/// <summary>
	/// This value is a pack name and is not read anywhere in this class.
	/// </summary>
	public const string MansionsPack = "mp2025_02";

	/// <summary>Position quantization used by <see cref="Key"/>, rounding to whole units</summary>
	internal static (int X, int Y, int Z) Key (System.Numerics.Vector3 p)
		=> ((int)System.MathF.Round(p.X), (int)System.MathF.Round(p.Y), (int)System.MathF.Round(p.Z));

	/// <summary>A map whose entities all have a positive level of detail distance no larger than this is treated as
	/// a placeholder</summary>
	const float PlaceholderDistance = 10f;

	/// <summary>Word in a variant name, mapped to the words that take its place in the name of the variant it is an
	/// alternative to; an empty entry removes the word</summary>
	static readonly Dictionary<string, string[]> Alternatives = new()
	{
		["open"]      = ["closed"],
		["end"]       = ["start"],
		["fake"]      = ["real"],
		["broken"]    = ["closed", ""],
		["swap"]      = [""],
		["up"]        = [""],
		["dixon"]     = ["forsale"],
		["madonna"]   = ["forsale"],
		["solomun"]   = ["forsale"],
		["taleofus"]  = ["forsale"],
		["original"]  = ["shared", "mansion"],
		["generic"]   = ["private"],
	};

	/// <summary>Words that mark a name as shown only while a scene plays</summary>
	static readonly HashSet<string> SceneOnlyWords = ["cutscene", "replay"];

	/// <summary>
	/// The house alternatives without the original and generic words, used when mansions are left
	/// out.
	/// </summary>
	static readonly Dictionary<string, string[]> OriginalHouses =
		Alternatives
		.Where(a => a.Key is not ("original" or "generic"))
		.ToDictionary(a => a.Key, a => a.Value);

	/// <summary>Whether a name is an alternative variant of another of the given names, using <see cref="Alternatives"/></summary>
	static bool IsNamedAlternative (string name, HashSet<string> names)
		=> IsNamedAlternative(name, names, Alternatives);

	/// <summary>Whether a name is a scene only variant, or an alternative variant of another of the given names under
	/// the given word alternatives</summary>
	static bool IsNamedAlternative (string name, HashSet<string> names, Dictionary<string, string[]> alternatives) {
		string[] words = name.Split('_');

		for (int i = 0; i < words.Length; i++) {
			if (SceneOnlyWords.Contains(words [i]))
				return true;

			// The first word is skipped because an alternative needs a preceding stem to swap
			// against.
			if (i == 0 || !alternatives.TryGetValue(words [i], out string [] alternative))
				continue;

			// For "a_b_open_x", before is "a_b" and after is "_x", so the candidates are
			// "a_b_closed" and "a_b_closed_x".
			string before = string.Join('_', words, 0, i);
			string after = string.Concat(words.Skip(i + 1).Select(w => "_" + w));

			foreach (string o in alternative) {
				// An empty replacement drops the word, so "a_swap" counts as an alternative of
				// "a".
				string other = o.Length == 0 ? before : before + "_" + o;

				if (names.Contains(other) || (after.Length > 0 && names.Contains(other + after)))
					return true;
			}

			// an original variant is also an alternative of the shared mansion variant of the same place
			if (words [i] == "original" && i >= 2 && names.Contains(string.Join('_', words, 0, i - 1) + "_mansion_shared"))
				return true;
		}

		return false;
	}

	/// <summary>Whether a name is a mansion variant without the original word while another name of the same place
	/// carries it</summary>
	static bool IsNewMansion (string name, HashSet<string> names) {
		string[] words = name.Split('_');

		if (words.Contains("original"))
			return false;

		int mansion = Array.IndexOf(words, "mansion");

		// The mansion word needs at least two words in front of it to form a place prefix.
		if (mansion < 2)
			return false;

		// The trailing underscore keeps "a_b" from matching names that begin with "a_bc".
		string place = string.Join('_', words, 0, mansion) + "_";

		return names.Any(
			n => n.StartsWith(place, StringComparison.Ordinal) && n.Split('_').Contains("original"));
	}

	/// <summary>Which variant names are hidden by default: alternative and scene only variants, shadow mesh and proxy
	/// variants, placeholder maps, and the interior variants that share a position, where only the first visible one
	/// of a group stays unless a regular map already has an interior there, in which case all of them are hidden</summary>
	public static HashSet<string> DefaultHidden (
		IReadOnlyList<(string Name, MapData Data)> maps,
		IEnumerable<MapData> regularMaps,
		bool withMansions = true)
	{
		HashSet<string> names =
			maps
			.Select(m => m.Name)
			.ToHashSet();

		// Without mansions, the original and generic swaps are dropped, and plain mansion variants
		// give way to the original ones.
		HashSet<string> hidden =
			names
			.Where(
				name => withMansions ?
					IsNamedAlternative(name, names) :
					IsNamedAlternative(name, names, OriginalHouses) || IsNewMansion(name, names))
			.ToHashSet();

		hidden.UnionWith(names.Where(name => name.Contains("shadowsunmesh") || name.Contains("shadowmesh")));
		hidden.UnionWith(names.Where(name => name.Contains("proxy")));

		// maps made only of entities with a short level of detail distance are placeholders
		hidden.UnionWith(
			maps
				.Where(
					m =>
						m.Data.Entities.Count > 0 &&
						m.Data.Entities.All(
							e =>
							{
								float distance = e.LodDistance;
								// Entities with a zero or negative distance rule out the
								// placeholder case, and a map without entities is never a
								// placeholder.
								return distance > 0f && distance <= PlaceholderDistance; }))
				.Select(m => m.Name));

		// interior positions already taken by the regular maps
		HashSet<(int, int, int)> placed =
			regularMaps
			.SelectMany(m => m.Entities)
			.Where(e => e.IsInterior)
			.Select(e => Key(e.Position))
			.ToHashSet();

		// Positions are rounded to whole units, so interiors within half a unit of each other fall
		// into one group.
		foreach (IGrouping<(int, int, int), string> instances in
			maps
			.SelectMany(m => m.Data.Entities.Where(e => e.IsInterior).Select(e => (Key(e.Position), m.Name)))
			.GroupBy(x => x.Item1, x => x.Name))
		{
			// Ordinal sorting makes the kept variant the same on every run, whatever order the
			// maps came in.
			List<string> group = instances.Distinct(System.StringComparer.Ordinal).Order(System.StringComparer.Ordinal).ToList();

			// When a regular map already has an interior here, even a lone variant is hidden.
			bool caseEnabled = !placed.Contains(instances.Key);

			if (group.Count < 2 && caseEnabled)
				continue;

			// Only a name not already hidden is kept; if every name is hidden, enabled is null and
			// the whole group stays hidden.
			string? enabled = caseEnabled ? group.FirstOrDefault(n => !hidden.Contains(n)) : null;

			foreach (string n in group)
				if (n != enabled)
					hidden.Add(n);
		}

		return hidden;
	}
}
