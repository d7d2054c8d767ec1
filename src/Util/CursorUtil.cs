/*
 * Switches the SDL mouse cursor to the system cursor that matches a CursorStyle. Each SDL cursor
 * is created the first time its style is requested and its pointer is cached, so later requests
 * for that style set the stored pointer without creating another one.
 */
using System;
using System.Collections.Generic;
using SDL2;

namespace Celeste.Mod.InputDisplay.Util;

public static class CursorUtil {
    /// <summary>
    /// Holds one SDL cursor pointer per style; entries are never removed or freed here.
    /// </summary>
    private static readonly Dictionary<CursorStyle, IntPtr> cursorPointers = new();

    public static void SetCursorStyle(CursorStyle style) {
        if(cursorPointers.TryGetValue(style, out var sdlCursorPointer)) {
            SDL.SDL_SetCursor(sdlCursorPointer);
        } else {
            // A value outside the mapped styles throws before any cursor is created or cached.
            var sdlCursor = style switch {
                CursorStyle.Normal => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_ARROW,
                CursorStyle.Pointer => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_HAND,
                CursorStyle.Text => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_IBEAM,
                CursorStyle.Loading => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_WAIT,
                CursorStyle.LoadingSmall => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_WAITARROW,
                CursorStyle.Crosshair => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_CROSSHAIR,
                CursorStyle.ResizeN_S => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZENS,
                CursorStyle.ResizeW_E => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZEWE,
                CursorStyle.ResizeNW_SE => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZENWSE,
                CursorStyle.ResizeNE_SW => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZENESW,
                CursorStyle.ResizeN_S_W_E => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZEALL,
                CursorStyle.Disabled => SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_NO,
                _ => throw new ArgumentOutOfRangeException()
            };
            var newSdlCursor = SDL.SDL_CreateSystemCursor(sdlCursor);
            // Cached before it is set, so the next request for this style takes the lookup branch.
            cursorPointers[style] = newSdlCursor;
            SDL.SDL_SetCursor(newSdlCursor);
        }
    }
}

/// <summary>
/// Every member maps to exactly one SDL system cursor in SetCursorStyle.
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
