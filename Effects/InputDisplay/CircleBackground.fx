// A round background with an outline around it, as wide as the shorter side of its box.
// Built with the DirectX effect compiler: fxc /T fx_2_0 /Fo CircleBackground.cso CircleBackground.fx
float4x4 Screen;
float DisplaySize;
float OutlineSize;
float Time;
float Fade;
int Background_ColorType;
float4 Background_SolidColor;
float2 Background_AnimationSpeed;
float2 Background_CustomTextureSize;
int Outline_ColorType;
float4 Outline_SolidColor;
float2 Outline_AnimationSpeed;
float2 Outline_CustomTextureSize;

sampler BackgroundTexture : register(s0);
sampler OutlineTexture : register(s1);

float3 Hue(float h) {
    return saturate(abs(frac(h + float3(0, 2, 1) / 3) * 6 - 3) - 1);
}

// A colour of ColorEffect.ColorType at a screen pixel, premultiplied: 0 solid, 2 a hue cycling in
// time, 3 a hue wave across the screen, 4 a texture scrolling at its speed (Purple Sunset is sent
// as 4).
float4 ColorAt(int type, float4 solid, float2 speed, float2 size, sampler tex, float2 pixel) {
    float4 texel = tex2D(tex, frac((pixel - Time * speed) / size)) * solid.a;
    float3 rgb = type == 2 ? Hue(Time * speed.x / 360) : type == 3 ? Hue((Time * speed.x - pixel.x - pixel.y) / 360) : solid.rgb;
    return type == 4 ? texel : float4(rgb * solid.a, solid.a);
}

struct Pixel {
    float4 Position : POSITION0;
    float2 Local : TEXCOORD0; // pixels from the shape's top left
    float2 Screen : TEXCOORD1; // pixels on the screen
};

Pixel MainVS(float4 position : POSITION0, float2 uv : TEXCOORD0) {
    Pixel output;
    output.Position = mul(position, Screen);
    output.Local = uv * (DisplaySize + 2 * OutlineSize) - OutlineSize;
    output.Screen = position.xy;
    return output;
}

float4 MainPS(Pixel input) : COLOR0 {
    float d = length(input.Local - DisplaySize / 2) - DisplaySize / 2;
    float4 fill = ColorAt(Background_ColorType, Background_SolidColor, Background_AnimationSpeed, Background_CustomTextureSize, BackgroundTexture, input.Screen);
    float4 outline = ColorAt(Outline_ColorType, Outline_SolidColor, Outline_AnimationSpeed, Outline_CustomTextureSize, OutlineTexture, input.Screen);
    return (d > OutlineSize ? (float4) 0 : d > 0 ? outline : fill) * Fade;
}

technique CircleBackground {
    pass Main {
        VertexShader = compile vs_3_0 MainVS();
        PixelShader = compile ps_3_0 MainPS();
    }
}
