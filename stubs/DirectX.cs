// Stand-in for the math types of Direct3D Mobile (Microsoft.WindowsMobile.DirectX), which this
// machine lacks. Only what the program calls, with Direct3D's row-vector, left-handed conventions.
using System;

namespace Microsoft.WindowsMobile.DirectX
{
    public struct Vector3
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

        internal static Vector3 Normalize(Vector3 v)
        {
            float length = (float)Math.Sqrt(Dot(v, v));
            return new Vector3(v.X / length, v.Y / length, v.Z / length);
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        internal static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }

    /// <summary>
    /// A 4x4 matrix for row vectors: a point p becomes p * M, so A * B applies A first.
    /// </summary>
    public struct Matrix
    {
        /// <summary>
        /// Unlike Direct3D's Matrix, whose default value is all zeros, a Matrix made with new
        /// Matrix() or default here has no array, so multiplying or transforming it throws
        /// NullReferenceException.
        /// </summary>
        private float[,] m;

        private Matrix(float[,] values)
        {
            m = values;
        }

        internal static Matrix Identity
        {
            get { return Scaling(new Vector3(1f, 1f, 1f)); }
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[,] r = new float[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += a.m[i, k] * b.m[k, j];
            return new Matrix(r);
        }

        /// <summary>
        /// Transforms the point (x, y, z, 1) into (x', y', z', w').
        /// </summary>
        internal float[] Transform(float x, float y, float z)
        {
            float[] r = new float[4];
            for (int j = 0; j < 4; j++)
                r[j] = x * m[0, j] + y * m[1, j] + z * m[2, j] + m[3, j];
            return r;
        }

        public static Matrix Translation(Vector3 v)
        {
            return new Matrix(new float[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { v.X, v.Y, v.Z, 1 } });
        }

        public static Matrix Scaling(Vector3 v)
        {
            return new Matrix(new float[,] { { v.X, 0, 0, 0 }, { 0, v.Y, 0, 0 }, { 0, 0, v.Z, 0 }, { 0, 0, 0, 1 } });
        }

        public static Matrix RotationX(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return new Matrix(new float[,] { { 1, 0, 0, 0 }, { 0, c, s, 0 }, { 0, -s, c, 0 }, { 0, 0, 0, 1 } });
        }

        public static Matrix RotationY(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return new Matrix(new float[,] { { c, 0, -s, 0 }, { 0, 1, 0, 0 }, { s, 0, c, 0 }, { 0, 0, 0, 1 } });
        }

        public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(new Vector3(at.X - eye.X, at.Y - eye.Y, at.Z - eye.Z));
            Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
            Vector3 y = Vector3.Cross(z, x);
            return new Matrix(new float[,] {
                { x.X, y.X, z.X, 0 },
                { x.Y, y.Y, z.Y, 0 },
                { x.Z, y.Z, z.Z, 0 },
                { -Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1 } });
        }

        public static Matrix PerspectiveOffCenterLH(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            return new Matrix(new float[,] {
                { 2 * zNear / (right - left), 0, 0, 0 },
                { 0, 2 * zNear / (top - bottom), 0, 0 },
                { (left + right) / (left - right), (top + bottom) / (bottom - top), zFar / (zFar - zNear), 1 },
                { 0, 0, zNear * zFar / (zNear - zFar), 0 } });
        }
    }
}
