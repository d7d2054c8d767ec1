/*
 * Draws a round background with an outline through the CircleBackground shader, in the same steps
 * as the button background. Those steps are an outline-grown quad, a pixel-to-clip-space matrix
 * for the hi-res buffer or a 1920x1080 screen, the shader parameters, then one indexed draw per
 * pass. It takes two colour configs and no radius or per-bind fades.
 */
using System;
using Celeste.Mod.InputDisplay.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.InputDisplay.Effects;

public static class CircleBackgroundEffect {
    private static readonly int[] QuadIndices = [0, 1, 3, 0, 3, 2];

    private static readonly Effect FxCircleBackground = EffectUtil.LoadEffect("InputDisplay/CircleBackground");

    public static void Render(float x, float y, float w, float h, float outlineSize, ColorConfig backgroundColor, ColorConfig outlineColor, float fade) {
        VertexPositionTexture[] vertices = [
            new VertexPositionTexture(new Vector3(x - outlineSize, y - outlineSize, 0), Vector2.Zero),
            new VertexPositionTexture(new Vector3(x + w + outlineSize, y - outlineSize, 0), Vector2.UnitX),
            new VertexPositionTexture(new Vector3(x - outlineSize, y + h + outlineSize, 0), Vector2.UnitY),
            new VertexPositionTexture(new Vector3(x + w + outlineSize, y + h + outlineSize, 0), Vector2.One),
        ];

        // Uses the buffer size when drawing into the hi-res buffer and a fixed 1920x1080
        // otherwise, so pixel coordinates match whichever target is in use.
        int width, height;
        if (HiresRenderer.DrawToBuffer) {
            width  = HiresRenderer.Buffer.Width;
            height = HiresRenderer.Buffer.Height;
        } else {
            width  = 1920;
            height = 1080;
        }

        var world =
            Matrix.CreateTranslation(-width / 2f, -height / 2f, 0) *
            Matrix.CreateScale(2f / width, -2f / height, 1);

        FxCircleBackground.Parameters["Screen"].SetValue(world);
        // Only the shorter side is passed, so w=60, h=40 gives 40, and the circle fits the smaller
        // dimension of a non-square box.
        FxCircleBackground.Parameters["DisplaySize"].SetValue(Math.Min(w, h));
        FxCircleBackground.Parameters["OutlineSize"].SetValue(outlineSize);
        FxCircleBackground.Parameters["Time"].SetValue(Engine.Scene.RawTimeActive);
        FxCircleBackground.Parameters["Fade"].SetValue(fade);

        // Slots 0 and 1 keep the background and outline textures apart on the device.
        backgroundColor.ApplyTo(FxCircleBackground, "Background", 0);
        outlineColor.ApplyTo(FxCircleBackground, "Outline", 1);

        Engine.Instance.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        Engine.Instance.GraphicsDevice.BlendState = BlendState.AlphaBlend;

        // Each pass draws the same two triangles, using six indices over the four vertices.
        foreach (var pass in FxCircleBackground.CurrentTechnique.Passes) {
            pass.Apply();
            Engine.Instance.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, 6, QuadIndices, 0, 2);
        }
    }
}
