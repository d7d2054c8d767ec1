/*
 * Draws one rounded button background with an outline as a single screen-space quad, using the
 * Button shader. Render builds a quad grown by outlineSize on every side. It maps pixel
 * coordinates to clip space for either the hi-res buffer or a 1920x1080 screen. It then loads the
 * size, radius, time, fade, three colour configs and per-bind fades into shader parameters, sets
 * device states and draws. The only thing kept between calls is the loaded effect, and each call
 * overwrites its parameters.
 */
using System;
using Celeste.Mod.InputDisplay.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.InputDisplay.Effects;

public static class ButtonBackgroundEffect {
    /// <summary>
    /// Vertex 0 is top-left, 1 is top-right, 2 is bottom-left and 3 is bottom-right, so the
    /// triangles (0,1,3) and (0,3,2) cover the quad between them.
    /// </summary>
    private static readonly int[] QuadIndices = [0, 1, 3, 0, 3, 2];

    public const int MaxButtonBinds = 8;

    private static readonly Effect FxButton = EffectUtil.LoadEffect("InputDisplay/Button");

    public static void Render(float x, float y, float w, float h, float outlineSize, float borderRadius, ColorConfig backgroundColor, ColorConfig backgroundPressedColor, ColorConfig outlineColor, float[] bindFades, float fade) {
        // The corners span the button plus the outline on each side, and the texture coordinates
        // run from 0 to 1 across that larger area.
        VertexPositionTexture[] vertices = [
            new VertexPositionTexture(new Vector3(x - outlineSize, y - outlineSize, 0), Vector2.Zero),
            new VertexPositionTexture(new Vector3(x + w + outlineSize, y - outlineSize, 0), Vector2.UnitX),
            new VertexPositionTexture(new Vector3(x - outlineSize, y + h + outlineSize, 0), Vector2.UnitY),
            new VertexPositionTexture(new Vector3(x + w + outlineSize, y + h + outlineSize, 0), Vector2.One),
        ];

        int width, height;
        if (HiresRenderer.DrawToBuffer) {
            width  = HiresRenderer.Buffer.Width;
            height = HiresRenderer.Buffer.Height;
        } else {
            width  = 1920;
            height = 1080;
        }

        // Maps pixels to clip space. At 1920x1080, pixel (0,0) becomes (-960,-540) and then
        // (-1,1), while (1920,1080) becomes (1,-1). The negative Y scale puts y=0 at the top.
        var world =
            Matrix.CreateTranslation(-width / 2f, -height / 2f, 0) *
            Matrix.CreateScale(2f / width, -2f / height, 1);

        FxButton.Parameters["Screen"].SetValue(world);
        FxButton.Parameters["ButtonSize"].SetValue(new Vector2(w, h));
        FxButton.Parameters["OutlineSize"].SetValue(outlineSize);
        // The radius is a fraction of half the shorter side. With w=40, h=20 and borderRadius=0.5,
        // it is 10*0.5=5 pixels, and a value of 1 makes the short ends fully round.
        FxButton.Parameters["BorderRadius"].SetValue(Math.Min(w / 2, h / 2) * borderRadius);
        FxButton.Parameters["Time"].SetValue(Engine.Scene.RawTimeActive);
        FxButton.Parameters["Fade"].SetValue(fade);

        // Each config binds its texture to its own sampler slot (0, 1 and 2), so the three
        // textures don't overwrite each other.
        backgroundColor.ApplyTo(FxButton, "Background", 0);
        backgroundPressedColor.ApplyTo(FxButton, "BackgroundPressed", 1);
        outlineColor.ApplyTo(FxButton, "Outline", 2);

        // The fades go into a fixed array of MaxButtonBinds entries. With 3 binds, slots 3-7 stay
        // zero and BindCount is 3. With 10 binds, only the first 8 are kept and BindCount is 8.
        var bindFadesArray = new float[MaxButtonBinds];
        for (var i = 0; i < Math.Min(bindFades.Length, MaxButtonBinds); i++) bindFadesArray[i] = bindFades[i];
        FxButton.Parameters["BindCount"].SetValue(Math.Min(bindFades.Length, MaxButtonBinds));
        FxButton.Parameters["BindFades"].SetValue(bindFadesArray);

        Engine.Instance.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        Engine.Instance.GraphicsDevice.BlendState = BlendState.AlphaBlend;

        foreach (var pass in FxButton.CurrentTechnique.Passes) {
            pass.Apply();
            Engine.Instance.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, 6, QuadIndices, 0, 2);
        }
    }
}
