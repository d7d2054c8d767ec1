// Colours a sprite batch's sprites: each sprite's texture and tint times the colour at its pixel.
// The batch binds the sprite's texture to slot 0; the colour's texture is in slot 1.
// Built with the DirectX effect compiler: fxc /T fx_2_0 /Fo Color.cso Color.fx
float Time;
int Main_ColorType;
float4 Main_SolidColor;
float2 Main_AnimationSpeed;
float2 Main_CustomTextureSize;

sampler SpriteTexture : register(s0);
sampler MainTexture : register(s1);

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

float4 MainPS(float4 tint : COLOR0, float2 uv : TEXCOORD0, float2 pixel : VPOS) : COLOR0 {
    return tex2D(SpriteTexture, uv) * tint * ColorAt(Main_ColorType, Main_SolidColor, Main_AnimationSpeed, Main_CustomTextureSize, MainTexture, pixel);
}

technique Color {
    pass Main {
        PixelShader = compile ps_3_0 MainPS();
    }
}
