/*
 * Whether the game is stopped, running or paused.
 */
using System;

namespace Peldenor.Bots.GameEngine
{
    public enum GameStatus
    {
        Stopped,
        Started,
        Paused
    }
}
