// Gaussian splats: one screen-aligned quad per splat (a four-vertex strip per instance), drawn
// back to front in the sorted order and blended premultiplied. Each splat is four float4:
// position + alpha, colour, and the six terms of its 3D covariance.
cbuffer SplatVars : register(b0)
{
    float4x4 WorldView;
    float4x4 Proj;
    float4 Screen;  // xy target size, zw focal lengths in pixels
    float4 Look;    // x size, y opacity, z brightness, w 1 for orthographic
    float4 Look2;   // x least opacity, y crop on, z near
    float4 CropMin;
    float4 CropMax;
};

Buffer<float4> Splats : register(t0);

struct VSOut
{
    float4 pos : SV_POSITION;
    float2 offset : TEXCOORD0;  // pixels from the centre, y up
    float3 conic : TEXCOORD1;   // inverse 2D covariance
    float4 col : COLOR0;
};

VSOut VSMain(uint splat : SPLAT, uint vid : SV_VertexID)
{
    VSOut o = (VSOut)0;
    float4 a = Splats.Load(splat * 4), c = Splats.Load(splat * 4 + 1);
    float4 s0 = Splats.Load(splat * 4 + 2), s1 = Splats.Load(splat * 4 + 3);
    float3 p = a.xyz;
    float alpha = saturate(a.w * Look.y);
    bool cropped = Look2.y > 0.5 && (any(p < CropMin.xyz) || any(p > CropMax.xyz));
    float4 t = mul(float4(p, 1), WorldView);
    float d = -t.z;
    if (cropped || alpha < Look2.x || (Look.w < 0.5 && d < Look2.z))
    {
        o.pos = float4(0, 0, -2, 1); // outside the clip volume: nothing is drawn
        return o;
    }
    float3x3 cov = float3x3(s0.x, s0.y, s0.z, s0.y, s0.w, s1.x, s0.z, s1.x, s1.y) * (Look.x * Look.x);
    float3x3 m = (float3x3)WorldView;
    float3x3 viewCov = mul(transpose(m), mul(cov, m));
    float2x3 j = Look.w > 0.5
        ? float2x3(Screen.z, 0, 0, 0, Screen.w, 0)
        : float2x3(Screen.z / d, 0, Screen.z * t.x / (d * d), 0, Screen.w / d, Screen.w * t.y / (d * d));
    float2x2 c2 = mul(j, mul(viewCov, transpose(j)));
    c2[0][0] += 0.3; c2[1][1] += 0.3; // at least about a pixel
    float det = c2[0][0] * c2[1][1] - c2[0][1] * c2[1][0];
    if (det <= 0)
    {
        o.pos = float4(0, 0, -2, 1);
        return o;
    }
    float mid = 0.5 * (c2[0][0] + c2[1][1]);
    float radius = 3 * sqrt(mid + sqrt(max(mid * mid - det, 0.1)));
    float2 corner = float2((vid & 1) ? 1 : -1, (vid & 2) ? 1 : -1) * radius;
    float4 clip = mul(t, Proj);
    clip.xy += corner * 2 / Screen.xy * clip.w;
    o.pos = clip;
    o.offset = corner;
    o.conic = float3(c2[1][1], -c2[0][1], c2[0][0]) / det;
    o.col = float4(c.rgb * Look.z, alpha);
    return o;
}

float4 PSMain(VSOut i) : SV_Target
{
    float2 x = i.offset;
    float power = -0.5 * (i.conic.x * x.x * x.x + 2 * i.conic.y * x.x * x.y + i.conic.z * x.y * x.y);
    float a = min(0.99, i.col.a * exp(min(power, 0)));
    if (a < 1.0 / 255) discard;
    return float4(i.col.rgb * a, a);
}
