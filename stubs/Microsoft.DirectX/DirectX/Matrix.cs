// Stand-in for Managed DirectX 9 (it is not the real library): Microsoft.DirectX.Matrix.
// Computed for real (camera, frustum, object placement, shadows). DirectX conventions: row vectors
// multiplied on the left (v * M), translation in M41..M43, left-handed view and projection.
// Products and inverses are handed to System.Numerics.Matrix4x4, which uses the same layout.
using System;
using N = System.Numerics;

namespace Microsoft.DirectX
{
    /// <summary>A 4x4 matrix of floats, row-major, for row vectors.</summary>
    [Serializable]
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { return FromNumerics(N.Matrix4x4.Identity); }
        }

        public static Matrix Translation(float offsetX, float offsetY, float offsetZ)
        {
            return FromNumerics(N.Matrix4x4.CreateTranslation(offsetX, offsetY, offsetZ));
        }

        public static Matrix Translation(Vector3 offset)
        {
            return Translation(offset.X, offset.Y, offset.Z);
        }

        /// <summary>Rotation about X by <paramref name="angle"/> radians: +Y turns toward +Z.</summary>
        public static Matrix RotationX(float angle)
        {
            return FromNumerics(N.Matrix4x4.CreateRotationX(angle));
        }

        /// <summary>Rotation about Y by <paramref name="angle"/> radians: +Z turns toward +X.</summary>
        public static Matrix RotationY(float angle)
        {
            return FromNumerics(N.Matrix4x4.CreateRotationY(angle));
        }

        public static Matrix Scaling(float sx, float sy, float sz)
        {
            return FromNumerics(N.Matrix4x4.CreateScale(sx, sy, sz));
        }

        /// <summary>left * right: applying the result is applying left, then right.</summary>
        public static Matrix Multiply(Matrix left, Matrix right)
        {
            return FromNumerics(N.Matrix4x4.Multiply(left.ToNumerics(), right.ToNumerics()));
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            return Multiply(left, right);
        }

        /// <summary>The inverse; a singular matrix gives all components NaN.</summary>
        public static Matrix Invert(Matrix source)
        {
            N.Matrix4x4 result;
            N.Matrix4x4.Invert(source.ToNumerics(), out result);
            return FromNumerics(result);
        }

        /// <summary>Replaces this matrix with its inverse.</summary>
        public void Invert()
        {
            this = Invert(this);
        }

        /// <summary>Left-handed view matrix: the camera at <paramref name="cameraPosition"/> looking at <paramref name="cameraTarget"/>.</summary>
        public static Matrix LookAtLH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            N.Vector3 eye = cameraPosition.ToNumerics();
            N.Vector3 zAxis = N.Vector3.Normalize(cameraTarget.ToNumerics() - eye);
            N.Vector3 xAxis = N.Vector3.Normalize(N.Vector3.Cross(cameraUpVector.ToNumerics(), zAxis));
            N.Vector3 yAxis = N.Vector3.Cross(zAxis, xAxis);

            Matrix m = Identity;
            m.M11 = xAxis.X; m.M12 = yAxis.X; m.M13 = zAxis.X;
            m.M21 = xAxis.Y; m.M22 = yAxis.Y; m.M23 = zAxis.Y;
            m.M31 = xAxis.Z; m.M32 = yAxis.Z; m.M33 = zAxis.Z;
            m.M41 = -N.Vector3.Dot(xAxis, eye);
            m.M42 = -N.Vector3.Dot(yAxis, eye);
            m.M43 = -N.Vector3.Dot(zAxis, eye);
            return m;
        }

        /// <summary>
        /// Left-handed perspective projection: vertical field of view in radians, aspect ratio
        /// width / height; view-space Z from znearPlane..zfarPlane maps to depth 0..1.
        /// </summary>
        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            float yScale = (float)(1.0 / Math.Tan(fieldOfViewY / 2.0));
            float xScale = yScale / aspectRatio;
            float depth = zfarPlane / (zfarPlane - znearPlane);

            Matrix m = new Matrix();
            m.M11 = xScale;
            m.M22 = yScale;
            m.M33 = depth;
            m.M34 = 1f;
            m.M43 = -znearPlane * depth;
            return m;
        }

        /// <summary>
        /// Replaces this matrix with one that flattens geometry onto <paramref name="plane"/> as
        /// seen from <paramref name="light"/> (W = 0: a directional light coming from that
        /// direction; W = 1: a point light at that position).
        /// </summary>
        public void Shadow(Vector4 light, Plane plane)
        {
            float length = (float)Math.Sqrt(plane.A * plane.A + plane.B * plane.B + plane.C * plane.C);
            float a = plane.A / length, b = plane.B / length, c = plane.C / length, d = plane.D / length;
            float dot = -(a * light.X + b * light.Y + c * light.Z + d * light.W);

            M11 = a * light.X + dot; M12 = a * light.Y;       M13 = a * light.Z;       M14 = a * light.W;
            M21 = b * light.X;       M22 = b * light.Y + dot; M23 = b * light.Z;       M24 = b * light.W;
            M31 = c * light.X;       M32 = c * light.Y;       M33 = c * light.Z + dot; M34 = c * light.W;
            M41 = d * light.X;       M42 = d * light.Y;       M43 = d * light.Z;       M44 = d * light.W + dot;
        }

        internal N.Matrix4x4 ToNumerics()
        {
            return new N.Matrix4x4(
                M11, M12, M13, M14,
                M21, M22, M23, M24,
                M31, M32, M33, M34,
                M41, M42, M43, M44);
        }

        internal static Matrix FromNumerics(N.Matrix4x4 m)
        {
            Matrix result;
            result.M11 = m.M11; result.M12 = m.M12; result.M13 = m.M13; result.M14 = m.M14;
            result.M21 = m.M21; result.M22 = m.M22; result.M23 = m.M23; result.M24 = m.M24;
            result.M31 = m.M31; result.M32 = m.M32; result.M33 = m.M33; result.M34 = m.M34;
            result.M41 = m.M41; result.M42 = m.M42; result.M43 = m.M43; result.M44 = m.M44;
            return result;
        }
    }
}
