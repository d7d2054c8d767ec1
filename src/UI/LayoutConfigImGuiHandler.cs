/*
 * Draws the layout editor's ImGui windows every frame: an optional getting-started guide, a
 * "Configure Layout" window for naming, saving or discarding, grid preferences and adding
 * components, and an edit window for the overlay's active component. It reads and changes the
 * overlay's Layout, ActiveComponent and CopiedSettings directly, with a component's index in
 * Layout.Components shown as its depth. Saving, discarding and removing a component end any
 * windows or popups already begun and return early, so nothing else is drawn for that frame.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Celeste.Mod.ImGuiHelper;
using Celeste.Mod.InputDisplay.Config;
using ImGuiNET;

namespace Celeste.Mod.InputDisplay.UI;

public class LayoutConfigImGuiHandler : ImGuiHandler {
    /// <summary>
    /// The overlay whose layout, active component and copied settings this handler edits.
    /// </summary>
    private LayoutConfigOverlay config;
    public const int MoveSpeed = 3;
    public const int ResizeSpeed = 2;
    public const float ScaleSpeed = 0.1f;

    public LayoutConfigImGuiHandler(LayoutConfigOverlay overlay) {
        config = overlay;
    }

    public override void Render() {
        // Copied into a local because ImGui.Begin takes it by ref and clears it when the guide's
        // close box is clicked; the value is written back to the settings after the guide is
        // drawn.
        var showGettingStarted = InputDisplayModule.Settings.LayoutShowGettingStarted;
        ImGui.SetNextWindowPos(new Vector2(660, 360), ImGuiCond.Appearing);
        ImGui.SetNextWindowSize(new Vector2(600, 360), ImGuiCond.Appearing);
        // Taken before Begin can change showGettingStarted, so End below runs exactly when Begin
        // was called.
        bool showGuide = showGettingStarted;
        if(showGuide && ImGui.Begin("Getting Started", ref showGettingStarted))
        {
            ImGui.TextWrapped("Welcome to the Input Display layout editor!");
            ImGui.Separator();
            ImGui.TextWrapped("Here you can edit your layout by customizing it with near endless options.");
            ImGui.TextWrapped(
                "In the 'Configure Layout' window you can change general settings about the layout as well as saving / discarding any changes you've made.");
            ImGui.TextWrapped(
                "Additionally, you can add new components (the things which make up a layout) from there.");
            ImGui.Spacing();
            ImGui.TextWrapped("You can move and resize them around, to place them in the location you want.");
            ImGui.TextWrapped(
                "To edit the settings of one, you just need to click on it and a settings window should appear (don't get scared by the amount of options!).");
            ImGui.TextWrapped(
                "Simply try changing some settings and see how the component changes.");
            ImGui.TextWrapped(
                "This editor is interactive, which means you can press all kinds of input on your keyboard / controller without worrying about accidentally doing something you didn't want.");
            ImGui.Spacing();
            ImGui.TextWrapped(
                "To ease with editing, you can drag to select multiple components and move them around, copy-paste with Ctrl+C and Ctrl+V, remove them with Delete and hide the background with TAB.");
            ImGui.TextWrapped("Just make sure you don't have any window focused while doing that.");
            ImGui.Spacing();
            ImGui.TextWrapped("And one final tip: If you CTRL+Click onto a setting, you can enter an exact value directly.");
            ImGui.Spacing();
            ImGui.TextWrapped("Have fun experimenting and creating the layout you want!");
            ImGui.Spacing();
            if (ImGui.Button("Close Guide"))
            {
                showGettingStarted = false;
            }
        }
        // End matches Begin whatever it returned, so a collapsed guide is ended too.
        if(showGuide) ImGui.End();

        // Either the close box or the "Close Guide" button turns the guide off in the settings.
        InputDisplayModule.Settings.LayoutShowGettingStarted = showGettingStarted;

        
        ImGui.SetNextWindowPos(new Vector2(60, 30), ImGuiCond.Appearing);
        ImGui.SetNextWindowSize(new Vector2(350, 350), ImGuiCond.Appearing);
        ImGui.Begin("Configure Layout", ImGuiWindowFlags.MenuBar);

        ImGui.SeparatorText("General");
        var name = config.Layout.Name;
        // 65535 is the largest name length the text buffer accepts.
        ImGui.InputText("Name", ref name, 65535);
        config.Layout.Name = name;

        ImGui.Spacing();

        if (ImGui.Button("Save Layout Changes")) {
            config.Confirm();
            // Returns right after Confirm/Cancel, closing what was begun, so the rest of this
            // frame's UI is skipped once the editor is left.
            ImGui.End();
            return;
        } 
        ImGui.SameLine();
        if (ImGui.Button("Discard Layout Changes")) {
            // Text after "##" is hidden and only forms the ID, so the discard, remove and paste
            // popups can share a title but stay separate.
            ImGui.OpenPopup("Are you sure?##Discard");
        }
        // BeginPopupModal returns true only while the popup is open, so EndPopup is called only
        // inside this block.
        if (ImGui.BeginPopupModal("Are you sure?##Discard", ImGuiWindowFlags.AlwaysAutoResize)) {
            ImGui.Text("Are you sure you want to discard your changes?");
            ImGui.Spacing();
            // Cancel discards the changes and leaves the editor, so the popup and window are ended
            // before returning.
            if (ImGui.Button("Yes")) {
                config.Cancel();
                ImGui.CloseCurrentPopup();
                ImGui.EndPopup();
                ImGui.End();
                return;
            }
            ImGui.SameLine();
            if (ImGui.Button("No")) {
                ImGui.CloseCurrentPopup();
            }
            ImGui.EndPopup();
        }

        // The guide reads this setting at the top of Render, so it reappears on the next frame.
        if (ImGui.Button("Show 'Getting Started' Guide")) {
            InputDisplayModule.Settings.LayoutShowGettingStarted = true;
        }
        
        ImGui.SeparatorText("Editing Preferences");
        var gridSnapping = InputDisplayModule.Settings.LayoutGridSnapping;
        var gridSize = InputDisplayModule.Settings.LayoutGridSize;
        ImGui.Checkbox("Grid Snapping", ref gridSnapping);
        ImGui.InputInt("Grid Size", ref gridSize);
        InputDisplayModule.Settings.LayoutGridSnapping = gridSnapping;
        // Keeps the grid size between 1 and 1920; typing 0 stores 1 and 5000 stores 1920.
        InputDisplayModule.Settings.LayoutGridSize = Math.Clamp(gridSize, 1, 1920);
        
        ImGui.SeparatorText("Components");

        if (ImGui.Button("Add Button")) {
            // New components are appended, so they get the highest depth.
            config.Layout.Components.Add(Button.Default);
        }
        
        if (ImGui.Button("Add Analog Display")) {
            config.Layout.Components.Add(AnalogDisplay.Default);
        }
        
        if (ImGui.Button("Add Input Direction")) {
            config.Layout.Components.Add(InputDirection.Default);
        }
        
        if (ImGui.Button("Add Speedometer")) {
            config.Layout.Components.Add(Speedometer.Default);
        }

        ImGui.End();
        
        // The edit window exists only while a component is active; closing it clears
        // ActiveComponent below.
        if (config.ActiveComponent != null) {
            // depth is the list index used by the reorder, paste and depth-label code below.
            var depth = config.Layout.Components.IndexOf(config.ActiveComponent);
            var opened = true;
            
            ImGui.SetNextWindowPos(new Vector2(60, 400), ImGuiCond.Appearing);
            ImGui.SetNextWindowSize(new Vector2(750, 650), ImGuiCond.Appearing);
            // "###" makes the ID ignore the preceding name, so the window keeps its position and
            // size when a different component becomes active.
            ImGui.Begin("Edit " + config.ActiveComponent.Name + "###EditComponent", ref opened);
            
            if(ImGui.Button("Remove " + config.ActiveComponent.Name)) {
                ImGui.OpenPopup("Are you sure?##Remove");
            }
            
            ImGui.SameLine(0.0f, ImGui.GetStyle().ItemInnerSpacing.X * 5F);
            if (ImGui.Button("Copy Settings")) {
                // The active component itself is stored under its Type, replacing any earlier copy
                // of that type.
                config.CopiedSettings[config.ActiveComponent.Type] = config.ActiveComponent;
            }
            // Pasting is enabled only if settings were copied from a component of the same Type.
            ImGui.SameLine(); ImGui.BeginDisabled(!config.CopiedSettings.ContainsKey(config.ActiveComponent.Type));
            if(ImGui.Button("Paste Settings")) {
                ImGui.OpenPopup("Are you sure?##Paste");
            } ImGui.EndDisabled();
            ImGui.SameLine(0.0f, ImGui.GetStyle().ItemInnerSpacing.X * 5F);
            // Disabled at the last index, which is already the front.
            ImGui.BeginDisabled(depth >= config.Layout.Components.Count - 1);
            if (ImGui.Button("Move to Foreground")) {
                // Remove then append moves it to the end; with [A, B, C] and A active the list
                // becomes [B, C, A].
                config.Layout.Components.RemoveAt(depth);
                config.Layout.Components.Add(config.ActiveComponent);
            } ImGui.EndDisabled();
            ImGui.SameLine(); ImGui.BeginDisabled(depth <= 0);
            if (ImGui.Button("Move to Background")) {
                // Remove then insert at 0 moves it to the start; with [A, B, C] and C active the
                // list becomes [C, A, B].
                config.Layout.Components.RemoveAt(depth);
                config.Layout.Components.Insert(0, config.ActiveComponent);
            } ImGui.EndDisabled();
            ImGui.SameLine(0.0f, ImGui.GetStyle().ItemInnerSpacing.X * 3F);
            ImGui.BeginDisabled(depth >= config.Layout.Components.Count - 1);
            // Swaps with the next entry; with [A, B, C] and B active (depth 1) the list becomes
            // [A, C, B].
            if (ImGui.Button("+")) {
                config.Layout.Components[depth] = config.Layout.Components[depth + 1];
                config.Layout.Components[depth + 1] = config.ActiveComponent;
            } ImGui.EndDisabled();
            ImGui.SameLine(); ImGui.BeginDisabled(depth <= 0);
            if (ImGui.Button("-")) {
                // Swaps with the previous entry; with [A, B, C] and B active the list becomes [B,
                // A, C].
                config.Layout.Components[depth] = config.Layout.Components[depth - 1];
                config.Layout.Components[depth - 1] = config.ActiveComponent;
            } ImGui.EndDisabled();
            ImGui.SameLine(0.0f, ImGui.GetStyle().ItemInnerSpacing.X * 3F);
            // Shown one-based, so index 0 of 3 reads "Depth: 1 / 3".
            ImGui.Text($"Depth: {depth + 1} / {config.Layout.Components.Count}");

            // Draws the active component's own settings inside this edit window.
            config.ActiveComponent.Configure();


            if (ImGui.BeginPopupModal("Are you sure?##Remove", ImGuiWindowFlags.AlwaysAutoResize)) {
                ImGui.Text("Are you sure you want to remove this component?");
                ImGui.Spacing();
                if (ImGui.Button("Yes")) {
                    // Clearing ActiveComponent stops the edit window from being drawn from the
                    // next frame on.
                    config.Layout.Components.Remove(config.ActiveComponent);
                    config.ActiveComponent = null;
                    // The popup and window must be closed before returning, otherwise ImGui's
                    // begin/end stack is left unbalanced and the popup stays open.
                    ImGui.CloseCurrentPopup();
                    ImGui.EndPopup();
                    ImGui.End();
                    return;
                }
                ImGui.SameLine();
                if (ImGui.Button("No")) {
                    ImGui.CloseCurrentPopup();
                }
                ImGui.EndPopup();
            }
            
            if (ImGui.BeginPopupModal("Are you sure?##Paste", ImGuiWindowFlags.AlwaysAutoResize)) {
                ImGui.Text("Are you sure you want to paste the settings onto this component? ");
                ImGui.Spacing();
                if (ImGui.Button("Yes")) {
                    // ApplySettings returns the component to keep, which replaces both the active
                    // reference and the list entry at the same depth, so its position is
                    // unchanged.
                    config.ActiveComponent = config.ActiveComponent.ApplySettings(config.CopiedSettings[config.ActiveComponent.Type]);
                    config.Layout.Components[depth] = config.ActiveComponent;
                    ImGui.CloseCurrentPopup();
                }
                ImGui.SameLine();
                if (ImGui.Button("No")) {
                    ImGui.CloseCurrentPopup();
                }
                ImGui.EndPopup();
            }
            
            ImGui.End();
            
            // opened is cleared by the window's close box; clearing ActiveComponent hides the
            // window from the next frame.
            if (!opened) {
                config.ActiveComponent = null;
            }
        }
    }

}
