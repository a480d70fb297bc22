using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Started is set on bots when the game starts; other objects run from creation.
    /// </summary>
    public enum ObjectMechanicalState
    {
        Stopped,
        Started,
        Running,
        Paused
    }
}
