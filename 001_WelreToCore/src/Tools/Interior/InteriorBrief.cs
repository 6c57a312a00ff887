using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// One room as the designer asked for it. <see cref="Area"/> is a request;
/// when it is not given, the room type's default area is used instead.
/// </summary>
public sealed class RoomRequest
{
    public string Name { get; set; } = "room";
    public string Type { get; set; } = "room";
    public float Area { get; set; }             // square metres, optional
    public bool Asked { get; set; }

    /// <summary>
    /// Computed, and kept out of JSON so a saved brief holds only the requested area. Any Area of 1
    /// or less, including 0 or a negative value, falls back to the type's default. For example,
    /// Area 0.5 uses the default and Area 12 uses 12.
    /// </summary>
    [JsonIgnore]
    public float EffectiveArea => Area > 1f ? Area : RoomTypes.DefaultArea(Type);
}

/// <summary>
/// What every room should look like unless its own type says otherwise,
/// and what colour the light ought to be.
/// </summary>
public sealed class InteriorStyle
{
    public string Walls { get; set; } = "";      // material key; "" = any wall material
    public string Floor { get; set; } = "";
    public string Ceiling { get; set; } = "";
    public float LightKelvin { get; set; } = 3500f;   // warm hotel .. cold office
    public string LightColour { get; set; } = "";     // "" = Kelvin's white; or amber/blue/red/green

    // Per-room-type materials.
    //   ByRoom["toilet"] = ["white marble", "marble", "white plaster"]
    //   row: [floor, walls, ceiling]
    // Keyed by RoomTypes name; "*" matches everything not listed.
    public Dictionary<string, string[]> ByRoom { get; set; } = new();

    /// <summary>Material for a surface of a room of this type: the global <see cref="Floor"/>, <see cref="Walls"/> or <see cref="Ceiling"/> if set, else the <see cref="ByRoom"/> row for the type or "*", else "".</summary>
    public string For(string roomType, int slot)
    {
        var name = slot switch { 0 => Floor, 1 => Walls, _ => Ceiling };
        if (!string.IsNullOrWhiteSpace(name)) return name;     // global for every type
        // The type's own row wins. "*" is consulted only when the type has no row at all.
        if (!ByRoom.TryGetValue(roomType, out var row) && !ByRoom.TryGetValue("*", out row)) return "";
        // A null row, a row shorter than the slot, or a null entry all give "".
        return row != null && slot < row.Length ? row[slot] ?? "" : "";
    }

    public float Dirt { get; set; } = 0.2f;
    public float Luxury { get; set; } = 0.5f;

    /// <summary>Public-place preset supplying per-room materials and light defaults (see <see cref="PlaceLooks"/>).</summary>
    public string Look { get; set; } = "";
    public float CeilingHeight { get; set; } = 3f;    // metres
    public int Windows { get; set; } = 1;             // per room
}

/// <summary>
/// The brief as the designer wrote it: a fixed set of fields describing
/// the kind of building, its rooms and their style. Kept as JSON so a
/// brief can be saved, revised and run again.
/// </summary>
public sealed class InteriorBrief
{
    public string Prompt { get; set; } = "";
    public string Kind { get; set; } = "apartment";   // apartment | detached | office
    public List<RoomRequest> Rooms { get; set; } = new();
    public InteriorStyle Style { get; set; } = new();

    public List<string> Notes { get; set; } = new();
    public List<string[]> Wanted { get; set; } = new();

    /// <summary>
    /// Rooms without an area count at their type default. An empty list gives 0. TotalArea is
    /// read-only, so it is written by ToJson and skipped on read.
    /// </summary>
    public float TotalArea => Rooms.Sum(r => r.EffectiveArea);

    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    public static InteriorBrief FromJson(string json)
    {
        // A JSON null literal deserializes to null, hence the fallback. Numbers may arrive quoted,
        // as in "Area":"12.5".
        var brief = JsonSerializer.Deserialize<InteriorBrief>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true,
                                        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString })
            ?? new InteriorBrief();
        // An explicit null in the JSON replaces the initializers, so the collections are restored
        // here.
        brief.Rooms ??= new List<RoomRequest>();
        brief.Style ??= new InteriorStyle();
        brief.Notes ??= new List<string>();
        // Classify names typed loosely: "Main Bedroom", "open kitchen",
        // "guest bath". Known type names are kept; others are classified from
        // the type, then the name, falling back to a plain room.
        foreach (var r in brief.Rooms)
        {
            // A known type is kept, lowercased; for example "Kitchen" becomes "kitchen". Otherwise
            // the type is classified, or the name if the type is null, then the name, then "room".
            r.Type = RoomTypes.All.Contains(r.Type?.ToLowerInvariant()) ? r.Type!.ToLowerInvariant()
                   : RoomTypes.Classify(r.Type ?? r.Name) ?? RoomTypes.Classify(r.Name) ?? "room";
            if (string.IsNullOrWhiteSpace(r.Name)) r.Name = r.Type;
        }
        return brief;
    }
}
