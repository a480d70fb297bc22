/*
 * Places a camera 40 units above the tracked object along the object's own up axis and tilts it
 * almost straight down, giving an overhead view that follows the object.
 */
using System;
using Microsoft.DirectX;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal class AboveCameraOrientation : CameraOrientationBase
    {
        private static readonly Vector3 _cameraPosition = new Vector3(
            0.0f, 40.0f, 0.0f);

        internal AboveCameraOrientation()
        { }

        internal AboveCameraOrientation(ObjectBase objectBase)
            : base(objectBase)
        { }

        internal override Vector GetPosition()
        {
            // Transforming the fixed offset by the object's matrix makes it follow position and
            // rotation; an unrotated object at the origin gives (0, 40, 0).
            return new Vector(Vector3.TransformCoordinate(_cameraPosition, Obj.TransformedMatrix));
        }

        internal override float Pitch
        {
            get { return -89.999f; }
        }
    }
}
