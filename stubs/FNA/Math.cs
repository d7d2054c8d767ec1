// Stand-in for the framework's math types (Microsoft.Xna.Framework): plain structs with real
// arithmetic, in the framework's row-vector convention.
using System.Globalization;

namespace Microsoft.Xna.Framework;

internal static class Format {
    public static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

public struct Vector2 : IEquatable<Vector2> {
    public float X, Y;

    public Vector2(float x, float y) { X = x; Y = y; }
    public Vector2(float value) : this(value, value) { }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);
    public static Vector2 UnitX => new(1f, 0f);
    public static Vector2 UnitY => new(0f, 1f);

    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float LengthSquared() => X * X + Y * Y;

    public static Vector2 Transform(Vector2 position, Matrix matrix) => new(
        position.X * matrix.M11 + position.Y * matrix.M21 + matrix.M41,
        position.X * matrix.M12 + position.Y * matrix.M22 + matrix.M42);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

    public bool Equals(Vector2 other) => this == other;
    public override bool Equals(object? obj) => obj is Vector2 other && this == other;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    /// <summary>
    /// Prints (X,Y) with up to three decimals in the invariant culture, where FNA's text is the
    /// braced X: Y: form.
    /// </summary>
    public override string ToString() => $"({Format.F(X)},{Format.F(Y)})";
}

public struct Vector3 {
    public float X, Y, Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vector3(Vector2 xy, float z) : this(xy.X, xy.Y, z) { }

    /// <summary>
    /// Z is left out of the text, which FNA's Vector3 includes.
    /// </summary>
    public override string ToString() => $"({Format.F(X)},{Format.F(Y)})";
}

public struct Vector4 {
    public float X, Y, Z, W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public static Vector4 One => new(1f, 1f, 1f, 1f);

    public static Vector4 operator /(Vector4 a, float s) => new(a.X / s, a.Y / s, a.Z / s, a.W / s);
    /// <summary>
    /// Prints the four components in parentheses, where FNA's text is the braced X: Y: Z: W: form.
    /// </summary>
    public override string ToString() => $"({Format.F(X)},{Format.F(Y)},{Format.F(Z)},{Format.F(W)})";
}

public struct Point {
    public int X, Y;

    public Point(int x, int y) { X = x; Y = y; }
}

public struct Rectangle {
    public int X, Y, Width, Height;

    public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

    public static Rectangle Empty => new();

    public int Left => X;
    public int Right => X + Width;
    public int Top => Y;
    public int Bottom => Y + Height;
    public Point Center => new(X + Width / 2, Y + Height / 2);
    public bool IsEmpty => X == 0 && Y == 0 && Width == 0 && Height == 0;

    public bool Contains(int x, int y) => X <= x && x < Right && Y <= y && y < Bottom;

    public bool Intersects(Rectangle other) =>
        other.Left < Right && Left < other.Right && other.Top < Bottom && Top < other.Bottom;

    public void Inflate(int horizontal, int vertical) {
        X -= horizontal;
        Y -= vertical;
        Width += horizontal * 2;
        Height += vertical * 2;
    }

}

public struct Matrix {
    public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

    public static Matrix Identity => new() { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f };

    public static Matrix CreateTranslation(float x, float y, float z) {
        Matrix m = Identity;
        m.M41 = x;
        m.M42 = y;
        m.M43 = z;
        return m;
    }

    public static Matrix CreateScale(float x, float y, float z) {
        Matrix m = Identity;
        m.M11 = x;
        m.M22 = y;
        m.M33 = z;
        return m;
    }

    public static Matrix operator *(Matrix a, Matrix b) {
        float[] l = a.ToArray(), r = b.ToArray(), p = new float[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++)
                    p[i * 4 + j] += l[i * 4 + k] * r[k * 4 + j];
        return new Matrix {
            M11 = p[0], M12 = p[1], M13 = p[2], M14 = p[3], M21 = p[4], M22 = p[5], M23 = p[6], M24 = p[7],
            M31 = p[8], M32 = p[9], M33 = p[10], M34 = p[11], M41 = p[12], M42 = p[13], M43 = p[14], M44 = p[15],
        };
    }

    private float[] ToArray() => [M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44];

    // A 2D host only needs the scale and the translation to tell matrices apart.
    public override string ToString() => $"[scale {Format.F(M11)},{Format.F(M22)} move {Format.F(M41)},{Format.F(M42)}]";
}

public struct Color {
    public byte R, G, B, A;

    public Color(int r, int g, int b, int a) {
        R = (byte) Math.Clamp(r, 0, 255);
        G = (byte) Math.Clamp(g, 0, 255);
        B = (byte) Math.Clamp(b, 0, 255);
        A = (byte) Math.Clamp(a, 0, 255);
    }

    public Color(int r, int g, int b) : this(r, g, b, 255) { }
    public Color(float r, float g, float b, float a) : this(ToByte(r), ToByte(g), ToByte(b), ToByte(a)) { }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    private static int ToByte(float value) => (int) MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);

    public static Color Transparent => new(0, 0, 0, 0);
    public static Color White => new(255, 255, 255);
    public static Color Black => new(0, 0, 0);
    public static Color Gray => new(128, 128, 128);
    public static Color LightGray => new(211, 211, 211);
    public static Color DarkGray => new(169, 169, 169);
    public static Color DarkSlateGray => new(47, 79, 79);
    public static Color LightBlue => new(173, 216, 230);
    public static Color Red => new(255, 0, 0);
    public static Color Purple => new(128, 0, 128);
    public static Color Cyan => new(0, 255, 255);
    public static Color Yellow => new(255, 255, 0);

    // Colours are premultiplied: scaling one scales every channel, alpha included.
    public static Color operator *(Color color, float scale) => new(
        (int) (color.R * scale), (int) (color.G * scale), (int) (color.B * scale), (int) (color.A * scale));

    /// <summary>
    /// Prints rgba(R,G,B,A), where FNA's text is the braced R: G: B: A: form.
    /// </summary>
    public override string ToString() => $"rgba({R},{G},{B},{A})";
}
