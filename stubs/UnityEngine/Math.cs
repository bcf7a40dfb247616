// Stand-in of the Unity 4 engine: vectors, quaternions, rects and the math helpers the scripts call.
using System;

namespace UnityEngine
{
  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero { get { return new Vector3(0, 0, 0); } }

    public float this[int i]
    {
      // Any index other than 0 or 1 gives z here, unlike Unity, which throws
      // IndexOutOfRangeException outside 0 to 2.
      get { return i == 0 ? x : i == 1 ? y : z; }
    }

    public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

    public Vector3 normalized
    {
      get { float m = magnitude; return m > 1e-5f ? this * (1 / m) : zero; }
    }

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
      t = Mathf.Clamp01(t);
      return a + (b - a) * t;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

    public override string ToString() { return string.Format("({0:F1}, {1:F1}, {2:F1})", x, y, z); }
  }

  public struct Quaternion
  {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

    public float this[int i]
    {
      // Any index other than 0, 1 or 2 gives w here, unlike Unity, which throws for indexes
      // outside 0 to 3.
      get { return i == 0 ? x : i == 1 ? y : i == 2 ? z : w; }
    }

    // Unity's order: around z, then x, then y.
    public static Quaternion Euler(float x, float y, float z)
    {
      return Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
    }

    static Quaternion Axis(float degrees, float ax, float ay, float az)
    {
      double h = degrees * Math.PI / 360;
      float s = (float)Math.Sin(h);
      return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(h));
    }

    public Vector3 eulerAngles
    {
      get
      {
        double sx = Math.Max(-1, Math.Min(1, 2 * (w * x - y * z)));
        double ex = Math.Asin(sx);
        double ey = Math.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
        double ez = Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
        return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
      }
    }

    static float Degrees(double radians)
    {
      double d = radians * 180 / Math.PI % 360;
      return (float)(d < 0 ? d + 360 : d);
    }

    public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

    public static Quaternion operator *(Quaternion a, Quaternion b)
    {
      return new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
      Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
      return new Vector3(r.x, r.y, r.z);
    }
  }

  public struct Rect
  {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

    public bool Contains(Vector2 point)
    {
      return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
  }

  public class RectOffset
  {
    public int left, top, right, bottom;
  }

  public static class Mathf
  {
    public const float Infinity = float.PositiveInfinity;
    public static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
    public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
    public static float Abs(float f) { return Math.Abs(f); }
    public static int Abs(int i) { return Math.Abs(i); }
    public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
  }

  public static class Random
  {
    static readonly System.Random random = new System.Random();

    // max is exclusive for integers, inclusive for floats, as in Unity
    public static int Range(int min, int max) { return max <= min ? min : random.Next(min, max); }
    public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
  }
}
