/*
 * Shows a modal yes/no confirmation menu over the scene, fading in when added and fading out then
 * removing itself once either choice is made or menu-cancel is pressed. The menu is a separate
 * scene entity tied to this overlay's lifetime: it is added in Added, removed in Removed, and has
 * its alpha driven by the overlay's fade. Subscribers to OnConfirm run only for the yes choice.
 */
using System;
using System.Collections;
using Monocle;

namespace Celeste.Mod.InputDisplay.UI;

public class ConfirmationOverlay : Overlay {
    private readonly TextMenu menu;
    public event Action OnConfirm;

    public ConfirmationOverlay() {
        menu = new TextMenu();
        menu.Add(new TextMenu.Header(Dialog.Clean("FILE_DELETE_REALLY")));
        menu.Add(new TextMenu.Button(Dialog.Clean("FILE_DELETE_NO")) {
            ConfirmSfx = "event:/ui/main/button_back" }.Pressed(Cancel));
        menu.Add(new TextMenu.Button(Dialog.Clean("FILE_DELETE_YES")) {
            ConfirmSfx = "event:/ui/main/savefile_delete" }.Pressed(Confirm));
        menu.Depth = -1000001;
        // Index 0 is the header, so index 1 preselects the first button, the No choice.
        menu.Selection = 1;
    }

    public override void Removed(Scene scene) {
        base.Removed(scene);
        menu.RemoveSelf();
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        scene.Add(menu);
        Add(new Coroutine(EnterRoutine(), true));
    }

    public override void Update() {
        base.Update();
        menu.Alpha = Ease.CubeInOut(Fade);
        menu.Update();
        // Consuming the press keeps the same cancel input from also being handled elsewhere this
        // frame.
        if(!Input.MenuCancel.Pressed) return;
        Input.MenuCancel.ConsumePress();
        Audio.Play("event:/ui/main/button_back");
        Cancel();
    }

    public override void Render() {
        RenderFade();
    }

    private void Confirm() {
        // OnConfirm runs before the fade-out starts, while the overlay is still in the scene.
        OnConfirm?.Invoke();
        Add(new Coroutine(ExitRoutine(), true));
    }

    private void Cancel() {
        Add(new Coroutine(ExitRoutine(), true));
    }

    private IEnumerator EnterRoutine() {
        yield return FadeIn();
    }

    private IEnumerator ExitRoutine() {
        yield return FadeOut();
        RemoveSelf();
    }
}
