/*
 * Holds the HLSL compiled by the constructor: a vertex shader VS and pixel shader PS sharing
 * cbuffer b0, whose layout mirrors the Constants struct filled in Draw.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Blend = Vortice.Direct3D11.Blend;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;

namespace NodeRunner.Render;

public sealed partial class PrecipitationRenderer {
    /// <summary>
    /// VS hashes the instance index into three values in [0, 1), so each particle keeps a fixed
    /// spot in the box; adding Shift and taking frac wraps it around the camera. Snowflakes sway by
    /// up to 0.25 m. Alpha fades in between 0.8 and 2.5 m from the camera and out between 0.3 and
    /// 0.48 box sizes. Width is kept at least one pixel, with alpha reduced by the widening. Rain
    /// quads stretch along the fall and face sideways across it; PS gives snow a soft round disc
    /// and rain a falloff along both axes.
    /// </summary>
    private const string ShaderSource =
@"
cbuffer Constants : register(b0)
{
    float4x4 ViewProjection; // Camera-relative point -> image.
    float4 Right;            // xyz: camera's right, w: 1 = snow, 0 = rain.
    float4 Up;               // xyz: camera's up, w: time (s), for the flakes' swaying.
    float4 Shift;            // xyz: how far the particles moved (box sizes), w: box size (m).
    float4 Fall;             // xyz: direction of the fall, w: length of a streak (m).
    float4 Color;            // rgb: colour, a: opacity.
    float4 Size;             // x: width of a drop / flake (m), y: size of a pixel 1 m away (m).
};

uint3 Scramble(uint3 v)
{
    v = v * 1664525u + 1013904223u;
    v.x += v.y * v.z; v.y += v.z * v.x; v.z += v.x * v.y;
    v ^= v >> 16u;
    v.x += v.y * v.z; v.y += v.z * v.x; v.z += v.x * v.y;
    return v;
}

struct PS_INPUT { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; float alpha : ALPHA; };

PS_INPUT VS(uint vertex : SV_VertexID, uint instance : SV_InstanceID)
{
    PS_INPUT output;
    float2 corner = float2((vertex & 1u) != 0u ? 1.0f : -1.0f, (vertex & 2u) != 0u ? 1.0f : -1.0f);
    output.uv = corner;
    float3 random = float3(Scramble(uint3(instance, instance * 7u + 3u, instance * 13u + 11u))) * (1.0f / 4294967296.0f);
    float box = Shift.w;
    float3 center = (frac(random + Shift.xyz) - 0.5f) * box;
    bool snow = Right.w > 0.5f;
    if (snow)
        center += float3(sin(Up.w * 1.1f + random.x * 40.0f), cos(Up.w * 0.9f + random.y * 40.0f), 0.0f) * 0.25f;
    float distance = length(center);
    // Fade in out of the camera, out towards the box's edge (a sphere: the box's corners never show).
    output.alpha = saturate((distance - 0.8f) / 1.7f) * (1.0f - smoothstep(0.3f * box, 0.48f * box, distance)) * Color.a;
    // At least about a pixel wide, fainter when widened.
    float pixel = distance * Size.y;
    float width = max(Size.x, pixel);
    output.alpha *= Size.x / width;
    float3 offset;
    if (snow)
    {
        offset = (Right.xyz * corner.x + Up.xyz * corner.y) * width;
    }
    else
    {
        float3 side = cross(Fall.xyz, center);
        side = dot(side, side) > 1e-8f ? normalize(side) : Right.xyz;
        offset = side * (corner.x * width) + Fall.xyz * (corner.y * 0.5f * max(Fall.w, pixel));
    }
    output.pos = mul(ViewProjection, float4(center + offset, 1.0f));
    return output;
}

float4 PS(PS_INPUT input) : SV_Target
{
    float a;
    if (Right.w > 0.5f)
    {
        float r2 = dot(input.uv, input.uv);
        a = saturate(1.0f - r2);
        a *= a;
    }
    else
        a = (1.0f - input.uv.x * input.uv.x) * (1.0f - input.uv.y * input.uv.y);
    return float4(Color.rgb, a * input.alpha);
}";
}
