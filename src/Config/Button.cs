/*
 * Defines one configurable on-screen button for an input display. It holds the button's layout
 * bounds, which input it mirrors, how it is labelled and its colors, and it draws both itself each
 * frame and its own ImGui editor. FixUp migrates obsolete fields and loads custom icon textures,
 * and defers that load until Render if the game atlases are not ready yet. Render turns the chosen
 * action into an ordered list of bind entries, uses the first held entry to pick label, icon and
 * colors, then draws one background layer per entry. Per-key and per-button fade levels are kept
 * across frames in two dictionaries. ApplySettings and Clone build new instances, while Configure
 * edits fields in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ImGuiNET;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using MonoMod.Utils;
using YamlDotNet.Serialization;
using Button = Celeste.Mod.InputDisplay.Config.Button;
using Color = Microsoft.Xna.Framework.Color;
using Matrix = Microsoft.Xna.Framework.Matrix;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Celeste.Mod.InputDisplay.Config;

/// <summary>
/// A layout component whose public fields are its saved configuration. The private fields (cached
/// textures, pending-load flag and fade levels) are runtime state per instance, and Clone and
/// ApplySettings do not carry them over.
/// </summary>
public class Button : Layout.IComponent {
    /// <summary>
    /// Selects where Render gets its inputs. Vanilla uses a game binding, and Modded uses a
    /// ButtonBinding property of another loaded mod, found by reflection. Direct and Combo use a
    /// hand-picked list of keys and gamepad buttons: Direct counts as pressed when any one is held,
    /// Combo only when all keys or all buttons are held.
    /// </summary>
    public enum ActionType {
        Vanilla,
        Modded,
        Direct,
        Combo,
    }

    /// <summary>
    /// Render maps each value to one of the game's Input bindings. Up and Left use the negative
    /// half of the MoveY and MoveX axes, Down and Right the positive half, and Climb maps to Grab.
    /// </summary>
    public enum VanillaInputAction {
        Up,
        Down,
        Left,
        Right,
        Jump,
        Dash,
        Demo,
        Climb,
        Talk,
        Pause,
        ESC,
        Confirm,
        Cancel,
        Journal,
        QuickRestart,
    }

    /// <summary>
    /// Default values take the label from ActionName or ActionIcon, or from the action's own name
    /// for non-vanilla actions. Custom values use CustomText or the CustomIconPath textures. Icon
    /// types are drawn as text whenever the resolved texture is null.
    /// </summary>
    public enum DisplayType {
        DefaultText,
        DefaultIcon,
        CustomText,
        CustomIcon,
    }

    /// <summary>
    /// ConditionActive checks this every frame, and when it is false Render fades the button out
    /// rather than hiding it at once.
    /// </summary>
    public enum ShowCondition {
        Always,
        WhileNotAnalogDisplayShown,
        WhileKeyboard,
        WhileNotFeather,
    }

    /// <summary>
    /// AltColor adds a second bind entry that shows demo dashes in the Pressed Alt colors. Squish
    /// shrinks the drawing area to the bottom two-thirds while a demo dash is active. Both may be
    /// set together (value 3) or neither (0).
    /// </summary>
    [Flags]
    public enum DashDemoCombination {
        AltColor = 1 << 0,
        Squish = 1 << 1,
    }

    /// <summary>
    /// One candidate pressed state: the keys and buttons that trigger it, plus the colors, text and
    /// icon to show while it is held. Render deconstructs entries by position in two loops, so
    /// reordering the parameters changes which value lands in which variable there.
    /// </summary>
    private readonly record struct BindEntry(
        List<Keys> Keys,
        List<Buttons> Buttons,
        Effects.ColorConfig ForegroundColor,
        Effects.ColorConfig BackgroundColor,
        Color StrokeColor,
        Effects.ColorConfig OutlineColor,
        string Text,
        (MTexture? Texture, float Rotation) Icon
        ) {
        public List<Keys> Keys { get; init; } = Keys;
        public List<Buttons> Buttons { get; init; } = Buttons;
        public Effects.ColorConfig ForegroundColor { get; init; } = ForegroundColor;
        public Effects.ColorConfig BackgroundColor { get; init; } = BackgroundColor;
        public Color StrokeColor { get; init; } = StrokeColor;
        public Effects.ColorConfig OutlineColor { get; init; } = OutlineColor;
        public string Text { get; init; } = Text;
        public (MTexture? Texture, float Rotation) Icon { get; init; } = Icon;
    }

    /// <summary>
    /// Returns a fresh instance on every access, so callers may change it freely. It starts as a
    /// 48x48 Jump button at (100, 100) drawn with the default icon. The three pressed states differ
    /// only in background color: light blue, pale yellow and pale green.
    /// </summary>
    public static Button Default =>
        new() {
            X = 100,
            Y = 100,
            Width = 48,
            Height = 48,
            OutlineSize = 4,
            StrokeSize = 0.0f,
            BorderRadius = 0.4f,
            MaxTextSize = 0.5f,

            Action = ActionType.Vanilla,
            VanillaAction = VanillaInputAction.Jump,
            ModdedAction = (string.Empty, string.Empty),
            DirectAction = (new(), new()),
            Display = DisplayType.DefaultIcon,
            Condition = ShowCondition.Always,
            ShowMultipleBinds = true,
            FadeSpeed = 10.0f,

            CustomText = "Custom",
            CustomTextPressed = string.Empty,
            CustomTextPressedAlt = string.Empty,
            CustomTextPressedAlt2 = string.Empty,

            CustomIconPath = string.Empty,
            CustomIconPathPressed = string.Empty,
            CustomIconPathPressedAlt = string.Empty,
            CustomIconPathPressedAlt2 = string.Empty,
            CustomIconRotation = 0.0f,
            CustomIconRotationPressed = 0.0f,
            CustomIconRotationPressedAlt = 0.0f,
            CustomIconRotationPressedAlt2 = 0.0f,

            IncludeMoveOnly = false,
            IncludeDashOnly = false,
            CombineDashWithDemo = DashDemoCombination.AltColor,
            CombinePauseWithESC = true,

            ForegroundColor = new(Color.White),
            ForegroundPressedColor = new(Color.White),
            ForegroundPressedAltColor = new(Color.White),
            ForegroundPressedAlt2Color = new(Color.White),

            StrokeColor = Color.Black,
            StrokePressedColor = Color.Black,
            StrokePressedAltColor = Color.Black,
            StrokePressedAlt2Color = Color.Black,

            BackgroundColor = new(Color.Gray * 0.7f),
            BackgroundPressedColor = new(Color.LightBlue),
            BackgroundPressedAltColor = new(new Color(255, 255, 128, 255)),
            BackgroundPressedAlt2Color = new(new Color(128, 255, 128, 255)),

            OutlineColor = Effects.ColorConfig.Color(Color.White),
            OutlinePressedColor = Effects.ColorConfig.Color(Color.White),
            OutlinePressedAltColor = Effects.ColorConfig.Color(Color.White),
            OutlinePressedAlt2Color = Effects.ColorConfig.Color(Color.White),
        };
    
    /// <summary>
    /// Unlike Name, this is not marked YamlIgnore, so it is written out with the configuration.
    /// </summary>
    public string Type => "Button";
    
    [YamlIgnore]
    public string Name => "Button";

    /// <summary>
    /// Position and size in layout units; Configure clamps them to a 1920x1080 area.
    /// </summary>
    public required int X { get; set; }
    public required int Y { get; set; }
    public required int Width { get; set; }
    public required int Height { get; set; }

    /// <summary>
    /// Lower bound for Width and Height in the Configure drag fields: 20, passed through the
    /// layout's grid alignment.
    /// </summary>
    [YamlIgnore]
    public int MinWidth => Layout.IComponent.AlignToGridSize(20);
    [YamlIgnore]
    public int MinHeight => Layout.IComponent.AlignToGridSize(20);
    /// <summary>
    /// Null leaves width and height independent of each other.
    /// </summary>
    [YamlIgnore]
    public float? ForceAspectRatio => null;

    /// <summary>
    /// OutlineSize is multiplied by the render scale before drawing. StrokeSize is multiplied by
    /// the text scale, and a value of zero or less draws text without a stroke.
    /// </summary>
    public required int OutlineSize;
    public required float StrokeSize;

    /// <summary>
    /// BorderRadius is edited as a fraction from 0 to 1. MaxTextSize caps the label or icon scale
    /// before the render scale is applied.
    /// </summary>
    public required float BorderRadius;
    public required float MaxTextSize;

    /// <summary>
    /// Only the settings that belong to the current Action are read in Render; the others keep
    /// their values.
    /// </summary>
    public required ActionType Action;
    public required VanillaInputAction VanillaAction;
    /// <summary>
    /// The mod's metadata name and the name of a ButtonBinding property on that mod's settings
    /// type. Render looks both up by exact string match every frame.
    /// </summary>
    public required (string Mod, string Action) ModdedAction;
    /// <summary>
    /// Inputs for Direct and Combo actions. Configure changes both lists in place, which is why
    /// Clone and ApplySettings copy them.
    /// </summary>
    public required (List<Keys> Keys, List<Buttons> Buttons) DirectAction;
    /// <summary>
    /// Read only by FixUp, which turns it into a Display value and resets it to false.
    /// </summary>
    [Obsolete("v1.1.0: Use DisplayType.DefaultIcon instead")]
    public bool UseIcon;
    /// <summary>
    /// Read only by FixUp, which turns it into a Display value when UseIcon is not set, then resets
    /// it.
    /// </summary>
    [Obsolete("v1.1.0: Use DisplayType.CustomText instead")]
    public bool UseCustomName;
    public required DisplayType Display;
    public required ShowCondition Condition;
    /// <summary>
    /// When true, each input of a bind gets its own fade slot in the background effect; when false,
    /// the slots collapse into their maximum.
    /// </summary>
    public required bool ShowMultipleBinds;
    /// <summary>
    /// Rate per second at which key and button fade levels fall from 1 to 0 after release. Example:
    /// 10 lowers a fade by about 0.167 per frame at 60 frames per second, so it is gone after six
    /// frames.
    /// </summary>
    public required float FadeSpeed;

    public required string CustomText;
    /// <summary>
    /// Read only by FixUp; when not empty it overwrites CustomText, and it is then cleared.
    /// </summary>
    [Obsolete("v1.1.0: Use CustomText instead")]
    public string CustomName = string.Empty;
    public required string CustomTextPressed;
    public required string CustomTextPressedAlt;
    public required string CustomTextPressedAlt2;

    /// <summary>
    /// Each path has a cached texture beside it, filled by FetchTextures. The three pressed
    /// textures fall back to the resting texture when their own path does not resolve.
    /// </summary>
    public required string CustomIconPath;
    private MTexture? customIconTexture;
    public required string CustomIconPathPressed;
    private MTexture? customIconPressedTexture;
    public required string CustomIconPathPressedAlt;
    private MTexture? customIconPressedAltTexture;
    public required string CustomIconPathPressedAlt2;
    private MTexture? customIconPressedAlt2Texture;
    /// <summary>
    /// Rotations in radians, passed to DrawCentered together with the matching texture.
    /// </summary>
    public required float CustomIconRotation;
    public required float CustomIconRotationPressed;
    public required float CustomIconRotationPressedAlt;
    public required float CustomIconRotationPressedAlt2;

    public required bool IncludeMoveOnly;
    public required bool IncludeDashOnly;
    public required DashDemoCombination CombineDashWithDemo;
    public required bool CombinePauseWithESC;

    /// <summary>
    /// Each appearance has four variants: resting, Pressed (the main binding), Pressed Alt and
    /// Pressed Alt 2. Render uses the variant of the first held bind entry, or the resting one when
    /// none is held.
    /// </summary>
    public required Effects.ColorConfig ForegroundColor;
    public required Effects.ColorConfig ForegroundPressedColor;
    public required Effects.ColorConfig ForegroundPressedAltColor;
    public required Effects.ColorConfig ForegroundPressedAlt2Color;

    public required Color StrokeColor;
    public required Color StrokePressedColor;
    public required Color StrokePressedAltColor;
    public required Color StrokePressedAlt2Color;

    public required Effects.ColorConfig BackgroundColor;
    public required Effects.ColorConfig BackgroundPressedColor;
    public required Effects.ColorConfig BackgroundPressedAltColor;
    public required Effects.ColorConfig BackgroundPressedAlt2Color;
    
    public required Effects.ColorConfig OutlineColor;
    public required Effects.ColorConfig OutlinePressedColor;
    public required Effects.ColorConfig OutlinePressedAltColor;
    public required Effects.ColorConfig OutlinePressedAlt2Color;

    /// <summary>
    /// Set when FetchTextures runs before the game atlases are loaded; the next Render call clears
    /// it and tries again.
    /// </summary>
    private bool pendingTextureLoad;

    /// <summary>
    /// Visibility multiplier driven by the show condition and eased toward its target in Render. It
    /// starts at 1, so a new button begins fully visible.
    /// </summary>
    private float selfFade = 1.0f;
    /// <summary>
    /// Fade level per key and per gamepad button: 1 while held, decaying toward 0 each frame. An
    /// entry is added the first time its input is seen held and is never removed.
    /// </summary>
    private readonly Dictionary<Keys, float> keyFades = new();
    private readonly Dictionary<Buttons, float> buttonFades = new();
    
    /// <summary>
    /// Migrates the obsolete fields: UseIcon wins over UseCustomName, and a non-empty CustomName
    /// overwrites CustomText. It then replaces any null strings with defaults, so the empty checks
    /// in Render and the ImGui text inputs always have a value. Finally it loads the custom
    /// textures.
    /// </summary>
    internal void FixUp() {
        if (UseIcon)
            Display = DisplayType.DefaultIcon;
        else if (UseCustomName)
            Display = DisplayType.CustomText;

        if (!string.IsNullOrEmpty(CustomName))
            CustomText = CustomName;

        UseIcon = false;
        UseCustomName = false;
        CustomName = string.Empty;
        
        CustomText ??= "Custom";
        
        CustomTextPressed ??= string.Empty;
        CustomTextPressedAlt ??= string.Empty;
        CustomTextPressedAlt2 ??= string.Empty;

        CustomIconPath ??= string.Empty;
        CustomIconPathPressed ??= string.Empty;
        CustomIconPathPressedAlt ??= string.Empty;
        CustomIconPathPressedAlt2 ??= string.Empty;

        FetchTextures();
    }

    /// <summary>
    /// Resolves the four custom icon paths into cached textures. If the game atlases are not loaded
    /// yet, it only sets pendingTextureLoad so Render can retry. Otherwise each pressed texture
    /// falls back to the resting one when its path does not resolve.
    /// </summary>
    private void FetchTextures() {
        if (!GFX.Loaded) {
            pendingTextureLoad = true;
            return;
        }
        
        customIconTexture = GetTexture(CustomIconPath);
        customIconPressedTexture = GetTexture(CustomIconPathPressed, customIconTexture);
        customIconPressedAltTexture = GetTexture(CustomIconPathPressedAlt, customIconTexture);
        customIconPressedAlt2Texture = GetTexture(CustomIconPathPressedAlt2, customIconTexture);
    }
    
    /// <summary>
    /// Resolves a path in this order: an existing file on disk, then the Game, Gui, Opening, Misc
    /// and Portraits atlases, and finally the given fallback or the Game atlas's own fallback
    /// texture. The first match wins, so a name present in several atlases resolves to Game first.
    /// </summary>
    internal static MTexture GetTexture(string path, MTexture? fallback = null) {
        // A file on disk is loaded through a new VirtualTexture on every call, with its path made
        // relative to the content directory.
        if (File.Exists(path))
            return new(new VirtualTexture(Path.GetRelativePath(Engine.ContentDirectory, path)));

        if (GFX.Game.Has(path))
            return GFX.Game[path];
        if (GFX.Gui.Has(path))
            return GFX.Gui[path];
        if (GFX.Opening.Has(path))
            return GFX.Opening[path];
        if (GFX.Misc.Has(path))
            return GFX.Misc[path];
        if (GFX.Portraits.Has(path))
            return GFX.Portraits[path];

        return fallback ?? GFX.Game.GetFallback();
    }

    /// <summary>
    /// Draws the button into the given rectangle. The caller's sprite batch is ended partway
    /// through and begun again with the given matrix, so a batch must already be begun when this is
    /// called. Steps run in order: retry pending texture loads, ease selfFade, build the bind list,
    /// decay fades, pick the held bind, draw backgrounds, then draw the icon or text through the
    /// color effect.
    /// </summary>
    public void Render(float x, float y, float w, float h, float scale, float fade, Layout layout, Matrix spriteBatchMatrix) {
        if (pendingTextureLoad) {
            pendingTextureLoad = false;
            FetchTextures();
        }

        // While the layout editor overlay is open, a button whose condition is false eases toward
        // the overlay's HiddenAlpha instead of zero, so it stays visible for editing.
        float targetSelfFade = Engine.Scene is IOverlayHandler overlay && overlay.Overlay is UI.LayoutConfigOverlay
            ? UI.LayoutConfigOverlay.HiddenAlpha
            : 0.0f;
        // Eases at 7 per second of game delta time, unlike the key fades, which use raw delta
        // time. Example: going from 1 to 0 takes about 0.14 seconds.
        selfFade = Calc.Approach(selfFade, ConditionActive(Condition, layout) ? 1.0f : targetSelfFade, Engine.DeltaTime * 7.0f);
        
        // A fully faded button returns before drawing anything, leaving the caller's sprite batch
        // untouched.
        fade *= selfFade;
        if (fade <= 0.0f)
            return;
        
        string text; 
        (MTexture? Texture, float Rotation) icon = (null, 0.0f);

        // Ordered candidate pressed states. Earlier entries win when more than one is held, and
        // each entry draws its own background layer.
        List<BindEntry> binds = [];

        // Set by the Squish option while a demo dash is active; it squeezes the drawing area into
        // the lower part of the rectangle.
        var noReplace = false;

        var textPressed = string.IsNullOrEmpty(CustomTextPressed) ? CustomText : CustomTextPressed;
        var textPressedAlt = string.IsNullOrEmpty(CustomTextPressedAlt) ? CustomText : CustomTextPressedAlt;
        var textPressedAlt2 = string.IsNullOrEmpty(CustomTextPressedAlt2) ? CustomText : CustomTextPressedAlt2;

        // Resting colors, replaced below by the colors of the first held bind entry.
        var foregroundColor = ForegroundColor;
        var strokeColor = StrokeColor;
        var outlineColor = OutlineColor;

        // Each case assigns the resting text and adds a first entry that uses the plain Pressed
        // colors; the icon stays empty for a modded action that cannot be found.
        switch (Action) {
            case ActionType.Vanilla: {
                var binding = VanillaAction switch {
                    VanillaInputAction.Up => Input.MoveY.Negative,
                    VanillaInputAction.Down => Input.MoveY.Positive,
                    VanillaInputAction.Left => Input.MoveX.Negative,
                    VanillaInputAction.Right => Input.MoveX.Positive,
                    VanillaInputAction.Jump => Input.Jump.Binding,
                    VanillaInputAction.Dash => Input.Dash.Binding,
                    VanillaInputAction.Climb => Input.Grab.Binding,
                    VanillaInputAction.Demo => Input.CrouchDash.Binding,
                    VanillaInputAction.Talk => Input.Talk.Binding,
                    VanillaInputAction.Pause => Input.Pause.Binding,
                    VanillaInputAction.ESC => Input.ESC.Binding,
                    VanillaInputAction.Confirm => Input.MenuConfirm.Binding,
                    VanillaInputAction.Cancel => Input.MenuCancel.Binding,
                    VanillaInputAction.Journal => Input.MenuJournal.Binding,
                    VanillaInputAction.QuickRestart => Input.QuickRestart.Binding,
                    _ => throw new ArgumentOutOfRangeException()
                };

                // The default text and icon come from ActionName and ActionIcon. The default icon
                // can be null (for Grab, Talk and others), and the text branch below then draws
                // the name instead.
                text = Display == DisplayType.CustomText ? CustomText : ActionName(VanillaAction);
                icon = Display == DisplayType.CustomIcon ? (customIconTexture, CustomIconRotation) : ActionIcon(VanillaAction);

                binds.Add(new(
                    binding.Keyboard,
                    binding.Controller,
                    ForegroundPressedColor,
                    BackgroundPressedColor,
                    StrokePressedColor,
                    OutlinePressedColor,
                    Display == DisplayType.CustomText ? textPressed : ActionName(VanillaAction),
                    Display == DisplayType.CustomIcon ? (customIconPressedTexture, CustomIconRotationPressed) : ActionIcon(VanillaAction)
                ));

                // AltColor adds an entry for demo dashes. In Default crouch-dash mode it is always
                // added, with the CrouchDash binding. In JustDash mode it is added only while
                // CrouchDash is held, and it reuses the Dash binding.
                if (VanillaAction == VanillaInputAction.Dash) {
                    if (CombineDashWithDemo.Has(DashDemoCombination.AltColor) &&
                        (Settings.Instance.CrouchDashMode == CrouchDashModes.Default || Input.CrouchDash.Check)) {
                        binding = Settings.Instance.CrouchDashMode switch {
                            CrouchDashModes.Default => Input.CrouchDash.Binding,
                            CrouchDashModes.JustDash => Input.Dash.Binding,
                            _ => throw new ArgumentOutOfRangeException()
                        };
                        binds.Add(new(
                            binding.Keyboard,
                            binding.Controller,
                            ForegroundPressedAltColor,
                            BackgroundPressedAltColor,
                            StrokePressedAltColor,
                            OutlinePressedAltColor,
                            Display == DisplayType.CustomText ? textPressedAlt : ActionName(VanillaInputAction.Dash),
                            Display == DisplayType.CustomIcon ? (customIconPressedAltTexture, CustomIconRotationPressedAlt) : ActionIcon(VanillaInputAction.Dash)
                        ));
                       
                    }
                    // A demo dash counts as active in Default mode while CrouchDash is held, and
                    // in JustDash mode only while both CrouchDash and Dash are held; any other
                    // mode throws.
                    var demoActive = Settings.Instance.CrouchDashMode switch {
                        CrouchDashModes.Default => Input.CrouchDash.Check,
                        CrouchDashModes.JustDash => Input.CrouchDash.Check && Input.Dash.Check,
                        _ => throw new ArgumentOutOfRangeException()
                    };
                    if (CombineDashWithDemo.Has(DashDemoCombination.Squish) && demoActive)
                        noReplace = true;
                }

                // For directions, move-only binds use the Pressed Alt appearance and dash-only
                // binds the Pressed Alt 2 appearance, each added only when its option is on and in
                // that order, after the main binding.
                if (VanillaAction is VanillaInputAction.Up or VanillaInputAction.Down or VanillaInputAction.Left or VanillaInputAction.Right) {
                    if (IncludeMoveOnly) {
                        var moveOnly = VanillaAction switch {
                            VanillaInputAction.Up => Settings.Instance.UpMoveOnly,
                            VanillaInputAction.Down => Settings.Instance.DownMoveOnly,
                            VanillaInputAction.Left => Settings.Instance.LeftMoveOnly,
                            VanillaInputAction.Right => Settings.Instance.RightMoveOnly,
                            _ => throw new ArgumentOutOfRangeException()
                        };
                        binds.Add(new(
                            moveOnly.Keyboard,
                            moveOnly.Controller,
                            ForegroundPressedAltColor,
                            BackgroundPressedAltColor,
                            StrokePressedAltColor,
                            OutlinePressedAltColor,
                            Display == DisplayType.CustomText ? textPressedAlt : ActionName(VanillaAction),
                            Display == DisplayType.CustomIcon ? (customIconPressedAltTexture, CustomIconRotationPressedAlt) : ActionIcon(VanillaAction)
                        ));
                    }

                    if (IncludeDashOnly) {
                        var dashOnly = VanillaAction switch {
                            VanillaInputAction.Up => Settings.Instance.UpDashOnly,
                            VanillaInputAction.Down => Settings.Instance.DownDashOnly,
                            VanillaInputAction.Left => Settings.Instance.LeftDashOnly,
                            VanillaInputAction.Right => Settings.Instance.RightDashOnly,
                            _ => throw new ArgumentOutOfRangeException()
                        };
                        binds.Add(new(
                            dashOnly.Keyboard,
                            dashOnly.Controller,
                            ForegroundPressedAlt2Color,
                            BackgroundPressedAlt2Color,
                            StrokePressedAlt2Color,
                            OutlinePressedAlt2Color,
                            Display == DisplayType.CustomText ? textPressedAlt2 : ActionName(VanillaAction),
                            Display == DisplayType.CustomIcon ? (customIconPressedAlt2Texture, CustomIconRotationPressedAlt2) : ActionIcon(VanillaAction)
                        ));
                    }
                }

                // Pause can also light up for ESC, shown with ESC's name or icon and the Pressed
                // Alt appearance.
                if (VanillaAction == VanillaInputAction.Pause && CombinePauseWithESC) {
                    binding = Input.ESC.Binding;
                    binds.Add(new(
                        binding.Keyboard,
                        binding.Controller,
                        ForegroundPressedAltColor,
                        BackgroundPressedAltColor,
                        StrokePressedAltColor,
                        OutlinePressedAltColor,
                        Display == DisplayType.CustomText ? textPressedAlt : ActionName(VanillaInputAction.ESC),
                        Display == DisplayType.CustomIcon ? (customIconPressedAltTexture, CustomIconRotationPressedAlt) : ActionIcon(VanillaInputAction.ESC)
                    ));
                }
                break;
            }
            // Finds the first loaded module whose metadata name matches and reads the named
            // property from its settings object by reflection, every frame. Only a property typed
            // exactly as ButtonBinding with a non-null value is used; any other outcome falls
            // through to the Not Found entry.
            case ActionType.Modded: {
                var modInstance = Everest.Modules.FirstOrDefault(mod => mod.Metadata.Name == ModdedAction.Mod);
                if (modInstance is { _Settings: not null }) {
                    var moduleSettings = modInstance.SettingsType;
                    var property = moduleSettings?.GetProperty(ModdedAction.Action);
                    if (property is not null && property.PropertyType == typeof(ButtonBinding)) {
                        if (property.GetValue(modInstance._Settings) is ButtonBinding btnBinding) {
                            // Without a custom display, the property name itself becomes the label
                            // and no icon is shown.
                            text = Display == DisplayType.CustomText ? CustomText : ModdedAction.Action;
                            icon = Display == DisplayType.CustomIcon ? (customIconTexture, CustomIconRotation) : (null, 0.0f);
                        
                            binds.Add(new(
                                btnBinding.Binding.Keyboard,
                                btnBinding.Binding.Controller,
                                ForegroundPressedColor,
                                BackgroundPressedColor,
                                StrokePressedColor,
                                OutlinePressedColor,
                                Display == DisplayType.CustomText ? textPressed : ModdedAction.Action,
                                Display == DisplayType.CustomIcon ? (customIconPressedTexture, CustomIconRotationPressed) : (null, 0.0f)
                            ));
                            // Leaves the switch, skipping the Not Found fallback below.
                            break;
                        }
                    }
                }
                
                // Empty input lists mean this entry can never be held, so the button shows Not
                // Found over its resting background only.
                text = "Not Found";
                binds.Add(new(
                    new(),
                    new(),
                    ForegroundPressedColor,
                    BackgroundPressedColor,
                    StrokePressedColor,
                    OutlinePressedColor,
                    "Not Found",
                    (null, 0.0f)
                ));
                break;
            }
            // The default label is the enum name, so Direct and Combo buttons read "Direct" or
            // "Combo" unless a custom display is chosen.
            case ActionType.Direct: {
                text = Display == DisplayType.CustomText ? CustomText : Action.ToString();
                icon = Display == DisplayType.CustomIcon ? (customIconTexture, CustomIconRotation) : (null, 0.0f);
                
                binds.Add(new(
                    DirectAction.Keys,
                    DirectAction.Buttons,

                    ForegroundPressedColor,
                    BackgroundPressedColor,
                    StrokePressedColor,
                    OutlinePressedColor,

                    Display == DisplayType.CustomText ? textPressed : Action.ToString(),
                    Display == DisplayType.CustomIcon ? (customIconPressedTexture, CustomIconRotationPressed) : (null, 0.0f)
                ));
                break;
            }
            // Builds the same single entry as Direct; the all-held rule for Combo is applied
            // below, where entries are checked and fades are combined.
            case ActionType.Combo: {
                text = Display == DisplayType.CustomText ? CustomText : Action.ToString();
                icon = Display == DisplayType.CustomIcon ? (customIconTexture, CustomIconRotation) : (null, 0.0f);
                
                binds.Add(new(
                    DirectAction.Keys,
                    DirectAction.Buttons,
                    
                    ForegroundPressedColor,
                    BackgroundPressedColor,
                    StrokePressedColor,
                    OutlinePressedColor,
                    
                    Display == DisplayType.CustomText ? textPressed : Action.ToString(),
                    Display == DisplayType.CustomIcon ? (customIconPressedTexture, CustomIconRotationPressed) : (null, 0.0f)
                ));
                break;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        // Decays every stored fade toward 0 before this frame's held inputs set theirs back to 1.
        // It uses raw delta time, so the speed does not follow the game's time rate.
        foreach (var (key, value) in keyFades)
            keyFades[key] = Calc.Approach(value, 0.0f, FadeSpeed * Engine.RawDeltaTime);
        foreach (var (button, value) in buttonFades)
            buttonFades[button] = Calc.Approach(value, 0.0f, FadeSpeed * Engine.RawDeltaTime);

        // Squish keeps the bottom two-thirds of the rectangle. Example: y = 100 and h = 48 become
        // y = 116 and h = 32.
        if (noReplace) {
            y += h * (1 / 3f);
            h *= 2 / 3f;
        }

        // Picks the first entry whose inputs are held, in list order, and takes its text, icon and
        // colors; if none is held, the resting values stay. The background color is skipped here
        // because each entry draws its own background below.
        foreach (var (keys, buttons, fg, _, stroke, outline, bindText, bindIcon) in binds) {
            // Combo needs every listed key, or every listed button, to be held, and an empty list
            // never counts; other action types need any one input. A Combo with both keys and
            // buttons is pressed when either device's full set is held, not both together.
            // Example: Combo keys [LeftShift, A] with only A held is not pressed.
            bool keysHeld = Action == ActionType.Combo ? 
                keys.Count != 0 && keys.All(key => MInput.Keyboard.Check(key)) :
                keys.Any(key => MInput.Keyboard.Check(key));
            bool buttonsHeld = Action == ActionType.Combo ?
                buttons.Count != 0 && buttons.All(btn => MInput.GamePads[Input.Gamepad].Check(btn)) :
                buttons.Any(btn => MInput.GamePads[Input.Gamepad].Check(btn));

            if (keysHeld || buttonsHeld) {
                text = bindText;
                icon = bindIcon;

                foregroundColor = fg;
                strokeColor = stroke;
                outlineColor = outline;
                break;
            }
        }
        
        // The background and color effects are drawn between this End and the Begin at the end of
        // Render, outside the caller's batch.
        Draw.SpriteBatch.End();

        // Only the first entry draws the resting background and the outline. Later entries pass
        // transparent for both, so they add only their pressed background on top.
        var isFirst = true;
        foreach (var (keys, buttons, _, bg, _, _, _, _) in binds) {
            // A device counts as active for this entry while any of its inputs is held or still
            // fading. An inactive device adds a single slot instead of one per input.
            var keyboardActive = keys.Any(key => MInput.Keyboard.Check(key) || keyFades.GetValueOrDefault(key, 0.0f) > 0.0f);
            var controllerActive = buttons.Any(btn => MInput.GamePads[Input.Gamepad].Check(btn) || buttonFades.GetValueOrDefault(btn, 0.0f) > 0.0f);
            // Builds one fade slot per index, pairing key i with button i and keeping the larger
            // level. Example: keys [Z, C] with Z held and buttons [A] idle give max(2, 1) = 2
            // slots, [1, 0]. When neither device is active there is one slot at 0. Enumerating the
            // sequence is also what sets held inputs back to 1 in the fade dictionaries.
            var fades = Enumerable.Range(0, Math.Max(keyboardActive ? keys.Count : 1, controllerActive ? buttons.Count : 1))
                .Select(i => {
                    var fadeValue = 0.0f;
                    // Writing 1 for a held key creates its dictionary entry the first time, which
                    // is how keys enter keyFades.
                    if (keyboardActive && i < keys.Count) {
                        var iKey = keys[i];
                        if (MInput.Keyboard.Check(iKey))
                            fadeValue = keyFades[iKey] = 1.0f;
                        else
                            fadeValue = Math.Max(fadeValue, keyFades.GetValueOrDefault(iKey, 0.0f));
                    }
                    // The button check runs after the key check: a held button sets the slot to 1,
                    // otherwise the slot keeps the larger of the two levels.
                    if (controllerActive && i < buttons.Count) {
                        var iBtn = buttons[i];
                        if (MInput.GamePads[Input.Gamepad].Check(iBtn))
                            fadeValue = buttonFades[iBtn] = 1.0f;
                        else
                            fadeValue = Math.Max(fadeValue, buttonFades.GetValueOrDefault(iBtn, 0.0f));
                    }
                    return fadeValue;
                });
            // Combo shows one slot at the lowest level, so it reads full only while every slot is
            // held. Otherwise ShowMultipleBinds keeps every slot, or else a single slot at the
            // highest level. Example: slots [1, 0.4] become 0.4 for Combo, stay [1, 0.4] with
            // multiple binds, and become 1 without.
            IEnumerable<float> activeFades = Action == ActionType.Combo
                ? [fades.Aggregate(1.0f, Math.Min)]
                : ShowMultipleBinds ? fades.ToArray() : [fades.Aggregate(0.0f, Math.Max)];

            // Called once per bind entry, drawing layers in list order. Each layer gets that
            // entry's pressed background and its fade slots, and the overall fade is applied on
            // top.
            Effects.ButtonBackgroundEffect.Render(
                x,
                y,
                w,
                h,
                OutlineSize * scale,
                BorderRadius,
                isFirst ? BackgroundColor : Effects.ColorConfig.Transparent,
                bg,
                isFirst ? outlineColor : Effects.ColorConfig.Transparent,
                activeFades.ToArray(),
                fade
            );

            isFirst = false;
        }
        
        // The color effect applies the chosen foreground color to everything drawn until End, so
        // icons and text are drawn in white scaled only by fade.
        Effects.ColorEffect.Begin(foregroundColor, spriteBatchMatrix);

        // An icon display with a null texture, such as Default Icon on Grab or on a modded action,
        // falls through to drawing text.
        if (Display is DisplayType.DefaultIcon or DisplayType.CustomIcon && icon.Texture is not null) {
            float iconScale;
            // Fits the icon inside 80% of the configured width and either half (when squished) or
            // 80% of the configured height, capped by MaxTextSize, then multiplies by scale.
            // Example: Width = Height = 48 with a 64x64 texture and MaxTextSize 0.5 gives min(0.5,
            // 0.6, 0.6) = 0.5. The limits use Width and Height, not the w and h passed in.
            if (noReplace) {
                var maxWidth = Width * 0.8f;
                var maxHeight = Height / 2f;
                iconScale = Calc.Min(MaxTextSize, maxWidth / icon.Texture.Width, maxHeight / icon.Texture.Height) * scale;
            }
            else {
                var maxWidth = Width * 0.8f;
                var maxHeight = Height * 0.8f;
                iconScale = Calc.Min(MaxTextSize, maxWidth / icon.Texture.Width, maxHeight / icon.Texture.Height) * scale;
            }
            
            // Centered in the rectangle, which may have been squished, and rotated by the icon's
            // rotation in radians.
            icon.Texture.DrawCentered(new(x + w / 2f, y + h / 2f), Color.White * fade, iconScale, icon.Rotation);
        }
        else {
            float textScale;
            // Applies the same fitting rule as for icons, but to the measured size of the text.
            if (noReplace) {
                var textSize = ActiveFont.Measure(text);
                var maxWidth = Width * 0.8f;
                var maxHeight = Height / 2f;
                textScale = Calc.Min(MaxTextSize, maxWidth / textSize.X, maxHeight / textSize.Y) * scale;
            }
            else {
                var textSize = ActiveFont.Measure(text);
                var maxWidth = Width * 0.8f;
                var maxHeight = Height * 0.8f;
                textScale = Calc.Min(MaxTextSize, maxWidth / textSize.X, maxHeight / textSize.Y) * scale;
            }
            

            // Stroke thickness scales with the text. Example: a StrokeSize of 2 at text scale 0.5
            // gives a stroke 1 unit thick.
            if (StrokeSize <= 0.0f)
                ActiveFont.Draw(text, new(x + w / 2f, y + h / 2f), new(0.5f, 0.5f), new(textScale, textScale), Color.White * fade);
            else
                ActiveFont.DrawOutline(text, new(x + w / 2f, y + h / 2f), new(0.5f, 0.5f), new(textScale, textScale), Color.White * fade, textScale * StrokeSize, strokeColor * fade);
        }
        
        Effects.ColorEffect.End();

        // Begins a sprite batch again for the caller, with alpha blending, linear clamp sampling,
        // no culling and the given transform.
        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            SamplerState.LinearClamp,
            null, RasterizerState.CullNone,
            null, spriteBatchMatrix
        );
    }

    /// <summary>
    /// Draws the ImGui editor for this button and writes edits straight into its fields. Only the
    /// settings for the current action and display type are shown, and hidden settings keep their
    /// values. Custom icon edits reload textures at once; every other edit shows up in the next
    /// Render.
    /// </summary>
    public void Configure() {
        // Draws a combo over every value of an enum, labelled through the given name function.
        static void EnumCombo<T>(string label, ref T value, Func<T, string> name) where T : struct, Enum {
            if (!ImGui.BeginCombo(label, name(value)))
                return;
            foreach (var option in Enum.GetValues<T>()) {
                if (ImGui.Selectable(name(option), EqualityComparer<T>.Default.Equals(option, value)))
                    value = option;
            }
            ImGui.EndCombo();
        }

        ImGui.SeparatorText("Bounds");
        {
            // The properties cannot be passed by ref, and the upper bounds use the old size and
            // position, so a change in one is only clamped against the other on the next frame.
            int x = X, y = Y, width = Width, height = Height;
            ImGui.DragInt("X", ref x, 3f, 0, 1920 - Width, "%d", ImGuiSliderFlags.AlwaysClamp);
            ImGui.DragInt("Y", ref y, 3f, 0, 1080 - Height, "%d", ImGuiSliderFlags.AlwaysClamp);
            ImGui.DragInt("Width", ref width, 2f, MinWidth, 1920 - X, "%d", ImGuiSliderFlags.AlwaysClamp);
            ImGui.DragInt("Height", ref height, 2f, MinHeight, 1080 - Y, "%d", ImGuiSliderFlags.AlwaysClamp);
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        ImGui.Spacing();

        // Every drag field uses AlwaysClamp, so values typed in directly are also held to the
        // ranges shown.
        ImGui.DragInt("Outline Size", ref OutlineSize, 0.1f, 0, 128, "%d", ImGuiSliderFlags.AlwaysClamp);
        ImGui.DragFloat("Text Stroke Size", ref StrokeSize, 0.01f, 0, 5, "%.2f", ImGuiSliderFlags.AlwaysClamp);
        Util.ImGuiUtil.DragFloatPercent("Border Radius", ref BorderRadius, 0.01f, 0, 1, "%.0f%%", ImGuiSliderFlags.AlwaysClamp);
        // A scale factor on the text or icon, further limited by the button's own size in Render.
        ImGui.DragFloat("Max Text Size", ref MaxTextSize, 0.01f, 0.05f, 5, "%.2fx", ImGuiSliderFlags.AlwaysClamp);
        ImGui.DragFloat("Fade Speed", ref FadeSpeed, 0.1f, 0.1f, 100, "%.1f/s", ImGuiSliderFlags.AlwaysClamp);

        ImGui.SeparatorText("Display");

        // Changing the action keeps the settings of the other action types, so switching back
        // restores them.
        EnumCombo("Action", ref Action, action => action.ToString());
        switch (Action) {
            case ActionType.Vanilla:
                EnumCombo("Vanilla Action", ref VanillaAction, ActionName);
                if (VanillaAction is VanillaInputAction.Up or VanillaInputAction.Down or VanillaInputAction.Left or VanillaInputAction.Right) {
                    ImGui.Checkbox("Include Move-Only Binds", ref IncludeMoveOnly);
                    ImGui.Checkbox("Include Dash-Only Binds", ref IncludeDashOnly);
                } else if (VanillaAction == VanillaInputAction.Dash) {
                    // The flags enum is edited through an int copy because CheckboxFlags works on
                    // ints; the result is cast back afterwards.
                    var flags = (int)CombineDashWithDemo;
                    ImGui.CheckboxFlags("Demo: Alternate Color", ref flags, (int)DashDemoCombination.AltColor);
                    ImGui.CheckboxFlags("Demo: Squish Text/Icon", ref flags, (int)DashDemoCombination.Squish);
                    CombineDashWithDemo = (DashDemoCombination)flags;
                } else if (VanillaAction == VanillaInputAction.Pause) {
                    ImGui.Checkbox("Combine with ESC", ref CombinePauseWithESC);
                }
                break;

            case ActionType.Modded: {
                // Lists only loaded modules that expose a ButtonBinding setting. The preview text
                // is the stored mod name, even when that mod is not loaded.
                if (ImGui.BeginCombo("Mod", ModdedAction.Mod)) {
                    foreach (var module in Everest.Modules.Where(HasButtonBindings)) {
                        // Choosing another mod starts on its first binding; choosing the current
                        // one again keeps the chosen binding.
                        if (ImGui.Selectable(module.Metadata.Name, IsSelectedModule(module)) && StartsOnFirstBinding(module)) {
                            // First cannot come up empty here, because HasButtonBindings already
                            // required at least one ButtonBinding property.
                            var first = module.SettingsType.GetProperties().First(p => p.PropertyType == typeof(ButtonBinding));
                            ModdedAction = (module.Metadata.Name, first.Name);
                        }
                    }
                    ImGui.EndCombo();
                }

                // The action combo appears only when the stored mod is loaded and has bindings;
                // otherwise a notice is shown, unless no mod has been chosen yet.
                var selected = Everest.Modules.FirstOrDefault(IsSelectedModule);
                if (selected is not null && HasButtonBindings(selected)) {
                    if (ImGui.BeginCombo("Mod Action", ModdedAction.Action)) {
                        foreach (var property in selected.SettingsType.GetProperties().Where(p => p.PropertyType == typeof(ButtonBinding))) {
                            if (ImGui.Selectable(property.Name, property.Name == ModdedAction.Action))
                                ModdedAction = (selected.Metadata.Name, property.Name);
                        }
                        ImGui.EndCombo();
                    }
                } else if (!string.IsNullOrEmpty(ModdedAction.Mod)) {
                    ImGui.TextDisabled($"'{ModdedAction.Mod}' is not loaded or has no button bindings");
                }
                break;
            }

            case ActionType.Direct:
            case ActionType.Combo: {
                ImGui.TextDisabled(Action == ActionType.Combo ? "Pressed while all of these are held:" : "Pressed while any of these is held:");
                // Removing an item decrements i, so the loop revisits the index that now holds the
                // next item. PushID keeps the identical Remove buttons apart.
                for (int i = 0; i < DirectAction.Keys.Count; i++) {
                    ImGui.PushID($"Key{i}");
                    var remove = ImGui.SmallButton("Remove");
                    ImGui.SameLine();
                    ImGui.Text($"Key: {DirectAction.Keys[i]}");
                    ImGui.PopID();
                    if (remove)
                        DirectAction.Keys.RemoveAt(i--);
                }
                for (int i = 0; i < DirectAction.Buttons.Count; i++) {
                    ImGui.PushID($"Button{i}");
                    var remove = ImGui.SmallButton("Remove");
                    ImGui.SameLine();
                    ImGui.Text($"Button: {DirectAction.Buttons[i]}");
                    ImGui.PopID();
                    if (remove)
                        DirectAction.Buttons.RemoveAt(i--);
                }

                // Keys already in the list are left out of the choices, so duplicates cannot be
                // added from here.
                if (ImGui.BeginCombo("Add Key", "Select a key...")) {
                    foreach (var key in Enum.GetValues<Keys>()) {
                        if (!DirectAction.Keys.Contains(key) && ImGui.Selectable(key.ToString()))
                            DirectAction.Keys.Add(key);
                    }
                    ImGui.EndCombo();
                }

                // The popup stays open only until one button is chosen, because SetButtonState
                // closes it.
                if (ImGui.Button("Add Button"))
                    ImGui.OpenPopup("Add Button##Popup");
                if (ImGui.BeginPopup("Add Button##Popup")) {
                    // SetButtonState toggles, so choosing a button already in the list removes it.
                    foreach (var button in Enum.GetValues<Buttons>()) {
                        if (ImGui.Selectable(button.ToString(), DirectAction.Buttons.Contains(button)))
                            SetButtonState(button);
                    }
                    ImGui.EndPopup();
                }
                break;
            }
        }

        ImGui.Spacing();

        EnumCombo("Display Type", ref Display, DisplayName);
        if (Display == DisplayType.CustomText) {
            // Empty pressed texts fall back to the resting text in Render.
            ImGui.InputText("Text", ref CustomText, 65535);
            ImGui.InputTextWithHint("Text (Pressed)", "Same as Text", ref CustomTextPressed, 65535);
            ImGui.InputTextWithHint("Text (Pressed Alt)", "Same as Text", ref CustomTextPressedAlt, 65535);
            ImGui.InputTextWithHint("Text (Pressed Alt 2)", "Same as Text", ref CustomTextPressedAlt2, 65535);
        } else if (Display == DisplayType.CustomIcon) {
            // Every call runs (no short-circuit), and the textures are fetched again on any change.
            var changed = Util.ImGuiUtil.InputRotatableTexture("Icon", ref CustomIconPath, ref CustomIconRotation);
            changed |= Util.ImGuiUtil.InputRotatableTexture("Icon (Pressed)", ref CustomIconPathPressed, ref CustomIconRotationPressed, "Same as Icon");
            changed |= Util.ImGuiUtil.InputRotatableTexture("Icon (Pressed Alt)", ref CustomIconPathPressedAlt, ref CustomIconRotationPressedAlt, "Same as Icon");
            changed |= Util.ImGuiUtil.InputRotatableTexture("Icon (Pressed Alt 2)", ref CustomIconPathPressedAlt2, ref CustomIconRotationPressedAlt2, "Same as Icon");
            if (changed)
                FetchTextures();
        }

        ImGui.Spacing();

        EnumCombo("Show Condition", ref Condition, ConditionName);
        ImGui.Checkbox("Show Multiple Binds", ref ShowMultipleBinds);

        ImGui.SeparatorText("Colors");
        // "Pressed Alt" is used by demo dashes, move-only binds and ESC; "Pressed Alt 2" by
        // dash-only binds.
        Effects.ColorConfig.Configure(ref ForegroundColor, "Foreground");
        Effects.ColorConfig.Configure(ref ForegroundPressedColor, "Foreground (Pressed)");
        Effects.ColorConfig.Configure(ref ForegroundPressedAltColor, "Foreground (Pressed Alt)");
        Effects.ColorConfig.Configure(ref ForegroundPressedAlt2Color, "Foreground (Pressed Alt 2)");

        ImGui.Spacing();

        Effects.ColorConfig.Configure(ref BackgroundColor, "Background");
        Effects.ColorConfig.Configure(ref BackgroundPressedColor, "Background (Pressed)");
        Effects.ColorConfig.Configure(ref BackgroundPressedAltColor, "Background (Pressed Alt)");
        Effects.ColorConfig.Configure(ref BackgroundPressedAlt2Color, "Background (Pressed Alt 2)");

        ImGui.Spacing();

        Effects.ColorConfig.Configure(ref OutlineColor, "Outline");
        Effects.ColorConfig.Configure(ref OutlinePressedColor, "Outline (Pressed)");
        Effects.ColorConfig.Configure(ref OutlinePressedAltColor, "Outline (Pressed Alt)");
        Effects.ColorConfig.Configure(ref OutlinePressedAlt2Color, "Outline (Pressed Alt 2)");

        ImGui.Spacing();

        // StrokeColor is a plain Color rather than a ColorConfig, so it is edited by converting it
        // to a vector and back every frame.
        var stroke = StrokeColor.ToVec4();
        ImGui.ColorEdit4("Text Stroke", ref stroke);
        StrokeColor = stroke.ToColor();
        var strokePressed = StrokePressedColor.ToVec4();
        ImGui.ColorEdit4("Text Stroke (Pressed)", ref strokePressed);
        StrokePressedColor = strokePressed.ToColor();
        var strokePressedAlt = StrokePressedAltColor.ToVec4();
        ImGui.ColorEdit4("Text Stroke (Pressed Alt)", ref strokePressedAlt);
        StrokePressedAltColor = strokePressedAlt.ToColor();
        var strokePressedAlt2 = StrokePressedAlt2Color.ToVec4();
        ImGui.ColorEdit4("Text Stroke (Pressed Alt 2)", ref strokePressedAlt2);
        StrokePressedAlt2Color = strokePressedAlt2.ToColor();
    }

    /// <summary>
    /// Returns a new button that keeps this one's position, size, action, label texts, icons and
    /// show options, and takes its visual style from other: outline, stroke and text sizes, border
    /// radius, fade speed and every color. other must be a Button, or the cast throws
    /// InvalidCastException. The new instance gets copies of the direct input lists, fresh fade
    /// state and its own texture fetch.
    /// </summary>
    public Layout.IComponent ApplySettings(Layout.IComponent other) {
        var btn = (Button)other;

        return new Button() {
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,

            OutlineSize = btn.OutlineSize,
            StrokeSize = btn.StrokeSize,
            BorderRadius = btn.BorderRadius,
            MaxTextSize = btn.MaxTextSize,
            
            Action = Action,
            VanillaAction = VanillaAction,
            ModdedAction = ModdedAction,
            DirectAction = (DirectAction.Keys.ToList(), DirectAction.Buttons.ToList()),
            Display = Display,
            Condition = Condition,
            ShowMultipleBinds = ShowMultipleBinds,
            FadeSpeed = btn.FadeSpeed,
            
            CustomText = CustomText,
            CustomTextPressed = CustomTextPressed,
            CustomTextPressedAlt = CustomTextPressedAlt,
            CustomTextPressedAlt2 = CustomTextPressedAlt2,
            
            CustomIconPath = CustomIconPath,
            CustomIconPathPressed = CustomIconPathPressed,
            CustomIconPathPressedAlt = CustomIconPathPressedAlt,
            CustomIconPathPressedAlt2 = CustomIconPathPressedAlt2,
            CustomIconRotation = CustomIconRotation,
            CustomIconRotationPressed = CustomIconRotationPressed,
            CustomIconRotationPressedAlt = CustomIconRotationPressedAlt,
            CustomIconRotationPressedAlt2 = CustomIconRotationPressedAlt2,
            
            IncludeMoveOnly = IncludeMoveOnly,
            IncludeDashOnly = IncludeDashOnly,
            CombineDashWithDemo = CombineDashWithDemo,
            CombinePauseWithESC = CombinePauseWithESC,

            ForegroundColor = btn.ForegroundColor,
            ForegroundPressedColor = btn.ForegroundPressedColor,
            ForegroundPressedAltColor = btn.ForegroundPressedAltColor,
            ForegroundPressedAlt2Color = btn.ForegroundPressedAlt2Color,
            
            StrokeColor = btn.StrokeColor,
            StrokePressedColor = btn.StrokePressedColor,
            StrokePressedAltColor = btn.StrokePressedAltColor,
            StrokePressedAlt2Color = btn.StrokePressedAlt2Color,
            
            BackgroundColor = btn.BackgroundColor,
            BackgroundPressedColor = btn.BackgroundPressedColor,
            BackgroundPressedAltColor = btn.BackgroundPressedAltColor,
            BackgroundPressedAlt2Color = btn.BackgroundPressedAlt2Color,
            
            OutlineColor = btn.OutlineColor,
            OutlinePressedColor = btn.OutlinePressedColor,
            OutlinePressedAltColor = btn.OutlinePressedAltColor,
            OutlinePressedAlt2Color = btn.OutlinePressedAlt2Color,
        }.Apply(b => b.FetchTextures());
    }

    /// <summary>
    /// Copies every configured field into a new button with its own direct input lists, so editing
    /// the clone's lists does not touch this one. Runtime state is not carried over: fades start
    /// fresh and textures are fetched again.
    /// </summary>
    public Layout.IComponent Clone() {
        return new Button() {
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,

            OutlineSize = OutlineSize,
            StrokeSize = StrokeSize,
            BorderRadius = BorderRadius,
            MaxTextSize = MaxTextSize,
            
            Action = Action,
            VanillaAction = VanillaAction,
            ModdedAction = ModdedAction,
            DirectAction = (DirectAction.Keys.ToList(), DirectAction.Buttons.ToList()),
            Display = Display,
            Condition = Condition,
            ShowMultipleBinds = ShowMultipleBinds,
            FadeSpeed = FadeSpeed,
            
            CustomText = CustomText,
            CustomTextPressed = CustomTextPressed,
            CustomTextPressedAlt = CustomTextPressedAlt,
            CustomTextPressedAlt2 = CustomTextPressedAlt2,
            
            CustomIconPath = CustomIconPath,
            CustomIconPathPressed = CustomIconPathPressed,
            CustomIconPathPressedAlt = CustomIconPathPressedAlt,
            CustomIconPathPressedAlt2 = CustomIconPathPressedAlt2,
            CustomIconRotation = CustomIconRotation,
            CustomIconRotationPressed = CustomIconRotationPressed,
            CustomIconRotationPressedAlt = CustomIconRotationPressedAlt,
            CustomIconRotationPressedAlt2 = CustomIconRotationPressedAlt2,
            
            IncludeMoveOnly = IncludeMoveOnly,
            IncludeDashOnly = IncludeDashOnly,
            CombineDashWithDemo = CombineDashWithDemo,
            CombinePauseWithESC = CombinePauseWithESC,
            
            ForegroundColor = ForegroundColor,
            ForegroundPressedColor = ForegroundPressedColor,
            ForegroundPressedAltColor = ForegroundPressedAltColor,
            ForegroundPressedAlt2Color = ForegroundPressedAlt2Color,

            StrokeColor = StrokeColor,
            StrokePressedColor = StrokePressedColor,
            StrokePressedAltColor = StrokePressedAltColor,
            StrokePressedAlt2Color = StrokePressedAlt2Color,
            
            BackgroundColor = BackgroundColor,
            BackgroundPressedColor = BackgroundPressedColor,
            BackgroundPressedAltColor = BackgroundPressedAltColor,
            BackgroundPressedAlt2Color = BackgroundPressedAlt2Color,
            
            OutlineColor = OutlineColor,
            OutlinePressedColor = OutlinePressedColor,
            OutlinePressedAltColor = OutlinePressedAltColor,
            OutlinePressedAlt2Color = OutlinePressedAlt2Color,
        }.Apply(b => b.FetchTextures());
    }

    /// <summary>
    /// Label for each vanilla action when no custom text is set, also used for the options of the
    /// Vanilla Action combo. Climb is shown as Grab and QuickRestart as Restart.
    /// </summary>
    private static string ActionName(VanillaInputAction action) => action switch {
        VanillaInputAction.Up => "Up",
        VanillaInputAction.Down => "Down",
        VanillaInputAction.Left => "Left",
        VanillaInputAction.Right => "Right",
        VanillaInputAction.Jump => "Jump",
        VanillaInputAction.Dash => "Dash",
        VanillaInputAction.Demo => "Demo",
        VanillaInputAction.Climb => "Grab",
        VanillaInputAction.Talk => "Talk",
        VanillaInputAction.Pause => "Pause",
        VanillaInputAction.ESC => "ESC",
        VanillaInputAction.Confirm => "Confirm",
        VanillaInputAction.Cancel => "Cancel",
        VanillaInputAction.Journal => "Journal",
        VanillaInputAction.QuickRestart => "Restart",
        _ => throw new ArgumentOutOfRangeException()
    };
    /// <summary>
    /// The directions share one arrow texture, rotated in radians: 0 for Right, π/2 for Down, π for
    /// Left and -π/2 for Up. Dash and Demo share one texture. Actions mapped to null have no
    /// default icon and are drawn as text.
    /// </summary>
    private static (MTexture? Texture, float Rotation) ActionIcon(VanillaInputAction action) => action switch {
        VanillaInputAction.Up => (GFX.Gui["dotarrow_outline"], -MathF.PI / 2),
        VanillaInputAction.Down => (GFX.Gui["dotarrow_outline"], MathF.PI / 2),
        VanillaInputAction.Left => (GFX.Gui["dotarrow_outline"], MathF.PI),
        VanillaInputAction.Right => (GFX.Gui["dotarrow_outline"], 0.0f),
        VanillaInputAction.Jump => (GFX.Gui["InputDisplay/jumps"], 0.0f),
        VanillaInputAction.Dash => (GFX.Gui["collectables/dashes"], 0.0f),
        VanillaInputAction.Demo => (GFX.Gui["collectables/dashes"], 0.0f),
        VanillaInputAction.Climb => (null, 0.0f),
        VanillaInputAction.Talk => (null, 0.0f),
        VanillaInputAction.Pause => (null, 0.0f),
        VanillaInputAction.ESC => (null, 0.0f),
        VanillaInputAction.Confirm => (null, 0.0f),
        VanillaInputAction.Cancel => (null, 0.0f),
        VanillaInputAction.Journal => (null, 0.0f),
        VanillaInputAction.QuickRestart => (null, 0.0f),
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };

    /// <summary>
    /// Option labels for the Display Type combo.
    /// </summary>
    public static string DisplayName(DisplayType display) => display switch {
        DisplayType.DefaultText => "Default Text",
        DisplayType.DefaultIcon => "Default Icon",
        DisplayType.CustomText => "Custom Text",
        DisplayType.CustomIcon => "Custom Icon",
        _ => throw new ArgumentOutOfRangeException(nameof(display), display, null)
    };

    /// <summary>
    /// Option labels for the Show Condition combo.
    /// </summary>
    public static string ConditionName(ShowCondition condition) => condition switch {
        ShowCondition.Always => "Always",
        ShowCondition.WhileNotAnalogDisplayShown => "While no 'Analog Display' is active",
        ShowCondition.WhileKeyboard => "While using a Keyboard",
        ShowCondition.WhileNotFeather => "While not using a Feather",
        _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, null)
    };

    /// <summary>
    /// Render checks this every frame. WhileNotAnalogDisplayShown is false as soon as any
    /// AnalogDisplay in the same layout has its own condition met, and WhileKeyboard follows the
    /// module's ShowController flag. WhileNotFeather is false while the tracked player is in the
    /// star-fly state or transforming into it, and true when no player is found.
    /// </summary>
    public static bool ConditionActive(ShowCondition condition, Layout layout) => condition switch {
        ShowCondition.Always => true,
        ShowCondition.WhileNotAnalogDisplayShown => !layout.Components.Any(c => c is AnalogDisplay analogDisplay && AnalogDisplay.ConditionActive(analogDisplay.Condition)),
        ShowCondition.WhileKeyboard => !InputDisplayModule.ShowController,
        ShowCondition.WhileNotFeather => Engine.Scene.Tracker.GetEntity<Player>() is not { StateMachine.State: Player.StStarFly } and not { starFlyTransforming: true },
        _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, null)
    };

    /// <summary>
    /// A module with no bindings also counts as starting over, though the Mod combo only lists
    /// modules that have bindings.
    /// </summary>
    private bool StartsOnFirstBinding(EverestModule module) {
        return module.Metadata.Name != ModdedAction.Mod || !HasButtonBindings(module);
    }

    /// <summary>
    /// Matches by metadata name, the same way Render finds the module.
    /// </summary>
    private bool IsSelectedModule(EverestModule module) {
        return module.Metadata.Name == ModdedAction.Mod;
    }

    /// <summary>
    /// Requires both a settings type and a live settings instance, since Render needs both to read
    /// a binding by reflection.
    /// </summary>
    internal static bool HasButtonBindings(EverestModule module) {
        return module.SettingsType is not null && module._Settings is not null &&
               module.SettingsType.GetProperties().Any(p => p.PropertyType == typeof(ButtonBinding));
    }

    /// <summary>
    /// Toggles the button in the direct list: List.Remove returns false when the button was absent,
    /// and it is then added, so this never adds it twice. The popup is closed after each choice.
    /// </summary>
    private void SetButtonState(Buttons button) {
        if (!DirectAction.Buttons.Remove(button))
            DirectAction.Buttons.Add(button);

        ImGui.CloseCurrentPopup();
    }
}
