// Pixel shader of BrightContrastEffect (compiled to bricon.ps with the Windows SDK's fxc:
// fxc /T ps_3_0 /E main /Fo bricon.ps bricon.fx). The registers are those the effect's
// properties are bound to.

sampler2D input : register(s0);

float brightness : register(c0);
float contrast : register(c1);
float gamma : register(c2);
float minValue : register(c3);
float maxValue : register(c4);
// Channel multipliers; -1 leaves the channel as it is.
float red : register(c5);
float green : register(c6);
float blue : register(c7);
float alpha : register(c8);
// Bits per pixel of the image, and the largest value its pixels reach.
float pixelDepth : register(c9);
float pixelRangeMax : register(c10);
float4 saturationColor : register(c11);
// 1 when saturated pixels are shown in saturationColor, 0 when not.
float saturationWarningEnabled : register(c12);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(input, uv);

    // The sampled 0..1 value back in pixel values of the image's depth.
    float3 value = color.rgb * (exp2(pixelDepth) - 1);

    // Min..Max is stretched to the display range, then gamma, contrast about the middle grey,
    // and brightness are applied.
    float3 v = saturate((value - minValue) / max(maxValue - minValue, 1e-6));
    v = pow(v, gamma);
    v = saturate((v - 0.5) * (1 + contrast) + 0.5 + brightness);

    float4 multiplier = float4(red, green, blue, alpha);
    float4 result = float4(v, color.a);
    result = (multiplier < 0) ? result : result * multiplier;

    if (saturationWarningEnabled > 0.5 && any(value >= pixelRangeMax))
        result = saturationColor;

    // WPF expects premultiplied alpha.
    result.rgb *= result.a;
    return result;
}
