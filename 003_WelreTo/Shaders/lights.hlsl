// Distant lights: one camera-facing quad per instance (six vertices), added onto the scene.
// Written for Wine's HLSL compiler too: no constant arrays, "distance" or "?:".
cbuffer Vars : register(b0)
{
    row_major float4x4 ViewProj; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Eye;    // xyz camera, w world size of one pixel per unit of distance
    float4 Right;  // xyz camera right, w 1 for an HDR target
    float4 Up;     // xyz camera up, w how much night it is
};

struct VSOut { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; float4 col : COLOR0; };

VSOut VSMain(float3 p : POSITION, uint col : COLOR, uint vid : SV_VertexID)
{
    // The corners of two triangles: (-1,-1) (1,-1) (1,1), (-1,-1) (1,1) (-1,1).
    float2 c = float2(-1, -1);
    if (vid == 1 || vid == 2 || vid == 4) c.x = 1;
    if (vid == 2 || vid == 4 || vid == 5) c.y = 1;
    // A few pixels wide at any distance.
    float size = length(p - Eye.xyz) * Eye.w * 3;
    float3 w = p + (Right.xyz * c.x + Up.xyz * c.y) * size;
    VSOut o;
    o.pos = mul(float4(w, 1), ViewProj);
    o.uv = c;
    // Packed as 0xIIRRGGBB: intensity in the top byte.
    float3 rgb = float3((col >> 16) & 255, (col >> 8) & 255, col & 255) / 255.0;
    float intensity = ((col >> 24) & 255) / 255.0;
    o.col = float4(rgb, (0.5 + intensity) * Up.w);
    return o;
}

float4 PSMain(VSOut i) : SV_Target
{
    float fall = saturate(1 - dot(i.uv, i.uv));
    float3 c = i.col.rgb * i.col.a * fall * fall;
    // An LDR target is kept from saturating to white.
    if (Right.w > 0.5) c *= 4;
    return float4(c, 0);
}
