// The HDR composite: the resolved scene, with ambient occlusion, bloom and sun rays when given,
// exposed, tone mapped and put into the back buffer's viewport. Written for Wine's HLSL compiler
// too: no functions of its own, and Sample, as every texture read has one mip level.
cbuffer Composite : register(b0)
{
    float4 Look;     // x exposure, y occlusion share, z bloom share, w saturation
    float4 View;     // xy viewport origin, zw size
    float4 Texel;    // xy 1 / scene size, z sharpen, w ray strength
    float4 RayColor; // rgb
};

Texture2D Scene : register(t0);
Texture2D Occlusion : register(t1);
Texture2D Bloom : register(t2);
Texture2D Rays : register(t3);
SamplerState Clamp : register(s0);

struct VSOut { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

VSOut VSFull(uint id : SV_VertexID)
{
    float2 uv = float2((id << 1) & 2, id & 2);
    VSOut o;
    o.uv = uv;
    o.pos = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}

float4 PSComposite(VSOut i) : SV_Target
{
    // The scene and the bloom fill the whole target, so they are read at this very pixel; the
    // occlusion and the rays cover only the viewport.
    float2 st = i.pos.xy * Texel.xy;
    float2 uv = (i.pos.xy - View.xy) / View.zw;
    float3 c = Scene.Sample(Clamp, st).rgb;
    if (Texel.z > 0)
    {
        // Unsharp mask against the four neighbours.
        float3 n = Scene.Sample(Clamp, st + float2(Texel.x, 0)).rgb + Scene.Sample(Clamp, st - float2(Texel.x, 0)).rgb
                 + Scene.Sample(Clamp, st + float2(0, Texel.y)).rgb + Scene.Sample(Clamp, st - float2(0, Texel.y)).rgb;
        c = max(c + (c - n * 0.25) * Texel.z, 0);
    }
    if (Look.y > 0)
        c *= lerp(1, Occlusion.Sample(Clamp, uv).r, Look.y);
    if (Look.z > 0)
        c += Bloom.Sample(Clamp, st).rgb * Look.z;
    if (Texel.w > 0)
        c += Rays.Sample(Clamp, uv).rgb * RayColor.rgb * Texel.w;
    // ACES filmic tone curve.
    c *= Look.x;
    c = saturate((c * (2.51 * c + 0.03)) / (c * (2.43 * c + 0.59) + 0.14));
    float grey = dot(c, float3(0.2126, 0.7152, 0.0722));
    c = saturate(lerp(grey.xxx, c, Look.w));
    return float4(pow(c, 1 / 2.2), 1);
}
