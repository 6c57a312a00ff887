// The sky behind the scene: a full-screen triangle from the vertex id, the gradient (or the
// baked physical sky table), the sun disc and, when given, the clouds laid over it. Written for
// Wine's HLSL compiler too: no "?:", "sqrt", "acos" or "smoothstep" (their sums are written out),
// and Sample, as both textures have one mip level.
cbuffer SkyVars : register(b0)
{
    row_major float4x4 InvViewProj; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Zenith;   // rgb, w grey
    float4 Horizon;
    float4 SunDir;   // xyz toward the sun, w disc size
    float4 Disc;     // x disc brightness, y hdr, z physical table, w night
    float4 Tint;     // the sunlight's tint through the air
    float4 TrueSun;  // xyz the real sun, w 1 when clouds are bound
};
cbuffer DepthFlags : register(b13) { float4 Depth; }; // x 1 for reversed depth

Texture2D SkyTable : register(t0);
Texture2D Clouds : register(t1);
SamplerState Clamp : register(s0);

struct VSOut { float4 pos : SV_POSITION; float2 ndc : TEXCOORD0; };

VSOut VSMain(uint id : SV_VertexID)
{
    // Counter-clockwise on screen: drawn late without clouds, the sky finds the last pass's
    // back-culling state bound (the editor's or the map engine's, both front counter-clockwise).
    float2 uv = float2(id & 2, (id << 1) & 2);
    VSOut o;
    o.ndc = uv * float2(2, -2) + float2(-1, 1);
    // Just inside the far plane, whichever way depth runs, so the strict depth tests pass it
    // where nothing was drawn (drawn late, behind the map).
    float z = 0.999999;
    if (Depth.x > 0.5) z = 0.0000001;
    o.pos = float4(o.ndc, z, 1);
    return o;
}

float4 PSMain(VSOut i) : SV_Target
{
    float4 a = mul(float4(i.ndc, 0, 1), InvViewProj);
    float4 b = mul(float4(i.ndc, 1, 1), InvViewProj);
    float3 dir = normalize(b.xyz / b.w - a.xyz / a.w);
    if (Depth.x > 0.5) dir = -dir; // reversed depth: z 0 is the far plane
    float up = saturate(dir.z);
    float3 c = lerp(Horizon.rgb, Zenith.rgb, pow(up, 0.5));
    if (Disc.z > 0.5)
    {
        float2 flatDir = normalize(dir.xy + 1e-5), flatSun = normalize(TrueSun.xy + 1e-5);
        // The angle between them, as acos (to within 0.0001 radians): 0 toward the sun, 1 away.
        float cosine = clamp(dot(flatDir, flatSun), -1, 1);
        float ac = abs(cosine);
        float angle = pow(1 - ac, 0.5) * (1.5707288 + ac * (-0.2121144 + ac * (0.0742610 - 0.0187293 * ac)));
        if (cosine < 0) angle = 3.14159265 - angle;
        float u = angle / 3.14159265;
        // The baked sky is already balanced; towards night the palette gradient takes over.
        c = lerp(SkyTable.Sample(Clamp, float2(u, up * up)).rgb, c, Disc.w);
    }
    float grey = dot(c, float3(0.299, 0.587, 0.114));
    c = lerp(c, grey.xxx, Zenith.w);
    // Below the horizon the sky darkens toward the ground.
    c *= lerp(1, 0.35, saturate(-dir.z * 4));
    float s = dot(dir, normalize(SunDir.xyz));
    // A smoothstep over the disc's edge.
    float disc = saturate((s - (1 - SunDir.w * 0.0005 - 0.0002)) / 0.0002);
    disc = disc * disc * (3 - 2 * disc);
    // With the baked sky, the sun's own light is tinted by the air it comes through (Tint).
    c += (disc * Disc.x + pow(saturate(s), 64) * 0.25) * (1 - Disc.w) * lerp(1, Tint.rgb, Disc.z);
    if (TrueSun.w > 0.5)
    {
        float4 cl = Clouds.Sample(Clamp, float2(i.ndc.x * 0.5 + 0.5, 0.5 - i.ndc.y * 0.5));
        c = c * (1 - cl.a) + cl.rgb;
    }
    if (Disc.y <= 0.5) c = saturate(c);
    return float4(c, 1);
}
