// Stand-in for the Unity engine's maths (UnityEngine): vectors, quaternions, matrices, bounds, colours, Mathf, Random.
// Plain code written from the plug-in's callers; left-handed, Y up, column vectors, degrees.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector2 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => Mathf.Format("F2", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        // The fields are laid out in order, so the indexer reads them as a span.
        public float this[int i] { get => MemoryMarshal.CreateSpan(ref x, 3)[i]; set => MemoryMarshal.CreateSpan(ref x, 3)[i] = value; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = Mathf.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0 : Mathf.Acos(Mathf.Clamp(Dot(from, to) / d, -1, 1)) * Mathf.Rad2Deg;
        }

        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => n.sqrMagnitude < Mathf.Epsilon ? v : v - n * (Dot(v, n) / n.sqrMagnitude);

        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float maxDelta) =>
            Distance(a, b) <= maxDelta ? b : a + (b - a).normalized * maxDelta;

        public override string ToString() => Mathf.Format("F2", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0);

        public float this[int i] { get => MemoryMarshal.CreateSpan(ref x, 4)[i]; set => MemoryMarshal.CreateSpan(ref x, 4)[i] = value; }
    }

    // Record structs give value equality and hashing, so these work as dictionary keys.
    public record struct Vector2Int(int x, int y);

    public record struct Vector3Int(int x, int y, int z)
    {
        public static Vector3Int RoundToInt(Vector3 v) => new(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        Vector3 xyz => new(x, y, z);
        public static Vector3 operator *(Quaternion q, Vector3 v) =>
            v + 2 * (q.w * Vector3.Cross(q.xyz, v) + Vector3.Cross(q.xyz, Vector3.Cross(q.xyz, v)));

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float h = angle * Mathf.Deg2Rad / 2;
            Vector3 a = axis.normalized * Mathf.Sin(h);
            return new Quaternion(a.x, a.y, a.z, Mathf.Cos(h));
        }

        // Unity's order: Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                // From the matrix R = Ry * Rx * Rz: m12 = -sin X, m10 = cos X sin Z, m11 = cos X cos Z.
                float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z), cx = Mathf.Sqrt(m10 * m10 + m11 * m11);
                float ex = Mathf.Atan2(-2 * (y * z - w * x), cx), ey, ez = 0;
                if (cx > 3e-4f)
                {
                    ey = Mathf.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                    ez = Mathf.Atan2(m10, m11);
                }
                else ey = Mathf.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z)); // gimbal lock: fold Z into Y
                return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }

        static float Wrap(float rad) => (rad * Mathf.Rad2Deg + 360) % 360;

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = forward.normalized;
            // A zero forward gives identity silently here; Unity also gives identity but logs that
            // the look rotation viewing vector is zero.
            if (z == Vector3.zero) return identity;
            Vector3 x = Vector3.Cross(up, z).normalized;
            if (x == Vector3.zero) return FromToRotation(Vector3.forward, z);
            Vector3 y = Vector3.Cross(z, x);
            // A row-vector matrix with the basis as rows acts like Unity's column matrix with it as columns.
            var q = Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(
                x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1));
            return new Quaternion(q.X, q.Y, q.Z, q.W).normalized;
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 axis = Vector3.Cross(from, to);
            if (axis.sqrMagnitude < 1e-12f) // parallel: any perpendicular axis serves for the half turn
                axis = Vector3.Cross(from, Mathf.Abs(from.x) < 0.9f * from.magnitude ? Vector3.right : Vector3.up);
            return AngleAxis(Vector3.Angle(from, to), axis);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public Quaternion normalized
        {
            get
            {
                float m = Mathf.Sqrt(Dot(this, this));
                return m < Mathf.Epsilon ? identity : new Quaternion(x / m, y / m, z / m, w / m);
            }
        }
    }

    public struct Matrix4x4
    {
        // Stored as a System.Numerics matrix with Mrc = [row - 1, col - 1]: products, inverse and transpose carry over.
        Num.Matrix4x4 n;
        Matrix4x4(Num.Matrix4x4 n) { this.n = n; }

        public float this[int row, int col]
        {
            get => MemoryMarshal.CreateSpan(ref n.M11, 16)[row * 4 + col];
            set => MemoryMarshal.CreateSpan(ref n.M11, 16)[row * 4 + col] = value;
        }

        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new(Num.Matrix4x4.Identity);

        public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
        public void SetColumn(int i, Vector4 v) { this[0, i] = v.x; this[1, i] = v.y; this[2, i] = v.z; this[3, i] = v.w; }

        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            var m = identity;
            m.SetColumn(0, q * new Vector3(s.x, 0, 0));
            m.SetColumn(1, q * new Vector3(0, s.y, 0));
            m.SetColumn(2, q * new Vector3(0, 0, s.z));
            m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1));
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(a.n * b.n);
        public Matrix4x4 transpose => new(Num.Matrix4x4.Transpose(n));
        public Matrix4x4 inverse => Num.Matrix4x4.Invert(n, out var r) ? new(r) : zero;
        public float determinant => n.GetDeterminant();

        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            var r = new Vector4();
            for (int i = 0; i < 4; i++) r[i] = m[i, 0] * v.x + m[i, 1] * v.y + m[i, 2] * v.z + m[i, 3] * v.w;
            return r;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => this * new Vector4(p.x, p.y, p.z, 1);
        public Vector3 MultiplyVector(Vector3 v) => this * (Vector4)v;

        public Quaternion rotation => Quaternion.LookRotation(GetColumn(2), GetColumn(1));
        public Vector3 lossyScale =>
            new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2; }
        public Vector3 size { get => extents * 2; set => extents = value / 2; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) / 2; center = lo + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));

        public float SqrDistance(Vector3 p) => Vector3.Max(Vector3.Max(min - p, p - max), Vector3.zero).sqrMagnitude;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public Color gamma => new(ToSrgb(r), ToSrgb(g), ToSrgb(b), a);
        static float ToSrgb(float c) => c <= 0.0031308f ? 12.92f * c : 1.055f * (float)Math.Pow(c, 1 / 2.4) - 0.055f;
        public static Color operator *(Color p, Color q) => new(p.r * q.r, p.g * q.g, p.b * q.b, p.a * q.a);
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => "RGBA" + Mathf.Format("F3", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255);
        public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180, Rad2Deg = 180 / PI, Epsilon = float.Epsilon;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        /// <summary>
        /// With no arguments this throws, where Unity's Mathf.Min and Mathf.Max of an empty array
        /// return 0.
        /// </summary>
        public static float Min(params float[] v) => v.Min();
        public static float Max(params float[] v) => v.Max();
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float cur, float target, float maxDelta) =>
            Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sign(float f) => f >= 0 ? 1 : -1;

        // 2D gradient noise: unit gradients hashed from the lattice corners, quintic fade; about 0..1.
        public static float PerlinNoise(float x, float y)
        {
            int ix = FloorToInt(x), iy = FloorToInt(y);
            float fx = x - ix, fy = y - iy, u = Fade(fx), v = Fade(fy);
            float n0 = Lerp(Grad(ix, iy, fx, fy), Grad(ix + 1, iy, fx - 1, fy), u);
            float n1 = Lerp(Grad(ix, iy + 1, fx, fy - 1), Grad(ix + 1, iy + 1, fx - 1, fy - 1), u);
            return 0.5f + Lerp(n0, n1, v) * 0.7071f;
        }

        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

        static float Grad(int ix, int iy, float dx, float dy)
        {
            int h = ix * 374761393 + iy * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            float a = ((h ^ (h >> 16)) & 255) * (2 * PI / 256);
            return Cos(a) * dx + Sin(a) * dy;
        }

        // "(1.00, 2.00, ...)" as Unity prints vectors.
        internal static string Format(string fmt, params float[] v) =>
            "(" + string.Join(", ", Array.ConvertAll(v, f => f.ToString(fmt, CultureInfo.InvariantCulture))) + ")";
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        /// <summary>
        /// The numbers come from System.Random, so the same seed gives a different sequence than in
        /// Unity.
        /// </summary>
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)(rng.Next() / (double)(int.MaxValue - 1)); // 0..1 inclusive
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * value;

        static float Turn => value * 2 * Mathf.PI;
        static Vector2 Polar(float r, float a) => new(r * Mathf.Cos(a), r * Mathf.Sin(a));
        public static Vector2 insideUnitCircle => Polar(Mathf.Sqrt(value), Turn);

        // Shoemake's uniform random rotation.
        public static Quaternion rotation
        {
            get
            {
                float u = value;
                Vector2 a = Polar(Mathf.Sqrt(1 - u), Turn), b = Polar(Mathf.Sqrt(u), Turn);
                return new Quaternion(a.x, a.y, b.x, b.y);
            }
        }
    }
}
