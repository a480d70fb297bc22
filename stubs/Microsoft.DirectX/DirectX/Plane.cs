// Stand-in for Managed DirectX 9 (it is not the real library): Microsoft.DirectX.Plane.
// Computed for real: the camera's frustum culling reads A..D.
using System;
using N = System.Numerics;

namespace Microsoft.DirectX
{
    /// <summary>The plane A x + B y + C z + D = 0.</summary>
    [Serializable]
    public struct Plane
    {
        public float A;
        public float B;
        public float C;
        public float D;

        public Plane(float valuePointA, float valuePointB, float valuePointC, float valuePointD)
        {
            A = valuePointA;
            B = valuePointB;
            C = valuePointC;
            D = valuePointD;
        }

        /// <summary>
        /// The plane through three points, with the unit normal (point2 - point1) x (point3 -
        /// point1) and D = -normal . point1.
        /// </summary>
        public static Plane FromPoints(Vector3 point1, Vector3 point2, Vector3 point3)
        {
            N.Vector3 p1 = point1.ToNumerics();
            N.Vector3 normal = N.Vector3.Normalize(N.Vector3.Cross(point2.ToNumerics() - p1, point3.ToNumerics() - p1));
            return new Plane(normal.X, normal.Y, normal.Z, -N.Vector3.Dot(normal, p1));
        }
    }
}
