/*
 * Chooses whether Navigation.Move goes along the bot's heading or reversed.
 */
using System;

namespace Peldenor.Bots.AI
{
	public enum MoveDirection
	{
		Forward,
		Backward
	}
}
