using System;
using System.Runtime.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// An error in or around a bot's AI.
    /// </summary>
    [Serializable]
    public class AIException : GameEngineException
    {
        public AIException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AIException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
