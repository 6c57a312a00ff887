// Ambient occlusion at half resolution from the multisampled scene depth: PSOcclusion counts
// the nearby pixels that stand in front, PSBlur softens the result along one axis at a time.
cbuffer AoVars : register(b0)
{
    float4 Projection; // xy P00, P11; z near; w bias
    float4 Size;       // xy target, zw source viewport
    float4 Settings;   // x far
    float4 Direction;  // blur axis
    float4 Origin;     // viewport origin and size in pixels
};
cbuffer DepthFlags : register(b13) { float4 Depth; }; // x 1 for reversed depth

Texture2DMS<float> SceneDepth : register(t0);
Texture2D Source : register(t2);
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

// Distance from the camera along its view axis.
float Linear(float2 uv)
{
    int2 px = int2(Origin.xy + saturate(uv) * (Origin.zw - 1));
    float z = SceneDepth.Load(px, 0);
    if (Depth.x > 0.5) z = 1 - z;
    float n = Projection.z, f = Settings.x;
    return f * n / max(f - z * (f - n), 1e-6);
}

float4 PSOcclusion(VSOut i) : SV_Target
{
    float d = Linear(i.uv);
    if (d >= Settings.x * 0.99) return 1;
    // Half a metre round the point, in pixels of the source.
    float radius = clamp(0.5 * Projection.y * Size.w * 0.5 / d, 2, 48);
    float occ = 0;
    [unroll]
    for (int s = 0; s < 12; s++)
    {
        float a = s * 2.39996 + 0.4;
        float r = radius * (s + 1) / 12.0;
        float2 uv = i.uv + float2(cos(a), sin(a)) * r / Size.zw;
        float diff = d - Linear(uv);
        // In front by more than the bias, but not so far that it is another object.
        occ += diff > Projection.w * 0.01 * d && diff < 1.0 ? 1 : 0;
    }
    return 1 - occ / 12 * 0.8;
}

float4 PSBlur(VSOut i) : SV_Target
{
    float2 texel = Direction.xy / Size.xy;
    float sum = Source.SampleLevel(Clamp, i.uv, 0).r * 0.4;
    sum += (Source.SampleLevel(Clamp, i.uv + texel, 0).r + Source.SampleLevel(Clamp, i.uv - texel, 0).r) * 0.2;
    sum += (Source.SampleLevel(Clamp, i.uv + texel * 2, 0).r + Source.SampleLevel(Clamp, i.uv - texel * 2, 0).r) * 0.1;
    return sum;
}
