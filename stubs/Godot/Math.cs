// Stands in for Godot's math value types (Vector2, Vector2I, Rect2, Rect2I, Transform2D, Color, Colors, Mathf) with real arithmetic.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float DistanceTo(Vector2 to) => (this - to).Length();
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 v, float d) => new(v.X / d, v.Y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public readonly bool Equals(Vector2 o) => this == o;
    public override readonly bool Equals(object o) => o is Vector2 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({Variant.Num(X)}, {Variant.Num(Y)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public readonly float DistanceTo(Vector2I to) => MathF.Sqrt((float)(X - to.X) * (X - to.X) + (float)(Y - to.Y) * (Y - to.Y));
    public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
    public readonly bool Equals(Vector2I o) => this == o;
    public override readonly bool Equals(object o) => o is Vector2I v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }
    public Rect2(float x, float y, float width, float height) { Position = new(x, y); Size = new(width, height); }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public readonly bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
}

public struct Rect2I
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }
    public Rect2I(int x, int y, int width, int height) { Position = new(x, y); Size = new(width, height); }
    public Vector2I End { readonly get => new(Position.X + Size.X, Position.Y + Size.Y); set => Size = new(value.X - Position.X, value.Y - Position.Y); }
}

public struct Transform2D
{
    public Vector2 X, Y, Origin;
    public static Transform2D Identity => new() { X = new(1, 0), Y = new(0, 1) };
    public static Vector2 operator *(Transform2D t, Vector2 v) => new(t.X.X * v.X + t.Y.X * v.Y + t.Origin.X, t.X.Y * v.X + t.Y.Y * v.Y + t.Origin.Y);
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    /// <summary>Parses "#rgb", "#rgba", "#rrggbb", "#rrggbbaa" (with or without '#'), as Godot does.</summary>
    public Color(string code)
    {
        string h = code.StartsWith('#') ? code[1..] : code;
        if (h.Length is 3 or 4) h = string.Concat(System.Linq.Enumerable.Select(h, c => new string(c, 2)));
        // Anything that is not a hex code throws here, including named colors such as "red", which
        // Godot's constructor also accepts.
        if (h.Length is not (6 or 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            throw new ArgumentException($"Invalid color code: {code}");
        if (h.Length == 6) v = (v << 8) | 0xFF;
        R = ((v >> 24) & 0xFF) / 255f; G = ((v >> 16) & 0xFF) / 255f; B = ((v >> 8) & 0xFF) / 255f; A = (v & 0xFF) / 255f;
    }
    public override readonly string ToString() => $"({Variant.Num(R)}, {Variant.Num(G)}, {Variant.Num(B)}, {Variant.Num(A)})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}

public static class Mathf
{
    public static float Abs(float s) => Math.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float DegToRad(float deg) => deg * (MathF.PI / 180f);
    public static float Floor(float s) => MathF.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static bool IsEqualApprox(float a, float b) => a == b || Math.Abs(a - b) < Math.Max(1e-6f * Math.Abs(a), 1e-6f);
    public static bool IsZeroApprox(float s) => Math.Abs(s) < 1e-6f;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Max(double a, double b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static float Sqrt(float s) => MathF.Sqrt(s);
}
