// Stand-in for the game's input and settings (Celeste.Input, Celeste.Settings): the game's virtual
// inputs over the settings' bindings, which have plain defaults.
using Celeste.Mod;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste;

public enum SpeedrunType { Off, Chapter, File }

public enum CrouchDashModes { Default, JustDash }

public class Settings {
    public static Settings Instance = new();

    public SpeedrunType SpeedrunClock = SpeedrunType.Off;
    public CrouchDashModes CrouchDashMode = CrouchDashModes.Default;

    public Binding Left = new() { Keyboard = { Keys.Left }, Controller = { Buttons.DPadLeft, Buttons.LeftThumbstickLeft } };
    public Binding Right = new() { Keyboard = { Keys.Right }, Controller = { Buttons.DPadRight, Buttons.LeftThumbstickRight } };
    public Binding Up = new() { Keyboard = { Keys.Up }, Controller = { Buttons.DPadUp, Buttons.LeftThumbstickUp } };
    public Binding Down = new() { Keyboard = { Keys.Down }, Controller = { Buttons.DPadDown, Buttons.LeftThumbstickDown } };
    public Binding LeftMoveOnly = new(), RightMoveOnly = new(), UpMoveOnly = new(), DownMoveOnly = new();
    public Binding LeftDashOnly = new(), RightDashOnly = new(), UpDashOnly = new(), DownDashOnly = new();
    public Binding Jump = new() { Keyboard = { Keys.C }, Controller = { Buttons.A, Buttons.Y } };
    public Binding Dash = new() { Keyboard = { Keys.X }, Controller = { Buttons.X, Buttons.B } };
    public Binding Grab = new() { Keyboard = { Keys.Z }, Controller = { Buttons.LeftTrigger, Buttons.RightTrigger } };
    public Binding DemoDash = new() { Keyboard = { Keys.V }, Controller = { Buttons.RightShoulder } };
    public Binding Talk = new() { Keyboard = { Keys.X }, Controller = { Buttons.B } };
    public Binding Pause = new() { Keyboard = { Keys.Enter }, Controller = { Buttons.Start } };
    public Binding Confirm = new() { Keyboard = { Keys.C, Keys.Enter }, Controller = { Buttons.A } };
    public Binding Cancel = new() { Keyboard = { Keys.X, Keys.Back }, Controller = { Buttons.B } };
    public Binding Journal = new() { Keyboard = { Keys.Tab }, Controller = { Buttons.LeftShoulder } };
    public Binding QuickRestart = new() { Keyboard = { Keys.R } };
    public Binding ESC = new() { Keyboard = { Keys.Escape } };
}

public static class Input {
    public static int Gamepad = 0;

    public static VirtualIntegerAxis MoveX, MoveY;
    public static VirtualJoystick Aim, Feather, MountainAim;
    public static VirtualButton Jump, Dash, Grab, CrouchDash, Talk, Pause, ESC, QuickRestart;
    public static VirtualButton MenuLeft, MenuRight, MenuUp, MenuDown, MenuConfirm, MenuCancel, MenuJournal;

    private static VirtualInput[] own = [];

    /// <summary>
    /// Builds the inputs from the settings' bindings, then raises the loader's event; built again,
    /// the game's old inputs are deregistered first, after the loader's deregister event.
    /// </summary>
    public static void Initialize() {
        if (MoveX != null) {
            Everest.Events.Input.Deregister();
            foreach (VirtualInput input in own) input.Deregister();
        }
        int first = MInput.VirtualInputs.Count;
        Settings s = Settings.Instance;
        // The move-only bindings are left out of MoveX and MoveY here, though the game's movement
        // axes also read them.
        MoveX = new VirtualIntegerAxis(s.Left, s.Right, Gamepad, VirtualInput.OverlapBehaviors.TakeNewer);
        MoveY = new VirtualIntegerAxis(s.Up, s.Down, Gamepad, VirtualInput.OverlapBehaviors.TakeNewer);
        // The dash-only bindings are left out of Aim here, though the game's aim also reads them.
        Aim = new VirtualJoystick(s.Up, s.Down, s.Left, s.Right, Gamepad, 0.25f);
        Feather = new VirtualJoystick(s.Up, s.Down, s.Left, s.Right, Gamepad, 0.25f);
        MountainAim = new VirtualJoystick(s.Up, s.Down, s.Left, s.Right, Gamepad, 0.1f);
        Jump = new VirtualButton(s.Jump, Gamepad);
        Dash = new VirtualButton(s.Dash, Gamepad);
        Grab = new VirtualButton(s.Grab, Gamepad);
        CrouchDash = new VirtualButton(s.DemoDash, Gamepad);
        Talk = new VirtualButton(s.Talk, Gamepad);
        Pause = new VirtualButton(s.Pause, Gamepad);
        ESC = new VirtualButton(s.ESC, Gamepad);
        QuickRestart = new VirtualButton(s.QuickRestart, Gamepad);
        MenuLeft = new VirtualButton(s.Left, Gamepad, 0.4f, 0.1f);
        MenuRight = new VirtualButton(s.Right, Gamepad, 0.4f, 0.1f);
        MenuUp = new VirtualButton(s.Up, Gamepad, 0.4f, 0.1f);
        MenuDown = new VirtualButton(s.Down, Gamepad, 0.4f, 0.1f);
        MenuConfirm = new VirtualButton(s.Confirm, Gamepad);
        MenuCancel = new VirtualButton(s.Cancel, Gamepad);
        MenuJournal = new VirtualButton(s.Journal, Gamepad);
        own = MInput.VirtualInputs.Skip(first).ToArray();
        Everest.Events.Input.Initialize();
    }

    /// <summary>The prefix of the button prompts: the last used device's.</summary>
    public static string GuiInputPrefix() => MInput.ControllerHasFocus ? "xb1" : "keyboard";
}
