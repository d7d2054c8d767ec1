// The button's background: a rounded rectangle with an outline around it, split left to right
// into one segment per bind, each lit to the pressed colour by its fade.
// Built with the DirectX effect compiler: fxc /T fx_2_0 /Fo Button.cso Button.fx
float4x4 Screen;
float2 ButtonSize;
float OutlineSize;
float BorderRadius;
float Time;
float Fade;
int BindCount;
float BindFades[8];
int Background_ColorType;
float4 Background_SolidColor;
float2 Background_AnimationSpeed;
float2 Background_CustomTextureSize;
int BackgroundPressed_ColorType;
float4 BackgroundPressed_SolidColor;
float2 BackgroundPressed_AnimationSpeed;
float2 BackgroundPressed_CustomTextureSize;
int Outline_ColorType;
float4 Outline_SolidColor;
float2 Outline_AnimationSpeed;
float2 Outline_CustomTextureSize;

sampler BackgroundTexture : register(s0);
sampler BackgroundPressedTexture : register(s1);
sampler OutlineTexture : register(s2);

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
    output.Local = uv * (ButtonSize + 2 * OutlineSize) - OutlineSize;
    output.Screen = position.xy;
    return output;
}

float4 MainPS(Pixel input) : COLOR0 {
    // The distance from the rounded rectangle's edge, negative inside.
    float2 q = abs(input.Local - ButtonSize / 2) - ButtonSize / 2 + BorderRadius;
    float d = length(max(q, 0)) + min(max(q.x, q.y), 0) - BorderRadius;

    float segment = min(floor(input.Local.x / ButtonSize.x * BindCount), BindCount - 1);
    float lit = 0;
    for (int i = 0; i < 8; i++) lit += i == segment ? BindFades[i] : 0;
    float4 fill = lerp(ColorAt(Background_ColorType, Background_SolidColor, Background_AnimationSpeed, Background_CustomTextureSize, BackgroundTexture, input.Screen),
        ColorAt(BackgroundPressed_ColorType, BackgroundPressed_SolidColor, BackgroundPressed_AnimationSpeed, BackgroundPressed_CustomTextureSize, BackgroundPressedTexture, input.Screen), lit);
    float4 outline = ColorAt(Outline_ColorType, Outline_SolidColor, Outline_AnimationSpeed, Outline_CustomTextureSize, OutlineTexture, input.Screen);
    return (d > OutlineSize ? (float4) 0 : d > 0 ? outline : fill) * Fade;
}

technique Button {
    pass Main {
        VertexShader = compile vs_3_0 MainVS();
        PixelShader = compile ps_3_0 MainPS();
    }
}
