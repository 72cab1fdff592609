// Stand-in for Managed DirectX 9: Microsoft.DirectX math types (D3DX conventions: row vectors v' = v*M,
// row-major matrices, left-handed helpers), GraphicsStream over unmanaged memory, DirectXException.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.DirectX
{
    public class DirectXException : Exception
    {
        public DirectXException() { }
        public DirectXException(string message) : base(message) { }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Empty => new Vector2();
        public override string ToString() => $"X: {X} Y: {Y}";
    }

    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Empty => new Vector3();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float s) => new Vector3(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(float s, Vector3 v) => v * s;
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 397 ^ Z.GetHashCode() * 7919;
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z}";

        public static Vector3 Add(Vector3 a, Vector3 b) => a + b;
        public static Vector3 Subtract(Vector3 a, Vector3 b) => a - b;
        public static Vector3 Multiply(Vector3 v, float s) => v * s;
        public static Vector3 Scale(Vector3 v, float s) => v * s;
        public static Vector3 Minimize(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static Vector3 Maximize(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static float LengthSq(Vector3 v) => Dot(v, v);
        public static float Length(Vector3 v) => (float)Math.Sqrt(Dot(v, v));
        public float LengthSq() => LengthSq(this);
        public float Length() => Length(this);

        public static Vector3 Normalize(Vector3 v)
        {
            float l = Length(v);
            return l == 0 ? new Vector3() : v * (1 / l);
        }

        public void Normalize() => this = Normalize(this);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float s) => a + (b - a) * s;

        public static Vector3 Hermite(Vector3 p1, Vector3 t1, Vector3 p2, Vector3 t2, float s)
        {
            float s2 = s * s, s3 = s2 * s;
            return p1 * (2 * s3 - 3 * s2 + 1) + t1 * (s3 - 2 * s2 + s) + p2 * (-2 * s3 + 3 * s2) + t2 * (s3 - s2);
        }

        public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
        {
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            return new Vector3((v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41) / w,
                (v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42) / w,
                (v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43) / w);
        }

        public static Vector3[] TransformCoordinate(Vector3[] v, Matrix m) => Array.ConvertAll(v, x => TransformCoordinate(x, m));
        public void TransformCoordinate(Matrix m) => this = TransformCoordinate(this, m);

        public static Vector3 TransformNormal(Vector3 v, Matrix m) => new Vector3(v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
            v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32, v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);

        public void TransformNormal(Matrix m) => this = TransformNormal(this, m);

        public static Vector3 Project(Vector3 v, object viewport, Matrix projection, Matrix view, Matrix world)
        {
            var vp = (Viewport)viewport;
            Vector3 c = TransformCoordinate(v, world * view * projection);
            return new Vector3(vp.X + (1 + c.X) * vp.Width / 2, vp.Y + (1 - c.Y) * vp.Height / 2, vp.MinZ + c.Z * (vp.MaxZ - vp.MinZ));
        }

        public void Project(object viewport, Matrix projection, Matrix view, Matrix world) => this = Project(this, viewport, projection, view, world);

        public static Vector3 Unproject(Vector3 v, object viewport, Matrix projection, Matrix view, Matrix world)
        {
            var vp = (Viewport)viewport;
            var c = new Vector3(2 * (v.X - vp.X) / vp.Width - 1, 1 - 2 * (v.Y - vp.Y) / vp.Height, (v.Z - vp.MinZ) / (vp.MaxZ - vp.MinZ));
            return TransformCoordinate(c, Matrix.Invert(world * view * projection));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z} W: {W}";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Quaternion
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z} W: {W}";

        public static Quaternion RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            float sy = (float)Math.Sin(yaw / 2), cy = (float)Math.Cos(yaw / 2);
            float sp = (float)Math.Sin(pitch / 2), cp = (float)Math.Cos(pitch / 2);
            float sr = (float)Math.Sin(roll / 2), cr = (float)Math.Cos(roll / 2);
            return new Quaternion(cy * sp * cr + sy * cp * sr, sy * cp * cr - cy * sp * sr,
                cy * cp * sr - sy * sp * cr, cy * cp * cr + sy * sp * sr);
        }

        public static Quaternion RotationMatrix(Matrix m)
        {
            float t = m.M11 + m.M22 + m.M33 + 1, s;
            if (t > 1)
            {
                s = 2 * (float)Math.Sqrt(t);
                return new Quaternion((m.M23 - m.M32) / s, (m.M31 - m.M13) / s, (m.M12 - m.M21) / s, s / 4);
            }
            if (m.M11 >= m.M22 && m.M11 >= m.M33)
            {
                s = 2 * (float)Math.Sqrt(1 + m.M11 - m.M22 - m.M33);
                return new Quaternion(s / 4, (m.M12 + m.M21) / s, (m.M13 + m.M31) / s, (m.M23 - m.M32) / s);
            }
            if (m.M22 >= m.M33)
            {
                s = 2 * (float)Math.Sqrt(1 + m.M22 - m.M11 - m.M33);
                return new Quaternion((m.M12 + m.M21) / s, s / 4, (m.M23 + m.M32) / s, (m.M31 - m.M13) / s);
            }
            s = 2 * (float)Math.Sqrt(1 + m.M33 - m.M11 - m.M22);
            return new Quaternion((m.M13 + m.M31) / s, (m.M23 + m.M32) / s, s / 4, (m.M12 - m.M21) / s);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            float dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W, sign = 1, ka = 1 - t, kb = t;
            if (dot < 0)
            {
                sign = -1;
                dot = -dot;
            }
            if (1 - dot > 0.001f)
            {
                double theta = Math.Acos(dot), st = Math.Sin(theta);
                ka = (float)(Math.Sin(theta * ka) / st);
                kb = (float)(Math.Sin(theta * kb) / st);
            }
            kb *= sign;
            return new Quaternion(ka * a.X + kb * b.X, ka * a.Y + kb * b.Y, ka * a.Z + kb * b.Z, ka * a.W + kb * b.W);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Plane
    {
        public float A, B, C, D;

        public Plane(float a, float b, float c, float d) { A = a; B = b; C = c; D = d; }
        public float Dot(Vector3 v) => A * v.X + B * v.Y + C * v.Z + D;

        public void Normalize()
        {
            float l = (float)Math.Sqrt(A * A + B * B + C * C);
            this = l == 0 ? new Plane() : new Plane(A / l, B / l, C / l, D / l);
        }

        public static Plane FromPoints(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Vector3 n = Vector3.Normalize(Vector3.Cross(p2 - p1, p3 - p1));
            return new Plane(n.X, n.Y, n.Z, -Vector3.Dot(p1, n));
        }

        // Point where the line through v1 and v2 meets the plane (zero vector if parallel).
        public static Vector3 IntersectLine(Plane p, Vector3 v1, Vector3 v2)
        {
            Vector3 d = v2 - v1, n = new Vector3(p.A, p.B, p.C);
            float nd = Vector3.Dot(n, d);
            return nd == 0 ? new Vector3() : v1 - d * (p.Dot(v1) / nd);
        }

        public override string ToString() => $"A: {A} B: {B} C: {C} D: {D}";
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Zero => new Matrix();
        public static Matrix Identity => new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        public static Matrix operator +(Matrix a, Matrix b)
        {
            float* pa = &a.M11, pb = &b.M11;
            for (int i = 0; i < 16; i++)
                pa[i] += pb[i];
            return a;
        }

        public static Matrix Multiply(Matrix a, Matrix b)
        {
            Matrix r = new Matrix();
            float* pa = &a.M11, pb = &b.M11, pr = &r.M11;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    pr[i * 4 + j] = pa[i * 4] * pb[j] + pa[i * 4 + 1] * pb[4 + j] + pa[i * 4 + 2] * pb[8 + j] + pa[i * 4 + 3] * pb[12 + j];
            return r;
        }

        public static Matrix operator *(Matrix a, Matrix b) => Multiply(a, b);

        public static bool operator ==(Matrix a, Matrix b)
        {
            float* pa = &a.M11, pb = &b.M11;
            for (int i = 0; i < 16; i++)
                if (pa[i] != pb[i])
                    return false;
            return true;
        }

        public static bool operator !=(Matrix a, Matrix b) => !(a == b);
        public override bool Equals(object o) => o is Matrix m && m == this;

        public override int GetHashCode()
        {
            Matrix m = this;
            float* p = &m.M11;
            int h = 0;
            for (int i = 0; i < 16; i++)
                h = h * 31 + p[i].GetHashCode();
            return h;
        }

        public static Matrix TransposeMatrix(Matrix m)
        {
            Matrix r = new Matrix();
            float* pm = &m.M11, pr = &r.M11;
            for (int i = 0; i < 16; i++)
                pr[i] = pm[(i % 4) * 4 + i / 4];
            return r;
        }

        // General 4x4 inverse (Gauss-Jordan with partial pivoting).
        public static Matrix Invert(Matrix m)
        {
            float* pm = &m.M11;
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                    a[i, j] = pm[i * 4 + j];
                a[i, 4 + i] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[i, c]) > Math.Abs(a[p, c]))
                        p = i;
                for (int j = 0; j < 8; j++)
                {
                    double t = a[c, j];
                    a[c, j] = a[p, j];
                    a[p, j] = t;
                }
                double d = a[c, c];
                for (int j = 0; j < 8; j++)
                    a[c, j] /= d;
                for (int i = 0; i < 4; i++)
                {
                    double f = a[i, c];
                    if (i != c && f != 0)
                        for (int j = 0; j < 8; j++)
                            a[i, j] -= f * a[c, j];
                }
            }
            Matrix r = new Matrix();
            float* pr = &r.M11;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    pr[i * 4 + j] = (float)a[i, 4 + j];
            return r;
        }

        public void Invert() => this = Invert(this);

        public static Matrix Translation(float x, float y, float z)
        {
            Matrix r = Identity;
            r.M41 = x;
            r.M42 = y;
            r.M43 = z;
            return r;
        }

        public static Matrix Translation(Vector3 v) => Translation(v.X, v.Y, v.Z);

        // Reflection through a plane (normalized first): p' = p - 2 (n.p + d) n, as a row-vector matrix.
        public static Matrix Reflect(Plane plane)
        {
            plane.Normalize();
            float a = plane.A, b = plane.B, c = plane.C, d = plane.D;
            return new Matrix
            {
                M11 = 1 - 2 * a * a, M12 = -2 * a * b, M13 = -2 * a * c,
                M21 = -2 * b * a, M22 = 1 - 2 * b * b, M23 = -2 * b * c,
                M31 = -2 * c * a, M32 = -2 * c * b, M33 = 1 - 2 * c * c,
                M41 = -2 * d * a, M42 = -2 * d * b, M43 = -2 * d * c, M44 = 1
            };
        }

        public static Matrix Scaling(float x, float y, float z) => new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1 };
        public static Matrix Scaling(Vector3 v) => Scaling(v.X, v.Y, v.Z);

        public static Matrix RotationX(float a)
        {
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            return new Matrix { M11 = 1, M22 = c, M23 = s, M32 = -s, M33 = c, M44 = 1 };
        }

        public static Matrix RotationY(float a)
        {
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            return new Matrix { M11 = c, M13 = -s, M22 = 1, M31 = s, M33 = c, M44 = 1 };
        }

        public static Matrix RotationZ(float a)
        {
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            return new Matrix { M11 = c, M12 = s, M21 = -s, M22 = c, M33 = 1, M44 = 1 };
        }

        public static Matrix RotationAxis(Vector3 axis, float angle)
        {
            Vector3 v = Vector3.Normalize(axis);
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1 - c;
            return new Matrix
            {
                M11 = t * v.X * v.X + c, M12 = t * v.X * v.Y + s * v.Z, M13 = t * v.X * v.Z - s * v.Y,
                M21 = t * v.X * v.Y - s * v.Z, M22 = t * v.Y * v.Y + c, M23 = t * v.Y * v.Z + s * v.X,
                M31 = t * v.X * v.Z + s * v.Y, M32 = t * v.Y * v.Z - s * v.X, M33 = t * v.Z * v.Z + c, M44 = 1
            };
        }

        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll) => RotationZ(roll) * RotationX(pitch) * RotationY(yaw);

        public static Matrix RotationQuaternion(Quaternion q)
        {
            float x = q.X, y = q.Y, z = q.Z, w = q.W;
            return new Matrix
            {
                M11 = 1 - 2 * (y * y + z * z), M12 = 2 * (x * y + z * w), M13 = 2 * (x * z - y * w),
                M21 = 2 * (x * y - z * w), M22 = 1 - 2 * (x * x + z * z), M23 = 2 * (y * z + x * w),
                M31 = 2 * (x * z + y * w), M32 = 2 * (y * z - x * w), M33 = 1 - 2 * (x * x + y * y), M44 = 1
            };
        }

        // D3DXMatrixAffineTransformation: scale, rotate about the centre, translate.
        public void AffineTransformation(float scaling, Vector3 rotationCenter, Quaternion rotation, Vector3 translation)
        {
            this = Scaling(scaling, scaling, scaling) * Translation(-rotationCenter) * RotationQuaternion(rotation)
                * Translation(rotationCenter + translation);
        }

        public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(at - eye), x = Vector3.Normalize(Vector3.Cross(up, z)), y = Vector3.Cross(z, x);
            return new Matrix
            {
                M11 = x.X, M12 = y.X, M13 = z.X,
                M21 = x.Y, M22 = y.Y, M23 = z.Y,
                M31 = x.Z, M32 = y.Z, M33 = z.Z,
                M41 = -Vector3.Dot(x, eye), M42 = -Vector3.Dot(y, eye), M43 = -Vector3.Dot(z, eye), M44 = 1
            };
        }

        public static Matrix PerspectiveFovLH(float fovy, float aspect, float zn, float zf)
        {
            float ys = 1 / (float)Math.Tan(fovy / 2);
            return new Matrix { M11 = ys / aspect, M22 = ys, M33 = zf / (zf - zn), M34 = 1, M43 = -zn * zf / (zf - zn) };
        }

        public override string ToString() => $"{M11} {M12} {M13} {M14}; {M21} {M22} {M23} {M24}; {M31} {M32} {M33} {M34}; {M41} {M42} {M43} {M44}";
    }

    // Stream over a block of unmanaged memory (locked buffers, compiled shaders, adjacency).
    public unsafe class GraphicsStream : Stream
    {
        readonly byte* data;
        readonly long length;
        readonly bool canRead, canWrite;
        long position;

        public GraphicsStream(IntPtr dataPointer, long length, bool canRead, bool canWrite)
        {
            data = (byte*)dataPointer;
            this.length = length;
            this.canRead = canRead;
            this.canWrite = canWrite;
        }

        public void* InternalDataPointer => data;
        public IntPtr InternalData => (IntPtr)data;
        public override bool CanRead => canRead;
        public override bool CanWrite => canWrite;
        public override bool CanSeek => true;
        public override long Length => length;
        public override long Position { get => position; set => position = value; }
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin)
        {
            position = (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? position : length) + offset;
            return position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Max(0, Math.Min(count, length - position));
            Marshal.Copy((IntPtr)(data + position), buffer, offset, count);
            position += count;
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Marshal.Copy(buffer, offset, (IntPtr)(data + position), count);
            position += count;
        }

        // Copies raw bytes between the stream and a pinned array of blittable elements.
        void Transfer(Array a, bool toStream)
        {
            long size = (long)a.Length * Marshal.SizeOf(a.GetType().GetElementType());
            GCHandle h = GCHandle.Alloc(a, GCHandleType.Pinned);
            try
            {
                byte* p = (byte*)h.AddrOfPinnedObject();
                if (toStream)
                    Buffer.MemoryCopy(p, data + position, size, size);
                else
                    Buffer.MemoryCopy(data + position, p, size, size);
            }
            finally
            {
                h.Free();
            }
            position += size;
        }

        public void Write(Array value) => Transfer(value, true);

        public void Write(ValueType value)
        {
            Array a = Array.CreateInstance(value.GetType(), 1);
            a.SetValue(value, 0);
            Transfer(a, true);
        }

        // Reads one value of a blittable type, or an array of it when ranks are given.
        public object Read(Type returnType, params int[] ranks)
        {
            bool single = ranks == null || ranks.Length == 0;
            Array a = Array.CreateInstance(returnType, single ? new[] { 1 } : ranks);
            Transfer(a, false);
            return single ? a.GetValue(0) : a;
        }
    }
}
