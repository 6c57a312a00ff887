using System.Numerics;

namespace WelreTo.Core.Gta.WaterLook;

/// <summary>Which corner a water quad leaves out; 0 is the whole rectangle.</summary>
public enum WaterQuadShape
{
    Rectangle = 0,
    WithoutNorthEast = 1,
    WithoutSouthEast = 2,
    WithoutSouthWest = 3,
    WithoutNorthWest = 4,
}

/// <summary>One drawable row of the game's water lists.</summary>
public readonly record struct WaterQuad(float MinX, float MaxX, float MinY, float MaxY, float Z, WaterQuadShape Shape)
{
    /// <summary>Whether (x, y) lies on the drawn part of the quad; edges count as inside.</summary>
    public bool Contains(float x, float y)
    {
        if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false;
        // 0..1 across the rectangle, so the diagonal tests work for any size.
        float u = MaxX > MinX ? (x - MinX) / (MaxX - MinX) : 0f;
        float v = MaxY > MinY ? (y - MinY) / (MaxY - MinY) : 0f;
        return Shape switch
        {
            WaterQuadShape.WithoutNorthEast => u + v <= 1f,
            WaterQuadShape.WithoutSouthEast => v >= u,
            WaterQuadShape.WithoutSouthWest => u + v >= 1f,
            WaterQuadShape.WithoutNorthWest => v <= u,
            _ => true,
        };
    }
}

/// <summary>A calming row: the waves inside are damped by Dampening (0..1).</summary>
public readonly record struct WaterCalming(float MinX, float MaxX, float MinY, float MaxY, float Dampening);

/// <summary>A wave row: its amplitude and unit direction.</summary>
public readonly record struct WaterWave(float MinX, float MaxX, float MinY, float MaxY, float Amplitude, Vector2 Direction);

/// <summary>A water colour texture (RGBA) and the world area (min X, min Y, max X, max Y) it covers.</summary>
public sealed record WaterColorMap(int Width, int Height, byte[] Rgba, Vector4 Area);

/// <summary>A surface pattern texture, the chosen channels packed per pixel.</summary>
public sealed record WaterPattern(int Width, int Height, int Channels, byte[] Values);
