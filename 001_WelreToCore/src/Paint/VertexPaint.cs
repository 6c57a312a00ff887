using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Paint;

/// <summary>
/// Per-vertex paint of the extra GTA IV vertex colour bank (Colours1).
/// GTA's Colours0 is the real per-vertex colour and the wetness mask.
/// Colours1 only has meaning with a ped_normal_spec_cloth_enveff shader group - which also
/// requires an extra TXD of points + colour maps in the .ytd. Validated in game: without that paired
/// TXD Colours1 renders as pure black on every shader we tried. So the default value is 0
/// (black) and painting writes real per-vertex weights instead, leaving Colours0 and normals untouched.
/// </summary>
public static class VertexPaint
{
    /// <summary>Brush. Additive-ish blend towards the colour by <paramref name="strength"/> with
    /// falloff; <paramref name="hardness"/> is the inner fraction that stays at full strength.</summary>
    public static int Stamp(PolyMesh m, Vector3 center, Vector3 normal, float radius, Vector4 colour,
                            float strength, float hardness, bool backfaceCull = true)
    {
        int touched = 0;
        // Hardness is capped below 1 so radius - inner never reaches zero; the 1e-6 floor below
        // covers a zero radius.
        float inner = radius * Math.Clamp(hardness, 0f, 0.99f);
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            Face f = m.Faces[fi];
            // Skip faces whose plane is clearly facing away from the brush (keeps the front coat honest).
            if (backfaceCull && Vector3.Dot(m.FaceNormal(f), normal) < 0.05f) continue;
            for (int j = 0; j < f.V.Length; j++)
            {
                float d = Vector3.Distance(m.Verts[f.V[j]], center);
                if (d > radius) continue;
                // Full strength inside the inner radius, then a smoothstep fade to zero at the
                // rim. Example: radius 1, hardness 0.5, d 0.75 gives x 0.5, Smooth 0.5, weight 0.5
                // * strength.
                float w = (d <= inner ? 1f : 1f - Smooth((d - inner) / MathF.Max(radius - inner, 1e-6f))) * strength;
                if (w <= 0f) continue;
                // The same vertex is blended once per face that uses it, so shared vertices take
                // several blends in one stamp.
                f.Col[j] = Vector4.Lerp(f.Col[j], colour, w);
                touched++;
            }
        }
        return touched;
    }

    /// <summary>Colours1 value of a layer: 0 Black · 1 Grey · 2 White · 3 Black/White checker.</summary>
    public static Vector4 LayerColour(int layer) =>
        new(0f, layer >= 2 ? 1f : 0f, (layer & 1) == 1 ? 1f : 0f, 1f);

    /// <summary>Per-corner coverage of each base colour. The shader interpolates all four independently over the
    /// face, so flat corners = flat brush edges; without Gouraud blending the brush border would be constant and
    /// invisible at game distance.</summary>
    public static Vector4 LayerWeights(Vector4 c1)
    {
        // Bilinear split of the (Z, Y) coverage into four shares that always sum to 1. Example: Z
        // 0.5, Y 0.25 gives 0.375, 0.375, 0.125, 0.125.
        float b = (1f - c1.Z) * (1f - c1.Y), g = c1.Z * (1f - c1.Y), w = (1f - c1.Z) * c1.Y, c = c1.Z * c1.Y;
        return new Vector4(b, g, w, c);
    }

    /// <summary>Paints a real per-vertex base layer: Colours1 carries the coverage, Colours0 is left untouched.
    /// A brush that misses the mesh falls back to the vertices nearest to the click.
    /// <paramref name="faceOk"/> lets the caller scope the brush by material id (e.g. to the current Paint Layer's meshes).</summary>
    public static int StampLayer(PolyMesh m, Vector3 center, Vector3 normal, float radius, int layer,
                                 float strength, float hardness, bool backfaceCull = true,
                                 Func<int, bool>? faceOk = null)
    {
        int touched = 0;
        float inner = radius * Math.Clamp(hardness, 0f, 0.99f);
        Vector4 colour = LayerColour(layer);
        // Tracks the closest vertex among faces that pass the material and backface filters, for
        // the miss fallback below.
        int nearestVert = -1; float nearest = float.MaxValue;
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            Face f = m.Faces[fi];
            if (faceOk != null && !faceOk(f.MatId)) continue;
            if (backfaceCull && Vector3.Dot(m.FaceNormal(f), normal) < 0.05f) continue;
            for (int j = 0; j < f.V.Length; j++)
            {
                float d = Vector3.Distance(m.Verts[f.V[j]], center);
                // Measured before the radius test so a brush that misses still knows which vertex
                // was closest.
                if (d < nearest) { nearest = d; nearestVert = f.V[j]; }
                if (d > radius) continue;
                float w = (d <= inner ? 1f : 1f - Smooth((d - inner) / MathF.Max(radius - inner, 1e-6f))) * strength;
                if (w <= 0f) continue;
                Blend(f, j, colour, w);
                touched++;
            }
        }
        // Paint-bucket feel: a click whose brush misses the mesh paints the nearest vertices within a few
        // multiples of the radius, so single-vertex mesh parts and tiny props are reachable at any zoom.
        if (touched == 0 && nearestVert >= 0 && nearest < MathF.Max(radius * 8f, 16f))
        {
            // Example: nearest 2 gives r 2.71; vertices within 2.1 (5% slack) get full strength,
            // fading out to r.
            float r = nearest * 1.35f + 0.01f;
            for (int fi = 0; fi < m.Faces.Count; fi++)
            {
                Face f = m.Faces[fi];
                if (faceOk != null && !faceOk(f.MatId)) continue;
                if (backfaceCull && Vector3.Dot(m.FaceNormal(f), normal) < 0.05f) continue;
                for (int j = 0; j < f.V.Length; j++)
                {
                    float d = Vector3.Distance(m.Verts[f.V[j]], center);
                    if (d > r) continue;
                    float w = (d <= nearest * 1.05f ? 1f : 1f - Smooth((d - nearest * 1.05f) / MathF.Max(r - nearest * 1.05f, 1e-6f))) * strength;
                    if (w <= 0f) continue;
                    Blend(f, j, colour, w);
                    touched++;
                }
            }
        }
        return touched;
    }

    /// <summary>Blends Colours1's coverage (Y, Z) towards the target at one corner and sets its alpha to 1.</summary>
    private static void Blend(Face f, int i, Vector4 target, float a)
    {
        // Col1 is created lazily; faces never painted keep a null bank.
        f.Col1 ??= new Vector4[f.V.Length];
        // A zero alpha marks an unset corner; X is carried over untouched, only Y and Z blend.
        if (f.Col1[i].W == 0f) f.Col1[i].W = 1f;
        Vector4 c = f.Col1[i];
        f.Col1[i] = new Vector4(
            c.X,
            c.Y + (target.Y - c.Y) * a,
            c.Z + (target.Z - c.Z) * a,
            1f);
    }

    public static void FillLayer(PolyMesh m, IEnumerable<int> faces, int layer)
    {
        Vector4 c = LayerColour(layer);
        foreach (int fi in faces)
        {
            Face f = m.Faces[fi];
            // Fill replaces the whole bank, dropping any earlier X or partial coverage on these
            // faces.
            f.Col1 = new Vector4[f.V.Length];
            for (int i = 0; i < f.V.Length; i++) f.Col1[i] = c;
        }
    }

    /// <summary>Sets every vertex of the given faces to a colour.</summary>
    public static void Fill(PolyMesh m, IEnumerable<int> faces, Vector4 colour)
    {
        foreach (int fi in faces)
        {
            Face f = m.Faces[fi];
            for (int i = 0; i < f.Col.Length; i++) f.Col[i] = colour;
        }
    }

    /// <summary>All faces of the element containing <paramref name="face"/> (GTA's fill unit is the element:
    /// enveff wear, cloth paint, decals all ride on element geometry).</summary>
    public static IEnumerable<int> ElementOf(PolyMesh m, int face)
    {
        // Computes the element map for the whole mesh on each call; an out-of-range face yields
        // nothing.
        int[] el = TexelMap.MeshElements(m);
        if (face < 0 || face >= el.Length) yield break;
        for (int i = 0; i < el.Length; i++) if (el[i] == el[face]) yield return i;
    }

    /// <summary>
    /// Input is clamped to [0,1], so callers may pass values past the rim.
    /// </summary>
    private static float Smooth(float x) { x = Math.Clamp(x, 0f, 1f); return x * x * (3f - 2f * x); }

    /// <summary>Common presets. In GTA IV, vertex colour closer to white = emissive, so white is the useful one.</summary>
    public static readonly (string Name, Vector4 Col, string Hint)[] Presets =
    [
        ("Green", new Vector4(0, 1, 0, 1), "Everything that is not emissive (interiors)"),
        ("Dark green", new Vector4(0, .45f, 0, 1), "Darker ambient, still correct for GTA"),
        ("White", new Vector4(1, 1, 1, 1), "Emissive parts: signs, screens, adverts"),
        ("Red", new Vector4(1, 0, 0, 1), "Exterior props (trees...), otherwise black in game"),
    ];
}
