// Stand-in for the engine's input (Monocle): the devices' state this frame and the last, fed by the
// host, and the virtual inputs built over bindings.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

/// <summary>
/// Device state here comes only from what the host writes into the Held sets, LeftStick, HeldLeft
/// and Position. Monocle's MInput instead polls the keyboard, mouse and gamepads through XNA.
/// Update copies each device's held state into the current frame and keeps the previous frame, so
/// Check and Pressed compare two frames. A gamepad also turns a stick axis past 0.5 into a
/// direction button. Update then sets which device has focus and updates every virtual input, which
/// register themselves on construction.
/// </summary>
public static class MInput {
    public static readonly KeyboardData Keyboard = new();
    public static readonly MouseData Mouse = new();
    public static readonly GamePadData[] GamePads = [new(), new(), new(), new()];
    internal static readonly List<VirtualInput> VirtualInputs = new();

    /// <summary>True once a gamepad was used after the keyboard, false once a key was pressed after a gamepad.</summary>
    internal static bool ControllerHasFocus;

    /// <summary>A new game starts with nothing held and the keyboard in use.</summary>
    internal static void Reset() {
        Keyboard.Held.Clear();
        Mouse.HeldLeft = false;
        foreach (GamePadData pad in GamePads) {
            pad.Held.Clear();
            pad.LeftStick = Vector2.Zero;
        }
        ControllerHasFocus = false;
    }

    internal static void Update() {
        Keyboard.Update();
        Mouse.Update();
        foreach (GamePadData pad in GamePads) pad.Update();
        if (Keyboard.AnyPressed) ControllerHasFocus = false;
        if (GamePads.Any(pad => pad.AnyPressed)) ControllerHasFocus = true;
        foreach (VirtualInput input in VirtualInputs.ToArray()) input.Update();
    }
}

public class KeyboardData {
    /// <summary>The keys the player holds; read into the frame's state at each update.</summary>
    public readonly HashSet<Keys> Held = new();
    private HashSet<Keys> current = new(), previous = new();

    internal void Update() {
        previous = current;
        current = new HashSet<Keys>(Held);
    }

    internal bool AnyPressed => current.Any(key => !previous.Contains(key));

    public bool Check(Keys key) => current.Contains(key);

    public bool Pressed(Keys key) => current.Contains(key) && !previous.Contains(key);
}

public class MouseData {
    public Vector2 Position;
    /// <summary>Whether the player holds the left button; read into the frame's state at each update.</summary>
    public bool HeldLeft;
    private bool current, previous;

    internal void Update() {
        previous = current;
        current = HeldLeft;
    }

    public bool CheckLeftButton => current;
    public bool PressedLeftButton => current && !previous;
    public bool ReleasedLeftButton => !current && previous;
}

public class GamePadData {
    public readonly HashSet<Buttons> Held = new();
    /// <summary>The left stick, -1..1 on each axis, Y down.</summary>
    public Vector2 LeftStick;
    private HashSet<Buttons> current = new(), previous = new();
    private Vector2 previousStick;

    internal void Update() {
        previous = current;
        current = new HashSet<Buttons>(Held);
        foreach (Buttons direction in StickDirections()) current.Add(direction);
        AnyPressed = current.Any(button => !previous.Contains(button)) || LeftStick != previousStick && LeftStick != Vector2.Zero;
        previousStick = LeftStick;
    }

    internal bool AnyPressed { get; private set; }

    private IEnumerable<Buttons> StickDirections() {
        const float threshold = 0.5f;
        if (LeftStick.X <= -threshold) yield return Buttons.LeftThumbstickLeft;
        if (LeftStick.X >= threshold) yield return Buttons.LeftThumbstickRight;
        if (LeftStick.Y <= -threshold) yield return Buttons.LeftThumbstickUp;
        if (LeftStick.Y >= threshold) yield return Buttons.LeftThumbstickDown;
    }

    public bool Check(Buttons button) => current.Contains(button);

    internal bool Pressed(Buttons button) => current.Contains(button) && !previous.Contains(button);
}

public class Binding {
    public List<Keys> Keyboard = new();
    public List<Buttons> Controller = new();

    internal bool Check(int gamepadIndex) =>
        Keyboard.Any(MInput.Keyboard.Check) || Controller.Any(MInput.GamePads[gamepadIndex].Check);

    internal bool Pressed(int gamepadIndex) =>
        Keyboard.Any(MInput.Keyboard.Pressed) || Controller.Any(MInput.GamePads[gamepadIndex].Pressed);
}

public abstract class VirtualInput {
    public enum OverlapBehaviors { CancelOut, TakeOlder, TakeNewer }

    protected VirtualInput() => MInput.VirtualInputs.Add(this);

    public void Deregister() => MInput.VirtualInputs.Remove(this);

    internal abstract void Update();

    /// <summary>-1, 0 or 1 from two opposite bindings, resolving a press of both by the overlap behaviour.</summary>
    internal static int Axis(Binding negative, Binding positive, int gamepadIndex, OverlapBehaviors overlap, int last) {
        bool neg = negative.Check(gamepadIndex), pos = positive.Check(gamepadIndex);
        if (neg != pos) return pos ? 1 : -1;
        if (!neg) return 0;
        return overlap switch {
            OverlapBehaviors.CancelOut => 0,
            OverlapBehaviors.TakeNewer when positive.Pressed(gamepadIndex) => 1,
            OverlapBehaviors.TakeNewer when negative.Pressed(gamepadIndex) => -1,
            _ => last,
        };
    }
}

public class VirtualButton : VirtualInput {
    public readonly Binding Binding;
    private readonly int gamepadIndex;
    private readonly float repeatFirst, repeatMulti;
    private float repeatCounter;
    private bool pressed, consumed;

    public VirtualButton(Binding binding, int gamepadIndex, float repeatFirst = 0f, float repeatMulti = 0f) {
        Binding = binding;
        this.gamepadIndex = gamepadIndex;
        this.repeatFirst = repeatFirst;
        this.repeatMulti = repeatMulti;
    }

    public bool Check => Binding.Check(gamepadIndex);
    public bool Repeating { get; private set; }
    public bool Pressed => !consumed && (pressed || Repeating);

    public void ConsumePress() => consumed = true;

    internal override void Update() {
        pressed = Binding.Pressed(gamepadIndex);
        Repeating = false;
        if (!Check) {
            consumed = false;
        } else if (pressed) {
            consumed = false;
            repeatCounter = repeatFirst;
        } else if (repeatFirst > 0f) {
            repeatCounter -= Engine.RawDeltaTime;
            if (repeatCounter <= 0f) {
                Repeating = true;
                repeatCounter += repeatMulti;
            }
        }
    }
}

public class VirtualIntegerAxis : VirtualInput {
    public readonly Binding Positive, Negative;
    private readonly int gamepadIndex;
    private readonly OverlapBehaviors overlap;
    public int Value { get; private set; }

    public VirtualIntegerAxis(Binding negative, Binding positive, int gamepadIndex, OverlapBehaviors overlap) {
        Negative = negative;
        Positive = positive;
        this.gamepadIndex = gamepadIndex;
        this.overlap = overlap;
    }

    internal override void Update() => Value = Axis(Negative, Positive, gamepadIndex, overlap, Value);
}

/// <summary>The left stick when it is out of its dead zone, otherwise the four bindings.</summary>
public class VirtualJoystick : VirtualInput {
    private readonly Binding up, down, left, right;
    private readonly int gamepadIndex;
    private readonly float threshold;
    private readonly OverlapBehaviors overlap;
    public Vector2 Value;

    public VirtualJoystick(Binding up, Binding down, Binding left, Binding right, int gamepadIndex, float threshold,
        OverlapBehaviors overlap = OverlapBehaviors.TakeNewer) {
        this.up = up;
        this.down = down;
        this.left = left;
        this.right = right;
        this.gamepadIndex = gamepadIndex;
        this.threshold = threshold;
        this.overlap = overlap;
    }

    internal override void Update() {
        Vector2 stick = MInput.GamePads[gamepadIndex].LeftStick;
        if (stick != Vector2.Zero && stick.Length() > threshold) {
            Value = stick;
            return;
        }
        Value = new Vector2(Axis(left, right, gamepadIndex, overlap, (int) Value.X), Axis(up, down, gamepadIndex, overlap, (int) Value.Y));
    }
}
