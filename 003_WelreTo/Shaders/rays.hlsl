// Sun rays at half resolution: PSMask keeps the bright sky the sun shines through, PSRays
// smears it toward the sun's place on screen; the composite adds the result.
cbuffer RayVars : register(b0)
{
    float4 Sun;     // xy sun in viewport uv, z exposure, w aspect
    float4 View;    // xy viewport origin, zw size in pixels
    float4 Texel;   // xy 1 / scene size
};
cbuffer DepthFlags : register(b13) { float4 Depth; }; // x 1 for reversed depth

Texture2D Scene : register(t0);
Texture2DMS<float> SceneDepth : register(t1);
Texture2D Mask : register(t2);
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

float4 PSMask(VSOut i) : SV_Target
{
    float d = SceneDepth.Load(int2(View.xy + i.uv * View.zw), 0);
    bool sky = Depth.x > 0.5 ? d <= 0.0 : d >= 1.0;
    if (!sky) return 0;
    float3 c = Scene.SampleLevel(Clamp, i.uv, 0).rgb * Sun.z;
    // Brighter toward the sun itself.
    float2 off = (i.uv - Sun.xy) * float2(Sun.w, 1);
    return float4(c * saturate(1 - length(off) * 1.5), 1);
}

float4 PSRays(VSOut i) : SV_Target
{
    const int Samples = 48;
    float2 step = (Sun.xy - i.uv) / Samples;
    float2 uv = i.uv;
    float3 sum = 0;
    float weight = 1;
    [unroll]
    for (int s = 0; s < Samples; s++)
    {
        sum += Mask.SampleLevel(Clamp, uv, 0).rgb * weight;
        weight *= 0.96;
        uv += step;
    }
    return float4(sum / Samples * 2, 1);
}
