/*
 * ImGui widget helpers: a drag control that edits a fraction as a percentage, and texture-path
 * inputs pairing a native PNG file picker, opened in the game directory, with an editable path
 * field. One variant adds a rotation slider. The texture helpers return whether the path changed
 * by picker or by typing.
 */
using ImGuiNET;
using Monocle;
using NativeFileDialogSharp;

namespace Celeste.Mod.InputDisplay.Util;

public static class ImGuiUtil {

    public static void DragFloatPercent(string label, ref float v, float v_speed, float v_min, float v_max, string format, ImGuiSliderFlags flags) {
        // v is stored as a fraction but edited as a percent; value, speed and limits are all
        // scaled by 100, so 0.25 shows as 25 and dragging to 40 stores 0.4.
        var floatValue = v * 100;
        ImGui.DragFloat(label, ref floatValue, v_speed * 100, v_min * 100, v_max * 100, format, flags);
        v = floatValue / 100;
    }
    
    public static bool InputTexture(string label, ref string path, string hint = null) {
        var width = ImGui.CalcItemWidth();
        var changed = false;
        // Appending the label makes each button's ID unique, so several pickers in one window
        // don't clash.
        if(ImGui.Button("Select File##" + label)) {
            var result = NativeFileDialogSharp.Dialog.FileOpen("png", Everest.PathGame);
            // A cancelled dialog is neither an error nor OK, leaving the path untouched.
            if(result.IsError) {
                Logger.Error(InputDisplayModule.Tag, $"Failed to open file-picker: {result.ErrorMessage}");
            } else if(result.IsOk) {
                path = result.Path;
                changed = true;
            }
        }
        // Narrows the text field so it fits on the button's line, taking off the button's text
        // width and the spacing.
        ImGui.PushItemWidth(width - ImGui.CalcTextSize("Select File").X - ImGui.GetStyle().ItemInnerSpacing.X * 2f - ImGui.GetStyle().ItemInnerSpacing.X * 2f);
        ImGui.SameLine();
        // True if either the picker or typing in the field changed the path.
        changed |= hint == null ? ImGui.InputText(label, ref path, 65535) : ImGui.InputTextWithHint(label, hint, ref path, 65535);
        ImGui.PopItemWidth();
        return changed;
    }
    
    public static bool InputRotatableTexture(string label, ref string path, ref float rotation, string hint = null) {
        var width = ImGui.CalcItemWidth();
        var changed = false;
        if(ImGui.Button("Select File##" + label)) {
            var result = NativeFileDialogSharp.Dialog.FileOpen("png", Everest.PathGame);
            if(result.IsError) {
                Logger.Error(InputDisplayModule.Tag, $"Failed to open file-picker: {result.ErrorMessage}");
            } else if(result.IsOk) {
                path = result.Path;
                changed = true;
            }
        }
        // Rotation is kept in radians but edited in clamped degrees from 0 to 360; π/2 shows as 90
        // and is turned back into radians afterwards. Moving this slider doesn't set the returned
        // flag.
        rotation = rotation * Calc.RAD2DEG;
        ImGui.PushItemWidth(150);
        ImGui.SameLine();
        ImGui.SliderFloat("##Rotation" + label, ref rotation, 0, 360, "Rotation: %.0f°", ImGuiSliderFlags.AlwaysClamp);
        ImGui.PopItemWidth();
        rotation = rotation * Calc.DEG2RAD;
        // The slider's fixed 150 width and its extra spacing are also taken off the path field's
        // width.
        ImGui.PushItemWidth(width - ImGui.CalcTextSize("Select File").X - ImGui.GetStyle().ItemInnerSpacing.X * 2f - 150 - ImGui.GetStyle().ItemInnerSpacing.X * 4f);
        ImGui.SameLine();
        changed |= hint == null ? ImGui.InputText(label, ref path, 65535) : ImGui.InputTextWithHint(label, hint, ref path, 65535);
        ImGui.PopItemWidth();
        return changed;
    }
}
