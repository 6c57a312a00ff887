// The editor's scene pass: a mesh shaded as the view's shading mode asks (Flags.w, ShadingMode):
// the GTA look (its material's colour or texture, tint palette and relief, lit by the sun with its
// shadow, the sky's ambient from above and below and the scene's lights, hazed), plain shading,
// vertex colours, normals, a UV checker or one flat colour. The world and the pick id come per
// instance. PSPick writes the pick id and the depth instead; PSShadow the depth from the sun.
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
    float4 Flags;      // x textured, y cutout, z clip boxes, w the shading mode
    float4 Look;       // x 1 filmic, y 1 tint palette, z relief height scale, w relief bias
    float4 Output;     // x 1: linear colour for the HDR target, 2: the map look's colour times the exposure (no tone curve of its own either way),
                       // y the number of scene lights, z 1: sun shadows, w the shadow strength
    float4 FogColour;  // w how thick the haze gets (0 off)
    float4 FogRange;   // x start, y end (m from the eye)
    float4 FogSun;     // rgb the haze's colour added toward the sun, along SunDir
    row_major float4x4 ShadowVP[3];
    float4 ShadowTexel; // xyz a texel of each slice (m; 0 the slice is unused), w 1 / the map's size
    float4 ShadowFirst; // x the array slice of the first of the three
};
// The scene's lights (ViewLight), at most 32.
cbuffer SceneLights : register(b1)
{
    float4 LightPos[32];    // xyz position, w range
    float4 LightDir[32];    // xyz where a spot or capsule points, w kind: 0 point, 1 capsule, 2 spot
    float4 LightColour[32]; // rgb colour, w falloff exponent
    float4 LightCone[32];   // x cos inner, y cos outer, z capsule half length, w diffuse factor
};
// The clip boxes, lows in texels 0-15 and highs in 16-31: what is drawn inside one is cut away.
Texture2D Clips : register(t1);
Texture2D Diffuse : register(t0);
Texture2D Palette : register(t2);
Texture2D Height : register(t3);
Texture2DArray<float> ShadowMap : register(t4);
SamplerState Wrap : register(s0);
SamplerComparisonState ShadowCmp : register(s1);

struct VSIn
{
    float3 pos : POSITION; float3 n : NORMAL; float4 col : COLOR; float2 uv : TEXCOORD0; float4 tan : TANGENT;
    float4 w0 : WORLD0; float4 w1 : WORLD1; float4 w2 : WORLD2; float4 w3 : WORLD3;
    uint id : PICKID; // the instance's pick id
};
struct VSOut
{
    float4 pos : SV_POSITION; float3 wp : TEXCOORD0; float3 n : TEXCOORD1; float2 uv : TEXCOORD2;
    nointerpolation uint id : TEXCOORD3; float4 col : COLOR0; float3 palette : COLOR1; float3 t : TEXCOORD4; float3 b : TEXCOORD5;
};

VSOut VSMain(VSIn i)
{
    float4x4 world = float4x4(i.w0, i.w1, i.w2, i.w3);
    VSOut o;
    float4 wp = mul(float4(i.pos, 1), world);
    o.wp = wp.xyz;
    o.pos = mul(wp, ViewProj);
    o.n = mul(float4(i.n, 0), world).xyz;
    o.t = mul(float4(i.tan.xyz, 0), world).xyz;
    o.b = cross(o.n, o.t) * (i.tan.w < 0 ? -1 : 1);
    o.uv = i.uv;
    o.id = i.id;
    o.col = i.col;
    // Tint palette (_tnt materials): the column picked by the vertex colour's blue, read per vertex.
    o.palette = Look.y > 0.5 ? Palette.Load(int3(min(i.col.b * 255 + 0.5, 255), 0, 0)).rgb : 1;
    return o;
}

bool Clipped(float3 wp)
{
    for (int k = 0; k < (int)Flags.z; k++)
    {
        float4 lo = Clips.Load(int3(k, 0, 0)), hi = Clips.Load(int3(k + 16, 0, 0));
        if (all(wp >= lo.xyz) && all(wp <= hi.xyz)) return true;
    }
    return false;
}

// 1 in the sun, 0 in the shade: the finest shadow slice that holds the point, 3 x 3 filtered.
float SunShadow(float3 wp, float3 n)
{
    float best = 1e9, slice = -1;
    float3 q = 0;
    for (int s = 0; s < 3; s++)
    {
        float texel = ShadowTexel[s];
        if (texel <= 0 || texel >= best) continue;
        float4 p = mul(float4(wp + n * (1.5 * texel), 1), ShadowVP[s]);
        float2 uv = p.xy * float2(0.5, -0.5) + 0.5;
        if (any(uv < 0) || any(uv > 1) || p.z < 0 || p.z > 1) continue;
        best = texel; slice = s + ShadowFirst.x; q = float3(uv, p.z);
    }
    if (slice < 0) return 1;
    float sum = 0;
    [unroll] for (int y = -1; y <= 1; y++)
        [unroll] for (int x = -1; x <= 1; x++)
            sum += ShadowMap.SampleCmpLevelZero(ShadowCmp, float3(q.xy + float2(x, y) * ShadowTexel.w, slice), q.z - 2 * ShadowTexel.w);
    return sum / 9;
}

// What the scene's lights add on a surface of colour c: each as its kind, range, cone and falloff say.
float3 SceneLight(float3 wp, float3 n, float3 c)
{
    float3 sum = 0;
    for (int k = 0; k < (int)Output.y; k++)
    {
        float3 p = LightPos[k].xyz, dir = LightDir[k].xyz;
        if (LightDir[k].w == 1) p += dir * clamp(dot(wp - p, dir), -LightCone[k].z, LightCone[k].z); // capsule: its nearest point
        float3 d = p - wp;
        float dist = length(d), range = LightPos[k].w;
        if (dist >= range) continue;
        float3 l = d / max(dist, 1e-4);
        float a = pow(saturate(1 - dist / range), max(LightColour[k].w, 0.01) * 0.25);
        if (LightDir[k].w == 2) a *= smoothstep(LightCone[k].y, max(LightCone[k].x, LightCone[k].y + 1e-3), dot(-l, dir));
        sum += c * LightColour[k].rgb * (a * LightCone[k].w * saturate(dot(n, l)));
    }
    return sum;
}

struct PSOut { float4 c : SV_Target; };

PSOut PSMain(VSOut i)
{
    PSOut o;
    if (Flags.z > 0.5 && Clipped(i.wp)) discard;
    int mode = (int)Flags.w;
    float3 n = normalize(i.n);
    float3 toEye = normalize(Eye.xyz - i.wp);
    // A face seen from behind has its normal turned away from the eye.
    bool back = dot(n, toEye) < 0;
    if (back) n = -n;
    float2 uv = i.uv;
    // Relief: the texture coordinates moved along the view by the height map (parallax).
    if (mode == 0 && Look.z > 0)
    {
        float3 t = normalize(i.t), b = normalize(i.b);
        float3 v = float3(dot(toEye, t), dot(toEye, b), dot(toEye, n));
        uv += v.xy / max(v.z, 0.2) * (Height.Sample(Wrap, uv).r * Look.z - Look.w);
    }
    float4 c = Colour;
    if (Flags.x > 0.5) c *= Diffuse.Sample(Wrap, uv);
    if (Flags.y > 0.5 && c.a < 0.5) discard;
    if (mode == 0) c.rgb *= i.palette;
    if (mode == 2) c.rgb = i.col.rgb;
    if (mode == 3) c.rgb = n * 0.5 + 0.5;
    if (mode == 4) // a checker of 8 x 8 squares a UV tile, reddish to bluish along u
        c.rgb = lerp(0.25, 0.9, fmod(abs(dot(floor(i.uv * 8), 1)), 2)) * lerp(float3(1, 0.6, 0.5), float3(0.5, 0.8, 1), frac(i.uv.x));
    c.rgb = lerp(c.rgb, Tint.rgb, Tint.a);
    if (FaceFront.w > 0.5) c.rgb = back ? FaceBack.rgb : FaceFront.rgb;
    // Vertex colours, normals and flat colours show as they are, unlit.
    if (mode == 2 || mode == 3 || mode == 5) { o.c = c; return o; }
    if (Output.x == 1) c.rgb = pow(abs(c.rgb), 2.2);
    float3 l = normalize(SunDir.xyz);
    float3 h = normalize(l + toEye);
    float sun = saturate(dot(n, l));
    if (mode == 0 && Output.z > 0.5 && sun > 0) sun *= lerp(1, SunShadow(i.wp, n), Output.w);
    float3 amb = lerp(AmbDown.rgb, AmbUp.rgb, n.z * 0.5 + 0.5) + AmbUp.w;
    float3 lit = c.rgb * (amb + SunColour.rgb * sun) + SunColour.rgb * pow(saturate(dot(n, h)), 32) * 0.15 * sun;
    if (mode == 0) lit += SceneLight(i.wp, n, c.rgb);
    // The HDR target takes linear light; otherwise the sun is brighter than 1 and exposure rolls
    // the light off toward white (1 - e^-x), or the filmic curve gives it a toe and a soft shoulder.
    float3 x = lit * Eye.w;
    if (Output.x == 1) o.c = float4(lit, c.a);
    else if (Output.x == 2) o.c = float4(saturate(x), c.a);
    else if (Look.x > 0.5) { x *= 0.6; o.c = float4(saturate(x * (2.51 * x + 0.03) / (x * (2.43 * x + 0.59) + 0.14)), c.a); }
    else o.c = float4(1 - exp(-x), c.a);
    // Haze: from its start to its end the surface fades into the fog colour (as the sky shows it,
    // so after the tone curve), brighter toward the sun.
    if (mode == 0 && FogColour.w > 0)
    {
        float f = saturate((length(i.wp - Eye.xyz) - FogRange.x) / max(FogRange.y - FogRange.x, 1e-3));
        float toward = saturate(dot(normalize(float3(i.wp.xy - Eye.xy, 0) + 1e-5), normalize(float3(SunDir.xy, 0) + 1e-5)));
        f = f * f * (3 - 2 * f);
        if (Output.x == 1) f = pow(f, 1.5); // blended in linear colours the haze would look thicker
        o.c.rgb = lerp(o.c.rgb, FogColour.rgb + FogSun.rgb * pow(toward, 8), f * FogColour.w);
    }
    return o;
}

struct PickOut { uint id : SV_Target0; float depth : SV_Target1; };

PickOut PSPick(VSOut i)
{
    if (Flags.z > 0.5 && Clipped(i.wp)) discard;
    PickOut o;
    o.id = i.id;
    o.depth = i.pos.z;
    return o;
}

// The shadow map's depth: only the see-through texels of a cutout are left out.
void PSShadow(VSOut i)
{
    if (Diffuse.Sample(Wrap, i.uv).a < 0.5) discard;
}
