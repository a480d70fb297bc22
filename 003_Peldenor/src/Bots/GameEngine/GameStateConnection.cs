/*
 * Holds one client connection's identity and its per-game working data. The ID, role, name and
 * object ID are serialized. The access time, change and broadcast lists and temp state info are
 * marked NonSerialized, so a deserialized copy does not get them back from the stream.
 * InitForNewGame clears per-game data between games, and Trim releases spare list capacity.
 */
using System;
using System.Collections.Generic;

namespace Peldenor.Bots.GameEngine {
  [Serializable]
  public class GameStateConnection {
    readonly Guid _connectionID;
    readonly GameStateClientRole _clientRole;
    string _name;
    readonly Guid _objectID;

    [NonSerialized]
    DateTime _lastClientAccessTime;
    [NonSerialized]
    List<Guid> _changedObjectIDs;
    [NonSerialized]
    List<BroadcastItem> _newBroadcastItems;
    [NonSerialized]
    GameStateInfo _tempStateInfo;

    public Guid ConnectionID {
      get { return _connectionID; }
    }

    public GameStateClientRole ClientRole {
      get { return _clientRole; }
    }

    public string Name {
      get { return _name; }
      set { _name= value; }
    }

    public Guid ObjectID {
      get { return _objectID; }
    }

    public DateTime LastClientAccessTime {
      get { return _lastClientAccessTime; }
      internal set { _lastClientAccessTime= value; }
    }

    public List<Guid> ChangedObjectIDs {
      get { return _changedObjectIDs; }
    }

    public List<BroadcastItem> NewBroadcastItems {
      get { return _newBroadcastItems; }
    }

    public GameStateInfo TempStateInfo {
      get { return _tempStateInfo; }
      internal set { _tempStateInfo= value; }
    }

    public GameStateConnection(Guid id, GameStateClientRole clientRole, string name, Guid objectID) {
      _connectionID= id;
      _clientRole= clientRole;
      _name= name;
      _objectID= objectID;
      _changedObjectIDs= new List<Guid>();
      _newBroadcastItems= new List<BroadcastItem>();
      _tempStateInfo= new GameStateInfo();
      // The starting access time is local time, not UTC.
      _lastClientAccessTime= DateTime.Now;
    }

    public void InitForNewGame() {
      _changedObjectIDs= new List<Guid>();
      // Only broadcast items flagged PreservedAcrossGames are carried into the new list, in their
      // old order; for example, three pending items of which one is flagged leave a list of one.
      List<BroadcastItem> preservedBroadcastItems= new List<BroadcastItem>();
      foreach(BroadcastItem item in _newBroadcastItems) {
        if(item.PreservedAcrossGames) preservedBroadcastItems.Add(item);
      }
      _newBroadcastItems= preservedBroadcastItems;
      _tempStateInfo= new GameStateInfo();
    }

    public void Trim() {
      _changedObjectIDs.TrimExcess();
      _newBroadcastItems.TrimExcess();
      _tempStateInfo.Trim();
    }
  }
}
