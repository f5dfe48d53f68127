// Stand-in for the Unity engine: only the types and members that SpawnLab calls, with plain math
// and folders that the host sets. It renders nothing.
using System.Diagnostics;

namespace UnityEngine;

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color cyan => new(0f, 1f, 1f);
    public static Color white => new(1f, 1f, 1f);
    public static Color yellow => new(1f, .92f, .016f);
    public static Color gray => new(.5f, .5f, .5f);
    public static Color green => new(0f, 1f, 0f);
    public static Color blue => new(0f, 0f, 1f);
    public static Color red => new(1f, 0f, 0f);
    public static Color magenta => new(1f, 0f, 1f);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 zero => new(0f, 0f, 0f);

    public float sqrMagnitude => x * x + y * y + z * z;

    /// <summary>Scales this vector to length 1; a near-zero vector becomes zero.</summary>
    public void Normalize()
    {
        var length = System.MathF.Sqrt(sqrMagnitude);
        this = length > 1e-5f ? this * (1f / length) : zero;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    /// <summary>The rotation whose local z axis points along forward, with its y axis as near to up as it can be.</summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        forward.Normalize();
        var right = Vector3.Cross(up, forward);
        right.Normalize();
        var upward = Vector3.Cross(forward, right);
        // Converts the rotation matrix whose columns are right, upward and forward.
        float m00 = right.x, m11 = upward.y, m22 = forward.z, trace = m00 + m11 + m22;
        if (trace > 0f)
        {
            var s = System.MathF.Sqrt(trace + 1f) * 2f;
            return new((upward.z - forward.y) / s, (forward.x - right.z) / s, (right.y - upward.x) / s, s / 4f);
        }
        if (m00 > m11 && m00 > m22)
        {
            var s = System.MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            return new(s / 4f, (upward.x + right.y) / s, (forward.x + right.z) / s, (upward.z - forward.y) / s);
        }
        if (m11 > m22)
        {
            var s = System.MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            return new((upward.x + right.y) / s, s / 4f, (forward.y + upward.z) / s, (forward.x - right.z) / s);
        }
        var t = System.MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
        return new((forward.x + right.z) / t, (forward.y + upward.z) / t, t / 4f, (right.y - upward.x) / t);
    }

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
}

public static class Application
{
    public static string persistentDataPath { get; set; } = "";
    public static string streamingAssetsPath { get; set; } = "";
}

/// <summary>Where an object stands and which way it faces; the host sets both.</summary>
public sealed class Transform
{
    public Vector3 position;
    public Vector3 forward;
}
