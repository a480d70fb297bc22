// Stand-in for Managed DirectX 9 (it is not the real library): Microsoft.DirectX.Vector4.
using System;

namespace Microsoft.DirectX
{
    /// <summary>A four-component vector of floats (the game uses it for the sunlight in Matrix.Shadow).</summary>
    [Serializable]
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float valueX, float valueY, float valueZ, float valueW)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
            W = valueW;
        }
    }
}
