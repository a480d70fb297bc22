using System;
using System.Runtime.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The connection to the host failed or was lost.
    /// </summary>
    [Serializable]
    public class HostConnectionException : GameEngineException
    {
        private readonly bool _versionMismatch;

        /// <summary>
        /// True when the host runs another version of the game.
        /// </summary>
        public bool VersionMismatch
        {
            get { return _versionMismatch; }
        }

        public HostConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public HostConnectionException(string message, bool versionMismatch)
            : base(message)
        {
            _versionMismatch = versionMismatch;
        }

        protected HostConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
