// Stand-in for the framework's graphics (Microsoft.Xna.Framework.Graphics): a recorder. Nothing is
// rasterised; each draw becomes one line of the frame's screen (GraphicsDevice.Screen), naming what
// was drawn, where, at what scale and colour, and through which effect with its parameter values.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SDL2;

namespace Microsoft.Xna.Framework.Graphics;

public enum SpriteSortMode { Deferred }

public enum SpriteEffects { None }

public enum PrimitiveType { TriangleList }

public sealed class BlendState {
    public static readonly BlendState AlphaBlend = new();
}

public sealed class SamplerState {
    public static readonly SamplerState LinearClamp = new();
}

public sealed class DepthStencilState {
    public static readonly DepthStencilState Default = new();
}

public sealed class RasterizerState {
    public static readonly RasterizerState CullNone = new();
}

public class Texture2D {
    public readonly string Name;
    public readonly int Width, Height;

    public Texture2D(string name, int width, int height) {
        Name = name;
        Width = width;
        Height = height;
    }
}

public class RenderTarget2D : Texture2D {
    public RenderTarget2D(string name, int width, int height) : base(name, width, height) { }
}

public interface IVertexType { }

public struct VertexPositionTexture : IVertexType {
    public Vector3 Position;
    public Vector2 TextureCoordinate;

    public VertexPositionTexture(Vector3 position, Vector2 textureCoordinate) {
        Position = position;
        TextureCoordinate = textureCoordinate;
    }

    public override string ToString() => Position.ToString();
}

public struct VertexPositionColor : IVertexType {
    public Vector3 Position;
    public Color Color;

    public VertexPositionColor(Vector3 position, Color color) {
        Position = position;
        Color = color;
    }

    public override string ToString() => Position + " " + Color;
}

public sealed class EffectParameter {
    private object? value;

    public void SetValue(Matrix matrix) => value = matrix;
    public void SetValue(Vector2 vector) => value = vector;
    public void SetValue(Vector4 vector) => value = vector;
    public void SetValue(float number) => value = number;
    public void SetValue(int number) => value = number;
    public void SetValue(float[] numbers) => value = numbers.ToArray();

    public override string ToString() => value switch {
        float f => Format.F(f),
        float[] a => "[" + string.Join(",", a.Select(Format.F)) + "]",
        _ => value?.ToString() ?? "unset",
    };
}

public sealed class EffectParameterCollection {
    internal readonly SortedDictionary<string, EffectParameter> All = new(StringComparer.Ordinal);

    /// <summary>
    /// Any name gives a parameter, made on first use, whereas FNA returns null for a name the
    /// effect does not declare.
    /// </summary>
    public EffectParameter this[string name] => All.TryGetValue(name, out var p) ? p : All[name] = new EffectParameter();
}

public sealed class EffectPass {
    private readonly Effect effect;

    internal EffectPass(Effect effect) => this.effect = effect;

    /// <summary>
    /// Apply only marks the effect as the device's current one, which the next indexed-primitive
    /// draw names; FNA applies the shader and its parameters to the device here.
    /// </summary>
    public void Apply() => effect.Device.CurrentEffect = effect;
}

public sealed class EffectTechnique {
    public readonly List<EffectPass> Passes;

    internal EffectTechnique(Effect effect) => Passes = [new EffectPass(effect)];
}

/// <summary>
/// Takes any bytes as its code: its parameters are whatever the caller sets. Its name is the asset
/// the bytes were read from, when the content loader handed them out.
/// </summary>
public class Effect {
    internal static readonly ConditionalWeakTable<byte[], string> SourceNames = new();

    internal readonly GraphicsDevice Device;
    public readonly string Name;
    public EffectParameterCollection Parameters { get; } = new();
    public EffectTechnique CurrentTechnique { get; }

    public Effect(GraphicsDevice graphicsDevice, byte[] effectCode) {
        Device = graphicsDevice;
        Name = SourceNames.TryGetValue(effectCode, out var name) ? name : "effect";
        CurrentTechnique = new EffectTechnique(this);
    }

    public override string ToString() =>
        Name + "{" + string.Join(" ", Parameters.All.Select(p => p.Key + "=" + p.Value)) + "}";
}

public sealed class TextureCollection {
    private readonly SortedDictionary<int, Texture2D> slots = new();

    public Texture2D this[int index] {
        set => slots[index] = value;
    }

    public override string ToString() => string.Join(" ", slots.Select(slot => $"{slot.Key}={slot.Value.Name}"));
}

public class GraphicsDevice {
    /// <summary>The lines drawn since the frame began.</summary>
    public readonly List<string> Screen = new();

    public readonly TextureCollection Textures = new();
    public RasterizerState RasterizerState = RasterizerState.CullNone;
    public BlendState BlendState = BlendState.AlphaBlend;
    internal Effect? CurrentEffect;
    internal RenderTarget2D? RenderTarget;

    public void SetRenderTarget(RenderTarget2D? target) {
        RenderTarget = target;
        Screen.Add("target " + (target?.Name ?? "screen"));
    }

    public void Clear(Color color) => Screen.Add("clear " + color);

    public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices,
        int[] indexData, int indexOffset, int primitiveCount) where T : struct, IVertexType {
        // The primitive type, the index array and the index offset are ignored: the line lists
        // vertices in buffer order from vertexOffset, where FNA draws the triangles through the
        // indices.
        IEnumerable<T> vertices = vertexData.Skip(vertexOffset).Take(numVertices);
        Screen.Add($"{CurrentEffect?.ToString() ?? "no effect"} textures {Textures} triangles {primitiveCount} at {string.Join(" ", vertices)}"
            + (RenderTarget != null ? " on " + RenderTarget.Name : ""));
    }
}

public class GraphicsDeviceManager {
    public GraphicsDevice GraphicsDevice { get; } = new();

    static GraphicsDeviceManager() {
        // The framework loads SDL2 by its Linux soname and starts video when there is a display.
        NativeLibrary.SetDllImportResolver(typeof(SDL).Assembly, (name, assembly, path) =>
            name == "SDL2" ? NativeLibrary.Load("libSDL2-2.0.so.0") : IntPtr.Zero);
        if (Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 }) {
            SDL.SDL_InitSubSystem(SDL.SDL_INIT_VIDEO);
        }
    }
}

public class SpriteBatch {
    private readonly GraphicsDevice device;
    private bool begun;
    private Effect? effect;
    private Matrix matrix;

    public SpriteBatch(GraphicsDevice device) => this.device = device;

    public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState? depthStencilState,
        RasterizerState rasterizerState, Effect? effect, Matrix transformMatrix) {
        if (begun) throw new InvalidOperationException("Begin cannot be called again until End has been successfully called.");
        begun = true;
        // Sort mode, blend, sampler, depth-stencil and rasterizer states are dropped here, unlike
        // FNA, which applies them to the draws.
        this.effect = effect;
        matrix = transformMatrix;
    }

    /// <summary>
    /// End only clears the flag; in Deferred mode FNA draws the queued sprites here, while this
    /// stub records each one as Draw is called.
    /// </summary>
    public void End() {
        if (!begun) throw new InvalidOperationException("Begin must be called before calling End.");
        begun = false;
    }

    public void Draw(Texture2D texture, Vector2 position, Color color) =>
        Record(texture.Name, position, Vector2.One, 0f, color);

    /// <summary>
    /// Source rectangle, origin, sprite effects and layer depth are ignored, so an origin does not
    /// shift the recorded position as it would in FNA.
    /// </summary>
    public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin,
        Vector2 scale, SpriteEffects effects, float layerDepth) =>
        Record(texture.Name, position, scale, rotation, color);

    public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation,
        Vector2 origin, SpriteEffects effects, float layerDepth) =>
        Record(texture.Name, new Vector2(destinationRectangle.X, destinationRectangle.Y),
            new Vector2(destinationRectangle.Width, destinationRectangle.Height), rotation, color);

    /// <summary>Records one sprite or text draw, in the batch's effect when it has one.</summary>
    internal void Record(string what, Vector2 position, Vector2 scale, float rotation, Color color) {
        if (!begun) throw new InvalidOperationException("Begin must be called before calling Draw.");
        string line = $"{what} at {Vector2.Transform(position, matrix)} scale {scale} color {color}";
        if (rotation != 0f) line += " rotation " + Format.F(rotation);
        if (effect != null) line += $" in {effect} textures {device.Textures}";
        if (device.RenderTarget != null) line += " on " + device.RenderTarget.Name;
        device.Screen.Add(line);
    }
}
