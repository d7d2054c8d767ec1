namespace InputDisplay.Tests;

public class StartTests {
    [Fact]
    public void The_loaded_mod_draws_the_default_layout_and_lights_the_jump_button() {
        using var game = new Game();

        string[] screen = game.Run("frame").Split('\n');
        // Each of the eight buttons draws at least one background through the Button effect.
        Assert.Equal(8, screen.Where(line => line.StartsWith("Button{")).Select(line => line[line.IndexOf(" at ")..]).Distinct().Count());

        screen = game.Run("key C", "frame").Split('\n');
        int jumpIcon = Array.FindIndex(screen, line => line.Contains("Gui/InputDisplay/jumps.png at"));
        Assert.Contains("BindFades=[1,0,", screen[jumpIcon - 1]);
    }
}
