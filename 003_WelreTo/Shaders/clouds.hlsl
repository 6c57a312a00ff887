// Volumetric clouds, raymarched through the weather's layer into a reduced target: colour is
// premultiplied, alpha is coverage. Positions are relative to the camera until offset by Eye.
cbuffer Constants : register(b0)
{
    float4x4 InverseViewProjection; // clip -> position relative to the camera
    float4 Eye;         // xyz camera
    float4 Layer;       // x base, y thickness, z coverage, w density
    float4 Look;        // x heaps, y underside darkening, z marching steps, w light steps
    float4 Wind;        // xyz drift, w 1 when the scene depth is bound
    float4 SunDir;
    float4 SunLight;
    float4 SkyLight;
    float4 GroundLight;
    float4 View;        // xy origin, zw size of the scene viewport in pixels
};

cbuffer DepthFlags : register(b13) { float4 Depth; }; // x 1 for reversed depth

Texture3D Shape : register(t0);
Texture2D WeatherMap : register(t1);
Texture2DMS<float> SceneDepth : register(t2);
SamplerState Wrap : register(s0);

struct VSOut { float4 pos : SV_POSITION; float2 ndc : TEXCOORD0; };

VSOut VS(uint id : SV_VertexID)
{
    // Counter-clockwise on screen: the front face of both the editor's and the map engine's
    // back-culling states, one of which is still bound when the clouds are drawn.
    float2 uv = float2(id & 2, (id << 1) & 2);
    VSOut o;
    o.ndc = uv * float2(2, -2) + float2(-1, 1);
    o.pos = float4(o.ndc, 0, 1);
    return o;
}

float3 Unproject(float2 ndc, float z)
{
    float4 p = mul(float4(ndc, z, 1), InverseViewProjection);
    return p.xyz / p.w;
}

float Density(float3 p)
{
    float h = saturate((p.z - Layer.x) / max(Layer.y, 1));
    float2 weather = WeatherMap.SampleLevel(Wrap, (p.xy + Wind.xy) / 40000, 0).rg;
    float2 noise = Shape.SampleLevel(Wrap, (p + Wind.xyz) / 4000, 0).rg;
    // Rounded bottoms and tops, taller where the weather map says so.
    float profile = saturate(h * 6) * saturate((weather.g * 0.6 + 0.4 - h) * 4);
    float cover = saturate(weather.r + Layer.z - 0.5);
    float d = saturate(noise.r * lerp(1, profile, Look.x) - (1 - cover));
    d = saturate(d - noise.g * 0.2 * (1 - h));
    return d * Layer.w;
}

float4 PS(VSOut i) : SV_Target
{
    float3 nearP = Unproject(i.ndc, 0), farP = Unproject(i.ndc, 1);
    float3 dir = normalize(farP - nearP);
    if (Depth.x > 0.5) dir = -dir; // reversed depth: z 0 is the far plane
    float bottom = Layer.x - Eye.z, top = Layer.x + Layer.y - Eye.z;
    if (abs(dir.z) < 1e-4) return 0;
    float ta = bottom / dir.z, tb = top / dir.z;
    float t0 = max(min(ta, tb), 0), t1 = max(ta, tb);
    t1 = min(t1, t0 + 30000);
    if (Wind.w > 0.5)
    {
        // The scene in front of the clouds hides them.
        float2 px = View.xy + (i.ndc * float2(0.5, -0.5) + 0.5) * View.zw;
        float depth = SceneDepth.Load(int2(px), 0);
        t1 = min(t1, length(Unproject(i.ndc, depth)));
    }
    if (t1 <= t0) return 0;

    int steps = max((int)Look.z, 1), lightSteps = max((int)Look.w, 1);
    float dt = (t1 - t0) / steps;
    float3 sun = normalize(SunDir.xyz);
    float transmit = 1;
    float3 colour = 0;
    [loop]
    for (int s = 0; s < steps && transmit > 0.01; s++)
    {
        float3 p = Eye.xyz + dir * (t0 + (s + 0.5) * dt);
        float d = Density(p);
        if (d <= 0) continue;
        float shade = 0;
        [loop]
        for (int l = 1; l <= lightSteps; l++)
            shade += Density(p + sun * (l * Layer.y / lightSteps * 0.5));
        float lightT = exp(-shade * Layer.y / lightSteps * 0.5);
        float h = saturate((p.z - Layer.x) / max(Layer.y, 1));
        float3 ambient = lerp(GroundLight.rgb, SkyLight.rgb, h) * lerp(1 - Look.y * 0.7, 1, h);
        float3 lit = SunLight.rgb * lightT + ambient;
        float a = 1 - exp(-d * dt);
        colour += transmit * a * lit;
        transmit *= 1 - a;
    }
    return float4(colour, 1 - transmit);
}
