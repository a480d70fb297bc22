using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Inactive: no AI holds the bot; Idle: an AI is assigned but not running yet; Test and Deactivating: another AI is taking the bot over.
    /// </summary>
    public enum BotStatus
    {
        Inactive,
        Idle,
        Running,
        Test,
        Deactivating
    }
}
