using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Celeste.Mod.InputDisplay.Config;
using Microsoft.Xna.Framework;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NodeDeserializers;
using VanillaInputAction = Celeste.Mod.InputDisplay.Config.Button.VanillaInputAction;

namespace Celeste.Mod.InputDisplay;

public class InputDisplayModuleSettings : EverestModuleSettings {
    public enum OpacityReductionTarget {
        None,
        Layout,
        Component,
    }

    private static string SettingsPath => Path.Combine(Everest.PathSettings, "modsettings-InputDisplay.celeste");

    /// <summary>
    /// BuiltIn is neither written nor read, so an exported built-in layout imports as an editable
    /// one.
    /// </summary>
    public static ISerializer Serializer { get; } = new SerializerBuilder()
        .WithTypeConverter(new ColorConverter())
        .WithAttributeOverride<Layout>(layout => layout.BuiltIn, new YamlIgnoreAttribute())
        .DisableAliases()
        .Build();

    /// <summary>
    /// Components are read as the class their Type key names. Unknown keys, including the
    /// get-only Type itself, are skipped, and every Button goes through FixUp. The discriminator
    /// keeps the node deserializers registered before it, so it has to come last.
    /// </summary>
    public static IDeserializer Deserializer { get; } = new DeserializerBuilder()
        .WithTypeConverter(new ColorConverter())
        .WithAttributeOverride<Layout>(layout => layout.BuiltIn, new YamlIgnoreAttribute())
        .IgnoreUnmatchedProperties()
        .WithNodeDeserializer(inner => new FixUpNodeDeserializer(inner), where => where.InsteadOf<ObjectNodeDeserializer>())
        .WithTypeDiscriminatingNodeDeserializer(options => options.AddKeyValueTypeDiscriminator<Layout.IComponent>("Type", new Dictionary<string, Type> {
            ["Button"] = typeof(Button),
            ["AnalogDisplay"] = typeof(AnalogDisplay),
            ["InputDirection"] = typeof(InputDirection),
            ["Speedometer"] = typeof(Speedometer),
        }))
        .Build();

    public bool Enabled { get; set; } = true;
    public float Scale { get; set; } = 1f;
    public float NormalOpacity { get; set; } = 1f;
    public float ReducedOpacity { get; set; } = 0.3f;
    public OpacityReductionTarget OpacityReduction { get; set; } = OpacityReductionTarget.None;
    public bool OnlyShowInGame { get; set; } = false;
    public bool HideWhilePaused { get; set; } = false;

    /// <summary>
    /// The built-in Default layout is always first, followed by the user's layouts.
    /// </summary>
    [YamlIgnore]
    public List<Layout> Layouts { get; private set; } = [CreateDefaultLayout()];

    /// <summary>
    /// The form of Layouts in the settings file: only the user's layouts are written, and reading
    /// them puts a fresh Default in front.
    /// </summary>
    [YamlMember(Alias = "Layouts")]
    public List<Layout> UserLayouts {
        get => Layouts.Where(layout => !layout.BuiltIn).ToList();
        set => Layouts = [CreateDefaultLayout(), ..(value ?? []).OfType<Layout>()];
    }

    public int LayoutIndex { get; set; } = 0;

    [YamlIgnore]
    public Layout CurrentLayout {
        get => Layouts[LayoutIndex];
        set => LayoutIndex = Layouts.IndexOf(value);
    }

    public bool LayoutGridSnapping { get; set; } = false;
    public int LayoutGridSize { get; set; } = 16;
    public bool LayoutShowGettingStarted { get; set; } = true;

    /// <summary>
    /// Arrows on the left and Grab, Demo, Jump and Dash on the right, at the bottom of the screen
    /// between the results screen's timer areas.
    /// </summary>
    private static Layout CreateDefaultLayout() {
        Button At(int x, int y, VanillaInputAction action) => Button.Default.Apply(b => {
            b.X = x;
            b.Y = y;
            b.VanillaAction = action;
        });

        return new Layout {
            Name = "Default",
            BuiltIn = true,
            Components = [
                At(530, 960, VanillaInputAction.Up),
                At(474, 1016, VanillaInputAction.Left),
                At(530, 1016, VanillaInputAction.Down),
                At(586, 1016, VanillaInputAction.Right),
                At(666, 960, VanillaInputAction.Climb),
                At(722, 960, VanillaInputAction.Demo),
                At(666, 1016, VanillaInputAction.Jump),
                At(722, 1016, VanillaInputAction.Dash),
            ],
        };
    }

    /// <summary>
    /// A missing or empty file gives the defaults; a file that does not parse gives the defaults
    /// and is logged.
    /// </summary>
    public static void Load() {
        InputDisplayModuleSettings settings = new();
        if (File.Exists(SettingsPath)) {
            try {
                using StreamReader reader = File.OpenText(SettingsPath);
                settings = Deserializer.Deserialize<InputDisplayModuleSettings>(reader) ?? new();
            } catch (Exception ex) {
                Logger.Error(InputDisplayModule.Tag, $"Failed to load settings from '{SettingsPath}', using the defaults");
                Logger.LogDetailed(ex);
                settings = new();
            }
        }

        settings.LayoutIndex = Math.Clamp(settings.LayoutIndex, 0, settings.Layouts.Count - 1);
        InputDisplayModule.Instance._Settings = settings;
    }

    public static void Save() {
        Directory.CreateDirectory(Everest.PathSettings);
        using StreamWriter writer = File.CreateText(SettingsPath);
        Serializer.Serialize(writer, InputDisplayModule.Settings, typeof(InputDisplayModuleSettings));
    }

    /// <summary>
    /// Writes a colour as "#RRGGBBAA" (the stored, premultiplied bytes); reads that or "#RRGGBB",
    /// with or without the '#'.
    /// </summary>
    private class ColorConverter : IYamlTypeConverter {
        public bool Accepts(Type type) => type == typeof(Color);

        public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer) {
            Scalar scalar = parser.Consume<Scalar>();
            string hex = scalar.Value.Trim().TrimStart('#');
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgba)) {
                throw new YamlException(scalar.Start, scalar.End, $"Invalid colour '{scalar.Value}', expected #RRGGBBAA");
            }

            if (hex.Length == 6) {
                rgba = rgba << 8 | 0xFF;
            }

            return new Color((int) (rgba >> 24), (int) (rgba >> 16 & 0xFF), (int) (rgba >> 8 & 0xFF), (int) (rgba & 0xFF));
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer) {
            Color color = (Color) value!;
            // Quoted, since a plain '#' would start a comment.
            emitter.Emit(new Scalar(null, null, $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}", ScalarStyle.DoubleQuoted, false, true));
        }
    }

    /// <summary>
    /// Moves the old settings of every Button read, wherever it is in the document, onto the new
    /// ones.
    /// </summary>
    private class FixUpNodeDeserializer(INodeDeserializer inner) : INodeDeserializer {
        public bool Deserialize(IParser reader, Type expectedType, Func<IParser, Type, object?> nestedObjectDeserializer, out object? value, ObjectDeserializer rootDeserializer) {
            if (!inner.Deserialize(reader, expectedType, nestedObjectDeserializer, out value, rootDeserializer)) {
                return false;
            }

            (value as Button)?.FixUp();
            return true;
        }
    }
}
