/*
 * Holds the shared game world for one host, its bots and its observers, and is reached across
 * remoting boundaries by reference. Updates go into the world dictionaries, and the changed object
 * ID is queued on every other connection. Clients then poll GetChangedStateInfo to drain their
 * queued states and broadcast items. Host-only calls are gated by the host key fixed on the first
 * Init, and other calls by the service access key. Three reader-writer locks guard connections,
 * object states and creation infos, while one-shot timers trim connection data, drop extinct
 * objects and disconnect silent observers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Peldenor.Bots.AI;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.GameEngine
{
	/// <summary>
	/// Derives from MarshalByRefObject so remote callers share this single instance through a proxy
	/// instead of receiving a serialized copy.
	/// </summary>
	public class GameState : MarshalByRefObject
	{
		/// <summary>
		/// Delay in seconds before each trim-and-extinct-object pass; the timer is re-armed only at
		/// the end of a pass, so passes never overlap.
		/// </summary>
		private const int _gcFrequencySeconds = 30;
		/// <summary>
		/// Delay in seconds between scans for observer connections that stopped polling.
		/// </summary>
		private const int _connectionsGcFrequencySeconds = 15;
		/// <summary>
		/// An observer whose last poll is older than this is disconnected: last poll at t, a scan
		/// at t+31 s removes it, while a scan at exactly t+30 s does not because CompareTo returns
		/// 0.
		/// </summary>
		private const int _connectionStateRefreshTimeoutSeconds = 30;

		/// <summary>
		/// CPU thresholds handed to the ProcessMonitor; its maximum event suspends the service for
		/// observers and its minimum event resumes it.
		/// </summary>
		private const int _minCpuUsage = 80; // percent
		private const int _maxCpuUsage = 80; // percent
		/// <summary>
		/// Allowance added to the working set measured in InitGameState to form the monitor's
		/// memory threshold.
		/// </summary>
		private const int _maxMemoryUsageIncreaseMB = 30;
		private const int _processMonitorFrequency = 2000; // milliseconds

		/// <summary>
		/// Once a connection's queue of unsent broadcast items grows past this count,
		/// AddBroadcastItem trims non-chat items from its front.
		/// </summary>
		private const int _maxBroadcastItemCount = 20; // per connection

		/// <summary>
		/// Shared by all instances and returned to unknown connections and to suspended observers;
		/// its GameStatus is overwritten only on the suspended-observer path.
		/// </summary>
		private readonly static GameStateInfo _emptyStateInfo = new GameStateInfo();

		private readonly Timer _gcTimer;
		private readonly Timer _connectionsGcTimer;
		/// <summary>
		/// Built once in the constructor and rethrown by every failed key check.
		/// </summary>
		private readonly HostSecurityException _invalidAccessKeyException;
		private readonly HostSecurityException _invalidHostKeyException;

		private readonly WorldState _worldState;
		private readonly Dictionary<Guid, GameStateConnection> _connections;
		private readonly ProcessMonitor _processMonitor;
		/// <summary>
		/// Set and cleared by the CPU monitor events and cleared by Init and InitGameState; while
		/// true, observers polling GetChangedStateInfo get the empty state info.
		/// </summary>
		private bool _serviceSuspended = false;

		private List<EventHandler<GameStateEventArgs>> _connectionChangedEventHandlers;
		private List<EventHandler<GameStateEventArgs>> _gameStatusChangedEventHandlers;
		/// <summary>
		/// One handler per connection ID for team radio items; the connections lock guards this map
		/// as well as both handler lists.
		/// </summary>
		private Dictionary<Guid, EventHandler<GameStateEventArgs>> _botTransmittedEventHandlers;
		private int _serviceAccessKey;
		/// <summary>
		/// Stays -1 until the first Init stores the host's key.
		/// </summary>
		private int _hostKey;
		private bool _aiDebugging;

		private readonly ReaderWriterLock _connectionsLock;
		private readonly ReaderWriterLock _objStatesLock;
		private readonly ReaderWriterLock _objCreationInfosLock;

		/// <summary>
		/// Volatile because polling threads read these without taking a lock.
		/// </summary>
		private volatile bool _ready;
		private volatile GameStatus _gameStatus;
		private bool _allowConnect;
		private bool _allowAIDebugging;

		private bool _isDisposed = false;
		private readonly ReaderWriterLock _disposeLock = new ReaderWriterLock();
		/// <summary>
		/// Lock wait timeouts in milliseconds, one minute by default; SetAIDebuggingState changes
		/// them, and ReaderWriterLock throws ApplicationException when a wait times out.
		/// </summary>
		private int _readerLockTimeout = 60 * 1000;
		private int _writerLockTimeout = 60 * 1000;

		public bool Ready { get { return _ready; } }
		public GameStatus GameStatus { get { return _gameStatus; } }
		public bool AllowConnect { get { return _allowConnect; } }
		public bool AllowAIDebugging { get { return _allowAIDebugging; } }

		/// <summary>
		/// Both timers get period Timeout.Infinite, so each fires once and its callback re-arms it.
		/// The process monitor starts here, so CPU events can change the suspension flag before
		/// Init runs.
		/// </summary>
		public GameState()
		{
			_connectionsLock = new ReaderWriterLock();
			_objStatesLock = new ReaderWriterLock();
			_objCreationInfosLock = new ReaderWriterLock();

			_connectionChangedEventHandlers = new List<EventHandler<GameStateEventArgs>>();
			_gameStatusChangedEventHandlers = new List<EventHandler<GameStateEventArgs>>();
			_botTransmittedEventHandlers = new Dictionary<Guid, EventHandler<GameStateEventArgs>>();

			_gcTimer = new Timer(HandleGCTimerCallback, null, _gcFrequencySeconds * 1000, Timeout.Infinite);
			_connectionsGcTimer = new Timer(HandleConnectionsGcTimerCallback, null, _connectionsGcFrequencySeconds * 1000, Timeout.Infinite);
			_invalidAccessKeyException = new HostSecurityException("Client access to the service is denied.");
			_invalidHostKeyException = new HostSecurityException("Host access to the service is denied.");

			_connections = new Dictionary<Guid, GameStateConnection>();
			_worldState = new WorldState();
			_gameStatus = GameStatus.Stopped;

			_hostKey = -1;
			_serviceAccessKey = 0x7F422987; // kind of random and should remain the same in every version ever

			_processMonitor = new ProcessMonitor();
			_processMonitor.MinCpuUsage = _minCpuUsage;
			_processMonitor.MaxCpuUsage = _maxCpuUsage;
			_processMonitor.MonitorFrequency = _processMonitorFrequency;
			_processMonitor.MinCpuUsageExceeded += new EventHandler<ProcessMonitorEventArgs>(_processMonitor_MinCpuUsageExceeded);
			_processMonitor.MaxCpuUsageExceeded += new EventHandler<ProcessMonitorEventArgs>(_processMonitor_MaxCpuUsageExceeded);
			_processMonitor.Start();
		}

		/// <summary>
		/// Clears the suspension, so observers receive real state again on their next poll.
		/// </summary>
		private void _processMonitor_MinCpuUsageExceeded(object sender, ProcessMonitorEventArgs e)
		{
			Tracer.WriteVerbose("CPU usage exceeded minimum (min={0}, current={1}).", _processMonitor.MinCpuUsage, e.CpuUsage);
			_serviceSuspended = false;
		}

		/// <summary>
		/// Sets the suspension; only observer polls are affected, and other roles keep receiving
		/// updates.
		/// </summary>
		private void _processMonitor_MaxCpuUsageExceeded(object sender, ProcessMonitorEventArgs e)
		{
			Tracer.WriteVerbose("CPU usage exceeded maximum (max={0}, current={1}).", _processMonitor.MaxCpuUsage, e.CpuUsage);
			_serviceSuspended = true;
		}

		/// <summary>
		/// Returning null gives this remoting object an infinite lease, so it is not disconnected
		/// after an idle period.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// The first call fixes the host key and later calls must repeat it: Init(5, ...) followed
		/// by Init(7, ...) throws, while Init(5, ...) again just updates the options and marks the
		/// service ready.
		/// </summary>
		public void Init(int hostKey, bool allowConnect, bool allowAIDebugging)
		{
			if (_hostKey != -1 && _hostKey != hostKey)
				throw _invalidHostKeyException;

			_hostKey = hostKey;
			_allowConnect = allowConnect;
			_allowAIDebugging = allowAIDebugging;
			_serviceSuspended = false;
			_ready = true;
		}

		/// <summary>
		/// Checks only the access key. Enabling requires the host to have allowed debugging, while
		/// disabling always passes. During debugging, lock waits use Int32.MaxValue milliseconds so
		/// that a thread paused in a debugger does not make other callers' waits time out.
		/// </summary>
		public void SetAIDebuggingState(int accessKey, bool state)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			if (state && !_allowAIDebugging)
				throw new HostSecurityException("AI debugging is disabled.");

			_aiDebugging = state;
			_readerLockTimeout = _aiDebugging ? Int32.MaxValue : 1 * 60 * 1000;
			_writerLockTimeout = _aiDebugging ? Int32.MaxValue : 1 * 60 * 1000;
		}

		/// <summary>
		/// Hands out the live connections dictionary itself rather than a copy.
		/// </summary>
		public Dictionary<Guid, GameStateConnection> GetConnections(int accessKey)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			return _connections;
		}

		/// <summary>
		/// A missing ID yields null through the caught KeyNotFoundException instead of an error.
		/// </summary>
		public ObjectCreationInfo GetObjectCreationInfo(int accessKey, Guid objectID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			try
			{
				return _worldState.ObjectCreationInfos[objectID];
			}
			catch (KeyNotFoundException)
			{
				return null;
			}
		}

		/// <summary>
		/// Scans all creation infos linearly and returns the first BotCreationInfo whose Name
		/// matches exactly, or null when none does.
		/// </summary>
		public BotCreationInfo GetBotCreationInfo(int accessKey, string name)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			foreach (ObjectCreationInfo creationInfo in _worldState.ObjectCreationInfos.Values)
			{
				BotCreationInfo botCreationInfo = creationInfo as BotCreationInfo;

				if (botCreationInfo != null && botCreationInfo.Name == name)
					return botCreationInfo;
			}

			return null;
		}

		/// <summary>
		/// Behaves like GetObjectCreationInfo, but also logs a warning for a missing ID.
		/// </summary>
		public IObjectState GetObjectState(int accessKey, Guid objectID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			try
			{
				return _worldState.ObjectStates[objectID];
			}
			catch (KeyNotFoundException ex)
			{
				Tracer.WriteWarning(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Raises GameStatusChanged only on an actual change, so setting the same status twice
		/// notifies once.
		/// </summary>
		public void SetGameStatus(int hostKey, GameStatus status)
		{
			if (hostKey != _hostKey)
				throw _invalidHostKeyException;

			if (_gameStatus != status)
			{
				_gameStatus = status;
				OnGameStatusChanged(new GameStateEventArgs(_gameStatus));
			}
		}

		/// <summary>
		/// Resets the world for a new game: turns AI debugging off, resets every connection, clears
		/// both world dictionaries and re-adds each object. objStates must hold an entry for every
		/// creation info's ObjectID, or the indexer throws partway through the rebuild.
		/// </summary>
		public void InitGameState(int hostKey, List<ObjectCreationInfo> creationInfos, Dictionary<Guid, IObjectState> objStates, Guid connID)
		{
			if (hostKey != _hostKey)
				throw _invalidHostKeyException;

			// Runs before any lock is taken, so the writer waits below already use the one-minute
			// timeout.
			SetAIDebuggingState(_serviceAccessKey, false);
			_serviceSuspended = false;

			try
			{
				// All three writer locks are held for the whole rebuild. AddObjectState and
				// UpdateObjectState acquire them again on this thread, which ReaderWriterLock
				// permits for a thread that already holds the writer lock.
				_connectionsLock.AcquireWriterLock(_writerLockTimeout);
				_objCreationInfosLock.AcquireWriterLock(_writerLockTimeout);
				_objStatesLock.AcquireWriterLock(_writerLockTimeout);

				foreach (GameStateConnection connection in _connections.Values)
				{
					connection.InitForNewGame();
				}

				_worldState.ObjectCreationInfos.Clear();
				_worldState.ObjectStates.Clear();

				foreach (ObjectCreationInfo creationInfo in creationInfos)
				{
					AddObjectState(_serviceAccessKey, creationInfo, objStates[creationInfo.ObjectID], connID);
				}

				// server has just created a brand new test system
				_processMonitor.MaxMemoryUsage = _processMonitor.Process.WorkingSet64 + (_maxMemoryUsageIncreaseMB * 1024L * 1024L);
				// With a 200 MB working set, the threshold becomes 230 MB.
				Tracer.WriteVerbose("Memory usage is about {0}. Trim threshold is about {1}.", _processMonitor.Process.WorkingSet64, _processMonitor.MaxMemoryUsage);
			}
			finally
			{
				// Each release is guarded because an acquire above may have timed out, leaving the
				// later locks unacquired.
				if (_objStatesLock.IsWriterLockHeld)
					_objStatesLock.ReleaseWriterLock();
				if (_connectionsLock.IsWriterLockHeld)
					_connectionsLock.ReleaseWriterLock();
				if (_objCreationInfosLock.IsWriterLockHeld)
					_objCreationInfosLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Inserts or replaces the creation info; no change is queued for any connection.
		/// </summary>
		public void UpdateObjectCreationInfo(int accessKey, Guid objectID, ObjectCreationInfo creationInfo)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			_objCreationInfosLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				_worldState.ObjectCreationInfos[objectID] = creationInfo;
			}
			finally
			{
				_objCreationInfosLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Stores the creation info under the state's ObjectID, then routes the state through
		/// UpdateObjectState, which queues the object for the other connections.
		/// </summary>
		public void AddObjectState(int accessKey, ObjectCreationInfo creationInfo, IObjectState state, Guid connID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			_objCreationInfosLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				_worldState.ObjectCreationInfos[state.ObjectID] = creationInfo;
			}
			finally
			{
				_objCreationInfosLock.ReleaseWriterLock();
			}

			UpdateObjectState(_serviceAccessKey, state, connID);
		}

		/// <summary>
		/// The comparison is by reference: resubmitting the stored instance queues nothing. A
		/// different instance is stored, and its ID is queued on every connection except connID,
		/// the sender.
		/// </summary>
		public void UpdateObjectState(int accessKey, IObjectState state, Guid connID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			IObjectState prevState = null;
			_worldState.ObjectStates.TryGetValue(state.ObjectID, out prevState);

			if (prevState != state)
			{
				_objStatesLock.AcquireWriterLock(_writerLockTimeout);

				try
				{
					_worldState.ObjectStates[state.ObjectID] = state;
				}
				finally
				{
					_objStatesLock.ReleaseWriterLock();
				}

				_connectionsLock.AcquireWriterLock(_writerLockTimeout);

				try
				{
					foreach (GameStateConnection connection in _connections.Values)
					{
						// The Contains check keeps each ID at most once per queue, so many updates
						// between polls deliver only the latest state.
						if (connection.ConnectionID != connID && !connection.ChangedObjectIDs.Contains(state.ObjectID))
							connection.ChangedObjectIDs.Add(state.ObjectID);
					}
				}
				finally
				{
					_connectionsLock.ReleaseWriterLock();
				}
			}
		}

		public void SetConnectionChangedEventSubscription(int accessKey, bool add, EventHandler<GameStateEventArgs> handler)
		{
			SetSubscription(accessKey, add, handler, _connectionChangedEventHandlers);
		}

		public void SetGameStatusChangedEventSubscription(int accessKey, bool add, EventHandler<GameStateEventArgs> handler)
		{
			SetSubscription(accessKey, add, handler, _gameStatusChangedEventHandlers);
		}

		/// <summary>
		/// Adding a handler that is already present or removing an absent one does nothing.
		/// </summary>
		private void SetSubscription(int accessKey, bool add, EventHandler<GameStateEventArgs> handler, List<EventHandler<GameStateEventArgs>> handlers)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				if (add)
				{
					if (!handlers.Contains(handler))
						handlers.Add(handler);
				}
				else
				{
					if (handlers.Contains(handler))
						handlers.Remove(handler);
				}
			}
			finally
			{
				_connectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// A connection keeps its first handler, so subscribing again with the same connID does not
		/// replace it. Unsubscribing an unknown connID does nothing.
		/// </summary>
		public void SetBotTransmittedEventSubscription(int accessKey, bool subscribe, Guid connID, EventHandler<GameStateEventArgs> handler)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			if (subscribe)
			{
				_connectionsLock.AcquireWriterLock(_writerLockTimeout);

				try
				{
					if (!_botTransmittedEventHandlers.ContainsKey(connID))
						_botTransmittedEventHandlers[connID] = handler;
				}
				finally
				{
					_connectionsLock.ReleaseWriterLock();
				}
			}
			else
			{
				_connectionsLock.AcquireWriterLock(_writerLockTimeout);

				try
				{
					if (_botTransmittedEventHandlers.ContainsKey(connID))
						_botTransmittedEventHandlers.Remove(connID);
				}
				finally
				{
					_connectionsLock.ReleaseWriterLock();
				}
			}
		}

		/// <summary>
		/// Relays an item from the bot owning item.ObjectID to every other bot connection on the
		/// same team that has a handler. Both sender and target must have a BotCreationInfo, or the
		/// indexer or cast throws. Handlers run on pool threads.
		/// </summary>
		public void Transmit(int accessKey, CommItem item)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			List<Guid> botsToDisconnect = new List<Guid>();

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);
			_objCreationInfosLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				// The sender is identified by its object, so a target connection bound to the same
				// object is skipped as well.
				BotCreationInfo transmittingBotCreationInfo = (BotCreationInfo)_worldState.ObjectCreationInfos[item.ObjectID];

				foreach (GameStateConnection targetBotConnection in _connections.Values)
				{
					// don't broadcast to others and don't send back to sender
					if (targetBotConnection.ClientRole == GameStateClientRole.Bot &&
						targetBotConnection.ObjectID != transmittingBotCreationInfo.ObjectID)
					{
						BotCreationInfo targetBotCreationInfo = (BotCreationInfo)_worldState.ObjectCreationInfos[targetBotConnection.ObjectID];

						// broadcast "radio" only to team members (need unique names)
						if (targetBotCreationInfo.TeamName == transmittingBotCreationInfo.TeamName)
						{
							EventHandler<GameStateEventArgs> handler;

							if (_botTransmittedEventHandlers.TryGetValue(targetBotConnection.ConnectionID, out handler))
							{
								if (!RaiseFilteredEvent(handler, new TransmissionEventArgs(item), _botTransmittedEventHandlers, targetBotConnection.ConnectionID, true))
								{
									botsToDisconnect.Add(targetBotConnection.ConnectionID);
								}
							}
						}
					}
				}

				// Only connections whose work item could not be queued are dropped here; a handler
				// that throws later removes its own entry in InvokeFilteredEventDelegateAsync.
				foreach (Guid connectionID in botsToDisconnect)
				{
					_botTransmittedEventHandlers.Remove(connectionID);
				}
			}
			finally
			{
				_objCreationInfosLock.ReleaseReaderLock();
				_connectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// A connection receives the item only if its role contains every bit of the item's
		/// audience role. The role test is a bitwise containment check, not equality.
		/// </summary>
		public void AddBroadcastItem(int accessKey, BroadcastItem item)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				foreach (GameStateConnection connection in _connections.Values)
				{
					if ((connection.ClientRole & item.AudienceClientRole) == item.AudienceClientRole)
					{
						connection.NewBroadcastItems.Add(item);

						if (connection.NewBroadcastItems.Count > _maxBroadcastItemCount)
						{
							// Removes at least about a third of the queue and at least enough to
							// return to the limit. With 21 queued, (int)(21 * 0.34) = 7 and 21 -
							// 20 = 1, so up to 7 items go.
							int trim = Math.Max((int)(connection.NewBroadcastItems.Count * 0.34f), connection.NewBroadcastItems.Count - _maxBroadcastItemCount);
							
							Tracer.WriteVerbose("Trimming up to {0} of {1} queued broadcast items for '{2}'.", trim, connection.NewBroadcastItems.Count, connection.Name);

							// Walks from the oldest item; the i-- after RemoveAt keeps the index
							// on the item that slid into the freed slot. With too few non-chat
							// items, fewer than trim are removed and the queue can stay above the
							// limit.
							for (int i = 0, t = 0; t < trim && i < connection.NewBroadcastItems.Count; i++)
							{
								if (!(connection.NewBroadcastItems[i] is ChatItem)) // don't trim chat items!
								{
									connection.NewBroadcastItems.RemoveAt(i--);
									t++;
								}
							}
						}
					}
				}
			}
			finally
			{
				_connectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Draining a poll copies the states of the connection's queued IDs into its reused
		/// TempStateInfo and clears the queue. Bots get only object states, while other roles also
		/// get the game status and pending broadcast items. The writer lock is taken because the
		/// poll mutates the connection's queues.
		/// </summary>
		public GameStateInfo GetChangedStateInfo(int accessKey, Guid connID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			GameStateConnection connection = null;

			// hosts, bots and observers
			_connectionsLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				if (_connections.TryGetValue(connID, out connection))
				{
					connection.LastClientAccessTime = DateTime.Now;
					try
					{
						// send an empty state info if service got suspended (for observer only, let everybody else auto-detect status change!)
						if (_serviceSuspended && (connection.ClientRole & GameStateClientRole.Observer) == GameStateClientRole.Observer)
						{
							Tracer.WriteVerbose("Returning empty state info for '{0}' (service suspended).", connection.Name);
							// This path leaves the try without returning and reaches the shared
							// empty info below.
							_emptyStateInfo.GameStatus = this.GameStatus;
						}
						else
						{
							// hosts, bots and observers
							connection.TempStateInfo.ObjectStates.Clear();
							// Bots skip the block that refills BroadcastItems, so this clear
							// leaves them an empty list.
							connection.TempStateInfo.BroadcastItems.Clear();

							foreach (Guid objID in connection.ChangedObjectIDs)
							{
								// Each queued ID still exists here because RemoveExtinctObjectData
								// removes only objects that no connection has queued.
								connection.TempStateInfo.ObjectStates.Add(_worldState.ObjectStates[objID]);
							}

							connection.ChangedObjectIDs.Clear();

							// bots don't need the rest of this information either
							if (connection.ClientRole != GameStateClientRole.Bot)
							{
								connection.TempStateInfo.GameStatus = this.GameStatus;
								connection.TempStateInfo.BroadcastItems.AddRange(connection.NewBroadcastItems);
								connection.NewBroadcastItems.Clear();
							}

							// The same TempStateInfo object comes back on every poll of this
							// connection, with its contents replaced each time.
							return connection.TempStateInfo;
						}
					}
					finally
					{
						// this will provide accurate data when the client calls again after receiving what we are returning in the next return
						connection.LastClientAccessTime = DateTime.Now;
					}
				}

				// client has been disconnected or service is suspended; return empty state info
				return _emptyStateInfo;
			}
			finally
			{
				_connectionsLock.ReleaseWriterLock();

				// NOTE: give up our time slice for bots only to allow them to wait for status changes and quit _before_ we call back
				if (connection != null && connection.ClientRole == GameStateClientRole.Bot)
					Thread.Sleep(0);
			}
		}

		/// <summary>
		/// Queues every current object ID for one connection, so its next poll returns the whole
		/// world. An unknown connID does nothing.
		/// </summary>
		public void InitForNewWorld(int accessKey, Guid connID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);
			_objStatesLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				GameStateConnection connection;

				if (_connections.TryGetValue(connID, out connection))
				{
					foreach (Guid objID in _worldState.ObjectStates.Keys)
					{
						connection.ChangedObjectIDs.Add(objID);
					}
				}
			}
			finally
			{
				_objStatesLock.ReleaseReaderLock();
				_connectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Only validates the access key, throwing HostSecurityException on a mismatch, so a normal
		/// return tells the caller the key is accepted.
		/// </summary>
		public void Test(int accessKey)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;
		}

		/// <summary>
		/// Host-side overload that supplies the service access key itself and an empty object ID.
		/// </summary>
		public void Connect(int hostKey, Guid connID, GameStateClientRole clientRole, string name)
		{
			Connect(hostKey, _serviceAccessKey, connID, clientRole, name, Guid.Empty);
		}

		/// <summary>
		/// Bots may always connect, while other roles need AllowConnect or the host key.
		/// Registering an existing connID again does nothing and raises no event. A new connection
		/// gets every existing object ID queued, so its first poll delivers the full world.
		/// </summary>
		public void Connect(int hostKey, int accessKey, Guid connID, GameStateClientRole clientRole, string name, Guid objectID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			if (!AllowConnect && clientRole != GameStateClientRole.Bot && hostKey != _hostKey) // always allow host
			{
				Tracer.WriteInfo("Connection disallowed: Name={0}.", name);
				throw new HostClosedException("The host is not allowing connections at this time.");
			}

			GameStateConnection connection = null;

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);
			_objStatesLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				if (!_connections.ContainsKey(connID))
				{
					connection = _connections[connID] = new GameStateConnection(connID, clientRole, name, objectID);

					foreach (IObjectState objState in _worldState.ObjectStates.Values)
					{
						connection.ChangedObjectIDs.Add(objState.ObjectID);
					}
				}
			}
			finally
			{
				_objStatesLock.ReleaseReaderLock();
				_connectionsLock.ReleaseWriterLock();
			}

			if (connection != null)
			{
				// Raised after both locks are released; the subscribed handlers run on pool
				// threads.
				OnConnectionChanged(new GameStateEventArgs(connection, connection.ObjectID, true));
			}

			if (hostKey != _hostKey) // don't advertise host
			{
				Tracer.WriteVerbose("Connected '{0}'.", name);
			}
		}

		/// <summary>
		/// connID must be registered, or the indexer throws KeyNotFoundException after the two
		/// options have already been assigned.
		/// </summary>
		public void UpdateHostOptions(int hostKey, Guid connID, bool allowConnect, bool allowAIDebugging, string observerName)
		{
			if (hostKey != _hostKey)
				throw _invalidHostKeyException;

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				_allowConnect = allowConnect;
				_allowAIDebugging = allowAIDebugging;
				_connections[connID].Name = observerName;
			}
			finally
			{
				_connectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Removes the connection and raises ConnectionChanged with false; an unknown ID does
		/// nothing. When the connection owned a BotState, that stored state is changed in place to
		/// Inactive with no connection ID. RemoveExtinctObjectData calls this while already holding
		/// the writer lock, which the acquire here re-enters.
		/// </summary>
		public void Disconnect(int accessKey, Guid connID)
		{
			if (accessKey != _serviceAccessKey)
				throw _invalidAccessKeyException;

			GameStateConnection connection = null;

			_connectionsLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				if (_connections.TryGetValue(connID, out connection))
				{
					_connections.Remove(connID);
				}
			}
			finally
			{
				_connectionsLock.ReleaseWriterLock();
			}

			if (connection != null)
			{
				IObjectState objState;

				if (connection.ObjectID != Guid.Empty && _worldState.ObjectStates.TryGetValue(connection.ObjectID, out objState) && objState is BotState)
				{
					BotState botState = (BotState)objState;
					botState.BotStatus = BotStatus.Inactive;
					botState.ConnectionID = Guid.Empty;
					UpdateObjectState(_serviceAccessKey, botState, connID);
				}

				OnConnectionChanged(new GameStateEventArgs(connection, connection.ObjectID, false));

				// The host is recognised here by its role bit, whereas Connect compares the key.
				if ((connection.ClientRole & GameStateClientRole.Host) != GameStateClientRole.Host) // don't advertise host
				{
					Tracer.WriteVerbose("Disconnected '{0}'.", connection.Name);
				}
			}
		}

		/// <summary>
		/// Holding the dispose reader lock makes Dispose, which takes the writer lock, wait until a
		/// running pass finishes. The timer is re-armed only while the instance is not disposed.
		/// </summary>
		private void HandleGCTimerCallback(object state)
		{
			_disposeLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				if (!_isDisposed)
				{
					TrimConnectionData();
					RemoveExtinctObjectData();
					_gcTimer.Change(_gcFrequencySeconds * 1000, Timeout.Infinite);
				}
			}
			finally
			{
				_disposeLock.ReleaseReaderLock();
			}
		}

		private void TrimConnectionData()
		{
			_connectionsLock.AcquireWriterLock(_writerLockTimeout); // for trimming only, there the lock could be a reader lock

			try
			{
				foreach (GameStateConnection connection in _connections.Values)
				{
					connection.Trim();
				}
			}
			finally
			{
				_connectionsLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Follows the same dispose-lock and re-arm pattern as HandleGCTimerCallback.
		/// </summary>
		private void HandleConnectionsGcTimerCallback(object state)
		{
			_disposeLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				if (!_isDisposed)
				{
					RemoveExpiredConnections();
					_connectionsGcTimer.Change(_connectionsGcFrequencySeconds * 1000, Timeout.Infinite);
				}
			}
			finally
			{
				_disposeLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Works in two phases. Under reader locks it collects extinct objects that no connection
		/// still has queued, so pending polls can still read their final state. Only if any were
		/// found does it take writer locks and remove both the state and the creation info.
		/// </summary>
		private void RemoveExtinctObjectData()
		{
			List<Guid> extinctObjIDs = new List<Guid>();
			
			bool found;

			_connectionsLock.AcquireReaderLock(_readerLockTimeout);
			_objStatesLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				foreach (IObjectState objState in _worldState.ObjectStates.Values)
				{
					if (objState.Extinct)
					{
						found = false;

						foreach (GameStateConnection connection in _connections.Values)
						{
							if (connection.ChangedObjectIDs.Contains(objState.ObjectID))
							{
								found = true;
								break;
							}
						}

						if (!found)
							extinctObjIDs.Add(objState.ObjectID);
					}
				}
			}
			finally
			{
				_objStatesLock.ReleaseReaderLock();
				_connectionsLock.ReleaseReaderLock();
			}

			if (extinctObjIDs.Count != 0)
			{
				_objCreationInfosLock.AcquireWriterLock(_writerLockTimeout);
				_objStatesLock.AcquireWriterLock(_writerLockTimeout);

				try
				{
					foreach (Guid extinctObjID in extinctObjIDs)
					{
						_worldState.ObjectCreationInfos.Remove(extinctObjID);
						_worldState.ObjectStates.Remove(extinctObjID);
					}
				}
				finally
				{
					_objStatesLock.ReleaseWriterLock();
					_objCreationInfosLock.ReleaseWriterLock();
				}
			}
		}

		/// <summary>
		/// Checks only connections whose role is exactly Observer. Candidates are collected under
		/// the reader lock and then removed under a separately acquired writer lock, because a held
		/// ReaderWriterLock reader lock cannot simply be re-acquired as a writer.
		/// </summary>
		private void RemoveExpiredConnections()
		{
			List<GameStateConnection> expiredObserverConnections = new List<GameStateConnection>();

			_connectionsLock.AcquireReaderLock(_readerLockTimeout);

			try
			{
				DateTime now = DateTime.Now;
				TimeSpan timeout = new TimeSpan(0, 0, _connectionStateRefreshTimeoutSeconds);

				foreach (GameStateConnection connection in _connections.Values)
				{
					// we only want to detect and remove disconnected observers -
					// a broken connection to a bot would be detected immediately once it goes back into a blocking (receive) state
					if (connection.ClientRole == GameStateClientRole.Observer)
					{
						if (now.CompareTo(connection.LastClientAccessTime.Add(timeout)) > 0)
							expiredObserverConnections.Add(connection);
					}
				}
			}
			finally
			{
				_connectionsLock.ReleaseReaderLock();
			}

			if (expiredObserverConnections.Count != 0)
			{
				_connectionsLock.AcquireWriterLock(_writerLockTimeout);

				try
				{
					foreach (GameStateConnection expiredObserverConnection in expiredObserverConnections)
					{
						Tracer.WriteLine("Disconnecting '{0}' (client terminated or isn't responding).", expiredObserverConnection.Name);
						// Disconnect re-enters the writer lock held here and queues its
						// ConnectionChanged event while that lock is still held.
						Disconnect(_serviceAccessKey, expiredObserverConnection.ConnectionID);
					}
				}
				finally
				{
					_connectionsLock.ReleaseWriterLock();
				}
			}
		}

		protected virtual void OnConnectionChanged(GameStateEventArgs e)
		{
			RaiseEvent(_connectionChangedEventHandlers, e);
		}

		protected virtual void OnGameStatusChanged(GameStateEventArgs e)
		{
			RaiseEvent(_gameStatusChangedEventHandlers, e);
		}

		/// <summary>
		/// The default path raises events asynchronously on pool threads.
		/// </summary>
		private void RaiseEvent(List<EventHandler<GameStateEventArgs>> handlers, GameStateEventArgs eventArgs)
		{
			RaiseEvent(handlers, eventArgs, true);
		}

		/// <summary>
		/// When async is true, the catch covers only queuing the work item, since the handler's own
		/// failure is caught on the pool thread. A false return tells Transmit to drop that
		/// connection's handler.
		/// </summary>
		private bool RaiseFilteredEvent(EventHandler<GameStateEventArgs> handler, GameStateEventArgs eventArgs, Dictionary<Guid, EventHandler<GameStateEventArgs>> handlers, Guid connID, bool async)
		{
			try
			{
				if (async)
				{
					InvokeFilteredEventDelegateAsync(handler, eventArgs, handlers, connID);
				}
				else
				{
					handler(this, eventArgs);
				}

				return true;
			}
			catch (Exception ex)
			{
				Tracer.WriteWarning("Filtered event handler {0}.{1} failed (was called synchronously): {2}", handler.Target.GetType().Name, handler.Method.Name, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// The anonymous method captures the handler, arguments, map and connID. If the handler
		/// throws, the connection's entry is removed under the connections writer lock.
		/// </summary>
		private void InvokeFilteredEventDelegateAsync(EventHandler<GameStateEventArgs> handler, GameStateEventArgs eventArgs, Dictionary<Guid, EventHandler<GameStateEventArgs>> handlers, Guid connID)
		{
			ThreadPool.QueueUserWorkItem(delegate(object state)
													 {
														 try
														 {
															 handler(this, eventArgs);
														 }
														 catch (Exception ex)
														 {
															 Tracer.WriteWarning("Filtered event handler {0}.{1} failed: {2}", handler.Target.GetType().Name, handler.Method.Name, ex.Message);

															 _connectionsLock.AcquireWriterLock(_writerLockTimeout);

															 try
															 {
																 handlers.Remove(connID);
															 }
															 finally
															 {
																 _connectionsLock.ReleaseWriterLock();
															 }
														 }
													 });
		}

		/// <summary>
		/// Only the synchronous path, or a failure to queue, collects bad handlers here. Async handler
		/// failures are removed inside the callback.
		/// </summary>
		private void RaiseEvent(List<EventHandler<GameStateEventArgs>> handlers, GameStateEventArgs eventArgs, bool async)
		{
			List<EventHandler<GameStateEventArgs>> badHandlers = new List<EventHandler<GameStateEventArgs>>();

			// A failed async handler removes itself from the list on a pool thread, so the loop
			// walks a copy and no handler is skipped.
			foreach (EventHandler<GameStateEventArgs> handler in handlers.ToArray())
			{

				try
				{
					if (async)
					{
						InvokeEventDelegateAsync(handler, eventArgs, handlers);
					}
					else
					{
						handler(this, eventArgs);
					}
				}
				catch (Exception ex)
				{
					Tracer.WriteWarning("Event handler {0}.{1} failed (was called synchronously): {2}", handler.Target.GetType().Name, handler.Method.Name, ex.Message);
					badHandlers.Add(handler);
				}
			}

			// unregister bad event handlers
			foreach (EventHandler<GameStateEventArgs> badHandler in badHandlers)
			{
				handlers.Remove(badHandler);
			}
		}

		/// <summary>
		/// Bundles the handler, its arguments and the list it came from into the single state
		/// object that a WaitCallback accepts.
		/// </summary>
		private class EventDelegateInfo
		{
			public EventHandler<GameStateEventArgs> Handler;
			public GameStateEventArgs EventArgs;
			public List<EventHandler<GameStateEventArgs>> Handlers;

			public EventDelegateInfo(EventHandler<GameStateEventArgs> handler, GameStateEventArgs eventArgs, List<EventHandler<GameStateEventArgs>> handlers)
			{
				this.Handler = handler;
				this.EventArgs = eventArgs;
				this.Handlers = handlers;
			}
		}

		private void InvokeEventDelegateAsync(EventHandler<GameStateEventArgs> handler, GameStateEventArgs eventArgs, List<EventHandler<GameStateEventArgs>> handlers)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(InvokeEventDelegateAsyncCallback), new EventDelegateInfo(handler, eventArgs, handlers));
		}

		/// <summary>
		/// Runs on a pool thread. A throwing handler is logged and removed from the list it was
		/// raised from, so later events skip it.
		/// </summary>
		public void InvokeEventDelegateAsyncCallback(object state)
		{
			EventDelegateInfo edi = (EventDelegateInfo)state;

			try
			{
				Tracer.WriteVerbose("Invoking {0}.{1}.", edi.Handler.Target.GetType().Name, edi.Handler.Method.Name);
				edi.Handler(this, edi.EventArgs);
				Tracer.WriteVerbose("Done invoking {0}.{1}.", edi.Handler.Target.GetType().Name, edi.Handler.Method.Name);
			}
			catch (Exception ex)
			{
				Tracer.WriteWarning("Event handler {0}.{1} failed: {2}", edi.Handler.Target.GetType().Name, edi.Handler.Method.Name, ex.Message);
				edi.Handlers.Remove(edi.Handler);
			}
		}
		
		/// <summary>
		/// Only the host may dispose; finalization is suppressed because cleanup has already run.
		/// </summary>
		public void Dispose(int hostKey)
		{
			if (hostKey != _hostKey)
				throw _invalidHostKeyException;

			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The writer lock waits for any timer callback in progress, since callbacks hold the
		/// reader lock. Afterwards _isDisposed stops the callbacks from re-arming. Timers and
		/// monitor are released only when disposing is true, and a repeated call does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			_disposeLock.AcquireWriterLock(_writerLockTimeout);

			try
			{
				if (!_isDisposed)
				{
					if (disposing)
					{
						_gcTimer.Dispose();
						_connectionsGcTimer.Dispose();
						_processMonitor.Dispose();
					}

					_isDisposed = true;
				}
			}
			finally
			{
				_disposeLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// The finalizer path only marks the instance disposed, leaving the timers and monitor
		/// alone.
		/// </summary>
		~GameState()
		{
			Dispose(false);
		}
	}
}
