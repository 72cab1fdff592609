// Hardware shadow maps: the Gen techniques draw the casters' depths into the light's depth texture,
// the Use techniques draw the receivers again and darken them with ShadowColor where the depth
// comparison (tex2Dproj on the depth texture) finds them behind a caster. The Opacity variants drop
// the texels that the opacity map's alpha test rejects.
float4x4 WorldViewProj;
float4x4 TexTransform;
float4x4 OpacityTransform;
float4 ShadowColor = { 0, 0, 0, 1 };

texture ShadowMap;
texture OpacityMap;

sampler ShadowSampler = sampler_state { Texture = <ShadowMap>; MinFilter = Linear; MagFilter = Linear; AddressU = Clamp; AddressV = Clamp; };
sampler OpacitySampler = sampler_state { Texture = <OpacityMap>; MinFilter = Linear; MagFilter = Linear; };

struct GenOut
{
    float4 Position : POSITION;
    float2 UV : TEXCOORD0;
};

GenOut GenVS(float4 position : POSITION, float2 uv : TEXCOORD0)
{
    GenOut o;
    o.Position = mul(position, WorldViewProj);
    o.UV = mul(float4(uv, 1, 1), OpacityTransform).xy;
    return o;
}

float4 GenPS() : COLOR
{
    return 0;
}

float4 GenOpacityPS(float2 uv : TEXCOORD0) : COLOR
{
    return tex2D(OpacitySampler, uv);
}

struct UseOut
{
    float4 Position : POSITION;
    float4 ShadowUV : TEXCOORD0;
    float2 UV : TEXCOORD1;
};

UseOut UseVS(float4 position : POSITION, float2 uv : TEXCOORD0)
{
    UseOut o;
    o.Position = mul(position, WorldViewProj);
    o.ShadowUV = mul(position, TexTransform);
    o.UV = mul(float4(uv, 1, 1), OpacityTransform).xy;
    return o;
}

float4 UsePS(float4 shadowUV : TEXCOORD0) : COLOR
{
    float lit = tex2Dproj(ShadowSampler, shadowUV).r;
    return float4(ShadowColor.rgb, 1 - lit);
}

float4 UseOpacityPS(float4 shadowUV : TEXCOORD0, float2 uv : TEXCOORD1) : COLOR
{
    float lit = tex2Dproj(ShadowSampler, shadowUV).r;
    return float4(ShadowColor.rgb, (1 - lit) * tex2D(OpacitySampler, uv).a);
}

technique GenHardwareShadowMap
{
    pass P0
    {
        VertexShader = compile vs_2_0 GenVS();
        PixelShader = compile ps_2_0 GenPS();
    }
}

technique UseHardwareShadowMap
{
    pass P0
    {
        AlphaBlendEnable = true;
        SrcBlend = SrcAlpha;
        DestBlend = InvSrcAlpha;
        ZFunc = LessEqual;
        VertexShader = compile vs_2_0 UseVS();
        PixelShader = compile ps_2_0 UsePS();
    }
}

technique GenHardwareShadowMapOpacity
{
    pass P0
    {
        AlphaTestEnable = true;
        AlphaFunc = GreaterEqual;
        VertexShader = compile vs_2_0 GenVS();
        PixelShader = compile ps_2_0 GenOpacityPS();
    }
}

technique UseHardwareShadowMapOpacity
{
    pass P0
    {
        AlphaBlendEnable = true;
        SrcBlend = SrcAlpha;
        DestBlend = InvSrcAlpha;
        ZFunc = LessEqual;
        VertexShader = compile vs_2_0 UseVS();
        PixelShader = compile ps_2_0 UseOpacityPS();
    }
}
