using Celeste.Mod.InputDisplay;
using Celeste.Mod.InputDisplay.Config;

namespace InputDisplay.Tests;

/// <summary>
/// The mod's section of Mod Options, opened and driven with the menu inputs in the stand-in game.
/// The items run from Enabled (selected on opening) down to Edit Layout, in the order of Item.
/// </summary>
public class MenuTests {
    /// <summary>
    /// Each value is the number of Down presses from Enabled; the order must match the menu.
    /// </summary>
    private enum Item { Enabled, Scale, NormalOpacity, ReducedOpacity, OpacityReduction, OnlyShowInGame, HideWhilePaused, CurrentLayout, AddLayout, ImportLayout, ExportLayout, CloneLayout, DeleteLayout, EditLayout }

    private static InputDisplayModuleSettings Settings => InputDisplayModule.Settings;

    /// <summary>Moves the selection from Enabled down to the item, when every item on the way is enabled.</summary>
    private static string[] Select(Item item) => Enumerable.Repeat("tap Down", (int) item).ToArray();

    /// <summary>The value drawn right after the label's line.</summary>
    private static string ValueOf(string screen, string label) {
        string[] lines = screen.Split('\n');
        // The last match is used, so a screen joined from several frames gives the newest value.
        int index = Array.FindLastIndex(lines, line => line.StartsWith($"text \"{label}\" "));
        // The value is the quoted text of the next line, e.g. `text "3.0x" …` after `text "Scale"
        // …` gives 3.0x.
        return lines[index + 1].Split('"')[1];
    }

    /// <summary>Presses confirm on a file item and answers the file dialog replacement with the line.</summary>
    private static string Choose(Game game, string answer) {
        // Console.In is swapped only for this press and restored in finally, so a failing run
        // doesn't leave later tests reading the answer.
        TextReader stdin = Console.In;
        Console.SetIn(new StringReader(answer + "\n"));
        try {
            return game.Run("tap C", "frame");
        } finally {
            Console.SetIn(stdin);
        }
    }

    private static string Saved(Game game) {
        InputDisplayModule.Instance.SaveSettings();
        return File.ReadAllText(game.SettingsFile);
    }

    [Fact]
    public void On_off_items_and_the_opacity_reduction_slider_change_their_settings_and_are_saved() {
        using var game = new Game();
        // Left on Enabled, selected on opening, turns the mod off.
        game.Run("options", "tap Left");
        game.Run(Select(Item.OpacityReduction));
        string screen = game.Run("frame 30");
        Assert.Contains("text \"Lowers the opacity while the player is behind the display.\"", screen);
        Assert.Equal("None >", ValueOf(screen, "Opacity Reduction"));
        // Two Rights take Opacity Reduction from None to Component; the next two pairs turn on
        // Only Show In Game and Hide While Paused.
        game.Run("tap Right", "tap Right", "tap Down", "tap Right", "tap Down", "tap Right");
        screen = game.Run("frame 30");
        // The description is drawn only while its item is selected.
        Assert.DoesNotContain("Lowers the opacity", screen);
        Assert.Equal("< ON", ValueOf(screen, "Hide While Paused"));

        string saved = Saved(game);
        Assert.Contains("Enabled: false", saved);
        Assert.Contains("OpacityReduction: Component", saved);
        Assert.Contains("OnlyShowInGame: true", saved);
        Assert.Contains("HideWhilePaused: true", saved);
    }

    [Fact]
    public void A_float_slider_moves_a_step_a_press_faster_while_held_and_stays_in_its_range() {
        using var game = new Game();
        // One Right on Scale is one step, so the scale becomes 1.1.
        game.Run("options", "tap Down", "tap Right");
        Assert.Equal(1.1f, Settings.Scale, 0.001f);

        // Held, the input repeats every 0.1 s after 0.4 s: at first a step each, then ten steps.
        game.Run("key Right", "frame 48");
        float slow = Settings.Scale;
        Assert.InRange(slow, 1.55f, 1.65f);
        game.Run("frame 30");
        Assert.True(Settings.Scale - slow > 0.9f);
        game.Run("frame 60", "key -Right");
        // However long the key is held, Scale stops at 3.
        Assert.Equal(3f, Settings.Scale);
        Assert.Equal("3.0x", ValueOf(game.Run("frame"), "Scale"));

        // Normal Opacity starts at its top, so Right changes nothing; Reduced Opacity held left stops at 1%.
        game.Run("tap Down", "tap Right", "tap Down", "key Left", "frame 200", "key -Left");
        Assert.Equal(1f, Settings.NormalOpacity);
        Assert.Equal(0.01f, Settings.ReducedOpacity);
        Assert.Contains("Scale: 3", Saved(game));
    }

    [Fact]
    public void Current_layout_lists_each_layout_marks_built_in_ones_and_follows_added_layouts() {
        using var game = new Game();
        game.Run("options");
        // A built-in layout is selected at the start, so its hint is drawn.
        game.Run(Select(Item.CurrentLayout));
        string screen = game.Run("frame 30");
        Assert.Equal("Default (Built-In)", ValueOf(screen, "Current Layout"));
        Assert.Contains("text \"Built-in layouts can't be edited or deleted. Clone one to change it.\"", screen);

        // Delete and Edit are skipped while the built-in layout is selected.
        game.Run("tap Down", "tap Down", "tap Down", "tap Down", "tap Down", "tap Down");
        // The six Downs stop on Clone Layout, since Delete and Edit are skipped; confirming adds a
        // copy after Default.
        game.Run("tap C");
        Assert.Equal(["Default", "Copy of Default"], Settings.Layouts.Select(layout => layout.Name));

        // Three Ups go back to Add Layout, which adds "Unnamed Layout" at index 2 and selects it.
        game.Run("tap Up", "tap Up", "tap Up", "tap C");
        Assert.Equal("Unnamed Layout", Settings.CurrentLayout.Name);
        Assert.Equal(2, Settings.LayoutIndex);
        // Up moves to Current Layout, and Left selects the layout before it.
        game.Run("tap Up", "tap Left");
        Assert.Equal(1, Settings.LayoutIndex);
        screen = game.Run("frame 30");
        // Both arrows show because layouts lie on each side of index 1.
        Assert.Equal("< Copy of Default >", ValueOf(screen, "Current Layout"));
        Assert.DoesNotContain("Built-in layouts", screen);
        Assert.Contains("LayoutIndex: 1", Saved(game));
    }

    [Fact]
    public void Clone_gives_a_selected_user_copy_with_its_own_components() {
        using var game = new Game();
        game.Run("options");
        game.Run(Select(Item.CloneLayout));
        game.Run("tap C");

        Layout original = Settings.Layouts[0], clone = Settings.CurrentLayout;
        Assert.Equal("Copy of Default", clone.Name);
        Assert.False(clone.BuiltIn);
        Assert.Equal(original.Components.Count, clone.Components.Count);
        // Each cloned component is a separate object, so editing the clone can't change the
        // built-in layout.
        Assert.All(clone.Components.Zip(original.Components), pair => Assert.NotSame(pair.First, pair.Second));
        Assert.Equal(InputDisplayModuleSettings.Serializer.Serialize(original.Components), InputDisplayModuleSettings.Serializer.Serialize(clone.Components));
    }

    [Fact]
    public void Export_then_import_gives_an_equal_layout_and_cancelled_or_broken_imports_change_nothing() {
        using var game = new Game();
        game.Run("options");
        game.Run(Select(Item.ExportLayout));
        // The answer is resolved against the game folder and ".yaml" is added, as the next check
        // shows.
        Choose(game, "shared/layouts/mine");
        string exported = Path.Combine(game.Folder, "shared", "layouts", "mine.yaml");
        Assert.True(File.Exists(exported));

        // Up moves from Export Layout to Import Layout.
        game.Run("tap Up");
        Choose(game, exported);
        // The imported layout is added after Default, at index 1, and selected.
        Assert.Equal(1, Settings.LayoutIndex);
        Layout imported = Settings.CurrentLayout;
        Assert.False(imported.BuiltIn);
        Assert.Equal(InputDisplayModuleSettings.Serializer.Serialize(Settings.Layouts[0]), InputDisplayModuleSettings.Serializer.Serialize(imported));
        Assert.Equal(Settings.Layouts[0].Components.Select(component => component.GetType()), imported.Components.Select(component => component.GetType()));

        // An empty answer is a cancelled dialog, which adds nothing.
        Choose(game, "");
        File.WriteAllText(Path.Combine(game.Folder, "broken.yaml"), "Components: [ unclosed");
        File.WriteAllText(Path.Combine(game.Folder, "empty.yaml"), "# no layout here\n");
        // stderr is captured so the logged import errors can be checked, and restored in finally.
        TextWriter stderr = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try {
            Choose(game, "broken.yaml");
            Choose(game, "empty.yaml");
        } finally {
            Console.SetError(stderr);
        }
        Assert.Contains("(Error) [InputDisplay] Failed to import layout '" + Path.Combine(game.Folder, "broken.yaml"), log.ToString());
        Assert.Contains("(Error) [InputDisplay] Failed to import layout '" + Path.Combine(game.Folder, "empty.yaml"), log.ToString());
        // Neither failed import adds a layout or changes the selection.
        Assert.Equal(2, Settings.Layouts.Count);
        Assert.Same(imported, Settings.CurrentLayout);
    }

    [Fact]
    public void Delete_asks_first_then_yes_removes_the_layout_and_no_or_cancel_keep_it() {
        using var game = new Game();
        game.Run("options");
        game.Run(Select(Item.AddLayout));
        // Add Layout twice leaves three layouts, with the last one selected.
        game.Run("tap C", "tap C");
        Layout second = Settings.Layouts[1];
        // Four Downs from Add Layout reach Delete Layout.
        game.Run("tap Down", "tap Down", "tap Down", "tap Down", "tap C");
        string screen = game.Run("frame 30");
        Assert.Contains("text \"Really delete?\"", screen);

        // Confirming the first choice of the prompt, and cancelling it, each leave all three
        // layouts.
        game.Run("tap C", "frame 30", "tap C", "frame 30", "tap X", "frame 30");
        Assert.Equal(3, Settings.Layouts.Count);
        Assert.DoesNotContain("Really delete?", game.Run("frame"));

        // Down then confirm chooses Yes; the selected third layout is removed and the second is
        // selected.
        game.Run("tap C", "frame 30", "tap Down", "tap C", "frame 30");
        Assert.Equal(2, Settings.Layouts.Count);
        Assert.Same(second, Settings.CurrentLayout);
        Assert.Equal("< Unnamed Layout", ValueOf(game.Run("frame"), "Current Layout"));
    }
}
