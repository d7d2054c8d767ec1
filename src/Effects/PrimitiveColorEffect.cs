/*
 * Draws any indexed triangle list, coloured by a ColorConfig, through the PrimitiveColor shader.
 * The caller's matrix becomes the World parameter, and the scene time drives the animated types.
 */
using Celeste.Mod.InputDisplay.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.InputDisplay.Effects;

public class PrimitiveColorEffect {
    private static readonly Effect FxPrimitiveColor = EffectUtil.LoadEffect("InputDisplay/PrimitiveColor");

    public static void Render<T>(T[] vertices, int[] indices, Matrix matrix, ColorConfig config) where T : struct, IVertexType {
        FxPrimitiveColor.Parameters["World"].SetValue(matrix);
        FxPrimitiveColor.Parameters["Time"].SetValue(Engine.Scene.RawTimeActive);
        // Slot 0 is free here because no SpriteBatch texture is involved.
        config.ApplyTo(FxPrimitiveColor, "Main", 0);
        
        Engine.Instance.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        Engine.Instance.GraphicsDevice.BlendState = BlendState.AlphaBlend;
        
        foreach (EffectPass pass in FxPrimitiveColor.CurrentTechnique.Passes) {
            pass.Apply();
            // The triangle count is indices.Length/3, so 6 indices draw 2 triangles. Any indices
            // left over beyond a multiple of 3 are ignored by the integer division.
            Engine.Instance.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length, indices, 0, indices.Length / 3);
        }
    }
}
