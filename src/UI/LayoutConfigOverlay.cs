/*
 * Runs an in-game editor for an input display layout: it edits a clone of the given layout and
 * writes the result back only in Confirm. Each Update reads the mouse to hover, drag, resize or
 * rubber-band select components, with optional grid snapping and aspect locking, then reads the
 * keyboard for copy, paste and delete. Render draws the grid, the edited layout and highlight
 * boxes from the same drag, resize and selection fields. Entering fades and hides the pause menu,
 * changes HUD hiding and mouse visibility, and registers an ImGui handler; Cleanup restores these
 * on exit, removal or scene end. A static IL hook, installed by Load and removed by Unload, scales
 * the search tooltip's white colors by its menu's alpha.
 */
using Celeste.Mod.ImGuiHelper;
using Celeste.Mod.InputDisplay.Config;
using Celeste.Mod.InputDisplay.Util;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System.Collections;
using System.Reflection;
using static Celeste.TextMenu;
using static Celeste.TextMenuExt;

namespace Celeste.Mod.InputDisplay.UI;

public class LayoutConfigOverlay : Overlay
{
    /// <summary>
    /// Hides the base event with new; it is raised at the start of ExitRoutine for both Confirm and
    /// Cancel, before the pause menu fades back in.
    /// </summary>
    public new event Action OnExit;

    /// <summary>
    /// Components hidden by their show condition, and the grid lines, are drawn at this fraction
    /// of full opacity while the editor is open.
    /// </summary>
    public const float HiddenAlpha = 0.3f;

    /// <summary>
    /// The layout passed in stays untouched while editing; it receives the edited name and
    /// components only in Confirm.
    /// </summary>
    private readonly Layout _originalLayout;

    /// <summary>
    /// Working copy used by every edit, hit test and Render; it is built by Clone in the
    /// constructor, so Cancel only has to drop it.
    /// </summary>
    public readonly Layout Layout;
    /// <summary>
    /// Component marked with the yellow box. A click on a component sets it (movement of at most 3
    /// px), as does a single-component paste; Delete clears it.
    /// </summary>
    public Layout.IComponent ActiveComponent;

    public readonly Dictionary<string, Layout.IComponent> CopiedSettings = [];

    /// <summary>
    /// Origin the copied components were taken from: the selection hull's corner, or the single
    /// component's position. Paste subtracts it so each copy keeps its offset from that origin.
    /// </summary>
    private int _copiedComponentsX;
    private int _copiedComponentsY;
    /// <summary>
    /// Clones made at Ctrl+C time; paste clones them again, so later edits to the layout or to
    /// pasted items never change what is pasted next.
    /// </summary>
    private Layout.IComponent[] _copiedComponents = [];

    /// <summary>
    /// Cursor position at button press, compared on release to tell a click (at most 3 px on each
    /// axis) from a drag.
    /// </summary>
    private int _dragStartX;
    private int _dragStartY;
    /// <summary>
    /// Offset from the cursor to the dragged group's top-left corner, so the group keeps its grip
    /// point instead of jumping to the cursor.
    /// </summary>
    private int _dragOffsetX;
    private int _dragOffsetY;
    /// <summary>
    /// Components being moved, each with its offset from the group origin. It is empty when no drag
    /// is active and holds one entry with zero offsets for a single-component drag.
    /// </summary>
    private (Layout.IComponent component, int dx, int dy)[] _dragComponents = [];

    /// <summary>
    /// Cursor position at the resize press, used only for the click check on release.
    /// </summary>
    private int _resizeStartX;
    private int _resizeStartY;
    /// <summary>
    /// Snapshot of the component's bounds at press time; every resize frame is computed from it, so
    /// changes do not pile up across frames.
    /// </summary>
    private Rectangle _resizeBounds;
    private ResizeLocation _resizeLocation;
    private Layout.IComponent _resizeComponent;

    /// <summary>
    /// Start corner of a rubber-band selection; -1 in both means none is in progress, which Update
    /// and Render test with &gt;= 0.
    /// </summary>
    private int _selectionStartX = -1;
    private int _selectionStartY = -1;
    /// <summary>
    /// Union of the selected components' bounds; it moves along with a group drag and serves as the
    /// copy origin.
    /// </summary>
    private Rectangle _selectedBounds;
    /// <summary>
    /// The hull inflated by HoverBoundsInflate on every side; used both to hit-test a group drag
    /// and to draw the selection box.
    /// </summary>
    private Rectangle _selectedVisualBounds;
    private Layout.IComponent[] _selectedComponents = [];

    /// <summary>
    /// Values saved in EnterRoutine and written back by Cleanup.
    /// </summary>
    private bool _oldAllowHudHide;
    private bool _oldMouseVisible;

    /// <summary>
    /// Shared by all instances; installed once by Load and disposed by Unload.
    /// </summary>
    private static ILHook _hookSearchToolTipRender;

    /// <summary>
    /// Which edge or corner a resize grabbed; with aspect locking, the corner cases jump to an edge
    /// case inside Update.
    /// </summary>
    private enum ResizeLocation
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// Pixels added around each component for hover, the selection box and the active highlight.
    /// Edges respond within this distance of the inflated edge, corners within twice it.
    /// </summary>
    private const int HoverBoundsInflate = 8;
    /// <summary>
    /// Pause menu alpha changes by this much per second of real time, so a full fade between 0 and
    /// 1 takes about 1/7 s.
    /// </summary>
    private const float FadeSpeed = 7.0f;

    public LayoutConfigOverlay(Layout originalLayout)
    {
        _originalLayout = originalLayout;

        Layout = _originalLayout.Clone(allowBuiltIn: false);
    }

    internal static void Load()
    {
        // draw the search tooltip at the right alpha
        _hookSearchToolTipRender = new ILHook(typeof(SearchToolTip).GetMethod("Render")!, IL_SearchToolTip_Render);
    }

    internal static void Unload()
    {
        _hookSearchToolTipRender?.Dispose();
        _hookSearchToolTipRender = null;
    }

    /// <summary>
    /// After every call to Color.White in SearchToolTip.Render, emits code that loads
    /// this.Container.Alpha and calls Color * float, so the white left on the stack is scaled by
    /// the menu's alpha. The loop runs until TryGotoNext finds no further match, so every
    /// occurrence is rewritten.
    /// </summary>
    private static void IL_SearchToolTip_Render(ILContext il)
    {
        ILCursor cursor = new(il);

        while (cursor.TryGotoNext(MoveType.After, i => i.MatchCall<Color>("get_White")))
        {
            cursor.EmitLdarg0();
            cursor.EmitLdfld(typeof(SearchToolTip).GetField("Container"))
                .EmitLdfld(typeof(TextMenu).GetField("Alpha"));
            cursor.EmitCall(
                typeof(Color).GetMethod(
                    "op_Multiply",
                    BindingFlags.Public | BindingFlags.Static, [typeof(Color), typeof(float)]));

            // now top of stack is a white color at Container.Alpha
        }
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // Fading out the pause menu and setting up mouse, HUD and ImGui state happen over later
        // frames inside this coroutine.
        Add(new Coroutine(EnterRoutine()));
    }

    public override void Removed(Scene scene)
    {
        base.Removed(scene);
        // Removed and SceneEnd both restore global state, so it is put back even when the overlay
        // leaves without going through ExitRoutine.
        Cleanup();
    }

    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        Cleanup();
    }

    public override void Update()
    {
        base.Update();

        // Swallowing these presses keeps the debug console and mountain free-camera bindings from
        // firing while the editor is open.
        Core.CoreModule.Settings.ToggleDebugConsole.ConsumePress();
        Core.CoreModule.Settings.DebugConsole.ConsumePress();
        Core.CoreModule.Settings.ToggleMountainFreeCam.ConsumePress();

        // Zeroing the aim input keeps the overworld mountain camera from being steered while
        // editing.
        Input.MountainAim.Value = Vector2.Zero;
        if (Scene is Overworld overworld)
        {
            // inputEase moves toward 0 at 4 per second of real time; free cam is forced off and
            // the mountain is updated here directly.
            overworld.inputEase = Calc.Approach(overworld.inputEase, 0.0f, Engine.RawDeltaTime * 4.0f);
            overworld.Mountain.SetFreeCam(false);
            overworld.Mountain.Update(overworld);
        }
        else if (Scene is Level level)
        {
            // Holding Tab moves BackgroundFade toward 0 at 8 per second, otherwise back toward 1.
            // Render uses this value as the alpha of the editing boxes, so Tab previews the layout
            // without them.
            level.HudRenderer.BackgroundFade = Calc.Approach(level.HudRenderer.BackgroundFade,
                MInput.Keyboard.Check(Keys.Tab) ? 0.0f : 1.0f, Engine.RawDeltaTime * 8.0f);
        }

        // The branches below choose the cursor shape; it is applied once at the end of Update.
        CursorStyle style = CursorStyle.Normal;
        ImGuiIOPtr io = ImGui.GetIO();
        // When ImGui wants the mouse, for example while the cursor is over its window, all mouse
        // editing is skipped; the keyboard shortcuts further down still run.
        if (!io.WantCaptureMouse)
        {
            int mouseX = (int)MInput.Mouse.Position.X;
            int mouseY = (int)MInput.Mouse.Position.Y;

            // A press inside the inflated hull of an existing group starts a group drag. This test
            // comes before the per-component hover test, so the group takes the press over any
            // single component inside it.
            if (_selectedComponents.Length > 0 && _selectedVisualBounds.Contains(mouseX, mouseY))
            {
                // dragging selected components
                style = CursorStyle.ResizeN_S_W_E;

                if (MInput.Mouse.PressedLeftButton)
                {
                    _dragStartX = mouseX;
                    _dragStartY = mouseY;

                    // Example: hull at (100, 50) and press at (130, 70) give an offset of (-30,
                    // -20). Each member stores its position minus the hull origin, so moving the
                    // hull moves all of them rigidly.
                    _dragOffsetX = _selectedBounds.X - mouseX;
                    _dragOffsetY = _selectedBounds.Y - mouseY;
                    _dragComponents = _selectedComponents
                        .Select(c => (c, c.Bounds.X - _selectedBounds.X, c.Bounds.Y - _selectedBounds.Y))
                        .ToArray();
                }
            }
            else
            {
                // find the component under the cursor
                Layout.IComponent hovered = Layout.Components.FirstOrDefault(c =>
                {
                    Rectangle bounds = c.Bounds;
                    bounds.Inflate(HoverBoundsInflate, HoverBoundsInflate);

                    return bounds.Contains(mouseX, mouseY);
                });

                // hovered came from FirstOrDefault, so when inflated bounds overlap, the component
                // earlier in Layout.Components is the one picked.
                if (hovered != null)
                {
                    Rectangle bounds = hovered.Bounds;
                    bounds.Inflate(HoverBoundsInflate, HoverBoundsInflate);

                    // Handles are tested in order: the four corners, then the left, right, top and
                    // bottom edges, then the interior for dragging. Corners match within 2 * 8 =
                    // 16 px of both inflated edges, edges within 8 px. Example: bounds X = 100
                    // inflates to Left = 92, so cursor x 95 is 3 px away and counts as the left
                    // edge unless it is also near the top or bottom.
                    if (Math.Abs(bounds.Left - mouseX) <= 2 * HoverBoundsInflate &&
                        Math.Abs(bounds.Top - mouseY) <= 2 * HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeNW_SE;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            // Each handle records the same state: which edge, the press position
                            // for click detection, and a snapshot of the bounds.
                            _resizeLocation = ResizeLocation.TopLeft;

                            _resizeStartX = mouseX;
                            _resizeStartY = mouseY;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Right - mouseX) <= 2 * HoverBoundsInflate &&
                             Math.Abs(bounds.Top - mouseY) <= 2 * HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeNE_SW;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.TopRight;

                            _resizeStartX = mouseX;
                            _resizeStartY = mouseY;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Left - mouseX) <= 2 * HoverBoundsInflate &&
                             Math.Abs(bounds.Bottom - mouseY) <= 2 * HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeNE_SW;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.BottomLeft;

                            _resizeStartX = mouseX;
                            _resizeStartY = mouseY;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Right - mouseX) <= 2 * HoverBoundsInflate &&
                             Math.Abs(bounds.Bottom - mouseY) <= 2 * HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeNW_SE;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.BottomRight;

                            _resizeStartX = mouseX;
                            _resizeStartY = mouseY;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Left - mouseX) <= HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeW_E;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.Left;

                            _resizeStartX = mouseX;
                            _resizeStartY = mouseY;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Right - mouseX) <= HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeW_E;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.Right;

                            _resizeStartX = mouseX;
                            _resizeStartY = mouseY;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Top - mouseY) <= HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeN_S;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.Top;

                            _resizeStartY = mouseY;
                            _resizeStartX = mouseX;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else if (Math.Abs(bounds.Bottom - mouseY) <= HoverBoundsInflate)
                    {
                        style = CursorStyle.ResizeN_S;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _resizeLocation = ResizeLocation.Bottom;

                            _resizeStartY = mouseY;
                            _resizeStartX = mouseX;

                            _resizeBounds = hovered.Bounds;
                            _resizeComponent = hovered;
                        }
                    }
                    else
                    {
                        // Inside the component but away from every handle: only this component is
                        // dragged, with zero offset from the drag origin.
                        style = CursorStyle.ResizeN_S_W_E;
                        if (MInput.Mouse.PressedLeftButton)
                        {
                            _dragStartX = mouseX;
                            _dragStartY = mouseY;

                            _dragOffsetX = hovered.Bounds.X - mouseX;
                            _dragOffsetY = hovered.Bounds.Y - mouseY;
                            _dragComponents = [(hovered, 0, 0)];
                        }
                    }
                }
                else if (MInput.Mouse.PressedLeftButton)
                {
                    // selection
                    _selectionStartX = mouseX;
                    // Pressing over empty space records the rubber-band start; both coordinates
                    // leave -1 together.
                    _selectionStartY = mouseY;
                }
            }

            if (MInput.Mouse.ReleasedLeftButton)
            {
                // The rubber band is normalised, so dragging in any direction gives a
                // positive-size box. Components whose bounds intersect it become the selection. A
                // release without movement over empty space yields an empty selection, which
                // clears the group.
                if (_selectionStartX >= 0 && _selectionStartY >= 0)
                {
                    int selectionX = Math.Min(mouseX, _selectionStartX);
                    int selectionY = Math.Min(mouseY, _selectionStartY);
                    int selectionR = Math.Max(mouseX, _selectionStartX);
                    int selectionB = Math.Max(mouseY, _selectionStartY);

                    Rectangle selectionBox = new(
                        selectionX,
                        selectionY,
                        selectionR - selectionX,
                        selectionB - selectionY);

                    _selectedComponents = Layout.Components.Where(c => c.Bounds.Intersects(selectionBox)).ToArray();

                    // update hull of selected components
                    _selectedBounds = _selectedComponents.Aggregate(Rectangle.Empty, (curr, c) =>
                    {
                        Rectangle other = c.Bounds;
                        // The seed is Rectangle.Empty, so the first component replaces it instead
                        // of being merged with a corner at 0,0. Example: (10,10,20,20) and
                        // (40,5,10,10) give (10,5,40,25). With no components the hull stays empty.
                        if (curr.IsEmpty)
                        {
                            return other;
                        }

                        int x = Math.Min(curr.X, other.X);
                        int y = Math.Min(curr.Y, other.Y);
                        int w = Math.Max(curr.Right, other.Right) - x;
                        int h = Math.Max(curr.Bottom, other.Bottom) - y;

                        return new Rectangle(x, y, w, h);
                    });

                    _selectedVisualBounds = _selectedBounds;
                    _selectedVisualBounds.Inflate(HoverBoundsInflate, HoverBoundsInflate);
                }

                // A single-component drag counts as a click only when no group is selected and the
                // cursor moved at most 3 px on each axis; the click makes that component active.
                if (_dragComponents.Length == 1 && _selectedComponents.Length == 0)
                {
                    // check if it was just a click
                    if (Math.Abs(_dragStartX - mouseX) <= 3 &&
                        Math.Abs(_dragStartY - mouseY) <= 3)
                    {
                        ActiveComponent = _dragComponents[0].component;
                    }
                }

                if (_resizeComponent != null)
                {
                    // check if it was just a click
                    if (Math.Abs(_resizeStartX - mouseX) <= 3 &&
                        Math.Abs(_resizeStartY - mouseY) <= 3)
                    {
                        ActiveComponent = _resizeComponent;
                    }
                }

                // Release ends every gesture: drag, resize and rubber band are all reset, while
                // the committed selection stays.
                _dragComponents = [];
                _resizeComponent = null;

                _selectionStartX = -1;
                _selectionStartY = -1;
            }

            // While the button is held, Update moves or resizes whatever the press started; press
            // and move can both happen in the same frame.
            if (MInput.Mouse.CheckLeftButton)
            {
                bool snapping = InputDisplayModule.Settings.LayoutGridSnapping;
                int gridSize = InputDisplayModule.Settings.LayoutGridSize;

                if (_dragComponents.Length > 0)
                {
                    // Snapping rounds the group's origin, not each member, so members keep their
                    // relative offsets. Math.Round rounds halves to even: with grid 16, x = 37
                    // gives 2.31 → 32 and x = 24 gives 1.5 → 32, but x = 8 gives 0.5 → 0.
                    int x = mouseX + _dragOffsetX;
                    int y = mouseY + _dragOffsetY;

                    if (snapping)
                    {
                        x = (int)(Math.Round((float)x / gridSize) * gridSize);
                        y = (int)(Math.Round((float)y / gridSize) * gridSize);
                    }

                    foreach ((Layout.IComponent component, int dx, int dy) in _dragComponents)
                    {
                        component.X = x + dx;
                        component.Y = y + dy;
                    }

                    // The first dragged item is checked against the selection to tell a group drag
                    // from a single-component drag.
                    if (_selectedComponents.Contains(_dragComponents[0].component))
                    {
                        // The hull moves with the group when the group is what is dragged, keeping
                        // the drag grab area under the components without recomputing the union.
                        _selectedBounds.X = x;
                        _selectedBounds.Y = y;

                        _selectedVisualBounds.X = x - HoverBoundsInflate;
                        _selectedVisualBounds.Y = y - HoverBoundsInflate;
                    }
                }

                if (_resizeComponent != null)
                {
                    // The raw or snapped cursor position becomes the new location of the grabbed
                    // edge; it is not a delta from the press.
                    int x = mouseX;
                    int y = mouseY;

                    if (snapping)
                    {
                        x = (int)(Math.Round((float)x / gridSize) * gridSize);
                        y = (int)(Math.Round((float)y / gridSize) * gridSize);
                    }

                    // A component's ForceAspectRatio always applies. Otherwise holding Shift locks
                    // the ratio of the bounds at press time, so 100x50 locks 2.0. Null means free
                    // resizing.
                    float? aspectRatio = _resizeComponent.ForceAspectRatio ?? (MInput.Keyboard.Check(Keys.LeftShift) || MInput.Keyboard.Check(Keys.RightShift)
                        ? _resizeBounds.Width / (float)_resizeBounds.Height
                        : null);

                    // The top-right and bottom-left corners set this, so the edge case they jump
                    // to anchors the opposite corner instead of the side a plain edge drag would
                    // keep.
                    bool invertAspectRatio = false;

                    switch (_resizeLocation)
                    {
                        case ResizeLocation.TopLeft:
                            if (aspectRatio != null)
                            {
                                int dx = _resizeBounds.Left - x;
                                int dy = _resizeBounds.Top - y;

                                // With a locked ratio, a corner drag becomes an edge drag on
                                // whichever axis the cursor has moved further outward from the
                                // snapshot; the other side follows from the ratio.
                                if (dx > dy)
                                {
                                    goto case ResizeLocation.Left;
                                }
                                else
                                {
                                    goto case ResizeLocation.Top;
                                }
                            }
                            else
                            {
                                // Without a ratio the right and bottom edges stay fixed; the new
                                // left and top are capped so width and height never drop below the
                                // component's minimums.
                                _resizeComponent.X = Math.Min(x, _resizeBounds.Right - _resizeComponent.MinWidth);
                                _resizeComponent.Y = Math.Min(y, _resizeBounds.Bottom - _resizeComponent.MinHeight);

                                _resizeComponent.Width = _resizeBounds.Right - _resizeComponent.X;
                                _resizeComponent.Height = _resizeBounds.Bottom - _resizeComponent.Y;
                            }

                            break;
                        case ResizeLocation.TopRight:
                            if (aspectRatio != null)
                            {
                                int dx = x - _resizeBounds.Right;
                                int dy = _resizeBounds.Top - y;

                                invertAspectRatio = true;

                                if (dx > dy)
                                {
                                    goto case ResizeLocation.Right;
                                }
                                else
                                {
                                    goto case ResizeLocation.Top;
                                }
                            }
                            else
                            {
                                // The left edge stays at the snapshot; the width grows from it
                                // with the cursor but is held at MinWidth or more.
                                _resizeComponent.X = _resizeBounds.X;
                                _resizeComponent.Y = Math.Min(y, _resizeBounds.Bottom - _resizeComponent.MinHeight);

                                _resizeComponent.Width = Math.Max(x - _resizeBounds.Left, _resizeComponent.MinWidth);
                                _resizeComponent.Height = _resizeBounds.Bottom - _resizeComponent.Y;
                            }

                            break;
                        case ResizeLocation.BottomLeft:
                            if (aspectRatio != null)
                            {
                                int dx = _resizeBounds.Left - x;
                                int dy = y - _resizeBounds.Bottom;

                                invertAspectRatio = true;

                                if (dx > dy)
                                {
                                    goto case ResizeLocation.Left;
                                }
                                else
                                {
                                    goto case ResizeLocation.Bottom;
                                }
                            }
                            else
                            {
                                _resizeComponent.X = Math.Min(x, _resizeBounds.Right - _resizeComponent.MinWidth);
                                _resizeComponent.Y = _resizeBounds.Y;

                                _resizeComponent.Width = _resizeBounds.Right - _resizeComponent.X;
                                _resizeComponent.Height = Math.Max(y - _resizeBounds.Top, _resizeComponent.MinHeight);
                            }

                            break;
                        case ResizeLocation.BottomRight:
                            if (aspectRatio != null)
                            {
                                int dx = x - _resizeBounds.Right;
                                int dy = y - _resizeBounds.Bottom;

                                if (dx > dy)
                                {
                                    goto case ResizeLocation.Right;
                                }
                                else
                                {
                                    goto case ResizeLocation.Bottom;
                                }
                            }
                            else
                            {
                                _resizeComponent.X = _resizeBounds.X;
                                _resizeComponent.Y = _resizeBounds.Y;

                                _resizeComponent.Width = Math.Max(x - _resizeBounds.Left, _resizeComponent.MinWidth);
                                _resizeComponent.Height = Math.Max(y - _resizeBounds.Top, _resizeComponent.MinHeight);
                            }

                            break;
                        case ResizeLocation.Left:
                            if (aspectRatio != null)
                            {
                                // newWidth is the smallest width allowed: at least MinWidth, and
                                // wide enough that height = width / ratio stays at MinHeight or
                                // more. The right edge is fixed while the left follows the cursor.
                                // Example with small minimums: ratio 2, right edge 200 and cursor
                                // x 80 give width 120 and height 60.
                                int newWidth = Math.Max(_resizeComponent.MinWidth,
                                    (int)(_resizeComponent.MinHeight * aspectRatio.Value));

                                _resizeComponent.X = Math.Min(x, _resizeBounds.Right - newWidth);

                                _resizeComponent.Width = _resizeBounds.Right - _resizeComponent.X;
                                _resizeComponent.Height = (int)(_resizeComponent.Width / aspectRatio.Value);

                                // Plain left-edge and top-left drags keep the bottom edge fixed;
                                // the bottom-left corner passes invert to keep the top edge fixed
                                // instead.
                                if (!invertAspectRatio)
                                {
                                    _resizeComponent.Y = _resizeBounds.Bottom - _resizeComponent.Height;
                                }
                                else
                                {
                                    _resizeComponent.Y = _resizeBounds.Top;
                                }
                            }
                            else
                            {
                                _resizeComponent.X = Math.Min(x, _resizeBounds.Right - _resizeComponent.MinWidth);

                                _resizeComponent.Width = _resizeBounds.Right - _resizeComponent.X;

                                _resizeComponent.Y = _resizeBounds.Y;
                                _resizeComponent.Height = _resizeBounds.Height;
                            }

                            break;
                        case ResizeLocation.Right:
                            if (aspectRatio != null)
                            {
                                // Width follows the cursor from the fixed left edge, but never
                                // below MinWidth or the width whose derived height would fall
                                // under MinHeight. Example: left 100, cursor x 220 and ratio 2
                                // give 120 x 60.
                                int newWidth = Math.Max(x - _resizeBounds.Left,
                                    Math.Max(_resizeComponent.MinWidth,
                                        (int)(_resizeComponent.MinHeight * aspectRatio.Value)));

                                _resizeComponent.Width = newWidth;
                                _resizeComponent.Height = (int)(_resizeComponent.Width / aspectRatio.Value);

                                // Right-edge and bottom-right drags keep the top fixed; top-right
                                // inverts to keep the bottom fixed, so the component grows upward.
                                if (!invertAspectRatio)
                                {
                                    _resizeComponent.Y = _resizeBounds.Top;
                                }
                                else
                                {
                                    _resizeComponent.Y = _resizeBounds.Bottom - _resizeComponent.Height;
                                }
                            }
                            else
                            {
                                _resizeComponent.Width = Math.Max(x - _resizeBounds.Left, _resizeComponent.MinWidth);

                                _resizeComponent.Y = _resizeBounds.Y;
                                _resizeComponent.Height = _resizeBounds.Height;
                            }

                            break;
                        case ResizeLocation.Top:
                            if (aspectRatio != null)
                            {
                                // Mirrors the left-edge case on the vertical axis: the bottom is
                                // fixed, the top follows the cursor, and the width is derived as
                                // height * ratio.
                                int newHeight = Math.Max(_resizeComponent.MinHeight,
                                    (int)(_resizeComponent.MinWidth / aspectRatio.Value));

                                _resizeComponent.Y = Math.Min(y, _resizeBounds.Bottom - newHeight);

                                _resizeComponent.Height = _resizeBounds.Bottom - _resizeComponent.Y;
                                _resizeComponent.Width = (int)(_resizeComponent.Height * aspectRatio.Value);

                                // Plain top and top-left drags keep the right edge fixed;
                                // top-right inverts to keep the left edge fixed.
                                if (!invertAspectRatio)
                                {
                                    _resizeComponent.X = _resizeBounds.Right - _resizeComponent.Width;
                                }
                                else
                                {
                                    _resizeComponent.X = _resizeBounds.Left;
                                }
                            }
                            else
                            {
                                _resizeComponent.Y = Math.Min(y, _resizeBounds.Bottom - _resizeComponent.MinHeight);

                                _resizeComponent.Height = _resizeBounds.Bottom - _resizeComponent.Y;

                                _resizeComponent.X = _resizeBounds.X;
                                _resizeComponent.Width = _resizeBounds.Width;
                            }

                            break;
                        case ResizeLocation.Bottom:
                            if (aspectRatio != null)
                            {
                                // Height follows the cursor from the fixed top, held at MinHeight
                                // or more and tall enough that the derived width meets MinWidth.
                                int newHeight = Math.Max(y - _resizeBounds.Top,
                                    Math.Max(_resizeComponent.MinHeight,
                                        (int)(_resizeComponent.MinWidth / aspectRatio.Value)));

                                _resizeComponent.Height = newHeight;
                                _resizeComponent.Width = (int)(_resizeComponent.Height * aspectRatio.Value);

                                // Bottom and bottom-right drags keep the left edge fixed;
                                // bottom-left inverts to keep the right edge fixed.
                                if (!invertAspectRatio)
                                {
                                    _resizeComponent.X = _resizeBounds.Left;
                                }
                                else
                                {
                                    _resizeComponent.X = _resizeBounds.Right - _resizeComponent.Width;
                                }
                            }
                            else
                            {
                                _resizeComponent.Height = Math.Max(y - _resizeBounds.Top, _resizeComponent.MinHeight);

                                _resizeComponent.X = _resizeBounds.X;
                                _resizeComponent.Width = _resizeBounds.Width;
                            }

                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        // Shortcuts act on the group selection when there is one, otherwise on the active
        // component. If C and Delete are pressed together, copy wins because of the else-if.
        if (_selectedComponents.Length > 0)
        {
            if ((MInput.Keyboard.Check(Keys.LeftControl) ||
                 MInput.Keyboard.Check(Keys.RightControl)) &&
                MInput.Keyboard.Pressed(Keys.C))
            {
                _copiedComponentsX = _selectedBounds.X;
                _copiedComponentsY = _selectedBounds.Y;

                // Stores clones, so later moves or deletion of the originals do not change what
                // gets pasted.
                _copiedComponents = _selectedComponents.Select(c => c.Clone()).ToArray();
            }
            else if (MInput.Keyboard.Pressed(Keys.Delete))
            {
                // Deleting a group also clears the active component, even when it was not part of
                // the group.
                foreach (Layout.IComponent component in _selectedComponents)
                {
                    Layout.Components.Remove(component);
                }

                _selectedComponents = [];
                ActiveComponent = null;
            }
        }
        else if (ActiveComponent != null)
        {
            if ((MInput.Keyboard.Check(Keys.LeftControl) ||
                 MInput.Keyboard.Check(Keys.RightControl)) &&
                MInput.Keyboard.Pressed(Keys.C))
            {
                _copiedComponentsX = ActiveComponent.X;
                _copiedComponentsY = ActiveComponent.Y;

                _copiedComponents = [ActiveComponent.Clone()];
            }
            else if (MInput.Keyboard.Pressed(Keys.Delete))
            {
                Layout.Components.Remove(ActiveComponent);
                ActiveComponent = null;
            }
        }

        // paste at the current cursor
        if (_copiedComponents.Length > 0)
        {
            // Paste works whenever something has been copied, whatever the current selection, and
            // can be repeated because each Ctrl+V clones again.
            if (MInput.Keyboard.Check(Keys.LeftControl) ||
                MInput.Keyboard.Check(Keys.RightControl))
            {
                if (MInput.Keyboard.Pressed(Keys.V))
                {
                    int x;
                    int y;

                    // The cursor becomes the new origin; with snapping it is rounded to the grid
                    // in the same way as drags.
                    if (InputDisplayModule.Settings.LayoutGridSnapping)
                    {
                        int gridSize = InputDisplayModule.Settings.LayoutGridSize;
                        x = (int)(Math.Round(MInput.Mouse.Position.X / gridSize) * gridSize);
                        y = (int)(Math.Round(MInput.Mouse.Position.Y / gridSize) * gridSize);
                    }
                    else
                    {
                        x = (int)MInput.Mouse.Position.X;
                        y = (int)MInput.Mouse.Position.Y;
                    }

                    Layout.IComponent[] pasted = _copiedComponents.Select(c => c.Clone()).ToArray();

                    foreach (Layout.IComponent component in pasted)
                    {
                        // Each copy keeps its offset from the copied origin. Example: origin (100,
                        // 100), a component at (120, 130) and the cursor at (400, 300) give (420,
                        // 330).
                        component.X = component.X - _copiedComponentsX + x;
                        component.Y = component.Y - _copiedComponentsY + y;

                        Layout.Components.Add(component);
                    }

                    // A single pasted item becomes the active component; several become the new
                    // group selection, with the hull rebuilt as on release.
                    if (pasted.Length == 1)
                    {
                        ActiveComponent = pasted[0];
                    }
                    else
                    {
                        _selectedComponents = pasted;

                        _selectedBounds = _selectedComponents.Aggregate(Rectangle.Empty, (curr, c) =>
                        {
                            Rectangle other = c.Bounds;
                            if (curr.IsEmpty)
                            {
                                return other;
                            }

                            int x = Math.Min(curr.X, other.X);
                            int y = Math.Min(curr.Y, other.Y);
                            int w = Math.Max(curr.Right, other.Right) - x;
                            int h = Math.Max(curr.Bottom, other.Bottom) - y;

                            return new Rectangle(x, y, w, h);
                        });

                        _selectedVisualBounds = _selectedBounds;
                        _selectedVisualBounds.Inflate(HoverBoundsInflate, HoverBoundsInflate);
                    }
                }
            }
        }

        // Applied even when ImGui has the mouse, in which case the default cursor is set.
        CursorUtil.SetCursorStyle(style);
    }

    public override void Render()
    {
        base.Render();

        // show grid if snapping is enabled
        if (InputDisplayModule.Settings.LayoutGridSnapping)
        {
            // Draws lines at every grid multiple across a fixed 1920x1080 area, skipping 0. They
            // are drawn before the layout, so components cover them.
            int gridSize = InputDisplayModule.Settings.LayoutGridSize;
            Color gridColor = Color.Gray * HiddenAlpha;

            for (int x = gridSize; x < 1920; x += gridSize)
            {
                Draw.Line(x, 0, x, 1080, gridColor);
            }

            for (int y = gridSize; y < 1080; y += gridSize)
            {
                Draw.Line(0, y, 1920, y, gridColor);
            }
        }

        // The layout is drawn at full scale and opacity. The matrix is identity when the HUD
        // renderer draws to its buffer, otherwise the engine's screen matrix.
        Layout.Render(1.0f, 1.0f, HiresRenderer.DrawToBuffer ? Matrix.Identity : Engine.ScreenMatrix);

        int mouseX = (int)MInput.Mouse.Position.X;
        int mouseY = (int)MInput.Mouse.Position.Y;

        // In a level the boxes fade with the Tab-driven BackgroundFade; elsewhere Tab simply skips
        // them. In both cases the layout itself has already been drawn above.
        float alpha = 1.0f;
        if (Scene is Level level)
        {
            alpha = level.HudRenderer.BackgroundFade;
        }
        else if (MInput.Keyboard.Check(Keys.Tab))
        {
            return;
        }

        if (alpha <= 0f)
        {
            return;
        }

        // During a rubber-band drag, the components that would be selected on release are
        // highlighted live, using the same normalised box and Intersects test as Update.
        if (_selectionStartX >= 0 && _selectionStartY >= 0)
        {
            int selectionX = Math.Min(mouseX, _selectionStartX);
            int selectionY = Math.Min(mouseY, _selectionStartY);
            int selectionR = Math.Max(mouseX, _selectionStartX);
            int selectionB = Math.Max(mouseY, _selectionStartY);

            Rectangle selectionBox = new(
                selectionX,
                selectionY,
                selectionR - selectionX,
                selectionB - selectionY);

            foreach (Layout.IComponent component in Layout.Components.Where(c => c.Bounds.Intersects(selectionBox)))
            {
                Draw.Rect(component.Bounds, Color.Purple * 0.2f * alpha);
                Draw.HollowRect(component.Bounds, Color.Purple * alpha);
            }

            Draw.Rect(selectionX, selectionY, selectionR - selectionX, selectionB - selectionY,
                Color.LightBlue * 0.6f * alpha);
            Draw.HollowRect(selectionX, selectionY, selectionR - selectionX, selectionB - selectionY,
                Color.Cyan * alpha);
        }
        else if (_selectedComponents.Length > 0)
        {
            foreach (Layout.IComponent component in _selectedComponents)
            {
                Draw.Rect(component.Bounds, Color.Purple * 0.2f * alpha);
                Draw.HollowRect(component.Bounds, Color.Purple * alpha);
            }

            Draw.Rect(_selectedVisualBounds.X, _selectedVisualBounds.Y,
                _selectedVisualBounds.Width, _selectedVisualBounds.Height,
                Color.LightBlue * 0.6f * alpha);
            Draw.HollowRect(_selectedVisualBounds.X, _selectedVisualBounds.Y,
                _selectedVisualBounds.Width, _selectedVisualBounds.Height,
                Color.Cyan * alpha);
        }
        else
        {
            // A component being dragged alone or resized keeps its highlight even after the cursor
            // leaves its bounds; otherwise the same hover test as in Update applies.
            Layout.IComponent hovered = _dragComponents.Length == 1
                ? _dragComponents[0].component
                : _resizeComponent ?? Layout.Components.FirstOrDefault(c =>
                {
                    Rectangle bounds = c.Bounds;
                    bounds.Inflate(HoverBoundsInflate, HoverBoundsInflate);

                    return bounds.Contains(mouseX, mouseY);
                });
            if (hovered != null)
            {
                Draw.Rect(hovered.Bounds, Color.Purple * 0.2f * alpha);
                Draw.HollowRect(hovered.Bounds, Color.Purple * alpha);
            }
        }

        // The active marker is drawn over the other boxes and ignores alpha, so it stays visible
        // while Tab fades the rest.
        if (ActiveComponent != null)
        {
            Rectangle bounds = ActiveComponent.Bounds;
            bounds.Inflate(HoverBoundsInflate, HoverBoundsInflate);

            Draw.Rect(bounds, Color.Yellow * 0.2f);
            Draw.HollowRect(bounds, Color.Yellow);
        }
    }

    public void Confirm()
    {
        // The original layout takes the edited name and the same component instances, replacing
        // its previous list; afterwards the edited Layout and the original hold the same component
        // objects.
        _originalLayout.Name = Layout.Name;
        _originalLayout.Components.Clear();
        _originalLayout.Components.AddRange(Layout.Components);

        Audio.Play("event:/ui/main/rename_entry_accept");
        Add(new Coroutine(ExitRoutine()));
    }

    /// <summary>
    /// Leaves the original layout unchanged; the edited clone is dropped along with the overlay.
    /// </summary>
    public void Cancel()
    {
        Audio.Play("event:/ui/main/button_back");
        Add(new Coroutine(ExitRoutine()));
    }

    /// <summary>
    /// Puts back what EnterRoutine changed. It can run more than once (ExitRoutine, then Removed or
    /// SceneEnd), and each run rewrites the same values.
    /// </summary>
    private void Cleanup()
    {
        Engine.Instance.IsMouseVisible = _oldMouseVisible;
        ImGuiManager.Handlers.RemoveAll(handler => handler is LayoutConfigImGuiHandler);
        CursorUtil.SetCursorStyle(CursorStyle.Normal);

        if (Engine.Scene is Level level)
        {
            level.AllowHudHide = _oldAllowHudHide;
        }
    }

    private IEnumerator EnterRoutine()
    {
        // Expects a TextMenu, the pause menu, in the scene. Its alpha drops by FadeSpeed per
        // second of real time until 0, and only then is editing state set up.
        TextMenu pauseMenu = Scene.Entities.FindFirst<TextMenu>();
        while (pauseMenu.Alpha > 0.0f)
        {
            pauseMenu.Alpha = Math.Max(0.0f, pauseMenu.Alpha - Engine.RawDeltaTime * FadeSpeed);
            yield return null;
        }

        // hide the pause menu
        pauseMenu.Visible = false;

        // The level's AllowHudHide value is saved before it is turned off, and Cleanup writes it
        // back.
        if (Engine.Scene is Level level)
        {
            _oldAllowHudHide = level.AllowHudHide;
            level.AllowHudHide = false;
        }

        // show the cursor
        _oldMouseVisible = Engine.Instance.IsMouseVisible;
        Engine.Instance.IsMouseVisible = true;

        // Registering the handler opens the ImGui side of the editor; Cleanup removes every
        // handler of this type.
        ImGuiManager.Handlers.Add(new LayoutConfigImGuiHandler(this));
    }

    private IEnumerator ExitRoutine()
    {
        // OnExit runs first, then global state is restored before the pause menu is shown and
        // faded back to 1. RemoveSelf comes last and triggers Removed.
        OnExit?.Invoke();

        Cleanup();

        TextMenu pauseMenu = Scene.Entities.FindFirst<TextMenu>();
        pauseMenu.Visible = true;

        while (pauseMenu.Alpha < 1.0f)
        {
            pauseMenu.Alpha = Math.Min(1.0f, pauseMenu.Alpha + Engine.RawDeltaTime * FadeSpeed);
            yield return null;
        }

        RemoveSelf();
    }
}
