// Stand-in for the game's mod loader (Celeste.Mod): modules and their settings bases, metadata, the
// loader itself (everest.yaml -> DLL -> the EverestModule subclass), content over the mods'
// folders, the input events, button bindings, logging, the loader's core module and the fake
// entry assembly.
using System.Reflection;
using Celeste.Mod.Core;
using FMOD.Studio;
using Monocle;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using Version = System.Version;

namespace Celeste.Mod {
    public class EverestModuleSettings { }

    public class EverestModuleSession { }

    public class EverestModuleSaveData { }

    public class EverestModuleMetadata {
        public string Name;
        public Version Version;
        public string DLL;
    }

    public abstract class EverestModule {
        public EverestModuleMetadata Metadata;
        public EverestModuleSettings _Settings;

        public virtual Type SettingsType => null;

        /// <summary>
        /// This does nothing here. The loader's default reads the module's settings file into
        /// _Settings, and likewise SaveSettings writes it, which this stub's SaveSettings does not
        /// do either.
        /// </summary>
        public virtual void LoadSettings() { }

        public virtual void SaveSettings() { }

        public abstract void Load();

        public abstract void Unload();

        public virtual void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot) { }

        protected void CreateModMenuSectionHeader(TextMenu menu, bool inGame, EventInstance snapshot) =>
            menu.Add(new TextMenu.Header(Metadata.Name));
    }

    public class ModAsset {
        public readonly string PathVirtual;
        private readonly string file;

        internal ModAsset(string pathVirtual, string file) {
            PathVirtual = pathVirtual;
            this.file = file;
        }

        /// <summary>The file's bytes; an effect made from them is named after the asset.</summary>
        public byte[] Data {
            get {
                byte[] data = File.ReadAllBytes(file);
                Microsoft.Xna.Framework.Graphics.Effect.SourceNames.AddOrUpdate(data, Path.GetFileNameWithoutExtension(PathVirtual));
                return data;
            }
        }
    }

    public static class Everest {
        public static readonly List<EverestModule> Modules = new();
        public static string PathGame = Environment.CurrentDirectory;
        public static string PathSettings => Path.Combine(PathGame, "Saves");

        public static class Loader {
            private static readonly IDeserializer Metadata = new DeserializerBuilder()
                .WithTypeConverter(new VersionConverter())
                .IgnoreUnmatchedProperties()
                .Build();

            public static bool DependencyLoaded(EverestModuleMetadata dependency) => Modules.Any(module =>
                module.Metadata.Name == dependency.Name && module.Metadata.Version.Major == dependency.Version.Major &&
                module.Metadata.Version >= dependency.Version);

            /// <summary>Loads the mod in the folder: each entry of its everest.yaml with a DLL gives one module.</summary>
            public static void LoadMod(string folder) {
                folder = Path.GetFullPath(folder);
                Content.Folders.Add(folder);
                foreach (EverestModuleMetadata metadata in Metadata.Deserialize<List<EverestModuleMetadata>>(File.ReadAllText(Path.Combine(folder, "everest.yaml")))) {
                    if (string.IsNullOrEmpty(metadata.DLL)) continue;
                    string path = Path.GetFullPath(Path.Combine(folder, metadata.DLL));
                    // An assembly that is loaded already, as a test's reference to the mod is, is not loaded twice.
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblyName.GetAssemblyName(path).Name)
                        ?? Assembly.LoadFrom(path);
                    Type type = assembly.GetTypes().First(t => typeof(EverestModule).IsAssignableFrom(t) && !t.IsAbstract);
                    var module = (EverestModule) Activator.CreateInstance(type)!;
                    module.Metadata = metadata;
                    Modules.Add(module);
                }
            }
        }

        public static class Content {
            internal static readonly List<string> Folders = new();

            /// <summary>
            /// includeDirs is ignored here and only files are found, while the loader can also
            /// return a folder when it is set.
            /// </summary>
            public static bool TryGet(string path, out ModAsset asset, bool includeDirs = false) {
                string? folder = Folders.FirstOrDefault(f => File.Exists(Path.Combine(f, path)));
                asset = folder == null ? null : new ModAsset(path, Path.Combine(folder, path));
                return asset != null;
            }
        }

        public static class Events {
            public static class Input {
                public static event Action OnInitialize, OnDeregister;

                internal static void Initialize() => OnInitialize?.Invoke();

                internal static void Deregister() => OnDeregister?.Invoke();
            }
        }

        private sealed class VersionConverter : IYamlTypeConverter {
            public bool Accepts(Type type) => type == typeof(Version);

            public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer) =>
                Version.Parse(parser.Consume<Scalar>().Value);

            public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer) =>
                emitter.Emit(new Scalar(value.ToString()!));
        }
    }

    public class ButtonBinding {
        public readonly Binding Binding;
        private readonly VirtualButton button;

        public ButtonBinding(Binding binding) {
            Binding = binding;
            button = new VirtualButton(binding, Input.Gamepad);
        }

        public void ConsumePress() => button.ConsumePress();
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    /// <summary>Writes "(Level) [tag] message" lines to standard error, for tags at or above their level.</summary>
    public static class Logger {
        private static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message) {
            if (level >= levels.GetValueOrDefault(tag, LogLevel.Verbose)) Console.Error.WriteLine($"({level}) [{tag}] {message}");
        }

        public static void Error(string tag, string message) => Log(LogLevel.Error, tag, message);

        public static void LogDetailed(Exception e, string tag = null) => Log(LogLevel.Error, tag ?? "loader", e.ToString());
    }
}

namespace Celeste.Mod.Core {
    public class CoreModuleSettings : EverestModuleSettings {
        public ButtonBinding ToggleDebugConsole { get; set; } = new(new Binding { Keyboard = { Microsoft.Xna.Framework.Input.Keys.OemTilde } });
        public ButtonBinding DebugConsole { get; set; } = new(new Binding { Keyboard = { Microsoft.Xna.Framework.Input.Keys.F1 } });
        public ButtonBinding ToggleMountainFreeCam { get; set; } = new(new Binding { Keyboard = { Microsoft.Xna.Framework.Input.Keys.F5 } });
    }

    /// <summary>The loader's own module, which the stand-in game loads first under the loader's name.</summary>
    public class CoreModule : EverestModule {
        public static CoreModuleSettings Settings { get; private set; }

        public CoreModule() {
            Metadata = new() { Name = "Everest", Version = new(1, 4465, 0) };
            _Settings = Settings = new CoreModuleSettings();
        }

        public override Type SettingsType => typeof(CoreModuleSettings);

        public override void Load() { }

        public override void Unload() { }
    }
}

namespace Celeste.Mod.Helpers {
    public static class FakeAssembly {
        /// <summary>The game's own assembly, which the mods' types are resolved through.</summary>
        public static Assembly GetFakeEntryAssembly() => typeof(Engine).Assembly;
    }
}
