// Shadow volumes extruded on the GPU from NovaVertexShadow (position, face normal): a vertex whose
// face looks away from the light is pushed away from it (to the far clip plane for a point light,
// to infinity along the light direction otherwise). The stencil states are set by the engine.
float3 g_vLightView;
float4x4 g_mWorldView;
float4x4 g_mProj;
float4x4 g_mWorldViewProjection;
float g_fFarClip;
bool g_bLightTypePosition = true;

float4 ShadowVolumeVS(float4 position : POSITION, float3 normal : NORMAL) : POSITION
{
    float3 n = mul(normal, (float3x3)g_mWorldView);
    float4 view = mul(position, g_mWorldView);
    float3 away = g_bLightTypePosition ? view.xyz - g_vLightView : g_vLightView;
    if (dot(n, away) > 0)
    {
        if (g_bLightTypePosition && away.z > 0)
            view.xyz += away * (g_fFarClip - view.z) / away.z;
        else
            view = float4(away, 0);
        return mul(view, g_mProj);
    }
    return mul(position, g_mWorldViewProjection);
}

float4 ShadowVolumePS() : COLOR
{
    return float4(0, 0, 0, 1);
}

technique RenderShadowVolume2Sided
{
    pass P0
    {
        VertexShader = compile vs_2_0 ShadowVolumeVS();
        PixelShader = compile ps_2_0 ShadowVolumePS();
    }
}

technique RenderShadowVolume
{
    pass P0
    {
        VertexShader = compile vs_2_0 ShadowVolumeVS();
        PixelShader = compile ps_2_0 ShadowVolumePS();
    }
}
