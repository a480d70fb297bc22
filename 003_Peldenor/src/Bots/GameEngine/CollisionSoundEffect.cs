/*
 * Names Collision.wav as the sound file of an effect placed at a position for an object, with a
 * parameterless constructor beside it.
 */
using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Played where two objects collide.
    /// </summary>
    [Serializable]
    internal class CollisionSoundEffect : SoundEffectBase
    {
        protected internal override string SoundFileName
        {
            get { return "Collision.wav"; }
        }

        public CollisionSoundEffect()
        { }

        internal CollisionSoundEffect(ObjectBase obj, Vector position)
            : base(obj, position)
        { }
    }
}
