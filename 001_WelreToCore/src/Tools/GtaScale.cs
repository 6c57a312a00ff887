using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Tools;

/// <summary>
/// Real GTA sizes: the kinds of prop whose height the game's peds expect (a chair, a stool, a
/// door...), the kind a prop's name points at, the factor that brings a prop to its kind's height,
/// and a ped-sized figure to model beside.
/// </summary>
public static class GtaScale
{
    /// <summary>A kind of prop: its id, the label shown, its real height in metres and the words
    /// of a name that point at it (English and French).</summary>
    public sealed record Kind(string Id, string Label, float Height, string[] Words);

    /// <summary>Every kind, in the order the panel lists them. A more specific kind comes before a
    /// wider one (a stool before a chair), so <see cref="Guess"/> takes the first that matches.</summary>
    public static readonly IReadOnlyList<Kind> Kinds = new Kind[]
    {
        new("stool", "Stool", 0.75f, new[] { "stool", "tabouret" }),
        new("chair", "Chair", 0.90f, new[] { "chair", "chaise", "fauteuil", "seat" }),
        new("sofa", "Sofa", 0.85f, new[] { "sofa", "couch", "canape", "settee" }),
        new("desk", "Desk", 0.80f, new[] { "desk", "bureau" }),
        new("table", "Table", 0.75f, new[] { "table" }),
        new("counter", "Counter", 0.90f, new[] { "counter", "comptoir", "worktop", "bar" }),
        new("bed", "Bed", 0.55f, new[] { "bed", "lit" }),
        new("door", "Door", 2.10f, new[] { "door", "porte" }),
        new("fridge", "Fridge", 1.80f, new[] { "fridge", "frigo", "refrigerateur" }),
        new("shelf", "Shelf", 1.80f, new[] { "shelf", "shelves", "etagere", "bookcase" }),
    };

    /// <summary>The kind a name points at, or null when none of its words is known. Words are
    /// the name's parts split at '_', '-', spaces, digits and case changes, so "Tabouret_Bar" and
    /// "officeChair01" are found.</summary>
    public static Kind? Guess(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var words = Words(name);
        foreach (var k in Kinds)
            if (k.Words.Any(w => words.Contains(w))) return k;
        // A word may also be glued to another ("armchair", "barstool"): the longest known
        // word found inside the name decides.
        var low = name.ToLowerInvariant();
        return Kinds.SelectMany(k => k.Words.Where(w => w.Length >= 5 && low.Contains(w)).Select(w => (k, w.Length)))
                    .OrderByDescending(t => t.Length).Select(t => t.k).FirstOrDefault();
    }

    static HashSet<string> Words(string name)
    {
        var set = new HashSet<string>();
        var cur = new System.Text.StringBuilder();
        void Flush() { if (cur.Length > 0) { set.Add(cur.ToString().ToLowerInvariant()); cur.Clear(); } }
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (!char.IsLetter(c)) { Flush(); continue; }
            if (char.IsUpper(c) && i > 0 && char.IsLower(name[i - 1])) Flush();
            cur.Append(c);
        }
        Flush();
        return set;
    }

    /// <summary>The uniform factor that brings a prop <paramref name="height"/> metres tall to
    /// <paramref name="kind"/>'s height; 1 for a flat prop, which has no height to scale.</summary>
    public static float FactorFor(Kind kind, float height) => height > 1e-5f ? kind.Height / height : 1f;

    /// <summary>A plain standing figure <paramref name="height"/> metres tall (a GTA ped is
    /// 1.818 m), on its feet at z = 0, centred in X and Y and facing -Y: legs, hips, torso, arms,
    /// neck and head in a ped's proportions.</summary>
    public static PolyMesh Ped(float height)
    {
        float h = height;
        var m = new PolyMesh();
        void Part(float w, float d, float tall, Vector3 at)
        {
            var p = Primitives.Box(w, d, tall);
            p.Transform(Matrix4x4.CreateTranslation(at));
            m.Append(p);
        }
        float leg = 0.47f * h, torso = 0.30f * h, neck = 0.04f * h;
        float head = h - leg - torso - neck;
        Part(0.07f * h, 0.07f * h, leg, new Vector3(-0.055f * h, 0, 0));              // left leg
        Part(0.07f * h, 0.07f * h, leg, new Vector3(0.055f * h, 0, 0));               // right leg
        Part(0.21f * h, 0.11f * h, torso, new Vector3(0, 0, leg));                    // hips and torso
        Part(0.05f * h, 0.05f * h, 0.36f * h, new Vector3(-0.135f * h, 0, leg + torso - 0.36f * h)); // arms
        Part(0.05f * h, 0.05f * h, 0.36f * h, new Vector3(0.135f * h, 0, leg + torso - 0.36f * h));
        Part(0.04f * h, 0.04f * h, neck, new Vector3(0, 0, leg + torso));             // neck
        Part(0.09f * h, 0.11f * h, head, new Vector3(0, 0, leg + torso + neck));      // head
        return m;
    }
}
