using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Where a camera attached to an object sits and looks: it turns with the object, from a
    /// position and pitch each orientation defines.
    /// </summary>
    [Serializable]
    public abstract class CameraOrientationBase
    {
        private ObjectBase _obj;

        internal CameraOrientationBase()
        { }

        internal CameraOrientationBase(ObjectBase obj)
        {
            _obj = obj;
        }

        internal ObjectBase Obj
        {
            get { return _obj; }
            set { _obj = value; }
        }

        internal Vector Position
        {
            get { return GetPosition(); }
        }

        internal float Heading
        {
            get { return _obj.State.Heading; }
        }

        internal abstract Vector GetPosition();

        /// <summary>
        /// Degrees above the horizon; 0 looks level.
        /// </summary>
        internal virtual float Pitch
        {
            get { return 0; }
        }
    }
}
