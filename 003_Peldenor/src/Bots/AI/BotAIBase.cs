using System;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// Base class of bot AIs: override Run (and Init if needed) and drive the bot through Nav,
	/// Scanner, Weapons and Comm.
	/// </summary>
	public abstract class BotAIBase : AIBase
	{
		private BotBase Bot
		{
			get { return (BotBase)Obj; }
		}

		/// <summary>
		/// Name of the bot this AI drives.
		/// </summary>
		protected string Name
		{
			get { return Bot.Name; }
		}

		protected Navigation Nav
		{
			get { return Bot.Nav; }
		}

		protected Scanner Scanner
		{
			get { return Bot.Scanner; }
		}

		protected Weapons Weapons
		{
			get { return Bot.Weapons; }
		}

		protected Communications Comm
		{
			get { return Bot.Comm; }
		}
	}
}
