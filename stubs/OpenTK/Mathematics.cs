// Working replacement for OpenTK.Mathematics 4 (not served here): the vectors and matrices that the
// importer and the model view compute with. Vectors are plain structs of sequential floats; matrices
// use row vectors, so A * B applies A first, and hand their work on to System.Numerics.Matrix4x4.
using Numerics = System.Numerics;

namespace OpenTK.Mathematics;

public struct Vector2(float x, float y)
{
    public static readonly Vector2 Zero = new(0, 0);

    public float X = x;
    public float Y = y;
}

public struct Vector3(float x, float y, float z)
{
    public static readonly Vector3 Zero = new(0);
    public static readonly Vector3 UnitY = new(0, 1, 0);

    public float X = x;
    public float Y = y;
    public float Z = z;

    public Vector3(float value) : this(value, value, value)
    {
    }

    public readonly float LengthSquared => X * X + Y * Y + Z * Z;

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    public static Vector3 operator *(Vector3 vector, float scale) => new(vector.X * scale, vector.Y * scale, vector.Z * scale);

    public static Vector3 Cross(Vector3 left, Vector3 right) => new(
        left.Y * right.Z - left.Z * right.Y,
        left.Z * right.X - left.X * right.Z,
        left.X * right.Y - left.Y * right.X);

    public static Vector3 Normalize(Vector3 vector) => vector * (1f / (float)Math.Sqrt(vector.LengthSquared));

    public static Vector3 ComponentMin(Vector3 left, Vector3 right) =>
        new(Math.Min(left.X, right.X), Math.Min(left.Y, right.Y), Math.Min(left.Z, right.Z));

    public static Vector3 ComponentMax(Vector3 left, Vector3 right) =>
        new(Math.Max(left.X, right.X), Math.Max(left.Y, right.Y), Math.Max(left.Z, right.Z));

    internal readonly Numerics.Vector3 ToNumerics() => new(X, Y, Z);
}

public struct Vector4(float x, float y, float z, float w)
{
    public static readonly Vector4 One = new(1, 1, 1, 1);

    public float X = x;
    public float Y = y;
    public float Z = z;
    public float W = w;
}

public readonly struct Matrix4
{
    private readonly Numerics.Matrix4x4 _value;

    private Matrix4(Numerics.Matrix4x4 value)
    {
        _value = value;
    }

    public static Matrix4 operator *(Matrix4 left, Matrix4 right) => new(left._value * right._value);

    public static Matrix4 CreateScale(float scale) => new(Numerics.Matrix4x4.CreateScale(scale));

    public static Matrix4 CreateRotationX(float angle) => new(Numerics.Matrix4x4.CreateRotationX(angle));

    public static Matrix4 CreateRotationY(float angle) => new(Numerics.Matrix4x4.CreateRotationY(angle));

    public static Matrix4 CreateTranslation(float x, float y, float z) => new(Numerics.Matrix4x4.CreateTranslation(x, y, z));

    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up) =>
        new(Numerics.Matrix4x4.CreateLookAt(eye.ToNumerics(), target.ToNumerics(), up.ToNumerics()));

    /// <summary>A right-handed perspective projection onto OpenGL's clip depth of −1…1.</summary>
    public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar)
    {
        // No arguments are checked here: OpenTK throws ArgumentOutOfRangeException when fovy is
        // outside (0, π], when aspect or either depth is not positive, or when depthNear is not
        // below depthFar, while this version returns a matrix with infinite or NaN entries, for
        // example depthNear = depthFar = 1 divides 2 by 0.
        float focal = 1f / (float)Math.Tan(fovy / 2);
        return new(new Numerics.Matrix4x4(
            focal / aspect, 0, 0, 0,
            0, focal, 0, 0,
            0, 0, (depthFar + depthNear) / (depthNear - depthFar), -1,
            0, 0, 2 * depthFar * depthNear / (depthNear - depthFar), 0));
    }
}

public static class MathHelper
{
    public static float DegreesToRadians(float degrees) => degrees * (float)Math.PI / 180f;
}
