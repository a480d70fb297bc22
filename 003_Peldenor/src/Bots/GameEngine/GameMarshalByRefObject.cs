using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Base of engine objects reached across app domains and from remote connections. They live
    /// as long as the game holds them, so they get no lease.
    /// </summary>
    public abstract class GameMarshalByRefObject : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
