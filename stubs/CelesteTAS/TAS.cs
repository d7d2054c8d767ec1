// Stand-in for the TAS tool's mod (TAS, TAS.Input, StudioCommunication): its module, whether a TAS
// is running and the actions of its current frame.
namespace StudioCommunication {
    [Flags]
    public enum Actions {
        None = 0,
        ControllerInputDisplay = 1 << 0,
    }
}

namespace TAS.Input {
    public class InputFrame {
        public StudioCommunication.Actions Actions;
    }

    public class InputController {
        public InputFrame? Current;
    }
}

namespace TAS {
    public static class Manager {
        public static bool Running;
        public static Input.InputController? Controller;
    }

    /// <summary>The tool's module, which the stand-in game loads next to the mod under the tool's name.</summary>
    public class TasModule : Celeste.Mod.EverestModule {
        public TasModule() => Metadata = new() { Name = "CelesteTAS", Version = new(3, 41, 11) };

        public override void Load() { }

        public override void Unload() { }
    }
}
