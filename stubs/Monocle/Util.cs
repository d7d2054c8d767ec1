// Stand-in for the engine's helpers (Monocle): maths, easing, wigglers, textures, atlases, render
// targets and the primitive drawing calls, all drawn through the recording sprite batch.
using System.Buffers.Binary;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

/// <summary>
/// Textures here carry a name and a size but no pixels, unlike Monocle's, which load the image
/// data. Every draw, from MTexture and from Draw's lines and rectangles, goes through
/// Draw.SpriteBatch, which the host sets.
/// </summary>
public static class Calc {
    public const float DegToRad = MathF.PI / 180f;
    public const float RAD2DEG = 180f / MathF.PI;
    public const float DEG2RAD = MathF.PI / 180f;

    public static float Approach(float value, float target, float maxMove) =>
        value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);

    public static float Max(params float[] values) => values.Max();

    public static float Min(params float[] values) => values.Min();

    public static float Angle(Vector2 vector) => MathF.Atan2(vector.Y, vector.X);

    public static float AbsAngleDiff(float radiansA, float radiansB) {
        float diff = radiansB - radiansA;
        while (diff > MathF.PI) diff -= MathF.PI * 2f;
        while (diff <= -MathF.PI) diff += MathF.PI * 2f;
        return Math.Abs(diff);
    }

    public static Vector2 SafeNormalize(Vector2 vector) {
        float length = vector.Length();
        return length == 0f ? Vector2.Zero : vector / length;
    }

    public static Vector2 AngleToVector(float angleRadians, float length) =>
        new(MathF.Cos(angleRadians) * length, MathF.Sin(angleRadians) * length);

    public static Vector2 Rotate(Vector2 vector, float angleRadians) =>
        AngleToVector(Angle(vector) + angleRadians, vector.Length());
}

public static class Ease {
    public static float CubeInOut(float t) => t <= 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
}

/// <summary>A decaying sine from 1 to 0 over a quarter second after Start.</summary>
public class Wiggler {
    private float counter;
    public float Value;

    public void Start() => counter = 1f;

    public void Update() {
        counter = Math.Max(0f, counter - Engine.RawDeltaTime * 4f);
        Value = MathF.Sin(counter * MathF.PI * 4f) * counter;
    }
}

public class VirtualTexture {
    public readonly Texture2D Texture;

    /// <summary>A PNG under the content folder; its size is read from the file's header.</summary>
    public VirtualTexture(string path) {
        byte[] header = new byte[24];
        using (FileStream file = File.OpenRead(Path.Combine(Engine.ContentDirectory, path))) {
            file.ReadExactly(header);
        }
        Texture = new Texture2D(path, BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
    }

    /// <summary>One of the game's own textures, which the stand-in knows by name and size only.</summary>
    internal VirtualTexture(string name, int width, int height) => Texture = new Texture2D(name, width, height);

    public Texture2D Texture_Safe => Texture;
    public int Width => Texture.Width;
    public int Height => Texture.Height;
}

public class MTexture {
    public readonly VirtualTexture Texture;
    public readonly Rectangle ClipRect;

    public MTexture(VirtualTexture texture) {
        Texture = texture;
        ClipRect = new Rectangle(0, 0, texture.Width, texture.Height);
    }

    public int Width => ClipRect.Width;
    public int Height => ClipRect.Height;
    private Vector2 Center => new(Width / 2f, Height / 2f);

    public void DrawCentered(Vector2 position, Color color, float scale) => DrawCentered(position, color, scale, 0f);

    public void DrawCentered(Vector2 position, Color color, float scale, float rotation) =>
        Draw.SpriteBatch.Draw(Texture.Texture, position, ClipRect, color, rotation, Center, Vector2.One * scale, SpriteEffects.None, 0f);
}

public class Atlas {
    private readonly Dictionary<string, MTexture> textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly MTexture? fallback;

    internal Atlas(MTexture? fallback = null) => this.fallback = fallback;

    public MTexture this[string id] {
        get => textures[id];
        internal set => textures[id] = value;
    }

    public bool Has(string id) => textures.ContainsKey(id);

    public MTexture? GetFallback() => fallback;
}

public class VirtualRenderTarget {
    public readonly RenderTarget2D Target;

    internal VirtualRenderTarget(string name, int width, int height) => Target = new RenderTarget2D(name, width, height);

    public int Width => Target.Width;
    public int Height => Target.Height;

    public static implicit operator RenderTarget2D(VirtualRenderTarget target) => target.Target;
}

public static class VirtualContent {
    /// <summary>
    /// This ignores the depth, preserve and multisample arguments, unlike Monocle, which creates
    /// the target with them.
    /// </summary>
    public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0) =>
        new(name, width, height);
}

public static class Draw {
    public static SpriteBatch SpriteBatch { get; internal set; }
    public static readonly MTexture Pixel = new(new VirtualTexture("pixel", 1, 1));
    public static Rectangle rect;

    public static void Line(float x1, float y1, float x2, float y2, Color color) {
        var start = new Vector2(x1, y1);
        Vector2 line = new Vector2(x2, y2) - start;
        SpriteBatch.Draw(Pixel.Texture.Texture, start, Pixel.ClipRect, color, Calc.Angle(line), Vector2.Zero,
            new Vector2(line.Length(), 1f), SpriteEffects.None, 0f);
    }

    public static void Rect(float x, float y, float width, float height, Color color) {
        rect = new Rectangle((int) x, (int) y, (int) width, (int) height);
        SpriteBatch.Draw(Pixel.Texture.Texture, rect, Pixel.ClipRect, color, 0f, Vector2.Zero, SpriteEffects.None, 0f);
    }

    public static void Rect(Rectangle rectangle, Color color) => Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, color);

    public static void HollowRect(float x, float y, float width, float height, Color color) {
        Rect(x, y, width, 1f, color);
        Rect(x, y + height - 1f, width, 1f, color);
        Rect(x, y + 1f, 1f, height - 2f, color);
        Rect(x + width - 1f, y + 1f, 1f, height - 2f, color);
    }

    public static void HollowRect(Rectangle rectangle, Color color) =>
        HollowRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, color);
}
