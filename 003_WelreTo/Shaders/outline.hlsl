// Selection outline: the mesh, grown along its normals by a width in pixels (0 for the stamp).
cbuffer Vars : register(b0)
{
    row_major float4x4 WVP; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Colour;
    float4 Params; // x width in pixels, yz viewport size
};

float4 VSMain(float3 p : POSITION, float3 n : NORMAL) : SV_POSITION
{
    float4 c = mul(float4(p, 1), WVP);
    float4 t = mul(float4(p + n * 0.01, 1), WVP);
    float2 dir = t.xy / max(t.w, 1e-5) - c.xy / max(c.w, 1e-5);
    if (dot(dir, dir) > 1e-12)
        c.xy += normalize(dir * Params.yz) / Params.yz * 2 * Params.x * c.w;
    return c;
}

float4 PSMain() : SV_Target
{
    return Colour;
}
