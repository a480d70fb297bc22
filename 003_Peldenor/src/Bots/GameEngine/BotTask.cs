/*
 * Flags for what a bot is doing; values combine bitwise.
 */
using System;

namespace Peldenor.Bots.GameEngine
{
    [Flags]
    public enum BotTask
    {
        Nothing = 0,
        Thinking = 1,
        Moving = 2,
        Turning = 4,
        Scanning = 8,
        Firing = 16
    }
}
