// Black and white: the luminance of the scene (bound on stage 0), quantized to level grey steps.
float level = 256.0f;

sampler SceneSampler : register(s0);

float4 GreyPS(float2 uv : TEXCOORD0) : COLOR
{
    float grey = dot(tex2D(SceneSampler, uv).rgb, float3(0.299, 0.587, 0.114));
    grey = floor(grey * level) / level;
    return float4(grey, grey, grey, 1);
}

void QuadVS(float3 position : POSITION, float2 uv : TEXCOORD0, out float4 oPosition : POSITION, out float2 oUV : TEXCOORD0)
{
    oPosition = float4(position, 1);
    oUV = uv;
}

technique BlackAndWhite
{
    pass P0
    {
        VertexShader = compile vs_1_1 QuadVS();
        PixelShader = compile ps_2_0 GreyPS();
    }
}
