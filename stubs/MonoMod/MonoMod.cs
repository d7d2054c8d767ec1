// Stand-in for the runtime-patching library (MonoMod) the loader ships: the generated hook for
// Monocle.Engine.RenderCore that the stand-in engine calls through, an IL hook that edits a
// method's instructions through a Harmony transpiler, and the enum flag helper.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace On.Monocle {
    public static class Engine {
        public delegate void orig_RenderCore(global::Monocle.Engine self);
        public delegate void hook_RenderCore(orig_RenderCore orig, global::Monocle.Engine self);

        private static readonly List<hook_RenderCore> hooks = new();

        public static event hook_RenderCore RenderCore {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        /// <summary>Runs the hooks around the original: the last one added runs first.</summary>
        internal static void InvokeRenderCore(global::Monocle.Engine self, Action original) {
            orig_RenderCore chain = _ => original();
            foreach (hook_RenderCore hook in hooks.ToArray()) {
                orig_RenderCore inner = chain;
                chain = engine => hook(inner, engine);
            }
            chain(self);
        }
    }
}

namespace MonoMod.Utils {
    public static class Extensions {
        public static bool Has<T>(this T value, T flag) where T : struct, Enum => value.HasFlag(flag);
    }
}

namespace MonoMod.Cil {
    public enum MoveType { Before, After }

    /// <summary>The method's instructions while a manipulator edits them.</summary>
    public class ILContext {
        public delegate void Manipulator(ILContext il);

        internal readonly List<CodeInstruction> Instrs;

        internal ILContext(IEnumerable<CodeInstruction> instructions) => Instrs = instructions.ToList();
    }

    public class ILCursor {
        private readonly ILContext context;
        private int index;

        public ILCursor(ILContext context) => this.context = context;

        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates) {
            for (int i = index; i + predicates.Length <= context.Instrs.Count; i++) {
                if (predicates.Select((match, offset) => match(context.Instrs[i + offset])).All(matched => matched)) {
                    index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        private ILCursor Emit(OpCode opcode, object? operand = null) {
            context.Instrs.Insert(index++, new CodeInstruction(opcode, operand));
            return this;
        }

        public ILCursor EmitLdarg0() => Emit(OpCodes.Ldarg_0);

        public ILCursor EmitLdfld(FieldInfo field) => Emit(OpCodes.Ldfld, field);

        public ILCursor EmitCall(MethodInfo method) => Emit(OpCodes.Call, method);
    }

    public static class ILPatternMatchingExt {
        public static bool MatchCall<T>(this CodeInstruction instruction, string name) =>
            instruction.opcode == OpCodes.Call && instruction.operand is MethodBase method && method.DeclaringType == typeof(T) && method.Name == name;
    }
}

namespace MonoMod.RuntimeDetour {
    using MonoMod.Cil;

    /// <summary>Applies the manipulator to the method's IL at once, and takes the edit back on Dispose.</summary>
    public class ILHook : IDisposable {
        private static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();
        private readonly Harmony harmony = new("ILHook." + Guid.NewGuid());
        private readonly MethodBase method;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            this.method = method;
            manipulators[method] = manipulator;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
            var context = new ILContext(instructions);
            manipulators[original](context);
            return context.Instrs;
        }

        public void Dispose() {
            harmony.UnpatchAll(harmony.Id);
            manipulators.Remove(method);
        }
    }
}
