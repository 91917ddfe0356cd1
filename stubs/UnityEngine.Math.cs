// Stands in for the engine's maths (UnityEngine: Vector2/3/4, Quaternion, Matrix4x4, Color, Color32, Bounds,
// Rect, RectOffset, Mathf). A plain stand-in, written from the callers and the engine's known conventions
// (left-handed, Euler in degrees applied z then x then y, column-major matrices); everything computes.
using System;
using System.Globalization;

namespace UnityEngine;

/// <summary>
/// Implements the engine's value types for vectors, rotations, matrices, colours, boxes and
/// rectangles, plus Mathf, as plain structs over System.Math. Quaternion.Euler builds rotations
/// that eulerAngles reads back as angles in the 0..360 range. LookRotation turns an orthonormal
/// basis into a quaternion through FromBasis, and falls back to FromToRotation when forward is
/// parallel to up. Matrix4x4 inverts by Gauss-Jordan elimination in doubles and gives the zero
/// matrix when a pivot drops below 1e-30. Bounds keeps a centre and half-size and Rect keeps a
/// corner and size, so their other edges are worked out on each read.
/// </summary>
public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 zero => new Vector2(0f, 0f);

    public float magnitude => (float)Math.Sqrt(x * x + y * y);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public float this[int index]
    {
        get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException("a Vector3 has axes 0 to 2, not " + index) };
        set
        {
            switch (index)
            {
                case 0: x = value; break;
                case 1: y = value; break;
                case 2: z = value; break;
                default: throw new IndexOutOfRangeException("a Vector3 has axes 0 to 2, not " + index);
            }
        }
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);

    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public Vector3 normalized => Normalize(this);

    public static Vector3 Normalize(Vector3 value) { float m = value.magnitude; return m > 1E-05f ? value / m : zero; }
    public static float Dot(Vector3 lhs, Vector3 rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
    public static Vector3 Cross(Vector3 lhs, Vector3 rhs) =>
        new Vector3(lhs.y * rhs.z - lhs.z * rhs.y, lhs.z * rhs.x - lhs.x * rhs.z, lhs.x * rhs.y - lhs.y * rhs.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " +
        y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
}

public struct Vector4
{
    public float x, y, z, w;

    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // Rotates z degrees about z, then x about x, then y about y: q = qy * qx * qz.
    public static Quaternion Euler(float x, float y, float z)
    {
        double hx = x * Math.PI / 360.0, hy = y * Math.PI / 360.0, hz = z * Math.PI / 360.0;
        double sx = Math.Sin(hx), cx = Math.Cos(hx), sy = Math.Sin(hy), cy = Math.Cos(hy), sz = Math.Sin(hz), cz = Math.Cos(hz);
        return new Quaternion(
            (float)(cy * sx * cz + sy * cx * sz),
            (float)(sy * cx * cz - cy * sx * sz),
            (float)(cy * cx * sz - sy * sx * cz),
            (float)(cy * cx * cz + sy * sx * sz));
    }
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public Vector3 eulerAngles
    {
        get
        {
            double n = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
            if (n == 0) return Vector3.zero;
            double qx = x / n, qy = y / n, qz = z / n, qw = w / n;
            double r02 = 2 * (qx * qz + qw * qy), r22 = 1 - 2 * (qx * qx + qy * qy);
            double r10 = 2 * (qx * qy + qw * qz), r11 = 1 - 2 * (qx * qx + qz * qz);
            double r12 = 2 * (qy * qz - qw * qx), r00 = 1 - 2 * (qy * qy + qz * qz), r20 = 2 * (qx * qz - qw * qy);
            double sx = Math.Max(-1.0, Math.Min(1.0, -r12));
            double ex, ey, ez;
            if (Math.Abs(sx) < 0.999999)
            {
                ex = Math.Asin(sx); ey = Math.Atan2(r02, r22); ez = Math.Atan2(r10, r11);
            }
            else
            {
                ex = sx > 0 ? Math.PI / 2 : -Math.PI / 2; ey = Math.Atan2(-r20, r00); ez = 0;
            }
            return new Vector3(Wrap360(ex), Wrap360(ey), Wrap360(ez));
        }
        set { this = Euler(value); }
    }

    static float Wrap360(double rad)
    {
        double d = rad * 180.0 / Math.PI % 360.0;
        if (d < 0) d += 360.0;
        if (d < 1e-4 || d > 360.0 - 1e-4) d = 0;
        return (float)d;
    }


    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        if (f.sqrMagnitude == 0f) return identity;
        Vector3 r = Vector3.Cross(upwards, f);
        if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
        r = r.normalized;
        Vector3 u = Vector3.Cross(f, r);
        return FromBasis(r.x, u.x, f.x, r.y, u.y, f.y, r.z, u.z, f.z);
    }

    // Quaternion of a rotation matrix given row by row (columns are the rotated x, y and z axes).
    internal static Quaternion FromBasis(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
    {
        double tr = m00 + m11 + m22, s; Quaternion q;
        if (tr > 0)
        {
            s = Math.Sqrt(tr + 1.0) * 2;
            q = new Quaternion((float)((m21 - m12) / s), (float)((m02 - m20) / s), (float)((m10 - m01) / s), (float)(0.25 * s));
        }
        else if (m00 > m11 && m00 > m22)
        {
            s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
            q = new Quaternion((float)(0.25 * s), (float)((m01 + m10) / s), (float)((m02 + m20) / s), (float)((m21 - m12) / s));
        }
        else if (m11 > m22)
        {
            s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
            q = new Quaternion((float)((m01 + m10) / s), (float)(0.25 * s), (float)((m12 + m21) / s), (float)((m02 - m20) / s));
        }
        else
        {
            s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
            q = new Quaternion((float)((m02 + m20) / s), (float)((m12 + m21) / s), (float)(0.25 * s), (float)((m10 - m01) / s));
        }
        return q.normalized;
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 a = fromDirection.normalized, b = toDirection.normalized;
        if (a.sqrMagnitude == 0f || b.sqrMagnitude == 0f) return identity;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            Vector3 axis = Vector3.Cross(Vector3.right, a);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
            axis = axis.normalized;
            return new Quaternion(axis.x, axis.y, axis.z, 0f);
        }
        Vector3 c = Vector3.Cross(a, b);
        return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
    }

    public static Quaternion Inverse(Quaternion rotation)
    {
        float n = Dot(rotation, rotation);
        if (n == 0f) return rotation;
        return new Quaternion(-rotation.x / n, -rotation.y / n, -rotation.z / n, rotation.w / n);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Normalize(Quaternion q)
    {
        float m = (float)Math.Sqrt(Dot(q, q));
        return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }
    public Quaternion normalized => Normalize(this);

    public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new Quaternion(
        lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
        lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
        lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
        lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        float x2 = rotation.x * 2f, y2 = rotation.y * 2f, z2 = rotation.z * 2f;
        float xx = rotation.x * x2, yy = rotation.y * y2, zz = rotation.z * z2;
        float xy = rotation.x * y2, xz = rotation.x * z2, yz = rotation.y * z2;
        float wx = rotation.w * x2, wy = rotation.w * y2, wz = rotation.w * z2;
        return new Vector3(
            (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
            (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
            (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
    }
}

// Column-major: mRC is row R, column C; this[i] walks down the columns (i = row + column * 4).
public struct Matrix4x4
{
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
    public float this[int index]
    {
        get => index switch
        {
            0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
            8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
            _ => throw new IndexOutOfRangeException("a Matrix4x4 has cells 0 to 15, not " + index)
        };
        set
        {
            switch (index)
            {
                case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("a Matrix4x4 has cells 0 to 15, not " + index);
            }
        }
    }

    public static Matrix4x4 zero => new Matrix4x4();
    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
    {
        var res = new Matrix4x4();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                res[r, c] = lhs[r, 0] * rhs[0, c] + lhs[r, 1] * rhs[1, c] + lhs[r, 2] * rhs[2, c] + lhs[r, 3] * rhs[3, c];
        return res;
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);

    public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };
    public static Matrix4x4 Translate(Vector3 vector)
    {
        var m = identity; m.m03 = vector.x; m.m13 = vector.y; m.m23 = vector.z; return m;
    }

    public Matrix4x4 inverse => Inverse(this);

    public static Matrix4x4 Inverse(Matrix4x4 m) { var inv = Eliminate(m, out double det); return det == 0 ? zero : inv; }

    // Gauss-Jordan with partial pivoting, in doubles: the inverse and the determinant.
    static Matrix4x4 Eliminate(Matrix4x4 m, out double det)
    {
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = m[r, c]; a[r, 4 + r] = 1; }
        det = 1;
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-30) { det = 0; return zero; }
            if (p != c) { det = -det; for (int k = 0; k < 8; k++) { double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; } }
            double piv = a[c, c]; det *= piv;
            for (int k = 0; k < 8; k++) a[c, k] /= piv;
            for (int r = 0; r < 4; r++)
            {
                if (r == c || a[r, c] == 0) continue;
                double f = a[r, c];
                for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
            }
        }
        var res = new Matrix4x4();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) res[r, c] = (float)a[r, 4 + c];
        return res;
    }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f, 1f);
    public static Color clear => new Color(0f, 0f, 0f, 0f);


    public static Color Lerp(Color a, Color b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Color LerpUnclamped(Color a, Color b, float t) =>
        new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

    public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
    // Equal when the four components, taken as one 4-vector, lie less than 1e-5 apart.
    public static bool operator ==(Color lhs, Color rhs) => !(lhs != rhs);
    public static bool operator !=(Color lhs, Color rhs)
    {
        float r = lhs.r - rhs.r, g = lhs.g - rhs.g, b = lhs.b - rhs.b, a = lhs.a - rhs.a;
        return r * r + g * g + b * b + a * a >= 1e-10f;
    }
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c) => new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
    static byte To8(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);

    public override bool Equals(object other) => other is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public struct Bounds
{
    Vector3 _center, _extents;

    public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

    public Vector3 center { get => _center; set => _center = value; }
    public Vector3 size { get => _extents * 2f; set => _extents = value * 0.5f; }
    public Vector3 extents { get => _extents; set => _extents = value; }
    public Vector3 min { get => _center - _extents; set => SetMinMax(value, max); }
    public Vector3 max { get => _center + _extents; set => SetMinMax(min, value); }

    public void SetMinMax(Vector3 min, Vector3 max) { _extents = (max - min) * 0.5f; _center = min + _extents; }
    public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }
    public void Encapsulate(Bounds bounds) { Encapsulate(bounds.center - bounds.extents); Encapsulate(bounds.center + bounds.extents); }

    public bool Contains(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }
}

public struct Rect
{
    float _x, _y, _w, _h;

    public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }

    public float x { get => _x; set => _x = value; }
    public float y { get => _y; set => _y = value; }
    public float width { get => _w; set => _w = value; }
    public float height { get => _h; set => _h = value; }
    public Vector2 position { get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
    public Vector2 size { get => new Vector2(_w, _h); set { _w = value.x; _h = value.y; } }
    public Vector2 center
    {
        get => new Vector2(_x + _w / 2f, _y + _h / 2f);
        set { _x = value.x - _w / 2f; _y = value.y - _h / 2f; }
    }
    public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
    // Setting a min edge keeps the max edge where it is; setting a max edge changes the size.
    public float xMin { get => _x; set { float old = xMax; _x = value; _w = old - _x; } }
    public float yMin { get => _y; set { float old = yMax; _y = value; _h = old - _y; } }
    public float xMax { get => _w + _x; set => _w = value - _x; }
    public float yMax { get => _h + _y; set => _h = value - _y; }

    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
}

public class RectOffset
{
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
}

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI * 2f / 360f;
    public const float Rad2Deg = 1f / Deg2Rad;
    public static readonly float Epsilon = float.Epsilon;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Acos(float f) => (float)Math.Acos(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Exp(float power) => (float)Math.Exp(power);

    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int value) => Math.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;

    // Round and RoundToInt round halves to even, as the engine does.
    public static float Floor(float f) => (float)Math.Floor(f);
    public static float Round(float f) => (float)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
    public static bool Approximately(float a, float b) =>
        Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        return d > 180f ? d - 360f : d;
    }

    // Gradient noise (Perlin's improved noise, 2D) over a fixed shuffled lattice, scaled into 0..1.
    static readonly int[] perm = BuildPermutation();
    static int[] BuildPermutation()
    {
        var p = new int[256];
        for (int i = 0; i < 256; i++) p[i] = i;
        uint s = 0x2545F491u;
        for (int i = 255; i > 0; i--)
        {
            s = s * 1664525u + 1013904223u;
            int j = (int)((s >> 8) % (uint)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        var q = new int[512];
        for (int i = 0; i < 512; i++) q[i] = p[i & 255];
        return q;
    }
    static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    static double Grad(int hash, double x, double y)
    {
        const double d = 0.70710678118654752;
        switch (hash & 7)
        {
            case 0: return x;
            case 1: return -x;
            case 2: return y;
            case 3: return -y;
            case 4: return (x + y) * d;
            case 5: return (x - y) * d;
            case 6: return (-x + y) * d;
            default: return (-x - y) * d;
        }
    }
    /// <summary>
    /// The lattice and gradients belong to this stub, so for the same x and y the values do not
    /// match the engine's PerlinNoise. The result is also clamped into 0..1, whereas the engine's
    /// can fall slightly below 0 or rise slightly above 1.
    /// </summary>
    public static float PerlinNoise(float x, float y)
    {
        double fx = Math.Floor(x), fy = Math.Floor(y);
        int X = (int)((long)fx & 255), Y = (int)((long)fy & 255);
        double xf = x - fx, yf = y - fy, u = Fade(xf), v = Fade(yf);
        int aa = perm[perm[X] + Y], ab = perm[perm[X] + Y + 1], ba = perm[perm[X + 1] + Y], bb = perm[perm[X + 1] + Y + 1];
        double x1 = Grad(aa, xf, yf) + u * (Grad(ba, xf - 1, yf) - Grad(aa, xf, yf));
        double x2 = Grad(ab, xf, yf - 1) + u * (Grad(bb, xf - 1, yf - 1) - Grad(ab, xf, yf - 1));
        double n = x1 + v * (x2 - x1); // within about -0.71..0.71
        return Clamp01((float)(0.5 + n * 0.70710678));
    }
}
