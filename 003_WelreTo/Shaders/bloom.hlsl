// Bloom: each step down averages the source with a brightness cut on the first one; each step
// up blurs the smaller image and is added onto the larger. Written for Wine's HLSL compiler too:
// no functions of its own, and Sample, as every texture read has one mip level.
cbuffer Step : register(b0)
{
    float4 Param; // xy 1 / source size, z 1 on the first step down
};

Texture2D Source : register(t0);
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

float4 PSDown(VSOut i) : SV_Target
{
    // The average of four taps round the pixel.
    float2 d = Param.xy;
    float3 c = (Source.Sample(Clamp, i.uv + float2(-d.x, -d.y)).rgb + Source.Sample(Clamp, i.uv + float2(d.x, -d.y)).rgb
              + Source.Sample(Clamp, i.uv + float2(-d.x, d.y)).rgb + Source.Sample(Clamp, i.uv + float2(d.x, d.y)).rgb) * 0.25;
    if (Param.z > 0.5)
    {
        // Only what is brighter than white glows.
        float b = max(c.r, max(c.g, c.b));
        c *= saturate(b - 1) / max(b, 1e-4);
    }
    return float4(c, 1);
}

float4 PSUp(VSOut i) : SV_Target
{
    // The average of four taps round the pixel.
    float2 d = Param.xy;
    float3 c = (Source.Sample(Clamp, i.uv + float2(-d.x, -d.y)).rgb + Source.Sample(Clamp, i.uv + float2(d.x, -d.y)).rgb
              + Source.Sample(Clamp, i.uv + float2(-d.x, d.y)).rgb + Source.Sample(Clamp, i.uv + float2(d.x, d.y)).rgb) * 0.25;
    return float4(c * 0.5, 0);
}
