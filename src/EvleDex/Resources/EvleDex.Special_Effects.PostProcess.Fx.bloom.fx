// Bloom: pass 0 keeps the highlights of the scene in the quarter-size DownsampleMap, passes 1 and 2
// blur them horizontally into BlurMap and vertically back into DownsampleMap, pass 3 adds the glow to
// the scene on the final target.
float SceneIntensity = 1.0f;
float GlowIntensity = 1.0f;
float HighlightIntensity = 1.0f;
float HighlightThreshold = 1.0f;
float BlurWidth = 1.0f;
float2 WindowSize;

texture SceneMap;
texture DownsampleMap;
texture BlurMap;

sampler SceneSampler = sampler_state { Texture = <SceneMap>; MinFilter = Linear; MagFilter = Linear; AddressU = Clamp; AddressV = Clamp; };
sampler DownsampleSampler = sampler_state { Texture = <DownsampleMap>; MinFilter = Linear; MagFilter = Linear; AddressU = Clamp; AddressV = Clamp; };
sampler BlurSampler = sampler_state { Texture = <BlurMap>; MinFilter = Linear; MagFilter = Linear; AddressU = Clamp; AddressV = Clamp; };

struct VSOut
{
    float4 Position : POSITION;
    float2 UV : TEXCOORD0;
};

VSOut QuadVS(float3 position : POSITION, float2 uv : TEXCOORD0)
{
    VSOut o;
    o.Position = float4(position, 1);
    o.UV = uv;
    return o;
}

float4 HighlightsPS(float2 uv : TEXCOORD0) : COLOR
{
    float4 c = tex2D(SceneSampler, uv);
    return max(c - HighlightThreshold, 0) * HighlightIntensity;
}

float4 Blur(sampler s, float2 uv, float2 step)
{
    const float weights[5] = { 0.0545, 0.2442, 0.4026, 0.2442, 0.0545 };
    float4 sum = 0;
    for (int i = 0; i < 5; i++)
        sum += tex2D(s, uv + (i - 2) * step) * weights[i];
    return sum;
}

float4 BlurHPS(float2 uv : TEXCOORD0) : COLOR
{
    return Blur(DownsampleSampler, uv, float2(BlurWidth / WindowSize.x, 0));
}

float4 BlurVPS(float2 uv : TEXCOORD0) : COLOR
{
    return Blur(BlurSampler, uv, float2(0, BlurWidth / WindowSize.y));
}

float4 CompositePS(float2 uv : TEXCOORD0) : COLOR
{
    return tex2D(SceneSampler, uv) * SceneIntensity + tex2D(DownsampleSampler, uv) * GlowIntensity;
}

technique Bloom
{
    pass Highlights
    {
        VertexShader = compile vs_2_0 QuadVS();
        PixelShader = compile ps_2_0 HighlightsPS();
    }
    pass BlurHorizontal
    {
        VertexShader = compile vs_2_0 QuadVS();
        PixelShader = compile ps_2_0 BlurHPS();
    }
    pass BlurVertical
    {
        VertexShader = compile vs_2_0 QuadVS();
        PixelShader = compile ps_2_0 BlurVPS();
    }
    pass Composite
    {
        VertexShader = compile vs_2_0 QuadVS();
        PixelShader = compile ps_2_0 CompositePS();
    }
}
