/*
 * Describes one animation frame of an object: it fills the frame number into the object's mesh and
 * texture file name patterns, then loads mesh information for the frame.
 */
using System;
using System.Runtime.Remoting;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Peldenor.Bots.AI;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Used to contain an object's current animation frame's information.
    /// </summary>
    [Serializable]
    internal class AnimationFrame
    {
        internal ObjectBase Obj;
        internal int Index;
        internal int Duration;
        internal string MeshFileName;
        internal string TextureFileName;
        internal ObjectMeshInfo MeshInfo;

        internal AnimationFrame(ObjectBase obj, int index, int duration)
        {
            Obj = obj;
            Index = index;
            Duration = duration;
            // Each "%Frame%" becomes the index, so pattern "tank%Frame%.x" with index 2 gives
            // "tank2.x"; a null pattern leaves the name null.
            MeshFileName = (Obj.MeshFileNamePattern == null ? null : Obj.MeshFileNamePattern.Replace("%Frame%", index.ToString()));
            TextureFileName = (Obj.TextureFileNamePattern == null ? null : Obj.TextureFileNamePattern.Replace("%Frame%", index.ToString()));
            // Load is given this frame only after both file names are set.
            MeshInfo = ObjectMeshInfo.Load(this);
        }
    }
}
