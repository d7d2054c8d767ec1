namespace Celeste.Mod.InputDisplay.Util;

/// <summary>
/// Cursor shapes that the GUI can request.
/// </summary>
public enum CursorStyle {
    Normal,
    Pointer,
    Text,
    Loading,
    LoadingSmall,
    Crosshair,
    ResizeN_S,
    ResizeW_E,
    ResizeNW_SE,
    ResizeNE_SW,
    ResizeN_S_W_E,
    Disabled,
}
