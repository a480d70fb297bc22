// Stand-in for Managed DirectX 9 (it is not the real library): Microsoft.DirectX.Vector3.
// Computed for real: the game's collisions, scanning, picking and projectiles read these results.
// Conventions are DirectX's: left-handed coordinates and row vectors (v * M).
using System;
using System.Globalization;
using Microsoft.DirectX.Direct3D;
using N = System.Numerics;

namespace Microsoft.DirectX
{
    /// <summary>A three-component vector of floats.</summary>
    [Serializable]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float valueX, float valueY, float valueZ)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
        }

        /// <summary>The zero vector.</summary>
        public static Vector3 Empty
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public float Length()
        {
            return ToNumerics().Length();
        }

        /// <summary>Adds <paramref name="source"/> to this vector.</summary>
        public void Add(Vector3 source)
        {
            X += source.X;
            Y += source.Y;
            Z += source.Z;
        }

        /// <summary>Sets each component to the larger of this and <paramref name="source"/>.</summary>
        public void Maximize(Vector3 source)
        {
            X = Math.Max(X, source.X);
            Y = Math.Max(Y, source.Y);
            Z = Math.Max(Z, source.Z);
        }

        /// <summary>Makes this vector unit length, keeping its direction.</summary>
        public void Normalize()
        {
            this = Normalize(this);
        }

        /// <summary>Transforms this point by <paramref name="sourceMatrix"/> (w = 1, divided by the resulting w).</summary>
        public void TransformCoordinate(Matrix sourceMatrix)
        {
            this = TransformCoordinate(this, sourceMatrix);
        }

        /// <summary>Turns this window-space point back into object space.</summary>
        public void Unproject(Viewport viewport, Matrix projection, Matrix view, Matrix world)
        {
            this = Unproject(this, viewport, projection, view, world);
        }

        public static Vector3 Subtract(Vector3 left, Vector3 right)
        {
            return left - right;
        }

        /// <summary>The unit vector in the direction of <paramref name="source"/>.</summary>
        public static Vector3 Normalize(Vector3 source)
        {
            return FromNumerics(N.Vector3.Normalize(source.ToNumerics()));
        }

        /// <summary>The point v1 + f (v2 - v1) + g (v3 - v1).</summary>
        public static Vector3 BaryCentric(Vector3 v1, Vector3 v2, Vector3 v3, float f, float g)
        {
            return v1 + (v2 - v1) * f + (v3 - v1) * g;
        }

        /// <summary>(x, y, z, 1) * M, divided by the resulting w.</summary>
        public static Vector3 TransformCoordinate(Vector3 source, Matrix sourceMatrix)
        {
            N.Vector4 result = N.Vector4.Transform(new N.Vector4(source.X, source.Y, source.Z, 1f), sourceMatrix.ToNumerics());
            return new Vector3(result.X / result.W, result.Y / result.W, result.Z / result.W);
        }

        /// <summary>Transforms every point of <paramref name="vector"/>; the source array is not changed.</summary>
        public static Vector3[] TransformCoordinate(Vector3[] vector, Matrix sourceMatrix)
        {
            if (vector == null)
            {
                throw new ArgumentNullException("vector");
            }

            Vector3[] result = new Vector3[vector.Length];
            for (int i = 0; i < vector.Length; i++)
            {
                result[i] = TransformCoordinate(vector[i], sourceMatrix);
            }
            return result;
        }

        /// <summary>
        /// Projects an object-space point into the viewport: window X and Y in pixels (Y down), Z
        /// mapped into MinZ..MaxZ.
        /// </summary>
        public static Vector3 Project(Vector3 v, Viewport viewport, Matrix projection, Matrix view, Matrix world)
        {
            Vector3 clip = TransformCoordinate(v, world * view * projection);
            return new Vector3(
                viewport.X + (1f + clip.X) * viewport.Width / 2f,
                viewport.Y + (1f - clip.Y) * viewport.Height / 2f,
                viewport.MinZ + clip.Z * (viewport.MaxZ - viewport.MinZ));
        }

        /// <summary>The inverse of <see cref="Project"/>: window coordinates back to object space.</summary>
        public static Vector3 Unproject(Vector3 v, Viewport viewport, Matrix projection, Matrix view, Matrix world)
        {
            Matrix inverse = Matrix.Invert(world * view * projection);
            Vector3 clip = new Vector3(
                2f * (v.X - viewport.X) / viewport.Width - 1f,
                1f - 2f * (v.Y - viewport.Y) / viewport.Height,
                (v.Z - viewport.MinZ) / (viewport.MaxZ - viewport.MinZ));
            return TransformCoordinate(clip, inverse);
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public static Vector3 operator -(Vector3 vec)
        {
            return new Vector3(-vec.X, -vec.Y, -vec.Z);
        }

        public static Vector3 operator *(Vector3 left, float right)
        {
            return new Vector3(left.X * right, left.Y * right, left.Z * right);
        }

        public static bool operator ==(Vector3 left, Vector3 right)
        {
            return left.X == right.X && left.Y == right.Y && left.Z == right.Z;
        }

        public static bool operator !=(Vector3 left, Vector3 right)
        {
            return !(left == right);
        }

        public override bool Equals(object compare)
        {
            return compare is Vector3 && this == (Vector3)compare;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "X: {0} Y: {1} Z: {2}", X, Y, Z);
        }

        internal N.Vector3 ToNumerics()
        {
            return new N.Vector3(X, Y, Z);
        }

        internal static Vector3 FromNumerics(N.Vector3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }
    }
}
