// The editor's scene pass: a mesh in its material's colour (or texture), lit by the sun and an
// ambient from above and below; the world comes per instance. PSPick writes the pick id and the
// depth instead. Everything is inlined: Wine's compiler takes no calls to the file's own functions.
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
    float4 FaceBack;
    float4 Flags;      // x textured, y cutout, z clip boxes, w pick base
    float4 ClipMin[16];
    float4 ClipMax[16];
};

Texture2D Diffuse : register(t0);
SamplerState Wrap : register(s0);

struct VSIn
{
    float3 pos : POSITION; float3 n : NORMAL; float2 uv : TEXCOORD0;
    float4 w0 : WORLD0; float4 w1 : WORLD1; float4 w2 : WORLD2; float4 w3 : WORLD3;
    uint inst : SV_InstanceID;
};
struct VSOut
{
    float4 pos : SV_POSITION; float3 wp : TEXCOORD0; float3 n : TEXCOORD1; float2 uv : TEXCOORD2;
    nointerpolation uint inst : TEXCOORD3;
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
    o.inst = i.inst;
    return o;
}

float4 PSMain(VSOut i, bool front : SV_IsFrontFace) : SV_Target
{
    for (int k = 0; k < (int)Flags.z; k++)
        if (all(i.wp >= ClipMin[k].xyz) && all(i.wp <= ClipMax[k].xyz)) discard;
    float4 c = Colour;
    if (Flags.x > 0.5) c *= Diffuse.Sample(Wrap, i.uv);
    if (Flags.y > 0.5 && c.a < 0.5) discard;
    c.rgb = lerp(c.rgb, Tint.rgb, Tint.a);
    if (FaceFront.w > 0.5) c.rgb = front ? FaceFront.rgb : FaceBack.rgb;
    float3 n = normalize(i.n);
    if (!front) n = -n;
    float3 l = normalize(SunDir.xyz);
    float3 h = normalize(l + normalize(Eye.xyz - i.wp));
    float3 amb = lerp(AmbDown.rgb, AmbUp.rgb, n.z * 0.5 + 0.5) + AmbUp.w;
    float3 lit = c.rgb * (amb + SunColour.rgb * saturate(dot(n, l))) + SunColour.rgb * pow(saturate(dot(n, h)), 32) * 0.15;
    return float4(lit * Eye.w, c.a);
}

struct PickOut { uint id : SV_Target0; float depth : SV_Target1; };

PickOut PSPick(VSOut i)
{
    for (int k = 0; k < (int)Flags.z; k++)
        if (all(i.wp >= ClipMin[k].xyz) && all(i.wp <= ClipMax[k].xyz)) discard;
    PickOut o;
    o.id = (uint)Flags.w + i.inst + 1;
    o.depth = i.pos.z;
    return o;
}
