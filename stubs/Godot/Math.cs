/*
 * A stand-in for the Godot engine API (GodotSharp): the value types the launcher uses — vectors,
 * rectangles, colours — and the Mathf helpers, with the engine's member names.
 */
namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0, 0);

    public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }

    public static Vector2I Zero => new(0, 0);

    public static Vector2I operator *(Vector2I vec, int scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(int scale, Vector2I vec) => vec * scale;
    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);

    /// <summary>Truncates towards zero, as the engine does.</summary>
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public readonly float DistanceSquaredTo(Vector3 to) =>
        (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y) + (Z - to.Z) * (Z - to.Z);

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => vec * scale;

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);
}

public struct Rect2
{
    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Vector2 Position { get; set; }

    public Vector2 Size { get; set; }

    /// <summary>Moves every edge outwards by the amount; a negative amount shrinks.</summary>
    public readonly Rect2 Grow(float by) =>
        new(Position - new Vector2(by, by), Size + new Vector2(2 * by, 2 * by));
}

public struct Rect2I
{
    public Rect2I(Vector2I position, Vector2I size)
    {
        Position = position;
        Size = size;
    }

    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height))
    {
    }

    public Vector2I Position { get; set; }

    public Vector2I Size { get; set; }
}

/// <summary>A colour as four floats, 0..1.</summary>
public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a)
    {
    }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

/// <summary>An engine resource id; here only a number.</summary>
public readonly struct Rid
{
    internal Rid(ulong id) => Id = id;

    internal ulong Id { get; }
}

/// <summary>
/// Only these overloads exist here; the engine's Mathf has many more helpers, such as Clamp and
/// Lerp.
/// </summary>
public static class Mathf
{
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static double Max(double a, double b) => Math.Max(a, b);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
}

public enum Error : long
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCorrupt = 16,
    InvalidData = 30,
    ParseError = 43,
}

public enum HorizontalAlignment : long
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum Key : long
{
    None = 0,
    Enter = 4194309,
    F11 = 4194342,
}

public enum MouseButton : long
{
    None = 0,
    Left = 1,
}
