/*
 * Connects this display to the game as an Everest module and supplies small shared helpers. Load
 * records whether the TAS tool dependency is present and hooks the engine's core render, and
 * Unload reverses both. Each frame the hook eases a shared fade value toward shown or hidden from
 * the settings and the scene. It then draws the current layout on top of the finished game frame,
 * either through its own render target or straight to the screen.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.InputDisplay.Config;
using Celeste.Mod.InputDisplay.UI;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using TAS;
using TAS.Input;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;
using Vec4 = System.Numerics.Vector4;
using Color = Microsoft.Xna.Framework.Color;

namespace Celeste.Mod.InputDisplay;

public static class Extensions {
  /// <summary>
  /// Runs the action on the object and hands the same object back, so setup can be chained inside
  /// an expression.
  /// </summary>
  public static T Apply<T>(this T obj, Action<T> action) {
    action(obj);
    return obj;
  }

  public static Vec2 ToVec2(this Vector2 vec) {
    return new Vec2(vec.X, vec.Y);
  }

  public static Vector2 ToVector2(this Vec2 vec) {
    return new Vector2(vec.X, vec.Y);
  }

  public static Vec3 ToVec3(this Vector3 vec) {
    return new Vec3(vec.X, vec.Y, vec.Z);
  }

  public static Vector3 ToVector3(this Vec3 vec) {
    return new Vector3(vec.X, vec.Y, vec.Z);
  }

  public static Vec4 ToVec4(this Vector4 vec) {
    return new Vec4(vec.X, vec.Y, vec.Z, vec.W);
  }

  public static Vector4 ToVector4(this Vec4 vec) {
    return new Vector4(vec.X, vec.Y, vec.Z, vec.W);
  }

  /// <summary>
  /// Turns 0–255 channels into 0–1 floats, so R = 255 becomes 1.0.
  /// </summary>
  public static Vec3 ToVec3(this Color color) {
    return new Vec3(color.R / 255f, color.G / 255f, color.B / 255f);
  }

  /// <summary>
  /// Divides colour by alpha to undo premultiplication, e.g. (128, 64, 0, 128) gives about (1.0,
  /// 0.5, 0, 0.5); at zero alpha there is nothing to divide by, so the channels stay as they are.
  /// </summary>
  public static Vec4 ToVec4(this Color color) {
    var r = color.R / 255f;
    var g = color.G / 255f;
    var b = color.B / 255f;
    var a = color.A / 255f;
    if (a == 0) return new Vec4(r, g, b, a);
    return new Vec4(r / a, g / a, b / a, a);
  }

  public static Color ToColor(this Vec3 vec) {
    return new Color(vec.X, vec.Y, vec.Z);
  }

  /// <summary>
  /// Multiplies colour by alpha again, reversing ToVec4 for the same colour.
  /// </summary>
  public static Color ToColor(this Vec4 vec) {
    return new Color(vec.X * vec.W, vec.Y * vec.W, vec.Z * vec.W, vec.W);
  }

  /// <summary>
  /// Reads the stack's private _array field by reflection, so the index counts into that internal
  /// array rather than in pop order, and an index past its length throws.
  /// </summary>
  public static T GetAtIndex<T>(this Stack<T> stack, int index) {
    var arrayFieldInfo = typeof(Stack<T>).GetField("_array", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    var array = (T[]) arrayFieldInfo.GetValue(stack);
    return array[index];
  }
}

public class InputDisplayModule : EverestModule {
  public static InputDisplayModule Instance { get; private set; }
  public const string Tag = "InputDisplay";

  public InputDisplayModule() {
    Instance = this;
    Logger.SetLogLevel(Tag, LogLevel.Info);
  }

  public override Type SettingsType => typeof(InputDisplayModuleSettings);
  /// <summary>
  /// Casts the base settings object, so it is only valid once the constructor has set Instance.
  /// </summary>
  public static InputDisplayModuleSettings Settings => (InputDisplayModuleSettings) Instance._Settings;

  public override void LoadSettings() => InputDisplayModuleSettings.Load();

  public override void SaveSettings() => InputDisplayModuleSettings.Save();

  public override void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot) {
    CreateModMenuSectionHeader(menu, inGame, snapshot);
    InputDisplayModuleMenu.CreateMenu(menu);
  }

  private static bool CelesteTASLoaded = false;
  public override void Load() {
    // Caches the dependency check here so UsingController and ShowController never touch TAS types
    // when it is absent.
    CelesteTASLoaded = Everest.Loader.DependencyLoaded(new() { Name = "CelesteTAS", Version = new(3, 41, 11) });
    // Unload removes this same handler, so each Load must be paired with one Unload.
    On.Monocle.Engine.RenderCore += On_Engine_RenderCore;
    LayoutConfigOverlay.Load();
    AnalogDisplay.Load();
  }

  public override void Unload() {
    CelesteTASLoaded = false;
    On.Monocle.Engine.RenderCore -= On_Engine_RenderCore;
    LayoutConfigOverlay.Unload();
    AnalogDisplay.Unload();
  }

  /// <summary>
  /// Maps pixels to clip space: translate so the centre is the origin, then scale by 2/size with Y
  /// flipped. At 1920×1080 the pixel (1920, 0) becomes (960, -540) and then (1, 1), the top-right
  /// corner.
  /// </summary>
  internal static Matrix ScreenMatrix {
    get {
      int width, height;
      if (HiresRenderer.DrawToBuffer && overlayBuffer != null) {
        width = overlayBuffer.Width;
        height = overlayBuffer.Height;
      } else {
        width = 1920;
        height = 1080;
      }

      return Matrix.CreateTranslation(-width / 2f, -height / 2f, 0) * Matrix.CreateScale(2f / width, -2f / height, 1f);
    }
  }

  /// <summary>
  /// While a TAS is running this is always true; ShowController instead asks the running TAS
  /// whether controller input display is requested.
  /// </summary>
  internal static bool UsingController => (CelesteTASLoaded && IsInTAS()) || Input.GuiInputPrefix() is "ns" or "ns_leftjoycon" or "ns_rightjoycon" or "ps4" or "xb1" or "stadia";

  internal static bool ShowController => CelesteTASLoaded && IsInTAS() ? ShouldUseControllerInTAS() : Input.GuiInputPrefix() is "ns" or "ns_leftjoycon" or "ns_rightjoycon" or "ps4" or "xb1" or "stadia";

  private static bool IsInTAS() => Manager.Running;

  private static bool ShouldUseControllerInTAS() {
    return Manager.Controller?.Current?.Actions.HasFlag(StudioCommunication.Actions.ControllerInputDisplay) == true;
  }

  /// <summary>
  /// Fade moves 6 units per second, so a full fade in or out takes about a sixth of a second.
  /// </summary>
  private const float FadeSpeed = 6;
  private static float fade = 0;
  private static VirtualRenderTarget overlayBuffer;
  private static void On_Engine_RenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self) {
    if (Engine.Scene is null or GameLoader or IOverlayHandler { Overlay: LayoutConfigOverlay }) {
      // Prologue/logo/..., overlay editor (darkening)
      orig.Invoke(self);
      return;
    }

    // Fading keeps running while hidden, so turning the display back on eases in rather than
    // popping.
    if (!Settings.Enabled || (Engine.Scene is not Level && Settings.OnlyShowInGame) || (Engine.Scene is Level { Paused: true } && Settings.HideWhilePaused)) {
      fade = Calc.Approach(fade, 0f, Engine.RawDeltaTime * FadeSpeed);
    } else {
      fade = Calc.Approach(fade, 1f, Engine.RawDeltaTime * FadeSpeed);
    }

    if (fade <= 0) {
      orig.Invoke(self);
      return;
    }

    var layout = Settings.CurrentLayout;
    if (layout == null) {
      orig.Invoke(self);
      return;
    }

    if (HiresRenderer.DrawToBuffer) {
      // The target is 2 pixels larger than 1920×1080, and drawing it later at (-1, -1) cancels
      // that border on screen.
      overlayBuffer ??= VirtualContent.CreateRenderTarget("InputDisplay/overlay-target", 1920 + 2, 1080 + 2, true, true, 0);
      Engine.Graphics.GraphicsDevice.SetRenderTarget(overlayBuffer);
      // Clearing to transparent stops the last frame's overlay from remaining in the target.
      Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
      Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, null, Matrix.Identity);
      // The overlay goes into its own target before orig renders the game, so it can be laid over
      // the finished frame afterwards.
      layout.Render(Settings.Scale, Ease.CubeInOut(fade), Matrix.Identity);
      Draw.SpriteBatch.End();

      orig.Invoke(self);

      Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, null, Engine.ScreenMatrix);
      Draw.SpriteBatch.Draw(overlayBuffer, new Vector2(-1, -1), Color.White);
      Draw.SpriteBatch.End();
    } else {
      orig.Invoke(self);

      Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, null, Engine.ScreenMatrix);

      layout.Render(Settings.Scale, Ease.CubeInOut(fade), Engine.ScreenMatrix);

      Draw.SpriteBatch.End();
    }
  }
}
