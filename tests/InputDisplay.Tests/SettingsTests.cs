/*
 * Checks that the module's settings survive a save and load round trip, that older button fields
 * are mapped onto the current display fields when loaded, and that a missing or malformed settings
 * file falls back to defaults. Each test builds a disposable Game, some with settings text given
 * to the constructor, then reads the live settings from InputDisplayModule.Settings.
 */
using Celeste.Mod.InputDisplay;
using Celeste.Mod.InputDisplay.Config;
using Celeste.Mod.InputDisplay.Effects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace InputDisplay.Tests;

public class SettingsTests {
    [Fact]
    public void Save_then_load_keeps_every_setting_the_user_layouts_and_the_selection() {
        // The Game is disposed when the test ends, so settings changed here do not carry over into
        // other tests.
        using var game = new Game();
        InputDisplayModuleSettings settings = InputDisplayModule.Settings;
        settings.Enabled = false;
        settings.Scale = 2.5f;
        settings.NormalOpacity = 0.8f;
        settings.ReducedOpacity = 0.2f;
        settings.OpacityReduction = InputDisplayModuleSettings.OpacityReductionTarget.Component;
        settings.OnlyShowInGame = true;
        settings.HideWhilePaused = true;
        settings.LayoutGridSnapping = true;
        settings.LayoutGridSize = 24;
        settings.LayoutShowGettingStarted = false;
        // Every field set here differs from the default button, so a field that the round trip
        // loses shows up as a difference.
        Button button = Button.Default.Apply(b => {
            b.Action = Button.ActionType.Combo;
            b.DirectAction = ([Keys.A, Keys.LeftShift], [Buttons.A]);
            b.ModdedAction = ("SomeMod", "SomeAction");
            b.StrokeColor = new Color(10, 20, 30, 40);
            b.BackgroundColor = ColorConfig.ChromaWave(50f, 0.5f);
        });
        settings.Layouts.Add(new Layout { Name = "Mine", Components = [button, AnalogDisplay.Default, InputDirection.Default, Speedometer.Default] });
        settings.Layouts.Add(new Layout { Name = "Empty" });
        settings.LayoutIndex = 1;
        // The whole serialized text is captured before saving, so the later comparison covers
        // every setting, not only the ones asserted one by one.
        string saved = InputDisplayModuleSettings.Serializer.Serialize(settings);

        InputDisplayModuleSettings.Save();
        InputDisplayModuleSettings.Load();

        InputDisplayModuleSettings loaded = InputDisplayModule.Settings;
        // A different instance proves Load replaced the settings object rather than leaving the
        // edited one in place.
        Assert.NotSame(settings, loaded);
        Assert.Equal(saved, InputDisplayModuleSettings.Serializer.Serialize(loaded));
        // The built-in Default layout is already at index 0, so the two added layouts land at 1
        // and 2, and LayoutIndex 1 selects "Mine".
        Assert.Equal(["Default", "Mine", "Empty"], loaded.Layouts.Select(layout => layout.Name));
        Assert.True(loaded.Layouts[0].BuiltIn);
        Assert.Equal("Mine", loaded.CurrentLayout.Name);
        Assert.Equal([typeof(Button), typeof(AnalogDisplay), typeof(InputDirection), typeof(Speedometer)],
            loaded.CurrentLayout.Components.Select(component => component.GetType()));
        var loadedButton = (Button) loaded.CurrentLayout.Components[0];
        Assert.Equal([Keys.A, Keys.LeftShift], loadedButton.DirectAction.Keys);
        Assert.Equal(("SomeMod", "SomeAction"), loadedButton.ModdedAction);
        Assert.Equal(new Color(10, 20, 30, 40), loadedButton.StrokeColor);
        // Only the color type is checked here because the full serialized text was already
        // compared above.
        Assert.Equal(ColorEffect.ColorType.ChromaWave, loadedButton.BackgroundColor.Type);
    }

    [Fact]
    public void An_old_style_button_loads_as_display_and_custom_text() {
        // LayoutIndex 1 selects "Old", since the built-in Default layout takes index 0.
        using var game = new Game("""
            Layouts:
            - Name: Old
              Components:
              - Type: Button
                UseCustomName: true
                CustomName: Zap
              - Type: Button
                UseIcon: true
                UseCustomName: true
                Display: CustomText
            LayoutIndex: 1
            """);

        var buttons = InputDisplayModule.Settings.CurrentLayout.Components.Cast<Button>().ToArray();
        Assert.Equal(Button.DisplayType.CustomText, buttons[0].Display);
        Assert.Equal("Zap", buttons[0].CustomText);
        // UseIcon wins even over an explicit Display of CustomText.
        Assert.Equal(Button.DisplayType.DefaultIcon, buttons[1].Display);
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("Layouts: [ unclosed", "(Error) [InputDisplay] Failed to load settings")]
    public void A_missing_or_unreadable_file_gives_the_defaults(string? file, string logged) {
        // Error output is captured to check what was logged, and the finally block restores it
        // even when an assertion fails.
        TextWriter stderr = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try {
            using var game = new Game(file);

            InputDisplayModuleSettings settings = InputDisplayModule.Settings;
            Assert.True(settings.Enabled);
            Assert.Equal(1f, settings.Scale);
            Assert.True(settings.LayoutShowGettingStarted);
            Assert.Equal("Default", Assert.Single(settings.Layouts).Name);
            // The default layout holds eight components, the same eight buttons the start test
            // counts.
            Assert.Equal(8, settings.CurrentLayout.Components.Count);
            Assert.Contains(logged, log.ToString());
        } finally {
            Console.SetError(stderr);
        }
    }
}
