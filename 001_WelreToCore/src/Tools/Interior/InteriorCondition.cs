/*
 * Holds four preset interior conditions, each pairing a dirt level and a luxury range with dirt,
 * wear and shading settings. Resolve picks a preset from a menu index or, for any other index,
 * from a style's dirt and luxury; ApplyTo then writes the preset back into that style.
 */
using System;

namespace WelreTo.Core.Tools.Interior;

public sealed record InteriorCondition(
    string Name,
    float Dirt,
    float LuxMin,
    float LuxMax,
    bool FloorDirt,
    bool CeilingDirt,
    bool Wear,
    float DirtWidth,
    float WearDamage,
    float Ao,
    float Shadow,
    float Light)
{
    public static readonly InteriorCondition Pristine =
        new("Very classy", 0f, 0.75f, 1f, FloorDirt: true, CeilingDirt: false, Wear: true, DirtWidth: 0.07f, WearDamage: 0.15f, Ao: 0.35f, Shadow: 0.45f, Light: 1.10f);
    public static readonly InteriorCondition Clean =
        new("Clean", 0.15f, 0f, 1f, FloorDirt: true, CeilingDirt: false, Wear: true, DirtWidth: 0.12f, WearDamage: 0.35f, Ao: 0.45f, Shadow: 0.55f, Light: 1f);
    public static readonly InteriorCondition LivedIn =
        new("Slightly dirty", 0.45f, 0f, 0.7f, FloorDirt: true, CeilingDirt: true, Wear: true, DirtWidth: 0.20f, WearDamage: 0.60f, Ao: 0.60f, Shadow: 0.65f, Light: 0.9f);
    public static readonly InteriorCondition Dirty =
        new("Dirty", 0.9f, 0f, 0.3f, FloorDirt: true, CeilingDirt: true, Wear: true, DirtWidth: 0.32f, WearDamage: 0.90f, Ao: 0.75f, Shadow: 0.75f, Light: 0.7f);

    /// <summary>
    /// Index order matches Resolve: entry 0 is its fallback branch and entries 1 to 4 are its
    /// presets.
    /// </summary>
    public static readonly string[] Names = ["From the prompt", Pristine.Name, Clean.Name, LivedIn.Name, Dirty.Name];

    public static InteriorCondition Resolve(int choice, InteriorStyle st) => choice switch
    {
        1 => Pristine,
        2 => Clean,
        3 => LivedIn,
        4 => Dirty,
        _ => st.Dirt >= 0.7f ? Dirty : st.Dirt >= 0.35f ? LivedIn : st.Luxury >= 0.75f && st.Dirt <= 0.1f ? Pristine : Clean,
    };

    public void ApplyTo(InteriorStyle st)
    {
        st.Dirt = Dirt;
        // Dirt is overwritten while luxury is only clamped; e.g. Dirty clamps Luxury 0.8 down to
        // 0.3.
        st.Luxury = Math.Clamp(st.Luxury, LuxMin, LuxMax);
    }
}
