/*
 * Plays a looping turning sound for a bot and lowers its pitch as the bot's navigation damage
 * rises. The base class calls ShouldContinue on each unpaused update, and a false result there
 * makes it stop the sound.
 */
using System;
using Microsoft.DirectX.DirectSound;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal class BotTurningSoundEffect : MechanicalSoundEffectBase    
    {
        #region Internal Properties

        protected internal override string SoundFileName
        {
            get { return "BotTurning.wav"; }
        }

        protected internal override bool Looping
        {
            get { return true; }
        }

        #endregion Internal Properties

        #region Constructors

        /// <summary>
        /// Public parameterless constructor, which PreloadSounds needs in order to create this type
        /// through Activator.
        /// </summary>
        public BotTurningSoundEffect()
        {
        }

        internal BotTurningSoundEffect(ObjectBase obj, Vector position)
            : base(obj, position)
        {
        }

        #endregion Constructors

        #region Protected Internal Methods

        protected internal override bool ShouldContinue(ObjectBase obj)
        {
            if (base.ShouldContinue(obj) && obj != null)
            {
                // The tracked object's State is cast to BotState, so an object carrying any other
                // state type makes this throw.
                var botState = (BotState)obj.State;
                if ((botState.Task & BotTask.Turning) == BotTask.Turning)
                {
                    // Pitch falls linearly with NavDamage read as a percentage: with OrigFrequency
                    // 22050 and FrequencyRange 11025, NavDamage 50 gives 22050 - 5512.5, which
                    // truncates to 16537.
                    var frequency = (int) (OrigFrequency - (FrequencyRange*(botState.NavDamage/100.0f)));
                    // The frequency is written only when it changes, so an unchanged damage level
                    // leaves the buffer alone.
                    if (frequency != SoundBuffer.Frequency)
                    {
                        SoundBuffer.Frequency = frequency;
                    }
                    return true;
                }
            }
            return false;
        }

        #endregion Protected Internal Methods
    }
}
