using System;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// The bot's weapons.
	/// </summary>
	public sealed class Weapons : MechanismBase
	{
		private readonly Pulsar _pulsar;

		/// <summary>
		/// Damage runs 0..100; at 100 no weapon fires.
		/// </summary>
		public override byte DamageLevel
		{
			get { return ((BotState)Bot.State).WeaponsDamage; }
		}

		public override bool IsFunctional
		{
			get { return ((BotState)Bot.State).WeaponsDamage != 100; }
		}

		public Pulsar Pulsar
		{
			get { return _pulsar; }
		}

		internal Weapons(BotBase bot) : base(bot)
		{
			_pulsar = new Pulsar(this);
		}
	}
}
