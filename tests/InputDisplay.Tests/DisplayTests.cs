/*
 * Plays the mod in the game and checks what it draws. Each test opens a Game, optionally with
 * settings text, makes its own layout current with Use and runs typed lines. Drawn and NotDrawn
 * then look for substrings on single lines of the recorded screen. A draw line names its texture
 * or effect with position, scale and colour, and effect lines list their parameters in braces,
 * which the last test holds against the .fx sources. Tests that change Settings.Instance, the
 * game's static settings, put a new one back in finally so later tests start from the defaults.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.InputDisplay;
using Celeste.Mod.InputDisplay.Config;
using Celeste.Mod.InputDisplay.Effects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using static Celeste.Mod.InputDisplay.Config.Button;

namespace InputDisplay.Tests;

/// <summary>The in-game display, drawn through the RenderCore hook each frame.</summary>
public class DisplayTests {
    private static string[] Lines(string screen) => screen.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Asserts that one line of the screen holds every part.</summary>
    private static void Drawn(string screen, params string[] parts) =>
        Assert.True(Lines(screen).Any(line => parts.All(line.Contains)), string.Join(" & ", parts) + " not in\n" + screen);

    /// <summary>
    /// Fails only when one line holds all the parts together; a part that is drawn, but on another
    /// line, does not count.
    /// </summary>
    private static void NotDrawn(string screen, params string[] parts) =>
        Assert.DoesNotContain(Lines(screen), line => parts.All(line.Contains));

    /// <summary>Makes a layout of the components the current one.</summary>
    private static void Use(params Layout.IComponent[] components) {
        // Appends, so earlier layouts stay in the list; the index then points at the new last one.
        InputDisplayModule.Settings.Layouts.Add(new Layout { Components = [..components] });
        InputDisplayModule.Settings.LayoutIndex = InputDisplayModule.Settings.Layouts.Count - 1;
    }

    /// <summary>
    /// A default button moved to x, with set changing whatever else the test needs.
    /// </summary>
    private static Button At(int x, Action<Button> set) => Button.Default.Apply(b => {
        b.X = x;
        set(b);
    });

    private static InputDirection Direction(int x, int y, InputDirectionType type = InputDirectionType.Movement) =>
        InputDirection.Default.Apply(d => (d.X, d.Y, d.DirectionType) = (x, y, type));

    /// <summary>The speed the needle of a speedometer at (100,100) points at, from its tip.</summary>
    private static float Needle(string screen) {
        // The needle is the only PrimitiveColor draw; Single fails the test if the screen holds
        // none or several.
        string line = Lines(screen).Single(l => l.StartsWith("PrimitiveColor{"));
        // The first two points listed after " at " are averaged into one tip point.
        var tip = Regex.Matches(line[line.IndexOf(" at ")..], @"\((-?[\d.]+),(-?[\d.]+)\)").Take(2)
            .Select(m => new Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).Aggregate((a, b) => (a + b) / 2f);
        float offset = 25 * MathF.PI / 180f;
        // The tip's angle about the pivot (220,220) is measured from straight down, where Atan2
        // gives π/2. It also subtracts the 25° offset at which speed 0 sits. Adding 4π before the
        // remainder keeps the result positive.
        float angle = (MathF.Atan2(tip.Y - 220, tip.X - 220) - MathF.PI / 2 - offset + 4 * MathF.PI) % (2 * MathF.PI);
        // The dial's 400 spans a full turn less twice the offset. For a tip straight left of the
        // pivot: π − π/2 − 0.436 = 1.134 rad, divided by 5.411 rad and times 400, gives 83.9,
        // which rounds to 84.
        return MathF.Round(angle / (2 * MathF.PI - 2 * offset) * 400f);
    }

    [Fact]
    public void The_display_fades_by_its_settings_and_draws_at_the_scale_directly_or_through_the_buffer() {
        using var game = new Game("Scale: 2\nOnlyShowInGame: true\nHideWhilePaused: true");
        string jump = "jumps.png at (420,1000) scale (1,1) color rgba(255,255,255,255)";
        // Ten frames cover the whole fade-in, so every channel is at 255.
        Drawn(game.Run("frame 10"), jump);

        // Buffer on and off print nothing, so the output is one frame. screen[0] is its "frame N"
        // header and screen[1] the frame's first draw line. The jump button is drawn into the
        // overlay target, which is then drawn onto the screen.
        string buffered = game.Run("buffer on", "frame", "buffer off");
        string[] screen = Lines(buffered);
        Assert.Equal("target InputDisplay/overlay-target", screen[1]);
        Drawn(buffered, jump, "on InputDisplay/overlay-target");
        Assert.Equal("target screen", screen[^2]);
        Assert.Equal("InputDisplay/overlay-target at (-1,-1) scale (1,1) color rgba(255,255,255,255)", screen[^1]);

        // Pausing and then the overworld each hide the display, by HideWhilePaused and by
        // OnlyShowInGame; clearing OnlyShowInGame brings it back in the overworld.
        Assert.DoesNotContain("jumps.png", game.Run("pause", "frame 10"));
        Assert.DoesNotContain("jumps.png", game.Run("scene overworld", "frame 10"));
        InputDisplayModule.Settings.OnlyShowInGame = false;
        Drawn(game.Run("frame 10"), jump);
        InputDisplayModule.Settings.Enabled = false;
        Assert.DoesNotContain("jumps.png", game.Run("frame 10"));
        InputDisplayModule.Settings.Enabled = true;
        Drawn(game.Run("frame"), "jumps.png at (420,1000) scale (1,1) color rgba(1,1,1,1)"); // a tenth of the way in, eased
    }

    [Fact]
    public void Each_component_scales_about_the_anchor_of_its_screen_third() {
        using var game = new Game("Scale: 2");
        // Unscaled, a direction's dot is drawn 24 past its corner at scale 0.75, as (100,100)
        // gives (124,124) below. These three would therefore sit at (24,24), (960,540) and
        // (1896,1056).
        Use(Direction(0, 0), Direction(936, 516), Direction(1872, 1032));

        string screen = game.Run("frame 10");
        // Scale 2 doubles each dot's offset from its third's anchor. The top-left anchor (0,0)
        // turns 24 into 48, and the centre (960,540) leaves the middle dot in place. The
        // bottom-right anchor (1920,1080) gives 1920 − 2 × 24 = 1872 and 1080 − 2 × 24 = 1032, and
        // the scale doubles to 1.5.
        Drawn(screen, "dot_outline at (48,48) scale (1.5,1.5)");
        Drawn(screen, "dot_outline at (960,540) scale (1.5,1.5)");
        Drawn(screen, "dot_outline at (1872,1032) scale (1.5,1.5)");
    }

    [Theory]
    [InlineData("None", 255, 255)]
    [InlineData("Layout", 76, 76)]
    [InlineData("Component", 255, 76)]
    public void The_players_screen_box_lowers_a_component_or_the_layout_to_the_reduced_opacity(string reduction, int up, int jump) {
        using var game = new Game("OpacityReduction: " + reduction);

        // The player's box, (666,1014) to (714,1080) on the screen, is over the Jump button only.
        string screen = game.Run("frame", "player 115 180", "frame 10");
        // 76 is the reduced opacity on all four channels: with Layout both buttons drop to it,
        // with Component only the Jump button under the player.
        Drawn(screen, $"dotarrow_outline at (554,984) scale (0.5,0.5) color rgba({up},{up},{up},{up})");
        Drawn(screen, $"jumps.png at (690,1040) scale (0.5,0.5) color rgba({jump},{jump},{jump},{jump})");
    }

    [Fact]
    public void On_the_results_screen_with_the_speedrun_clock_a_component_over_a_verification_area_hides() {
        using var game = new Game("OpacityReduction: Component");
        Use(Direction(100, 950), Direction(600, 950));
        try {
            // Without the speedrun clock both dots are drawn on the results screen.
            Assert.Equal(2, Lines(game.Run("scene complete", "frame 10")).Count(line => line.StartsWith("dot_outline")));

            Settings.Instance.SpeedrunClock = SpeedrunType.Chapter;
            string screen = game.Run("frame 10");
            // With a chapter clock only the dot at x 100, drawn at (124,974), hides; the one at x
            // 600 stays.
            NotDrawn(screen, "dot_outline at (124,974)");
            Drawn(screen, "dot_outline at (624,974)");

            InputDisplayModule.Settings.OpacityReduction = InputDisplayModuleSettings.OpacityReductionTarget.None;
            // With no opacity reduction the dot at x 600 disappears as well.
            Assert.DoesNotContain("dot_outline", game.Run("frame 10"));
        } finally {
            Settings.Instance = new Settings();
        }
    }

    [Fact]
    public void Vanilla_buttons_light_by_their_bindings_and_alternate_binds() {
        using var game = new Game();
        Use(At(100, b => (b.VanillaAction, b.CombineDashWithDemo) = (VanillaInputAction.Dash, DashDemoCombination.AltColor | DashDemoCombination.Squish)),
            At(300, b => (b.VanillaAction, b.IncludeMoveOnly, b.IncludeDashOnly) = (VanillaInputAction.Left, true, true)),
            At(500, b => b.VanillaAction = VanillaInputAction.Pause));
        // The two alternate pressed colours, as they appear in the effect parameters, tell apart
        // the segments drawn with them.
        const string alt = "BackgroundPressed_SolidColor=(1,1,0.502,1)", alt2 = "BackgroundPressed_SolidColor=(0.502,1,0.502,1)";
        try {
            // A and S become extra MoveOnly and DashOnly keys, which the Left button takes in
            // through IncludeMoveOnly and IncludeDashOnly.
            Settings.Instance.LeftMoveOnly.Keyboard.Add(Keys.A);
            Settings.Instance.LeftDashOnly.Keyboard.Add(Keys.S);

            // Demo (V) lights the dash's alternate segment and squishes it into its lower two thirds.
            string screen = game.Run("frame 10", "key V", "frame");
            Drawn(screen, alt, "BindFades=[1,", "at (96,112) (152,112) (96,152) (152,152)");
            Drawn(screen, "collectables/dashes at (124,132) scale (0.375,0.375)");

            // In JustDash mode the demo is Dash held with Demo, on the Dash binding.
            Settings.Instance.CrouchDashMode = CrouchDashModes.JustDash;
            // V is still held, yet the segment now draws unsquished at (96,96) and unlit; adding
            // X, on the Dash binding, lights it squished again.
            Drawn(game.Run("frame"), alt, "BindFades=[0,", "at (96,96)");
            Drawn(game.Run("key X", "frame"), alt, "BindFades=[1,", "at (96,112)");

            // Releasing V and X and holding A, the MoveOnly key, lights the Left button's segment
            // in the first alternate colour while the second stays unlit; S, the DashOnly key,
            // then lights the second.
            screen = game.Run("key -V -X A", "frame");
            Drawn(screen, alt, "BindFades=[1,", "at (296,96)");
            Drawn(screen, alt2, "BindFades=[0,", "at (296,96)");
            Drawn(game.Run("key -A S", "frame"), alt2, "BindFades=[1,", "at (296,96)");

            // The pause button's ESC text is absent while Escape is up and is drawn, with its lit
            // segment, once Escape is held.
            NotDrawn(screen, "text \"ESC\"");
            screen = game.Run("key Escape", "frame");
            Drawn(screen, alt, "BindFades=[1,", "at (496,96)");
            Drawn(screen, "text \"ESC\"");
        } finally {
            Settings.Instance = new Settings();
        }
    }

    /// <summary>
    /// Another module's settings, holding a ButtonBinding for B under the property name Boost,
    /// which a modded button looks up by name.
    /// </summary>
    private class OtherSettings : EverestModuleSettings {
        public ButtonBinding Boost { get; set; } = new(new Binding { Keyboard = { Keys.B } });
    }

    private class OtherModule : EverestModule {
        /// <summary>
        /// The metadata name Other is the first half of each button's ModdedAction.
        /// </summary>
        public OtherModule() => (Metadata, _Settings) = (new() { Name = "Other" }, new OtherSettings());
        public override Type SettingsType => typeof(OtherSettings);
        public override void Load() { }
        public override void Unload() { }
    }

    [Fact]
    public void A_modded_button_follows_another_modules_binding_or_shows_not_found() {
        using var game = new Game();
        Use(At(100, b => (b.Action, b.ModdedAction) = (ActionType.Modded, ("Other", "Boost"))),
            At(300, b => (b.Action, b.ModdedAction) = (ActionType.Modded, ("Other", "Missing"))));

        // Until the other module is loaded, neither finds its binding.
        Assert.Equal(2, Lines(game.Run("frame 10")).Count(line => line.StartsWith("text \"Not Found\"")));
        // Adding the module mid-game is enough: the next frame already names Boost and lights it
        // for B, while Missing still finds nothing.
        Everest.Modules.Add(new OtherModule());
        string screen = game.Run("key B", "frame");
        Drawn(screen, "text \"Boost\"");
        Drawn(screen, "BindFades=[1,", "at (96,96)");
        Assert.Equal(1, Lines(screen).Count(line => line.StartsWith("text \"Not Found\"")));
    }

    [Fact]
    public void Direct_buttons_light_by_any_key_or_button_and_combos_only_by_all() {
        using var game = new Game();
        // The direct button has one segment per key or button and lights whichever is held; the
        // combo button needs A and LeftShift together.
        Use(At(100, b => (b.Action, b.DirectAction) = (ActionType.Direct, ([Keys.A, Keys.S], [Buttons.Back]))),
            At(300, b => (b.Action, b.DirectAction, b.Display, b.CustomText, b.CustomTextPressed) =
                (ActionType.Combo, ([Keys.A, Keys.LeftShift], []), DisplayType.CustomText, "Combo", "ALL")));

        string screen = game.Run("frame 10", "key S", "frame");
        Drawn(screen, "text \"Direct\"");
        Drawn(screen, "BindFades=[0,1,0,", "at (96,96)");
        // A released key's segment fades on beside the held button's.
        Drawn(game.Run("key -S", "pad Back", "frame"), "BindFades=[1,0.833,0,", "at (96,96)");

        // With Back still held, A alone leaves the combo showing its plain text and unlit; adding
        // LeftShift switches it to the pressed text ALL and lights it.
        screen = game.Run("key A", "frame");
        Drawn(screen, "text \"Combo\"");
        Drawn(screen, "BindFades=[0,0,", "at (296,96)");
        screen = game.Run("key LeftShift", "frame");
        Drawn(screen, "text \"ALL\"");
        Drawn(screen, "BindFades=[1,0,", "at (296,96)");
    }

    [Fact]
    public void Buttons_show_default_or_custom_text_and_icons_with_their_pressed_variants() {
        using var game = new Game();
        Use(At(100, b => b.Display = DisplayType.DefaultText),
            At(300, b => (b.Display, b.CustomText, b.CustomTextPressed) = (DisplayType.CustomText, "Hop", "HOP")),
            At(500, b => (b.Display, b.CustomIconPath, b.CustomIconPathPressed, b.CustomIconRotationPressed) =
                (DisplayType.CustomIcon, "dot_outline", "collectables/dashes", 1f)).Clone());

        string screen = game.Run("frame 10");
        Drawn(screen, "text \"Jump\"");
        Drawn(screen, "text \"Hop\"");
        Drawn(screen, "dot_outline at (524,124)");

        // C presses the buttons' Jump action. The default text stays Jump, while the custom text
        // and the custom icon switch to their pressed variants. The icon keeps its place and takes
        // the pressed rotation of 1.
        screen = game.Run("key C", "frame");
        Drawn(screen, "text \"Jump\"");
        Drawn(screen, "text \"HOP\"");
        Drawn(screen, "collectables/dashes at (524,124) scale (0.5,0.5) color rgba(255,255,255,255) rotation 1");
    }

    [Fact]
    public void Each_bind_has_a_segment_that_fades_after_release() {
        using var game = new Game();
        Use(At(100, _ => { }), At(300, b => b.ShowMultipleBinds = false));

        // Jump is bound to the pad's A and Y: holding Y lights the second segment.
        string screen = game.Run("frame 10", "pad Y", "frame");
        Drawn(screen, "BindFades=[0,1,0,", "at (96,96)");
        // With ShowMultipleBinds off, the first segment lights for the Y bind too.
        Drawn(screen, "BindFades=[1,0,", "at (296,96)");

        screen = game.Run("pad -Y", "frame");
        // One frame after release a segment stands at 0.833, about five sixths; the next run shows
        // it at 0 five frames later.
        Drawn(screen, "BindFades=[0,0.833,0,", "at (96,96)");
        Drawn(screen, "BindFades=[0.833,0,", "at (296,96)");
        Drawn(game.Run("frame 5"), "BindFades=[0,0,0,", "at (96,96)");
    }

    /// <summary>
    /// State 19 in the player line is what the feather conditions respond to in these rows, and pad
    /// A switches to the controller.
    /// </summary>
    [Theory]
    [InlineData(ShowCondition.WhileKeyboard, "pad A", "player 160 120 0 0 19")]
    [InlineData(ShowCondition.WhileNotAnalogDisplayShown, "pad A", "player 160 120 0 0 19")]
    [InlineData(ShowCondition.WhileNotFeather, "player 160 120 0 0 19", "pad A")]
    public void A_button_hides_by_its_show_condition(ShowCondition condition, string hides, string keeps) {
        using var game = new Game();
        // An analog display at x 300 gives WhileNotAnalogDisplayShown a display to watch.
        Use(At(100, b => (b.Condition, b.Display) = (condition, DisplayType.DefaultText)), AnalogDisplay.Default.Apply(a => a.X = 300));

        // Both lines are still in effect on the second run, so only the hiding input removes the
        // text.
        Drawn(game.Run("frame 10", keeps, "frame 10"), "text \"Jump\"");
        Assert.DoesNotContain("text \"Jump\"", game.Run(hides, "frame 10"));
    }

    [Fact]
    public void The_analog_display_points_at_the_stick_or_the_keys_from_joysticks_rebuilt_with_the_inputs() {
        using var game = new Game();
        Use(AnalogDisplay.Default.Apply(a => a.Condition = AnalogDisplay.ShowCondition.Always));

        Drawn(game.Run("frame 10"), "CircleBackground{", "at (96,96) (200,96)");
        // At rest the dot sits at the circle's centre (148,148), and it moves 48 per unit of
        // input.
        Drawn(game.Run("frame"), "dot_outline at (148,148)");
        // Stick (0.5,-1) gives 148 + 0.5 × 48 = 172 on X and 148 − 48 = 100 on Y.
        Drawn(game.Run("stick 0.5 -1", "frame"), "dot_outline at (172,100)");
        // Left held with the stick at rest gives −1 on X, so 148 − 48 = 100.
        Drawn(game.Run("stick 0 0", "key Left", "frame"), "dot_outline at (100,148)");
        try {
            Settings.Instance.Left = new Binding { Keyboard = { Keys.A } };
            Drawn(game.Run("key -Left", "frame"), "dot_outline at (148,148)");
            var registered = (List<VirtualInput>) typeof(MInput).GetField("VirtualInputs", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            int count = registered.Count;
            Input.Initialize();
            // The old joysticks went on the deregister event, as the game's own inputs did.
            Assert.Equal(count, registered.Count);
            // The rebuilt joystick reads the new Left binding. In the next step, stick 0.2 gives
            // 148 + 0.2 × 48 = 157.6.
            Drawn(game.Run("key A", "frame"), "dot_outline at (100,148)");
            // The display's own joystick has no dead zone, unlike the game's.
            Drawn(game.Run("key -A", "stick 0.2 0", "frame"), "dot_outline at (157.6,148)");
        } finally {
            Settings.Instance = new Settings();
        }
    }

    [Theory]
    [InlineData(AnalogDisplay.ShowCondition.WhileController, "pad A")]
    [InlineData(AnalogDisplay.ShowCondition.WhileFeather, "player 160 120 0 0 19")]
    public void The_analog_display_shows_by_its_condition(AnalogDisplay.ShowCondition condition, string shows) {
        using var game = new Game();
        Use(AnalogDisplay.Default.Apply(a => a.Condition = condition));

        // Before its input arrives, the scene meets neither condition.
        Assert.DoesNotContain("CircleBackground{", game.Run("frame 10"));
        Drawn(game.Run(shows, "frame"), "CircleBackground{");
    }

    [Theory]
    [InlineData(InputDirectionType.Movement, "frame", "dot_outline")]
    [InlineData(InputDirectionType.Movement, "key Up Right", "controls/directions/1x-1")]
    [InlineData(InputDirectionType.Dash, "frame", "dot_outline")]
    [InlineData(InputDirectionType.Dash, "stick 1 0.3", "controls/directions/1x0")]
    [InlineData(InputDirectionType.Dash, "stick 0.3 -1", "controls/directions/0x-1")]
    [InlineData(InputDirectionType.Dash, "stick 0.35 -1", "controls/directions/1x-1")]
    [InlineData(InputDirectionType.Dash, "stick 0.35 1", "controls/directions/0x1")]
    public void The_input_direction_shows_the_arrow_of_the_movement_or_the_snapped_dash_aim(InputDirectionType type, string line, string arrow) {
        using var game = new Game();
        Use(Direction(100, 100, type));

        // The dash aim snaps. Stick (1,0.3) gives straight right, (0.3,-1) straight up and
        // (0.35,-1) the up-right diagonal. (0.35,1) still points straight down.
        Drawn(game.Run("frame 10", line, "frame"), $"{arrow} at (124,124) scale (0.75,0.75)");
    }

    [Theory]
    [InlineData(Speedometer.SpeedType.Horizontal, 120)]
    [InlineData(Speedometer.SpeedType.Vertical, 160)]
    [InlineData(Speedometer.SpeedType.Sum, 280)]
    [InlineData(Speedometer.SpeedType.Length, 200)]
    public void The_speedometer_needle_approaches_the_players_speed_by_its_type(Speedometer.SpeedType type, float speed) {
        using var game = new Game();
        Use(Speedometer.Default.Apply(s => s.Speed = type));

        // Speed (-120,160) gives Horizontal 120, Vertical 160, Sum 120 + 160 = 280 and Length
        // √(120² + 160²) = 200.
        game.Run("frame", "player 160 120 -120 160");
        string screen = game.Run("frame");
        // Eleven major ticks labelled 0 to 400 in steps of 40, with 40 minor ticks between.
        Assert.Equal(11, Lines(screen).Count(line => line.StartsWith("pixel") && line.Contains("scale (5,16)")));
        Assert.Equal(40, Lines(screen).Count(line => line.StartsWith("pixel") && line.Contains("scale (3,10)")));
        Assert.Equal(["0", "40", "80", "120", "160", "200", "240", "280", "320", "360", "400"],
            Lines(screen).Where(line => line.StartsWith("text")).Select(line => line.Split('"')[1]));
        // One frame after the speed is set the needle has only reached 50 for every type; ten
        // frames more bring it to the speed.
        Assert.Equal(50, Needle(screen));
        Assert.Equal(speed, Needle(game.Run("frame 10")));
    }

    [Fact]
    public void The_speedometer_shows_the_retained_wall_jump_dash_and_pickup_speeds() {
        using var game = new Game();
        // The huge NeedleApproach lets the needle reach the speed in a single frame.
        Use(Speedometer.Default.Apply(s => (s.Speed, s.NeedleApproach) = (Speedometer.SpeedType.Sum, 1e9f)));
        game.Run("frame");
        Player player = Engine.Scene.Tracker.GetEntity<Player>()!;

        (player.wallSpeedRetentionTimer, player.wallSpeedRetained) = (0.05f, -90f);
        (player.varJumpTimer, player.varJumpSpeed) = (0.1f, -105f);
        // The Sum reads the retained wall speed and the variable jump speed: 90 + 105 = 195.
        Assert.Equal(195, Needle(game.Run("frame")));

        (player.wallSpeedRetentionTimer, player.varJumpTimer, player.beforeDashSpeed) = (0f, 0f, new Vector2(70, -30));
        // In state 2 the needle reads beforeDashSpeed: 70 + 30 = 100.
        Assert.Equal(100, Needle(game.Run("player 160 120 0 0 2", "frame")));

        // The pickup routine holds the speed the player had and stops the player.
        Assert.Equal(250, Needle(game.Run("player 160 120 200 -50 8", "frame")));
        // The 250 above is 200 + 50 from the speed set with state 8.
        Assert.Equal(Vector2.Zero, player.Speed);
    }

    [Theory]
    [InlineData(ColorEffect.ColorType.Solid, "", "ColorType=0", "SolidColor=(0.2,0.4,0.6,0.5)", "__fallback")]
    [InlineData(ColorEffect.ColorType.PurpleSunset, "", "ColorType=4", "CustomTextureSize=(512,256)", "purplesunset")]
    [InlineData(ColorEffect.ColorType.ChromaStatic, "", "ColorType=2", "AnimationSpeed=(50,0)", "__fallback")]
    [InlineData(ColorEffect.ColorType.ChromaWave, "", "ColorType=3", "AnimationSpeed=(50,0)", "__fallback")]
    [InlineData(ColorEffect.ColorType.Texture, "collectables/dashes", "ColorType=4", "CustomTextureSize=(128,64)", "collectables/dashes")]
    [InlineData(ColorEffect.ColorType.Texture, "<file>", "ColorType=4", "CustomTextureSize=(128,64)", "InputDisplay/jumps.png")]
    public void Each_colour_type_reaches_the_effects_with_its_texture(ColorEffect.ColorType type, string path, string kind, string parameter, string texture) {
        using var game = new Game();
        path = path.Replace("<file>", Path.Combine(Game.ModFolder, "Graphics", "Atlases", "Gui", "InputDisplay", "jumps.png"));
        var color = new ColorConfig {
            Type = type, TexturePath = path, SolidColor = new Vector4(0.2f, 0.4f, 0.6f, 0.5f), ScrollSpeed = new Vector2(50, 0), TextureScale = new Vector2(2, 1),
        };
        Use(At(100, b => (b.BackgroundColor, b.ForegroundColor) = (color, color)));

        string screen = game.Run("frame 10");
        // The button effect gets the background colour with its texture in slot 1, and the Color
        // effect gets the foreground with its texture in slot 2. Solid and both chroma types pass
        // the atlas fallback, while PurpleSunset passes a texture of its own.
        Drawn(screen, "Button{", "Background_" + kind, "Background_" + parameter, $"textures 0=", $"{texture} 1=");
        Drawn(screen, "jumps.png at", "in Color{", "Main_" + kind, "Main_" + parameter, $"{texture} 2=");
    }

    [Fact]
    public void The_controller_display_follows_the_last_used_device_and_during_a_tas_its_controller_flag() {
        using var game = new Game();
        Use(AnalogDisplay.Default);
        // UsingController is private, so it is read by reflection.
        bool UsingController() => (bool) typeof(InputDisplayModule).GetProperty("UsingController", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        Assert.DoesNotContain("CircleBackground{", game.Run("frame 10"));
        Assert.False(UsingController());
        Drawn(game.Run("pad A", "frame"), "CircleBackground{");
        Assert.True(UsingController());
        // Releasing A and pressing C hands focus back to the keyboard and hides the display.
        Assert.DoesNotContain("CircleBackground{", game.Run("pad -A", "key C", "frame 10"));

        try {
            // With the TAS's controller flag the display shows, though the keyboard was used last.
            Drawn(game.Run("tas controller", "frame"), "CircleBackground{");
            Assert.True(UsingController());
            // With a TAS running and no flag it stays hidden, even though pad A makes
            // UsingController true.
            Assert.DoesNotContain("CircleBackground{", game.Run("tas on", "key -C", "pad A", "frame 10"));
            Assert.True(UsingController());
        } finally {
            // Stops the TAS and gives it a controller with no actions, for the tests that follow.
            game.Run("tas off");
        }
    }

    [Fact]
    public void The_effect_sources_declare_exactly_the_parameters_their_code_sets() {
        using var game = new Game();
        Use(At(100, _ => { }), Speedometer.Default.Apply(s => s.X = 300));

        // Groups every Name{...} block on the screen by name and gathers the words before each '='
        // inside, so an effect drawn more than once gives the union of its parameters.
        var set = Regex.Matches(game.Run("frame 10"), @"(\w+)\{([^}]*)\}").GroupBy(m => m.Groups[1].Value)
            .ToDictionary(g => g.Key, g => g.SelectMany(m => Regex.Matches(m.Groups[2].Value, @"(\w+)=").Select(p => p.Groups[1].Value)).ToHashSet());
        // A button and a speedometer together draw through exactly these four effects.
        Assert.Equal(["Button", "CircleBackground", "Color", "PrimitiveColor"], set.Keys.Order());
        foreach (var (effect, parameters) in set) {
            string source = File.ReadAllText(Path.Combine(Game.ModFolder, "Effects", "InputDisplay", effect + ".fx"));
            // Takes declarations at the start of a line of a float type or int, with an optional
            // array size. A parameter that is declared but never set, or set but never declared,
            // fails the comparison.
            var declared = Regex.Matches(source, @"^(?:float\w*|int)\s+(\w+)\s*(?:\[\d+\])?\s*;", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            Assert.Equal(parameters.Order(), declared.Order());
            // The source needs a technique whose pass compiles a vs_ or ps_ shader.
            Assert.Matches(@"technique\s+\w+\s*\{\s*pass\s+\w+\s*\{[^}]*compile [vp]s_", source);
        }
    }
}
