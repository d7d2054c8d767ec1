// Stand-in for the ImGui helper mod (Celeste.Mod.ImGuiHelper): it owns a real ImGui context at
// 1920x1080 and, each frame that has handlers, feeds the mouse and typed text to ImGui, runs every handler and
// puts the text ImGui drew that frame on the screen, with where it was drawn. It also adds the two ImGui calls the served
// ImGui.NET build lacks.
using System.Text;
using ImGuiNET;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.ImGuiHelper {
    public abstract class ImGuiHandler {
        public abstract void Render();
    }

    public static class ImGuiManager {
        public static readonly List<ImGuiHandler> Handlers = new();

        static ImGuiManager() {
            ImGui.CreateContext();
            ImGuiIOPtr io = ImGui.GetIO();
            unsafe {
                io.NativePtr->IniFilename = null;
            }
            io.DisplaySize = new System.Numerics.Vector2(1920f, 1080f);
            io.Fonts.AddFontDefault();
            io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
        }

        /// <summary>One ImGui frame; a handler that leaves a Begin without its End fails the frame.</summary>
        internal static void Render(List<string> screen) {
            if (Handlers.Count == 0) return;
            ImGuiIOPtr io = ImGui.GetIO();
            io.DeltaTime = Engine.RawDeltaTime;
            io.AddMousePosEvent(MInput.Mouse.Position.X, MInput.Mouse.Position.Y);
            io.AddMouseButtonEvent(0, MInput.Mouse.CheckLeftButton);
            TypeCharacters(io);
            ImGui.NewFrame();
            uint balance = ImGui.GetID("balance");
            foreach (ImGuiHandler handler in Handlers.ToArray()) handler.Render();
            if (ImGui.GetID("balance") != balance) throw new InvalidOperationException("An ImGui handler left a Begin without its End.");
            ImGui.Render();
            screen.AddRange(DrawnText());
        }

        /// <summary>The letters, digits and spaces pressed this frame, as typed text; Shift gives capitals.</summary>
        private static void TypeCharacters(ImGuiIOPtr io) {
            bool shift = MInput.Keyboard.Check(Keys.LeftShift) || MInput.Keyboard.Check(Keys.RightShift);
            foreach (Keys key in Enum.GetValues<Keys>().Where(MInput.Keyboard.Pressed)) {
                if (key is >= Keys.A and <= Keys.Z) io.AddInputCharacter((uint) ((shift ? 'A' : 'a') + (key - Keys.A)));
                else if (key is >= Keys.D0 and <= Keys.D9 or Keys.Space) io.AddInputCharacter((uint) key);
            }
        }

        /// <summary>
        /// The text of the frame, a line for each run of glyphs with the position it starts at, read
        /// from the draw lists back to front (ImGui's log would end at the first window's End).
        /// </summary>
        private static IEnumerable<string> DrawnText() {
            // ImGui.NET 1.89.1 reads a glyph two fields late (it takes the native bit field for three
            // fields), so its U0, V0, X0 and Y0 are the glyph's bottom-right corner: the corner
            // whose vertex is matched here, with the pen at that vertex less (X0, Y0).
            ImFontPtr font = ImGui.GetIO().Fonts.Fonts[0];
            var glyphs = new Dictionary<(float, float), (char Char, float X0, float Y0)>();
            for (char c = '!'; c <= '~'; c++) {
                ImFontGlyphPtr glyph = font.FindGlyph(c);
                glyphs.TryAdd((glyph.U0, glyph.V0), (c, glyph.X0, glyph.Y0));
            }
            float advance = ImGui.CalcTextSize(" ").X;
            ImDrawDataPtr data = ImGui.GetDrawData();
            for (int l = 0; l < data.CmdListsCount; l++) {
                ImDrawListPtr list = data.CmdListsRange[l];
                var run = new StringBuilder();
                System.Numerics.Vector2 start = default, pen = default;
                for (int v = 0; v < list.VtxBuffer.Size; v++) {
                    ImDrawVertPtr vertex = list.VtxBuffer[v];
                    if (!glyphs.TryGetValue((vertex.uv.X, vertex.uv.Y), out var glyph)) continue;
                    var next = new System.Numerics.Vector2(vertex.pos.X - glyph.X0, vertex.pos.Y - glyph.Y0);
                    int spaces = (int) MathF.Round((next.X - pen.X) / advance) - 1;
                    if (run.Length > 0 && (Math.Abs(next.Y - pen.Y) > 1f || spaces is < 0 or > 2)) {
                        yield return $"imgui {run} at ({start.X:0},{start.Y:0})";
                        run.Clear();
                    }
                    if (run.Length == 0) start = next;
                    else run.Append(' ', spaces);
                    run.Append(glyph.Char);
                    pen = next;
                }
                if (run.Length > 0) yield return $"imgui {run} at ({start.X:0},{start.Y:0})";
            }
        }
    }
}

namespace ImGuiNET {
    public static class ImGuiExtensions {
        extension(ImGui) {
            /// <summary>A label followed by a horizontal rule.</summary>
            public static void SeparatorText(string label) {
                ImGui.TextUnformatted(label);
                ImGui.Separator();
            }

            /// <summary>A modal popup without a close button.</summary>
            public static unsafe bool BeginPopupModal(string name, ImGuiWindowFlags flags) {
                fixed (byte* native = Encoding.UTF8.GetBytes(name + "\0")) {
                    return ImGuiNative.igBeginPopupModal(native, null, flags) != 0;
                }
            }
        }
    }
}
