// Stand-in for the TAS tool's mod (TAS, TAS.Input, StudioCommunication): whether a TAS is running
// and the actions of its current frame.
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
}
