using System;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// The bot's radio: transmissions reach the other bots of its team.
	/// </summary>
	public sealed class Communications : MechanismBase
	{
		/// <summary>
		/// Raised on its own thread for each transmission from a teammate. Handlers must be public
		/// methods.
		/// </summary>
		public event EventHandler<TransmissionEventArgs> TransmissionReceived;

		/// <summary>
		/// Damage runs 0..100; at 100 nothing is sent.
		/// </summary>
		public override byte DamageLevel
		{
			get { return ((BotState)Bot.State).CommDamage; }
		}

		public override bool IsFunctional
		{
			get { return ((BotState)Bot.State).CommDamage != 100; }
		}

		internal Communications(BotBase bot) : base(bot)
		{
		}

		/// <summary>
		/// Sends the transmission to the team, stamped with this bot's name and position.
		/// </summary>
		public void Transmit(Transmission transmission)
		{
			if (IsFunctionalInternal)
			{
				transmission.SenderName = Bot.Name;
				transmission.SenderPosition = Bot.State.Position;
				Game.Transmit(new CommItem(Bot.ObjectID, transmission));
			}
		}

		internal void OnTransmissionReceived(TransmissionEventArgs e)
		{
			EventHandler<TransmissionEventArgs> handler = TransmissionReceived;
			if (handler != null)
			{
				handler(this, e);
			}
		}
	}
}
