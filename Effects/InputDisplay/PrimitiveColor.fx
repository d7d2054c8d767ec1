// Coloured triangles: each vertex's colour times the colour at its pixel; World maps pixels to clip
// space.
// Built with the DirectX effect compiler: fxc /T fx_2_0 /Fo PrimitiveColor.cso PrimitiveColor.fx
float4x4 World;
float Time;
int Main_ColorType;
float4 Main_SolidColor;
float2 Main_AnimationSpeed;
float2 Main_CustomTextureSize;

sampler MainTexture : register(s0);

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
    float4 Color : COLOR0;
    float2 Screen : TEXCOORD0; // pixels on the screen
};

Pixel MainVS(float4 position : POSITION0, float4 color : COLOR0) {
    Pixel output;
    output.Position = mul(position, World);
    output.Color = color;
    output.Screen = position.xy;
    return output;
}

float4 MainPS(Pixel input) : COLOR0 {
    return input.Color * ColorAt(Main_ColorType, Main_SolidColor, Main_AnimationSpeed, Main_CustomTextureSize, MainTexture, input.Screen);
}

technique PrimitiveColor {
    pass Main {
        VertexShader = compile vs_3_0 MainVS();
        PixelShader = compile ps_3_0 MainPS();
    }
}
