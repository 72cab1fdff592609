// Glass: the cube map seen through the surface, reflected and refracted per channel (etas), mixed by the fresnel
// lookup of N.V, with an optional specular highlight of one light.
float4x4 WorldViewProj, World;
float3 Eye_PositionWS, Light_WS, etas = {0.8, 0.82, 0.84};
float reflectStrength = 1, refractStrength = 1, SpecularPower = 40;
float4 SpecularColor = {1, 1, 1, 1};
bool OmniLight, useSpecular;
float fogStart = 1, fogEnd = 1000;
texture cubeMap, fresnelTex;

samplerCUBE cubeSampler = sampler_state { Texture = <cubeMap>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };
sampler fresnelSampler = sampler_state { Texture = <fresnelTex>; MinFilter = Linear; MagFilter = Linear; AddressU = Clamp; };

struct VS_OUT
{
    float4 Pos : POSITION;
    float3 Normal : TEXCOORD0;
    float3 View : TEXCOORD1;
    float3 PosWS : TEXCOORD2;
    float Fog : FOG;
};

VS_OUT VS(float3 pos : POSITION, float3 normal : NORMAL)
{
    VS_OUT o;
    o.Pos = mul(float4(pos, 1), WorldViewProj);
    o.PosWS = mul(float4(pos, 1), World).xyz;
    o.Normal = mul(normal, (float3x3)World);
    o.View = o.PosWS - Eye_PositionWS;
    o.Fog = saturate((fogEnd - o.Pos.z) / (fogEnd - fogStart));
    return o;
}

float4 PS(VS_OUT i) : COLOR
{
    float3 n = normalize(i.Normal), v = normalize(i.View);
    float3 refracted;
    refracted.r = texCUBE(cubeSampler, refract(v, n, etas.r)).r;
    refracted.g = texCUBE(cubeSampler, refract(v, n, etas.g)).g;
    refracted.b = texCUBE(cubeSampler, refract(v, n, etas.b)).b;
    float3 reflected = texCUBE(cubeSampler, reflect(v, n)).rgb;
    float fresnel = tex1D(fresnelSampler, dot(n, -v)).r;
    float3 c = lerp(refracted * refractStrength, reflected * reflectStrength, fresnel);
    if (useSpecular)
    {
        float3 l = OmniLight ? normalize(Light_WS - i.PosWS) : -normalize(Light_WS);
        c += SpecularColor.rgb * pow(saturate(dot(reflect(v, n), l)), SpecularPower);
    }
    return float4(c, 1);
}

technique Glass
{
    pass P0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
