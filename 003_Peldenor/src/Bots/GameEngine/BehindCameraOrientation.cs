/*
 * Positions a camera behind an object by moving the mesh's behind-camera offset with the object's
 * current transform, at a fixed pitch of -20.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Core;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.GameEngine
{
	[Serializable]
	class BehindCameraOrientation : CameraOrientationBase
	{
		internal BehindCameraOrientation()
		{ }
		internal BehindCameraOrientation(ObjectBase objectBase)
			: base(objectBase)
		{ }

		internal override Vector GetPosition()
		{
			// TransformCoordinate applies the full matrix, translation included, so the result
			// follows the object's current position and rotation on every call.
			return new Vector(Microsoft.DirectX.Vector3.TransformCoordinate(this.Obj.MeshInfo.CameraPositionBehind, this.Obj.TransformedMatrix));
		}

		internal override float Pitch
		{
			get { return -20f; }
		}
	}
}
