// Shader model 3 version of perpixel.fx.
// Per-pixel lighting, one light a pass: the first (mainPass) adds ambient, emissive, reflection, refraction and fog
// colour; the others only add their light (the engine blends them additively).
float4x4 World, WorldViewProjection, Projection;
float4x4 TextureMatrix1, TextureMatrix2, TextureMatrix3;
float4 AmbientColor, DiffuseColor = {1, 1, 1, 1}, SpecularColor, fogColor;
float SpecularPower = 40;
float3 Eye_PositionWS, Light_WS;
float BumpPower = 1, EmissiveLevel, DiffuseLevel = 1, AmbientLevel = 1, ReflectionLevel, RefractionLevel, RefractionIndex = 1;
float fogStart = 1, fogEnd = 1000;
bool useAmbient, useDiffuse, useSpecular, useBump, useReflection, useRefraction, useAmbientCanal2, useDiffuseCanal2, useBumpCanal2;
bool OmniLight, mainPass = true, useFog, vertexPaint;
texture diffuseTexture, bumpTexture, ambientTexture, refTexture, refractionTexture;

sampler diffuseSampler = sampler_state { Texture = <diffuseTexture>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };
sampler bumpSampler = sampler_state { Texture = <bumpTexture>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };
sampler ambientSampler = sampler_state { Texture = <ambientTexture>; MinFilter = Linear; MagFilter = Linear; MipFilter = Linear; };
samplerCUBE refSampler = sampler_state { Texture = <refTexture>; MinFilter = Linear; MagFilter = Linear; };
sampler refractionSampler = sampler_state { Texture = <refractionTexture>; MinFilter = Linear; MagFilter = Linear; };

struct VS_OUT
{
    float4 Pos : POSITION;
    float4 Color : COLOR0;
    float4 UV : TEXCOORD0;      // xy first set, zw second set
    float3 Normal : TEXCOORD1;
    float3 Tangent : TEXCOORD2;
    float3 PosWS : TEXCOORD3;
    float4 Screen : TEXCOORD4;  // w: fog factor
};

VS_OUT VS(float3 pos : POSITION, float3 normal : NORMAL, float2 uv0 : TEXCOORD0, float2 uv1 : TEXCOORD1,
    float3 tangent : TANGENT, float4 color : COLOR0)
{
    VS_OUT o;
    o.Pos = mul(float4(pos, 1), WorldViewProjection);
    o.Color = vertexPaint ? color : 1;
    o.UV = float4(uv0, uv1);
    o.Normal = mul(normal, (float3x3)World);
    o.Tangent = mul(tangent, (float3x3)World);
    o.PosWS = mul(float4(pos, 1), World).xyz;
    o.Screen = float4(o.Pos.xy / o.Pos.w * float2(0.5, -0.5) + 0.5, 0, saturate((fogEnd - o.Pos.z) / (fogEnd - fogStart)));
    return o;
}

float2 Map(float4x4 m, float4 uv, bool second) { return mul(float4(second ? uv.zw : uv.xy, 1, 0), m).xy; }

float4 PS(VS_OUT i) : COLOR
{
    float3 n = normalize(i.Normal);
    if (useBump)
    {
        float3 t = normalize(i.Tangent), b = cross(n, t);
        float3 h = tex2D(bumpSampler, Map(TextureMatrix2, i.UV, useBumpCanal2)).xyz * 2 - 1;
        n = normalize(lerp(n, h.x * t + h.y * b + h.z * n, BumpPower));
    }
    float3 l = OmniLight ? normalize(Light_WS - i.PosWS) : -normalize(Light_WS);
    float3 v = normalize(Eye_PositionWS - i.PosWS);
    float4 albedo = i.Color;
    if (useDiffuse) albedo *= lerp(1, tex2D(diffuseSampler, Map(TextureMatrix1, i.UV, useDiffuseCanal2)), DiffuseLevel);
    float3 c = DiffuseColor.rgb * saturate(dot(n, l)) * albedo.rgb;
    if (useSpecular) c += SpecularColor.rgb * pow(saturate(dot(reflect(-l, n), v)), SpecularPower);
    if (mainPass)
    {
        float3 ambient = AmbientColor.rgb;
        if (useAmbient) ambient *= lerp(1, tex2D(ambientSampler, Map(TextureMatrix3, i.UV, useAmbientCanal2)).rgb, AmbientLevel);
        c += (ambient + EmissiveLevel) * albedo.rgb;
        if (useReflection) c += texCUBE(refSampler, reflect(-v, n)).rgb * ReflectionLevel;
        if (useRefraction) c = lerp(c, tex2D(refractionSampler, i.Screen.xy + n.xy * (RefractionIndex - 1)).rgb, RefractionLevel);
        if (useFog) c = lerp(fogColor.rgb, c, i.Screen.w);
    }
    else if (useFog) c *= i.Screen.w;
    return float4(c, DiffuseColor.a * albedo.a);
}

technique PerPixel
{
    pass P0
    {
        VertexShader = compile vs_3_0 VS();
        PixelShader = compile ps_3_0 PS();
    }
}
