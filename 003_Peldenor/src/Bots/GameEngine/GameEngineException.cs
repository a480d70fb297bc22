/*
 * Base exception of the game engine, with message and inner-exception constructors and the
 * protected serialization constructor so it can cross app domains and remote connections.
 */
using System;
using System.Runtime.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// An error of the game engine.
    /// </summary>
    [Serializable]
    public class GameEngineException : Exception
    {
        public GameEngineException(string message)
            : base(message)
        {
        }

        public GameEngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected GameEngineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
