using System.Reflection;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod.ImGuiHelper;
using Celeste.Mod.InputDisplay;
using Celeste.Mod.InputDisplay.Config;
using Celeste.Mod.InputDisplay.UI;
using Celeste.Mod.InputDisplay.Util;
using Monocle;

namespace InputDisplay.Tests;

/// <summary>
/// The layout editor as the menu opens it: Edit Layout on a new user layout, then the mouse and
/// keys. ImGui items are found by the `imgui TEXT at (X,Y)` lines of the screen.
/// </summary>
public class EditorTests {
    /// <summary>
    /// The colour suffixes of the highlight `pixel` lines; matching them in the screen text tells a
    /// hovered component from an active one.
    /// </summary>
    private const string Hover = "color rgba(25,0,25,51)", Active = "color rgba(51,51,0,51)";

    /// <summary>Pause, Mod Options, Add Layout, then Edit Layout as far as the last frame of its press.</summary>
    private static string Press_edit_layout(Game game) =>
        game.Run(["pause", "options", ..Enumerable.Repeat("tap Down", 8), "tap C", ..Enumerable.Repeat("tap Down", 5), "tap C"]);

    /// <summary>Opens the editor and drags the Configure Layout window off the components' corner.</summary>
    private static void Open(Game game) {
        // The press only reaches its last frame; the twenty frames that follow let the menu fade
        // and the editor window appear before Spot reads it.
        Press_edit_layout(game);
        Drag(game, Spot(game.Run("frame 20"), "Configure Layout"), (1450, 35));
    }

    /// <summary>The press, the move and the release, a frame each; gives the screen of one more frame, with the result.</summary>
    private static string Drag(Game game, (int X, int Y) from, (int X, int Y) to) {
        // The cursor is placed a frame before the press, so the press lands on a point that is
        // already hovered.
        game.Run($"mouse {from.X} {from.Y}", "frame", $"mouse {from.X} {from.Y} down", "frame",
            $"mouse {to.X} {to.Y}", "frame", $"mouse {to.X} {to.Y} up", "frame");
        return game.Run("frame");
    }

    /// <summary>
    /// A click is a drag of zero length, with the same frames.
    /// </summary>
    private static string Click(Game game, (int X, int Y) at) => Drag(game, at, at);

    /// <summary>
    /// A fresh frame is read first, so the text is found where it is drawn now rather than on an
    /// older screen.
    /// </summary>
    private static string Click(Game game, string text) => Click(game, Spot(game.Run("frame"), text));

    /// <summary>A point on the first letter of the last ImGui text run that holds the text (7 px a glyph).</summary>
    private static (int X, int Y) Spot(string screen, string text) {
        // Multiline makes ^ and $ match each line of the dump; Last takes the latest run holding
        // the text and throws if there is none.
        Match line = Regex.Matches(screen, @"^imgui (.*) at \((\d+),(\d+)\)$", RegexOptions.Multiline)
            .Last(match => match.Groups[1].Value.Contains(text));
        // For "imgui Unnamed Layout Mine at (400,200)" and "Mine", IndexOf is 15, so the point is
        // (400 + 105 + 3, 203) = (508, 203), a few pixels into the glyph.
        return (int.Parse(line.Groups[2].Value) + 7 * line.Groups[1].Value.IndexOf(text) + 3, int.Parse(line.Groups[3].Value) + 3);
    }

    /// <summary>The settings as the game saves them and reads them back.</summary>
    private static InputDisplayModuleSettings Saved(Game game) {
        // Saving first writes the live settings to SettingsFile, so the read below sees exactly
        // what a restart would load.
        InputDisplayModule.Instance.SaveSettings();
        return InputDisplayModuleSettings.Deserializer.Deserialize<InputDisplayModuleSettings>(File.ReadAllText(game.SettingsFile));
    }

    /// <summary>
    /// Clicks the editor's save button before reading, so edits still pending in the editor are
    /// part of the result; components come back in their saved order.
    /// </summary>
    private static Layout.IComponent[] SavedLayout(Game game) {
        Click(game, "Save Layout Changes");
        return Saved(game).CurrentLayout.Components.ToArray();
    }

    private static (int X, int Y, int Width, int Height) Bounds(Layout.IComponent component) =>
        (component.X, component.Y, component.Width, component.Height);

    /// <summary>
    /// Takes the rgba(...) of the first drawn text line for the item; the lazy .*? stops at its
    /// closing parenthesis, and no match gives an empty string.
    /// </summary>
    private static string MenuColor(string screen, string item) =>
        Regex.Match(screen, $"text \"{item}\" at .* color (rgba\\(.*?\\))").Groups[1].Value;

    [Theory]
    [InlineData("Save Layout Changes", "< Unnamed Layout Mine")]
    [InlineData("Discard Layout Changes", "< Unnamed Layout\"")]
    public void Entering_hides_the_menu_and_leaving_restores_it_and_refreshes_it(string leave, string layoutShown) {
        using var game = new Game();
        var level = (Level) Engine.Scene;

        // The frame just after the press shows the menu part way through its fade.
        string fading = Press_edit_layout(game) + game.Run("frame");
        Assert.Equal("rgba(195,195,0,195)", MenuColor(fading, "Edit Layout"));
        // After twenty frames no menu text line is drawn at all.
        Assert.DoesNotContain("text \"", game.Run("frame 20"));
        Assert.False(level.AllowHudHide);
        Assert.True(Engine.Instance.IsMouseVisible);
        Assert.Single(ImGuiManager.Handlers.OfType<LayoutConfigImGuiHandler>());

        (int X, int Y) label = Spot(game.Run("frame"), "Name");
        // ImGui draws an input's label to the right of its field, so 20 px left of "Name" falls
        // inside the field near its end; the keys then type " Mine", with Shift held only for the
        // M.
        Click(game, label with { X = label.X - 20 });
        game.Run("tap Space", "key LeftShift", "tap M", "key -LeftShift", "tap I", "tap N", "tap E");
        Assert.Contains("imgui Unnamed Layout Mine at", game.Run("frame"));
        string screen = Click(game, leave);
        // Discarding asks for confirmation, and only Yes leaves the editor.
        if (leave.StartsWith("Discard")) screen = Click(game, "Yes");
        // Right after leaving, the menu is partly faded back in.
        Assert.Equal("rgba(29,29,0,29)", MenuColor(screen, "Edit Layout"));
        Assert.True(level.AllowHudHide);
        Assert.False(Engine.Instance.IsMouseVisible);
        Assert.Empty(ImGuiManager.Handlers);

        // Ten frames later the menu is fully back, and Current Layout shows the new name only when
        // it was saved.
        screen = game.Run("frame 10");
        Assert.Equal("rgba(255,255,0,255)", MenuColor(screen, "Edit Layout"));
        Assert.Contains(layoutShown, screen);
        Assert.DoesNotContain("imgui", screen);
        Assert.Null(level.Overlay);
        // Edit Layout again: the editor opens with no dialog left open from before.
        Assert.DoesNotContain("Are you sure", game.Run("tap C", "frame 20"));
    }

    [Fact]
    public void Discarding_leaves_the_colours_the_layout_had() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Button");
        Click(game, "Save Layout Changes");
        // The serialized text is the snapshot, so a change to any nested colour value shows up in
        // the comparison.
        string kept = InputDisplayModuleSettings.Serializer.Serialize(InputDisplayModule.Settings.CurrentLayout);

        // Waits for the menu to return, presses Edit Layout again, then waits for the editor.
        game.Run("frame 10", "tap C", "frame 20");
        Click(game, (124, 124));
        Click(game, "Solid Color");
        Click(game, "Purple Sunset");
        Click(game, "Discard Layout Changes");
        Click(game, "Yes");

        Assert.Equal(kept, InputDisplayModuleSettings.Serializer.Serialize(InputDisplayModule.Settings.CurrentLayout));
    }

    [Fact]
    public void The_search_tooltip_fades_with_the_menu() {
        using var game = new Game();

        string screen = Press_edit_layout(game) + game.Run("frame");

        // The tooltip takes the same faded colour as the menu items in the same frame.
        Assert.Equal(MenuColor(screen, "Enabled"), MenuColor(screen, "Type to search"));
        Assert.Equal("rgba(195,195,195,195)", MenuColor(screen, "Type to search"));
    }

    [Fact]
    public void Clicking_a_component_makes_it_active_and_dragging_moves_it_on_the_grid() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Button");

        // A new button sits at (100,100) at 48×48, and hovering it draws the highlight on its own
        // bounds.
        Assert.Contains($"pixel at (100,100) scale (48,48) {Hover}", game.Run("mouse 124 124", "frame"));
        string screen = Click(game, (124, 124));
        // The active highlight extends 8 px on each side: 100 − 8 = 92 and 48 + 16 = 64.
        Assert.Contains($"pixel at (92,92) scale (64,64) {Active}", screen);
        Assert.Contains("imgui Edit Button at", screen);

        // Without snapping, a drag of (100,106) moves the button by exactly that, to (200,206).
        Assert.Contains($"pixel at (200,206) scale (48,48) {Hover}", Drag(game, (124, 124), (224, 230)));
        Click(game, "Grid Snapping");
        // With snapping on, the same kind of move ends at (304,304) rather than (300,306).
        Drag(game, (224, 230), (324, 330));

        Assert.Equal((304, 304, 48, 48), Bounds(Assert.Single(SavedLayout(game))));
        Assert.True(Saved(game).LayoutGridSnapping);
    }

    [Fact]
    public void Edges_and_corners_resize_down_to_the_minimum_size() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Button");
        // A click on an edge, as on the middle, makes the component active.
        Assert.Contains(Active, Click(game, (124, 152)));

        // The right edge at 148 is grabbed 4 px outside and moved to x 300, so the width becomes
        // 200.
        Drag(game, (152, 124), (300, 124));
        // The bottom-left corner moves to (60,180): the left edge goes to 60, keeping the right
        // edge at 300 (width 240), and the bottom goes to 180.
        Drag(game, (94, 153), (60, 180));
        // Dragging the top edge past the bottom stops at the minimum height of 20 with the bottom
        // kept at 180, so y is 160.
        Drag(game, (200, 94), (200, 400));

        Assert.Equal((60, 160, 240, 20), Bounds(Assert.Single(SavedLayout(game))));
    }

    [Fact]
    public void Hovering_sets_the_cursor_style_through_sdl() {
        using var game = new Game();
        // SDL makes cursors only with a display: .ci/run gives the tests one.
        Assert.NotEqual(0u, SDL2.SDL.SDL_WasInit(SDL2.SDL.SDL_INIT_VIDEO));
        Open(game);
        Click(game, "Add Button");
        Click(game, (124, 124));

        // CursorUtil keeps its SDL cursor handles in a private static dictionary, read here by
        // reflection to know which handle each style should set.
        var cursors = (Dictionary<CursorStyle, IntPtr>) typeof(CursorUtil).GetField("cursorPointers", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Right edge, bottom edge, top-left corner, top-right corner, middle, and a point away
        // from any component.
        foreach (((int X, int Y) at, CursorStyle style) in new[] {
            ((152, 124), CursorStyle.ResizeW_E), ((124, 152), CursorStyle.ResizeN_S), ((94, 94), CursorStyle.ResizeNW_SE),
            ((154, 94), CursorStyle.ResizeNE_SW), ((124, 124), CursorStyle.ResizeN_S_W_E), ((500, 500), CursorStyle.Normal),
        }) {
            game.Run($"mouse {at.X} {at.Y}", "frame");
            // Putting the style in both tuples names the style in a failure message; a style with
            // no cached handle expects IntPtr.Zero.
            Assert.Equal((style, cursors.GetValueOrDefault(style)), (style, SDL2.SDL.SDL_GetCursor()));
        }
    }

    [Fact]
    public void Resizing_keeps_the_forced_ratio_or_with_shift_the_ratio_at_the_start() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Button");
        Drag(game, (152, 124), (196, 124));
        // A press inside the component moves it 400 px to the right rather than resizing it.
        Drag(game, (148, 124), (548, 124));
        game.Run("key LeftShift");
        // Shift is held for the whole drag, so the ratio the component had when the drag began is
        // kept.
        Drag(game, (548, 153), (548, 200));
        game.Run("key -LeftShift");
        Click(game, "Add Input Direction");
        Drag(game, (152, 124), (200, 124));

        Assert.Equal([(500, 100, 200, 100), (100, 100, 100, 100)], SavedLayout(game).Select(Bounds));
    }

    [Fact]
    public void A_box_selects_what_it_touches_and_the_selection_drags_as_one() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Button");
        // The first button is moved to (300,100), the third below to (100,600), so the box can
        // touch two buttons and miss one.
        Drag(game, (124, 124), (324, 124));
        Click(game, "Add Button");
        Click(game, "Add Button");
        Drag(game, (124, 124), (124, 624));

        // The box from (50,300) to (320,140) touches the buttons at (100,100) and (300,100); their
        // hull runs from 92 to 92 + 264 = 356 = 300 + 48 + 8.
        string screen = Drag(game, (50, 300), (320, 140));
        Assert.Contains("pixel at (92,92) scale (264,64) color rgba(103,129,138,153)", screen);
        // A component outside the selection drags alone, and the selection's hull stays.
        Assert.Contains("pixel at (92,92) scale (264,64) color rgba(103,129,138,153)", Drag(game, (124, 624), (124, 724)));
        // Dragging one selected button moves both 200 px down, to (100,300) and (300,300).
        Drag(game, (200, 124), (200, 324));

        // Saved in the order of adding: first, second and third buttons at (300,300), (100,300)
        // and (100,700).
        Assert.Equal([(300, 300, 48, 48), (100, 700, 48, 48), (100, 300, 48, 48)],
            SavedLayout(game).Select(Bounds));
    }

    [Fact]
    public void Copies_paste_at_the_cursor_on_the_grid_delete_removes_and_tab_hides_the_highlights() {
        using var game = new Game();
        Open(game);
        Click(game, "Grid Snapping");
        Click(game, "Add Button");
        Click(game, (124, 124));

        // Ctrl+C copies the active button; with the cursor at (501,509), Ctrl+V pastes a copy
        // there.
        game.Run("key LeftControl", "tap C", "mouse 501 509", "tap V", "key -LeftControl");
        // The pasted copy is active, and its highlight gives bounds of (496,512,48,48) on the grid
        // near the cursor.
        Assert.Contains($"pixel at (488,504) scale (64,64) {Active}", game.Run("frame"));
        Assert.DoesNotContain(Active, game.Run("key Tab", "frame 10"));
        Assert.Contains(Active, game.Run("key -Tab", "frame 10"));
        // Delete removes the active, pasted copy; the original, added with snapping on, is kept at
        // (96,96).
        game.Run("tap Delete");

        Assert.Equal((96, 96, 48, 48), Bounds(Assert.Single(SavedLayout(game))));
    }

    [Fact]
    public void Closing_getting_started_is_saved() {
        using var game = new Game();
        Open(game);
        Assert.Contains("imgui Getting Started at", game.Run("frame"));

        // A double click on the title collapses the guide to its title bar, and again opens it.
        game.Run("mouse 800 362", "frame", "mouse 800 362 down", "frame", "mouse 800 362 up", "frame", "mouse 800 362 down", "frame", "mouse 800 362 up");
        string collapsed = game.Run("frame");
        Assert.Contains("imgui Getting Started at", collapsed);
        Assert.DoesNotContain("imgui Welcome", collapsed);
        // Twenty frames apart, the next two clicks make a double click of their own rather than
        // continuing the earlier ones.
        game.Run("frame 20", "mouse 800 362 down", "frame", "mouse 800 362 up", "frame", "mouse 800 362 down", "frame", "mouse 800 362 up");
        Assert.Contains("imgui Welcome", game.Run("frame"));

        // The window's close button, at the right of its title bar (the window is 600 wide from x 660).
        Assert.DoesNotContain("imgui Getting Started at", Click(game, (1245, 370)));

        // Closing the guide clears the saved flag, so it stays closed after a restart.
        Assert.False(Saved(game).LayoutShowGettingStarted);
    }

    [Fact]
    public void Configure_layout_adds_each_component_and_sets_the_grid() {
        using var game = new Game();
        Open(game);

        foreach (string add in new[] { "Add Button", "Add Analog Display", "Add Input Direction", "Add Speedometer" }) Click(game, add);
        Click(game, "Grid Snapping");
        // One press raises the grid size by one step, and 17 is saved.
        Click(game, "+ Grid Size");

        // The components are saved in the order they were added, each with its own type.
        Assert.Equal([typeof(Button), typeof(AnalogDisplay), typeof(InputDirection), typeof(Speedometer)],
            SavedLayout(game).Select(component => component.GetType()));
        Assert.True(Saved(game).LayoutGridSnapping);
        Assert.Equal(17, Saved(game).LayoutGridSize);
    }

    [Fact]
    public void The_component_window_pastes_settings_and_removes_after_confirmation() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Analog Display");
        // The first display moves 200 px right, so the second one, added at the corner, doesn't
        // overlap it.
        Drag(game, (148, 148), (348, 148));
        Click(game, "Add Analog Display");
        Click(game, (148, 148));
        // The setting is changed on the second display and then copied, so that pasting it onto
        // the first makes a visible change.
        Click(game, "Include Move-Only Directions");
        Click(game, "Copy Settings");

        Click(game, (348, 148));
        Click(game, "Paste Settings");
        // Pasting over another component's settings asks first, and Yes applies them.
        Click(game, "Yes");
        Click(game, (148, 148));
        Click(game, "Remove Analog Display");
        // No keeps the component, and its window stays open.
        Click(game, "No");
        Assert.Contains("imgui Edit Analog Display", game.Run("frame"));
        Click(game, "Remove Analog Display");
        Assert.DoesNotContain("imgui Edit Analog Display", Click(game, "Yes"));
        // The display left is the one at (348,148) that received the pasted settings.
        Assert.Contains("imgui Edit Analog Display", Click(game, (348, 148)));

        var display = (AnalogDisplay) Assert.Single(SavedLayout(game));
        Assert.Equal((300, 100, 96, 96), Bounds(display));
        Assert.True(display.IncludeMoveOnly);
    }

    [Fact]
    public void The_component_window_moves_the_component_in_depth() {
        using var game = new Game();
        Open(game);
        Click(game, "Add Button");
        Drag(game, (124, 124), (324, 124));
        Click(game, "Add Button");
        Click(game, (124, 124));

        // Components draw in the layout's order, so the icons' order is the depth order.
        string Order(string screen) => string.Join(" ", Regex.Matches(screen, @"jumps\.png at \((\d+),").Select(match => match.Groups[1].Value));
        // Move to Background puts the selected button, at 124, first in the drawing order.
        Assert.Equal("124 324", Order(Click(game, "Move to Background")));
        // The text "+  -" is the depth control; Spot picks its '+', which moves the button one
        // step toward the front.
        Assert.Equal("324 124", Order(Click(game, "+  -")));
        Assert.Equal("124 324", Order(Click(game, "-  Depth")));
        Assert.Equal("324 124", Order(Click(game, "Move to Foreground")));
    }

    [Theory]
    [InlineData("Add Button", "Show Multiple Binds", "", "ShowMultipleBinds: false")]
    [InlineData("Add Analog Display", "Include Move-Only Directions", "", "IncludeMoveOnly: true")]
    [InlineData("Add Input Direction", "Movement", "Dash", "DirectionType: Dash")]
    [InlineData("Add Speedometer", "+ Total Large Ticks", "", "LargeTicks: 12")]
    public void Each_component_configures_its_own_settings(string add, string setting, string choice, string saved) {
        using var game = new Game();
        Open(game);
        Click(game, add);
        Click(game, (124, 124));

        Click(game, setting);
        // Settings that open a list need a second click on the entry to choose.
        if (choice != "") Click(game, choice);

        // Called only for the save; the YAML line is checked in the file text itself.
        SavedLayout(game);
        Assert.Contains(saved, File.ReadAllText(game.SettingsFile));
    }
}
