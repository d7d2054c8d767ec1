/*
 * Draws a circular stick display: a background disc with an outline, plus a dot whose offset from
 * the centre follows the summed analog value of up to three direction joysticks. Static Load and
 * Unload hook input initialisation and deregistration, so the three shared VirtualJoysticks are
 * rebuilt from the current bindings and released together. Render reads whichever joysticks are
 * enabled, and falls back to the game's feather or aim input while a joystick is still null.
 * Configure edits the position as a centre and radius through ImGui and writes it back as a square
 * box. ApplySettings and Clone copy fields into a new instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq;
using Celeste.Mod.InputDisplay.Effects;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using YamlDotNet.Serialization;
using Calc = Monocle.Calc;
using GFX = Celeste.GFX;

namespace Celeste.Mod.InputDisplay.Config {
    public class AnalogDisplay : Layout.IComponent {
        public required int X { get; set; }
        public required int Y { get; set; }
        public required int Width { get; set; }
        public required int Height { get; set; }

        /// <summary>
        /// Being required, every object initializer must set this field, so the true default is
        /// only a starting value until that assignment runs.
        /// </summary>
        public required bool IncludeGameplay = true;
        public required bool IncludeMoveOnly;
        public required bool IncludeDashOnly;
        /// <summary>
        /// Multiplied by the layout scale in Render and passed as the dot texture's draw scale.
        /// </summary>
        public required float IndicatorSize;
        /// <summary>
        /// Given in unscaled pixels; Render multiplies it by the layout scale before drawing the
        /// outline ring.
        /// </summary>
        public required int OutlineSize;
        public required ShowCondition Condition;
        public required ColorConfig IndicatorColor;
        public required ColorConfig BackgroundColor;
        public required ColorConfig OutlineColor;
        
        public string Type => "AnalogDisplay";
        [YamlIgnore] public string Name => "Analog Display";
        [YamlIgnore] public int MinWidth => Layout.IComponent.AlignToGridSize(50, 3);
        [YamlIgnore] public int MinHeight => Layout.IComponent.AlignToGridSize(50, 3);
        /// <summary>
        /// An aspect ratio of 1 keeps the box square, which matches Configure always writing Width
        /// and Height from the same radius.
        /// </summary>
        [YamlIgnore] public float? ForceAspectRatio => 1;
        
        #pragma warning disable CA2211
        /// <summary>
        /// These are shared by every instance and stay null until the input initialise event fires,
        /// which is why Render has a fallback input for each one.
        /// </summary>
        private static VirtualJoystick? GameplayJoystick;
        private static VirtualJoystick? MoveOnlyJoystick;
        private static VirtualJoystick? DashOnlyJoystick;
        #pragma warning restore CA2211

        /// <summary>
        /// A 96 by 96 box at (100, 100), which is a circle of radius 48 centred at (148, 148).
        /// </summary>
        public static AnalogDisplay Default => new AnalogDisplay {
            X = 100,
            Y = 100,
            Width = 96,
            Height = 96,
            IndicatorSize = 1,
            OutlineSize = 4,
            IncludeGameplay = true,
            IncludeMoveOnly = false,
            IncludeDashOnly = false,
            Condition = ShowCondition.WhileController,
            IndicatorColor = new ColorConfig(Color.White),
            BackgroundColor = new ColorConfig(Color.Gray * 0.7f),
            OutlineColor = new ColorConfig(Color.White),
        };

        public enum ShowCondition {
            Always,
            WhileController,
            WhileFeather,
        }

        /// <summary>
        /// Must be paired with Unload, or the static handlers stay subscribed to the Everest input
        /// events.
        /// </summary>
        internal static void Load() {
            Everest.Events.Input.OnInitialize += Event_InputInitialize;
            Everest.Events.Input.OnDeregister += Event_InputDeregister;
        }

        internal static void Unload() {
            Everest.Events.Input.OnInitialize -= Event_InputInitialize;
            Everest.Events.Input.OnDeregister -= Event_InputDeregister;
        }

        /// <summary>
        /// Each joystick has a deadzone of 0 and uses TakeNewer, so when opposite directions are
        /// both held, the more recent press decides the sign.
        /// </summary>
        private static void Event_InputInitialize() {
            GameplayJoystick = new VirtualJoystick(Settings.Instance.Up, Settings.Instance.Down,
                Settings.Instance.Left, Settings.Instance.Right, Input.Gamepad,
                0f, VirtualInput.OverlapBehaviors.TakeNewer);
            MoveOnlyJoystick = new VirtualJoystick(Settings.Instance.UpMoveOnly, Settings.Instance.DownMoveOnly,
                Settings.Instance.LeftMoveOnly, Settings.Instance.RightMoveOnly, Input.Gamepad,
                0f, VirtualInput.OverlapBehaviors.TakeNewer);
            DashOnlyJoystick = new VirtualJoystick(Settings.Instance.UpDashOnly, Settings.Instance.DownDashOnly,
                Settings.Instance.LeftDashOnly, Settings.Instance.RightDashOnly, Input.Gamepad,
                0f, VirtualInput.OverlapBehaviors.TakeNewer);
        }

        /// <summary>
        /// The fields keep their deregistered joysticks until the next initialise event replaces
        /// them.
        /// </summary>
        private static void Event_InputDeregister() {
            GameplayJoystick?.Deregister();
            MoveOnlyJoystick?.Deregister();
            DashOnlyJoystick?.Deregister();
        }

        /// <summary>
        /// Per-instance alpha that eases toward 1 while the show condition holds, and toward the
        /// hidden target otherwise.
        /// </summary>
        private float selfFade = 1;

        public void Render(float x, float y, float w, float h, float scale, float fade, Layout layout,
            Matrix spriteBatchMatrix) {
            // While the layout config overlay is open, inactive components fade only to
            // HiddenAlpha rather than to 0, so they stay visible for editing.
            var layoutOverlayFade =
                Engine.Scene is IOverlayHandler { Overlay: UI.LayoutConfigOverlay } ? UI.LayoutConfigOverlay.HiddenAlpha : 0.0f;
            // The rate is 7 per second, so a full swing from 1 to 0 takes about 1/7 s, or roughly
            // 0.14 s.
            selfFade = Calc.Approach(selfFade, ConditionActive(Condition) ? 1 : layoutOverlayFade,
                Engine.DeltaTime * 7);
            fade *= selfFade;
            // Returning here, before the batch is ended, leaves the caller's sprite batch
            // untouched when nothing is drawn.
            if (fade <= 0) {
                return;
            }

            // Stop using the current sprite batch to setup a new one.
            Draw.SpriteBatch.End();

            // Draw background and outline
            CircleBackgroundEffect.Render(x, y, w, h, OutlineSize * scale, BackgroundColor, OutlineColor, fade);

            // Calculate input analog values
            var analogX = 0.0f;
            // The contributions are added rather than combined otherwise. For example, gameplay at
            // X 0.8 plus move-only at X 0.5 gives 1.3, which the clamp below limits to 1.
            var analogY = 0.0f;
            if (IncludeGameplay) {
                analogX += (GameplayJoystick ?? Input.Feather).Value.X;
                analogY += (GameplayJoystick ?? Input.Feather).Value.Y;
            }

            if (IncludeMoveOnly) {
                analogX += (MoveOnlyJoystick ?? Input.Feather).Value.X;
                analogY += (MoveOnlyJoystick ?? Input.Feather).Value.Y;
            }

            if (IncludeDashOnly) {
                // The dash-only fallback is the aim input, not the feather input used by the other
                // two.
                analogX += (DashOnlyJoystick ?? Input.Aim).Value.X;
                analogY += (DashOnlyJoystick ?? Input.Aim).Value.Y;
            }

            // Draw input color indicator
            ColorEffect.Begin(IndicatorColor, spriteBatchMatrix);
            // The offset is the clamped value times half the box. For example, x=100, w=96 and
            // analogX=-0.5 give 100 + 48 - 24 = 124.
            GFX.Gui["dot_outline"].DrawCentered(
                new Vector2(
                    x + w / 2 + Math.Clamp(analogX, -1, 1) * (w / 2),
                    y + h / 2 + Math.Clamp(analogY, -1, 1) * (h / 2)),
                Color.White * fade,
                IndicatorSize * scale
            );
            // ColorEffect is ended before the sprite batch is restarted, so the two batches do not
            // overlap.
            ColorEffect.End();

            // Restart the sprite batch to allow other renderers to continue drawing as expected.
            Draw.SpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.LinearClamp, null,
                RasterizerState.CullNone, null,
                spriteBatchMatrix);
        }

        public void Configure() {
            ImGui.SeparatorText("Bounds");

            // Integer division means an odd or unequal box is rounded down. For example, 97 by 96
            // gives a radius of 48.
            var hitboxRadius = Math.Min(Width, Height) / 2;
            var centerX = X + hitboxRadius;
            var centerY = Y + hitboxRadius;

            // The bounds keep the circle on screen for the radius before this frame's edit, so the
            // clamp is only approximate once the radius changes.
            ImGui.DragInt("X", ref centerX, 3, hitboxRadius, 1920 - hitboxRadius, "%d", ImGuiSliderFlags.AlwaysClamp);
            ImGui.DragInt("Y", ref centerY, 3, hitboxRadius, 1080 - hitboxRadius, "%d", ImGuiSliderFlags.AlwaysClamp);
            // Radius is limited to 0 to 512. Because X and Y were clamped first, a larger radius
            // can push the circle past the screen edge for this frame.
            ImGui.DragInt("Radius", ref hitboxRadius, 2, 0, 512, "%d", ImGuiSliderFlags.AlwaysClamp);

            // This converts the centre back to a top-left corner. For example, centre 148 with
            // radius 60 gives X=88 and Width=120. Any non-square box becomes square here.
            X = centerX - hitboxRadius;
            Y = centerY - hitboxRadius;
            Width = hitboxRadius * 2;
            Height = hitboxRadius * 2;

            ImGui.SeparatorText("Display");

            ImGui.Checkbox("Include Gameplay Directions", ref IncludeGameplay);
            ImGui.Checkbox("Include Move-Only Directions", ref IncludeMoveOnly);
            ImGui.Checkbox("Include Dash-Only Directions", ref IncludeDashOnly);

            ImGui.Spacing();

            // The combo is labelled with the current condition; picking an entry replaces
            // Condition straight away.
            if (ImGui.BeginCombo("Show Condition", ConditionName(Condition))) {
                foreach (var condition in Enum.GetValues<ShowCondition>()) {
                    if (ImGui.Selectable(ConditionName(condition), condition == Condition)) {
                        Condition = condition;
                    }
                }

                ImGui.EndCombo();
            }

            ImGui.SeparatorText("Colors");

            // Passed by ref, so the helper can replace each colour field directly.
            ColorConfig.Configure(ref IndicatorColor, "Indicator");
            ColorConfig.Configure(ref BackgroundColor, "Background");
            ColorConfig.Configure(ref OutlineColor, "Outline");
        }

        /// <summary>
        /// Keeps this instance's bounds and takes every other setting from the given component. The
        /// cast throws if that component is not an AnalogDisplay.
        /// </summary>
        public Layout.IComponent ApplySettings(Layout.IComponent other) {
            var otherTyped = (AnalogDisplay) other;
            return new AnalogDisplay {
                X = X,
                Y = Y,
                Width = Width,
                Height = Height,
                IndicatorSize = otherTyped.IndicatorSize,
                OutlineSize = otherTyped.OutlineSize,
                IncludeGameplay = otherTyped.IncludeGameplay,
                IncludeMoveOnly = otherTyped.IncludeMoveOnly,
                IncludeDashOnly = otherTyped.IncludeDashOnly,
                Condition = otherTyped.Condition,
                IndicatorColor = otherTyped.IndicatorColor,
                BackgroundColor = otherTyped.BackgroundColor,
                OutlineColor = otherTyped.OutlineColor,
            };
        }

        /// <summary>
        /// Copies every configurable field; the static joysticks and selfFade are not part of it,
        /// so a clone starts fully opaque.
        /// </summary>
        public Layout.IComponent Clone() {
            return new AnalogDisplay {
                X = X,
                Y = Y,
                Width = Width,
                Height = Height,
                IndicatorSize = IndicatorSize,
                OutlineSize = OutlineSize,
                IncludeGameplay = IncludeGameplay,
                IncludeMoveOnly = IncludeMoveOnly,
                IncludeDashOnly = IncludeDashOnly,
                Condition = Condition,
                IndicatorColor = IndicatorColor,
                BackgroundColor = BackgroundColor,
                OutlineColor = OutlineColor,
            };
        }

        /// <summary>
        /// Labels for the combo box; a value outside the enum throws.
        /// </summary>
        private static string ConditionName(ShowCondition condition) {
            return condition switch {
                ShowCondition.Always => "Always",
                ShowCondition.WhileController => "While using a Controller",
                ShowCondition.WhileFeather => "While using a Feather",
                _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, null)
            };
        }

        /// <summary>
        /// Render calls this every frame, so the selfFade target updates as soon as the state
        /// changes.
        /// </summary>
        public static bool ConditionActive(ShowCondition condition) {
            return condition switch {
                ShowCondition.Always => true,
                ShowCondition.WhileController => InputDisplayModule.ShowController,
                ShowCondition.WhileFeather => Engine.Scene.Tracker.GetEntity<Player>() is {
                        // True only when a tracked Player exists, is in the star-fly state and has
                        // finished transforming. With no player, the pattern fails and the result
                        // is false.
                        StateMachine
                        .State: Player.StStarFly,
                        starFlyTransforming: false,
                    },
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
