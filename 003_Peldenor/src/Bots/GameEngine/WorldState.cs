using System;
using System.Collections.Generic;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The host's record of every object in the game, by object ID.
    /// </summary>
    internal class WorldState
    {
        private readonly Dictionary<Guid, ObjectCreationInfo> _objectCreationInfos = new Dictionary<Guid, ObjectCreationInfo>();
        private readonly Dictionary<Guid, IObjectState> _objectStates = new Dictionary<Guid, IObjectState>();

        internal Dictionary<Guid, ObjectCreationInfo> ObjectCreationInfos
        {
            get { return _objectCreationInfos; }
        }

        internal Dictionary<Guid, IObjectState> ObjectStates
        {
            get { return _objectStates; }
        }
    }
}
