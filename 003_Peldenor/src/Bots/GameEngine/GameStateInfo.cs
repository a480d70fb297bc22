using System;
using System.Collections.Generic;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// What a connection receives when it polls the game state: the states that changed since its
    /// last poll, the broadcast items queued for it and the game status.
    /// </summary>
    [Serializable]
    public class GameStateInfo
    {
        private readonly List<IObjectState> _objectStates = new List<IObjectState>();
        private readonly List<BroadcastItem> _broadcastItems = new List<BroadcastItem>();
        private GameStatus _gameStatus;

        public List<IObjectState> ObjectStates
        {
            get { return _objectStates; }
        }

        public List<BroadcastItem> BroadcastItems
        {
            get { return _broadcastItems; }
        }

        public GameStatus GameStatus
        {
            get { return _gameStatus; }
            set { _gameStatus = value; }
        }

        /// <summary>
        /// Takes in a newer info: a state replaces any held state of the same object, broadcast
        /// items are appended and the status is taken over.
        /// </summary>
        public void Merge(GameStateInfo info)
        {
            foreach (IObjectState state in info.ObjectStates)
            {
                int index = _objectStates.FindIndex(delegate(IObjectState heldState) { return heldState.ObjectID == state.ObjectID; });
                if (index == -1)
                {
                    _objectStates.Add(state);
                }
                else
                {
                    _objectStates[index] = state;
                }
            }
            _broadcastItems.AddRange(info.BroadcastItems);
            _gameStatus = info.GameStatus;
        }

        public void Trim()
        {
            _objectStates.TrimExcess();
            _broadcastItems.TrimExcess();
        }
    }
}
