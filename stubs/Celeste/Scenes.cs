// Stand-in for the game's scenes and the entities the mod reads (Celeste): the level with its
// player, pause menu and HUD fade, the overworld and its mountain, the results and loading
// screens, overlays and the hires renderer's buffer.
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public interface IOverlayHandler {
    Overlay Overlay { get; set; }
}

/// <summary>While a scene has an overlay, only the overlay updates.</summary>
public class Overlay : Entity {
    public float Fade;

    public Overlay() => Depth = -1000000;

    public override void Added(Scene scene) {
        base.Added(scene);
        if (scene is IOverlayHandler handler) handler.Overlay = this;
    }

    public override void Removed(Scene scene) {
        if (scene is IOverlayHandler handler && handler.Overlay == this) handler.Overlay = null;
        base.Removed(scene);
    }

    public IEnumerator FadeIn() {
        while (Fade < 1f) {
            Fade = Calc.Approach(Fade, 1f, Engine.RawDeltaTime * 4f);
            yield return null;
        }
    }

    public IEnumerator FadeOut() {
        while (Fade > 0f) {
            Fade = Calc.Approach(Fade, 0f, Engine.RawDeltaTime * 4f);
            yield return null;
        }
    }

    public void RenderFade() => Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * Ease.CubeInOut(Fade) * 0.95f);
}

public abstract class OverlayScene : Scene, IOverlayHandler {
    public Overlay Overlay { get; set; }

    public override void Update() {
        if (Overlay == null) {
            base.Update();
            return;
        }
        RawTimeActive += Engine.RawDeltaTime;
        Entities.UpdateLists();
        Overlay?.Update();
        Entities.UpdateLists();
    }
}

public class HudRenderer {
    public float BackgroundFade;
}

public class Level : OverlayScene {
    public readonly HudRenderer HudRenderer = new();
    public bool AllowHudHide = true;

    /// <summary>The camera sits at the origin, and the game's 320x180 pixels are 6x6 screen pixels each.</summary>
    public Vector2 WorldToScreen(Vector2 position) => position * 6f;

    /// <summary>Pauses the level and opens its pause menu; while paused, only menus update.</summary>
    public void Pause() {
        Paused = true;
        var menu = new TextMenu();
        menu.Add(new TextMenu.Header(Dialog.Clean("menu_pause_title")));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_resume")).Pressed(() => {
            menu.RemoveSelf();
            Paused = false;
        }));
        Add(menu);
    }

    public override void Update() {
        base.Update();
        if (Paused && Overlay == null) {
            foreach (TextMenu menu in Entities.OfType<TextMenu>().ToArray()) menu.Update();
        }
    }
}

/// <summary>The mountain's 3D renderer is not rebuilt: its camera calls do nothing.</summary>
public class MountainRenderer {
    public void SetFreeCam(bool value) { }

    public void Update(Scene scene) { }
}

public class Overworld : OverlayScene {
    public readonly MountainRenderer Mountain = new();
    public float inputEase;
}

public class AreaComplete : Scene { }

public class GameLoader : Scene { }

public static class HiresRenderer {
    public static bool DrawToBuffer;
    public static readonly VirtualRenderTarget Buffer = VirtualContent.CreateRenderTarget("hires-target", 1920, 1080);
}

public class Player : Entity {
    public const int StDash = 2, StPickup = 8, StStarFly = 19;

    public readonly StateMachine StateMachine = new();
    public Level level;
    public Vector2 Speed, DashDir, beforeDashSpeed;
    public float wallSpeedRetentionTimer, wallSpeedRetained, varJumpTimer, varJumpSpeed;
    public bool starFlyTransforming;

    public Player(Vector2 position) {
        Position = position;
        Add(StateMachine);
        StateMachine.SetCallbacks(StPickup, PickupCoroutine);
    }

    /// <summary>The hitbox is 8x11 pixels with Position at its bottom centre.</summary>
    public Vector2 TopLeft => Position + new Vector2(-4f, -11f);
    public Vector2 BottomRight => Position + new Vector2(4f, 0f);

    public override void Added(Scene scene) {
        base.Added(scene);
        level = scene as Level;
    }

    /// <summary>Holds the player still for a moment while picking up, then gives the old speed back.</summary>
    private IEnumerator PickupCoroutine() {
        Vector2 oldSpeed = Speed;
        Speed = Vector2.Zero;
        yield return 0.25f;
        Speed = oldSpeed;
    }
}
