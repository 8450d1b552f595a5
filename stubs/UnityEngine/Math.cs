// Stand-in for the Unity engine's math types (Vector2/3/4, Quaternion, Matrix4x4, Color, Color32, Bounds,
// BoneWeight, Rect, Mathf) and for Unity.Mathematics.float3, with Unity's conventions: column vectors,
// [row, column] matrix indexing, Euler angles applied Z, X, then Y, and clamped Lerp.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public float magnitude => MathF.Sqrt(Dot(this, this));
        /// <summary>
        /// The cut-off is 1e-12 here. Unity's Vector3.normalized uses 1e-5, so very short vectors
        /// that Unity turns to zero are still normalised in this stub.
        /// </summary>
        public Vector3 normalized => magnitude > 1e-12f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0);
        public static Vector4 Lerp(Vector4 a, Vector4 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
        }
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float degrees, int axis)
            {
                float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
                return new(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0, MathF.Cos(half));
            }
            return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        }
    }

    public struct Matrix4x4
    {
        [InlineArray(16)] private struct Cells { private float first; }
        private Cells cells;

        public float this[int row, int column] { get => cells[row * 4 + column]; set => cells[row * 4 + column] = value; }

        public static Matrix4x4 identity { get { var m = new Matrix4x4(); for (int i = 0; i < 4; i++) m[i, i] = 1; return m; } }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++) m[r, c] += a[r, k] * b[k, c];
            return m;
        }

        public Vector4 GetColumn(int c) => new(this[0, c], this[1, c], this[2, c], this[3, c]);
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
        public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);

        public static Matrix4x4 TRS(Vector3 position, Quaternion q, Vector3 scale)
        {
            var m = identity;
            float[,] r =
            {
                { 1 - 2 * (q.y * q.y + q.z * q.z), 2 * (q.x * q.y - q.z * q.w), 2 * (q.x * q.z + q.y * q.w) },
                { 2 * (q.x * q.y + q.z * q.w), 1 - 2 * (q.x * q.x + q.z * q.z), 2 * (q.y * q.z - q.x * q.w) },
                { 2 * (q.x * q.z - q.y * q.w), 2 * (q.y * q.z + q.x * q.w), 1 - 2 * (q.x * q.x + q.y * q.y) }
            };
            float[] s = { scale.x, scale.y, scale.z }, p = { position.x, position.y, position.z };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) m[i, j] = r[i, j] * s[j];
                m[i, 3] = p[i];
            }
            return m;
        }

        public Quaternion rotation
        {
            get
            {
                Vector3 s = lossyScale;
                float m00 = this[0, 0] / s.x, m11 = this[1, 1] / s.y, m22 = this[2, 2] / s.z;
                float m01 = this[0, 1] / s.y, m10 = this[1, 0] / s.x, m02 = this[0, 2] / s.z, m20 = this[2, 0] / s.x, m12 = this[1, 2] / s.z, m21 = this[2, 1] / s.y;
                float w = MathF.Sqrt(MathF.Max(0, 1 + m00 + m11 + m22)) / 2, x = MathF.Sqrt(MathF.Max(0, 1 + m00 - m11 - m22)) / 2;
                float y = MathF.Sqrt(MathF.Max(0, 1 - m00 + m11 - m22)) / 2, z = MathF.Sqrt(MathF.Max(0, 1 - m00 - m11 + m22)) / 2;
                return new(MathF.CopySign(x, m21 - m12), MathF.CopySign(y, m02 - m20), MathF.CopySign(z, m10 - m01), w);
            }
        }

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix4x4 inverse
        {
            get
            {
                Matrix4x4 a = this, result = identity;
                for (int c = 0; c < 4; c++)
                {
                    int pivot = c;
                    for (int r = c + 1; r < 4; r++) if (MathF.Abs(a[r, c]) > MathF.Abs(a[pivot, c])) pivot = r;
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c, k], a[pivot, k]) = (a[pivot, k], a[c, k]);
                        (result[c, k], result[pivot, k]) = (result[pivot, k], result[c, k]);
                    }
                    float d = a[c, c];
                    for (int k = 0; k < 4; k++) { a[c, k] /= d; result[c, k] /= d; }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        float f = a[r, c];
                        for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; result[r, k] -= f * result[c, k]; }
                    }
                }
                return result;
            }
        }
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator /(Color x, float f) => new(x.r / f, x.g / f, x.b / f, x.a / f);
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c)
        {
            static byte Byte(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);
            return new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        }
    }

    public struct Color32(byte r, byte g, byte b, byte a)
    {
        public byte r = r, g = g, b = b, a = a;
    }

    public struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 center = center, size = size;
        public Vector3 extents => size * .5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        public void Expand(Vector3 amount) => size += amount;
        private void SetMinMax(Vector3 low, Vector3 high) { center = (low + high) * .5f; size = high - low; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Max(params float[] values) => values.Length == 0 ? 0 : System.Linq.Enumerable.Max(values);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float value) => MathF.Abs(value);
        public static float Sign(float value) => value >= 0f ? 1f : -1f;
        public static float Round(float value) => MathF.Round(value);
        public static int RoundToInt(float value) => (int)MathF.Round(value);
    }
}

namespace Unity.Mathematics
{
    public struct float3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
    }
}
