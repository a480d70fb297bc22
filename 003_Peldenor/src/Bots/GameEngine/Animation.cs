/*
 * Steps an object's animation through its frames, keeping the frame index in the object's State,
 * not in this class.
 */
using System;

namespace Peldenor.Bots.GameEngine
{

    /// <summary>
    /// Animation abstraction
    /// </summary>
    [Serializable]
    internal class Animation
    {
        internal ObjectBase Obj;

        internal Animation(ObjectBase obj)
        {
            Obj = obj;
        }

        public AnimationFrame Current
        {
            get
            {
                return Obj.Frames[Obj.State.FrameIndex];
            }
        }

        /// <summary>
        /// Returns false only at the last frame of a non-repeating animation, leaving the index
        /// there; with FrameCount 3 the index goes 0, 1, 2, then wraps to 0 or stops.
        /// </summary>
        internal bool AdvanceFrame()
        {
            if (Obj.State.FrameIndex != Obj.FrameCount - 1)
            {
                Obj.State.FrameIndex++;
                return true;
            }
            else
            {
                if (Obj.RepeatsAnim)
                {
                    Obj.State.FrameIndex = 0;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

    }
}
