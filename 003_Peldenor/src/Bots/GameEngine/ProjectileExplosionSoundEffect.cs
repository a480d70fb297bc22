/*
 * Names the sound file played where a projectile explodes; the object and position given to the
 * second constructor go straight to SoundEffectBase.
 */
using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Played where a projectile explodes.
    /// </summary>
    [Serializable]
    internal class ProjectileExplosionSoundEffect : SoundEffectBase
    {
        protected internal override string SoundFileName
        {
            get { return "ProjectileExplosion.wav"; }
        }

        public ProjectileExplosionSoundEffect()
        { }

        internal ProjectileExplosionSoundEffect(ObjectBase obj, Vector position)
            : base(obj, position)
        { }
    }
}
