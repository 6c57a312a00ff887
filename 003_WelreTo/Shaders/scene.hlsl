// The editor's scene pass: a mesh in its material's colour (or texture), lit by the sun and an
// ambient from above and below; the world and the pick id come per instance. PSPick writes the
// pick id and the depth instead. Everything is inlined: Wine's compiler takes no calls to the file's own functions.
cbuffer SceneVars : register(b0)
{
    row_major float4x4 ViewProj; // row_major spelled out: Wine's compiler ignores ShaderLoader's packing flag
    float4 Eye;        // w exposure
    float4 SunDir;     // xyz toward the sun
    float4 SunColour;
    float4 AmbUp;      // w the ambient boost
    float4 AmbDown;
    float4 Colour;     // the material's colour and alpha
    float4 Tint;       // rgb blended in by a
    float4 FaceFront;  // w 1: colour front and back faces (face orientation)
    float4 FaceBack;   // w the far plane's depth
    float4 Flags;      // x textured, y cutout, z clip boxes
};
// The clip boxes, lows in texels 0-15 and highs in 16-31: what is drawn inside one is cut away.
// Written out box by box: loops come out wrong from Wine's compiler.
Texture2D Clips : register(t1);
#define CLIP(k) if (k < Flags.z) { float4 lo = Clips.Load(int3(k, 0, 0)), hi = Clips.Load(int3(k + 16, 0, 0)); \
    if (i.wp.x >= lo.x && i.wp.y >= lo.y && i.wp.z >= lo.z && i.wp.x <= hi.x && i.wp.y <= hi.y && i.wp.z <= hi.z) kill = 1; }
#define CLIPS CLIP(0) CLIP(1) CLIP(2) CLIP(3) CLIP(4) CLIP(5) CLIP(6) CLIP(7) \
    CLIP(8) CLIP(9) CLIP(10) CLIP(11) CLIP(12) CLIP(13) CLIP(14) CLIP(15)

Texture2D Diffuse : register(t0);
SamplerState Wrap : register(s0);

struct VSIn
{
    float3 pos : POSITION; float3 n : NORMAL; float2 uv : TEXCOORD0;
    float4 w0 : WORLD0; float4 w1 : WORLD1; float4 w2 : WORLD2; float4 w3 : WORLD3;
    uint id : PICKID; // the instance's pick id (Wine's compiler has no SV_InstanceID)
};
struct VSOut
{
    float4 pos : SV_POSITION; float3 wp : TEXCOORD0; float3 n : TEXCOORD1; float2 uv : TEXCOORD2;
    nointerpolation uint id : TEXCOORD3;
};

VSOut VSMain(VSIn i)
{
    float4x4 world = float4x4(i.w0, i.w1, i.w2, i.w3);
    VSOut o;
    float4 wp = mul(float4(i.pos, 1), world);
    o.wp = wp.xyz;
    o.pos = mul(wp, ViewProj);
    o.n = mul(float4(i.n, 0), world).xyz;
    o.uv = i.uv;
    o.id = i.id;
    return o;
}

// Wine's compiler knows neither discard nor clip: a pixel inside a clip box (or a cutout's
// see-through texel) is sent to the far plane instead (FaceBack.w), which the strict depth test
// refuses. The depth is written once, at the end: written inside a branch it comes out wrong.
struct PSOut { float4 c : SV_Target; float depth : SV_Depth; };

PSOut PSMain(VSOut i)
{
    PSOut o;
    float kill = 0;
    if (Flags.z > 0.5) { CLIPS }
    float4 c = Colour;
    if (Flags.x > 0.5) c *= Diffuse.Sample(Wrap, i.uv);
    if (Flags.y > 0.5 && c.a < 0.5) kill = 1;
    c.rgb = lerp(c.rgb, Tint.rgb, Tint.a);
    // A face seen from behind has its normal turned away from the eye (no SV_IsFrontFace in Wine).
    float3 n = normalize(i.n);
    if (FaceFront.w > 0.5) c.rgb = FaceFront.rgb;
    if (dot(n, Eye.xyz - i.wp) < 0)
    {
        n = -n;
        if (FaceFront.w > 0.5) c.rgb = FaceBack.rgb;
    }
    float3 l = normalize(SunDir.xyz);
    float3 h = normalize(l + normalize(Eye.xyz - i.wp));
    float3 amb = lerp(AmbDown.rgb, AmbUp.rgb, n.z * 0.5 + 0.5) + AmbUp.w;
    float3 lit = c.rgb * (amb + SunColour.rgb * saturate(dot(n, l))) + SunColour.rgb * pow(saturate(dot(n, h)), 32) * 0.15;
    // The sun is brighter than 1: exposure rolls the light off toward white.
    o.c = float4(1 - pow(0.36788, lit * Eye.w), c.a); // 1 - e^-x, written with pow
    o.depth = lerp(i.pos.z, FaceBack.w, kill);
    return o;
}

struct PickOut { uint id : SV_Target0; float depth : SV_Target1; float z : SV_Depth; };

PickOut PSPick(VSOut i)
{
    PickOut o;
    float kill = 0;
    if (Flags.z > 0.5) { CLIPS }
    o.id = i.id;
    o.depth = i.pos.z;
    o.z = lerp(i.pos.z, FaceBack.w, kill);
    return o;
}
