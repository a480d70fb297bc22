using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Items broadcast to game clients. The class is serializable, so overrides must not rely on
    /// non-serialized state.
    /// </summary>
    [Serializable]
    public abstract class BroadcastItem
    {
        protected internal virtual GameStateClientRole AudienceClientRole
        {
            get { return GameStateClientRole.Observer; }
        }

        /// <summary>
        /// Default = false, since most broadcast items apply to a specific game
        /// and do not make sense when showing up in a subsequent game.
        /// Override as needed.
        /// </summary>
        protected internal virtual bool PreservedAcrossGames
        {
            get { return false; }
        }
    }
}
