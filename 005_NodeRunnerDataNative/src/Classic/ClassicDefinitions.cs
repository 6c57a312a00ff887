using System.Globalization;

namespace NodeRunner.Data.Native.Classic;

/// <summary>
/// Identité d'un modèle classique, lue dans une section IDE.
/// </summary>
public sealed record ClassicModelDef(
    int Id,
    string Name,
    string TextureDictionary,
    float DrawDistance,
    uint Flags,
    bool IsTimed = false,
    int TimeOn = 0,
    int TimeOff = 24,
    string? AnimationFile = null);

/// <summary>
/// Sections IDE utiles à l'affichage : modèles (objs, tobj, anim), véhicules
/// (cars) et parents des banques de textures (txdp).
/// </summary>
public sealed class ClassicDefinitions
{
    private readonly Dictionary<int, ClassicModelDef> _byId = [];
    private readonly Dictionary<string, ClassicModelDef> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _textureParents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, ClassicVehicleDef> _vehicles = [];

    /// <summary>
    /// Véhicules déclarés dans la section cars, indexés par id.
    /// </summary>
    public IReadOnlyCollection<ClassicVehicleDef> Vehicles => _vehicles.Values;

    /// <summary>
    /// Véhicule par nom, sans tenir compte de la casse.
    /// </summary>
    public ClassicVehicleDef? FindVehicle(string name) =>
        _vehicles.Values.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyDictionary<int, ClassicModelDef> Models => _byId;

    public IReadOnlyDictionary<string, string> TextureParents => _textureParents;

    public ClassicModelDef? Find(int id) => _byId.GetValueOrDefault(id);

    public ClassicModelDef? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>
    /// Variante de distance des jeux classiques : <c>LOD</c> remplace les trois
    /// premiers caractères du nom. Null si le modèle est déjà une variante ou
    /// n'en a pas.
    /// </summary>
    public ClassicModelDef? LodModelOf(ClassicModelDef model) =>
        model.Name.Length > 3 && !IsLodName(model.Name) ? Find("LOD" + model.Name[3..]) : null;

    public static bool IsLodName(string name) =>
        name.StartsWith("LOD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns how many lines of the objs, tobj, anim, cars and txdp sections were rejected. Lines
    /// of any other section are ignored and not counted.
    /// </summary>
    public int Read(string text)
    {
        var errors = 0;
        var section = "";
        foreach (var lineChars in text.AsSpan().EnumerateLines())
        {
            var line = lineChars.Trim();
            var comment = line.IndexOf('#');
            if (comment >= 0)
            {
                line = line[..comment].TrimEnd();
            }

            if (line.IsEmpty)
            {
                continue;
            }

            // une ligne sans séparateur ouvre une section, ou la ferme (`end`)
            if (line.IndexOf(',') < 0 && line.IndexOfAny(' ', '\t') < 0)
            {
                // Lowercased so the switch below matches headers in any case. After `end`, data
                // lines match no case and are skipped without counting.
                section = line.Equals("end", StringComparison.OrdinalIgnoreCase) ? "" : line.ToString().ToLowerInvariant();
                continue;
            }

            switch (section)
            {
                case "objs" or "tobj" or "anim":
                    if (ReadModel(Split(line.ToString()), section) is { } model)
                    {
                        Add(model);
                    }
                    else
                    {
                        errors++;
                    }
                    break;

                case "cars":
                    var car = Split(line.ToString());
                    // At least three fields are needed, since ReadVehicle always reads the name
                    // and texture fields at 1 and 2.
                    if (car.Length < 3 || !int.TryParse(car[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var carId) || car[1].Length == 0)
                    {
                        errors++;
                    }
                    else
                    {
                        // A later line with the same id replaces the vehicle and does not count as
                        // an error.
                        _vehicles[carId] = ReadVehicle(carId, car);
                    }
                    break;

                case "txdp":
                    var parent = Split(line.ToString());
                    if (parent.Length >= 2 && parent[0].Length > 0 && parent[1].Length > 0)
                    {
                        // Keys ignore case. A later line for the same child replaces its parent.
                        _textureParents[parent[0]] = parent[1];
                    }
                    else
                    {
                        errors++;
                    }
                    break;
            }
        }

        return errors;
    }

    // <id>, <nom>, <textures>, <type>, ... : pour le type `car` d'au moins
    // douze champs, un entier suivi d'un réel positif est lu au champ 11,
    // ou à l'avant-dernier champ si la ligne en a moins de quinze.
    private static ClassicVehicleDef ReadVehicle(int id, string[] p)
    {
        // -1 and 1 are kept when the line is not a long car line, or when the pair does not parse
        // with a positive real.
        var diskSize = -1;
        var handlingId = 1f;
        if (p.Length >= 12 && p[3].Equals("car", StringComparison.OrdinalIgnoreCase))
        {
            // Fifteen or more fields read fields 11 and 12. Twelve to fourteen fields read the
            // last two, so 13 fields read 11 and 12, and 12 fields read 10 and 11.
            var size = p.Length >= 15 ? 11 : p.Length - 2;
            if (int.TryParse(p[size], NumberStyles.Integer, CultureInfo.InvariantCulture, out var disk)
                && TryFloat(p[size + 1], out var factor)
                && factor > 0)
            {
                diskSize = disk;
                handlingId = factor;
            }
        }

        return new ClassicVehicleDef(id, p[1], p[2], diskSize, handlingId);
    }

    // `anim` : <id>, <nom>, <textures>, <fichier d'animation>, <distance>,
    // <flags>. `objs` et `tobj` : <id>, <nom>, <textures>, puis soit un
    // nombre de distances (1 à 3) suivi d'autant de distances, soit une seule
    // distance, puis <flags>. `tobj` ajoute <heure d'allumage>, <heure
    // d'extinction>.
    internal static ClassicModelDef? ReadModel(string[] p, string section)
    {
        if (p.Length < 5 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || p[1].Length == 0)
        {
            return null;
        }

        string? animationFile = null;
        var i = 3;
        if (section == "anim")
        {
            animationFile = p[3];
            i = 4;
        }

        float drawDistance;
        // The count form is tried only outside anim and only with six or more fields, so a
        // five-field line is always read as a single distance. Example: `100, name, txd, 2, 30,
        // 150, 0` gives draw distance 150 and flags 0.
        if (section != "anim" && p.Length >= 6 && int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var distances) && distances is >= 1 and <= 3)
        {
            if (p.Length >= 5 + distances + (section == "tobj" ? 2 : 0) && !p[3].Contains('.'))
            {
                drawDistance = 0;
                // The draw distance is the largest of the listed distances. One unparsable
                // distance rejects the whole line.
                for (var distance = 0; distance < distances; distance++)
                {
                    if (!TryFloat(p[4 + distance], out var value))
                    {
                        return null;
                    }

                    drawDistance = Math.Max(drawDistance, value);
                }

                i = 4 + distances;
            }
            else if (p.Length > i && TryFloat(p[i++], out drawDistance))
            {
            }
            else
            {
                return null;
            }
        }
        else if (p.Length > i && TryFloat(p[i++], out drawDistance))
        {
        }
        else
        {
            return null;
        }

        // Flags must be an unsigned integer, so a negative value rejects the line.
        if (p.Length <= i || !uint.TryParse(p[i++], NumberStyles.Integer, CultureInfo.InvariantCulture, out var flags))
        {
            return null;
        }

        if (section is not "tobj")
        {
            return new ClassicModelDef(id, p[1], p[2], drawDistance, flags, false, 0, 24, animationFile);
        }

        // The two hours are not range-checked.
        if (p.Length < i + 2
            || !int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeOn)
            || !int.TryParse(p[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeOff))
        {
            return null;
        }

        return new ClassicModelDef(id, p[1], p[2], drawDistance, flags, true, timeOn, timeOff);
    }

    private void Add(ClassicModelDef model)
    {
        // Drops the old name so Find(name) no longer returns the model this id replaces. The last
        // line for an id or a name wins.
        if (_byId.TryGetValue(model.Id, out var replaced))
        {
            _byName.Remove(replaced.Name);
        }

        _byId[model.Id] = model;
        _byName[model.Name] = model;
    }

    /// <summary>
    /// Commas, spaces and tabs all separate fields, and empty fields are dropped. `1,,a` yields two
    /// fields, and no field can hold a space.
    /// </summary>
    internal static string[] Split(string line) =>
        line.Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Invariant culture, so `1.5` parses the same under any system locale.
    /// </summary>
    internal static bool TryFloat(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
