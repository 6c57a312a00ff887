// The game's water over the scene copy (GameWaterRenderer): the surfaces of water.xml and the
// held-back water-shader parts, in world space through World, with waves when asked. The scene
// behind shows through, darkened with the water's thickness; the sky and the sun are reflected.
cbuffer WaterVars : register(b0)
{
    row_major float4x4 ViewProj;
    row_major float4x4 World;
    float4 Eye;       // xyz camera, w time in seconds
    float4 SunDir;    // xyz toward the sun, w disc size
    float4 SunColour; // rgb, w fog distance
    float4 Ambient;   // rgb sky ambient
    float4 Zenith;
    float4 Horizon;
    float4 Planes;    // x near, y far
    float4 Flags;     // x waves, y debug solid (1 red, 2 red without depth test), z fog, w 1 when the depth copy is bound
};
cbuffer DepthFlags : register(b13) { float4 Depth; }; // x 1 for reversed depth

Texture2DMS<float> SceneDepth : register(t0);
Texture2D SceneColour : register(t1);

struct VSOut { float4 pos : SV_POSITION; float3 world : TEXCOORD0; };

// Two crossing swells; returns the height and, in yz, its slope along x and y.
float3 Swell(float2 p)
{
    float t = Eye.w;
    float a = dot(p, float2(0.12, 0.05)) + t * 1.1, b = dot(p, float2(-0.04, 0.17)) + t * 1.4;
    return float3(0.12 * sin(a) + 0.07 * sin(b),
                  0.12 * cos(a) * 0.12 - 0.07 * cos(b) * 0.04,
                  0.12 * cos(a) * 0.05 + 0.07 * cos(b) * 0.17) * Flags.x;
}

VSOut VSMain(float3 p : POSITION)
{
    VSOut o;
    float3 w = mul(float4(p, 1), World).xyz;
    w.z += Swell(w.xy).x;
    o.world = w;
    o.pos = mul(float4(w, 1), ViewProj);
    return o;
}

// Distance along the view axis from a depth-buffer value.
float Linear(float z)
{
    if (Depth.x > 0.5) z = 1 - z;
    return Planes.x * Planes.y / max(Planes.y - z * (Planes.y - Planes.x), 1e-6);
}

float4 PSMain(VSOut i) : SV_Target
{
    if (Flags.y > 0.5) return float4(1, 0, 0, 1);
    float3 toEye = Eye.xyz - i.world;
    float dist = length(toEye);
    float3 v = toEye / dist;
    float3 s = Swell(i.world.xy);
    // Small ripples on top of the swell, from the water's clock.
    float2 r = float2(sin(i.world.x * 1.7 + Eye.w * 2.3), cos(i.world.y * 1.9 - Eye.w * 2.1)) * 0.03;
    float3 n = normalize(float3(-s.y - r.x, -s.z - r.y, 1));
    float3 refl = 2 * dot(v, n) * n - v;
    float3 sky = lerp(Horizon.rgb, Zenith.rgb, saturate(refl.z));
    float fresnel = 0.02 + 0.98 * pow(1 - saturate(dot(v, n)), 5);
    // What lies behind the surface, dimmed and tinted with the water's thickness there.
    int2 px = int2(i.pos.xy);
    float3 behind = SceneColour.Load(int3(px, 0)).rgb;
    float thick = 50;
    if (Flags.w > 0.5) thick = max(Linear(SceneDepth.Load(px, 0)) - Linear(i.pos.z), 0);
    float3 deep = float3(0.02, 0.09, 0.11) * (Ambient.rgb + 0.05);
    float3 through = exp(-thick * float3(0.45, 0.12, 0.09));
    float3 c = lerp(behind * through + deep * (1 - through), sky, fresnel);
    float3 sun = normalize(SunDir.xyz);
    c += SunColour.rgb * pow(saturate(dot(refl, sun)), 300) * 4 * saturate(sun.z * 4);
    if (Flags.z > 0.5) c = lerp(c, Horizon.rgb, saturate(dist / max(SunColour.w, 1)));
    return float4(c, 1);
}
