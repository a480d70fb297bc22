/*
 * Holds one text message in a serializable broadcast item; the constructor sets the message.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using Peldenor.Bots.AI;
using Peldenor.Core;

namespace Peldenor.Bots.GameEngine
{
	[Serializable]
	class ActivityItem : BroadcastItem
	{
		public string Message;

		public ActivityItem(string message)
		{
			this.Message = message;
		}
	}
}
