/*
 * Event data that carries the Transmission taken from a CommItem, tagged with that item's object
 * ID.
 */
using System;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	[Serializable()]
	public class TransmissionEventArgs : GameStateEventArgs
	{
		private Transmission _transmission;

		/// <summary>
		/// Get a transmission message.
		/// </summary>
		public Transmission Transmission
		{
			get 
			{ 
				return _transmission; 
			}
		}

		/// <summary>
		/// The base class gets a null connection and a false NewValue, and GameStatus keeps its
		/// default.
		/// </summary>
		internal TransmissionEventArgs(CommItem item) : 
			base(null, item.ObjectID, false) 
		{
			_transmission = item.Transmission;
		}
	}
}
