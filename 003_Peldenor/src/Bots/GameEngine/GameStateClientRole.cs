using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// What a connection to the game state is; the host connects as Observer | Host.
    /// </summary>
    [Flags]
    public enum GameStateClientRole
    {
        Observer = 1,
        Host = 2,
        Bot = 4
    }
}
