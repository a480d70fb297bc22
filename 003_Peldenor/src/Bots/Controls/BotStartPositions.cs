using System;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// Maps bot start positions to the names shown in the game setup.
    /// </summary>
    internal static class BotStartPositions
    {
        internal static string GetName(BotStartPosition value)
        {
            return value.ToString();
        }

        internal static BotStartPosition GetValue(string name)
        {
            return (BotStartPosition)Enum.Parse(typeof(BotStartPosition), name);
        }
    }
}
