using System;
using Microsoft.DirectX;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The view of a bot's scanner: from its scanner position on top of the model, looking level
    /// along the heading.
    /// </summary>
    [Serializable]
    internal class ScannerCameraOrientation : CameraOrientationBase
    {
        internal ScannerCameraOrientation(ObjectBase objectBase)
            : base(objectBase)
        { }

        internal override Vector GetPosition()
        {
            return new Vector(Vector3.TransformCoordinate(Obj.MeshInfo.CameraPositionScanner, Obj.TransformedMatrix));
        }
    }
}
