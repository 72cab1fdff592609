// Fur shells: each draw pushes the surface ScaleFactor along its normal and shows the fur texture's speckles
// (alpha-tested by the engine); FurTechniqueLight shades them with one light.
float4x4 WorldViewProj, World, FurMatrix;
float ScaleFactor;
float3 Light_WS, eyePos;
float4 LightColor = {1, 1, 1, 1};
bool OmniLight;
float fogStart = 1, fogEnd = 1000;
texture FurTexture;

sampler furSampler = sampler_state { Texture = <FurTexture>; MinFilter = Point; MagFilter = Point; AddressU = Wrap; AddressV = Wrap; };

struct VS_OUT
{
    float4 Pos : POSITION;
    float4 Color : COLOR0;
    float2 UV : TEXCOORD0;
    float Fog : FOG;
};

VS_OUT Shell(float3 pos, float3 normal, float2 uv, bool lit)
{
    VS_OUT o;
    float3 p = pos + normal * ScaleFactor;
    float3 pw = mul(float4(p, 1), World).xyz, n = normalize(mul(normal, (float3x3)World));
    float3 l = OmniLight ? normalize(Light_WS - pw) : -normalize(Light_WS);
    o.Pos = mul(float4(p, 1), WorldViewProj);
    o.Color = lit ? float4(LightColor.rgb * saturate(dot(n, l)), 1) : 1;
    o.UV = mul(float4(uv, 1, 0), FurMatrix).xy;
    o.Fog = saturate((fogEnd - o.Pos.z) / (fogEnd - fogStart));
    return o;
}

VS_OUT VS(float3 pos : POSITION, float3 normal : NORMAL, float2 uv : TEXCOORD0) { return Shell(pos, normal, uv, false); }

VS_OUT LightVS(float3 pos : POSITION, float3 normal : NORMAL, float2 uv : TEXCOORD0) { return Shell(pos, normal, uv, true); }

float4 PS(VS_OUT i) : COLOR { return tex2D(furSampler, i.UV) * i.Color; }

technique FurTechnique
{
    pass P0
    {
        VertexShader = compile vs_1_1 VS();
        PixelShader = compile ps_2_0 PS();
    }
}

technique FurTechniqueLight
{
    pass P0
    {
        VertexShader = compile vs_1_1 LightVS();
        PixelShader = compile ps_2_0 PS();
    }
}
