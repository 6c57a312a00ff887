/*
 * Reads door tuning data, as binary PSO or UTF-8 XML, into DoorTuning records plus (model, tuning
 * name) pairs, and writes one tuning back out as an XML fragment. Read first turns the bytes into
 * an XElement tree through Parse. It then walks the NamedTuningArray and ModelToTuneMapping
 * children using the Child, Value, Float, Bool, Vector, Flags and Rotation helpers, which return
 * defaults instead of failing when an element is missing. Elements are matched by local name,
 * ignoring case. Write is static and independent of Read, but it emits the value attributes, x/y/z
 * attributes, flag names and rotation names that those helpers accept.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Maps;

public sealed class DoorTuningReader : IDoorTuningReader
{
    // Noms des champs du fichier de tuning des portes, indexés par hash.
    private static readonly Dictionary<uint, string> PsoNames = new()
    {
        [2411310721u] = "CDoorTuningFile",
        [2148169260u] = "NamedTuningArray",
        [1001913906u] = "ModelToTuneMapping",
        [2901156542u] = "Name",
        [2317966594u] = "Tuning",
        [4216861609u] = "ModelName",
        [2921576840u] = "TuningName",
        [2598815900u] = "AutoOpenVolumeOffset",
        [1264718594u] = "Flags",
        [380434751u] = "AutoOpenRadiusModifier",
        [4024424870u] = "AutoOpenRate",
        [2537405501u] = "AutoOpenCosineAngleBetweenThreshold",
        [838139088u] = "AutoOpenCloseRateTaper",
        [4151971060u] = "UseAutoOpenTriggerBox",
        [2579426011u] = "CustomTriggerBox",
        [2642293346u] = "TriggerBoxMinMax",
        [3427926298u] = "BreakableByVehicle",
        [1467901147u] = "BreakingImpulse",
        [1101824832u] = "ShouldLatchShut",
        [1613940114u] = "MassMultiplier",
        [86352657u] = "WeaponImpulseMultiplier",
        [648763416u] = "RotationLimitAngle",
        [3539021765u] = "TorqueAngularVelocityLimit",
        [1083750337u] = "StdDoorRotDir",
    };
    // Autres noms à résoudre dans le PSO.
    private static readonly string[] Names =
    [
        "min",
        "max",
        "Item",
    ];

    /// <summary>
    /// Entries with an empty Name or no Tuning child are skipped silently, and duplicate names are
    /// all kept. A mapping is kept only when both of its names are non-empty. A missing section
    /// yields an empty list rather than an error.
    /// </summary>
    public (IReadOnlyList<DoorTuning> Tunings, IReadOnlyList<(string Name, string File)> Atlas) Read(
        byte[] data
    )
    {
        XElement root = Parse(data);
        var tunings = new List<DoorTuning>();
        XElement named = Child(root, "NamedTuningArray");
        // A missing NamedTuningArray gives a null element, which becomes an empty sequence here.
        foreach (XElement item in named?.Elements() ?? Array.Empty<XElement>())
        {
            string name = Child(item, "Name")?.Value.Trim();
            if (string.IsNullOrEmpty(name))
                continue;
            XElement t = Child(item, "Tuning");
            if (t == null)
                continue;
            // bounds may be null; Child accepts a null parent, so min and max then fall back to
            // Vector3.Zero.
            XElement bounds = Child(t, "TriggerBoxMinMax");

            // Missing or unparsable values take the fallback given in each call: for example
            // AutoOpenRate 1, the cosine threshold -1, TorqueAngularVelocityLimit 5 and
            // BreakingImpulse 0. Booleans are false unless the text is "true".
            tunings.Add(
                new DoorTuning(
                    name,
                    Vector(Child(t, "AutoOpenVolumeOffset")),
                    Flags(Child(t, "Flags")),
                    Float(t, "AutoOpenRadiusModifier", 1f),
                    Float(t, "AutoOpenRate", 1f),
                    Float(t, "AutoOpenCosineAngleBetweenThreshold", -1f),
                    Bool(t, "AutoOpenCloseRateTaper"),
                    Bool(t, "UseAutoOpenTriggerBox"),
                    Bool(t, "CustomTriggerBox"),
                    Vector(Child(bounds, "min")),
                    Vector(Child(bounds, "max")),
                    Bool(t, "BreakableByVehicle"),
                    Float(t, "BreakingImpulse", 0f),
                    Bool(t, "ShouldLatchShut"),
                    Float(t, "MassMultiplier", 1f),
                    Float(t, "WeaponImpulseMultiplier", 1f),
                    Float(t, "RotationLimitAngle", 0f),
                    Float(t, "TorqueAngularVelocityLimit", 5f),
                    Rotation(Child(t, "StdDoorRotDir"))
                )
            );
        }

        var mappings = new List<(string, string)>();
        XElement mapping = Child(root, "ModelToTuneMapping");
        foreach (XElement item in mapping?.Elements() ?? Array.Empty<XElement>())
        {
            string model = Child(item, "ModelName")?.Value.Trim();
            string tuning = Child(item, "TuningName")?.Value.Trim();
            if (!string.IsNullOrEmpty(model) && !string.IsNullOrEmpty(tuning))
                mappings.Add((model, tuning));
        }

        return (tunings, mappings);
    }

    // Valeurs au format d'origine : vecteurs en x/y/z, flags par leurs noms.
    public static string Write(DoorTuning t, string modelName)
    {
        string F(float v) => v.ToString("0.000000", CultureInfo.InvariantCulture);
        string B(bool v) => v ? "true" : "false";
        string V(Vector3 v) => $"x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\"";

        // None n'est pas un drapeau
        IEnumerable<string> activeFlags = Enum.GetValues<DoorTuningFlags>()
            .Where(f => f != DoorTuningFlags.None && t.Flags.HasFlag(f))
            .Select(f => f.ToString());

        // Any rotation other than Negative or Positive maps to the both-directions name, matching
        // the default branch of Rotation.
        string rotation = t.StdDoorRotDir switch
        {
            DoorRotation.Negative => "StdDoorOpenNegDir",
            DoorRotation.Positive => "StdDoorOpenPosDir",
            _ => "StdDoorOpenBothDir",
        };

        // With no active flags this is empty, so a self-closing Flags element is written, which
        // Flags reads back as None.
        string flags = string.Join(' ', activeFlags);
        var sb = new StringBuilder();
        sb.Append("<!-- NamedTuningArray -->\n<Item>\n").Append($"  <Name>{t.Name}</Name>\n  <Tuning>\n")
            .Append($"    <AutoOpenVolumeOffset {V(t.AutoOpenVolumeOffset)} />\n")
            .Append(flags.Length == 0 ? "    <Flags />\n" : "    <Flags>" + flags + "</Flags>\n")
            .Append($"    <AutoOpenRadiusModifier value=\"{F(t.AutoOpenRadiusModifier)}\" />\n")
            .Append($"    <AutoOpenRate value=\"{F(t.AutoOpenRate)}\" />\n")
            .Append(
                $"    <AutoOpenCosineAngleBetweenThreshold value=\"{F(t.AutoOpenCosineAngleBetweenThreshold)}\" />\n"
            )
            .Append($"    <AutoOpenCloseRateTaper value=\"{B(t.AutoOpenCloseRateTaper)}\" />\n")
            .Append($"    <UseAutoOpenTriggerBox value=\"{B(t.UseAutoOpenTriggerBox)}\" />\n")
            .Append($"    <CustomTriggerBox value=\"{B(t.CustomTriggerBox)}\" />\n")
            .Append(
                $"    <TriggerBoxMinMax>\n      <min {V(t.TriggerBoxMin)} w=\"0.000000\" />\n      <max {V(t.TriggerBoxMax)} w=\"0.000000\" />\n    </TriggerBoxMinMax>\n"
            )
            .Append($"    <BreakableByVehicle value=\"{B(t.BreakableByVehicle)}\" />\n")
            .Append($"    <BreakingImpulse value=\"{F(t.BreakingImpulse)}\" />\n")
            .Append($"    <ShouldLatchShut value=\"{B(t.ShouldLatchShut)}\" />\n")
            .Append($"    <MassMultiplier value=\"{F(t.MassMultiplier)}\" />\n")
            .Append($"    <WeaponImpulseMultiplier value=\"{F(t.WeaponImpulseMultiplier)}\" />\n")
            .Append($"    <RotationLimitAngle value=\"{F(t.RotationLimitAngle)}\" />\n")
            .Append($"    <TorqueAngularVelocityLimit value=\"{F(t.TorqueAngularVelocityLimit)}\" />\n")
            .Append($"    <StdDoorRotDir>{rotation}</StdDoorRotDir>\n").Append("  </Tuning>\n</Item>\n\n")
            .Append("<!-- ModelToTuneMapping -->\n<Item>\n")
            .Append($"  <ModelName>{modelName}</ModelName>\n  <TuningName>{t.Name}</TuningName>\n</Item>");
        return sb.ToString();
    }

    /// <summary>
    /// PSO detection comes first. Otherwise the bytes are decoded as UTF-8 with any leading BOM
    /// removed. An XmlException is wrapped in InvalidDataException, so callers catch one exception
    /// type for bad data.
    /// </summary>
    private static XElement Parse(byte[] data)
    {
        if (PsoDocument.IsPso(data))
            return PsoDocument.Parse(data, Names, PsoNames);
        try
        {
            string text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            return XDocument.Parse(text).Root ?? throw new InvalidDataException("XML vide.");
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("XML invalide : " + ex.Message, ex);
        }
    }

    /// <summary>
    /// A null parent returns null, which lets lookups chain without checks. When several children
    /// share a name, the first one wins. Namespaces are ignored.
    /// </summary>
    private static XElement Child(XElement parent, string name) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    // Le texte d'un élément : attribut value s'il existe, sinon texte lui-même.
    private static string Value(XElement element) => (element?.Attribute("value")?.Value ?? element?.Value ?? "").Trim();

    /// <summary>
    /// Invariant culture means "1.5" parses and "1,5" does not. An empty or missing value gives the
    /// fallback.
    /// </summary>
    private static float Float(XElement t, string name, float fallback) =>
        float.TryParse(Value(Child(t, name)), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

    /// <summary>
    /// Only "true", in any case, counts as true; "1" or "yes" give false.
    /// </summary>
    private static bool Bool(XElement t, string name) =>
        Value(Child(t, name)).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The attribute form wins as soon as x is present. A missing y or z passes null to ParseFloat
    /// and becomes 0. The text form splits on spaces, so "1 2 3" gives (1, 2, 3) and tokens after
    /// the third are ignored. Fewer than three tokens give zero.
    /// </summary>
    private static Vector3 Vector(XElement element)
    {
        if (element == null)
            return Vector3.Zero;
        // Formes possibles : attributs x/y/z, ou texte en x/y/z séparés par des espaces.
        if (element.Attribute("x") != null)
            return new Vector3(
                ParseFloat(element.Attribute("x")?.Value),
                ParseFloat(element.Attribute("y")?.Value),
                ParseFloat(element.Attribute("z")?.Value)
            );
        string[] parts = element.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 3
            ? Vector3.Zero
            : new Vector3(ParseFloat(parts[0]), ParseFloat(parts[1]), ParseFloat(parts[2]));
    }

    /// <summary>
    /// A whole number such as "3" is cast directly. Otherwise each space-separated name is parsed
    /// ignoring case and OR'ed in, and unknown names are dropped. An empty value gives None.
    /// </summary>
    private static DoorTuningFlags Flags(XElement element)
    {
        string value = Value(element);
        // Valeur entière, ou noms de drapeaux séparés par des espaces.
        if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint number))
            return (DoorTuningFlags)number;
        var flags = DoorTuningFlags.None;
        foreach (string token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (Enum.TryParse(token, ignoreCase: true, out DoorTuningFlags f))
                flags |= f;
        return flags;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. "0", an empty value or any unknown text gives Both.
    /// </summary>
    private static DoorRotation Rotation(XElement element) =>
        Value(element) switch
        {
            "1" or "StdDoorOpenNegDir" => DoorRotation.Negative,
            "2" or "StdDoorOpenPosDir" => DoorRotation.Positive,
            _ => DoorRotation.Both,
        };

    /// <summary>
    /// A null, empty or unparsable string gives 0 rather than throwing.
    /// </summary>
    internal static float ParseFloat(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
}
