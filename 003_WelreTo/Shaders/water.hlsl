// The editor's water: world-space triangles lit by the sky, fading into the fog.
// Matrices come row-major (ShaderLoader packs them so), read as mul(v, M).
// Written for Wine's HLSL compiler too: no "reflect" or "distance".
cbuffer Vars : register(b0)
{
    row_major float4x4 ViewProj; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Eye;        // xyz camera
    float4 SunDir;     // xyz toward the sun
    float4 Zenith;
    float4 Horizon;
    float4 Deep;       // rgb of deep water
    float4 FogColour;
    float4 FogRange;   // x start, y end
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
    // Fresnel: grazing views show the sky, steep ones the deep colour.
    float f = pow(1 - saturate(-v.z), 5) * 0.9 + 0.05;
    // The view reflected off the flat surface rises by as much as it falls.
    float3 sky = lerp(Horizon.rgb, Zenith.rgb, saturate(-v.z));
    float3 c = lerp(Deep.rgb, sky, f);
    float3 h = normalize(SunDir.xyz - v);
    c += pow(saturate(h.z), 200) * 2;
    float d = length(i.world - Eye.xyz);
    float fog = saturate((d - FogRange.x) / max(FogRange.y - FogRange.x, 1e-3));
    return float4(lerp(c, FogColour.rgb, fog), 0.85);
}
