// Stand-in for Managed DirectX 9 (it is not the real library): the CustomVertex layouts that the
// game locks mesh vertex buffers as and fills its sky box with.
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public sealed class CustomVertex
    {
        private CustomVertex()
        {
        }

        /// <summary>A vertex with a position and a normal (VertexFormats.PositionNormal).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormal
        {
            public const VertexFormats Format = VertexFormats.PositionNormal;

            public float X;
            public float Y;
            public float Z;
            public float Nx;
            public float Ny;
            public float Nz;

            public Vector3 Position
            {
                get { return new Vector3(X, Y, Z); }
                set { X = value.X; Y = value.Y; Z = value.Z; }
            }
        }

        /// <summary>A vertex with a position, a normal and one texture coordinate (PositionNormal | Texture1).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PositionNormalTextured
        {
            public const VertexFormats Format = VertexFormats.PositionNormal | VertexFormats.Texture1;

            public float X;
            public float Y;
            public float Z;
            public float Nx;
            public float Ny;
            public float Nz;
            public float Tu;
            public float Tv;

            public Vector3 Position
            {
                get { return new Vector3(X, Y, Z); }
                set { X = value.X; Y = value.Y; Z = value.Z; }
            }
        }
    }
}
