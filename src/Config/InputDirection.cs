/*
 * Draws one arrow sprite in a square area that shows either the current movement input or the
 * current dash aim, snapped to one of eight directions, or an outline dot when there is no input.
 * Render first eases the component's own fade from its show condition. It then picks the texture
 * and swaps the shared sprite batch for a tinted ColorEffect pass around the draw. Configure edits
 * the bounds and display settings through ImGui and keeps width and height equal. ApplySettings
 * and Clone build new instances from these fields.
 */
using System;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using YamlDotNet.Serialization;
using Celeste.Mod.InputDisplay.Effects;
using Celeste.Mod.InputDisplay.UI;

namespace Celeste.Mod.InputDisplay.Config;

public class InputDirection : Layout.IComponent {
    /// <summary>
    /// Opacity multiplier that Render eases toward its target every frame; starting at 1 makes a
    /// freshly created component visible at once.
    /// </summary>
    private float selfFade=1;

    public required Button.ShowCondition Condition;
    public required InputDirectionType DirectionType;
    public required ColorConfig Tint;

    public string Type => nameof(InputDirection);
    [YamlIgnore] public string Name => "Input Direction";
    /// <summary>
    /// The minimum goes through grid alignment: with snapping on and a grid size of 32, it becomes
    /// 32 rather than 20.
    /// </summary>
    [YamlIgnore] public int MinWidth => Layout.IComponent.AlignToGridSize(20, 1);
    [YamlIgnore] public int MinHeight => Layout.IComponent.AlignToGridSize(20, 1);
    /// <summary>
    /// A 1:1 ratio matches Configure, which writes one size value to both Width and Height.
    /// </summary>
    [YamlIgnore] public float? ForceAspectRatio => 1f;

    public static InputDirection Default => new() {
        X = 100, Y = 100, Width = 48, Height = 48,
        Condition = Button.ShowCondition.Always,
        DirectionType = InputDirectionType.Movement,
        Tint = new ColorConfig(Color.White)
    };

    public required int X { get; set; }
    public required int Y { get; set; }
    public required int Width { get; set; }
    public required int Height { get; set; }

    public void Render(float x, float y, float w, float h,
        float scale, float fade, Layout layout, Matrix spriteBatchMatrix) {
        // Eases toward 1 while the show condition holds. Otherwise it eases toward the overlay's
        // HiddenAlpha while the layout config overlay is open, or toward 0. At 7 per second, a
        // full 0 to 1 change takes about 0.14 s.
        selfFade = Calc.Approach(selfFade, Button.ConditionActive(Condition, layout) ? 1f :
            Engine.Scene is IOverlayHandler { Overlay: LayoutConfigOverlay } ? LayoutConfigOverlay.HiddenAlpha : 0f,
            Engine.DeltaTime * 7f);
        fade *= selfFade;
        // Returning before the batch is ended leaves the caller's sprite batch untouched when
        // nothing would be drawn.
        if (fade <= 0f) return;

        MTexture arrow;
        switch (DirectionType) {
            case InputDirectionType.Movement:
                if (Input.MoveX.Value == 0 && Input.MoveY.Value == 0) {
                    arrow = GFX.Gui["dot_outline"];
                } else {
                    // The texture name encodes both axis values; for example, MoveX 1 and MoveY -1
                    // select controls/directions/1x-1.
                    arrow = GFX.Gui[$"controls/directions/{Input.MoveX.Value}x{Input.MoveY.Value}"];
                }

                break;
            case InputDirectionType.Dash:
                Vector2 aim = Input.Aim.Value;
                if (aim != Vector2.Zero) {
                    float angle = Calc.Angle(aim);
                    // A negative angle (aim.Y below zero) gets a 17.5 degree snapping window,
                    // otherwise 22.5 degrees. An angle of 20 degrees snaps to (1, 0). An angle of
                    // -20 degrees misses the 17.5 degree window and falls through to the
                    // normalized diagonal of (1, -1).
                    int direction = angle < 0f ? 1 : 0;
                    float threshold = (22.5f - direction * 5) * Calc.DegToRad;

                    // Checks the four cardinal directions in turn; anything outside every window
                    // becomes a diagonal built from the signs of the raw aim.
                    if (Calc.AbsAngleDiff(angle, 0f) < threshold)
                        aim = new Vector2(1f, 0f);
                    else if (Calc.AbsAngleDiff(angle, MathF.PI) < threshold)
                        aim = new Vector2(-1f, 0f);
                    else if (Calc.AbsAngleDiff(angle, -MathF.PI / 2f) < threshold)
                        aim = new Vector2(0f, -1f);
                    else if (Calc.AbsAngleDiff(angle, MathF.PI / 2f) < threshold)
                        aim = new Vector2(0f, 1f);
                    else
                        aim = Calc.SafeNormalize(new Vector2(Math.Sign(aim.X), Math.Sign(aim.Y)));
                }

                // A non-zero axis smaller than 0.001 is treated as noise: it is cleared, and the
                // other axis is set to its sign, giving an exact cardinal vector.
                if (aim.X != 0f && Math.Abs(aim.X) < 0.001f) {
                    aim.X = 0;
                    aim.Y = Math.Sign(aim.Y);
                } else if (aim.Y != 0f && Math.Abs(aim.Y) < 0.001f) {
                    aim.Y = 0;
                    aim.X = Math.Sign(aim.X);
                }

                if (aim == Vector2.Zero) {
                    arrow = GFX.Gui["dot_outline"];
                } else {
                    // Ceiling of the absolute value times the sign turns a normalized diagonal
                    // such as (0.707, -0.707) into 1 and -1, so Dash uses the same texture names
                    // as Movement.
                    arrow = GFX.Gui[$"controls/directions/{
                        (int) Math.Ceiling(Math.Abs(aim.X)) * Math.Sign(aim.X)
                    }x{
                        (int) Math.Ceiling(Math.Abs(aim.Y)) * Math.Sign(aim.Y)
                    }"];
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // The batch is ended so the arrow is drawn inside ColorEffect's Begin/End pair with the
        // tint. It is then reopened with the passed matrix so later draws still have an open
        // batch.
        Draw.SpriteBatch.End();
        ColorEffect.Begin(Tint, spriteBatchMatrix);

        // Fits the texture into the configured Width and Height, then multiplies by scale; Layout
        // passes w as Width times scale, so this equals fitting into w by h. Example: Width 48 on
        // a 64-pixel texture gives 0.75 times scale.
        float arrowScale = Math.Min((float) Width / arrow.Width, (float) Height / arrow.Height) * scale;
        arrow.DrawCentered(new Vector2(x + w / 2, y + h / 2), Color.White * fade, arrowScale);

        ColorEffect.End();
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
            SamplerState.LinearClamp, null, RasterizerState.CullNone, null, spriteBatchMatrix);
    }

    public void Configure() {
        ImGui.SeparatorText("Bounds");
        int size = Math.Min(Width, Height);
        int x = X, y = Y;
        // The X and Y limits subtract the current Width and Height so the component stays inside
        // 1920 by 1080.
        ImGui.DragInt( "X", ref x, 3f, 0, 1920 - Width, "%d", ImGuiSliderFlags.AlwaysClamp);
        ImGui.DragInt("Y", ref y, 3f, 0, 1080 - Height, "%d", ImGuiSliderFlags.AlwaysClamp);
        // One size slider drives both dimensions, seeded from the smaller one, so a non-square
        // component becomes square as soon as this runs.
        ImGui.DragInt("Size", ref size, 2f, 0, 512, "%d", ImGuiSliderFlags.AlwaysClamp);
        X = x;
        Y = y;
        Width = size;
        Height = size;

        ImGui.SeparatorText("Display");

        if (ImGui.BeginCombo("Show Condition", Button.ConditionName(Condition))) {
            foreach (Button.ShowCondition condition in Enum.GetValues<Button.ShowCondition>()) {
                if (ImGui.Selectable(Button.ConditionName(condition), condition == Condition)) {
                    Condition = condition;
                }
            }
            ImGui.EndCombo();
        }

        if (ImGui.BeginCombo("Direction Type", TypeName(DirectionType))) {
            foreach (InputDirectionType type in Enum.GetValues<InputDirectionType>()) {
                if (ImGui.Selectable(TypeName(type), type == DirectionType)) {
                    DirectionType = type;
                }
            }
            ImGui.EndCombo();
        }

        ImGui.SeparatorText("Colors");
        ColorConfig.Configure(ref Tint, "Tint");
    }
    
    public Layout.IComponent ApplySettings(Layout.IComponent other) {
        // The cast throws if other is not an InputDirection. The result keeps this instance's
        // position and size and takes the condition, direction type and tint from other.
        var otherDirection = (InputDirection) other;
        return new InputDirection {
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            Condition = otherDirection.Condition,
            DirectionType = otherDirection.DirectionType,
            Tint = otherDirection.Tint,
        };
    }

    public Layout.IComponent Clone() => new InputDirection {
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        Condition = Condition,
        DirectionType = DirectionType,
        Tint = Tint,
    };

    /// <summary>
    /// Supplies the labels for the Direction Type combo; an undefined enum value throws.
    /// </summary>
    public static string TypeName(InputDirectionType type) => type switch {
        InputDirectionType.Movement => "Movement",
        InputDirectionType.Dash => "Dash",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };
}
