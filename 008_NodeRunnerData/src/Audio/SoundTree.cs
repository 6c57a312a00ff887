/*
 * Resolves sound ids to the wave clips they play. Load reads every .dat54.rel version through an
 * ISoundTreeReader into one node map, where a later entry overwrites an earlier one with the same
 * id. It then indexes every .awc path by BankHash, and by bare file name for voices that speech
 * nodes name. Waves walks a node and its children depth-first, collecting each node's direct bank
 * and wave pair and, for speech nodes, the numbered variations found in that voice's banks.
 * WaveName only knows speech waves that some Waves call has already enumerated, because
 * SpeechWaves fills _waveNames under a lock as it yields.
 */
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Audio;

/// <summary>A decoded sound node: its type, the nodes it includes and the clip it plays.</summary>
public readonly record struct SoundNode(byte Type, uint[] Children, uint Bank, uint Wave)
{
    public uint Voice { get; init; }
    public string? Context { get; init; }
}

/// <summary>What a sound plays: the bank's hash and the clip's hash.</summary>
public readonly record struct WaveRef(uint Bank, uint Wave)
{
    public uint TrackId => Wave & 0x1FFFFFFF;
}

/// <summary>Resolves sound hashes to the clips they play, from the installation's .dat54.rel files and the banks on disk.</summary>
public sealed partial class SoundTree
{
    private readonly Dictionary<uint, SoundNode> _sounds;
    private readonly Dictionary<uint, string> _banks;
    private readonly Dictionary<uint, List<string>> _voices;
    /// <summary>
    /// Optional; when it is null, SpeechWaves yields nothing, so speech nodes contribute only their
    /// direct wave.
    /// </summary>
    private readonly Func<string, IEnumerable<uint>>? _trackIds;
    private readonly Dictionary<string, HashSet<uint>> _tracks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<WaveRef, string> _waveNames = [];

    private SoundTree(
        Dictionary<uint, SoundNode> sounds,
        Dictionary<uint, string> banks,
        Dictionary<uint, List<string>> voices,
        Func<string, IEnumerable<uint>>? trackIds,
        IReadOnlyList<string> errors)
    {
        _sounds = sounds;
        _banks = banks;
        _voices = voices;
        _trackIds = trackIds;
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }

    public int Count => _sounds.Count;

    public bool Contains(uint sound) => _sounds.ContainsKey(sound);

    public string? BankPath(uint bank) => _banks.GetValueOrDefault(bank);

    public string? WaveName(WaveRef wave)
    {
        lock (_waveNames) return _waveNames.GetValueOrDefault(wave);
    }

    /// <summary>Every clip the sound plays, depth-first over what it includes, each named once.</summary>
    public (IReadOnlyList<WaveRef> Waves, bool Truncated) Waves(uint sound, int max)
    {
        var names = new List<WaveRef>();
        // visited stops cycles and shared children from being walked twice; seen keeps each
        // WaveRef once even when several nodes reach it.
        var visited = new HashSet<uint>();
        var seen = new HashSet<WaveRef>();
        var truncated = false;

        var pending = new Stack<uint>();
        pending.Push(sound);

        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!visited.Add(node) || !_sounds.TryGetValue(node, out var effect))
                continue;

            // A direct wave counts only if its bank hash matched some .awc path at load.
            if (effect.Wave != 0 && _banks.ContainsKey(effect.Bank))
            {
                var wave = new WaveRef(effect.Bank, effect.Wave);
                if (seen.Add(wave))
                {
                    // Reaching max on a new wave sets truncated and stops. For example, max 2 with
                    // three distinct waves returns two waves and true, and max 0 returns an empty
                    // list and true as soon as any wave is found.
                    if (names.Count == max) { truncated = true; break; }
                    names.Add(wave);
                }
            }

            foreach (var w in SpeechWaves(effect))
            {
                if (!seen.Add(w))
                    continue;
                if (names.Count == max) { truncated = true; break; }
                names.Add(w);
            }
            // The break inside the speech loop leaves only that loop, so the walk is ended here.
            if (truncated) break;

            // Children pop in authored order
            for (var i = effect.Children.Length - 1; i >= 0; i--)
                pending.Push(effect.Children[i]);
        }

        return (names, truncated);
    }

    private IEnumerable<WaveRef> SpeechWaves(SoundNode node)
    {
        // Only nodes with a non-empty Context, and a voice indexed at load, produce speech waves.
        if (node.Context is not { Length: > 0 } context || _trackIds is null)
            yield break;
        if (!_voices.TryGetValue(node.Voice, out var banks))
            yield break;

        foreach (var path in banks)
        {
            var tracks = Tracks(path);
            // Names are tried as context_01, context_02 and so on up to 99, lowercased and hashed,
            // and matched on the low 29 bits as TrackId does. For example, if a bank holds _01 and
            // _02 but not _03, two waves come from it.
            for (var variation = 1; variation < 100; variation++)
            {
                var name = $"{context}_{variation:00}".ToLowerInvariant();
                var hash = Joaat.Hash(name);
                if (!tracks.Contains(hash & 0x1FFFFFFF))
                    break; // the numbering runs without gaps

                var wave = new WaveRef(BankHash(path), hash);
                lock (_waveNames) _waveNames[wave] = name;
                yield return wave;
            }
        }
    }

    /// <summary>A bank's identity: the lowercase joaat of "parent/file", without the parent's .rpf and the file's extension.</summary>
    public static uint BankHash(string path)
    {
        // For example, "audio/sfx/foo.rpf/bar.awc" becomes file "bar" and folder "foo.rpf",
        // trimmed to "foo", so the result is the hash of "foo/bar".
        var normal = path.Replace('/', '\\');
        var file = Path.GetFileNameWithoutExtension(normal);
        var folder = Path.GetFileName(Path.GetDirectoryName(normal) ?? "");
        if (folder.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
            folder = folder[..^4];
        return Joaat.Hash($"{folder}/{file}".ToLowerInvariant());
    }

    public static SoundTree Load(
        GameContent content,
        ISoundTreeReader reader,
        Func<string, IEnumerable<uint>>? trackIds = null)
    {
        var sounds = new Dictionary<uint, SoundNode>();
        var errors = new List<string>();
        // A file that fails with one of the listed exception kinds is recorded in Errors and
        // skipped; any other exception propagates, and a null read is skipped silently.
        foreach (var path in content.EnumerateAllVersions(".dat54.rel"))
        {
            try
            {
                var data = content.ReadFile(path);
                if (data is null)
                    continue;
                foreach (var (node, effect) in reader.Read(data))
                    sounds[node] = effect;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                errors.Add(Path.GetFileName(path) + " : " + ex.Message);
            }
        }

        // These are the voice hashes of speech nodes, so only .awc files named after a used voice
        // become voice banks.
        var voiceNames = sounds.Values.Where(s => s.Context is not null).Select(s => s.Voice).ToHashSet();

        var banks = new Dictionary<uint, string>();
        var voices = new Dictionary<uint, List<string>>();
        foreach (var path in content.EnumerateAllVersions(".awc"))
        {
            banks[BankHash(path)] = path;
            // The voice key is the lowercase bare file name, unlike BankHash, which also includes
            // the folder.
            var voice = Joaat.Hash(Path.GetFileNameWithoutExtension(path.Replace('/', '\\')).ToLowerInvariant());
            if (voiceNames.Contains(voice))
            {
                if (!voices.TryGetValue(voice, out var list))
                    voices[voice] = list = [];
                list.Add(path);
            }
        }

        return new SoundTree(sounds, banks, voices, trackIds, errors);
    }
}
