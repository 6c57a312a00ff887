// The night lamps (LampLightRenderer), added onto the HDR scene: PSLight lights the surfaces
// within each lamp's reach and cone, read back from the scene's depth and colour copies (the
// colour over the scene's ambient stands for the surface's own colour); PSCorona is the lamp's
// glow, hidden where the scene stands in front of it. One camera-facing quad (six vertices) per lamp.
cbuffer LampVars : register(b0)
{
    row_major float4x4 ViewProj;
    row_major float4x4 InvViewProj;
    float4 Eye;     // xyz camera, w gain
    float4 Right;   // xyz camera right
    float4 Up;      // xyz camera up
    float4 Ambient; // rgb the scene's ambient, w its luminance
    float4 View;    // xy viewport origin, zw size in pixels
};

Texture2D SceneColour : register(t0);
Texture2DMS<float> SceneDepth : register(t1);

struct VSIn
{
    float4 lamp : LAMP0;   // xyz position, w reach (0: glow only)
    float4 col : LAMP1;    // rgb colour, w corona
    float4 cone : LAMP2;   // xyz direction, w cosine of the outer cone (below -1.5: no cone)
    float4 inner : LAMP3;  // x cosine of the inner cone
    uint vid : SV_VertexID;
};
struct VSOut
{
    float4 pos : SV_POSITION; float2 uv : TEXCOORD0;
    nointerpolation float4 lamp : TEXCOORD1; nointerpolation float4 col : TEXCOORD2;
    nointerpolation float4 cone : TEXCOORD3; nointerpolation float4 inner : TEXCOORD4;
};

VSOut Quad(VSIn i, float3 centre, float size)
{
    // The corners of two triangles: (-1,-1) (1,-1) (1,1), (-1,-1) (1,1) (-1,1).
    float2 c = float2(-1, -1);
    if (i.vid == 1 || i.vid == 2 || i.vid == 4) c.x = 1;
    if (i.vid == 2 || i.vid == 4 || i.vid == 5) c.y = 1;
    VSOut o;
    o.pos = mul(float4(centre + (Right.xyz * c.x + Up.xyz * c.y) * size, 1), ViewProj);
    o.uv = c; o.lamp = i.lamp; o.col = i.col; o.cone = i.cone; o.inner = i.inner;
    return o;
}

VSOut VSLight(VSIn i)
{
    VSOut o = Quad(i, i.lamp.xyz, i.lamp.w * 1.5);
    // With the eye inside the lamp's reach the quad would be clipped: cover the whole view instead.
    float2 c = o.uv;
    if (length(i.lamp.xyz - Eye.xyz) < i.lamp.w * 1.5 + 2) o.pos = float4(c, 0.5, 1);
    // A lamp without a reach only glows: its quad is put off screen.
    if (i.lamp.w <= 0) o.pos = float4(-4, -4, 0.5, 1);
    return o;
}

// The scene's point under a pixel of the target.
float3 ScenePoint(float2 px, out float depth)
{
    depth = SceneDepth.Load(int2(px), 0);
    float2 ndc = (px - View.xy) / View.zw * float2(2, -2) + float2(-1, 1);
    float4 p = mul(float4(ndc, depth, 1), InvViewProj);
    return p.xyz / p.w;
}

float4 PSLight(VSOut i) : SV_Target
{
    float depth;
    float3 p = ScenePoint(i.pos.xy, depth);
    float3 toLamp = i.lamp.xyz - p;
    float d2 = dot(toLamp, toLamp), r2 = i.lamp.w * i.lamp.w;
    float3 n = normalize(cross(ddx(p), ddy(p)));
    if (dot(n, Eye.xyz - p) < 0) n = -n;
    if (d2 >= r2) return 0;
    float3 l = toLamp / max(sqrt(d2), 0.0001);
    float window = 1 - d2 / r2;
    float strength = window * window * 3 / (1 + d2 * 0.02) * saturate(dot(n, l));
    if (i.cone.w > -1.5) strength *= smoothstep(i.cone.w, i.inner.x, dot(-l, i.cone.xyz));
    float3 albedo = SceneColour.Load(int3(i.pos.xy, 0)).rgb / max(Ambient.w, 0.03);
    return float4(albedo * i.col.rgb * strength * Eye.w, 0);
}

VSOut VSCorona(VSIn i)
{
    float3 rel = i.lamp.xyz - Eye.xyz;
    float dist = length(rel);
    // Pulled a little toward the eye, so the lamp's own model does not hide its glow.
    return Quad(i, i.lamp.xyz - rel / max(dist, 0.001) * min(1.2, dist * 0.3), 0.22 + dist * 0.0022);
}

float4 PSCorona(VSOut i) : SV_Target
{
    float depth;
    float3 p = ScenePoint(i.pos.xy, depth);
    float lampDist = length(i.lamp.xyz - Eye.xyz);
    if (length(p - Eye.xyz) < lampDist - 1.5) return 0;
    float r2 = dot(i.uv, i.uv);
    float glow = exp(-r2 * 7) + 0.35 * exp(-r2 * 30);
    return float4(i.col.rgb * i.col.w * glow * Eye.w, 0);
}
