namespace NodeRunner.Render;

/// <summary>
/// Deterministic lightning flashes for the neon widgets. A flash is a function of wall-clock
/// time alone — no state, no per-frame dice, and nothing consulted during simulation — so it
/// runs on the render clock and can never perturb a replay or an export.
///
/// Time is cut into fixed windows; window <i>n</i> either produces a flash or does not, and if
/// it does, where inside the window depends only on <i>n</i>. Because each flash is computed
/// from a window id rather than remembered, two windows can never disagree about whether the
/// flash inside them has ended.
/// </summary>
public static class Lightning
{
    /// <summary>Length of one strike's window, in seconds.</summary>
    private const double Period = 7.0;

    /// <summary>
    /// Brightness of a panel struck at <paramref name="seconds"/> of render time; usually 0.
    /// Add it to a cell's own pulse and clamp, so the effect stays in proportion to the cell
    /// rather than washing the whole reactor out at once.
    /// </summary>
    public static float Flash(double seconds)
    {
        // Window numbering uses floor, so each 7-second span maps to one integer. For example, 15
        // seconds falls in window 2, at 1 second in.
        double window = Math.Floor(seconds / Period);
        // Scrambling spreads consecutive window numbers into unrelated bits. The low byte decides
        // whether a flash happens, bits 8–23 set its position, and bit 24 decides the restrike.
        uint id = Scramble((uint)(long)window);

        // Roughly half of all windows are dark, so strikes are sporadic rather than constant.
        if ((id & 0xFF) < 128)
        {
            return 0f;
        }

        // Where the strike sits inside its window. The last second of the window is quiet,
        // so a flash never runs past the window boundary and visibly cuts off.
        double strikeAt = ((id >> 8) & 0xFFFF) / 65536.0 * (Period - 1.0);
        float t = (float)(seconds - window * Period - strikeAt);

        // Past 0.8 seconds there is nothing left of the flash.
        if (t < 0f || t > 0.8f)
        {
            return 0f;
        }

        // Almost every real strike stutters: a bright leader, a dimmer brief reconnection,
        // and sometimes a last return stroke. Each component is a smooth attack-and-decay,
        // so the flash as a whole has no discontinuity and no hard edge.
        bool restrike = ((id >> 24) & 1) != 0;
        float flash = Pulse(t, 0f, 1.00f)
                    + Pulse(t, 0.13f, 0.60f)
                    + (restrike ? Pulse(t, 0.32f, 0.85f) : 0f);

        // The components can sum past full strength for a bright closing stroke, so cap the
        // result a little above unity: the cell may flare momentarily, but never runs wild.
        return MathF.Min(flash, 1.2f);
    }

    /// <summary>One fast-attack, exponential-decay component, zero before it strikes.</summary>
    private static float Pulse(float t, float start, float strength)
    {
        // The 0.060-second time constant means that by 0.8 seconds a component has decayed by
        // about e^-13, which is effectively zero at the cutoff.
        return t < start ? 0f : strength * MathF.Exp(-(t - start) / 0.060f);
    }

    /// <summary>A murmurHash3-style finaliser, used purely to scatter the window ids.</summary>
    private static uint Scramble(uint x)
    {
        x ^= x >> 16;
        // The multiplications wrap modulo 2^32, which this mixing relies on, so the code must not
        // run in a checked context.
        x *= 0x7FEB352D;
        x ^= x >> 15;
        x *= 0x846CA68B;
        x ^= x >> 16;
        return x;
    }
}
