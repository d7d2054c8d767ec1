/*
 * Describes how a display element is coloured, and passes that description to shaders and to an
 * ImGui editor. ColorConfig holds a colour type, a solid RGBA, a scroll speed, and a texture path
 * and scale, and factory methods build the common kinds. ApplyTo writes these values as shader
 * parameters prefixed by a name and binds a texture to a chosen slot. Configure draws editing
 * widgets on a fresh copy of the config. The texture is looked up once and cached on the config
 * until the type or path changes in the editor. ColorEffect wraps SpriteBatch with the Color
 * shader, so sprites drawn between Begin and End take the configured colour.
 */
using System;
using System.IO;
using Celeste.Mod.InputDisplay.Util;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.InputDisplay.Effects;

public class ColorConfig {
    // ReSharper disable once InconsistentNaming
    private static readonly Vector2 DefaultScrollSpeed = new Vector2(120);
    // Static fields are set in the order they are declared, so this comes after the speed it reads.
    public static readonly ColorConfig Transparent = Color(0x00000000);

    /// <summary>
    /// Selects the shader branch. See ApplyTo for how PurpleSunset is sent.
    /// </summary>
    public ColorEffect.ColorType Type;
    /// <summary>
    /// Read only for types other than PurpleSunset. It is tried as a file on disk first and then as
    /// an atlas key, as FetchTexture shows.
    /// </summary>
    public string TexturePath = string.Empty;
    /// <summary>
    /// Straight RGBA in the range 0-1. For the animated types, the editor changes only W, which
    /// acts as alpha.
    /// </summary>
    public Vector4 SolidColor;
    
    /// <summary>
    /// The error flag on the attribute makes any use of this field in code a compile error. The
    /// speed is held in ScrollSpeed.
    /// </summary>
    [Obsolete("v1.2.0: Use ColorConfig.ScrollSpeed instead", true)]
    public float AnimationSpeed;
    /// <summary>
    /// The chroma types use only X, while PurpleSunset and Texture use both axes.
    /// </summary>
    public Vector2 ScrollSpeed;
    /// <summary>
    /// Multiplies the texture's pixel size before that size is sent to the shader.
    /// </summary>
    public Vector2 TextureScale = Vector2.One;

    /// <summary>
    /// Holds the result of the texture lookup, filled on the first ApplyTo. Null means the texture
    /// is looked up again.
    /// </summary>
    private MTexture? texture;

    // Required by YamlDotNet.
    public ColorConfig() {
    }
    
    /// <summary>
    /// Divides RGB by alpha to undo premultiplication. For example, (64,0,0,128) gives r=0.251 and
    /// a=0.502, so r/a=0.5. A zero alpha skips the division so nothing is divided by zero.
    /// </summary>
    public ColorConfig(Color color) {
        float r = color.R / 255f;
        float g = color.G / 255f;
        float b = color.B / 255f;
        float a = color.A / 255f;
        if (a == 0) {
            this.SolidColor = new Vector4(r, g, b, a);
        } else {
            this.SolidColor = new Vector4(r / a, g / a, b / a, a);
        }
        this.Type = ColorEffect.ColorType.Solid;
        this.ScrollSpeed = DefaultScrollSpeed;
    }

    /// <summary>
    /// isWave picks ChromaWave over ChromaStatic. The colour is opaque white, so only the chroma
    /// pattern shows.
    /// </summary>
    public ColorConfig(Vector2 scrollSpeed, bool isWave) {
        this.Type = isWave ? ColorEffect.ColorType.ChromaWave : ColorEffect.ColorType.ChromaStatic;
        this.SolidColor = Vector4.One;
        this.ScrollSpeed = scrollSpeed;
    }

    /// <summary>
    /// Does the same conversion as the Color constructor, returned through an object initializer.
    /// </summary>
    public static ColorConfig Color(Color color) {
        float r = color.R / 255f;
        float g = color.G / 255f;
        float b = color.B / 255f;
        float a = color.A / 255f;
        Vector4 solidColor;
        if (a == 0) {
            solidColor = new Vector4(r, g, b, a);
        } else {
            solidColor = new Vector4(r / a, g / a, b / a, a);
        }
    
        return new ColorConfig {
            Type = ColorEffect.ColorType.Solid, ScrollSpeed = DefaultScrollSpeed, SolidColor = solidColor,
        };
    }
    
    /// <summary>
    /// Reads the packed value as 0xRRGGBBAA, so 0xFF8000FF gives (255,128,0,255)/255 = (1, 0.502,
    /// 0, 1). The components are used as they are, without the alpha division that the Color
    /// overloads do.
    /// </summary>
    public static ColorConfig Color(uint rgbaColor) {
        return new ColorConfig {
            Type = ColorEffect.ColorType.Solid,
            ScrollSpeed = DefaultScrollSpeed,
            SolidColor = new Vector4(
                (rgbaColor & 0xff000000) >> 24,
                (rgbaColor & 0x00ff0000) >> 16,
                (rgbaColor & 0x0000ff00) >> 8,
                (rgbaColor & 0x000000ff)
            ) / 255,
        };
    }

    /// <summary>
    /// The bytes are divided by 255 directly, again without any division by alpha.
    /// </summary>
    public static ColorConfig Color(byte r, byte g, byte b, byte a) {
        return new ColorConfig {
            Type = ColorEffect.ColorType.Solid,
            ScrollSpeed = DefaultScrollSpeed,
            SolidColor = new Vector4(r, g, b, a) / 255,
        };
    }

    /// <summary>
    /// Builds a white tint with the given alpha. ApplyTo supplies the purplesunset texture for this
    /// type.
    /// </summary>
    public static ColorConfig PurpleSunset(Vector2 scrollSpeed, float alpha = 1f) {
        return new ColorConfig {
            Type = ColorEffect.ColorType.PurpleSunset,
            ScrollSpeed = scrollSpeed,
            SolidColor = new Vector4(1, 1, 1, alpha),
        };
    }
    
    /// <summary>
    /// The speed goes into X only and Y stays 0, matching the single speed slider that Configure
    /// shows for the chroma types.
    /// </summary>
    public static ColorConfig ChromaStatic(float animationSpeed, float alpha = 1f) {
        return new ColorConfig {
            Type = ColorEffect.ColorType.ChromaStatic,
            ScrollSpeed = new Vector2(animationSpeed, 0),
            SolidColor = new Vector4(1, 1, 1, alpha),
        };
    }

    public static ColorConfig ChromaWave(float animationSpeed, float alpha = 1f) {
        return new ColorConfig {
            Type = ColorEffect.ColorType.ChromaWave,
            ScrollSpeed = new Vector2(animationSpeed, 0),
            SolidColor = new Vector4(1, 1, 1, alpha),
        };
    }
    
    /// <summary>
    /// Writes name_ColorType, name_SolidColor and name_AnimationSpeed. When a texture is found, it
    /// also writes name_CustomTextureSize and binds the texture to sampler slot index.
    /// CustomTextureSize is the texture's pixel size times TextureScale, so a 64x32 texture with
    /// scale (2, 0.5) gives (128, 16).
    /// </summary>
    public void ApplyTo(Effect effect, string name, int index) {
        if (this.Type == ColorEffect.ColorType.PurpleSunset) {
            // PurpleSunset reaches the shader as the Texture type, so the shader never gets the
            // value 1 from here. The look comes from the fixed purplesunset texture in the Misc
            // atlas.
            effect.Parameters[$"{name}_ColorType"].SetValue((int) ColorEffect.ColorType.Texture);
            effect.Parameters[$"{name}_SolidColor"].SetValue(this.SolidColor);
            effect.Parameters[$"{name}_AnimationSpeed"].SetValue(this.ScrollSpeed);

            // The texture is cached after the first call, and TexturePath is not read for this
            // type.
            this.texture ??= GFX.Misc["purplesunset"];
            if (this.texture != null) {
                effect.Parameters[$"{name}_CustomTextureSize"].SetValue(new Vector2(
                    this.texture.Width  * this.TextureScale.X,
                    this.texture.Height * this.TextureScale.Y
                ));
                Engine.Graphics.GraphicsDevice.Textures[index] = this.texture.Texture.Texture;
            }
        } else {
            effect.Parameters[$"{name}_ColorType"].SetValue((int) this.Type);
            effect.Parameters[$"{name}_SolidColor"].SetValue(this.SolidColor);
            effect.Parameters[$"{name}_AnimationSpeed"].SetValue(this.ScrollSpeed);

            // The texture is looked up for every other type too, Solid included. When FetchTexture
            // returns a texture for TexturePath, it is bound to slot index on each call.
            this.texture ??= FetchTexture(this.TexturePath);
            if (this.texture != null) {
                effect.Parameters[$"{name}_CustomTextureSize"].SetValue(new Vector2(
                    this.texture.Width  * this.TextureScale.X,
                    this.texture.Height * this.TextureScale.Y
                ));
                Engine.Graphics.GraphicsDevice.Textures[index] = this.texture.Texture.Texture;
            }
        }
    }

    /// <summary>
    /// Tries a file on disk first, then the Game, Gui, Opening, Misc and Portraits atlases in that
    /// order, and returns the first match. If none has it, it returns fallback or the Game atlas's
    /// fallback texture.
    /// </summary>
    public static MTexture? FetchTexture(string path, MTexture? fallback = null) {
        if (File.Exists(path)) {
            // The path is made relative to the content directory before it is given to
            // VirtualTexture. A file match builds a new texture on every call, and the cache in
            // ApplyTo keeps that from repeating each frame.
            string realPath = Path.GetRelativePath(Engine.ContentDirectory, path);
            return new MTexture(new VirtualTexture(realPath));
        }
        
        if (GFX.Game.Has(path)) {
            return GFX.Game[path];
        }
        
        if (GFX.Gui.Has(path)) {
            return GFX.Gui[path];
        }
        
        if (GFX.Opening.Has(path)) {
            return GFX.Opening[path];
        }
        
        if (GFX.Misc.Has(path)) {
            return GFX.Misc[path];
        }

        if (GFX.Portraits.Has(path)) {
            return GFX.Portraits[path];
        }

        return fallback ?? GFX.Game.GetFallback();
    }
    
    /// <summary>
    /// Draws a type combo plus the widgets for the current type, and writes edits back through the
    /// ref, so the caller's field ends up pointing at the edited copy. label also serves as the
    /// ImGui ID suffix, which keeps several configs in one window apart.
    /// </summary>
    public static void Configure(ref ColorConfig config, string label) {
        // Clone and ApplySettings copies share their colours, so the edit goes to a copy of its own.
        config = (ColorConfig) config.MemberwiseClone();
        // Gives the display name for each type. Any undefined value throws.
        static string TypeName(ColorEffect.ColorType type) => type switch {
            ColorEffect.ColorType.Solid        => "Solid Color",
            ColorEffect.ColorType.PurpleSunset => "Purple Sunset",
            ColorEffect.ColorType.ChromaStatic => "Chroma (Static)",
            ColorEffect.ColorType.ChromaWave   => "Chroma (Wave)",
            ColorEffect.ColorType.Texture      => "Scrolling Texture",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };

        float width = ImGui.CalcItemWidth();
        const float comboWidth = 150;
        // For PurpleSunset and Texture, the controls go on their own lines, so the combo carries
        // the visible label. For the other types, the label appears on the last widget of the row,
        // and the combo uses an ID-only name because ImGui hides text after ##.
        bool showLabel = config.Type == ColorEffect.ColorType.PurpleSunset || config.Type == ColorEffect.ColorType.Texture;
        ImGui.PushItemWidth(comboWidth);
        if (ImGui.BeginCombo(showLabel ? label + "##ColorType" : "##ColorType_" + label, TypeName(config.Type))) {
            foreach (var type in Enum.GetValues<ColorEffect.ColorType>()) {
                if (ImGui.Selectable(TypeName(type), type == config.Type)) {
                    config.Type = type;
                    // Clearing the cache makes the next ApplyTo look up the texture for the new
                    // type.
                    config.texture = null;
                }
            }
            ImGui.EndCombo();
        }
        ImGui.PopItemWidth();
        // Calculate the remaining width
        float remainingWidth = width - comboWidth - ImGui.GetStyle().ItemInnerSpacing.X * 2;
        // With width 400 and spacing 4, the remaining row width is 400-150-8=242, shared by the
        // widgets placed on the combo's line.
        switch (config.Type) {
            case ColorEffect.ColorType.Solid: {
                ImGui.PushItemWidth(remainingWidth);
                var rgba = new System.Numerics.Vector4(
                    config.SolidColor.X, config.SolidColor.Y,
                    config.SolidColor.Z, config.SolidColor.W
                );
                ImGui.SameLine();
                ImGui.ColorEdit4(label, ref rgba, ImGuiColorEditFlags.AlphaBar);
                // ImGui uses its own vector type, so the colour is copied in and then copied back
                // out.
                config.SolidColor = new Vector4(rgba.X, rgba.Y, rgba.Z, rgba.W);
                ImGui.PopItemWidth();
                break;
            }
            case ColorEffect.ColorType.ChromaStatic:
            case ColorEffect.ColorType.ChromaWave: {
                // Two sliders share the row. In the example above, each gets 242/2-4 = 117.
                ImGui.PushItemWidth((remainingWidth / 2) - ImGui.GetStyle().ItemInnerSpacing.X);
                ImGui.SameLine();
                // Edits only X, clamped to the range 1-300.
                ImGui.SliderFloat($"##AnimationSpeed{label}", ref config.ScrollSpeed.X, 1, 300, "Animation Speed: %.0f", ImGuiSliderFlags.AlwaysClamp);
                {
                    // Alpha is shown as a percentage, so a W of 0.5 shows as 50. The slider value
                    // is divided back by 100 and clamped to 0-1.
                    float alpha = config.SolidColor.W * 100;
                    ImGui.SameLine();
                    ImGui.SliderFloat(label, ref alpha, 0, 100, "Alpha: %.1f%%", ImGuiSliderFlags.AlwaysClamp);
                    config.SolidColor.W = Math.Clamp(alpha / 100, 0, 1);
                }
                ImGui.PopItemWidth();
                break;
            }
            case ColorEffect.ColorType.PurpleSunset:
            case ColorEffect.ColorType.Texture: {
                // These rows start at x=50, so their width is the full width minus that indent and
                // three spacings.
                ImGui.PushItemWidth(width - 50 - ImGui.GetStyle().ItemInnerSpacing.X * 3);
                if (config.Type == ColorEffect.ColorType.Texture) {
                    ImGui.SetCursorPosX(50);
                    if (ImGuiUtil.InputTexture("Texture", ref config.TexturePath)) {
                        // A new path clears the cache so that ApplyTo fetches the new texture.
                        config.texture = null;
                    }
                }
                {
                    var scrollSpeed = config.ScrollSpeed.ToVec2();
                    ImGui.SetCursorPosX(50);
                    ImGui.SliderFloat2($"Animation Speed##{label}", ref scrollSpeed, 0, 300, "%.0f", ImGuiSliderFlags.AlwaysClamp);
                    config.ScrollSpeed = scrollSpeed.ToVector2();
                }
                {
                    var textureScale = config.TextureScale.ToVec2();
                    ImGui.SetCursorPosX(50);
                    // The minimum of 0.01 keeps the scaled texture size above zero.
                    ImGui.SliderFloat2($"Texture Scale##{label}", ref textureScale, 0.01f, 10, "%.3f", ImGuiSliderFlags.AlwaysClamp);
                    config.TextureScale = textureScale.ToVector2();
                }
                {
                    float alpha = config.SolidColor.W * 100;
                    ImGui.SetCursorPosX(50);
                    ImGui.SliderFloat("Alpha##" + label, ref alpha, 0, 100, "%.1f%%", ImGuiSliderFlags.AlwaysClamp);
                    config.SolidColor.W = Math.Clamp(alpha / 100, 0, 1);
                }
                ImGui.PopItemWidth();
                break;
            }
            default:
                // Reached only for values outside the enum.
                throw new ArgumentOutOfRangeException();
        }
    }
}

/// <summary>
/// Loads the Color shader once and lets sprite drawing use it. Begin and End must be called in
/// pairs around the sprite draws.
/// </summary>
public static class ColorEffect {
    private static readonly Effect FxColor = EffectUtil.LoadEffect("InputDisplay/Color");

    /// <summary>
    /// ApplyTo casts these values to int when writing them to shaders. Configure lists every member
    /// in declaration order.
    /// </summary>
    public enum ColorType : uint {
        Solid = 0,
        
        PurpleSunset = 1,
        ChromaStatic = 2,
        ChromaWave = 3,
        Texture = 4,
    }

    /// <summary>
    /// Sets the time and the config's parameters, then starts a deferred SpriteBatch with the
    /// shader and the given transform.
    /// </summary>
    public static void Begin(ColorConfig config, Matrix matrix) {
        FxColor.Parameters["Time"].SetValue(Engine.Scene.RawTimeActive);
        // Slot 1 is used because SpriteBatch binds each sprite's own texture to slot 0.
        config.ApplyTo(FxColor, "Main", 1);
        
        Engine.Instance.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        Engine.Instance.GraphicsDevice.BlendState = BlendState.AlphaBlend;
        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred, 
            BlendState.AlphaBlend,
            SamplerState.LinearClamp,
            DepthStencilState.Default,
            RasterizerState.CullNone,
            FxColor, 
            matrix
        );
    }

    public static void End() {
        Draw.SpriteBatch.End();
    }
}
