/*
 * Parses IDE definition text line by line into lookup tables for models, model lights, texture
 * parents and interiors. Read strips '#' comments and treats each comma-free line as a section
 * switch. It sends data lines to a per-section parser and counts the recognised lines that fail.
 * Lines inside an mlo section go to a nested state machine, which builds an interior across many
 * lines and hands it back through TakeFinished only after a well-formed mloend. Tables accumulate
 * across Read calls, and a later entry with the same key replaces an earlier one.
 */
namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// Item definitions from an IDE text: models from the <c>objs</c>,
/// <c>tobj</c>, <c>anim</c> and <c>tanm</c> sections, texture parents from
/// <c>txdp</c>, model lights from <c>2dfx</c> and interiors from <c>mlo</c>.
/// Other sections are ignored.
/// </summary>
public sealed partial class Gta4Definitions
{
    public IReadOnlyDictionary<uint, Gta4ModelDef> Models => _models;
    public IReadOnlyDictionary<uint, List<Gta4ModelLight>> Lights => _lights;
    public IReadOnlyDictionary<uint, Gta4InteriorDef> Interiors => _interiors;

    private readonly Dictionary<uint, Gta4ModelDef> _models = [];
    /// <summary>
    /// Within one Read call, each hash's lights accumulate in one list. A later Read call that
    /// lists lights for the same hash starts a new list instead of appending.
    /// </summary>
    private readonly Dictionary<uint, List<Gta4ModelLight>> _lights = [];
    private readonly Dictionary<uint, Gta4InteriorDef> _interiors = [];
    /// <summary>
    /// Texture parent keys ignore case, so "Foo" and "foo" share one entry and the last line read
    /// wins.
    /// </summary>
    private readonly Dictionary<string, string> _textureParents = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> TextureParents => _textureParents;

    /// <summary>
    /// Returns null when no model with this hash has been read.
    /// </summary>
    public Gta4ModelDef? Find(uint hash)
        => _models.GetValueOrDefault(hash);

    /// <summary>
    /// Reads every line it recognizes and returns how many recognized lines
    /// could not be parsed, so a bad IDE degrades a map rather than losing it.
    /// </summary>
    public int Read(string text)
    {
        int skipped = 0;
        // An empty string means no section is active. Comma lines there match no case, so they are
        // neither stored nor counted as skipped.
        var section = "";
        var mlo = new InteriorReader();
        // This set is local to this call. The first light for a hash in this text therefore
        // replaces any list left by an earlier call, and later lights for that hash append to it.
        var loadedLightFiles = new HashSet<uint>();

        foreach (var raw in text.AsSpan().EnumerateLines())
        {
            ReadOnlySpan<char> line = raw.Trim();

            // Everything from the first '#' onward is dropped, including a '#' that appears inside
            // a field.
            int comment = line.IndexOf('#');
            if (comment >= 0) line = line[..comment].TrimEnd();

            if (line.IsEmpty) continue;

            // While in mlo, every line except "end" goes to the interior reader, including
            // comma-free keywords such as mloroomstart, so they do not switch the section here.
            if (section == "mlo" && !line.Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                if (!mlo.Read(line.ToString())) skipped++;

                // An interior is keyed by the hash of its name, so two interiors with the same
                // name leave only the later one.
                if (mlo.TakeFinished() is { } mloFinished) _interiors[mloFinished.Hash] = mloFinished;
            }
            else if (line.IndexOf(',') < 0)
            {
                // Any comma-free line names the new section in lower case, so "OBJS" becomes
                // "objs", and "end" returns to no section. Data lines in an unknown section are
                // then ignored without being counted.
                section = line.Equals("end", StringComparison.OrdinalIgnoreCase)
                    ? "" : line.ToString().ToLowerInvariant();
            }
            else
            {
                switch (section)
                {
                    case "objs" or "tobj" or "anim" or "tanm":
                        {
                            var model = ReadModel(line.ToString(), section);

                            if (model is not null)
                            {
                                _models[model.Hash] = model;
                            }
                            else skipped++;
                        }
                        break;

                    case "txdp":
                        {
                            string[] p = Split(line.ToString());

                            // Both of the first two fields must be non-empty, and any further
                            // fields are ignored.
                            if (p.Length >= 2 && p[0].Length > 0 && p[1].Length > 0)
                                _textureParents[p[0]] = p[1];
                            else
                                skipped++;
                        }
                        break;

                    case "2dfx":
                        {
                            string[] p = Split(line.ToString());

                            // A line is a light only if it has at least 42 fields and field 4 is
                            // exactly "0". Other 2dfx lines are ignored and not counted as
                            // skipped.
                            if (p.Length >= 42 && p[4] == "0")
                            {
                                uint hash = NodeRunner.Data.Hashing.Joaat.Hash(p[0]);

                                // HashSet.Add is true only on this hash's first light in this
                                // call, which starts a fresh list. The list stays in place,
                                // possibly empty, even if this light fails to parse.
                                if (loadedLightFiles.Add(hash)) _lights[hash] = [];

                                if (ReadLight(p) is { } light)
                                {
                                    _lights[hash].Add(light);
                                }
                                else skipped++;
                            }
                        }
                        break;
                }
            }
        }

        return skipped;
    }

    /// <summary>
    /// Field layout: 1–3 position, 9 is "2" for a spot light, 10–12 colour bytes, 25–26 cone, 27
    /// range (stored as Reach), 28 intensity and 32–34 direction. Any unparsable value rejects the
    /// whole light, and a colour such as "256" fails the byte parse.
    /// </summary>
    private static Gta4ModelLight? ReadLight(string[] p)
    {
        Span<float> floats = stackalloc float[3];

        for (int i = 0; i < 3; i++)
            if (!TryFloat(p[1 + i], out floats[i])) return null;

        if (!byte.TryParse(p[10], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out byte r)
            || !byte.TryParse(p[11], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out byte g)
            || !byte.TryParse(p[12], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out byte b)
            || !TryFloat(p[25], out float coneInner)
            || !TryFloat(p[26], out float coneOuter)
            || !TryFloat(p[27], out float range)
            || !TryFloat(p[28], out float intensity)
            || !TryFloat(p[32], out float dx)
            || !TryFloat(p[33], out float dy)
            || !TryFloat(p[34], out float dz))
            return null;

        return new Gta4ModelLight(new System.Numerics.Vector3(floats[0], floats[1], floats[2]), r, g, b,
            range, intensity, p[9] == "2",
            new System.Numerics.Vector3(dx, dy, dz), coneInner, coneOuter);
    }

    /// <summary>
    /// Each field is trimmed, but empty fields are kept, so "a,,b" yields three fields with an
    /// empty middle one.
    /// </summary>
    private static string[] Split(string line)
        => line.Split(',', StringSplitOptions.TrimEntries);

    /// <summary>
    /// Parsing uses the invariant culture, so the decimal separator is '.', and NaN and infinities
    /// are rejected even though the Float style parses them.
    /// </summary>
    private static bool TryFloat(string text, out float value)
        => float.TryParse(text, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out value)
           && float.IsFinite(value);

    /// <summary>
    /// Parses the lines of an <c>mlo</c> section: objects, rooms with their
    /// object indices, and portals. Only complete definitions are committed.
    /// </summary>
    private sealed class InteriorReader
    {
        /// <summary>
        /// Parts advance in this order. RoomObjects alternates with Rooms once per room.
        /// </summary>
        private enum Part { Header, Objects, Rooms, RoomObjects, Portals }

        private Part _part;
        private string? _name;
        private Gta4InteriorRoom? _room;
        private Gta4InteriorDef? _finished;

        private readonly List<Gta4InteriorObject> _objects = [];
        private readonly List<Gta4InteriorRoom> _rooms = [];
        private readonly List<Gta4InteriorPortal> _portals = [];
        private readonly List<int> _roomObjects = [];

        /// <summary>
        /// Returns a finished interior once and then clears it, so the caller sees each interior
        /// exactly once.
        /// </summary>
        public Gta4InteriorDef? TakeFinished()
        {
            Gta4InteriorDef? result = _finished;
            _finished = null;
            return result;
        }

        public bool Read(string line)
        {
            // A comma-free line is a keyword unless a room's index list is being read and the line
            // is an integer. This lets a lone index such as "5" count as data.
            if (line.IndexOf(',') < 0
                && (_part != Part.RoomObjects
                    || !int.TryParse(line, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out _)))
            {
                return Keyword(line.ToLowerInvariant());
            }

            // Trailing commas and whitespace are cut first, so "3, 7," gives two fields rather
            // than an empty third one that would fail to parse.
            string[] p = Split(line.TrimEnd(',', ' ', '\t'));

            switch (_part)
            {
                case Part.Header:
                    // The first data line names the interior, and any further fields on it are
                    // ignored.
                    if (p[0].Length == 0) return false;
                    _name = p[0];
                    _part = Part.Objects;
                    return true;

                case Part.Objects:
                    return ReadObject(p);

                case Part.Rooms:
                    return ReadRoom(p);

                case Part.RoomObjects:
                    // Negative indices are dropped, so "3, -1, 7" adds 3 and 7. A bad field fails
                    // the line, but indices before it on that line have already been added.
                    foreach (string field in p)
                    {
                        if (!int.TryParse(field, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int index))
                            return false;

                        if (index >= 0) _roomObjects.Add(index);
                    }
                    return true;

                case Part.Portals:
                    return ReadPortal(p);
            }

            return false;
        }

        /// <summary>
        /// A keyword is accepted only in the state that expects it. Any unknown or out-of-order
        /// keyword, such as mloportalstart while objects are being read, resets the reader and
        /// discards the partly built interior.
        /// </summary>
        private bool Keyword(string keyword)
        {
            switch (keyword)
            {
                case "mloroomstart":
                    if (_part == Part.Objects)
                    {
                        _part = Part.Rooms;
                        return true;
                    }
                    break;

                case "roomend":
                    // The pending room is committed with a copy of its indices, and the shared
                    // list is then free for the next room.
                    if (_part == Part.RoomObjects && _room is not null)
                    {
                        _rooms.Add(_room with { Objects = _roomObjects.ToArray() });
                        _room = null;
                        _part = Part.Rooms;
                        return true;
                    }
                    break;

                case "mloportalstart":
                    if (_part == Part.Rooms)
                    {
                        _part = Part.Portals;
                        return true;
                    }
                    break;

                case "mloend":
                    // mloend succeeds from the objects, rooms or portals part once a name is
                    // known. It fails before the header and inside an unfinished room.
                    if (_name is not null && _part != Part.RoomObjects)
                    {
                        _finished = new Gta4InteriorDef(_name,
                            NodeRunner.Data.Hashing.Joaat.Hash(_name),
                            _objects.ToArray(), _rooms.ToArray(), _portals.ToArray());
                        // Reset runs only after the lists have been copied into arrays, so
                        // clearing them does not empty the stored interior.
                        Reset();
                        return true;
                    }
                    break;
            }

            Reset();
            return false;
        }

        private void Reset()
        {
            _part    = Part.Header;
            _name    = null;
            _room    = null;
            _objects.Clear();
            _rooms.Clear();
            _portals.Clear();
            _roomObjects.Clear();
        }

        /// <summary>
        /// Field 0 is the hashed model name, 1–3 the position, 4–7 the rotation in x, y, z, w
        /// order, 8 signed flags and 9 an unsigned group. At least 10 fields are required.
        /// </summary>
        private bool ReadObject(string[] p)
        {
            Span<float> v = stackalloc float[7];

            if (p.Length < 10 || p[0].Length == 0
                || !Floats(p.AsSpan(1, 7), v)
                || !int.TryParse(p[8], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int flags)
                || !uint.TryParse(p[9], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out uint group))
                return false;

            _objects.Add(new Gta4InteriorObject(NodeRunner.Data.Hashing.Joaat.Hash(p[0]),
                new System.Numerics.Vector3(v[0], v[1], v[2]),
                new System.Numerics.Quaternion(v[3], v[4], v[5], v[6]),
                flags, group));
            return true;
        }

        /// <summary>
        /// Fields 3–8 hold two box corners and field 10 the flags. Fields 1, 2, 9 and 11 are unread
        /// but must be present. Min and Max normalise the box: corners (5,0,2) and (1,3,4) give min
        /// (1,0,2) and max (5,3,4).
        /// </summary>
        private bool ReadRoom(string[] p)
        {
            Span<float> v = stackalloc float[6];

            if (p.Length < 12 || p[0].Length == 0
                || !Floats(p.AsSpan(3, 6), v)
                || !uint.TryParse(p[10], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out uint flags))
                return false;

            var a = new System.Numerics.Vector3(v[0], v[1], v[2]);
            var b = new System.Numerics.Vector3(v[3], v[4], v[5]);

            _room = new Gta4InteriorRoom(p[0],
                System.Numerics.Vector3.Min(a, b), System.Numerics.Vector3.Max(a, b),
                flags, []);
            // Indices left over from an earlier room are cleared so the new room collects only its
            // own.
            _roomObjects.Clear();
            _part = Part.RoomObjects;
            return true;
        }

        /// <summary>
        /// Fields 0–1 are the two room indices, 2–13 four corner points and 14–17 corner indices
        /// with negatives dropped. At least 18 fields are required.
        /// </summary>
        private bool ReadPortal(string[] p)
        {
            Span<float> v = stackalloc float[12];

            if (p.Length < 18
                || !Floats(p.AsSpan(2, 12), v)
                || !int.TryParse(p[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int roomA)
                || !int.TryParse(p[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int roomB))
                return false;

            var corners = new System.Collections.Generic.List<int>();
            for (int i = 14; i < 18; i++)
            {
                if (!int.TryParse(p[i], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int index))
                    return false;

                if (index >= 0) corners.Add(index);
            }

            _portals.Add(new Gta4InteriorPortal(roomA, roomB, [
                new System.Numerics.Vector3(v[0], v[1], v[2]),
                new System.Numerics.Vector3(v[3], v[4], v[5]),
                new System.Numerics.Vector3(v[6], v[7], v[8]),
                new System.Numerics.Vector3(v[9], v[10], v[11])], corners.ToArray()));
            return true;
        }

        /// <summary>
        /// The values span must be at least as long as parts. Parsing stops at the first failure
        /// and can leave values partly filled.
        /// </summary>
        private static bool Floats(ReadOnlySpan<string> parts, Span<float> values)
        {
            for (int i = 0; i < parts.Length; i++)
                if (!TryFloat(parts[i], out values[i])) return false;

            return true;
        }
    }
}
