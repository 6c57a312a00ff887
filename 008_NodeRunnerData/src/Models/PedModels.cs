using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Models;

/// <summary>
/// How a ped model is laid out on disk. A ped is not one asset: the clothed body
/// and the head ship separately, each drawable in several sizes, each carrying its
/// skeleton, and the game dresses one on the other at runtime. This composes the
/// parts into the single model the name asks for.
/// </summary>
public static class PedModels
{
    // Drawables are numbered from 000 within a slot; no slot is read past 063.
    private const int MaxDrawables = 64;

    // The slots in the order they are composed; a slot's position here is its key
    // in an outfit.
    private static readonly string[] Components =
    [
        "head", "berd", "hair", "uppr", "lowr", "hand", "feet", "teef", "accs", "task", "decl", "jbib",
    ];

    // Which slots may be shuffled per variant. head/hair/uppr/lowr are the visible
    // part of a character; the rest are gear that stays with the ped's default.
    private static readonly HashSet<string> Varied = ["head", "hair", "uppr", "lowr"];

    /// <summary>
    /// Compose a ped from its parts. <paramref name="outfit"/> maps each slot to the
    /// drawable and texture component a caller chose; absent it, the variant picks,
    /// where a slot has none the default is used.
    /// </summary>
    public static ModelData? Compose(
        Func<uint, bool> has, Func<uint, ModelData?> get, uint pedHash, int? variant,
        IReadOnlyDictionary<int, (int Drawable, int Texture)>? outfit = null,
        Func<string, bool>? hasTexture = null)
    {
        // Parts in slot order; the bounds and textures below are gathered from these, and the
        // skeleton is the first part's that has one.
        var meshes = new List<ModelData>();
        // Set once the head slot lands, and read by the later slots; head sits first in Components
        // so it is known before hair, uppr and lowr pick.
        string? skin = null;

        for (int slot = 0; slot < Components.Length; slot++)
        {
            string component = Components[slot];
            var present = new List<(uint Hash, bool Generic, int Index)>();
            // A drawable index counts once: the _u form wins over _r, and _r over _m, so only _u
            // parts are marked as not generic.
            for (int i = 0; i < MaxDrawables; i++)
            {
                if (has(Joaat.Hash($"{component}_{i:000}_u")))
                    present.Add((Joaat.Hash($"{component}_{i:000}_u"), false, i));
                else if (has(Joaat.Hash($"{component}_{i:000}_r")))
                    present.Add((Joaat.Hash($"{component}_{i:000}_r"), true, i));
                else if (has(Joaat.Hash($"{component}_{i:000}_m")))
                    present.Add((Joaat.Hash($"{component}_{i:000}_m"), true, i));
            }
            // A slot with nothing on disk adds nothing, so an outfit entry for it is ignored.
            if (present.Count == 0) continue;

            // An absent slot reads as drawable -1, which no index matches, so it falls through to
            // the variant pick.
            if (outfit?.GetValueOrDefault(slot, (-1, 0)) is (var wanted, var texture))
            {
                // Chosen by hand: the drawable by index, and texture component 0 as
                // the file's own texture, 1..25 as one of its livery variants.
                int at = present.FindIndex(d => d.Index == wanted);
                // A wanted drawable that is not present also falls through to the variant pick
                // rather than leaving the slot empty.
                if (at >= 0)
                {
                    var part = get(present[at].Hash);
                    // A part that will not load leaves the slot empty; it is not retried through
                    // the variant pick.
                    if (part is null) continue;
                    meshes.Add(texture > 0 ? Recolored(part, texture, hasTexture) : part);
                    if (component == "head") skin = Skin(part);
                    continue;
                }
            }

            // Chosen by variant instead: torso and legs are where a person's shape
            // comes from, and a random pick there gives every ped someone else's
            // outline under its own head.
            if (variant is not null && Varied.Contains(component))
            {
                // And the head picks first, then the torso and legs follow the skin
                // it landed on.
                if (skin is not null)
                {
                    // This loads every generic part in the slot to read its skin, so one pick can
                    // cost one get per drawable.
                    var family = present
                        .Where(d => d.Generic && get(d.Hash) is { } part && Skin(part) == skin)
                        .ToList();
                    // With no part in the head's skin, the whole slot stays open to the variant.
                    if (family.Count > 0)
                    {
                        // The slot's own unshared drawables come after the family's.
                        present = [..family, ..present.Where(d => !d.Generic)];
                    }
                }
            }
            else present = [present[0]];

            // The variant picks per slot, mixed with the slot's name so that slots
            // do not all land on the same index; without one the first stands.
            var chosen = present[variant is int v ? (int)(Mix((uint)v, Joaat.Hash(component)) % (uint)present.Count) : 0];
            // A chosen part that will not load leaves the slot empty; the next candidate is not
            // tried.
            var model = get(chosen.Hash);
            if (model is null) continue;
            meshes.Add(model);
            if (component == "head") skin = Skin(model);
        }

        // No slot produced anything, so there is no ped to return.
        if (meshes.Count == 0) return null;

        // Starts inverted so the first position sets both ends; with no positions at all min.X
        // stays above max.X, and the bounds fall back to zero.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var mesh in meshes.SelectMany(m => m.Meshes))
            foreach (var p in mesh.Positions)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }

        // On a hash two parts share, the earlier slot's texture is kept.
        var textures = new Dictionary<uint, TextureData>();
        foreach (var m in meshes)
            foreach (var (hash, texture) in m.EmbeddedTextures)
                textures.TryAdd(hash, texture);

        return new ModelData
        {
            NameHash = pedHash,
            BoundsMin = min.X <= max.X ? min : Vector3.Zero,
            BoundsMax = min.X <= max.X ? max : Vector3.Zero,
            Meshes = meshes.SelectMany(m => m.Meshes).ToList(),
            EmbeddedTextures = textures,
            Skeleton = meshes.Select(m => m.Skeleton).FirstOrDefault(s => s is not null),
        };
    }

    // The texture variant is the single letter in the fourth part of a diffuse
    // texture's name: uppr_diff_000_a_uni, uppr_diff_000_b_uni and so on.
    private static ModelData Recolored(ModelData part, int texture, Func<string, bool>? hasTexture)
    {
        // Texture 0 maps to 'a' and 25 to 'z'; anything outside that has no letter and leaves the
        // part as it is.
        if (texture is < 0 or >= 26) return part;
        var meshes = part.Meshes.Select(m =>
        {
            var name = m.DiffuseTextureName;
            // Only names with "diff" second and a single letter fourth are recolored; others keep
            // their texture. For example, texture 2 turns uppr_diff_000_a_uni into
            // uppr_diff_000_c_uni.
            if (name is null || name.Split('_') is not [_, "diff", _, { Length: 1 }, _, ..] parts)
                return m;
            parts[3] = ((char)('a' + texture)).ToString();
            var recolored = string.Join('_', parts);
            // A variant that is not there keeps the mesh's own texture rather than
            // drawing none.
            return hasTexture is not null && !hasTexture(recolored) ? m :
                m.WithDiffuseTexture(recolored);
        }).ToList();

        // Only the meshes change; bounds, textures and skeleton are the part's own.
        return new ModelData
        {
            NameHash = part.NameHash,
            BoundsMin = part.BoundsMin,
            BoundsMax = part.BoundsMax,
            Meshes = meshes,
            EmbeddedTextures = part.EmbeddedTextures,
            Skeleton = part.Skeleton,
        };
    }

    // A torso and legs ship once per skin, named by the skin they belong to.
    // Everything after the last underscore of the first diffuse texture; the
    // generic "_uni" counts as no skin at all.
    private static string? Skin(ModelData model)
    {
        // Only the first mesh that names a texture counts; the other meshes' skins are not
        // compared.
        var name = model.Meshes.Select(m => m.DiffuseTextureName).FirstOrDefault(n => n is not null);
        if (name is null) return null;
        // A name with no underscore has no skin part to read.
        int cut = name.LastIndexOf('_');
        if (cut < 0) return null;
        var skin = name[(cut + 1)..];
        return skin == "uni" ? null : skin;
    }

    private static uint Mix(uint a, uint b)
    {
        // Murmur-style avalanche, so neighbouring variants do not pick neighbouring
        // drawables.
        uint x = a * 0x9E3779B1u ^ b;
        uint y = (x ^ (x >> 15)) * 0x85EBCA77u;
        return y ^ (y >> 13);
    }
}
