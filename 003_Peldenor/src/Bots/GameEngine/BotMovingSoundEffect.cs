using System;
using Peldenor.Bots.AI;
using Microsoft.DirectX.DirectSound;

namespace Peldenor.Bots.GameEngine
{
	/// <summary>
	/// Represents a looping sound that is played constantly, while a bot is moving.
	/// </summary>
	[Serializable]
	internal class BotMovingSoundEffect : MechanicalSoundEffectBase
	{
		protected internal override string SoundFileName
		{
			get
			{
				return "BotMoving.wav";
			}
		}

		protected internal override bool Looping
		{
			get
			{
				return true;
			}
		}

		#region Constructors
		public BotMovingSoundEffect()
		{ }

		/// <summary>
		/// Initializes spatial SoundEffect game object.
		/// </summary>
		internal BotMovingSoundEffect(ObjectBase obj, Vector position) : base(obj, position)
		{ }
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Specifies whether the sound effect should continue replaying.
		/// </summary>
		protected internal override bool ShouldContinue(ObjectBase obj)
		{
			if (base.ShouldContinue(obj))
			{
				BotState state = (BotState)obj.State;
				// Task is tested as a bit flag, so other tasks running alongside Moving keep the
				// loop going.
				if ((state.Task & BotTask.Moving) == BotTask.Moving)
				{
					// Damage is treated as a percentage of FrequencyRange, e.g. OrigFrequency
					// 22050, FrequencyRange 10000, NavDamage 50 gives 17050.
					int newFrequency = (int)(OrigFrequency - FrequencyRange * (state.NavDamage / 100.0f));
					// Adjust playback speed depending on bot nav damage
					if (newFrequency != SoundBuffer.Frequency)
						SoundBuffer.Frequency = newFrequency;
					// We're walking, proceed.
					return true;
				}
			}
			// Returning false ends the loop once the bot stops moving.
			return false;
		}
		#endregion Methods
	}
}
