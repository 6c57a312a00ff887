/*
 * Declares a record for one placed prop, with its archetype, position, yaw, room and two flags,
 * and a fixed list of sample interior prompts, one of them in French.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// Door and Hung default to false, so a placement can be built from the first four values alone.
/// </summary>
public sealed record PropPlacement(string Archetype, Vector3 Position, float Yaw, string Room, bool Door = false, bool Hung = false);

public static class InteriorExamples
{
    public static readonly string[] Prompts =
    [
        "luxury apartment, dark green walls, marble floors, living room with a pool table, three bedrooms, walk-in closet, warm gold lighting",
        "nightclub with a dance floor, a bar and a vip room",
        "trap house of a drug dealer, dirty",
        "family restaurant with a kitchen and a bar counter",
        "luxury penthouse with a grand piano, a home bar and floor-to-ceiling windows, dark wood and marble, warm lighting",
        "petit bureau avec deux bureaux, une cuisine et des toilettes",
    ];
}
