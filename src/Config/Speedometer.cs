/*
 * Draws a circular speedometer for the player's current speed and provides the ImGui editor for
 * its settings. Render ends the caller's sprite batch and draws the dial background. It then draws
 * ticks and labels in separate color-effect passes, works out a speed from the tracked player,
 * eases a stored needle value toward it, draws the needle and hub, and begins the batch again.
 * Configure edits the public settings in place. Clone and ApplySettings build new instances from
 * those settings, and neither carries over the eased needle value.
 */
using ImGuiNET;
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Celeste.Mod.Helpers;
using Celeste.Mod.InputDisplay.Effects;
using Celeste.Mod.InputDisplay.Util;
using Monocle;

namespace Celeste.Mod.InputDisplay.Config;

public class Speedometer : Layout.IComponent {
    /// <summary>
    /// The nested iterator type behind Player's pickup coroutine is looked up by name. Render
    /// compares the running coroutine against it and reads the saved speed field below.
    /// </summary>
    private static readonly Type t_PickupRoutine = typeof(Player).GetNestedType("<PickupCoroutine>d__472", BindingFlags.NonPublic);
    private static readonly FieldInfo f_PickupRoutine_oldSpeed = t_PickupRoutine.GetField("<oldSpeed>5__2", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// The counterpart type for a sky lantern entity is looked up by name in the assembly from
    /// FakeAssembly.GetFakeEntryAssembly. The null-conditional lookups leave this and the field
    /// below null when the type is absent, and Render checks the field before using it.
    /// </summary>
    private static readonly Type t_SkyLanternPickupRoutine = FakeAssembly.GetFakeEntryAssembly().GetType("Celeste.Mod.StrawberryJam2021.Entities.SkyLantern")?.GetNestedType("<OnPickupCoroutine>d__39", BindingFlags.NonPublic);
    private static readonly FieldInfo f_SkyLanternPickupRoutine_oldSpeed = t_SkyLanternPickupRoutine?.GetField("<oldSpeed>5__3", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Builds a fresh instance on every access, so a caller can change the result without affecting
    /// later defaults. TextSize is a fraction of ActiveFont.BaseSize, here 22 font pixels, and
    /// AngleOffset is 25 degrees in radians.
    /// </summary>
    public static Speedometer Default => new() {
        X = 100,
        Y = 100,
        Width = 240,
        Height = 240,
        
        OutlineSize = 4,
        TextSize = 22f / ActiveFont.BaseSize,
        StrokeSize = 0f,
        
        SmallTickWidth = 3f,
        SmallTickLength = 10f,
        LargeTickWidth = 5f,
        LargeTickLength = 16f,
        NeedleLength = 0.75f,
        NeedleCenterSize = 16f,
        
        SmallTicks = 4,
        LargeTicks = 11,
        MaxSpeed = 400f,
        AngleOffset = 25 * MathF.PI / 180f,
        NeedleApproach = 3000f,
        Speed = SpeedType.Length,

        TextColor = new(Color.White),
        StrokeColor = Color.Black,
        BackgroundColor = new(Color.Gray * 0.7f),
        OutlineColor = new(Color.White),
        SmallTickColor = new(Color.LightGray),
        LargeTickColor = new(Color.White),
        NeedleColor = new(Color.Red),
        NeedleCenterColor = new(Color.DarkGray),
    };
    
    /// <summary>
    /// Of the interface's computed members, only Type lacks YamlIgnore.
    /// </summary>
    public string Type => "Speedometer";
    [YamlDotNet.Serialization.YamlIgnore]
    public string Name => Type;
    
    [YamlDotNet.Serialization.YamlIgnore]
    public int MinWidth => Layout.IComponent.AlignToGridSize(50, 3);
    [YamlDotNet.Serialization.YamlIgnore]
    public int MinHeight => Layout.IComponent.AlignToGridSize(50, 3);
    /// <summary>
    /// A ratio of 1 keeps the dial square, and Configure also always writes equal Width and Height.
    /// </summary>
    [YamlDotNet.Serialization.YamlIgnore]
    public float? ForceAspectRatio => 1;

    public required int X { get; set; }
    public required int Y { get; set; }
    public required int Width { get; set; }
    public required int Height { get; set; }
    /// <summary>
    /// These settings are fields rather than properties because Configure passes them by ref to
    /// ImGui, which a property cannot be. Being required, each must be set in every object
    /// initializer.
    /// </summary>
    public required int OutlineSize;
    public required float TextSize;
    public required float StrokeSize;
    public required float SmallTickWidth;
    public required float SmallTickLength;
    public required float LargeTickWidth;
    public required float LargeTickLength;
    public required float NeedleLength;
    public required float NeedleCenterSize;
    public required int SmallTicks;
    public required int LargeTicks;
    /// <summary>
    /// The speed shown at the last large tick; both the label values and the needle angle scale
    /// with it.
    /// </summary>
    public required float MaxSpeed;
    /// <summary>
    /// Half of the angular gap at the bottom of the dial, in radians.
    /// </summary>
    public required float AngleOffset;
    /// <summary>
    /// The greatest change of the displayed speed per second. At or above MaxSpeed /
    /// Engine.RawDeltaTime, the needle jumps straight to the new speed.
    /// </summary>
    public required float NeedleApproach;
    public required SpeedType Speed;
    public required ColorConfig TextColor;
    public required Color StrokeColor;
    public required ColorConfig BackgroundColor;
    public required ColorConfig OutlineColor;
    public required ColorConfig SmallTickColor;
    public required ColorConfig LargeTickColor;
    public required ColorConfig NeedleColor;
    public required ColorConfig NeedleCenterColor;

    public enum SpeedType {
        Horizontal,
        Vertical,
        Sum,
        Length,
    }

    /// <summary>
    /// The needle speed that Render eases across frames; every new instance starts it at 0.
    /// </summary>
    private float currentSpeed;
    
    /// <summary>
    /// Ends the caller's sprite batch before the effect passes and begins it again at the end, so
    /// the batch is open when the method returns.
    /// </summary>
    public void Render(float x, float y, float w, float h, float scale, float fade, Layout layout, Matrix spriteBatchMatrix) {
        Draw.SpriteBatch.End();

        CircleBackgroundEffect.Render(x, y, w, h, OutlineSize * scale, BackgroundColor, OutlineColor, fade);
        var center = new Vector2(x + w / 2f, y + h / 2f);

        // Draw ticks around the circle
        // Large ticks: from the start to the end only (number of total large ticks)
        // Small ticks: between large ticks (number of small ticks per large tick)
        {
            // Ticks sit on the rim of a circle of radius r. Each is the pixel texture stretched to
            // the tick size, with its origin at the bottom centre and rotated by angle - π/2, so
            // it reaches inward from the rim by its length.
            float r = Math.Min(w, h) / 2f;
            // The vertex color is only white times fade; the tick color itself goes to
            // ColorEffect.Begin.
            ColorEffect.Begin(LargeTickColor, spriteBatchMatrix);
            Draw.rect.Width = (int)(LargeTickWidth * scale);
            Draw.rect.Height = (int)(LargeTickLength * scale);
            for (int i = 0; i < LargeTicks; i++) {
                // Large ticks span 2π minus twice AngleOffset in LargeTicks - 1 steps, starting
                // AngleOffset past straight down (π/2 in screen coordinates). With the defaults,
                // 11 ticks over 310 degrees are 31 degrees apart and run from 115 to 425 degrees,
                // leaving a 50 degree gap centred at the bottom.
                float angle = i * (2 * MathF.PI - AngleOffset * 2) / (LargeTicks - 1) + AngleOffset + MathF.PI / 2;
                var pos = center + Calc.AngleToVector(angle, r);
                Draw.rect.X = (int)pos.X;
                Draw.rect.Y = (int)pos.Y;
                Draw.SpriteBatch.Draw(Draw.Pixel.Texture.Texture_Safe, Draw.rect, Draw.Pixel.ClipRect,
                    Color.White * fade, angle - MathF.PI / 2, new Vector2(0.5f, 1), SpriteEffects.None, 0);
            }
            ColorEffect.End();

            // Large ticks labels
            // Need to check the max tick for label sizing
            var lastLabelSize = ActiveFont.Measure(MaxSpeed.ToString("F0"));
            // labelSize is half the larger side of the MaxSpeed label at the drawn scale. Pulling
            // each label centre inward by this much plus 1.1 times the large tick length lets even
            // the widest label clear the tick ends.
            var labelSize = Math.Max(lastLabelSize.X, lastLabelSize.Y) / 2f * TextSize * scale;
            ColorEffect.Begin(TextColor, spriteBatchMatrix);
            for (int i = 0; i < LargeTicks; i++) {
                float angle = i * (2 * MathF.PI - AngleOffset * 2) / (LargeTicks - 1) + AngleOffset + MathF.PI / 2;
                var pos = center + Calc.AngleToVector(angle, r - LargeTickLength * scale * 1.1f - labelSize);
                // Labels step evenly from 0 to MaxSpeed; with the defaults, 400 / 10 gives 0, 40,
                // ... 400, rounded to whole numbers by F0.
                float speed = MaxSpeed / (LargeTicks - 1) * i;
                string speedText = speed.ToString("F0");
                // A stroke size of 0 or less draws plain text; otherwise the outline thickness
                // scales with both TextSize and scale.
                if (StrokeSize <= 0) {
                    ActiveFont.Draw(speedText, pos, new Vector2(0.5f), new Vector2(TextSize * scale), Color.White * fade);
                }
                else {
                    ActiveFont.DrawOutline(speedText, pos, new Vector2(0.5f), new Vector2(TextSize * scale), Color.White * fade,
                        TextSize * StrokeSize * scale, StrokeColor * fade);
                }
            }
            ColorEffect.End();

            // Small ticks
            ColorEffect.Begin(SmallTickColor, spriteBatchMatrix);
            Draw.rect.Width = (int)(SmallTickWidth * scale);
            Draw.rect.Height = (int)(SmallTickLength * scale);
            // For each of the LargeTicks - 1 gaps, SmallTicks marks split the gap into SmallTicks
            // + 1 equal parts. With the defaults, each 31 degree gap gets marks at 6.2, 12.4, 18.6
            // and 24.8 degrees past its first large tick. A value of 0 or less draws no small
            // ticks.
            for (int i = 0; i < LargeTicks - 1; i++) {
                for (int j = 0; j < SmallTicks; j++) {
                    float angle1 = i * (2 * MathF.PI - AngleOffset * 2) / (LargeTicks - 1) + AngleOffset + MathF.PI / 2;
                    float angle2 = (i + 1) * (2 * MathF.PI - AngleOffset * 2) / (LargeTicks - 1) + AngleOffset + MathF.PI / 2;
                    float angle = (j + 1) * (1f / (SmallTicks + 1)) * (angle2 - angle1) + angle1;
                    var pos = center + Calc.AngleToVector(angle, r);
                    Draw.rect.X = (int)pos.X;
                    Draw.rect.Y = (int)pos.Y;
                    Draw.SpriteBatch.Draw(Draw.Pixel.Texture.Texture_Safe, Draw.rect, Draw.Pixel.ClipRect,
                        Color.White * fade, angle - MathF.PI / 2, new Vector2(0.5f, 1), SpriteEffects.None, 0);
                }
            }
            ColorEffect.End();
        }

        // Speed calculation
        float speedX = 0;
        float speedY = 0;
        // Without a tracked Player, both speeds stay 0 and the needle eases back toward zero.
        if (Engine.Scene.Tracker.GetEntity<Player>() is { } player) {
            speedX = Math.Abs(player.Speed.X);
            // While wallSpeedRetentionTimer runs, the retained horizontal speed replaces the
            // current one.
            if (player.wallSpeedRetentionTimer > 0f) {
                speedX = Math.Abs(player.wallSpeedRetained);
            }
            // In a dash state whose DashDir is still zero, a speed read as 0 so far falls back to
            // the speed from before the dash.
            if (speedX == 0f && player.StateMachine.State == Player.StDash && player.DashDir == Vector2.Zero) {
                speedX = Math.Abs(player.beforeDashSpeed.X);
            }
            
            speedY = Math.Abs(player.Speed.Y);
            // While varJumpTimer runs, varJumpSpeed replaces the vertical speed.
            if (player.varJumpTimer > 0f) {
                speedY = Math.Abs(player.varJumpSpeed);
            }
            if (speedY == 0f && player.StateMachine.State == Player.StDash && player.DashDir == Vector2.Zero) {
                speedY = Math.Abs(player.beforeDashSpeed.Y);
            }
            
            // Edge case: jellyfish, "normal" upwards bubbles
            if (player.StateMachine.State == Player.StPickup) {
                // Only the first enumerator of the running coroutine is examined. When its type
                // matches one of the reflected types, its saved oldSpeed can only raise each axis,
                // through Math.Max. Any exception along this path is caught, leaving the speeds
                // from above.
                try {
                    var enumerator = player.StateMachine.currentCoroutine.enumerators.GetAtIndex(0);
                    if (enumerator.GetType() == t_PickupRoutine) {
                        var oldSpeed = (Vector2)f_PickupRoutine_oldSpeed.GetValue(enumerator);
                        speedX = Math.Max(speedX, Math.Abs(oldSpeed.X));
                        speedY = Math.Max(speedY, Math.Abs(oldSpeed.Y));
                    }
                    else if (enumerator.GetType() == t_SkyLanternPickupRoutine && f_SkyLanternPickupRoutine_oldSpeed != null) {
                        var oldSpeed = (Vector2)f_SkyLanternPickupRoutine_oldSpeed.GetValue(enumerator);
                        speedX = Math.Max(speedX, Math.Abs(oldSpeed.X));
                        speedY = Math.Max(speedY, Math.Abs(oldSpeed.Y));
                    }
                }
                catch {
                }
            }
        }
        
        // Both components are absolute values, so Sum and Length are never negative; for 90 and
        // 120, Sum gives 210 and Length 150. An undefined enum value throws.
        float rawSpeed = Speed switch {
            SpeedType.Horizontal => speedX,
            SpeedType.Vertical => speedY,
            SpeedType.Sum => speedX + speedY,
            SpeedType.Length => MathF.Sqrt(speedX * speedX + speedY * speedY),
            _ => throw new ArgumentOutOfRangeException(),
        };
        
        // The instant threshold is the rate that covers the whole scale in one frame: with
        // MaxSpeed 400 at 60 frames per second it is 24000. The default 3000 then moves the needle
        // at most 50 per frame, so a full sweep takes 8 frames.
        if (NeedleApproach >= MaxSpeed / Engine.RawDeltaTime) {
            currentSpeed = rawSpeed;
        }
        else {
            currentSpeed = Calc.Approach(currentSpeed, rawSpeed, NeedleApproach * Engine.RawDeltaTime);
        }

        {
            // Needle around the center
            float outerRadius = Math.Min(w, h) / 2f;
            // Half of NeedleCenterSize gives a tail half-width of NeedleCenterSize / 4. The tail
            // reaches NeedleCenterSize * 2 behind the centre, while the tip reaches NeedleLength
            // of the dial radius.
            float r = NeedleCenterSize / 2f;
            const float wNeedle = 2f;
            float needleWidth = wNeedle * scale;
            float needleTail = NeedleCenterSize * 2f;
            // Calc.Rotate turns a vector that points straight down, so unlike the tick angles no
            // π/2 is added. Speed 0 lands on the first large tick and MaxSpeed on the last.
            float angle = currentSpeed / MaxSpeed * (2 * MathF.PI - AngleOffset * 2) + AngleOffset;
            var vertices = new[] {
                new VertexPositionColor(new Vector3(center + Calc.Rotate(new Vector2(needleWidth / 2f, outerRadius * NeedleLength), angle), 0), Color.White * fade),
                new VertexPositionColor(new Vector3(center + Calc.Rotate(new Vector2(-needleWidth / 2f, outerRadius * NeedleLength), angle), 0), Color.White * fade),
                new VertexPositionColor(new Vector3(center + Calc.Rotate(new Vector2(r / 2f, -needleTail), angle), 0), Color.White * fade),
                new VertexPositionColor(new Vector3(center + Calc.Rotate(new Vector2(-r / 2f, -needleTail), angle), 0), Color.White * fade),
            };
            // Two triangles over the tip pair 0,1 and the tail pair 2,3 form the tapered quad.
            // This pass uses InputDisplayModule.ScreenMatrix rather than spriteBatchMatrix.
            int[] indices = new[] { 0, 2, 3, 1, 0, 3 };
            PrimitiveColorEffect.Render(vertices, indices, InputDisplayModule.ScreenMatrix, NeedleColor);
        }
        
        {
            // Center circle
            CircleBackgroundEffect.Render(center.X - NeedleCenterSize, center.Y - NeedleCenterSize, NeedleCenterSize * 2, NeedleCenterSize * 2, 0f, NeedleCenterColor, OutlineColor, fade);
        }
        
        // Begins the batch again with the caller's matrix and deferred, alpha-blended,
        // linear-clamp state.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, RasterizerState.CullNone, null, spriteBatchMatrix);
    }

    /// <summary>
    /// Each control writes straight into a field by ref, so changes apply from the next Render.
    /// </summary>
    public void Configure() {
        ImGui.SeparatorText("Bounds");
        {
            // Bounds are edited as centre and radius and converted back afterward. For X 100 and
            // Width 240 the centre shows 220; raising the radius to 150 then stores X 70 and Width
            // 300. The centre limits use the radius from before this frame's radius edit.
            int radius = Math.Min(Width, Height) / 2;
            var x = X + radius;
            var y = Y + radius;
            // The limits keep the circle inside a 1920x1080 layout space.
            ImGui.DragInt("X", ref x, 3f, radius, 1920 - radius, "%d", ImGuiSliderFlags.AlwaysClamp);
            ImGui.DragInt("Y", ref y, 3f, radius, 1080 - radius, "%d", ImGuiSliderFlags.AlwaysClamp);
            ImGui.DragInt("Radius", ref radius, 2f, 0, 512, "%d", ImGuiSliderFlags.AlwaysClamp);
            X = x - radius;
            Y = y - radius;
            Width = radius * 2;
            Height = radius * 2;
        }
        
        ImGui.Spacing();
        
        ImGui.DragInt("Outline Size", ref OutlineSize, 0.1f, 0, 128, "%d", ImGuiSliderFlags.AlwaysClamp);

        {
            // TextSize is shown in font pixels but stored as a fraction of ActiveFont.BaseSize,
            // the same unit Default uses.
            var textSize = TextSize * ActiveFont.BaseSize;
            ImGui.DragFloat("Text Size", ref textSize, 0.1f, 0, 128, "%.1f", ImGuiSliderFlags.AlwaysClamp);
            TextSize = textSize / ActiveFont.BaseSize;
        }

        ImGui.DragFloat("Text Stroke Size", ref StrokeSize, 0.1f, 0, 5, "%.2f", ImGuiSliderFlags.AlwaysClamp);
        
        ImGui.Spacing();
        
        ImGui.DragFloat("Tick Width (Small)", ref SmallTickWidth, 0.1f, 0.1f, 128f, "%.1f", ImGuiSliderFlags.AlwaysClamp);
        // Tick lengths, like the hub size below, are capped at the current radius.
        ImGui.DragFloat("Tick Length (Small)", ref SmallTickLength, 0.1f, 0.1f, Math.Min(Width, Height) / 2f, "%.1f", ImGuiSliderFlags.AlwaysClamp);
        ImGui.DragFloat("Tick Width (Large)", ref LargeTickWidth, 0.1f, 0.1f, 128f, "%.1f", ImGuiSliderFlags.AlwaysClamp);
        ImGui.DragFloat("Tick Length (Large)", ref LargeTickLength, 0.1f, 0.1f, Math.Min(Width, Height) / 2f, "%.1f", ImGuiSliderFlags.AlwaysClamp);

        ImGui.Spacing();

        ImGuiUtil.DragFloatPercent("Needle Length", ref NeedleLength, 0.01f, 0.01f, 1f, "%.0f%%", ImGuiSliderFlags.AlwaysClamp);
        ImGui.DragFloat("Needle Center Radius", ref NeedleCenterSize, 0.1f, 0.1f, Math.Min(Width, Height) / 2f, "%.1f", ImGuiSliderFlags.AlwaysClamp);
        
        ImGui.SeparatorText("Display");

        {
            ImGui.InputInt("Total Large Ticks", ref LargeTicks);
            ImGui.InputInt("Smalls Ticks between Large Ticks", ref SmallTicks);
            // At least two large ticks are kept, since Render divides by LargeTicks - 1.
            LargeTicks = Math.Max(LargeTicks, 2);
            ImGui.InputFloat("Maximum Speed", ref MaxSpeed, 1f, 10f);

            // AngleOffset is stored in radians and edited in degrees.
            float angleDeg = AngleOffset * Calc.RAD2DEG;
            ImGui.DragFloat("Angle Offset", ref angleDeg, 0.1f, 5f, 90f, "%.0f°", ImGuiSliderFlags.AlwaysClamp);
            AngleOffset = angleDeg * Calc.DEG2RAD;
        }

        // The upper limit is the same instant threshold Render checks, and the format shows
        // Instant once it is reached. The limit moves with MaxSpeed and the current frame time.
        ImGui.DragFloat("Needle Approach Speed", ref NeedleApproach, 50f, 50, MaxSpeed / Engine.RawDeltaTime,
            NeedleApproach >= MaxSpeed / Engine.RawDeltaTime ? "Instant" : "%.1fpx/s^2", ImGuiSliderFlags.AlwaysClamp);
        if (ImGui.BeginCombo("Speed Type", SpeedName(Speed))) {
            foreach (var type in Enum.GetValues<SpeedType>()) {
                if (ImGui.Selectable(SpeedName(type), type == Speed)) {
                    Speed = type;
                }
            }
            ImGui.EndCombo();
        }

        ImGui.SeparatorText("Colors");
        {
            ColorConfig.Configure(ref TextColor, "Text");
            // StrokeColor is a plain Color rather than a ColorConfig, so it is edited as a Vector4
            // with alpha hidden and converted back.
            var textStrokeVec = StrokeColor.ToVec4();
            ImGui.ColorEdit4("Text Stroke", ref textStrokeVec, ImGuiColorEditFlags.NoAlpha);
            StrokeColor = textStrokeVec.ToColor();

            ColorConfig.Configure(ref BackgroundColor, "Background");
            ColorConfig.Configure(ref OutlineColor, "Outline");
            ColorConfig.Configure(ref SmallTickColor, "Tick (Small)");
            ColorConfig.Configure(ref LargeTickColor, "Tick (Large)");
            ColorConfig.Configure(ref NeedleColor, "Needle");
            ColorConfig.Configure(ref NeedleCenterColor, "Needle Center");
        }
    }

    // Inheriting color settings so players can't accidentally change the type and lose all their settings
    public Layout.IComponent ApplySettings(Layout.IComponent other) {
        // The cast throws InvalidCastException when other is not a Speedometer. Position and size
        // come from this instance, and every other setting comes from other.
        var otherSpeedometer = (Speedometer)other;
        return new Speedometer {
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            OutlineSize = otherSpeedometer.OutlineSize,
            TextSize = otherSpeedometer.TextSize,
            StrokeSize = otherSpeedometer.StrokeSize,
            SmallTickWidth = otherSpeedometer.SmallTickWidth,
            SmallTickLength = otherSpeedometer.SmallTickLength,
            LargeTickWidth = otherSpeedometer.LargeTickWidth,
            LargeTickLength = otherSpeedometer.LargeTickLength,
            NeedleLength = otherSpeedometer.NeedleLength,
            NeedleCenterSize = otherSpeedometer.NeedleCenterSize,
            SmallTicks = otherSpeedometer.SmallTicks,
            LargeTicks = otherSpeedometer.LargeTicks,
            MaxSpeed = otherSpeedometer.MaxSpeed,
            AngleOffset = otherSpeedometer.AngleOffset,
            NeedleApproach = otherSpeedometer.NeedleApproach,
            Speed = otherSpeedometer.Speed,
            TextColor = otherSpeedometer.TextColor,
            StrokeColor = otherSpeedometer.StrokeColor,
            BackgroundColor = otherSpeedometer.BackgroundColor,
            OutlineColor = otherSpeedometer.OutlineColor,
            SmallTickColor = otherSpeedometer.SmallTickColor,
            LargeTickColor = otherSpeedometer.LargeTickColor,
            NeedleColor = otherSpeedometer.NeedleColor,
            NeedleCenterColor = otherSpeedometer.NeedleCenterColor,
        };
    }

    /// <summary>
    /// Because every setting is a required member, a new setting must also be added here, in
    /// ApplySettings and in Default, or these initializers will not compile.
    /// </summary>
    public Layout.IComponent Clone() {
        return new Speedometer {
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            OutlineSize = OutlineSize,
            TextSize = TextSize,
            StrokeSize = StrokeSize,
            SmallTickWidth = SmallTickWidth,
            SmallTickLength = SmallTickLength,
            LargeTickWidth = LargeTickWidth,
            LargeTickLength = LargeTickLength,
            NeedleLength = NeedleLength,
            NeedleCenterSize = NeedleCenterSize,
            SmallTicks = SmallTicks,
            LargeTicks = LargeTicks,
            MaxSpeed = MaxSpeed,
            AngleOffset = AngleOffset,
            NeedleApproach = NeedleApproach,
            Speed = Speed,
            TextColor = TextColor,
            StrokeColor = StrokeColor,
            BackgroundColor = BackgroundColor,
            OutlineColor = OutlineColor,
            SmallTickColor = SmallTickColor,
            LargeTickColor = LargeTickColor,
            NeedleColor = NeedleColor,
            NeedleCenterColor = NeedleCenterColor,
        };
    }
    
    /// <summary>
    /// Supplies the labels for the Speed Type combo; an undefined value throws, as in Render.
    /// </summary>
    private static string SpeedName(SpeedType type) {
        return type switch {
            SpeedType.Horizontal => "Horizontal (x)",
            SpeedType.Vertical => "Vertical (y)",
            SpeedType.Sum => "Added (x + y)",
            SpeedType.Length => "Length (sqrt(x^2 + y^2))",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
