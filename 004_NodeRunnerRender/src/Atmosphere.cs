using System.Numerics;

namespace NodeRunner.Render;

/// <summary>
/// A physical sky: single scattering of sunlight by air (Rayleigh) and haze (Mie) in a
/// spherical atmosphere over the ground, integrated numerically. Radiance is for a sun of unit
/// irradiance; Z is up and every direction is a unit vector.
/// </summary>
/// <remarks>The same sky as WelreTo.Core's Atmosphere, which this part does not reference; only
/// what <see cref="SceneLighting"/> calls.</remarks>
internal static class Atmosphere
{
    const float EarthRadius = 6360e3f, TopRadius = 6420e3f;
    const float RayleighHeight = 8000f, MieHeight = 1200f;
    static readonly Vector3 RayleighScatter = new(5.8e-6f, 13.5e-6f, 33.1e-6f);
    const float MieScatter = 21e-6f, MieExtinction = MieScatter * 1.11f, MieG = 0.76f;
    const int ViewSteps = 16, LightSteps = 8;
    /// <summary>The eye, a little above the ground.</summary>
    static readonly Vector3 Eye = new(0, 0, EarthRadius + 2f);

    /// <summary>Distance along a ray from p to where it leaves the top of the atmosphere.</summary>
    static float ToTop(Vector3 p, Vector3 d)
    {
        float b = Vector3.Dot(p, d), c = p.LengthSquared() - TopRadius * TopRadius;
        float disc = b * b - c;
        return disc < 0 ? 0 : -b + MathF.Sqrt(disc);
    }

    /// <summary>Distance to the ground along the ray, or infinity when it misses.</summary>
    static float ToGround(Vector3 p, Vector3 d)
    {
        float b = Vector3.Dot(p, d), c = p.LengthSquared() - EarthRadius * EarthRadius;
        float disc = b * b - c;
        if (disc < 0) return float.PositiveInfinity;
        float t = -b - MathF.Sqrt(disc);
        return t > 0 ? t : float.PositiveInfinity;
    }

    /// <summary>Air and haze optical depth (in metres of sea-level density) from p to the top along d.</summary>
    static (float r, float m) Depth(Vector3 p, Vector3 d, int steps)
    {
        float len = ToTop(p, d), ds = len / steps, r = 0, m = 0;
        for (int i = 0; i < steps; i++)
        {
            float h = (p + d * ((i + 0.5f) * ds)).Length() - EarthRadius;
            r += MathF.Exp(-h / RayleighHeight) * ds;
            m += MathF.Exp(-h / MieHeight) * ds;
        }
        return (r, m);
    }

    static Vector3 Extinction(float r, float m) => RayleighScatter * r + new Vector3(MieExtinction * m);
    static Vector3 Exp(Vector3 v) => new(MathF.Exp(-v.X), MathF.Exp(-v.Y), MathF.Exp(-v.Z));

    /// <summary>The share of sunlight that reaches the ground through the air from the sun's direction; zero below the horizon.</summary>
    public static Vector3 Transmittance(Vector3 sun)
    {
        if (sun.LengthSquared() < 1e-12f) return Vector3.Zero;
        var d = Vector3.Normalize(sun);
        if (ToGround(Eye, d) < float.PositiveInfinity) return Vector3.Zero;
        var (r, m) = Depth(Eye, d, LightSteps * 2);
        return Exp(Extinction(r, m));
    }

    /// <summary>The sky's radiance seen along a view direction, for the sun in another direction.</summary>
    public static Vector3 Radiance(Vector3 view, Vector3 sun)
    {
        if (view.LengthSquared() < 1e-12f || sun.LengthSquared() < 1e-12f) return Vector3.Zero;
        var v = Vector3.Normalize(view);
        var s = Vector3.Normalize(sun);
        float len = MathF.Min(ToTop(Eye, v), ToGround(Eye, v));
        if (!(len > 0)) return Vector3.Zero;
        float ds = len / ViewSteps, vr = 0, vm = 0;
        Vector3 sumR = Vector3.Zero, sumM = Vector3.Zero;
        for (int i = 0; i < ViewSteps; i++)
        {
            var p = Eye + v * ((i + 0.5f) * ds);
            float h = p.Length() - EarthRadius;
            float dr = MathF.Exp(-h / RayleighHeight) * ds, dm = MathF.Exp(-h / MieHeight) * ds;
            vr += dr; vm += dm;
            // Points in the earth's shadow get no sunlight.
            if (ToGround(p, s) < float.PositiveInfinity) continue;
            var (lr, lm) = Depth(p, s, LightSteps);
            var att = Exp(Extinction(vr + lr, vm + lm));
            sumR += att * dr;
            sumM += att * dm;
        }
        float mu = Vector3.Dot(v, s);
        float phaseR = 3f / (16f * MathF.PI) * (1 + mu * mu);
        float g2 = MieG * MieG;
        float phaseM = 3f / (8f * MathF.PI) * (1 - g2) * (1 + mu * mu) / ((2 + g2) * MathF.Pow(MathF.Max(1 + g2 - 2 * MieG * mu, 1e-6f), 1.5f));
        return sumR * RayleighScatter * phaseR + sumM * (MieScatter * phaseM);
    }
}
