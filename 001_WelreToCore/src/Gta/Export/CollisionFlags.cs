/*
 * Maps per-polygon collision flag bits to labels and chooses the flags for a scene object. Resolve
 * returns either the object's stored flags or, in auto mode, the result of Auto. Auto ORs together
 * bits chosen from the collision material name, keywords in the object name, and a stairs test on
 * the mesh geometry. ToXml turns a bitmask into a comma-separated label list through the All
 * table, and Presets pairs fixed bitmasks with optional materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>
/// Known per-poly collision flags (Sollumz CollisionPolyFlags) with descriptions, and automatic
/// inference: stairs detection and a material-based proposal.
/// </summary>
public static class CollisionFlags
{
    public const uint Stairs = 1u << 0;
    public const uint NotClimbable = 1u << 1;
    public const uint SeeThrough = 1u << 2;
    public const uint ShootThrough = 1u << 3;
    public const uint NotCover = 1u << 4;
    public const uint NoCam = 1u << 6;
    public const uint ShootThroughFx = 1u << 7;
    public const uint NoDecal = 1u << 8;

    /// <summary>
    /// Table order sets the label order ToXml emits; bits 5 and 9 to 15 appear only here, without a
    /// named constant.
    /// </summary>
    public static readonly (uint Bit, string Label, string Description)[] All =
    {
        (Stairs, "FLAG_STAIRS", "Stairs (smooth walking up)"),
        (NotClimbable, "FLAG_NOT_CLIMBABLE", "Not climbable"),
        (SeeThrough, "FLAG_SEE_THROUGH", "See through (AI sees)"),
        (ShootThrough, "FLAG_SHOOT_THROUGH", "Shoot through"),
        (NotCover, "FLAG_NOT_COVER", "Not cover"),
        (1u << 5, "FLAG_WALKABLE_PATH", "Walkable path"),
        (NoCam, "FLAG_NO_CAM_COLLISION", "No camera collision"),
        (ShootThroughFx, "FLAG_SHOOT_THROUGH_FX", "Shoot through FX"),
        (NoDecal, "FLAG_NO_DECAL", "No decals"),
        (1u << 9, "FLAG_NO_NAVMESH", "No navmesh"),
        (1u << 10, "FLAG_NO_RAGDOLL", "No ragdoll"),
        (1u << 11, "FLAG_VEHICLE_WHEEL", "Vehicle wheel"),
        (1u << 12, "FLAG_NO_PTFX", "No particle FX"),
        (1u << 13, "FLAG_TOO_STEEP_FOR_PLAYER", "Too steep for the player"),
        (1u << 14, "FLAG_NO_NETWORK_SPAWN", "No network spawn"),
        (1u << 15, "FLAG_NO_CAM_COLLISION_ALLOW_CLIPPING", "No camera collision (clipping)"),
    };

    public static string ToXml(uint flags)
    {
        if (flags == 0) return "NONE";
        // Bits missing from All are dropped, so a mask holding only such bits yields an empty
        // string; for example Stairs | SeeThrough (5) yields "FLAG_STAIRS, FLAG_SEE_THROUGH".
        return string.Join(", ", All.Where(f => (flags & f.Bit) != 0).Select(f => f.Label));
    }

    /// <summary>Flags of an object depending on auto mode.</summary>
    public static uint Resolve(SceneObject o)
        => o.Gta.CollisionFlagsAuto ? Auto(o) : o.Gta.CollisionFlags;

    public static uint Auto(SceneObject o)
    {
        var mat = CollisionMaterials.NameOf(o.Gta.CollisionMaterial);
        // A null name becomes empty, and lowercasing makes the keyword checks case-insensitive.
        var name = (o.Name ?? "").ToLowerInvariant();
        uint f = 0;
        // The rules are independent and OR together: an object named "water_stairs" gets Stairs |
        // NotClimbable | NoDecal.
        if (name.Contains("stair") || name.Contains("step") || name.Contains("escalier") || name.Contains("marche") || LooksLikeStairs(o.Mesh))
            f |= Stairs;
        // Contains matches any material name holding GLASS, while PERSPEX must match exactly.
        if (mat.Contains("GLASS") || mat == "PERSPEX") f |= SeeThrough | ShootThroughFx; // glass : see-through + impacts
        if (mat == "WATER" || name.Contains("water") || name.Contains("eau")) f |= NotClimbable | NoDecal; // no climbing on water
        if (mat == "BUSHES" || mat == "LEAVES" || mat == "TWIGS" || mat == "GRASS_LONG" || mat == "HAY")
            f |= SeeThrough | ShootThrough | NotCover; // soft foliage: no cover
        if (mat.Contains("CHAINLINK") || mat.Contains("FENCE")) f |= SeeThrough | ShootThrough;
        return f;
    }

    /// <summary>
    /// Step detection: returns true if the mesh has several horizontal/oblique plates staged at
    /// regular height intervals.
    /// </summary>
    public static bool LooksLikeStairs(PolyMesh? m)
    {
        if (m == null || m.Faces.Count < 6) return false;
        // Horizontal (or oblique) plates: normal mostly vertical.
        var levels = new List<float>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var n = m.FaceNormal(fi);
            // Downward-facing and steep faces are skipped; only faces whose normal Z is at least
            // 0.95 count as plates.
            if (n.Z < 0.95f) continue;
            var z = m.FaceCenter(fi).Z;
            // A height within 3 cm of a level already seen merges into it, keeping the first
            // height found.
            if (!levels.Any(l => MathF.Abs(l - z) < 0.03f)) levels.Add(z);
        }
        if (levels.Count < 3) return false;
        // Heights arrive in face order, so they must be sorted before adjacent differences mean
        // step rises.
        levels.Sort();
        // Successive height deltas: between 8 and 30 cm for several consecutive steps.
        int steps = 0;
        for (int i = 1; i < levels.Count; i++)
        {
            float d = levels[i] - levels[i - 1];
            if (d > 0.08f && d < 0.30f) steps++;
        }
        // Needs at least two rises between 8 and 30 cm, making up at least 70% of all gaps: levels
        // 0, 0.17, 0.34 and 0.51 give 3 of 3 and pass, while 0, 0.17 and 1.0 give only 1 and fail.
        return steps >= 2 && steps >= (levels.Count - 1) * 0.7f;
    }

    // One-click box presets (material, flags).
    public static readonly (string Name, string? Material, uint Flags, string Hint)[] Presets =
    {
        ("Floor", null, 0, "Normal walkable surface"),
        ("Stairs", null, Stairs, "Players and peds walk up smoothly"),
        ("Water", "WATER", NotClimbable | NoDecal, "Shallow water, fountains, pools (WATER material)"),
        ("Glass", "GLASS_SHOOT_THROUGH", SeeThrough | ShootThroughFx, "Windows: AI sees through, bullets pass with glass FX"),
        ("Foliage", "BUSHES", SeeThrough | ShootThrough | NotCover, "Bushes and hedges: soft, not cover"),
        ("Wall", null, NotClimbable, "Walls players should not climb"),
        ("Fence", "METAL_CHAINLINK_LARGE", SeeThrough | ShootThrough, "Chain-link fences, grilles"),
        ("No camera", null, NoCam, "The camera passes through (thin decor, curtains)"),
    };
}
