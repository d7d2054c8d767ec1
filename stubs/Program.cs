// The stand-in game: loads a mod from its folder as the loader does and plays it from typed lines
// (see README.md): the player's devices, the game's own actions and the host state the mod reads.
// A line that fails prints its error on standard error, and the next line is read.
using System.ComponentModel;
using System.Reflection;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste;

/// <summary>
/// Start must run before Run. It points the engine at the game folder, clears the input, module and
/// content lists, and adds the core and TAS modules before loading the given mod. It then loads
/// each module's settings and the module itself, initialises Input and enters a level through Run.
/// Device lines (key, pad, stick, mouse) only change the held state that MInput.Update copies into
/// a frame, and a leading '-' on a name releases it. Tap holds its keys for one frame and releases
/// them for the next. Quit saves each module's settings before unloading it.
/// </summary>
public static class Program {
    private static Engine engine;
    private static int frames;

    public static void Main(string[] args) {
        Start(args.Length > 0 ? args[0] : ".", Environment.CurrentDirectory);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
            try {
                Console.Write(Run(line));
            } catch (Exception e) {
                Console.Error.WriteLine(e.Message);
            }
        }
        Quit();
    }

    /// <summary>Loads the mod, sets its settings, hooks and inputs going, and starts in a level.</summary>
    public static void Start(string modFolder, string gameFolder) {
        Everest.PathGame = gameFolder;
        Engine.ContentDirectory = Path.Combine(gameFolder, "Content");
        engine = new Engine();
        frames = 0;
        MInput.Reset();
        Everest.Modules.Clear();
        Everest.Content.Folders.Clear();
        Everest.Modules.Add(new Mod.Core.CoreModule());
        Everest.Modules.Add(new TAS.TasModule());
        Everest.Loader.LoadMod(modFolder);
        Dialog.Load();
        GFX.Load();
        foreach (EverestModule module in Everest.Modules) {
            module.LoadSettings();
            module.Load();
        }
        Input.Initialize();
        Run("scene level");
    }

    public static void Quit() {
        foreach (EverestModule module in Everest.Modules) {
            module.SaveSettings();
            module.Unload();
        }
    }

    /// <summary>Carries out one typed line; `frame` gives back the screen of its last frame.</summary>
    public static string Run(string line) {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        string[] args = words[1..];
        float Number(int i) => float.Parse(args[i], System.Globalization.CultureInfo.InvariantCulture);
        switch (words[0]) {
            case "key":
                Hold(MInput.Keyboard.Held, args);
                break;
            case "pad":
                Hold(MInput.GamePads[Input.Gamepad].Held, args);
                break;
            case "stick":
                MInput.GamePads[Input.Gamepad].LeftStick = new Vector2(Number(0), Number(1));
                break;
            case "tap":
                Hold(MInput.Keyboard.Held, args);
                engine.Frame();
                Hold(MInput.Keyboard.Held, args.Select(name => "-" + name).ToArray());
                engine.Frame();
                frames += 2;
                break;
            case "mouse":
                MInput.Mouse.Position = new Vector2(Number(0), Number(1));
                if (args.Length > 2) MInput.Mouse.HeldLeft = args[2] == "down";
                break;
            case "frame":
                int count = args.Length > 0 ? int.Parse(args[0]) : 1;
                for (int i = 0; i < count; i++) engine.Frame();
                frames += count;
                return $"frame {frames}\n" + string.Concat(engine.GraphicsDevice.Screen.Select(l => l + "\n"));
            case "scene":
                Engine.Scene = args[0] switch {
                    "level" => new Level(),
                    "overworld" => new Overworld(),
                    "complete" => new AreaComplete(),
                    _ => throw new ArgumentException("unknown scene " + args[0]),
                };
                if (Engine.Scene is Level level) level.Add(new Player(new Vector2(160f, 120f)));
                break;
            case "player":
                Player player = Engine.Scene.Tracker.GetEntity<Player>() ?? throw new InvalidOperationException("no player in this scene");
                player.Position = new Vector2(Number(0), Number(1));
                if (args.Length > 3) player.Speed = new Vector2(Number(2), Number(3));
                if (args.Length > 4) player.StateMachine.State = (int) Number(4);
                break;
            case "pause":
                (Engine.Scene as Level ?? throw new InvalidOperationException("only a level pauses")).Pause();
                break;
            case "options":
                foreach (TextMenu open in Engine.Scene.Entities.OfType<TextMenu>()) open.RemoveSelf();
                var menu = new TextMenu();
                menu.Add(new TextMenu.Header(Dialog.Clean("MODOPTIONS_TITLE")));
                menu.Add(new SearchToolTip());
                foreach (EverestModule module in Everest.Modules) module.CreateModMenuSection(menu, Engine.Scene is Level, null);
                Engine.Scene.Add(menu);
                break;
            case "setting":
                FieldInfo setting = typeof(Settings).GetField(args[0]) ?? throw new ArgumentException("no setting " + args[0]);
                setting.SetValue(Settings.Instance, TypeDescriptor.GetConverter(setting.FieldType).ConvertFromInvariantString(args[1]));
                break;
            case "bind":
                var binding = typeof(Settings).GetField(args[0])?.GetValue(Settings.Instance) as Binding ?? throw new ArgumentException("no binding " + args[0]);
                binding.Keyboard.AddRange(args[1..].Select(name => Enum.Parse<Keys>(name, true)));
                Input.Initialize();
                break;
            case "tas":
                TAS.Manager.Running = args[0] != "off";
                TAS.Manager.Controller = new() { Current = new() { Actions = args[0] == "controller" ? StudioCommunication.Actions.ControllerInputDisplay : StudioCommunication.Actions.None } };
                break;
            case "buffer":
                HiresRenderer.DrawToBuffer = args[0] == "on";
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }
        return "";
    }

    private static void Hold<T>(HashSet<T> held, string[] names) where T : struct, Enum {
        foreach (string name in names) {
            if (name.StartsWith('-')) held.Remove(Enum.Parse<T>(name[1..], true));
            else held.Add(Enum.Parse<T>(name, true));
        }
    }
}
