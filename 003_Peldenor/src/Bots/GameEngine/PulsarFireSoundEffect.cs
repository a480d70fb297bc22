/*
 * Sound effect that names PulsarFiring.wav as its file, while SoundEffectBase takes the object and
 * position from the internal constructor.
 */
using System;
namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal class PulsarFireSoundEffect : SoundEffectBase
    {
        protected internal override string SoundFileName
        {
            get { return "PulsarFiring.wav"; }
        }

        public PulsarFireSoundEffect()
        { }

        internal PulsarFireSoundEffect(ObjectBase obj, Peldenor.Bots.AI.Vector position)
            : base(obj, position)
        { }
    }
}
