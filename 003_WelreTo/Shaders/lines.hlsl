// The editor's overlay lines and triangles: coloured vertices (VSMain) or bare positions
// (VSPos) times one colour, pulled toward the eye by a depth bias: z + Bias.x * z + Bias.y * w.
cbuffer LineVars : register(b0)
{
    row_major float4x4 ViewProj; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Colour;
    float4 Bias;
};

struct VSOut { float4 pos : SV_POSITION; float4 col : COLOR; };

VSOut VSMain(float3 p : POSITION, float4 c : COLOR)
{
    VSOut o;
    o.pos = mul(float4(p, 1), ViewProj);
    o.pos.z += Bias.x * o.pos.z + Bias.y * o.pos.w;
    o.col = c * Colour;
    return o;
}

VSOut VSPos(float3 p : POSITION)
{
    VSOut o;
    o.pos = mul(float4(p, 1), ViewProj);
    o.pos.z += Bias.x * o.pos.z + Bias.y * o.pos.w;
    o.col = Colour;
    return o;
}

float4 PSMain(VSOut i) : SV_Target
{
    return i.col;
}
