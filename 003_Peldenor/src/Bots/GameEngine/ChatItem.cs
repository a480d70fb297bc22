using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// A chat line sent to the observers; the game state never trims these from a queue.
    /// </summary>
    [Serializable]
    class ChatItem : BroadcastItem
    {
        public string SenderName;
        public string Message;

        public ChatItem(string senderName, string message)
        {
            this.SenderName = senderName;
            this.Message = message;
        }
    }
}
