using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// The game's conditional scenario animations: which clip a scenario point plays, and which prop
/// it holds while playing.
/// Each scenario type lists candidate variants, each with a chance and conditions on who is there.
/// </summary>
public sealed class ScenarioAnimations
{
    /// <summary>
    /// scenarios.meta from update.rpf is read before the one in common.rpf, so its types win.
    /// </summary>
    private static readonly string[] ScenarioInfoFiles =
    [
        "update\\update.rpf\\common\\data\\ai\\scenarios.meta",
        "common.rpf\\data\\ai\\scenarios.meta",
    ];

    /// <summary>
    /// Used as the clip to play whenever a clip set cannot be resolved, is empty, or contains a
    /// clip named "base".
    /// </summary>
    private static readonly uint BaseClip = Joaat.Hash("base");

    /// <summary>
    /// An instance with no types, clip sets or prop sets, so Choose returns null for every type.
    /// </summary>
    public static readonly ScenarioAnimations Empty = new();

    private readonly Dictionary<uint, List<Variant>> _types = new();
    private readonly Dictionary<uint, ClipSet> _clipSets = new();
    private ModelSets _propSets = ModelSets.Empty;

    public List<string> Errors { get; } = [];

    public int TypeCount => _types.Count;
    public int ClipSetCount => _clipSets.Count;

    /// <summary>
    /// One variant of one conditional animation description.
    /// </summary>
    private sealed record Variant(
        float Probability,
        /// <summary>
        /// True/false when the description cares who is there; null applies to anyone.
        /// </summary>
        bool? Male,
        /// <summary>
        /// Set when the variant requires a model, the player, a stationary vehicle or high heels.
        /// </summary>
        bool Excluded,
        uint ClipSet,
        /// <summary>
        /// The prop it holds while playing — zero for a variant that holds nothing.
        /// </summary>
        uint PropSet,
        /// <summary>
        /// Whether the prop goes in the left hand (SpawnPropInLeftHand).
        /// </summary>
        bool LeftHand);

    /// <summary>
    /// Read failures are recorded in Errors rather than thrown, so one bad file does not stop the
    /// rest from loading.
    /// </summary>
    public static ScenarioAnimations Load(GameContent content, IClipSetReader reader)
    {
        var animations = new ScenarioAnimations();

        foreach (var path in ScenarioInfoFiles)
        {
            var data = content.ReadFile(path);
            // A file absent from this install is skipped silently; only parse failures are
            // recorded.
            if (data is null)
            {
                continue;
            }

            try
            {
                using var memory = new MemoryStream(data);
                using XmlReader xml = XmlReader.Create(memory, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                });
                // AddTypes skips type names already present, so the update copy read first keeps
                // its definitions over the common copy.
                animations.AddTypes(XDocument.Load(xml));
            }
            catch (XmlException ex)
            {
                animations.Errors.Add($"{path} : {ex.Message}");
            }
        }

        // Later definitions of the same clip set win, so .xml files override .ymt files.
        var clipSetFiles = content.EnumerateAllVersions(".ymt").Concat(content.EnumerateAllVersions(".xml"))
            .Where(p => Path.GetFileName(p).StartsWith("clip_sets", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.EndsWith(".ymt", StringComparison.OrdinalIgnoreCase) ? 0 : 1);

        foreach (var path in clipSetFiles)
        {
            try
            {
                var data = content.ReadFile(path);
                if (data is null)
                {
                    continue;
                }

                // Assigning by key lets a later file replace an earlier clip set with the same
                // hash, which is why the ordering above matters.
                foreach (var (hash, clipSet) in reader.Read(data))
                {
                    animations._clipSets[hash] = clipSet;
                }
            }
            catch (InvalidDataException ex)
            {
                animations.Errors.Add($"{path} : {ex.Message}");
            }
        }

        // Only the first prop set file that exists is used; the break after it means update.rpf
        // replaces common.rpf entirely rather than merging.
        foreach (var path in PropSetFiles)
        {
            var data = content.ReadFile(path);
            if (data is null)
            {
                continue;
            }

            try
            {
                animations._propSets = ModelSets.Parse(data);
            }
            catch (InvalidDataException ex)
            {
                animations.Errors.Add($"{path} : {ex.Message}");
            }

            // Reached even after a parse error, so a broken update file leaves the prop sets empty
            // instead of falling back to the common file.
            break;
        }

        return animations;
    }

    private static readonly string[] PropSetFiles =
    [
        "update\\update.rpf\\common\\data\\ai\\propsets.meta",
        "common.rpf\\data\\ai\\propsets.meta",
    ];

    private void AddTypes(XDocument document)
    {
        foreach (var group in document.Descendants("ConditionalAnimsGroup"))
        {
            // The type name is taken from the group's parent element; a group without a named
            // parent cannot be keyed and is skipped.
            var name = group.Parent?.Element("Name")?.Value.Trim();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            var typeHash = Joaat.Hash(name);
            // The first definition of a type wins, matching the file order in ScenarioInfoFiles.
            if (_types.ContainsKey(typeHash))
            {
                continue;
            }

            var variants = new List<Variant>();
            foreach (var v in group.Element("ConditionalAnims")?.Elements("Item") ?? [])
            {
                var propSet = v.Element("PropSet")?.Value.Trim() ?? "";
                // An empty or missing PropSet element means the variant holds nothing.
                var holding = propSet.Length > 0;

                // The clip set a variant plays can be conditional too: the first clip set whose
                // prop condition agrees (or that has none) is the one that plays.
                var baseAnims = (from b in v.Element("BaseAnims")?.Elements("Item") ?? []
                                 let clipSetName = b.Element("ClipSet")?.Value.Trim()
                                 where !string.IsNullOrEmpty(clipSetName)
                                 select (name: clipSetName, anim: b)).ToList();

                // Failing that, the first clip set plays anyway.
                var pick = baseAnims.Where(b => HoldsProp(b.anim) is not { } wants || wants == holding)
                    .Select(b => b.name).FirstOrDefault();
                // If no clip set's prop condition matches, the first listed clip set is used
                // regardless.
                pick ??= baseAnims.Select(b => b.name).FirstOrDefault();

                // A variant with no usable clip set is dropped; it never adds a candidate.
                if (pick is not { } clipSet)
                {
                    continue;
                }

                bool? male = null;
                bool excluded = false;
                foreach (var and in v.Element("Conditions")?.Elements("Item") ?? [])
                {
                    var result = string.Equals(and.Element("Result")?.Value.Trim(), "True", StringComparison.OrdinalIgnoreCase);
                    switch (and.Attribute("type")?.Value)
                    {
                        case "CScenarioConditionIsMale":
                            // If several sex conditions appear, the last one decides.
                            male = result;
                            break;
                        case "CScenarioConditionModel" or "CScenarioConditionIsPlayer"
                            or "CScenarioConditionIsPlayerInMultiplayerGame"
                            or "CScenarioConditionInStationaryVehicleScenario"
                            or "CScenarioConditionHasHighHeels":
                            if (result)
                            {
                                // Only a condition that must hold true excludes the variant; a
                                // False result leaves it available.
                                excluded = true;
                            }

                            break;
                    }
                }

                // A missing or unparsable probability counts as 1; negative values are clamped to
                // 0 so they cannot reduce the running total.
                var probability = float.TryParse(v.Element("Probability")?.Attribute("value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? Math.Max(p, 0f) : 1f;

                var leftHand = (v.Element("Flags")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Contains("SpawnPropInLeftHand", StringComparer.OrdinalIgnoreCase);

                variants.Add(new Variant(probability, male, excluded, Joaat.Hash(clipSet),
                    holding ? Joaat.Hash(propSet) : 0u, leftHand));
            }

            // A type whose variants were all dropped is not registered, so Choose returns null for
            // it.
            if (variants.Count > 0)
            {
                _types[typeHash] = variants;
            }
        }
    }

    /// <summary>
    /// Returns true when the clip set wants a prop, false when it wants none, and null when it has
    /// no prop condition; the first prop condition found decides.
    /// </summary>
    private static bool? HoldsProp(XElement item)
    {
        var group = item.Element("Conditions");
        foreach (var c in group?.Elements("Item") ?? [])
        {
            var result = string.Equals(c.Element("Result")?.Value.Trim(), "True", StringComparison.OrdinalIgnoreCase);
            switch (c.Attribute("type")?.Value)
            {
                case "CScenarioConditionHasProp":
                    return result;
                case "CScenarioConditionHasNoProp":
                    return !result;
            }
        }

        return null;
    }

    /// <summary>
    /// The clip a scenario point plays, given the ped's sex and a seed.
    /// Variants that are excluded or meant for the other sex are dropped where possible; among the
    /// rest the seed picks one by its chance.
    /// </summary>
    public ScenarioClipChoice? Choose(uint typeHash, bool male, int seed)
    {
        if (!_types.TryGetValue(typeHash, out var variants))
        {
            return null;
        }

        var candidates = variants.Where(v => !v.Excluded && (v.Male is null || v.Male == male)).ToList();
        // Relaxation happens in two steps: first excluded variants are allowed back in, then the
        // sex filter is dropped as well, so some variant is always chosen.
        if (candidates.Count == 0)
        {
            candidates = variants.Where(v => v.Male is null || v.Male == male).ToList();
        }

        if (candidates.Count == 0)
        {
            candidates = variants;
        }

        var total = candidates.Sum(v => v.Probability);
        Variant chosen = candidates[0];
        // Weighted pick: with chances 0.2 and 0.8, a scaled pick of 0.5 passes the first
        // (0.5-0.2=0.3) and stops on the second. Rounding can leave pick at or above 0 after the
        // last variant; the loop then keeps the last variant.
        if (total > 0f)
        {
            var pick = (float)Mix((uint)seed) / uint.MaxValue * total;
            foreach (var v in candidates)
            {
                chosen = v;
                pick -= v.Probability;
                if (pick < 0f)
                {
                    break;
                }
            }
        }
        else
        {
            // When every chance is zero, the seed picks uniformly instead.
            chosen = candidates[(int)(Mix((uint)seed) % (uint)candidates.Count)];
        }

        // The prop comes from the variant's prop set, picked by the seed.
        var propSet = chosen.PropSet != 0 ? _propSets.ModelsOf(chosen.PropSet) : [];
        // XOR-ing the seed gives a prop pick that is not tied to the variant pick made with the
        // same seed.
        var prop = propSet.Count == 0 ? null : propSet[(int)(Mix((uint)(seed ^ 0x51ED27)) % (uint)propSet.Count)];

        // With no clip set data, the clip set hash itself is returned in place of a dictionary,
        // paired with the base clip.
        if (!_clipSets.TryGetValue(chosen.ClipSet, out var clipSet) || clipSet.Dictionary == 0)
        {
            return new ScenarioClipChoice(chosen.ClipSet, BaseClip, prop, chosen.LeftHand);
        }

        return new ScenarioClipChoice(clipSet.Dictionary,
            clipSet.Clips.Contains(BaseClip) || clipSet.Clips.Count == 0 ? BaseClip : clipSet.Clips[0],
            prop, chosen.LeftHand);
    }

    /// <summary>
    /// Integer hash that spreads nearby seeds across the whole uint range, so consecutive seeds do
    /// not pick neighbouring variants.
    /// </summary>
    private static uint Mix(uint h)
    {
        h ^= h >> 16;
        h *= 0x7FEB352D;
        h ^= h >> 15;
        h *= 0x846CA68B;
        h ^= h >> 16;
        return h;
    }
}
