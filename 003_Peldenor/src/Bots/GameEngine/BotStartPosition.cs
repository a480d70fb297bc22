/*
 * Ways to place bots at game start; only Dispersed exists.
 */
using System;

namespace Peldenor.Bots.GameEngine
{
    public enum BotStartPosition
    {
        Dispersed
    }
}
