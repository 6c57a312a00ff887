// The editor's water: world-space triangles lit by the sky, fading into the fog.
// Matrices come row-major (ShaderLoader packs them so), read as mul(v, M).
// Written for Wine's HLSL compiler too: no "reflect" or "distance".
cbuffer Vars : register(b0)
{
    row_major float4x4 ViewProj; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Eye;        // xyz camera, w the water's clock in seconds
    float4 SunDir;     // xyz toward the sun, w the sun's glint strength
    float4 Zenith;
    float4 Horizon;
    float4 Deep;       // rgb of deep water, w opacity
    float4 FogColour;  // w 1 when the fog is on
    float4 FogRange;   // x start, y end, z 1 for an HDR (linear) target
};

struct VSOut { float4 pos : SV_POSITION; float3 world : TEXCOORD0; };

VSOut VSMain(float3 p : POSITION)
{
    VSOut o;
    o.pos = mul(float4(p, 1), ViewProj);
    o.world = p;
    return o;
}

float4 PSMain(VSOut i) : SV_Target
{
    float3 v = normalize(i.world - Eye.xyz);
    // Small ripples running with the water's clock tilt the view's reflection.
    v.xy += float2(sin(i.world.x * 1.3 + Eye.w * 2.1), cos(i.world.y * 1.1 - Eye.w * 1.7)) * 0.02;
    // Fresnel: grazing views show the sky, steep ones the deep colour.
    float f = pow(1 - saturate(-v.z), 5) * 0.9 + 0.05;
    // The view reflected off the flat surface rises by as much as it falls.
    float3 sky = lerp(Horizon.rgb, Zenith.rgb, saturate(-v.z));
    float3 c = lerp(Deep.rgb, sky, f);
    float3 h = normalize(SunDir.xyz - v);
    c += pow(saturate(h.z), 200) * 2 * SunDir.w;
    float d = length(i.world - Eye.xyz);
    float fog = saturate((d - FogRange.x) / max(FogRange.y - FogRange.x, 1e-3)) * saturate(FogColour.w);
    c = lerp(c, FogColour.rgb, fog);
    // The colours come in gamma 2.2; an HDR target takes them linear.
    if (FogRange.z > 0.5) c = pow(max(c, 0), 2.2);
    return float4(c, Deep.w);
}
