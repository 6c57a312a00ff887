/*
 * Turns a door selection into a locking script, either FiveM door-system native calls in Lua or
 * C#, or qb-doorlock Config.DoorList entries. Write first pairs nearby doors with Group, then
 * hands the groups to Natives or QbDoorlock. Both emitters build an id from the door's rounded
 * coordinates. Both name the model by its name when it has one, else by its hex hash.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace NodeRunner.Editor;

/// <summary>Which script the selection becomes.</summary>
public enum DoorLockFormat
{
    /// <summary><c>API.AddDoorToSystem</c> – FiveM natives, ready to drop into a resource.</summary>
    Natives,

    /// <summary><c>qb-doorlock</c> – a <c>Config.DoorList</c> entry, lock defaulted shut.</summary>
    QbDoorlock
}

/// <summary>
/// Skeleton for locking the selected doors down.
///
/// Grouping is spatial and deliberately dumb: two doors within 2.8 m of each
/// other and at nearly the same height become one pair.
/// </summary>
public static class DoorLockScript
{
    /// <summary>
    /// Horizontal radius in metres under which two doors may pair; the test is strict, so exactly
    /// 2.8 m does not pair.
    /// </summary>
    public const float PairDistance = 2.8f;

    /// <summary>
    /// Greedily takes the first remaining door and pairs it with the nearest other door within
    /// PairDistance horizontally and under 0.5 m apart in height, otherwise leaves it alone. Groups
    /// never exceed two doors, and the result depends on input order. Example: A(0,0,0),
    /// B(1.5,0,0), C(5,0,0) gives [A,B] then [C]. Empty input gives an empty list.
    /// </summary>
    public static List<IReadOnlyList<DoorItem>> Group(IReadOnlyList<DoorItem> doors)
    {
        var left = doors.ToList();
        var groups = new List<IReadOnlyList<DoorItem>>();
        while (left.Count > 0)
        {
            var door = left[0];
            left.RemoveAt(0);

            var bestIdx = -1;
            var best = PairDistance;
            for (var i = 0; i < left.Count; i++)
            {
                var d = Vector2.Distance(new Vector2(door.Position.X, door.Position.Y), new Vector2(left[i].Position.X, left[i].Position.Y));
                if (d < best && MathF.Abs(door.Position.Z - left[i].Position.Z) < 0.5f)
                {
                    best = d;
                    bestIdx = i;
                }
            }

            if (bestIdx < 0) groups.Add([door]);
            else
            {
                groups.Add([door, left[bestIdx]]);
                // Removing the partner keeps it from being grouped a second time.
                left.RemoveAt(bestIdx);
            }
        }

        return groups;
    }

    public static string Write(IReadOnlyList<DoorItem> doors, DoorLockFormat format, bool csharp)
    {
        var groups = Group(doors);
        return format == DoorLockFormat.QbDoorlock ? QbDoorlock(groups) : Natives(groups, csharp);
    }

    /// <summary>
    /// C# needs a uint literal or a GetHashKey call; Lua gets the backtick name or a bare hex hash.
    /// </summary>
    private static string Model(DoorItem door, bool csharp)
    {
        if (csharp) return door.Name is null ? $"0x{door.Hash:X8}u" : $"(uint)API.GetHashKey(\"{door.Name}\")";
        return door.Name is null ? $"0x{door.Hash:X8}" : $"`{door.Name}`";
    }

    /// <summary>
    /// MathF.Round rounds halves to even, so (12.4, -7.6, 30.5) becomes nrs_door_12_-8_30; doors
    /// rounding to the same metres share an id.
    /// </summary>
    private static string Id(DoorItem door)
        => Invariant($"nrs_door_{MathF.Round(door.Position.X):0}_{MathF.Round(door.Position.Y):0}_{MathF.Round(door.Position.Z):0}");

    private static string Natives(List<IReadOnlyList<DoorItem>> groups, bool cs)
    {
        var sb = new StringBuilder();
        sb.Append(cs ? "// client : 1 = verrouillée, 0 = ouverte\n" : "-- client.lua : 1 = verrouillée, 0 = ouverte\n");
        foreach (var group in groups)
        {
            // A pair only gets a marker comment; each leaf is still registered and set to state 1
            // on its own.
            if (group.Count > 1) sb.Append(cs ? "// porte double\n" : "-- porte double\n");
            foreach (var door in group)
            {
                var p = door.Position;
                var id = cs ? $"(int)API.GetHashKey(\"{Id(door)}\")" : $"`{Id(door)}`";
                sb.Append(cs
                    ? Invariant($"API.AddDoorToSystem((uint){id}, {Model(door, true)}, {p.X:0.000}f, {p.Y:0.000}f, {p.Z:0.000}f, false, false, false);\n") +
                      $"API.DoorSystemSetDoorState((uint){id}, 1, false, false);\n"
                    : Invariant($"AddDoorToSystem({id}, {Model(door, false)}, {p.X:0.000}, {p.Y:0.000}, {p.Z:0.000}, false, false, false)\n") +
                      $"DoorSystemSetDoorState({id}, 1, false, false)\n");
            }
        }

        // Strips the final newline so the script ends on its last call.
        return sb.ToString().TrimEnd('\n');
    }

    private static string QbDoorlock(List<IReadOnlyList<DoorItem>> groups)
    {
        var sb = new StringBuilder();
        foreach (var group in groups)
        {
            // A pair takes its id from its first door.
            var id = Id(group[0]).Replace("nrs_door_", "door_");
            sb.Append($"Config.DoorList['{id}'] = {{\n");
            if (group.Count > 1)
            {
                // doublesliding only when both leaves slide; any other pair is written as double.
                sb.Append(group.All(d => d.Kind == DoorKind.Sliding)
                    ? "    doorType = 'doublesliding',\n    doors = {\n"
                    : "    doorType = 'double',\n    doors = {\n");
                foreach (var door in group) sb.Append($"        {{ {Object(door)} }},\n");
                sb.Append("    },\n");
            }
            else
            {
                sb.Append($"    doorType = '{QbType(group[0].Kind)}',\n");
                foreach (var line in Fields(group[0])) sb.Append($"    {line},\n");
            }

            // Every entry is emitted locked, with a 2.0 distance and the police job at grade 0.
            sb.Append("    locked = true,\n    distance = 2.0,\n    authorizedJobs = { ['police'] = 0 },\n}\n");
        }

        return sb.ToString().TrimEnd('\n');
    }

    private static string QbType(DoorKind kind) => kind switch
    {
        DoorKind.Sliding => "sliding",
        DoorKind.Garage => "garage",
        _ => "door"
    };

    private static string Object(DoorItem door) => string.Join(", ", Fields(door));

    /// <summary>
    /// The hash is written as a signed int, so 0xFFFFFFFF appears as -1; heading gets one decimal,
    /// coordinates three.
    /// </summary>
    private static string[] Fields(DoorItem door)
    {
        var p = door.Position;
        return
        [
            door.Name is null ? Invariant($"objHash = {(int)door.Hash}") : $"objName = '{door.Name}'",
            Invariant($"objYaw = {door.Heading:0.0}"),
            Invariant($"objCoords = vec3({p.X:0.000}, {p.Y:0.000}, {p.Z:0.000})")
        ];
    }

    /// <summary>
    /// Formats with the invariant culture so 1.5 never prints as 1,5 on machines that use a comma.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
