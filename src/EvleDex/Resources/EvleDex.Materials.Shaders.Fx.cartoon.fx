// Toon shading through ramps: N.L looks up the fill bands, the highlight term the specular ramp, N.V the black edge;
// DiffuseTechnique multiplies by the diffuse texture, BaseTechnique does without.
float4x4 WorldViewProj, World, DiffuseMatrix;
float4 specColor = {1, 1, 1, 1}, lightColor = {1, 1, 1, 1};
float3 eyePos, lightVector = {0, 0, 1};
bool isLightPoint;
float fogStart = 1, fogEnd = 1000;
texture TextureFill, TextureEdge, TextureSpecular, TextureDiffuse;

sampler fillSampler = sampler_state { Texture = <TextureFill>; MinFilter = Point; MagFilter = Point; AddressU = Clamp; AddressV = Clamp; };
sampler edgeSampler = sampler_state { Texture = <TextureEdge>; MinFilter = Point; MagFilter = Point; AddressU = Clamp; AddressV = Clamp; };
sampler specularSampler = sampler_state { Texture = <TextureSpecular>; MinFilter = Point; MagFilter = Point; AddressU = Clamp; AddressV = Clamp; };
sampler diffuseSampler = sampler_state { Texture = <TextureDiffuse>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };

struct VS_OUT
{
    float4 Pos : POSITION;
    float3 Ramps : TEXCOORD0;  // fill, specular and edge coordinates
    float2 UV : TEXCOORD1;
    float Fog : FOG;
};

VS_OUT VS(float3 pos : POSITION, float3 normal : NORMAL, float2 uv : TEXCOORD0)
{
    VS_OUT o;
    float3 p = mul(float4(pos, 1), World).xyz;
    float3 n = normalize(mul(normal, (float3x3)World));
    float3 l = isLightPoint ? normalize(lightVector - p) : -normalize(lightVector);
    float3 v = normalize(eyePos - p);
    o.Pos = mul(float4(pos, 1), WorldViewProj);
    o.Ramps = float3(saturate(dot(n, l)), pow(saturate(dot(reflect(-l, n), v)), 8), saturate(dot(n, v)));
    o.UV = mul(float4(uv, 1, 0), DiffuseMatrix).xy;
    o.Fog = saturate((fogEnd - o.Pos.z) / (fogEnd - fogStart));
    return o;
}

float4 Toon(VS_OUT i)
{
    float3 c = tex1D(fillSampler, i.Ramps.x).rgb * lightColor.rgb + tex1D(specularSampler, i.Ramps.y).rgb * specColor.rgb;
    return float4(c * tex1D(edgeSampler, i.Ramps.z).rgb, 1);
}

float4 BasePS(VS_OUT i) : COLOR { return Toon(i); }

float4 DiffusePS(VS_OUT i) : COLOR { return Toon(i) * tex2D(diffuseSampler, i.UV); }

technique DiffuseTechnique
{
    pass P0
    {
        VertexShader = compile vs_1_1 VS();
        PixelShader = compile ps_2_0 DiffusePS();
    }
}

technique BaseTechnique
{
    pass P0
    {
        VertexShader = compile vs_1_1 VS();
        PixelShader = compile ps_2_0 BasePS();
    }
}
