/*
 * Builds the mod's options menu, binding each row through reflection to the settings property that
 * shares its dialog key, after checking that property's type. Every change writes the property and
 * then calls OnStateChanged. OnStateChanged walks all registered entries to reapply their enable
 * conditions, rebuild their option lists and refresh their descriptions, so one setting can enable
 * or relabel another. The layout buttons add, import, export, clone, delete and edit entries in
 * Settings.Layouts and move LayoutIndex to match. AllEntries is shared static state: it is cleared
 * on each CreateMenu and filled by AddAll in menu order.
 */
using Celeste.Mod.InputDisplay.Config;
using Celeste.Mod.InputDisplay.UI;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace Celeste.Mod.InputDisplay;

public static class InputDisplayModuleMenu {
    /// <summary>
    /// Holds the entries of the menu built most recently; OnStateChanged walks only these.
    /// </summary>
    private static readonly List<MenuEntry> AllEntries = new();

    private static InputDisplayModuleSettings Settings => InputDisplayModule.Settings;

    private static void OnStateChanged() {
        foreach (MenuEntry entry in AllEntries) {
            // An entry is disabled as soon as any of its conditions returns false; an entry with
            // no conditions stays enabled.
            entry.Item.Disabled = entry.EnableConditions.Count > 0 && entry.EnableConditions.Any(cond => !cond());
            entry.OnRegenerate?.Invoke();
            entry.UpdateDescription();
        }
    }

    public static void CreateMenu(TextMenu menu) {
        // Clearing first keeps the entries of an earlier menu from being updated along with the
        // new one.
        AllEntries.Clear();

        menu.AddAll([
            CreateOnOff("Enabled"),
            CreateFloatSlider("Scale", 0.1f, 3f, 0.1f, scale => $"{scale:F1}x"),
            CreateFloatSlider("NormalOpacity", 0.01f, 1f, 0.01f, opacity => $"{opacity * 100f:F0}%"),
            CreateFloatSlider("ReducedOpacity", 0.01f, 1f, 0.01f, opacity => $"{opacity * 100f:F0}%"),
            CreateSlider("OpacityReduction", [InputDisplayModuleSettings.OpacityReductionTarget.None, InputDisplayModuleSettings.OpacityReductionTarget.Layout, InputDisplayModuleSettings.OpacityReductionTarget.Component])
                .WithDescription(GetDialog("OpacityReduction_DESC")),
            CreateOnOff("OnlyShowInGame"),
            CreateOnOff("HideWhilePaused"),
            CreateOption<Layout>("CurrentLayout", () => Settings.Layouts.ToArray(), layout => layout.BuiltIn ? layout.Name + " (" + GetDialog("LAYOUT_BUILTIN") + ")" : layout.Name)
                .WithDynamicDescription(() => Settings.CurrentLayout.BuiltIn ? GetDialog("READONLY_LAYOUT_DESC") : string.Empty),
            CreateButton("AddLayout", () => {
                Settings.Layouts.Add(new Layout());
                // The new layout is last in the list, so this index makes it the current one.
                Settings.LayoutIndex = Settings.Layouts.Count - 1;
            }),
            CreateButton("ImportLayout", () => {
                NativeFileDialogSharp.DialogResult result = NativeFileDialogSharp.Dialog.FileOpen("yaml", Everest.PathGame);
                if (result.IsError) {
                    Logger.Error(InputDisplayModule.Tag, "Failed to open file-picker: " + result.ErrorMessage);
                    return;
                }
                // A cancelled picker, or a path that no longer exists, ends the import without any
                // message.
                if (!result.IsOk || !File.Exists(result.Path)) {
                    return;
                }

                try {
                    using FileStream fs = File.OpenRead(result.Path);
                    using StreamReader reader = new(fs);
                    // A file that fails to parse or holds no layout is logged and skipped, leaving
                    // the layout list and the selection unchanged.
                    Layout layout = InputDisplayModuleSettings.Deserializer.Deserialize<Layout>(reader)
                        ?? throw new InvalidDataException("The file holds no layout.");
                    Settings.Layouts.Add(layout);
                    Settings.LayoutIndex = Settings.Layouts.Count - 1;
                } catch (Exception ex) {
                    Logger.Error(InputDisplayModule.Tag, $"Failed to import layout '{result.Path}'");
                    Logger.LogDetailed(ex);
                }
            }),
            CreateButton("ExportLayout", () => {
                NativeFileDialogSharp.DialogResult result = NativeFileDialogSharp.Dialog.FileSave("yaml", Everest.PathGame);
                if (result.IsError) {
                    Logger.Error(InputDisplayModule.Tag, "Failed to open file-saver: " + result.ErrorMessage);
                    return;
                }
                if (!result.IsOk) {
                    return;
                }

                string path = result.Path;
                // Any other extension is kept and .yaml is appended, so "layout.yml" is saved as
                // "layout.yml.yaml".
                if (Path.GetExtension(path) != ".yaml") {
                    path += ".yaml";
                }

                try {
                    // Creating the folder first lets the file be saved into a directory that does
                    // not exist yet; failures from here on are logged, not thrown.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using FileStream fs = File.Create(path);
                    using StreamWriter writer = new(fs);
                    InputDisplayModuleSettings.Serializer.Serialize(writer, Settings.CurrentLayout, typeof(Layout));
                } catch (Exception ex) {
                    Logger.Error(InputDisplayModule.Tag, $"Failed to export layout '{path}'");
                    Logger.LogDetailed(ex);
                }
            }),
            CreateButton("CloneLayout", () => {
                // The copy is appended and selected, so later edits change the copy and not the
                // layout it came from.
                Layout clone = Settings.CurrentLayout.Clone(false);
                clone.Name = "Copy of " + clone.Name;
                Settings.Layouts.Add(clone);
                Settings.LayoutIndex = Settings.Layouts.Count - 1;
            }),
            CreateButton("DeleteLayout", () => {
                ConfirmationOverlay overlay = new();
                // The removal runs only on confirmation, after the button's own OnStateChanged
                // call has already run, so the menu is refreshed again here.
                overlay.OnConfirm += () => {
                    Audio.Play("event:/ui/main/savefile_delete");
                    Settings.Layouts.RemoveAt(Settings.LayoutIndex);
                    // The selection moves to the layout just before the removed one, e.g. deleting
                    // index 3 selects index 2.
                    Settings.LayoutIndex--;
                    OnStateChanged();
                };
                Engine.Scene.Add(overlay);
            }, "event:/ui/main/message_confirm")
                .WithCondition(() => !Settings.CurrentLayout.BuiltIn),
            CreateButton("EditLayout", () => {
                LayoutConfigOverlay overlay = new(Settings.CurrentLayout);
                // Edits happen inside the overlay after the press returns, so the menu refreshes
                // again when the overlay closes.
                overlay.OnExit += OnStateChanged;
                Engine.Scene.Add(overlay);
            }, "event:/ui/main/savefile_rename_start").WithCondition(() => !Settings.CurrentLayout.BuiltIn)
        ]);

        // Runs once after all entries exist, so the initial enable states, option lists and
        // descriptions match the loaded settings.
        OnStateChanged();
    }

    private static MenuEntry CreateOnOff(string settingName) {
        // The property is looked up by the same name used for the dialog key, so each setting name
        // must match a property of the settings class.
        PropertyInfo prop = typeof(InputDisplayModuleSettings).GetProperty(settingName)!;

        if (prop.PropertyType != typeof(bool)) {
            throw new ArgumentException($"The setting {settingName} is not of type bool");
        }

        // The toggle starts from the current value, and each flip writes the value back and
        // refreshes every entry.
        return new TextMenu.OnOff(GetDialog(settingName), (bool) prop.GetValue(Settings)!)
            .Change(b => {
                prop.SetValue(Settings, b);
                OnStateChanged();
            });
    }

    private static MenuEntry CreateSlider<T>(string settingName, T[] options, Func<T, string>? toString = null) {
        PropertyInfo prop = typeof(InputDisplayModuleSettings).GetProperty(settingName)!;

        if (prop.PropertyType != typeof(T)) {
            throw new ArgumentException($"The setting {settingName} is not of type T");
        }

        // Without a formatter, each label comes from the dialog key settingName_option with any
        // '-' replaced by 'N', e.g. OpacityReduction_Layout; the starting index is that of the
        // option equal to the current value.
        return new TextMenu.Slider(GetDialog(settingName), i => toString != null ? toString(options[i]) : GetDialog($"{settingName}_" + options[i].ToString()!.Replace('-', 'N')), 0, options.Length - 1, Array.FindIndex(options, x => Equals(x, prop.GetValue(Settings))))
            .Change(i => {
                prop.SetValue(Settings, options[i]);
                OnStateChanged();
            });
    }

    private static MenuEntry CreateFloatSlider(string settingName, float min, float max, float step, Func<float, string>? toString = null) {
        PropertyInfo prop = typeof(InputDisplayModuleSettings).GetProperty(settingName)!;

        if (prop.PropertyType != typeof(float)) {
            throw new ArgumentException($"The setting {settingName} is not of type float");
        }

        // The current value is passed as the starting value, and FloatSlider clamps it into
        // min..max.
        return new FloatSlider(GetDialog(settingName), min, max, step, (float) prop.GetValue(Settings)!, toString)
            .Change(value => {
                prop.SetValue(Settings, value);
                OnStateChanged();
            });
    }

    private static MenuEntry CreateOption<T>(string settingName, Func<T[]> optionsProvider, Func<T, string>? toString = null) {
        PropertyInfo prop = typeof(InputDisplayModuleSettings).GetProperty(settingName)!;

        if (prop.PropertyType != typeof(T)) {
            throw new ArgumentException($"The setting {settingName} is not of type T");
        }

        TextMenu.Option<int> option = new TextMenu.Option<int>(GetDialog(settingName))
            .Change(i => {
                // The provider is read again on each change and indexed by the row's position, so
                // its list must match the one Regenerate built last.
                T[] options = optionsProvider();
                prop.SetValue(Settings, options[i]);
                OnStateChanged();
            });

        // Rebuilds the choices from the provider's current output, which lets the layout list
        // follow adds and deletes; the choice equal to the current setting is marked selected.
        void Regenerate() {
            T[] options = optionsProvider();
            object? value = prop.GetValue(Settings);
            // Both indices are reset before the list is cleared, so they never point past the end
            // of the new, possibly shorter list.
            option.PreviousIndex = option.Index = 0;
            option.Values.Clear();

            for (int i = 0; i < options.Length; i++) {
                string key = toString != null ? toString(options[i]) : GetDialog($"{settingName}_{options[i]}");
                option.Add(key, i, options[i]!.Equals(value));
            }
        }

        Regenerate();

        return new MenuEntry {
            Item = option,
            DescriptionProvider = null,
            OnRegenerate = Regenerate
        };
    }

    /// <summary>
    /// The button's confirm sound is replaced only when one is given; every press runs the action
    /// and then refreshes all entries.
    /// </summary>
    private static MenuEntry CreateButton(string dialogKey, Action onPress, string? confirmSfx = null) {
        return new TextMenu.Button(GetDialog(dialogKey))
            .Apply(button => {
                if (confirmSfx != null) {
                    button.ConfirmSfx = confirmSfx;
                }
            })
            .Pressed(() => {
                onPress();
                OnStateChanged();
            });
    }

    private static void AddAll(this TextMenu menu, IEnumerable<MenuEntry> entries) {
        foreach (MenuEntry entry in entries) {
            AllEntries.Add(entry);
            menu.Add(entry.Item);

            // Only entries with a description get a sub-header placed right below their item, with
            // its text and color taken from the provider.
            if (entry.DescriptionProvider != null) {
                (string description, Color color) = entry.DescriptionProvider();
                entry.DescriptionItem = new TextMenuExt.EaseInSubHeaderExt(description, false, menu) {
                    TextColor = color,
                    HeightExtra = 0f,
                };
                menu.Add(entry.DescriptionItem);

                // Entering and leaving the item are forwarded to the entry's own handlers.
                entry.Item.OnEnter += entry.OnEnter;
                entry.Item.OnLeave += entry.OnExit;

                entry.UpdateDescription();
            }
        }
    }

    private static int[] CreateIntRange(int min, int max, int step = 1) {
        // Counts min and then each further step up to max, e.g. 0 to 10 by 5 gives three values:
        // 0, 5 and 10.
        int count = (int) Math.Ceiling((float) (max - min) / step) + 1;
        int[] result = new int[count];

        for (int i = 0, current = min; i < count; i++, current += step) {
            result[i] = current;
        }

        return result;
    }

    /// <summary>
    /// Every key gets a prefix, so "Scale" is looked up as INPUT_DISPLAY_Scale.
    /// </summary>
    private static string GetDialog(this string dialogKey) => Dialog.Clean("INPUT_DISPLAY_" + dialogKey);
}
