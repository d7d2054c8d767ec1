/*
 * Shows a menu row in two columns: the label on the left, and on the right a float value between
 * two arrows, changed in fixed steps within a minimum and maximum. Left and right presses change
 * the value, clamp it, record the direction and start the wiggler, then report the new value
 * through OnValueChange. Holding a direction makes the steps larger. Render uses that direction
 * and the wiggler to nudge the value and the pressed arrow sideways. Update only advances the
 * timer that makes the arrows bob.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using System;

namespace Celeste.Mod.InputDisplay;

public class FloatSlider : TextMenu.Item {
    public string Label;
    public Action<float>? OnValueChange;

    public float Value;
    public float PreviousValue;

    private float sine = 0f;
    private int lastDir = 0;

    private float min;
    private float max;
    private float step;
    /// <summary>
    /// Turns a value into its display text; without a formatter, values are shown with one decimal
    /// place.
    /// </summary>
    private Func<float, string> format;

    /// <summary>
    /// Grows while the left or right input is repeating and resets on a fresh press; it sets how
    /// many steps one press moves.
    /// </summary>
    private float fastMoveTimer;

    public FloatSlider(string label, float min, float max, float step, float value = 0f, Func<float, string>? format = null) {
        Label = label;
        Selectable = true;

        this.min = min;
        this.max = max;
        this.step = step;
        this.format = format ?? (v => v.ToString("F1"));

        // A starting value outside the range is clamped, e.g. 5 with a range of 0.1 to 3 starts at
        // 3.
        Value = value < min ? min : value > max ? max : value;
    }

    public FloatSlider Change(Action<float> action) {
        OnValueChange = action;
        return this;
    }

    public override void Added() {
        Container.InnerContent = TextMenu.InnerContentMode.TwoColumn;
    }

    public override void LeftPressed() {
        if (Input.MenuLeft.Repeating) {
            // Each repeated press adds eight times the frame's raw delta time, so the multiplier
            // rises the longer the input keeps repeating.
            fastMoveTimer += Engine.RawDeltaTime * 8f;
        } else {
            fastMoveTimer = 0f;
        }

        if (Value > min) {
            Audio.Play("event:/ui/main/button_toggle_off");
            PreviousValue = Value;
            // Below 1 the move is one step, from 1 up to 3 it is ten steps, and from 3 on it is
            // 25; with a step of 0.1 and a timer of 1.5 the value drops by 1.0 before clamping.
            Value -= step * (fastMoveTimer < 1f ? 1 : (fastMoveTimer < 3f ? 10 : 25));
            // The larger multipliers can overshoot, so the result is clamped to min before it is
            // reported.
            Value = Math.Max(min, Value);
            // Remembered so Render wiggles the value and the matching arrow toward the side
            // pressed last.
            lastDir = -1;
            ValueWiggler.Start();
            OnValueChange?.Invoke(Value);
        }
    }

    public override void RightPressed() {
        if (Input.MenuRight.Repeating) {
            fastMoveTimer += Engine.RawDeltaTime * 8f;
        } else {
            fastMoveTimer = 0f;
        }

        if (Value < max) {
            Audio.Play("event:/ui/main/button_toggle_on");
            PreviousValue = Value;
            Value += step * (fastMoveTimer < 1f ? 1 : (fastMoveTimer < 3f ? 10 : 25));
            // Same speed-up rule as LeftPressed, clamped to max instead of min.
            Value = Math.Min(max, Value);
            lastDir = 1;
            ValueWiggler.Start();
            OnValueChange?.Invoke(Value);
        }
    }

    public override void Update() {
        sine += Engine.RawDeltaTime;
    }

    public override float LeftWidth() {
        return ActiveFont.Measure(Label).X + 32f;
    }

    public override float RightWidth() {
        // Sized for the widest of the formatted min, max and current value, so the column does not
        // jump as the value changes; the extra 120 leaves room for the two arrows.
        return Calc.Max(0f, ActiveFont.Measure(format(max)).X, ActiveFont.Measure(format(min)).X, ActiveFont.Measure(format(Value)).X) + 120f;
    }

    public override float Height() {
        return ActiveFont.LineHeight;
    }

    public override void Render(Vector2 position, bool highlighted) {
        float alpha = Container.Alpha;
        Color strokeColor = Color.Black * (alpha * alpha * alpha);
        Color color = Disabled ? Color.DarkSlateGray : (highlighted ? Container.HighlightColor : Color.White) * alpha;
        ActiveFont.DrawOutline(Label, position, new Vector2(0f, 0.5f), Vector2.One, color, 2f, strokeColor);

        // With an empty or inverted range, only the label is drawn.
        if (max - min > 0f) {
            float rightWidth = RightWidth();
            Vector2 valuePosition = position + new Vector2(Container.Width - rightWidth * 0.5f + lastDir * ValueWiggler.Value * 8f, 0f);
            ActiveFont.DrawOutline(format(Value), valuePosition, new Vector2(0.5f, 0.5f), Vector2.One * 0.8f, color, 2f, strokeColor);
            // While highlighted, the arrows bob up to 4 units sideways, and each arrow bobs only
            // while it can still move the value.
            Vector2 arrowBob = Vector2.UnitX * (float) (highlighted ? (Math.Sin(sine * 4f) * 4.0) : 0f);
            Vector2 arrowPosition = position + new Vector2(Container.Width - rightWidth + 40f + (lastDir < 0 ? -ValueWiggler.Value * 8f : 0f), 0f) - ((Value > min) ? arrowBob : Vector2.Zero);
            // An arrow whose limit has been reached is drawn grey.
            ActiveFont.DrawOutline("<", arrowPosition, new Vector2(0.5f, 0.5f), Vector2.One, (Value > min) ? color : (Color.DarkSlateGray * alpha), 2f, strokeColor);
            arrowPosition = position + new Vector2(Container.Width - 40f + ((lastDir > 0) ? (ValueWiggler.Value * 8f) : 0f), 0f) + ((Value < max) ? arrowBob : Vector2.Zero);
            ActiveFont.DrawOutline(">", arrowPosition, new Vector2(0.5f, 0.5f), Vector2.One, (Value < max) ? color : (Color.DarkSlateGray * alpha), 2f, strokeColor);
        }
    }
}
