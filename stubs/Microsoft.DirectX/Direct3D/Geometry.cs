// Stand-in for Managed DirectX 9 (it is not the real library): D3DX's Geometry helpers, computed
// for real (bounding spheres feed collisions and frustum culling; bounding boxes the world bounds).
using System;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
    public sealed class Geometry
    {
        private Geometry()
        {
        }

        public static float DegreeToRadian(float degree)
        {
            return (float)(degree * (Math.PI / 180.0));
        }

        public static float RadianToDegree(float radian)
        {
            return (float)(radian * (180.0 / Math.PI));
        }

        /// <summary>
        /// Reads <paramref name="numVertices"/> vertices of <paramref name="vertexFormat"/> from the
        /// stream's current position. The centre is the average of the positions and the radius
        /// the largest distance of a position from it; 0 and the origin for no vertices.
        /// </summary>
        public static float ComputeBoundingSphere(GraphicsStream pointsFvf, int numVertices, VertexFormats vertexFormat, out Vector3 center)
        {
            Vector3[] points = ReadPositions(pointsFvf, numVertices, vertexFormat);
            center = Vector3.Empty;
            if (points.Length == 0)
            {
                return 0f;
            }

            double x = 0, y = 0, z = 0;
            foreach (Vector3 point in points)
            {
                x += point.X;
                y += point.Y;
                z += point.Z;
            }
            center = new Vector3((float)(x / points.Length), (float)(y / points.Length), (float)(z / points.Length));

            float radius = 0f;
            foreach (Vector3 point in points)
            {
                radius = Math.Max(radius, (point - center).Length());
            }
            return radius;
        }

        /// <summary>
        /// Reads vertices as ComputeBoundingSphere does; min and max are the smallest and largest
        /// position components (both the origin for no vertices).
        /// </summary>
        public static void ComputeBoundingBox(GraphicsStream pointsFvf, int numVertices, VertexFormats vertexFormat, out Vector3 min, out Vector3 max)
        {
            Vector3[] points = ReadPositions(pointsFvf, numVertices, vertexFormat);
            if (points.Length == 0)
            {
                min = Vector3.Empty;
                max = Vector3.Empty;
                return;
            }

            min = points[0];
            max = points[0];
            foreach (Vector3 point in points)
            {
                min = new Vector3(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
                max.Maximize(point);
            }
        }

        /// <summary>Bytes per vertex of a format: 12 for the position, 12 for a normal, 8 for one texture coordinate.</summary>
        internal static int GetStride(VertexFormats vertexFormat)
        {
            int stride = 0;
            if ((vertexFormat & VertexFormats.Position) != 0)
            {
                stride += 12;
            }
            if ((vertexFormat & VertexFormats.Normal) != 0)
            {
                stride += 12;
            }
            if ((vertexFormat & VertexFormats.Texture1) != 0)
            {
                stride += 8;
            }
            return stride;
        }

        private static Vector3[] ReadPositions(Stream stream, int numVertices, VertexFormats vertexFormat)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("pointsFvf");
            }
            if ((vertexFormat & VertexFormats.Position) == 0)
            {
                throw new DirectXException("The vertex format has no position.");
            }

            int stride = GetStride(vertexFormat);
            byte[] data = new byte[stride * Math.Max(numVertices, 0)];
            int read = 0;
            while (read < data.Length)
            {
                int count = stream.Read(data, read, data.Length - read);
                if (count == 0)
                {
                    throw new DirectXException("The stream holds fewer vertices than were asked for.");
                }
                read += count;
            }

            Vector3[] points = new Vector3[Math.Max(numVertices, 0)];
            for (int i = 0; i < points.Length; i++)
            {
                int offset = i * stride;
                points[i] = new Vector3(
                    BitConverter.ToSingle(data, offset),
                    BitConverter.ToSingle(data, offset + 4),
                    BitConverter.ToSingle(data, offset + 8));
            }
            return points;
        }
    }
}
