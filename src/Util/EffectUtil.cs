/*
 * Loads compiled shader effects from mod content at "Effects/<path>.cso" on the game's graphics
 * device, caching each successful load by path. Failures are logged and give null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.InputDisplay.Util;

public static class EffectUtil {
    private static readonly Dictionary<string, Effect> effectCache = new();
    
    public static Effect LoadEffect(string path) {
        if(effectCache.TryGetValue(path, out var cachedEffect)) return cachedEffect;
        if(Everest.Content.TryGet("Effects/" + path + ".cso", out var asset, true)) {
            try {
                var effect = new Effect(Engine.Graphics.GraphicsDevice, asset.Data);
                effectCache[path] = effect;
                return effect;
            } catch(Exception e) {
                Logger.Error(InputDisplayModule.Tag, $"Failed to load the shader '{path}'");
                Logger.Error(InputDisplayModule.Tag, $"Exception: \n{e}");
            }
        }
        Logger.Error(InputDisplayModule.Tag, $"Failed to find the shader '{path}'");
        return null;
    }
}
