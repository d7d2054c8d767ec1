using Celeste.Mod.InputDisplay;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace InputDisplay.Tests;

/// <summary>
/// The stand-in game with the mod loaded from the repository, as the start loads it, in a game
/// folder of its own.
/// </summary>
public sealed class Game : IDisposable {
    public static readonly string ModFolder = FindModFolder();
    public readonly string Folder = Directory.CreateTempSubdirectory("input-display-").FullName;
    public string SettingsFile => Path.Combine(Folder, "Saves", "modsettings-InputDisplay.celeste");

    public Game(string? settings = null) {
        // The mod's assembly is the test's own reference; the loader takes it rather than loading it again.
        _ = typeof(InputDisplayModule).Assembly;
        if (settings != null) {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, settings);
        }
        // Keys held by an earlier game in this process are let go.
        Monocle.MInput.Keyboard.Held.Clear();
        Celeste.Program.Start(ModFolder, Folder);
    }

    public string Run(params string[] lines) => string.Concat(lines.Select(Celeste.Program.Run));

    public void Dispose() {
        Celeste.Program.Quit();
        Directory.Delete(Folder, true);
    }

    private static string FindModFolder() {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "everest.yaml"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
