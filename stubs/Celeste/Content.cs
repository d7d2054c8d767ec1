// Stand-in for the game's content and its audio (Celeste.GFX, ActiveFont, Dialog, Audio, and the
// audio engine's FMOD.Studio.EventInstance): the vanilla textures the mod names, by name and size,
// with the mods' Graphics/Atlases/Gui files; a font of fixed-width glyphs whose text is recorded;
// the vanilla strings the stand-in uses and the mods' Dialog/English.txt; sound events recorded by
// path.
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace FMOD.Studio {
    public class EventInstance { }
}

namespace Celeste {
    public static class GFX {
        public static bool Loaded { get; private set; }
        public static Atlas Game, Gui, Opening, Misc, Portraits;

        private static MTexture Vanilla(string name, int width, int height) => new(new VirtualTexture(name, width, height));

        public static void Load() {
            Game = new Atlas(Vanilla("__fallback", 32, 32));
            Gui = new Atlas();
            Opening = new Atlas();
            Misc = new Atlas();
            Portraits = new Atlas();
            foreach (string name in new[] { "dot_outline", "dotarrow_outline", "collectables/dashes" }) Gui[name] = Vanilla(name, 64, 64);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    if (x != 0 || y != 0) Gui[$"controls/directions/{x}x{y}"] = Vanilla($"controls/directions/{x}x{y}", 64, 64);
            Misc["purplesunset"] = Vanilla("purplesunset", 256, 256);

            string atlasFolder = Path.Combine("Graphics", "Atlases", "Gui");
            foreach (string mod in Everest.Content.Folders) {
                string folder = Path.Combine(mod, atlasFolder);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder, "*.png", SearchOption.AllDirectories)) {
                    string id = Path.ChangeExtension(Path.GetRelativePath(folder, file), null).Replace('\\', '/');
                    Gui[id] = new MTexture(new VirtualTexture(Path.GetRelativePath(Engine.ContentDirectory, file)));
                }
            }
            Loaded = true;
        }
    }

    /// <summary>Each glyph is half the base size wide, one line high.</summary>
    public static class ActiveFont {
        public const float BaseSize = 64f;
        public static float LineHeight => BaseSize;

        public static Vector2 Measure(string text) => new(text.Length * BaseSize / 2f, LineHeight);

        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
            Monocle.Draw.SpriteBatch.Record($"text \"{text}\"", position - Measure(text) * justify * scale, scale, 0f, color);

        /// <summary>
        /// The stroke and stroke colour are ignored here, so no outline is drawn; the game's
        /// ActiveFont.DrawOutline draws an outline around the text.
        /// </summary>
        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
            Draw(text, position, justify, scale, color);
    }

    public static class Audio {
        /// <summary>
        /// This returns nothing and only records the path; the game's Audio.Play starts the event
        /// and returns its instance.
        /// </summary>
        public static void Play(string path) => Engine.Instance.GraphicsDevice.Screen.Add("audio " + path);
    }

    public static class Dialog {
        private static readonly Dictionary<string, string> strings = new(StringComparer.OrdinalIgnoreCase) {
            ["options_on"] = "ON",
            ["options_off"] = "OFF",
            ["menu_pause_title"] = "PAUSED",
            ["menu_resume"] = "Resume",
            ["MODOPTIONS_TITLE"] = "Mod Options",
            ["MODOPTIONS_SEARCH_TOOLTIP"] = "Type to search",
            ["FILE_DELETE_REALLY"] = "Really delete?",
            ["FILE_DELETE_NO"] = "No",
            ["FILE_DELETE_YES"] = "Yes",
        };

        /// <summary>Reads each mod's Dialog/English.txt: `KEY= text` lines, # starting a comment.</summary>
        public static void Load() {
            foreach (string mod in Everest.Content.Folders) {
                string file = Path.Combine(mod, "Dialog", "English.txt");
                if (!File.Exists(file)) continue;
                foreach (string line in File.ReadLines(file)) {
                    int equals = line.IndexOf('=');
                    if (line.TrimStart().StartsWith('#') || equals < 0) continue;
                    strings[line[..equals].Trim()] = line[(equals + 1)..].Trim();
                }
            }
        }

        public static string Clean(string name) => strings.TryGetValue(name, out var text) ? text : "{" + name + "}";
    }
}
