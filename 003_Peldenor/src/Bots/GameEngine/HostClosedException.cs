using System;
using System.Runtime.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The host does not allow connections at this time.
    /// </summary>
    [Serializable]
    public class HostClosedException : GameEngineException
    {
        public HostClosedException(string message)
            : base(message)
        {
        }

        protected HostClosedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
