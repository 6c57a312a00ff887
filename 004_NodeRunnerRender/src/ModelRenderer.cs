/*
 * Turns loaded model data into GPU buffers and draws them with Direct3D 11 in three kinds of pass:
 * sun shadow images, lit colour, and object numbers for picking. One embedded HLSL source is
 * compiled once per entry point in the constructor, and the C# constant structs mirror its
 * cbuffers. Uploading runs in two steps, Prepare then Finish, or both at once through Upload. Each
 * pass must be opened with BeginShadow, Begin or BeginPick before its draw calls. Those calls bind
 * the constant buffers and clear the cached pixel shader, rasterizer and texture. The draw calls
 * then rewrite the frame constants only when the camera matrix changes, and upload object
 * constants only when a setter has marked them dirty.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MapFlags = Vortice.Direct3D11.MapFlags;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;

namespace NodeRunner.Render;

/// <summary>Draws meshes in world space lit by the sun, a fill and a rim light, with shadows and fog. Shaders are
/// compiled from source at creation time.</summary>
public sealed class ModelRenderer : IDisposable
{
    /// <summary>Translucent meshes drawn with the standard depth route are nudged towards the camera, so they show over
    /// the surface they lie on.</summary>
    public static bool DecalOffset { get; set; } = true;

    /// <summary>
    /// Entry points compiled by the constructor: vertex shaders VS, VSSkinned and VSShadow, and
    /// every PS function used as a pixel shader. Registers are b0 frame, b1 shadows, b2 object and
    /// b3 bones, with textures t0 to t8. The FrameConstants, ObjectConstants and ShadowConstants
    /// structs must keep the field order and 16-byte rows of these cbuffers. As an example of
    /// SunShadow, with splits of 10, 30 and 80 m, a point 20 m ahead uses slice 1. Shadows start
    /// fading in at 68 m (80 − 0.15 × 80) and are gone at 80 m.
    /// </summary>
    private const string ShaderSource = """

// Same for every object of a pass.
cbuffer Frame : register(b0)
{
    float4x4 ViewProjection;
    float4 LightDirection;
    float4 SunColor;
    float4 SkyAmbient;
    float4 GroundAmbient;
    float4 FogColor;   // a: 1 = fog on.
    float4 CameraFog;  // xyz: camera position, w: distance at which the fog hides everything.
    float4 FillDirection;
    float4 FillColor;
    float4 RimDirection;
    float4 RimColor;
    float4 ClassicLight;  // First trilogy pre-lit surfaces: xyz = ambient light added, w = night colours blend (0 day).
    float4 ClassicShade;  // x: how much the sun shadows darken them.
    float4 Output;        // x = 1: linear colours of an HDR image (textures and vertex colours made linear), y: brightness
                          // of the light given off by lit windows and lamps there.
    float4 SkyTop;        // Colour of the sky overhead (mirrored by shiny surfaces).
    float4 FogSun;        // Fog colour added towards the sun (sky worked out from the air), along SkySun.
    float4 SkySun;        // xyz: direction of the sun (even below the horizon).
    float4 Weather;       // x: how wet the surfaces are (rain, 0 to 1), y: how much snow lies on them, z: time (s).
};
cbuffer Object : register(b2)
{
    float4x4 World;
    float4 Tint;
    uint4 PickId;      // x: number of the object, for picking.
    float4 Emission;   // x: how much the mesh gives off its own light (0 = only lit by the sun).
                       // y = 1: the vertex colour is light worked out in advance (GTA IV), darkening nooks.
                       // y = 2: the vertex colour is the whole light (first trilogy pre-lit), the second vertex
                       //        colour the same at night.
                       // z = 1: darkening decal, the texture brightness is how dark (GTA IV gta_decal_dirt).
                       // w = 1: a character (ped shaders).
    float4 Terrain;    // Ground layers: x = 1 to blend with the mask texture, y = 1 for the mask only.
                       // z = 1: the colour is the vertex colour (no texture).
    float4 Surface;    // x = 1 with a normal map (NormalTexture), y with a specular map (SpecularTexture): 1 for a
                       // character, 2 for anything else (also mirrors the sky), z: how bright its highlights are, w: how
                       // tight.
};
Texture2D ColorTexture : register(t0);
Texture2D Layer1 : register(t1);
Texture2D Layer2 : register(t2);
Texture2D Layer3 : register(t3);
Texture2D BlendMask : register(t4);
Texture2D NormalTexture : register(t6);
Texture2D SpecularTexture : register(t7);
Texture2D Palette : register(t8);
SamplerState ColorSampler : register(s0);

// Sun shadows (see ShadowMaps): one depth image per slice of the view, seen from the sun.
cbuffer Shadows : register(b1)
{
    float4x4 ShadowMatrix[3];
    float4 ShadowSplits;   // xyz: far end of each slice (m along the view direction), w: 1 = shadows on.
    float4 ShadowTexels;   // xyz: size of a texel of each slice (m), w: 1 / image size.
    float4 ShadowForward;  // xyz: view direction of the camera.
};
Texture2DArray<float> ShadowMap : register(t5);
SamplerComparisonState ShadowSampler : register(s1);
struct VS_INPUT
{
    float3 pos : POSITION; float3 normal : NORMAL; float2 uv : TEXCOORD0; float4 color : COLOR0;
    float4 weights : COLOR1; float2 maskUv : TEXCOORD1;
};
struct PS_INPUT
{
    float4 pos : SV_POSITION; float3 normal : NORMAL; float2 uv : TEXCOORD0; float4 color : COLOR0; float3 world : TEXCOORD1;
    float4 weights : COLOR1; float2 maskUv : TEXCOORD2; float3 palette : COLOR2;
};

PS_INPUT VS(VS_INPUT input)
{
    PS_INPUT output;
    float4 world = mul(World, float4(input.pos, 1.0f));
    output.pos = mul(ViewProjection, world);
    output.world = world.xyz;
    output.normal = mul((float3x3)World, input.normal);
    output.uv = input.uv;
    output.color = input.color;
    output.weights = input.weights;
    output.maskUv = input.maskUv;
    // Terrain.w = 2: tint palette (_tnt shaders), the column picked by the vertex colour's blue. Read per vertex: the
    // columns between two vertices may hold unrelated colours.
    output.palette = Terrain.w > 1.5f ? Palette.Load(int3(min(input.color.b * 255.0f + 0.5f, 255.0f), 0, 0)).rgb : 1.0f;
    return output;
}

// Models bent by a skeleton: each bone's matrix (default pose -> animated), as 3 rows giving x, y and z.
cbuffer Bones : register(b3)
{
    float4 BoneRows[765];
};
struct VS_SKIN_INPUT
{
    float3 pos : POSITION; float3 normal : NORMAL; float2 uv : TEXCOORD0; float4 color : COLOR0;
    float4 weights : COLOR1; float2 maskUv : TEXCOORD1;
    uint4 bones : BLENDINDICES; float4 boneWeights : BLENDWEIGHT;
};

PS_INPUT VSSkinned(VS_SKIN_INPUT input)
{
    VS_INPUT v;
    v.pos = input.pos; v.normal = input.normal; v.uv = input.uv; v.color = input.color;
    v.weights = input.weights; v.maskUv = input.maskUv;
    // No weight: a mesh that follows no bone stays as it is.
    if (dot(input.boneWeights, 1.0f) > 0.001f)
    {
        float4 p = float4(input.pos, 1.0f);
        float3 pos = 0.0f, normal = 0.0f;
        [unroll] for (int k = 0; k < 4; k++)
        {
            uint b = min(input.bones[k], 254u) * 3u;
            float w = input.boneWeights[k];
            pos += w * float3(dot(BoneRows[b], p), dot(BoneRows[b + 1], p), dot(BoneRows[b + 2], p));
            normal += w * float3(dot(BoneRows[b].xyz, input.normal), dot(BoneRows[b + 1].xyz, input.normal),
                dot(BoneRows[b + 2].xyz, input.normal));
        }
        v.pos = pos;
        v.normal = normal;
    }
    return VS(v);
}

// 1 in the sun, 0 in the shade of something closer to the sun; 1 beyond the shadow distance (faded in).
float SunShadow(float3 world, float3 n)
{
    float depth = dot(world - CameraFog.xyz, ShadowForward.xyz);
    if (ShadowSplits.w < 0.5f || depth >= ShadowSplits.z)
        return 1.0f;
    int c = depth < ShadowSplits.x ? 0 : depth < ShadowSplits.y ? 1 : 2;
    float texel = c == 0 ? ShadowTexels.x : c == 1 ? ShadowTexels.y : ShadowTexels.z;

    // Moved off the surface along its normal (and towards the sun), so it doesn't shade itself.
    float4 p = mul(ShadowMatrix[c], float4(world + n * (1.5f * texel), 1.0f));
    float2 uv = p.xy * float2(0.5f, -0.5f) + 0.5f;
    float reference = p.z - 1.5f * ShadowTexels.w;

    // 3 x 3 filtered samples: soft edges.
    float lit = 0.0f;
    [unroll] for (int y = -1; y <= 1; y++)
        [unroll] for (int x = -1; x <= 1; x++)
            lit += ShadowMap.SampleCmpLevelZero(ShadowSampler, float3(uv + float2(x, y) * ShadowTexels.w, c), reference);
    lit /= 9.0f;

    float fade = saturate((ShadowSplits.z - depth) / (0.15f * ShadowSplits.z));
    return lerp(1.0f, lit, fade);
}

float3 ToLinear(float3 c)
{
    return pow(abs(c), 2.2f);
}

// Colour of the fog in front of world: brighter in the direction of the sun when the sky is worked out from the air.
float3 FogTowards(float3 world)
{
    float2 view = world.xy - CameraFog.xy;
    float2 sun = SkySun.xy;
    if (dot(FogSun.rgb, 1.0f) <= 0.0f || dot(view, view) < 1e-4f || dot(sun, sun) < 1e-6f)
        return FogColor.rgb;
    float toward = saturate(dot(normalize(view), normalize(sun)));
    toward *= toward;
    return FogColor.rgb + FogSun.rgb * (toward * toward * toward * toward);
}

// Set by Shade for the second image of the solid pass (ambient occlusion): the normal of the surface, and the share of
// its light coming from the surroundings (the part the occlusion darkens).
static float3 ShadedNormal = float3(0.0f, 0.0f, 1.0f);
static float AmbientShare = 1.0f;
static float3 SurfaceColor = 0.0f; // Its colour without the light (lit by NightLights).
static float WetMirror = 1.0f;     // How much a wet surface mirrors the sky (little for leaves and grass).
static float WetReflect = 0.0f;    // How much it mirrors what is around (the reflections drawn over it, SceneImage).

// The normal bent by a normal map (x and y in red and green, z rebuilt), along directions worked out from how the
// position and the texture coordinates change from pixel to pixel: no tangents needed in the vertices.
float3 Relief(float3 n, float3 world, float2 uv)
{
    float2 xy = NormalTexture.Sample(ColorSampler, uv).rg * 2.0f - 1.0f;
    float3 bump = float3(xy, sqrt(saturate(1.0f - dot(xy, xy))));
    float3 dp1 = ddx(world), dp2 = ddy(world);
    float2 duv1 = ddx(uv), duv2 = ddy(uv);
    float3 dp2perp = cross(dp2, n), dp1perp = cross(n, dp1);
    float3 t = dp2perp * duv1.x + dp1perp * duv2.x;
    float3 b = dp2perp * duv1.y + dp1perp * duv2.y;
    float scale = rsqrt(max(max(dot(t, t), dot(b, b)), 1e-20f));
    return normalize(t * scale * bump.x - b * scale * bump.y + n * bump.z);
}

// Colour of the sky seen along a mirrored direction (the ground below the horizon).
float3 MirroredSky(float3 mirrored)
{
    return mirrored.z >= 0.0f ? lerp(FogColor.rgb, SkyTop.rgb, saturate(mirrored.z * 1.6f))
        : lerp(FogColor.rgb, GroundAmbient.rgb * 0.5f, saturate(-mirrored.z * 4.0f));
}

float Hash(float2 p)
{
    float3 p3 = frac(p.xyx * 0.1031f);
    p3 += dot(p3, p3.yzx + 33.33f);
    return frac((p3.x + p3.y) * p3.z);
}

float ValueNoise(float2 p)
{
    float2 i = floor(p), f = frac(p);
    f = f * f * (3.0f - 2.0f * f);
    return lerp(lerp(Hash(i), Hash(i + float2(1, 0)), f.x), lerp(Hash(i + float2(0, 1)), Hash(i + 1.0f), f.x), f.y);
}

// Rings spreading from raindrops on a puddle (one cell = 1 in p, a drop now and then in each cell, two grids shifted
// so the rings overlap): the slope of the water along x and y.
float2 Ripples(float2 p, float time)
{
    float2 slope = 0.0f;
    [unroll] for (int layer = 0; layer < 2; layer++)
    {
        float2 q = p + layer * float2(0.5f, 0.37f);
        float2 cell = floor(q);
        float2 d = q - cell - (0.3f + 0.4f * float2(Hash(cell + layer * 17.0f), Hash(cell.yx + 31.0f + layer * 5.0f)));
        float age = frac(time * 0.9f + Hash(cell * 1.7f + layer * 3.1f));
        float r = length(d);
        float ring = r - age * 0.3f;
        float strength = saturate(1.0f - abs(ring) / 0.06f) * (1.0f - age);
        slope += (r > 1e-4f ? d / r : 0.0f) * (sin(ring * 90.0f) * strength);
    }
    return slope;
}

// Snow (0 to 1) lying on what faces the sky: flat ground and tops covered, slopes partly with a ragged edge, none on
// walls; characters hardly. Snow fills the small relief (the geometric normal decides more than the normal map).
float SnowCover(float3 world, float3 geometric, float3 n)
{
    float up = lerp(geometric.z, n.z, 0.3f);
    float ragged = ValueNoise(world.xy * 0.12f) * 0.6f + ValueNoise(world.xy * 0.9f) * 0.4f;
    float snow = saturate((up - 0.5f + 0.4f * (ragged - 0.5f)) * 5.0f) * Weather.y;
    return Emission.w > 0.5f ? snow * 0.25f : snow;
}

// Lit colour; alpha straight from the colour.
float4 Shade(PS_INPUT input, float4 color)
{
    float3 n = input.normal;
    float len = length(n);
    n = len > 0.0001f ? n / len : float3(0, 0, 1);
    float3 geometric = n;
    if (Surface.x > 0.5f)
        n = Relief(n, input.world, input.uv);
    float snow = Weather.y > 0.0f ? SnowCover(input.world, geometric, n) : 0.0f;
    n = normalize(lerp(n, geometric, snow));
    float sun = saturate(dot(n, LightDirection.xyz));
    if (sun > 0.0f)
        sun *= SunShadow(input.world, n);
    if (Emission.y > 1.5f)
    {
        // First trilogy: the game lights its buildings only with their pre-lit colours (day and night sets in San
        // Andreas) plus the ambient light of the hour; the sun only darkens what is in a shadow, a little.
        float3 prelit = lerp(input.color.rgb, input.weights.rgb, ClassicLight.w) + ClassicLight.rgb;
        float shade = 1.0f - ClassicShade.x * (1.0f - saturate(sun * 4.0f));
        float3 classic = color.rgb * Tint.rgb * min(prelit, 1.0f) * shade;
        if (Output.x > 0.5f)
            classic = ToLinear(classic) * 2.0f;
        ShadedNormal = n;
        if (Weather.x > 0.0f)
        {
            // Rain: the same water film as on the other maps (darker, mirroring the sky, puddles on flat ground).
            float wet = Weather.x * lerp(0.3f, 1.0f, saturate(geometric.z * 1.5f));
            float puddle = 0.0f;
            if (geometric.z > 0.96f)
            {
                float hollow = ValueNoise(input.world.xy * 0.22f) * 0.7f + ValueNoise(input.world.xy * 0.9f) * 0.3f;
                puddle = smoothstep(0.56f, 0.61f, hollow) * saturate((geometric.z - 0.96f) * 50.0f) * Weather.x * WetMirror;
            }
            classic *= (1.0f - (Output.x > 0.5f ? 0.6f : 0.35f) * wet) * (1.0f - 0.45f * puddle);
            float3 toCamera = normalize(CameraFog.xyz - input.world);
            float3 w = normalize(lerp(n, geometric, wet));
            if (puddle > 0.0f)
            {
                float near = saturate(1.0f - length(input.world - CameraFog.xyz) / 25.0f);
                float2 slope = Ripples(input.world.xy / 0.4f, Weather.z) * (0.35f * near * Weather.x);
                w = normalize(lerp(w, normalize(float3(-slope, 1.0f)), puddle));
            }
            float front = dot(w, toCamera);
            wet *= saturate(front * 8.0f) * WetMirror;
            float facing = 1.0f - saturate(front);
            float fresnel = lerp(0.03f, 0.06f, puddle) + 0.9f * facing * facing * facing * facing * facing;
            WetReflect = fresnel * lerp(wet * 0.8f, 1.0f, puddle);
            classic = lerp(classic, MirroredSky(reflect(-toCamera, w)), WetReflect);
            ShadedNormal = w;
        }
        AmbientShare = 1.0f;
        SurfaceColor = Output.x > 0.5f ? ToLinear(color.rgb * Tint.rgb) : color.rgb * Tint.rgb;
        float far = length(input.world - CameraFog.xyz);
        float haze = FogColor.a * saturate((far - 0.25f * CameraFog.w) / (0.75f * CameraFog.w));
        haze = haze * haze * (3.0f - 2.0f * haze);
        if (Output.x > 0.5f)
            haze = pow(haze, 1.5f); // Blended in linear colours, the haze would look thicker.
        return float4(lerp(classic, FogTowards(input.world), haze), color.a);
    }
    if (Output.x > 0.5f)
        color.rgb = ToLinear(color.rgb);
    color.rgb = lerp(color.rgb, Output.x > 0.5f ? float3(0.72f, 0.75f, 0.8f) : float3(0.88f, 0.9f, 0.93f), snow);
    float sky = 0.5f + 0.5f * n.z;
    float3 ambient = lerp(GroundAmbient.rgb, SkyAmbient.rgb, sky);
    if (Emission.y > 0.5f)
    {
        // About 0.5 in the open: doubled, so only nooks and the ground under objects get darker. The sun is
        // partly shaded too (beyond the shadow distance, this is the only shade left).
        float baked = saturate(dot(input.color.rgb, float3(0.667f, 0.667f, 0.667f)));
        ambient *= baked;
        sun *= 0.5f + 0.5f * baked;
    }
    // Characters: the red of the vertex colour is how much of the surroundings' light reaches the vertex (nooks under
    // the hair, the collar, between the fingers).
    if (Emission.w > 0.5f)
        ambient *= input.color.r;
    float3 light = ambient + SunColor.rgb * sun + FillColor.rgb * saturate(dot(n, FillDirection.xyz));
    // Rim light: only on the edges seen side-on.
    float3 toCamera = normalize(CameraFog.xyz - input.world);
    float edge = 1.0f - saturate(abs(dot(n, toCamera)));
    light += RimColor.rgb * saturate(dot(n, RimDirection.xyz)) * edge * edge;
    ShadedNormal = n;
    AmbientShare = dot(ambient, 1.0f) / max(dot(light, 1.0f), 0.0001f);
    // Rain: water soaks into what faces the sky (darker) and lies on it (mirrors the sky), most on flat ground, a
    // little on walls it runs down.
    float wet = Weather.x * lerp(0.3f, 1.0f, saturate(geometric.z * 1.5f));
    if (Emission.w > 0.5f)
        wet *= 0.4f;
    // Puddles in the hollows of flat ground (patches of a few metres), darker still.
    float puddle = 0.0f;
    if (Weather.x > 0.0f && Emission.w < 0.5f && geometric.z > 0.96f)
    {
        float hollow = ValueNoise(input.world.xy * 0.22f) * 0.7f + ValueNoise(input.world.xy * 0.9f) * 0.3f;
        puddle = smoothstep(0.56f, 0.61f, hollow) * saturate((geometric.z - 0.96f) * 50.0f) * Weather.x * WetMirror;
    }
    color.rgb *= (1.0f - (Output.x > 0.5f ? 0.6f : 0.35f) * wet) * (1.0f - 0.45f * puddle);
    SurfaceColor = color.rgb * Tint.rgb;
    // Own light: at least the texture colour, brighter than the surroundings at night.
    float3 lit = color.rgb * Tint.rgb * max(light, Emission.x * (Output.x > 0.5f ? Output.y : 1.4f));
    // Characters' shine: highlights of the key light, as bright as the red of the specular map (squared) says, as
    // tight as its alpha says.
    if (Surface.y > 0.5f)
    {
        float4 s = SpecularTexture.Sample(ColorSampler, input.uv);
        if (sun > 0.0f)
        {
            float3 halfway = normalize(LightDirection.xyz + toCamera);
            float power = clamp(s.a * Surface.w, 8.0f, 512.0f);
            float highlight = pow(saturate(dot(n, halfway)), power) * 0.3f;
            lit += SunColor.rgb * (s.r * s.r * Surface.z * highlight * sun);
        }
        // Other surfaces mirror the sky, more when seen side-on (Fresnel), as much as their shine; less in nooks and
        // indoors (where the light around is darker than the sky's).
        if (Surface.y > 1.5f)
        {
            float facing = 1.0f - saturate(dot(n, toCamera));
            float fresnel = 0.04f + 0.96f * facing * facing * facing * facing * facing;
            float open = saturate(dot(ambient, 1.0f) / max(dot(lerp(GroundAmbient.rgb, SkyAmbient.rgb, sky), 1.0f), 0.0001f));
            lit += MirroredSky(reflect(-toCamera, n)) * (fresnel * s.r * saturate(Surface.z) * 0.45f * open);
        }
    }
    if (wet > 0.0f)
    {
        // The water film fills the relief: smoother than the surface under it. Less in nooks and indoors.
        float3 w = normalize(lerp(n, geometric, wet));
        float crests = 0.0f;
        if (puddle > 0.0f)
        {
            // A puddle is flat, stirred by the rings of the drops (seen only up close), their crests catching the light.
            float near = saturate(1.0f - length(input.world - CameraFog.xyz) / 25.0f);
            float2 slope = Ripples(input.world.xy / 0.4f, Weather.z) * (0.35f * near * Weather.x);
            w = normalize(lerp(w, normalize(float3(-slope, 1.0f)), puddle));
            crests = saturate(length(slope) * 2.0f) * puddle;
        }
        // Sheets seen from behind (grass, leaves) are not mirrors.
        float front = dot(w, toCamera);
        wet *= saturate(front * 8.0f) * WetMirror;
        float facing = 1.0f - saturate(front);
        float fresnel = lerp(0.03f, 0.06f, puddle) + 0.9f * facing * facing * facing * facing * facing;
        float open = Emission.y > 0.5f ? saturate(dot(input.color.rgb, 0.667f)) : 1.0f;
        WetReflect = fresnel * lerp(wet * 0.8f, 1.0f, puddle) * open;
        lit = lerp(lit, MirroredSky(reflect(-toCamera, w)), WetReflect);
        ShadedNormal = w;
        lit += SkyTop.rgb * (crests * 0.25f * open);
    }

    // Distance fog, thicker towards the horizon colour; none on the first quarter of the distance.
    float distance = length(input.world - CameraFog.xyz);
    float fog = FogColor.a * saturate((distance - 0.25f * CameraFog.w) / (0.75f * CameraFog.w));
    fog = fog * fog * (3.0f - 2.0f * fog);
    if (Output.x > 0.5f)
        fog = pow(fog, 1.5f); // Blended in linear colours, the haze would look thicker.
    return float4(lerp(lit, FogTowards(input.world), fog), color.a);
}

float4 Shade(PS_INPUT input)
{
    float4 color = ColorTexture.Sample(ColorSampler, input.uv);
    if (Terrain.z > 0.5f)
        color.rgb *= input.color.rgb;
    if (Terrain.w > 1.5f)
        color.rgb *= input.palette;
    else if (Terrain.w > 0.5f)
        color.rgb *= Layer1.Sample(ColorSampler, input.maskUv).rgb;
    return Shade(input, color);
}

// Solid: the texture alpha may be something else than transparency (e.g. a tint mask), ignore it.
// Characters' two-sided parts (hair, cloth) are lit on the side seen, as single sheets (their files hold each sheet
// twice, back to back, with the winding not telling which side is which).
void FaceCamera(inout PS_INPUT input)
{
    if (Emission.w > 0.5f && dot(input.normal, CameraFog.xyz - input.world) < 0.0f)
        input.normal = -input.normal;
}

float4 PSOpaque(PS_INPUT input) : SV_Target
{
    return float4(Shade(input).rgb, 1.0f);
}

// Ground: four layers blended by weights from the second vertex colour and / or the mask texture
// (blue: layer 0 to 1 and 2 to 3, green: layers 0-1 to 2-3). The first vertex colour's alpha chooses
// between the mask (0) and the vertex colour (1).
float4 PSTerrain(PS_INPUT input) : SV_Target
{
    float4 w = input.weights;
    if (Terrain.x > 0.5f)
    {
        float4 m = BlendMask.Sample(ColorSampler, input.maskUv);
        w = Terrain.y > 0.5f ? m : lerp(m, w, input.color.a);
    }
    float4 c0 = ColorTexture.Sample(ColorSampler, input.uv);
    float4 c1 = Layer1.Sample(ColorSampler, input.uv);
    float4 c2 = Layer2.Sample(ColorSampler, input.uv);
    float4 c3 = Layer3.Sample(ColorSampler, input.uv);
    // Terrain.z: each layer laid over the previous ones by its own weight (x, y, z), as GTA IV does.
    float4 color = Terrain.z > 0.5f ? lerp(lerp(lerp(c0, c1, w.x), c2, w.y), c3, w.z)
        : lerp(lerp(c0, c1, w.b), lerp(c2, c3, w.b), w.g);
    if (Terrain.w > 1.5f)
        color.rgb *= input.palette;
    return float4(Shade(input, color).rgb, 1.0f);
}

float4 PSCutout(PS_INPUT input) : SV_Target
{
    FaceCamera(input);
    WetMirror = 0.1f;
    float4 color = Shade(input);
    clip(color.a - 0.33f);
    return float4(color.rgb, 1.0f);
}

// The vertex alpha fades decals in and out (e.g. grime fading towards the top of a wall).
float4 PSTranslucent(PS_INPUT input) : SV_Target
{
    FaceCamera(input);
    if (Emission.z > 0.5f)
    {
        float darkness = dot(ColorTexture.Sample(ColorSampler, input.uv).rgb, float3(0.299f, 0.587f, 0.114f)) * input.color.a;
        clip(darkness - 0.01f);
        return float4(0.0f, 0.0f, 0.0f, darkness);
    }
    float4 color = Shade(input);
    color.a *= input.color.a;
    clip(color.a - 0.01f);
    return color;
}

// Solid passes also giving the images of the effects drawn over them (SceneImage.Bind): the normal (0 to 1) and the
// share of the light coming from the surroundings (ambient occlusion), the surface's colour (night lights).
struct PS_TWO { float4 color : SV_Target0; float4 normal : SV_Target1; float4 albedo : SV_Target2; };
PS_TWO WithNormal(float4 color)
{
    PS_TWO output;
    output.color = color;
    output.normal = float4(ShadedNormal * 0.5f + 0.5f, saturate(AmbientShare));
    output.albedo = float4(SurfaceColor, WetReflect);
    return output;
}

PS_TWO PSOpaqueNormal(PS_INPUT input)
{
    return WithNormal(PSOpaque(input));
}

PS_TWO PSTerrainNormal(PS_INPUT input)
{
    return WithNormal(PSTerrain(input));
}

PS_TWO PSCutoutNormal(PS_INPUT input)
{
    return WithNormal(PSCutout(input));
}

// Shadow images: depth only, with the holes of foliage and fences. Only the position and the texture coordinates of
// the vertices are read.
struct PS_SHADOW { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };
PS_SHADOW VSShadow(float3 pos : POSITION, float2 uv : TEXCOORD0)
{
    PS_SHADOW output;
    output.pos = mul(ViewProjection, mul(World, float4(pos, 1.0f)));
    output.uv = uv;
    return output;
}

void PSShadowCutout(PS_SHADOW input)
{
    clip(ColorTexture.Sample(ColorSampler, input.uv).a - 0.33f);
}

void PSShadowSkinnedCutout(PS_INPUT input)
{
    clip(ColorTexture.Sample(ColorSampler, input.uv).a - 0.33f);
}

// Picking: the object's number instead of its colour, with the same holes as on screen.
uint PSPickOpaque(PS_INPUT input) : SV_Target
{
    return PickId.x;
}

uint PSPickCutout(PS_INPUT input) : SV_Target
{
    clip(ColorTexture.Sample(ColorSampler, input.uv).a - 0.33f);
    return PickId.x;
}

uint PSPickTranslucent(PS_INPUT input) : SV_Target
{
    clip(ColorTexture.Sample(ColorSampler, input.uv).a * input.color.a - 0.1f);
    return PickId.x;
}
""";

    /// <summary>
    /// Kept after construction so MipBias and Anisotropy can build a replacement sampler.
    /// </summary>
    private readonly ID3D11Device _device;
    /// <summary>
    /// Every bind and draw goes through this one context. The cached "bound" fields below only
    /// mirror what this class itself last set on it.
    /// </summary>
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VertexShader _vertexShader;
    /// <summary>
    /// Pixel shaders for the colour passes. Draw picks the terrain variant only for opaque parts
    /// with layers, and picks by blend mode otherwise.
    /// </summary>
    private readonly ID3D11PixelShader _opaquePixelShader;
    private readonly ID3D11PixelShader _terrainPixelShader;
    /// <summary>
    /// The Normal variants write three render targets through WithNormal: colour, normal with
    /// ambient share, and surface colour with wet reflection. They are chosen only while
    /// NormalsOutput is set.
    /// </summary>
    private readonly ID3D11PixelShader _opaqueNormalPixelShader;
    private readonly ID3D11PixelShader _terrainNormalPixelShader;
    private readonly ID3D11PixelShader _cutoutNormalPixelShader;
    private readonly ID3D11PixelShader _cutoutPixelShader;
    private readonly ID3D11PixelShader _translucentPixelShader;
    /// <summary>
    /// Two shadow cut-out shaders, because the pixel shader's input has to match the vertex
    /// shader's output. The plain one reads the short PS_SHADOW that VSShadow writes; the skinned
    /// one reads the full PS_INPUT that VSSkinned writes.
    /// </summary>
    private readonly ID3D11PixelShader _shadowCutoutPixelShader;
    private readonly ID3D11PixelShader _shadowSkinnedCutoutPixelShader;
    private readonly ID3D11VertexShader _shadowVertexShader;
    /// <summary>
    /// Reads only the position and first texture coordinates from the 48-byte model vertex, so
    /// shadow draws reuse the same vertex buffer as colour draws.
    /// </summary>
    private readonly ID3D11InputLayout _shadowInputLayout;
    /// <summary>
    /// Pick shaders write the uint object number from PickId instead of a colour, clipping the same
    /// texture holes as the colour shaders.
    /// </summary>
    private readonly ID3D11PixelShader _pickOpaquePixelShader;
    private readonly ID3D11PixelShader _pickCutoutPixelShader;
    private readonly ID3D11PixelShader _pickTranslucentPixelShader;
    private readonly ID3D11InputLayout _inputLayout;
    /// <summary>
    /// Used when a model has a skin stream and BonePose is set. The layout adds a second vertex
    /// stream of bone indices and weights.
    /// </summary>
    private readonly ID3D11VertexShader _skinnedVertexShader;
    private readonly ID3D11InputLayout _skinnedInputLayout;
    /// <summary>
    /// Dynamic constant buffer of MaxBones × 12 floats (765 float4 rows), rewritten with
    /// WriteDiscard before every skinned draw.
    /// </summary>
    private readonly ID3D11Buffer _boneBuffer;
    /// <summary>
    /// CPU-side staging for the bone rows, allocated once so that skinned draws allocate nothing.
    /// </summary>
    private readonly float[] _boneRows;
    /// <summary>
    /// Input layout and vertex shader currently bound. SetModel compares against it to skip
    /// rebinding when consecutive models need the same mode.
    /// </summary>
    private VertexMode _vertexMode;
    /// <summary>
    /// Set by BeginShadow and cleared by Begin. For non-skinned models it makes SetModel choose the
    /// shadow layout instead of the plain one.
    /// </summary>
    private bool _shadowPass;
    private ID3D11PixelShader? _boundPixelShader;  // The two go hand in hand: assigned only through the helpers below.
    /// <summary>
    /// Needed because null is a valid choice (depth-only shadow drawing). Without this flag,
    /// binding null right after ForgetBoundStates would look already done and be skipped.
    /// </summary>
    private bool _pixelShaderBound;
    /// <summary>
    /// Last rasterizer state set through SetRasterizer; cleared by ForgetBoundStates so the first
    /// set in a pass always reaches the context.
    /// </summary>
    private ID3D11RasterizerState? _boundRasterizer;
    /// <summary>
    /// View last bound to slot t0, compared by reference so parts sharing a texture skip the
    /// rebind.
    /// </summary>
    private ID3D11ShaderResourceView? _boundColorTexture;
    /// <summary>
    /// Frame cbuffer (b0), written by SetModel at most once per camera matrix within a pass.
    /// </summary>
    private readonly ID3D11Buffer _frameBuffer;
    /// <summary>
    /// Object cbuffer (b2), written by FlushConstants from _constants.
    /// </summary>
    private readonly ID3D11Buffer _objectBuffer;
    /// <summary>
    /// Shadow cbuffer (b1), rewritten by SetShadows at each Begin.
    /// </summary>
    private readonly ID3D11Buffer _shadowConstantBuffer;
    /// <summary>
    /// Default for opaque parts: solid fill, back faces culled.
    /// </summary>
    private readonly ID3D11RasterizerState _rasterizerState;
    /// <summary>
    /// Used only in the shadow pass. It sets no culling, no depth clipping and a depth bias away
    /// from the light.
    /// </summary>
    private readonly ID3D11RasterizerState _shadowRasterizerState;
    private readonly ID3D11DepthStencilState _shadowDepthStencilState;
    private readonly ID3D11RasterizerState _doubleSidedRasterizerState;
    private readonly ID3D11RasterizerState _overlayRasterizerState;
    private readonly ID3D11RasterizerState _wireframeRasterizerState;
    /// <summary>
    /// Depth test and write for the solid and pick passes. Its comparison is fixed from
    /// StandardDepth when the renderer is created.
    /// </summary>
    private readonly ID3D11DepthStencilState _depthStencilState;
    /// <summary>
    /// Same test as the solid depth state but writing no depth, used by the translucent pass.
    /// </summary>
    private readonly ID3D11DepthStencilState _translucentDepthStencilState;
    private readonly ID3D11BlendState _blendState;
    private readonly ID3D11BlendState _translucentBlendState;
    /// <summary>
    /// Not readonly, because MipBias and Anisotropy dispose it and put a new sampler in its place.
    /// </summary>
    private ID3D11SamplerState _samplerState;
    /// <summary>
    /// Current max anisotropy, kept in the range 1 to 16 by the Anisotropy setter.
    /// </summary>
    private int _anisotropy;

    /// <summary>
    /// Grey 190 fallback for parts with no texture that are neither vertex-coloured nor painted.
    /// </summary>
    private readonly GpuTexture _untextured;
    /// <summary>
    /// Plain white, so vertex colours, paint tint or the Untextured view come through unchanged.
    /// </summary>
    private readonly GpuTexture _white;
    /// <summary>
    /// Bluish fallback for translucent parts, with alpha 64 (about 0.25) so they stay see-through.
    /// </summary>
    private readonly GpuTexture _untexturedTranslucent;
    /// <summary>
    /// Pass chosen by the last Begin. Draw compares each part's blend mode against it.
    /// </summary>
    private ModelPass _pass;
    /// <summary>
    /// Mip level bias of the current sampler, compared by the MipBias setter to skip needless
    /// rebuilds.
    /// </summary>
    private float _mipBias;
    /// <summary>
    /// False after BindConstants, which forces the next SetModel to write the frame buffer even if
    /// the camera matrix is unchanged.
    /// </summary>
    private bool _frameWritten;
    /// <summary>
    /// Camera matrix of the last frame write; a different matrix triggers a rewrite.
    /// </summary>
    private Matrix4x4 _frameViewProjection;
    /// <summary>
    /// CPU copy of the object cbuffer. The setters compare against it and mark it dirty, and
    /// FlushConstants uploads it whole.
    /// </summary>
    private ObjectConstants _constants;
    /// <summary>
    /// True when _constants differs from what the GPU buffer holds.
    /// </summary>
    private bool _constantsDirty;

    /// <summary>
    /// 48 bytes: two Vector3 (24), a Vector2 (8), two packed uint colours (8) and a Vector2 (8).
    /// This matches the layout offsets 0, 12, 24, 32, 36 and 40.
    /// </summary>
    internal static unsafe int VertexSize => sizeof(ModelVertex);

    /// <summary>
    /// Pose matrices indexed by file bone number, which WriteBones reaches through the model's bone
    /// palette. A model is drawn skinned only while this is set and the model has a skin stream.
    /// </summary>
    public Matrix4x4[]? BonePose { get; set; }
    /// <summary>
    /// Read by SetModel for the frame constants, and by Draw for night emission and for making
    /// paint linear in HDR output.
    /// </summary>
    public SceneLighting Lighting { get; set; } = SceneLighting.Neutral;
    /// <summary>True while the image of the effects is drawn (SceneImage): the solid pass also gives the surface normals.</summary>
    public bool NormalsOutput { get; set; }
    /// <summary>
    /// Written into CameraFog.xyz. The shaders use it for fog distance, rim light, wet reflections
    /// and for choosing which side of character sheets to light.
    /// </summary>
    public Vector3 CameraPosition { get; set; }
    /// <summary>
    /// Seconds passed to Weather.z, which drives the raindrop ripples on puddles.
    /// </summary>
    public float Time { get; set; }
    /// <summary>
    /// Bound by SetShadows at each Begin. When null, the shadow constants are zero, so Splits.w is
    /// 0 and SunShadow returns fully lit.
    /// </summary>
    public ShadowMaps? Shadows { get; set; }
    /// <summary>Paint slot colours of the vehicle being drawn (GTA IV .pso), multiplied into the meshes naming a slot.</summary>
    public Vector3[]? VehiclePaint { get; set; }
    /// <summary>Meshes left out of the drawing.</summary>
    public IReadOnlySet<int>? HiddenMeshes { get; set; }
    /// <summary>Mesh being hovered in the viewport: drawn with a warm tint.</summary>
    public int HighlightedMesh { get; set; } = -1;
    /// <summary>
    /// Multiplied into the tint of the hovered mesh; the default brightens red and green and dims
    /// blue.
    /// </summary>
    public Vector3 HighlightColor { get; set; } = new(1.6f, 1.25f, 0.6f);
    /// <summary>
    /// Switches every colour-pass part to the wireframe rasterizer.
    /// </summary>
    public bool Wireframe { get; set; }
    /// <summary>Textures off: solid meshes drawn with a plain white texture instead.</summary>
    public bool Untextured { get; set; }

    /// <summary>Depth comparison: true for depth growing away from the camera (nearer or equal passes), false for
    /// reversed depth (farther or equal passes). Ties pass, so decals drawn over a surface at the same depth show.</summary>
    public static bool StandardDepth { get; set; }

    /// <summary>
    /// Compiles every shader entry point, builds the input layouts from the matching bytecode, and
    /// creates all buffers and fixed states. StandardDepth is read here, so set it before
    /// constructing.
    /// </summary>
    public unsafe ModelRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;

        // One source is compiled separately per entry point and profile. "models" is passed as the
        // source name.
        static ReadOnlyMemory<byte> Compile(string entryPoint, string profile) =>
            Vortice.D3DCompiler.Compiler.Compile(ShaderSource, entryPoint, "models", profile);

        // The VS bytecode is kept because the input layout must be validated against the vertex
        // shader that reads it.
        var vsBytecode = Compile("VS", "vs_5_0");
        _vertexShader = device.CreateVertexShader(vsBytecode.Span);
        _opaquePixelShader = device.CreatePixelShader(Compile("PSOpaque", "ps_5_0").Span);
        _terrainPixelShader = device.CreatePixelShader(Compile("PSTerrain", "ps_5_0").Span);
        _opaqueNormalPixelShader = device.CreatePixelShader(Compile("PSOpaqueNormal", "ps_5_0").Span);
        _terrainNormalPixelShader = device.CreatePixelShader(Compile("PSTerrainNormal", "ps_5_0").Span);
        _cutoutNormalPixelShader = device.CreatePixelShader(Compile("PSCutoutNormal", "ps_5_0").Span);
        _cutoutPixelShader = device.CreatePixelShader(Compile("PSCutout", "ps_5_0").Span);
        _translucentPixelShader = device.CreatePixelShader(Compile("PSTranslucent", "ps_5_0").Span);
        _shadowCutoutPixelShader = device.CreatePixelShader(Compile("PSShadowCutout", "ps_5_0").Span);
        _shadowSkinnedCutoutPixelShader = device.CreatePixelShader(Compile("PSShadowSkinnedCutout", "ps_5_0").Span);
        _pickOpaquePixelShader = device.CreatePixelShader(Compile("PSPickOpaque", "ps_5_0").Span);
        _pickCutoutPixelShader = device.CreatePixelShader(Compile("PSPickCutout", "ps_5_0").Span);
        _pickTranslucentPixelShader = device.CreatePixelShader(Compile("PSPickTranslucent", "ps_5_0").Span);

        // Field offsets of ModelVertex. The two COLOR elements are RGBA bytes read as UNorm, so a
        // stored 255 arrives in the shader as 1.0.
        var layout = new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 24, 0),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 32, 0),
            new InputElementDescription("COLOR", 1, Format.R8G8B8A8_UNorm, 36, 0),
            new InputElementDescription("TEXCOORD", 1, Format.R32G32_Float, 40, 0),
        };
        var vsBytes = vsBytecode.Span;
        // Plain layout for the colour and pick passes, checked against VS.
        _inputLayout = device.CreateInputLayout(layout, vsBytes);

        // Shadow images: only the position and the texture coordinates of the vertices are read.
        var shadowVsBytes = Compile("VSShadow", "vs_5_0");
        _shadowVertexShader = device.CreateVertexShader(shadowVsBytes.Span);
        // Only position (offset 0) and first texture coordinates (offset 24) are described. The
        // stride is still the 48-byte vertex that SetModel binds.
        _shadowInputLayout = device.CreateInputLayout([layout[0], layout[2]], shadowVsBytes.Span);

        // Skinned models: the skin's indices and weights in a second stream, the bone matrices in a constant buffer
        // (up to MaxBones of them).
        var skinVsBytes = Compile("VSSkinned", "vs_5_0");
        _skinnedVertexShader = device.CreateVertexShader(skinVsBytes.Span);
        // Appends slot 1 elements at offsets 0 and 4 of the 8-byte SkinVertex. Indices are read as
        // unsigned integers and weights as UNorm, so 255 becomes 1.0.
        var skinnedLayout = layout.Concat(
        [
            new InputElementDescription("BLENDINDICES", 0, Format.R8G8B8A8_UInt, 0, 1),
            new InputElementDescription("BLENDWEIGHT", 0, Format.R8G8B8A8_UNorm, 4, 1),
        ]).ToArray();
        _skinnedInputLayout = device.CreateInputLayout(skinnedLayout, skinVsBytes.Span);
        // 255 bones × 12 floats × 4 bytes = 12240 bytes, which is exactly the 765 float4 rows of
        // the Bones cbuffer.
        _boneBuffer = device.CreateBuffer(new BufferDescription(
            (uint)(MaxBones * 12 * sizeof(float)),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write));
        // Same size as the bone buffer, so WriteBones never needs to grow it.
        _boneRows = new float[MaxBones * 12];

        // Sized from FrameConstants: one matrix (64 bytes) plus 17 float4 (272 bytes), giving 336
        // bytes, a multiple of 16 as a constant buffer requires.
        _frameBuffer = device.CreateBuffer(new BufferDescription(
            (uint)sizeof(FrameConstants),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write));
        // Sized from ObjectConstants: 64 + 16 + 16 + 3 × 16 = 144 bytes.
        _objectBuffer = device.CreateBuffer(new BufferDescription(
            (uint)sizeof(ObjectConstants),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write));
        // Sized from ShadowConstants: three matrices (192 bytes) plus three float4 (48 bytes),
        // giving 240 bytes.
        _shadowConstantBuffer = device.CreateBuffer(new BufferDescription(
            (uint)sizeof(ShadowConstants),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write));

        // Counter-clockwise triangles are front faces, and the clockwise ones are culled as backs.
        _rasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.Back,
            FrontCounterClockwise = true,
            DepthClipEnable = true,
        });

        _doubleSidedRasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            // Translucent and foliage meshes (grass, hair cards, glass) are seen from both sides in the games.
            CullMode = CullMode.None,
            DepthClipEnable = true,
        });
        _overlayRasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
            DepthClipEnable = true,
            // Decals, windows and lights drawn over another surface: nudged towards the camera, so they win over the
            // surface they lie on.
            DepthBias = -8,
            SlopeScaledDepthBias = -2.0f,
        });
        _wireframeRasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            // Wireframe view: both sides drawn, pushed towards the camera so the lines show over the surfaces.
            FillMode = FillMode.Wireframe,
            CullMode = CullMode.None,
            DepthClipEnable = true,
            DepthBias = 2000,
            SlopeScaledDepthBias = 1.0f,
            AntialiasedLineEnable = true,
        });

        // Depth clipping is off, so casters in front of or behind a slice's near and far planes
        // still write a depth instead of being cut away.
        _shadowRasterizerState = device.CreateRasterizerState(new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
            DepthClipEnable = false,
            // Pushed away from the light: a surface's shadow does not shade it.
            DepthBias = 16,
            SlopeScaledDepthBias = 2.0f,
            DepthBiasClamp = 0.01f,
        });
        // Always uses LessEqual, whatever StandardDepth says, so the shadow images use the same
        // depth direction in both modes.
        _shadowDepthStencilState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.All,
            DepthFunc = ComparisonFunction.LessEqual,
        });

        // The comparison is chosen once, here. Changing StandardDepth later does not change this
        // state, although Draw still reads it live when choosing a rasterizer.
        _depthStencilState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.All,
            // Standard depth: nearer is smaller; otherwise reversed depth (nearer is larger). Ties pass both ways.
            DepthFunc = StandardDepth ? ComparisonFunction.LessEqual : ComparisonFunction.GreaterEqual,
        });

        // Tests depth against the solid pass but writes none, so translucent surfaces neither hide
        // one another nor the translucent surfaces drawn after them.
        _translucentDepthStencilState = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = true,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthFunc = StandardDepth ? ComparisonFunction.LessEqual : ComparisonFunction.GreaterEqual,
        });

        // Blending off: the shader's colour replaces the target.
        _blendState = device.CreateBlendState(BlendDescription.Opaque);

        // Colour becomes src × srcAlpha + dst × (1 − srcAlpha). For example, a darkening decal
        // that outputs black with alpha 0.4 leaves 60% of the colour beneath it.
        var alpha = new BlendDescription();
        alpha.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        // Alpha accumulates as src + dst × (1 − srcAlpha), so the target's alpha records coverage.
        _translucentBlendState = device.CreateBlendState(alpha);

        // Starts at the highest anisotropy that the Anisotropy setter allows.
        _anisotropy = 16;
        _samplerState = CreateSampler(device, _anisotropy);

        // Solid one-colour textures created once and shared by every part that lacks a texture of
        // its own.
        _untextured = GpuTexture.CreateSolid(device, 190, 190, 190, 255);
        _white = GpuTexture.CreateSolid(device, 255, 255, 255, 255);
        _untexturedTranslucent = GpuTexture.CreateSolid(device, 190, 200, 210, 64);
    }

    /// <summary>Texture mip level selection bias (0 = sharpest): sharper textures speckle under camera motion.</summary>
    public float MipBias
    {
        // Reads the current bias without touching the sampler.
        get => _mipBias;
        set
        {
            // An unchanged value returns early so the sampler is not rebuilt for nothing.
            if (value == _mipBias)
                return;
            _mipBias = value;
            // The new sampler reaches the GPU only at the next Begin or BeginShadow, which are the
            // only places that bind slot s0.
            _samplerState.Dispose();
            _samplerState = CreateSampler(_device, _anisotropy, value);
        }
    }

    /// <summary>Max anisotropy of the texture sampler (1 = trilinear): sharpens textures viewed at a grazing angle,
    /// like roads ahead of the camera.</summary>
    public int Anisotropy
    {
        get => _anisotropy;
        set
        {
            // Clamped before comparing, so 0 becomes 1 and 32 becomes 16, and a clamped repeat of
            // the current value changes nothing.
            value = Math.Clamp(value, 1, 16);
            if (value == _anisotropy)
                return;
            _anisotropy = value;
            _samplerState.Dispose();
            // Keeps the current mip bias, so the two settings do not reset each other.
            _samplerState = CreateSampler(_device, value, _mipBias);
        }
    }

    /// <summary>
    /// An anisotropy of 1 gives trilinear filtering; anything above uses anisotropic filtering up
    /// to that many samples. Wrap addressing lets texture coordinates beyond 0 to 1 tile.
    /// </summary>
    private static ID3D11SamplerState CreateSampler(ID3D11Device device, int anisotropy, float mipBias = 0) =>
        device.CreateSamplerState(new SamplerDescription
        {
            Filter = anisotropy > 1 ? Filter.Anisotropic : Filter.MinMagMipLinear,
            MaxAnisotropy = (uint)anisotropy,
            AddressU = TextureAddressMode.Wrap,
            AddressV = TextureAddressMode.Wrap,
            AddressW = TextureAddressMode.Wrap,
            ComparisonFunc = ComparisonFunction.Never,
            MaxLOD = float.MaxValue,
            MipLODBias = mipBias,
        });

    /// <summary>
    /// The texture belongs to the caller, and Dispose does not release it.
    /// </summary>
    public GpuTexture UploadTexture(TextureData texture) => GpuTexture.Create(_device, texture);

    /// <summary>
    /// Returns null when no mesh has both indices and positions. Otherwise both upload steps run in
    /// a row.
    /// </summary>
    public GpuModel? Upload(ModelData model, IReadOnlyList<GpuTexture[]> meshTextures) =>
        Prepare(model) is { } prepared ? Finish(prepared, meshTextures) : null;

    /// <summary>First part of an upload: the vertices and indices laid out and their device buffers created (no call
    /// on the device context).</summary>
    public unsafe PreparedModel? Prepare(ModelData model, bool rayGeometry = false)
    {
        // First pass only counts, so the vertex and index arrays are allocated once at their final
        // size.
        var vertexCount = 0;
        var indexCount = 0;
        foreach (var mesh in model.Meshes)
        {
            // The same skip rule appears in the filling loop and in Skin. Keeping it identical in
            // all three keeps the vertex offsets aligned between the vertex and skin streams.
            if (mesh.Indices.Length == 0 || mesh.Positions.Length == 0)
                continue;

            vertexCount += mesh.Positions.Length;
            indexCount += mesh.Indices.Length;
        }

        // With nothing to draw, no buffers are created and the caller gets null.
        if (indexCount == 0)
            return null;

        var vertices = new ModelVertex[vertexCount];
        // 16-bit indices. Each mesh keeps its own indices, counted from its first vertex, and is
        // drawn with that vertex as the base, so no single mesh may reach past vertex 65535.
        var indices = new ushort[indexCount];
        // One range per drawn mesh. Its index and vertex offsets let Finish build parts whose
        // draws stay inside the shared buffers.
        var ranges = new List<PreparedModel.Range>();
        var vertex = 0;
        var index = 0;

        for (var meshIndex = 0; meshIndex < model.Meshes.Count; meshIndex++)
        {
            var mesh = model.Meshes[meshIndex];
            if (mesh.Indices.Length == 0 || mesh.Positions.Length == 0)
                continue;

            // A tint texture counts only on non-terrain meshes, because terrain uses the same
            // second texture coordinates for its mask.
            var terrain = mesh.Terrain;
            var tinted = terrain is null && mesh.TintTextureName is not null;
            // The lighting mode is coded 2 for pre-lit colours, 1 for baked lighting and 0 for
            // neither, and the shader reads it as Emission.y. The paint slot comes from the mesh's
            // diffuse colour.
            ranges.Add(new PreparedModel.Range(
                meshIndex, index, mesh.Indices.Length, vertex, mesh.BlendMode, mesh.Emission, terrain is not null,
                terrain?.Mode ?? TerrainBlendMode.VertexOnly, mesh.VertexColored,
                VehiclePaints.SlotOf(mesh.DiffuseColor), tinted,
                mesh.ClassicPrelit ? 2 : mesh.BakedLighting ? 1 : 0,
                mesh.DarkeningDecal,
                mesh.IsCharacter,
                new Vector2(mesh.SpecularIntensity, mesh.SpecularFalloff),
                mesh.HasPalette));

            // Normals, texture coordinates and colours are read at the same index as positions, so
            // each array must be at least as long as Positions.
            for (var i = 0; i < mesh.Positions.Length; i++)
            {
                // Second colour: terrain weights if present. Pre-lit meshes without them use their
                // night colours, or their day colours when none exist. Everything else gets zero.
                // The second coordinates are the terrain mask's, else the tint texture's, else
                // zero.
                vertices[vertex++] = new ModelVertex(
                    mesh.Positions[i],
                    mesh.Normals[i],
                    mesh.TexCoords[i],
                    mesh.Colors[i],
                    terrain?.Weights[i] ?? (mesh.ClassicPrelit ? mesh.NightColors?[i] ?? mesh.Colors[i] : default),
                    terrain?.MaskTexCoords[i] ?? mesh.TintTexCoords?[i] ?? default);
            }

            // Indices are copied unchanged, still relative to the mesh's own first vertex.
            mesh.Indices.CopyTo(indices, index);
            index += mesh.Indices.Length;
        }

        // Character skeletons: per-vertex bone indices and weights, the palette mapping a draw's bone numbers.
        var skinned = Skin(model, vertexCount);
        var skin = skinned?.Vertices;

        // Immutable buffers are filled at creation and never written again, so this step needs no
        // device context.
        var vertexBuffer = _device.CreateBuffer<ModelVertex>(vertices,
            new BufferDescription(
                (uint)(vertices.Length * sizeof(ModelVertex)),
                BindFlags.VertexBuffer,
                ResourceUsage.Immutable));

        // Created inside the try blocks so that a failure part-way releases the buffers already
        // made before rethrowing.
        ID3D11Buffer? skinBuffer = null;
        ID3D11Buffer indexBuffer;
        try
        {
            indexBuffer = _device.CreateBuffer<ushort>(indices,
                new BufferDescription(
                    (uint)(indices.Length * sizeof(ushort)),
                    BindFlags.IndexBuffer,
                    ResourceUsage.Immutable));
            if (skin is not null)
            {
                try
                {
                    // If this fails, the index buffer is released here and the outer handler
                    // releases the vertex buffer.
                    skinBuffer = _device.CreateBuffer<SkinVertex>(skin,
                        new BufferDescription(
                            (uint)(skin.Length * sizeof(SkinVertex)),
                            BindFlags.VertexBuffer,
                            ResourceUsage.Immutable));
                }
                catch
                {
                    indexBuffer.Dispose();
                    throw;
                }
            }
        }
        catch
        {
            vertexBuffer.Dispose();
            throw;
        }

        // Byte size example: 1000 vertices, 3000 indices and a skin make 48000 + 6000 + 8000 =
        // 62000 bytes.
        return new PreparedModel(
            vertexBuffer,
            indexBuffer,
            [.. ranges],
            indices.Length / 3,
            (long)vertices.Length * sizeof(ModelVertex) + indices.Length * 2L
                + (long)(skin?.Length ?? 0) * sizeof(SkinVertex),
            skinBuffer)
        {
            BonePalette = skinned?.Palette,
            RayGeometry = rayGeometry
                ? new RayGeometry(Array.ConvertAll(vertices, v => v.Position), indices)
                : null,
        };
    }

    /// <summary>
    /// Builds the skin stream aligned vertex by vertex with the model vertices, and the palette
    /// that maps 8-bit shader slots to file bone numbers.
    /// </summary>
    private static (SkinVertex[] Vertices, int[] Palette)? Skin(ModelData model, int vertexCount)
    {
        var skeleton = model.Skeleton;
        // No skeleton, an empty one, or no mesh with bone indices means the model is drawn
        // unskinned.
        if (skeleton is null || skeleton.Count <= 0
            || !model.Meshes.Any(m => m.BoneIndices is not null))
            return null;

        // Map the file's bone numbers to slots of the palette the shader gets (up to 255 of them), in the order they
        // are first met.
        var local = new Dictionary<int, int>();
        var palette = new List<int>();
        // Returns the palette slot of a file bone, adding it at the next slot the first time it is
        // seen. For example, bones met as 40, 7, 40 get slots 0, 1, 0.
        int Local(int bone)
        {
            if (!local.TryGetValue(bone, out var slot))
            {
                local[bone] = slot = palette.Count;
                palette.Add(bone);
            }

            return slot;
        }

        // Vertices without skin data keep the default of zero bones and zero weights, which
        // VSSkinned leaves unmoved.
        var skin = new SkinVertex[vertexCount];
        var vertex = 0;
        foreach (var mesh in model.Meshes)
        {
            if (mesh.Indices.Length == 0 || mesh.Positions.Length == 0)
                continue;

            for (var i = 0; i < mesh.Positions.Length; i++)
            {
                // Vertices past the end of either skin array are skipped, as if unweighted.
                if (mesh.BoneIndices is { } indices && mesh.BoneWeights is { } weights
                    && i < indices.Length && i < weights.Length)
                {
                    var w = weights[i];
                    uint bones = 0;
                    for (var k = 0; k < 4; k++)
                    {
                        // Four 16-bit bone numbers are packed from the low bits up; k = 2, for
                        // example, takes bits 32 to 47.
                        var bone = (int)(indices[i] >> 16 * k & 0xFFFF);
                        var weight = k switch { 0 => w.X, 1 => w.Y, 2 => w.Z, _ => w.W };
                        // A zero weight or a bone outside the skeleton maps to slot 0 without
                        // adding a palette entry.
                        var slot = weight > 0 && bone < skeleton.Count ? Local(bone) : 0;
                        // Slot k goes into byte k, matching the R8G8B8A8_UInt BLENDINDICES
                        // element.
                        bones |= (uint)Math.Min(slot, MaxBones) << (8 * k);
                    }

                    skin[vertex] = new SkinVertex(bones, PackWeights(w));
                }

                vertex++;
            }
        }

        // The palette never stays empty, so WriteBones always has at least one slot to fill.
        if (palette.Count == 0)
            palette.Add(0);

        // Past 255 bones the palette does not fit the bone buffer: the model is not skinned.
        return palette.Count <= MaxBones ? (skin, palette.ToArray()) : null;
    }

    /// <summary>Most bones bound for one draw (the size of the bone buffer, and the 8-bit indices of the skin
    /// vertex).</summary>
    public const int MaxBones = 255;

    /// <summary>
    /// Each weight becomes a byte rounded from weight × 255 and clamped. For example, 0.5 becomes
    /// 128 and 0.25 becomes 64.
    /// </summary>
    private static uint PackWeights(Vector4 w)
    {
        uint Byte(float x) => (uint)Math.Clamp(MathF.Round(x * 255), 0, 255);
        return Byte(w.X) | Byte(w.Y) << 8 | Byte(w.Z) << 16 | Byte(w.W) << 24;
    }

    /// <summary>Second part of an upload: hands the prepared buffers to the model and gives each mesh its
    /// textures.</summary>
    public GpuModel Finish(PreparedModel prepared, IReadOnlyList<GpuTexture[]> meshTextures)
    {
        // Textures are matched to ranges by mesh index. The PreparedModel's buffers move into the
        // GpuModel.
        var parts = new GpuModel.Part[prepared.Ranges.Length];
        for (var p = 0; p < parts.Length; p++)
        {
            var r = prepared.Ranges[p];
            // A mesh with no entry in the texture list gets no textures, and falls back to the
            // renderer's solid ones when drawn.
            var textures = r.Mesh < meshTextures.Count ? meshTextures[r.Mesh] : [];
            // A palette texture, when flagged and not the only texture, is the last one, and is
            // removed before the others are assigned.
            var palette = r.Palette && textures.Length > 1 ? textures[^1] : null;
            if (palette is not null)
                textures = textures[..Math.Max(textures.Length - 1, 0)];
            // The first remaining texture is always the diffuse colour.
            var diffuse = textures.Length > 0 ? textures[0] : null;
            // Terrain layers are textures 1 onward, padded with nulls to exactly four, the last
            // being the mask. For example, [d, a, b] gives layers [a, b, null, null]. Other meshes
            // use texture 1 as the tint texture if tinted, else as the normal map, and texture 2
            // as the specular map.
            parts[p] = new GpuModel.Part(r.FirstIndex, r.IndexCount, r.BaseVertex, diffuse, r.BlendMode, r.Emission,
                r.Terrain ? [.. textures.Skip(1).Concat(new GpuTexture[4]).Take(4)] : null,
                r.TerrainMode, r.VertexColored, r.PaintSlot, r.Mesh,
                r.Tinted && textures.Length > 1 ? textures[1] : null, r.BakedLighting, r.DarkeningDecal, r.Character,
                r.Tinted || r.Terrain ? null : textures.Length > 1 ? textures[1] : null,
                r.Tinted || r.Terrain ? null : textures.Length > 2 ? textures[2] : null,
                r.Shine, palette);
        }

        // The Take calls hand the buffers over, so the GpuModel now owns them.
        return new GpuModel(prepared.TakeVertexBuffer(), prepared.TakeIndexBuffer(), parts,
            prepared.TriangleCount, prepared.ByteSize)
        {
            SkinBuffer = prepared.TakeSkinBuffer(),
            BonePalette = prepared.BonePalette,
            RayGeometry = prepared.RayGeometry,
        };
    }

    /// <summary>Binds the shadow pass: depth only, the cut-out meshes keeping the holes of their textures.</summary>
    public void BeginShadow()
    {
        // Makes SetModel pick the shadow layout for unskinned models until the next Begin.
        _shadowPass = true;
        // The shadow image is about to be drawn into: no longer read by the pixel shader.
        _context.PSUnsetShaderResource(5);
        // Every model is drawn as a plain triangle list.
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        BindVertexMode(VertexMode.Shadow);
        // Also marks the frame as unwritten, so the first shadow draw writes the sun's matrix.
        BindConstants();
        // Slot s0 is needed by the cut-out shadow shaders to read alpha.
        _context.PSSetSampler(0, _samplerState);
        _context.GSSetShader(null);
        _context.OMSetBlendState(_blendState, new Color4(0, 0, 0, 0));
        _context.OMSetDepthStencilState(_shadowDepthStencilState);
        // Clears the caches first so the rasterizer below, and the first shader and texture of the
        // pass, really reach the context.
        ForgetBoundStates();
        SetRasterizer(_shadowRasterizerState);
    }

    /// <param name="lightViewProjection">The sun's view and projection of one slice of the shadow volume; translucent
    /// meshes and decal holes cast no shadow.</param>
    public void DrawShadow(GpuModel model, Matrix4x4 world, Matrix4x4 lightViewProjection)
    {
        // The light matrix takes the camera matrix's place, so a new slice rewrites the frame
        // buffer. Tint and pick number are neutral.
        SetModel(model, world, lightViewProjection, Vector3.One, 0);
        // Flushed once per model, because shadow parts change no object constants.
        FlushConstants();
        foreach (var part in model.Parts)
        {
            // Translucent parts and decal holes cast no shadow.
            if (part.BlendMode is MeshBlendMode.Translucent or MeshBlendMode.DecalHole)
                continue;

            if (part.BlendMode == MeshBlendMode.Cutout)
            {
                // Chosen by the bound vertex mode, which SetModel has just set for this model.
                SetPixelShader(_vertexMode == VertexMode.Skinned ? _shadowSkinnedCutoutPixelShader : _shadowCutoutPixelShader);
                SetColorTexture(part.Texture ?? _untextured);
            }
            else
            {
                // No pixel shader: the draw writes depth only.
                SetPixelShader(null);
            }
            // BaseVertex is added to each 16-bit index, reaching the mesh's vertices in the shared
            // buffer.
            _context.DrawIndexed((uint)part.IndexCount, (uint)part.FirstIndex, part.BaseVertex);
        }
    }

    /// <summary>
    /// Opens a colour pass. Draw then keeps only the parts whose blend mode matches it.
    /// </summary>
    public void Begin(ModelPass pass)
    {
        _pass = pass;
        _shadowPass = false;
        // The translucent pass blends and does not write depth; every other pass writes depth with
        // blending off.
        var translucent = pass == ModelPass.Translucent;

        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        BindVertexMode(VertexMode.Plain);
        BindConstants();
        _context.PSSetSampler(0, _samplerState);
        _context.GSSetShader(null);
        _context.OMSetBlendState(translucent ? _translucentBlendState : _blendState, new Color4(0, 0, 0, 0));
        _context.OMSetDepthStencilState(translucent ? _translucentDepthStencilState : _depthStencilState);
        ForgetBoundStates();
        SetRasterizer(_rasterizerState);
        // Shadows are rebound at every Begin, so a change to Shadows takes effect at the next
        // pass.
        SetShadows(Shadows);
    }

    /// <summary>The frame and object constant buffers stay bound for a whole pass.</summary>
    private void BindConstants()
    {
        // Nothing has written the frame buffer since the other pass's last object.
        _frameWritten = false;
        // Frame constants are read by both stages: the vertex shader for the camera matrix and the
        // pixel shader for light and fog.
        _context.VSSetConstantBuffer(0, _frameBuffer);
        _context.PSSetConstantBuffer(0, _frameBuffer);
        // The object buffer stays bound. FlushConstants rewrites its contents rather than
        // rebinding it.
        _context.VSSetConstantBuffer(2, _objectBuffer);
        _context.PSSetConstantBuffer(2, _objectBuffer);
    }

    /// <summary>
    /// Called at each Begin because other renderers may have changed the context between passes.
    /// </summary>
    private void ForgetBoundStates()
    {
        _boundPixelShader = null;
        _pixelShaderBound = false;
        _boundRasterizer = null;
        _boundColorTexture = null;
    }

    /// <summary>Reassigns only when different.</summary>
    private void SetPixelShader(ID3D11PixelShader? shader)
    {
        // A null shader is skipped only when it really was bound, which the flag tells apart from
        // "unknown".
        if (_pixelShaderBound && shader == _boundPixelShader)
            return;

        _context.PSSetShader(shader);
        _boundPixelShader = shader;
        _pixelShaderBound = true;
    }

    private void SetRasterizer(ID3D11RasterizerState state)
    {
        // Reference comparison against the last state set by this class.
        if (state == _boundRasterizer)
            return;

        _context.RSSetState(state);
        _boundRasterizer = state;
    }

    private void SetColorTexture(GpuTexture texture)
    {
        // Compared by view, so two parts sharing one texture bind it once.
        if (texture.View == _boundColorTexture)
            return;

        _context.PSSetShaderResource(0, texture.View);
        _boundColorTexture = texture.View;
    }

    /// <summary>
    /// Plain for colour and pick draws, Skinned for posed models, Shadow for unskinned shadow
    /// draws.
    /// </summary>
    private enum VertexMode { Plain, Skinned, Shadow }

    /// <summary>Binds the input layout and vertex shader of plain, skinned or shadow drawing.</summary>
    private void BindVertexMode(VertexMode mode)
    {
        // Layout and vertex shader are always switched together, so they cannot get out of step.
        _vertexMode = mode;
        _context.IASetInputLayout(mode switch
        {
            VertexMode.Skinned => _skinnedInputLayout,
            VertexMode.Shadow => _shadowInputLayout,
            _ => _inputLayout,
        });
        _context.VSSetShader(mode switch
        {
            VertexMode.Skinned => _skinnedVertexShader,
            VertexMode.Shadow => _shadowVertexShader,
            _ => _vertexShader,
        });
    }

    /// <summary>
    /// Fills the shadow cbuffer from the cascades, or leaves it zeroed when shadows are off, which
    /// sets Splits.w to 0.
    /// </summary>
    private unsafe void SetShadows(ShadowMaps? shadows)
    {
        var constants = new ShadowConstants();
        if (shadows is not null)
        {
            constants.Cascade0 = shadows.Cascades[0];
            constants.Cascade1 = shadows.Cascades[1];
            constants.Cascade2 = shadows.Cascades[2];
            constants.Splits = new Vector4(shadows.Splits[0], shadows.Splits[1], shadows.Splits[2], 1);
            constants.Texels = new Vector4(
                shadows.TexelSizes[0], shadows.TexelSizes[1], shadows.TexelSizes[2], 1f / shadows.Size);
            // The shader measures depth along this direction from the camera position to choose a
            // slice.
            constants.Forward = new Vector4(shadows.CameraForward, 0);
        }

        // WriteDiscard replaces the whole buffer, so every field is written each time, zeros
        // included.
        var mapped = _context.Map(_shadowConstantBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        Unsafe.Write(mapped.DataPointer.ToPointer(), constants);
        _context.Unmap(_shadowConstantBuffer, 0);
        _context.PSSetConstantBuffer(1, _shadowConstantBuffer);

        // Without shadows, slot t5 is unbound so no stale shadow image stays attached.
        if (shadows is null)
        {
            _context.PSUnsetShaderResource(5);
            return;
        }

        _context.PSSetShaderResource(5, shadows.View);
        // The comparison sampler comes from ShadowMaps, and SampleCmpLevelZero in SunShadow reads
        // through it.
        _context.PSSetSampler(1, shadows.Sampler);
    }


    /// <summary>
    /// Draws the parts of one model that belong to the current pass, setting shader, rasterizer,
    /// textures and object constants per part. Begin must have been called first.
    /// </summary>
    public void Draw(GpuModel model, Matrix4x4 world, Matrix4x4 viewProjection, Vector3 tint)
    {
        // Saves the matrix and buffer setup for models with nothing translucent to show.
        if (_pass == ModelPass.Translucent && !model.HasTranslucentParts)
            return;

        SetModel(model, world, viewProjection, tint, 0);

        foreach (var part in model.Parts)
        {
            var isTranslucent = part.BlendMode == MeshBlendMode.Translucent;
            // Translucent parts are drawn only in the translucent pass, and all others only
            // outside it.
            if (isTranslucent != (_pass == ModelPass.Translucent))
                continue;

            // Decal holes are never drawn in colour, and meshes in HiddenMeshes are skipped.
            if (part.BlendMode == MeshBlendMode.DecalHole || HiddenMeshes is { } hidden && hidden.Contains(part.Mesh))
                continue;

            // Layered terrain shading applies only to opaque parts that carry layers.
            var layered = part.Layers is not null && part.BlendMode == MeshBlendMode.Opaque;
            SetPixelShader(layered ? NormalsOutput ? _terrainNormalPixelShader : _terrainPixelShader
                : part.BlendMode switch
                {
                    MeshBlendMode.Cutout => NormalsOutput ? _cutoutNormalPixelShader : _cutoutPixelShader,
                    MeshBlendMode.Translucent => _translucentPixelShader,
                    _ => NormalsOutput ? _opaqueNormalPixelShader : _opaquePixelShader,
                });
            // Wireframe overrides everything. Opaque parts cull back faces. Translucent parts get
            // the depth-biased overlay only with standard depth and DecalOffset on. The rest are
            // drawn two-sided.
            SetRasterizer(Wireframe ? _wireframeRasterizerState
                : part.BlendMode == MeshBlendMode.Opaque ? _rasterizerState
                : isTranslucent && StandardDepth && DecalOffset ? _overlayRasterizerState
                : _doubleSidedRasterizerState);
            // Night-only emission follows Lighting.NightLights, so lamps and windows brighten as
            // night falls.
            var emission = part.Emission switch
            {
                MeshEmission.Always => 1f,
                MeshEmission.Night => Lighting.NightLights,
                _ => 0f,
            };
            // GTA IV .pso paints: slot colours in display space, multiplied into the mesh's working space.
            var paint = VehiclePaint is { } paints && part.PaintSlot != VehiclePaintSlot.None
                        && (int)part.PaintSlot < paints.Length
                ? paints[(int)part.PaintSlot]
                : Vector3.One;
            // HDR output works in linear colours, so display paint is raised to the power 2.2;
            // 0.5, for example, becomes about 0.218.
            if (Lighting.IsHdr && paint != Vector3.One)
                paint = new Vector3(MathF.Pow(paint.X, 2.2f), MathF.Pow(paint.Y, 2.2f), MathF.Pow(paint.Z, 2.2f));
            // Painted parts without a texture fall back to white, so the paint colour shows
            // unchanged.
            var paintDiffuse = VehiclePaint is not null && part.PaintSlot != VehiclePaintSlot.None;
            var highlight = HighlightedMesh == part.Mesh ? HighlightColor : Vector3.One;
            // Model tint, paint and highlight multiply together. For example, white paint hovered
            // gives (1.6, 1.25, 0.6).
            SetTint(tint * paint * highlight);

            // Untextured replaces only opaque parts' textures. Cut-out and translucent parts keep
            // theirs, so their alpha holes stay.
            var texture = Untextured && part.BlendMode == MeshBlendMode.Opaque
                ? _white
                : part.Texture ?? (part.VertexColored || paintDiffuse ? _white
                    : isTranslucent ? _untexturedTranslucent : _untextured);
            if (layered)
            {
                // The fourth layer is the blend mask; PSTerrain samples it from t4.
                var mask = part.Layers![3];
                // Vertex-only terrain ignores a mask even when one exists.
                var hasMask = mask is not null && part.TerrainMode != TerrainBlendMode.VertexOnly;
                // Terrain is packed as x mask on, y mask only, z layered blend, and w = 2 for a
                // tint palette. Terrain parts are never darkening decals.
                SetMesh(emission, part.BakedLighting, false, part.Character,
                    new Vector4(hasMask ? 1 : 0,
                        part.TerrainMode == TerrainBlendMode.MaskOnly ? 1 : 0,
                        part.TerrainMode == TerrainBlendMode.Layered ? 1 : 0,
                        part.Palette is not null ? 2 : 0));
                // Layers go to t1 to t3. A missing layer is filled with the colour texture, so
                // nothing stale from another part is sampled.
                for (var layer = 0; layer < 3; layer++)
                    _context.PSSetShaderResource((uint)(layer + 1), part.Layers![layer]?.View ?? texture.View);
                // Without a mask, the colour texture stands in at t4.
                _context.PSSetShaderResource(4, (mask ?? texture).View);
            }
            else
            {
                // Terrain.z marks vertex colouring. Terrain.w is 1 for a tint texture and 2 for a
                // palette, with the tint texture winning when both exist.
                SetMesh(emission, part.BakedLighting, part.DarkeningDecal, part.Character,
                    new Vector4(0, 0, part.VertexColored ? 1 : 0, part.TintTexture is not null ? 1 : part.Palette is not null ? 2 : 0));
                // The tint texture goes to t1, which the shader samples with the second texture
                // coordinates when Terrain.w is 1.
                if (part.TintTexture is not null)
                    _context.PSSetShaderResource(1, part.TintTexture.View);
            }
            // The palette goes to the vertex stage, because the vertex shader reads it once per
            // vertex.
            if (part.Palette is not null)
                _context.VSSetShaderResource(8, part.Palette.View);
            SetSurface(part.NormalTexture, part.SpecularTexture, part.Shine, part.Character);
            SetColorTexture(texture);
            // Uploaded once per part, after every setter has had its say.
            FlushConstants();
            // The part's slice of the shared index buffer, offset by its base vertex.
            _context.DrawIndexed((uint)part.IndexCount, (uint)part.FirstIndex, part.BaseVertex);
        }
    }

    /// <summary>Texture slots 6 (normal map) and 7 (specular map), with Surface packing what the shaders need of them.</summary>
    private void SetSurface(GpuTexture? normal, GpuTexture? specular, Vector2 shine, bool character)
    {
        // Surface.y is 0 with no specular map, 1 for characters (highlights only) and 2 for other
        // surfaces (highlights and sky mirroring). z and w carry highlight brightness and
        // tightness.
        var surface = new Vector4(
            normal is not null ? 1 : 0, specular is null ? 0 : character ? 1 : 2, shine.X, shine.Y);
        // Slots are bound only when a map exists. The flags in Surface keep the shader from
        // sampling an empty or stale slot.
        if (normal is not null)
            _context.PSSetShaderResource(6, normal.View);
        if (specular is not null)
            _context.PSSetShaderResource(7, specular.View);
        // Unchanged values leave the constants clean, so a run of similar parts skips buffer
        // writes.
        if (_constants.Surface == surface)
            return;

        _constants.Surface = surface;
        _constantsDirty = true;
    }

    /// <summary>Same transforms as <see cref="Draw"/>, drawn as object numbers.</summary>
    public void BeginPick()
    {
        // Picking shares the solid pass's depth test, culling and constants. Only the pixel
        // shaders differ.
        Begin(ModelPass.Solid);
        _context.OMSetBlendState(_blendState, new Color4(0, 0, 0, 0));
    }

    /// <summary>
    /// Draws one model's parts as its pick number, matching Draw's culling so the same pixels are
    /// covered.
    /// </summary>
    public void DrawPick(GpuModel model, Matrix4x4 world, Matrix4x4 viewProjection, uint pickId)
    {
        // Tint and mesh constants are not set per part here; only World and PickId matter to the
        // pick shaders.
        SetModel(model, world, viewProjection, Vector3.One, pickId);
        FlushConstants();
        foreach (var part in model.Parts)
        {
            // Darkening decals take the pick of the geometry under them.
            if (part.DarkeningDecal)
                continue;

            // Cut-out and translucent pick shaders clip by texture alpha. Translucent ones also
            // multiply in vertex alpha with a lower threshold.
            SetPixelShader(part.BlendMode switch
            {
                MeshBlendMode.Cutout => _pickCutoutPixelShader,
                MeshBlendMode.Translucent => _pickTranslucentPixelShader,
                _ => _pickOpaquePixelShader,
            });
            // Unlike Draw, this ignores Wireframe and DecalOffset, so picking follows the solid
            // geometry.
            SetRasterizer(part.BlendMode == MeshBlendMode.Opaque ? _rasterizerState
                : part.BlendMode == MeshBlendMode.Translucent && StandardDepth ? _overlayRasterizerState
                : _doubleSidedRasterizerState);
            // The alpha-clipping pick shaders need the same texture the colour pass used.
            SetColorTexture(part.Texture ?? _untextured);
            _context.DrawIndexed((uint)part.IndexCount, (uint)part.FirstIndex, part.BaseVertex);
        }
    }

    /// <summary>Writes the frame constants (camera matrix, lights, fog, weather) when the pass starts or the camera
    /// matrix changes, then the object's constants and its vertex streams.</summary>
    private unsafe void SetModel(GpuModel model, Matrix4x4 world, Matrix4x4 viewProjection, Vector3 tint, uint pickId)
    {
        // Written at a pass's first draw and whenever the matrix changes, such as each shadow
        // slice. Lighting changes in between are not picked up until then.
        if (!_frameWritten || viewProjection != _frameViewProjection)
        {
            // Fog is on only when FogDistance is positive. CameraFog.w is kept at least 1 so the
            // shader's 0.75 × w divisor never reaches zero. Output.y of 3 sets emissive brightness
            // in HDR.
            var frame = new FrameConstants
            {
                ViewProjection = viewProjection,
                LightDirection = new Vector4(Lighting.SunDirection, 0),
                SunColor = new Vector4(Lighting.SunColor, 0),
                SkyAmbient = new Vector4(Lighting.SkyAmbient, 0),
                GroundAmbient = new Vector4(Lighting.GroundAmbient, 0),
                FogColor = new Vector4(Lighting.Horizon, Lighting.FogDistance > 0 ? 1 : 0),
                CameraFog = new Vector4(CameraPosition, MathF.Max(Lighting.FogDistance, 1f)),
                FillDirection = new Vector4(Lighting.FillDirection, 0),
                FillColor = new Vector4(Lighting.FillColor, 0),
                RimDirection = new Vector4(Lighting.RimDirection, 0),
                RimColor = new Vector4(Lighting.RimColor, 0),
                ClassicLight = new Vector4(Lighting.ClassicAmbient, Lighting.ClassicNight),
                ClassicShade = new Vector4(Lighting.ClassicShadow, 0, 0, 0),
                Output = new Vector4(Lighting.IsHdr ? 1 : 0, 3, 0, 0),
                SkyTop = new Vector4(Lighting.Zenith, 0),
                FogSun = new Vector4(Lighting.FogSun, 0),
                SkySun = new Vector4(Lighting.Sun, 0),
                Weather = new Vector4(Lighting.Wetness, Lighting.Snow, Time, 0),
            };
            // WriteDiscard gives fresh memory, so the whole struct is written.
            var mapped = _context.Map(_frameBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
            Unsafe.Write(mapped.DataPointer.ToPointer(), frame);
            _context.Unmap(_frameBuffer, 0);
            _frameViewProjection = viewProjection;
            _frameWritten = true;
        }

        // World and pick number change with every model, so the constants are always marked dirty
        // here.
        _constants.World = world;
        _constants.Tint = new Vector4(tint, 1);
        _constants.PickId = pickId;
        _constantsDirty = true;

        // Skinned only with a skin stream and a pose to apply.
        var skinned = model.SkinBuffer is not null && BonePose is not null;
        // Skinned beats shadow: posed models use the skinned vertex shader in the shadow pass too,
        // and pair it with the skinned cut-out shader.
        var mode = skinned ? VertexMode.Skinned : _shadowPass ? VertexMode.Shadow : VertexMode.Plain;
        if (mode != _vertexMode)
            BindVertexMode(mode);
        // The bones are written before the draw; the palette maps shader slots to this model's
        // pose entries.
        if (skinned)
        {
            WriteBones(BonePose!, model.BonePalette);
            // Stream 1 holds the 8-byte skin vertices, read alongside stream 0.
            _context.IASetVertexBuffer(1, model.SkinBuffer!, (uint)sizeof(SkinVertex), 0);
        }
        _context.IASetVertexBuffer(0, model.VertexBuffer, (uint)sizeof(ModelVertex), 0);
        // 16-bit index format, matching the ushort indices that Prepare stores.
        _context.IASetIndexBuffer(model.IndexBuffer, Format.R16_UInt, 0);
    }

    /// <summary>Three rows per palette slot: the columns of its bone's pose matrix, which the shader dots with the
    /// position.</summary>
    private unsafe void WriteBones(Matrix4x4[] pose, int[]? palette)
    {
        // Without a palette, slots map straight to pose entries, up to 255 of them.
        var count = Math.Min(palette?.Length ?? pose.Length, MaxBones);
        var rows = _boneRows;
        for (var slot = 0; slot < count; slot++)
        {
            var bone = palette is null ? slot : palette[slot];
            // A palette bone beyond the pose array falls back to entry 0 instead of reading past
            // its end.
            ref var m = ref pose[bone < pose.Length ? bone : 0];
            // Twelve floats per slot, three float4 rows, matching the index × 3 addressing in
            // VSSkinned.
            var o = slot * 12;
            // System.Numerics multiplies row vectors, so x' = x·M11 + y·M21 + z·M31 + M41. Storing
            // each column as a row lets the shader's dot with (p, 1) give exactly that result.
            rows[o] = m.M11;      rows[o + 1] = m.M21; rows[o + 2] = m.M31; rows[o + 3] = m.M41;
            rows[o + 4] = m.M12;  rows[o + 5] = m.M22; rows[o + 6] = m.M32; rows[o + 7] = m.M42;
            rows[o + 8] = m.M13;  rows[o + 9] = m.M23; rows[o + 10] = m.M33; rows[o + 11] = m.M43;
        }

        var mapped = _context.Map(_boneBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        // Only the filled slots are copied; the destination span covers the whole mapped buffer.
        new ReadOnlySpan<float>(rows, 0, count * 12).CopyTo(new Span<float>(mapped.DataPointer.ToPointer(), MaxBones * 12));
        _context.Unmap(_boneBuffer, 0);
        // Bound to b3 for VSSkinned after each write.
        _context.VSSetConstantBuffer(3, _boneBuffer);
    }

    /// <summary>
    /// Called per part, after SetModel has stored the model's own tint.
    /// </summary>
    private void SetTint(Vector3 tint)
    {
        var value = new Vector4(tint, 1);
        // An equal tint keeps the constants clean.
        if (_constants.Tint == value)
            return;

        _constants.Tint = value;
        _constantsDirty = true;
    }

    /// <summary>
    /// Packs Emission as x own light, y lighting mode (0, 1 or 2), z darkening decal and w
    /// character, stored together with the part's Terrain vector.
    /// </summary>
    private void SetMesh(float emission, int bakedLighting, bool darkeningDecal, bool character, Vector4 terrain)
    {
        var value = new Vector4(emission, bakedLighting, darkeningDecal ? 1 : 0, character ? 1 : 0);
        if (_constants.Emission == value && _constants.Terrain == terrain)
            return;

        _constants.Emission = value;
        _constants.Terrain = terrain;
        _constantsDirty = true;
    }

    /// <summary>Flushed once per draw, after its state is pinned (the buffer keeps its contents between writes).</summary>
    private unsafe void FlushConstants()
    {
        // Clean constants mean the GPU buffer already matches, so consecutive draws of similar
        // parts write nothing.
        if (!_constantsDirty)
            return;

        _constantsDirty = false;
        var mapped = _context.Map(_objectBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
        Unsafe.Write(mapped.DataPointer.ToPointer(), _constants);
        _context.Unmap(_objectBuffer, 0);
    }

    /// <summary>
    /// Releases everything the constructor created. Models from Upload and textures from
    /// UploadTexture are not released here.
    /// </summary>
    public void Dispose()
    {
        _untextured.Dispose();
        _white.Dispose();
        _untexturedTranslucent.Dispose();
        _samplerState.Dispose();
        _translucentBlendState.Dispose();
        _blendState.Dispose();
        _translucentDepthStencilState.Dispose();
        _depthStencilState.Dispose();
        _rasterizerState.Dispose();
        _doubleSidedRasterizerState.Dispose();
        _overlayRasterizerState.Dispose();
        _wireframeRasterizerState.Dispose();
        _frameBuffer.Dispose();
        _objectBuffer.Dispose();
        _shadowConstantBuffer.Dispose();
        _shadowRasterizerState.Dispose();
        _shadowDepthStencilState.Dispose();
        _shadowCutoutPixelShader.Dispose();
        _shadowSkinnedCutoutPixelShader.Dispose();
        _shadowVertexShader.Dispose();
        _shadowInputLayout.Dispose();
        _inputLayout.Dispose();
        _skinnedInputLayout.Dispose();
        _skinnedVertexShader.Dispose();
        _boneBuffer.Dispose();
        _pickTranslucentPixelShader.Dispose();
        _pickCutoutPixelShader.Dispose();
        _pickOpaquePixelShader.Dispose();
        _translucentPixelShader.Dispose();
        _cutoutPixelShader.Dispose();
        _opaquePixelShader.Dispose();
        _terrainPixelShader.Dispose();
        _opaqueNormalPixelShader.Dispose();
        _terrainNormalPixelShader.Dispose();
        _cutoutNormalPixelShader.Dispose();
        _vertexShader.Dispose();
    }

    /// <summary>
    /// Field order and sizes match the plain input layout; together they make the 48-byte stride.
    /// </summary>
    private readonly struct ModelVertex
    {
        public readonly Vector3 Position;
        public readonly Vector3 Normal;
        public readonly Vector2 TexCoord;
        public readonly uint Color;
        public readonly uint Weights;
        public readonly Vector2 MaskTexCoord;

        public ModelVertex(Vector3 position, Vector3 normal, Vector2 texCoord, Vector4 color, Vector4 weights,
            Vector2 maskTexCoord)
        {
            Position = position;
            Normal = normal;
            TexCoord = texCoord;
            // Colours are stored as four bytes, red lowest, which the R8G8B8A8_UNorm elements read
            // back as 0 to 1.
            Color = Pack(color);
            Weights = Pack(weights);
            MaskTexCoord = maskTexCoord;
        }

        /// <summary>
        /// Each channel is multiplied by 255, rounded and clamped, so values outside 0 to 1 end at
        /// 0 or 255.
        /// </summary>
        private static uint Pack(Vector4 c)
        {
            uint Byte(float v) => (uint)Math.Clamp(MathF.Round(v * 255), 0, 255);
            return Byte(c.X) | Byte(c.Y) << 8 | Byte(c.Z) << 16 | Byte(c.W) << 24;
        }
    }

    /// <summary>Skin stream of a skinned model: four bone indices and four weights per vertex, packed in bytes.
    /// Unweighted vertices stay at 0, 0 (the shader then leaves the vertex as it is).</summary>
    private readonly struct SkinVertex
    {
        /// <summary>
        /// Four 8-bit palette slots, slot k in byte k.
        /// </summary>
        public readonly uint Bones;
        /// <summary>
        /// Four 8-bit weights packed by PackWeights.
        /// </summary>
        public readonly uint Weights;

        public SkinVertex(uint bones, uint weights)
        {
            Bones = bones;
            Weights = weights;
        }
    }

#pragma warning disable CS0169 // The fields only give the buffer its constant-buffer layout.
    // Must match the cbuffer layout above (16-byte rows).
    private struct FrameConstants
    {
        /// <summary>
        /// Matrix4x4 is laid out row by row, while an HLSL cbuffer matrix is read column-major by
        /// default. The shader therefore sees the transpose, and its mul(matrix, vector) equals the
        /// row-vector product used on the CPU.
        /// </summary>
        public Matrix4x4 ViewProjection;
        public Vector4 LightDirection;
        public Vector4 SunColor;
        public Vector4 SkyAmbient;
        public Vector4 GroundAmbient;
        public Vector4 FogColor;
        public Vector4 CameraFog;
        public Vector4 FillDirection;
        public Vector4 FillColor;
        public Vector4 RimDirection;
        public Vector4 RimColor;
        public Vector4 ClassicLight;  // First trilogy pre-lit surfaces: ambient light added, night colours blend.
        public Vector4 ClassicShade;
        public Vector4 Output;
        public Vector4 SkyTop;
        public Vector4 FogSun;
        public Vector4 SkySun;
        public Vector4 Weather;
    }

    private struct ObjectConstants
    {
        public Matrix4x4 World;
        public Vector4 Tint;
        /// <summary>
        /// Followed by three padding uints that fill the 16-byte row of uint4 PickId, so Emission
        /// starts on its own row.
        /// </summary>
        public uint PickId;
        private readonly uint _padding1;
        private readonly uint _padding2;
        private readonly uint _padding3;
        public Vector4 Emission;
        public Vector4 Terrain;  // x: blend mask enabled, y: mask only, z: vertex colour / layered blend, w: tint texture (1) or palette (2).
        public Vector4 Surface;  // x: normal map, y: specular map, z: highlight brightness, w: highlight tightness.
    }

    private struct ShadowConstants
    {
        /// <summary>
        /// Three matrices in a row match float4x4 ShadowMatrix[3]; each takes four rows with no
        /// extra padding.
        /// </summary>
        public Matrix4x4 Cascade0;
        public Matrix4x4 Cascade1;
        public Matrix4x4 Cascade2;
        /// <summary>xyz: far end of each slice (m along the view direction), w: 1 (shadows on).</summary>
        public Vector4 Splits;
        /// <summary>
        /// xyz are the slices' texel sizes; w is one over the image size, for example 1/2048 ≈
        /// 0.000488, used for filter offsets.
        /// </summary>
        public Vector4 Texels;
        /// <summary>
        /// Only xyz are used; w stays 0.
        /// </summary>
        public Vector4 Forward;
    }
#pragma warning restore CS0169
}
