using System;
using System.Runtime.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The host refused an access key or an option it does not allow.
    /// </summary>
    [Serializable]
    public class HostSecurityException : GameEngineException
    {
        public HostSecurityException(string message)
            : base(message)
        {
        }

        protected HostSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
