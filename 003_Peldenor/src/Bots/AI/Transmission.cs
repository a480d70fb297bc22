using System;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// A message a bot sends to its team. Derive from it to carry more data; the sender's name and
	/// position are filled in when it is transmitted.
	/// </summary>
	[Serializable]
	public class Transmission
	{
		private string _senderName;
		private Vector _senderPosition;

		public Transmission()
		{
		}

		public string SenderName
		{
			get { return _senderName; }
			internal set { _senderName = value; }
		}

		public Vector SenderPosition
		{
			get { return _senderPosition; }
			internal set { _senderPosition = value; }
		}
	}
}
