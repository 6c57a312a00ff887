using System;
using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// A distant LOD light: a position and a packed colour, with the intensity in the top byte.
/// </summary>
public readonly record struct DistantLodLight(Vector3 Position, uint Rgbi)
{
    /// <summary>
    /// Layout is IRGB from the top byte down, so Pack(0x10, 0x20, 0x30, 0xFF) gives 0xFF102030.
    /// </summary>
    public byte Red => (byte)(Rgbi >> 16);
    public byte Green => (byte)(Rgbi >> 8);
    public byte Blue => (byte)Rgbi;
    public byte Intensity => (byte)(Rgbi >> 24);

    public static uint Pack(byte red, byte green, byte blue, byte intensity) =>
        (uint)intensity << 24 | (uint)red << 16 | (uint)green << 8 | blue;
}

/// <summary>
/// One LOD light entry.
///
/// The flags word is NOT a time window. Bits 0-23 are the hours (bit N = hour N) the
/// light is ON, and bits 26-28 are the <c>lightType</c>.
/// </summary>
public readonly record struct LodLight(
    Vector3 Direction,
    float Falloff,
    float FalloffExponent,
    uint TimeAndStateFlags,
    uint Hash,
    byte ConeInnerAngle,
    byte ConeOuterAngleOrCapExt,
    byte CoronaIntensity)
{
    /// <summary>
    /// Bits 24-25 and 29-31 sit outside both the hour mask and the type, and neither accessor reads
    /// them.
    /// </summary>
    public LodLightType Type => (LodLightType)((TimeAndStateFlags >> 26) & 0x7);

    /// <summary>Bit N = on between hour N and hour N+1. A window that wraps midnight has
    /// bits on both sides of the wrap; <c>0x00FFFFFF</c> is all day.</summary>
    public uint HourMask => TimeAndStateFlags & 0x00FF_FFFFu;
    /// <summary>
    /// Hour must be 0 to 23; C# masks the shift count to five bits, so 24 to 31 read bits 24 to 31
    /// and 32 wraps to hour 0.
    /// </summary>
    public bool IsOnAt(int hour) => (HourMask >> hour & 1) != 0;

    /// <summary>Returns a copy with only the <see cref="LodLightType"/> replaced.</summary>
    public LodLight WithType(LodLightType type) =>
        this with { TimeAndStateFlags = (TimeAndStateFlags & 0xE3FF_FFFFu) | (((uint)type & 0x7u) << 26) };

    /// <summary>Returns a copy with only the hour window replaced; the upper eight bits
    /// are left alone.</summary>
    public LodLight WithHourMask(uint mask) =>
        this with { TimeAndStateFlags = (TimeAndStateFlags & 0xFF00_0000u) | (mask & 0x00FF_FFFFu) };

    /// <summary>Hours bit <paramref name="start"/> up to, but not including, bit
    /// <paramref name="end"/>, wrapping at midnight. Equal ends mean all day, not none.</summary>
    public static uint HourRange(int start, int end)
    {
        // Normalises negative and oversized hours first, so -1 becomes 23 and 25 becomes 1.
        start = ((start % 24) + 24) % 24;
        end = ((end % 24) + 24) % 24;
        // Without this the loop below would run zero times and return an empty mask.
        if (start == end) return 0x00FF_FFFFu;
        uint mask = 0;
        // Example: HourRange(22, 2) sets hours 22, 23, 0, 1, giving 0x00C00003.
        for (int h = start; h != end; h = (h + 1) % 24)
            mask |= 1u << h;
        return mask;
    }
}
