using System;
using System.Runtime.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// A move or turn would have run into another object; the object stays where it was.
    /// </summary>
    [Serializable]
    public class CollisionException : GameEngineException
    {
        public CollisionException(string message)
            : base(message)
        {
        }

        protected CollisionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
