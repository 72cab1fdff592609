// Cartoon: the scene (bound on stage 0) with black outlines where the luminance changes by more than
// Threshold between pixels NPixels apart.
float2 QuadScreenSize;
float NPixels = 1.0f;
float Threshold = 1.0f;

sampler SceneSampler : register(s0);

float Luminance(float2 uv)
{
    return dot(tex2D(SceneSampler, uv).rgb, float3(0.299, 0.587, 0.114));
}

float4 EdgesPS(float2 uv : TEXCOORD0) : COLOR
{
    float2 d = NPixels / QuadScreenSize;
    float gx = Luminance(uv + float2(d.x, 0)) - Luminance(uv - float2(d.x, 0));
    float gy = Luminance(uv + float2(0, d.y)) - Luminance(uv - float2(0, d.y));
    float4 c = tex2D(SceneSampler, uv);
    return (gx * gx + gy * gy > Threshold * Threshold) ? float4(0, 0, 0, c.a) : c;
}

void QuadVS(float3 position : POSITION, float2 uv : TEXCOORD0, out float4 oPosition : POSITION, out float2 oUV : TEXCOORD0)
{
    oPosition = float4(position, 1);
    oUV = uv;
}

technique Cartoon
{
    pass P0
    {
        VertexShader = compile vs_1_1 QuadVS();
        PixelShader = compile ps_2_0 EdgesPS();
    }
}
