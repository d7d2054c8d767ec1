/*
 * Holds a named list of display components and draws them on a 1920 by 1080 virtual screen. Each
 * component is scaled about the nearest left, center or right and top, center or bottom anchor, so
 * it keeps its place relative to the screen edges. Render also eases opacity toward a reduced or
 * normal level from the module settings when components overlap the player's on-screen box. It
 * eases opacity to zero over fixed screen regions on the area complete screen while the speedrun
 * clock is on. Fade state lives in the instance, and each call advances it by one frame's time.
 * Clone copies components through each component's own Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using YamlDotNet.Serialization;
using Celeste.Mod.InputDisplay.UI;

namespace Celeste.Mod.InputDisplay.Config;

public class Layout {
    /// <summary>
    /// Contract for anything placed in a layout: X, Y, Width and Height are in virtual 1920 by 1080
    /// pixels, while Render receives the already transformed position and size.
    /// </summary>
    public interface IComponent {
        string Type { get; }
        string Name { get; }

        /// <summary>
        /// Edge and Bounds helpers are default interface members computed from X, Y, Width and
        /// Height, so implementers only store those four values.
        /// </summary>
        public int Left => X;
        public int Right => X + Width;
        public int Top => Y;
        public int Bottom => Y + Height;
        public Rectangle Bounds => new(X, Y, Width, Height);

        int X { get; set; }
        int Y { get; set; }
        int Width { get; set; }
        int Height { get; set; }

        int MinWidth { get; }
        int MinHeight { get; }
        float? ForceAspectRatio { get; }

        void Render(float x, float y, float w, float h, float scale, float fade, Layout layout, Matrix spriteBatchMatrix);
        void Configure();
        IComponent ApplySettings(IComponent other);
        IComponent Clone();

        /// <summary>
        /// With grid snapping on, raises baseValue to at least one grid cell times gridSizeFactor;
        /// for example, grid size 16, factor 2 and base 20 give 32.
        /// </summary>
        protected static int AlignToGridSize(int baseValue, int gridSizeFactor = 1) {
            if (!InputDisplayModule.Settings.LayoutGridSnapping) {
                return baseValue;
            }
            
            return Math.Max(InputDisplayModule.Settings.LayoutGridSize * gridSizeFactor, baseValue);
        }
    }

    /// <summary>
    /// Screen regions in virtual pixels; a component whose transformed rectangle touches any of
    /// them is faded to zero, but only on AreaComplete with the speedrun clock on.
    /// </summary>
    private static readonly Rectangle[] VerificationRectangles = new Rectangle[] {
        new(0, 880, 450, 200),
        new(1720, 880, 200, 200),
        new(860, 880, 200, 200)
    };

    /// <summary>
    /// Shared fade used by the None and Layout modes and carried across frames; the Component mode
    /// leaves it unchanged.
    /// </summary>
    private float layoutFade = 1f;
    /// <summary>
    /// Per-component fade for the Component mode, keyed by component object and kept between
    /// frames.
    /// </summary>
    private readonly Dictionary<IComponent, float> componentFades = new();

    public bool BuiltIn { get; init; }
    public string Name { get; set; } = "Unnamed Layout";
    public List<IComponent> Components { get; set; } = new();

    /// <summary>
    /// Renders the <b>entire</b> layout, including all components, to the current viewport.
    /// <p>Assumes a <b>1920x1080</b> virtual resolution.</p>
    /// </summary>
    /// <param name="scale">Scaling of the input display</param>
    /// <param name="fade">The opacity (fading) of the renderer. Useful for performing TAS input preview.</param>
    /// <param name="spriteBatchMatrix">
    ///     The matrix to use at the end of the rendering, if applicable.
    /// </param>
    public void Render(float scale, float fade, Matrix spriteBatchMatrix) {
        // Builds nine matrices, and matrix [x, y] scales about the point (960 times x, 540 times
        // y). For example, with scale 0.5 and x = 2 (pivot 1920), a component at X 1800 lands at
        // (1800 - 1920) times 0.5 + 1920 = 1860.
        Matrix[,] matrices = new Matrix[3, 3];
        for (int y = 0; y < 3; y++) {
            for (int x = 0; x < 3; x++) {
                matrices[x, y] = Matrix.CreateTranslation(-1920 * (x / 2f), -1080 * (y / 2f), 0f)
                                 * Matrix.CreateScale(scale, scale, 1f)
                                 * Matrix.CreateTranslation(1920 * (x / 2f), 1080 * (y / 2f), 0f);
            }
        }

        // Stays empty when no Player entity is tracked in the scene.
        var playerRect = Rectangle.Empty;
        Player player = Engine.Scene.Tracker.GetEntity<Player>();
        if (player != null) {
            // Both corners go to screen space, then Min and Abs order them, so the rectangle is
            // valid even if the conversion swaps left and right or top and bottom.
            Vector2 topLeft = player.level.WorldToScreen(player.TopLeft);
            Vector2 bottomRight = player.level.WorldToScreen(player.BottomRight);
            playerRect = new Rectangle((int) Math.Min(topLeft.X, bottomRight.X), (int) Math.Min(topLeft.Y, bottomRight.Y), (int) Math.Abs(topLeft.X - bottomRight.X),
                (int) Math.Abs(topLeft.Y - bottomRight.Y));
            // Grows the box by 8 pixels on every side, so components just beside the player also
            // count as overlapping.
            playerRect.Inflate(8, 8);
        }

        // Outside AreaComplete, or with the speedrun clock off, the empty array makes every
        // verification check false.
        var verificationRects = Engine.Scene is AreaComplete && Settings.Instance.SpeedrunClock != SpeedrunType.Off
            ? VerificationRectangles
            : Array.Empty<Rectangle>();
        
        // Repeats the drawing loops' anchor choice and transform, so the overlap test uses the
        // rectangle the component actually covers on screen.
        bool IsWithinPlayer(IComponent component, Rectangle rect) {
            Point center = component.Bounds.Center;
            // The center's third of the screen picks the anchor: a center X of 1500 gives 1500 /
            // 1920 times 3 = 2.34, truncated to 2; the clamp keeps off-screen centers at 0 or 2.
            int matrixX = Math.Clamp((int) ((center.X / 1920f) * 3), 0, 2);
            int matrixY = Math.Clamp((int) ((center.Y / 1080f) * 3), 0, 2);
            Vector2 position = Vector2.Transform(new Vector2(component.X, component.Y), matrices[matrixX, matrixY]);
            Vector2 size = new Vector2(component.Width * scale, component.Height * scale);
            return rect.Intersects(new Rectangle((int) position.X, (int) position.Y, (int) size.X, (int) size.Y));
        }

        // Same transform as IsWithinPlayer, tested against each rectangle in rects; an empty array
        // returns false.
        bool IsWithinVerificationRectangles(IComponent component, Rectangle[] rects) {
            Point center = component.Bounds.Center;
            int matrixX = Math.Clamp((int) ((center.X / 1920f) * 3), 0, 2);
            int matrixY = Math.Clamp((int) ((center.Y / 1080f) * 3), 0, 2);
            Vector2 position = Vector2.Transform(new Vector2(component.X, component.Y), matrices[matrixX, matrixY]);
            Vector2 size = new Vector2(component.Width * scale, component.Height * scale);
            return rects.Any(rect => rect.Intersects(new Rectangle((int) position.X, (int) position.Y, (int) size.X, (int) size.Y)));
        }

        InputDisplayModuleSettings.OpacityReductionTarget opacityReduction = InputDisplayModule.Settings.OpacityReduction;
        switch (opacityReduction) {
            case InputDisplayModuleSettings.OpacityReductionTarget.None: {
                // None mode ignores the player and drops the whole layout to 0 only when any
                // component touches a verification rectangle.
                float layoutTargetFade = Components.Any(c => IsWithinVerificationRectangles(c, verificationRects))
                    ? 0f
                    : InputDisplayModule.Settings.NormalOpacity;
                // Eases at 8 per second of RawDeltaTime, so a full 0 to 1 change takes 0.125 s;
                // the result scales the fade passed to every component.
                layoutFade = Calc.Approach(layoutFade, layoutTargetFade, Engine.RawDeltaTime * 8f);
                fade *= layoutFade;
 
                foreach (IComponent component in Components) {
                    Point center = component.Bounds.Center;
                    int matrixX = Math.Clamp((int) ((center.X / 1920f) * 3), 0, 2);
                    int matrixY = Math.Clamp((int) ((center.Y / 1080f) * 3), 0, 2);
                    Vector2 position = Vector2.Transform(new Vector2(component.X, component.Y), matrices[matrixX, matrixY]);
                    Vector2 size = new Vector2(component.Width * scale, component.Height * scale);

                    component.Render(position.X, position.Y, size.X, size.Y, scale, fade, this, spriteBatchMatrix);
                }

                break;
            }
            
            case InputDisplayModuleSettings.OpacityReductionTarget.Layout: {
                // Layout mode: a single component overlapping the player dims the whole layout to
                // ReducedOpacity, and verification overlap still takes priority and forces 0.
                bool anyComponentsWithinPlayer = Components.Any(c => IsWithinPlayer(c, playerRect));
                float layoutTargetFade = Components.Any(c => IsWithinVerificationRectangles(c, verificationRects))
                    ? 0f
                    : anyComponentsWithinPlayer
                        ? InputDisplayModule.Settings.ReducedOpacity
                        : InputDisplayModule.Settings.NormalOpacity;
                layoutFade = Calc.Approach(layoutFade, layoutTargetFade, Engine.RawDeltaTime * 8f);
                fade *= layoutFade;

                foreach (IComponent component in Components) {
                    Point center = component.Bounds.Center;
                    int matrixX = Math.Clamp((int) ((center.X / 1920f) * 3), 0, 2);
                    int matrixY = Math.Clamp((int) ((center.Y / 1080f) * 3), 0, 2);
                    Vector2 position = Vector2.Transform(new Vector2(component.X, component.Y), matrices[matrixX, matrixY]);
                    Vector2 size = new Vector2(component.Width * scale, component.Height * scale);

                    component.Render(position.X, position.Y, size.X, size.Y, scale, fade, this, spriteBatchMatrix);
                }

                break;
            }
            
            // Component mode judges each component on its own with the same priority: verification
            // overlap first, then player overlap, then normal opacity.
            case InputDisplayModuleSettings.OpacityReductionTarget.Component: {
                foreach (IComponent component in Components) {
                    Point center = component.Bounds.Center;
                    int matrixX = Math.Clamp((int) ((center.X / 1920f) * 3), 0, 2);
                    int matrixY = Math.Clamp((int) ((center.Y / 1080f) * 3), 0, 2);
                    Vector2 position = Vector2.Transform(new Vector2(component.X, component.Y), matrices[matrixX, matrixY]);
                    Vector2 size = new Vector2(component.Width * scale, component.Height * scale);

                    bool withinPlayer = IsWithinPlayer(component, playerRect);
                    float componentTargetFade = IsWithinVerificationRectangles(component, verificationRects)
                        ? 0f
                        : withinPlayer
                            ? InputDisplayModule.Settings.ReducedOpacity
                            : InputDisplayModule.Settings.NormalOpacity;
                    // A component not yet in the dictionary starts at 1, so new components begin
                    // fully visible and fade from there.
                    float componentFade = componentFades.GetValueOrDefault(component, 1f);
                    componentFade = Calc.Approach(componentFade, componentTargetFade, Engine.RawDeltaTime * 8f);
                    componentFades[component] = componentFade;

                    // Only this component's fade scales the caller's fade; layoutFade is not
                    // applied in this mode.
                    component.Render(position.X, position.Y, size.X, size.Y, scale, fade * componentFade, this, spriteBatchMatrix);
                }
                
                break;
            }
            
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Clones this layout.
    /// </summary>
    /// <param name="allowBuiltIn">
    /// If <c>true</c>, the clone will have the built-in flag set to the same value as the original layout.
    /// If <c>false</c>, the clone will not be considered built-in.
    /// </param>
    /// <returns>
    /// The cloned layout.
    /// </returns>
    public Layout Clone(bool allowBuiltIn = false) {
        // BuiltIn carries over only when the original is built in and allowBuiltIn is true, so a
        // default clone is never built in.
        var layout = new Layout {
            Name = Name,
            BuiltIn = BuiltIn && allowBuiltIn,
        };
        // Components are copied through each one's Clone into the new layout's own list instead of
        // sharing this list.
        layout.Components.AddRange(Components.Select(component => component.Clone()));
        return layout;
    }
}
