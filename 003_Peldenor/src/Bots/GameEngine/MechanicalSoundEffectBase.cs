/*
 * Intermediate abstract base for sound effects that adds nothing to SoundEffectBase; both of its
 * constructors pass straight through to it.
 */
using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal abstract class MechanicalSoundEffectBase : SoundEffectBase
    {
        #region Constructors

        public MechanicalSoundEffectBase()
        {
        }

        internal MechanicalSoundEffectBase(ObjectBase obj, Vector position)
            : base(obj, position)
        {
        }

        #endregion Constructors
    }
}
